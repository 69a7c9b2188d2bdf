/*
 * Combines app launch entries with the libraries where those apps are installed. It produces
 * entries whose paths are absolute and point at files that exist. Only app ids present in both
 * inputs appear.
 */
using DynamicData;
using System;
using System.IO;

namespace ValvaTec.SteamInsight
{
    public sealed class SteamExecutableInfosProvider : IObservable<IChangeSet<SteamExecutableInfo, int>>
    {
        private readonly IObservable<IChangeSet<SteamExecutableInfo, int>> observable;

        public SteamExecutableInfosProvider(
            IObservable<IChangeSet<SteamExecutableInfo, int>> localizedSteamExecutableInfos,
            IObservable<IChangeSet<SteamContentLibraryPathInfo, int>> steamContentLibraryPathInfos)
        {
            // InnerJoin pairs each launch entry with the library entry of the same app id and
            // drops ids missing from either side.
            this.observable = localizedSteamExecutableInfos
                .InnerJoin(steamContentLibraryPathInfos,
                    libraryPathInfo => libraryPathInfo.Id,
                    (localizedExecutableInfo, libraryPathInfo) =>
                    {
                        var libraryPathCommon = libraryPathInfo.LibraryPath.GetLongestExistingPath("steamapps", "common");
                        // Relative paths are resolved against the library's common folder, as
                        // returned by GetLongestExistingPath. GetFullPath normalises segments such
                        // as "..". If the stored path is already absolute, Path.Combine returns it
                        // unchanged.
                        var executablePath = Path.GetFullPath(Path.Combine(libraryPathCommon, localizedExecutableInfo.ExecutablePath));
                        // A missing working directory stays null instead of becoming the common
                        // folder.
                        var workingDirectoryPath = localizedExecutableInfo.WorkingDirectoryPath != null
                            ? Path.GetFullPath(Path.Combine(libraryPathCommon, localizedExecutableInfo.WorkingDirectoryPath))
                            : null;

                        var builder = localizedExecutableInfo.ToBuilder();
                        builder.ExecutablePath = executablePath;
                        builder.WorkingDirectoryPath = workingDirectoryPath;
                        return builder.ToImmutable();
                    })
                .ChangeKey(info => info.Id)
                .Filter(info => File.Exists(info.ExecutablePath))
                .RefCount();
        }

        public IDisposable Subscribe(IObserver<IChangeSet<SteamExecutableInfo, int>> observer)
        {
            return this.observable.Subscribe(observer);
        }
    }
}
