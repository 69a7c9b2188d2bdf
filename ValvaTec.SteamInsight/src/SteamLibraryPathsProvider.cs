using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using DynamicData;

namespace ValvaTec.SteamInsight
{
	/// <summary>
	/// Publishes the Steam library folders keyed by path: the installation folder itself and each
	/// library named in its steamapps/libraryfolders.vdf.
	/// </summary>
	public sealed class SteamLibraryPathsProvider : IObservable<IChangeSet<string, string>>
	{
		/// <summary>
		/// Matches a library entry of either file layout: a "path" value inside a numbered block, or
		/// a numbered key whose value is the path itself.
		/// </summary>
		private static readonly Regex LibraryPathRegex = new Regex(@"^\s*""(?:path|\d+)""\s+""(?'path'(?:[^""\\]|\\.)*)""", RegexOptions.Multiline);

		private readonly IObservable<IChangeSet<string, string>> observable;

		public SteamLibraryPathsProvider(IObservable<string> steamInstallationPath)
		{
			observable = ObservableChangeSet.Create<string, string>(
					cache => steamInstallationPath
						.DistinctUntilChanged()
						.Subscribe(installationPath => cache.EditDiff(GetLibraryPaths(installationPath), StringComparer.Ordinal)),
					path => path)
				.RefCount();
		}

		public IDisposable Subscribe(IObserver<IChangeSet<string, string>> observer) => observable.Subscribe(observer);

		private static IEnumerable<string> GetLibraryPaths(string installationPath)
		{
			if (string.IsNullOrEmpty(installationPath))
				return Enumerable.Empty<string>();

			string libraryFoldersFilePath = Path.Combine(installationPath, "steamapps", "libraryfolders.vdf");
			IEnumerable<string> libraryPaths = File.Exists(libraryFoldersFilePath)
				? LibraryPathRegex.Matches(File.ReadAllText(libraryFoldersFilePath))
					.Select(match => Regex.Unescape(match.Groups["path"].Value))
				: Enumerable.Empty<string>();

			return libraryPaths.Prepend(installationPath).Distinct(StringComparer.Ordinal).ToList();
		}
	}
}
