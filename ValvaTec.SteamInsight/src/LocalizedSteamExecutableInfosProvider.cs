/*
 * Turns the binary appinfo.vdf file in the appcache folder of the current installation path into a
 * change set of executable entries keyed by Id, and updates it whenever that file changes. Each
 * read goes through the injected reader, and the result is diffed against the cache, so
 * subscribers only see entries that were added, updated or removed. A new installation path or
 * throttle interval tears down the file watcher and builds a fresh one.
 */
using DynamicData;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System;

namespace ValvaTec.SteamInsight
{
	internal sealed class LocalizedSteamExecutableInfosProvider : IObservable<IChangeSet<SteamExecutableInfo, int>>
	{
		/// <summary>
		/// Shared pipeline: RefCount keeps one underlying subscription, and so one file watcher,
		/// for all subscribers, and disposes it after the last one leaves.
		/// </summary>
		private readonly IObservable<IChangeSet<SteamExecutableInfo, int>> observable;

		public LocalizedSteamExecutableInfosProvider(
			IObservable<SteamInsightOptions> options,
			ISteamAppInfoReader steamAppInfoReader,
			IObservable<string> steamInstallationPath)
		{
			// The outer Switch drops the cache built for the previous throttle interval.
			// DistinctUntilChanged avoids rebuilding when the same interval or path is published
			// again. A path whose folder or appcache subfolder is missing is filtered out, so the
			// previous watcher stays active.
			observable = ObservableCacheEx
				.RefCount(ObservableCacheEx
					.Switch(options
						.Select(currentOptions => currentOptions.AppInfoThrottleInterval)
						.DistinctUntilChanged()
						.Select(throttleInterval => ObservableChangeSet.Create<SteamExecutableInfo, int>(
							cache => steamInstallationPath
								.DistinctUntilChanged()
								.Where(Directory.Exists)
								.Select(installationPath => Path.Combine(installationPath, "appcache"))
								.Where(Directory.Exists)
								.Select(appCacheDirectoryPath =>
								{
									string appInfoFilePath = Path.Combine(appCacheDirectoryPath, "appinfo.vdf");
									// Throttle waits until file events have been quiet for the
									// interval, so a burst of writes causes a single read.
									// StartWith makes the first read happen on subscription,
									// before any file event.
									return CreateFileObservable(appCacheDirectoryPath, "appinfo.vdf")
										.Throttle(throttleInterval)
										.StartWith(Unit.Default)
										.Select(_ => GetInfos(appCacheDirectoryPath, appInfoFilePath, steamAppInfoReader));
								})
								.Switch()
								.Subscribe(infos => cache.EditDiff(infos, EqualityComparer<SteamExecutableInfo>.Default)),
							info => info.Id))));
		}

		public IDisposable Subscribe(IObserver<IChangeSet<SteamExecutableInfo, int>> observer) =>
			observable.Subscribe(observer);

		/// <summary>
		/// Emits a Unit for every watcher event on the named file. Observable.Using disposes the
		/// watcher when the subscription ends.
		/// </summary>
		private static IObservable<Unit> CreateFileObservable(string appCacheDirectoryPath, string appInfoFileName) =>
			Observable.Using(
				() => new FileSystemWatcher
				{
					Path = appCacheDirectoryPath,
					Filter = appInfoFileName,
					NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName,
					EnableRaisingEvents = true,
				},
				watcher => Observable
					.Merge(
						Observable
							.FromEventPattern<FileSystemEventArgs>(watcher, nameof(watcher.Created))
							.Merge(Observable.FromEventPattern<FileSystemEventArgs>(watcher, nameof(watcher.Changed)))
							.Merge(Observable.FromEventPattern<FileSystemEventArgs>(watcher, nameof(watcher.Renamed)))
							.Merge(Observable.FromEventPattern<FileSystemEventArgs>(watcher, nameof(watcher.Deleted)))
							.Select(_ => Unit.Default),
						Observable
							.FromEventPattern<ErrorEventArgs>(watcher, nameof(watcher.Error))
							.Do(_ =>
							{
								// Turning events off and on again resumes watching after a watcher
								// error. The error also emits, so the file is re-read in case
								// changes were missed.
								watcher.EnableRaisingEvents = false;
								watcher.EnableRaisingEvents = true;
							})
							.Select(_ => Unit.Default)));

		private static IEnumerable<SteamExecutableInfo> GetInfos(
			string appCacheDirectoryPath,
			string appInfoFilePath,
			ISteamAppInfoReader steamAppInfoReader)
		{
			// An absent file yields an empty list, so the EditDiff removes every cached entry.
			string resolvedAppInfoFilePath = Path.Combine(appCacheDirectoryPath, appInfoFilePath);
			if (!File.Exists(resolvedAppInfoFilePath))
				return Enumerable.Empty<SteamExecutableInfo>();

			return steamAppInfoReader.Read(resolvedAppInfoFilePath);
		}
	}
}
