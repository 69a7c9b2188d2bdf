/*
 * Turns a changing set of Steam library paths into a keyed, live set of app ids found in each
 * library's manifest files. Each existing library gets its own inner cache, filled by scanning its
 * manifest folder once at start and again after file-system activity settles. The inner caches sit
 * in a shared list whose union is published as one change set keyed by app id. When the configured
 * throttle interval changes, the whole pipeline is rebuilt and the previous one is torn down.
 */
using DynamicData;
using DynamicData.Binding;
using DynamicData.Kernel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace ValvaTec.SteamInsight
{
    public sealed class SteamContentLibraryPathInfosProvider : IObservable<IChangeSet<SteamContentLibraryPathInfo, int>>
    {
        private const string FileFilter = "*.acf";
        private const string FileNamePrefix = "appmanifest_";
        /// <summary>
        /// Character count of FileNamePrefix, used to cut the prefix off a file name; the two
        /// constants must change together.
        /// </summary>
        private const int FileNamePrefixLength = 12;

        private readonly IObservable<IChangeSet<SteamContentLibraryPathInfo, int>> observable;

        public SteamContentLibraryPathInfosProvider(
            IObservable<SteamInsightOptions> options,
            IObservable<IChangeSet<string, string>> steamLibraryPaths)
        {
            // Switch drops the pipeline built for an old interval when a new one arrives, and
            // RefCount shares one pipeline among all subscribers, disposing it when the last one
            // leaves.
            this.observable = options
                .Select(_ => _.AppInfoThrottleInterval)
                .DistinctUntilChanged()
                .Select(throttleInterval =>
                    ObservableChangeSet.Create<SteamContentLibraryPathInfo, int>(cache =>
                    {
                        (var combinedCache, var cacheDisposable) = CreateCombinedCache(steamLibraryPaths, throttleInterval);
                        // Or publishes the union of all inner caches, so an app id found in more
                        // than one library still yields a single entry.
                        var populateDisposable = combinedCache.Or().PopulateInto(cache);

                        // Disposing cacheDisposable first disposes every inner cache, which also
                        // removes it from combinedCache, before the list itself is disposed.
                        return new CompositeDisposable(cacheDisposable, populateDisposable, combinedCache);
                    }, info => info.Id))
                .Switch()
                .RefCount();
        }

        public IDisposable Subscribe(IObserver<IChangeSet<SteamContentLibraryPathInfo, int>> observer)
        {
            return this.observable.Subscribe(observer);
        }
        private static (SourceList<ISourceCache<SteamContentLibraryPathInfo, int>> combinedCache , IDisposable cacheDisposable) CreateCombinedCache(
            IObservable<IChangeSet<string, string>> steamLibraryPaths,
            TimeSpan throttleInterval)
        {
            var combinedCache = new SourceList<ISourceCache<SteamContentLibraryPathInfo, int>>();

            // Directory.Exists is checked only when a path is added or updated; a folder deleted
            // later keeps its inner cache.
            var cacheDisposable = steamLibraryPaths
                .Filter(libraryPath => Directory.Exists(libraryPath))
                .Transform(libraryPath =>
                {
                    var innerCache = new SourceCache<SteamContentLibraryPathInfo, int>(info => info.Id);
                    // The inner cache joins the shared list before its first scan, so results flow
                    // into the union as soon as they appear.
                    combinedCache.Add(innerCache);

                    // StartWith forces an immediate scan without waiting for file events, and
                    // Throttle collapses a burst of events into one rescan after the interval
                    // passes quietly. EditDiff then applies only the entries that were added,
                    // removed or changed.
                    var refreshDisposable = CreateFileObservable(libraryPath.GetLongestExistingPath("steamapps"))
                        .Throttle(throttleInterval)
                        .StartWith(Unit.Default)
                        .Select(_ => GetInfos(libraryPath.GetLongestExistingPath("steamapps")))
                        .Subscribe(infos => innerCache.EditDiff(infos, EqualityComparer<SteamContentLibraryPathInfo>.Default));
                    // Runs when DisposeMany disposes this item, on path removal or teardown, so a
                    // dropped library's apps leave the union.
                    var removeDisposable = Disposable.Create(() => combinedCache.Remove(innerCache));

                    return new CompositeDisposable(refreshDisposable, removeDisposable, innerCache);
                })
                .DisposeMany()
                .Subscribe();

            return (combinedCache, cacheDisposable);
        }

        /// <summary>
        /// Observable.Using creates a watcher per subscription and disposes it when that
        /// subscription ends. NotifyFilters.FileName limits reports to creates, deletes and
        /// renames. After a watcher error, raising events is switched off and back on to restart
        /// it, and the error itself also signals a rescan to pick up anything missed.
        /// </summary>
        private static IObservable<Unit> CreateFileObservable(string libraryPath)
        {
            return Observable.Using(
                () => new FileSystemWatcher
                {
                    Path = libraryPath,
                    Filter = FileFilter,
                    NotifyFilter = NotifyFilters.FileName,
                    EnableRaisingEvents = true
                },
                watcher => Observable.Merge(
                    Observable.Merge(
                            Observable.FromEventPattern<FileSystemEventArgs>(watcher, nameof(FileSystemWatcher.Created)),
                            Observable.FromEventPattern<FileSystemEventArgs>(watcher, nameof(FileSystemWatcher.Changed)),
                            Observable.FromEventPattern<FileSystemEventArgs>(watcher, nameof(FileSystemWatcher.Renamed)),
                            Observable.FromEventPattern<FileSystemEventArgs>(watcher, nameof(FileSystemWatcher.Deleted)))
                        .Select(_ => Unit.Default),
                    Observable.FromEventPattern<ErrorEventArgs>(watcher, nameof(FileSystemWatcher.Error))
                        .Do(_ =>
                        {
                            watcher.EnableRaisingEvents = false;
                            watcher.EnableRaisingEvents = true;
                        })
                        .Select(_ => Unit.Default)));
        }

        /// <summary>
        /// The sequence is lazy and is enumerated by EditDiff. For example, "appmanifest_440.acf"
        /// becomes "appmanifest_440", then "440", then app id 440. The prefix match ignores case,
        /// and names whose remainder does not parse are skipped.
        /// </summary>
        private static IEnumerable<SteamContentLibraryPathInfo> GetInfos(string libraryPath)
        {
            var manifestFiles = Directory.EnumerateFiles(libraryPath, FileFilter);
            var manifestFilesWithoutExtensions = manifestFiles.Select(Path.GetFileNameWithoutExtension);
            var filteredFiles = manifestFilesWithoutExtensions
                .Where(fileName => fileName.StartsWith(FileNamePrefix, StringComparison.OrdinalIgnoreCase));
            var appIdStrings = filteredFiles
                .Select(fileName => fileName.Substring(FileNamePrefixLength));
            var appIds = appIdStrings
                .Select(appIdString => int.TryParse(
                    appIdString,
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out var appId)
                        ? (int?)appId
                        : null)
                .Where(appId => appId.HasValue)
                .Select(_ => _.Value);
            return appIds.Select(appId => new SteamContentLibraryPathInfo(appId, libraryPath));
        }
    }
}
