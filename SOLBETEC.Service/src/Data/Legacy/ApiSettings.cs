/*
 * Legacy persisted record holding an upgraded API token, exposed as Token to satisfy the token
 * migration interface.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using ValvaTec.Communication;
using ValvaTec.Communication.Data.Models;

namespace SOLBETEC.Service.Data.Legacy
{
    [ExcludeFromCodeCoverage]
    internal sealed class ApiSettings : IMigratableAuthenticationToken, IPersistable
    {
        public readonly string UpgradedToken;

        public string Token => UpgradedToken;

        [JsonConstructor]
        public ApiSettings(string upgradedToken)
        {
            UpgradedToken = upgradedToken;
        }
    }
}
