/*
 * Finds Steam's path and libraries, an app's manifest path and the branch named in a manifest.
 */
using System.Collections.Generic;

namespace SOLBETEC.Service.Services.Interfaces
{
    internal interface IInstalledBranchService
    {
        string GetInstalledBranchName(string manifestFilePath);

        string GetSteamAppIdManifestFilePath(string appId);

        string GetSteamPath();

        IReadOnlyList<string> GetSteamLibraries(string steamPath);
    }
}
