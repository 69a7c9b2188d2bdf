// Working replacement of Squirrel's UpdateManager, only the members part 005 calls.
// Layout, as Squirrel's: the app runs from "<root>/app-<version>/", packages and the local RELEASES file
// are kept in "<root>/packages/". The running app's folder is the process's base directory, or the folder
// named by the environment variable SQUIRREL_APP_DIR (not handed on to the processes started from here). The feed (a folder or an http(s) URL) is described
// in ReleaseEntry.cs. Applying unpacks the new full package into "<root>/app-<new version>/", runs the new
// exe with "--squirrel-updated <version>", runs "--squirrel-obsolete" on versions older than the running
// one and removes them. Shortcuts are written as plain "key=value" files.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Squirrel
{
	public sealed class UpdateManager : IDisposable
	{
		public const string AppDirectoryVariable = "SQUIRREL_APP_DIR";
		private const string AppFolderPrefix = "app-";
		private static readonly TimeSpan _hookTimeout = TimeSpan.FromSeconds(15);

		private readonly string _updateUrlOrPath;
		private FileStream _lock;

		public UpdateManager(string urlOrPath, string applicationName = null, string rootDirectory = null)
		{
			_updateUrlOrPath = urlOrPath;
			AppDirectory = GetAppDirectory();
			var appFolderName = Path.GetFileName(AppDirectory);
			IsInstalledApp = appFolderName.StartsWith(AppFolderPrefix, StringComparison.OrdinalIgnoreCase)
			                 && Version.TryParse(appFolderName.Substring(AppFolderPrefix.Length), out var version);
			CurrentVersion = IsInstalledApp ? ReleaseEntry.Normalize(Version.Parse(appFolderName.Substring(AppFolderPrefix.Length))) : null;
			RootAppDirectory = rootDirectory != null && applicationName != null
				? Path.Combine(rootDirectory, applicationName)
				: IsInstalledApp ? Path.GetDirectoryName(AppDirectory) : AppDirectory;
			ApplicationName = applicationName ?? (IsInstalledApp ? Path.GetFileName(RootAppDirectory) : Path.GetFileNameWithoutExtension(ExecutablePath));
		}

		public string ApplicationName { get; }
		public string RootAppDirectory { get; }
		public string AppDirectory { get; }
		public bool IsInstalledApp { get; }
		public Version CurrentVersion { get; }
		private string PackageDirectory => Path.Combine(RootAppDirectory, "packages");
		private static string ExecutablePath => Assembly.GetEntryAssembly()?.Location ?? Process.GetCurrentProcess().MainModule.FileName;

		private static string GetAppDirectory()
		{
			var directory = Environment.GetEnvironmentVariable(AppDirectoryVariable);
			if (string.IsNullOrWhiteSpace(directory))
				directory = AppDomain.CurrentDomain.BaseDirectory;
			return Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		}

		#region Checking, downloading, applying

		/// <summary>
		/// Reads the feed's RELEASES: nothing to apply when no full package is newer than the running
		/// version; else the newer deltas when there are any and they weigh less than the newest full
		/// package (and ignoreDeltaUpdates is false); else the newest full package.
		/// </summary>
		public Task<UpdateInfo> CheckForUpdate(bool ignoreDeltaUpdates = false, Action<int> progress = null) => Task.Run(() =>
		{
			EnsureInstalled();
			AcquireLock();
			progress?.Invoke(0);

			var remote = ReleaseEntry.ParseReleaseFile(ReadFeedText("RELEASES")).ToList();
			var latestFull = remote.Where(entry => !entry.IsDelta).OrderBy(entry => entry.Version).LastOrDefault()
			                 ?? throw new InvalidOperationException("The remote RELEASES file holds no full package.");
			var current = LocalReleases().LastOrDefault(entry => !entry.IsDelta && entry.Version == CurrentVersion);

			var toApply = new List<ReleaseEntry>();
			if (latestFull.Version > CurrentVersion)
			{
				var deltas = remote.Where(entry => entry.IsDelta && entry.Version > CurrentVersion && entry.Version <= latestFull.Version)
				                   .OrderBy(entry => entry.Version).ToList();
				if (!ignoreDeltaUpdates && deltas.Count > 0 && deltas.Last().Version == latestFull.Version && deltas.Sum(entry => entry.Filesize) < latestFull.Filesize)
					toApply.AddRange(deltas);
				else
					toApply.Add(latestFull);
			}

			progress?.Invoke(100);
			return new UpdateInfo(current, toApply, PackageDirectory);
		});

		/// <summary>Copies each package from the feed into the packages folder and checks its size and SHA1.</summary>
		public Task DownloadReleases(IEnumerable<ReleaseEntry> releasesToDownload, Action<int> progress = null) => Task.Run(() =>
		{
			EnsureInstalled();
			AcquireLock();
			Directory.CreateDirectory(PackageDirectory);
			var releases = releasesToDownload.ToList();
			progress?.Invoke(0);
			for (var i = 0; i < releases.Count; i++)
			{
				var release = releases[i];
				var target = Path.Combine(PackageDirectory, release.Filename);
				if (!IsPackageValid(target, release))
				{
					var partial = target + ".partial";
					if (IsUrl(_updateUrlOrPath))
						using (var client = new WebClient())
							client.DownloadFile(CombineFeed(release.Filename), partial);
					else
						File.Copy(CombineFeed(release.Filename), partial, true);
					if (!IsPackageValid(partial, release))
					{
						File.Delete(partial);
						throw new InvalidDataException($"The downloaded package '{release.Filename}' doesn't match its size or SHA1 in RELEASES.");
					}
					File.Delete(target);
					File.Move(partial, target);
				}
				progress?.Invoke((i + 1) * 100 / releases.Count);
			}
		});

		/// <summary>
		/// Builds the new full package (from the running version's full package and the deltas, or the
		/// downloaded full package), unpacks it into app-&lt;version&gt;, runs the install hooks and
		/// removes older versions. Gives the new app folder.
		/// </summary>
		public Task<string> ApplyReleases(UpdateInfo updateInfo, Action<int> progress = null) => Task.Run(() =>
		{
			EnsureInstalled();
			AcquireLock();
			progress?.Invoke(0);
			if (updateInfo.ReleasesToApply.Count == 0)
				return AppDirectory;

			var releases = updateInfo.ReleasesToApply.OrderBy(entry => entry.Version).ToList();
			var newVersion = releases.Last().Version;
			var fullPackage = Path.Combine(PackageDirectory, $"{ApplicationName}-{Format(newVersion)}-full.nupkg");

			if (releases.All(entry => entry.IsDelta))
			{
				var basePackage = Path.Combine(PackageDirectory, $"{ApplicationName}-{Format(CurrentVersion)}-full.nupkg");
				if (!File.Exists(basePackage))
					throw new FileNotFoundException("The running version's full package, which the delta packages apply to, is missing.", basePackage);
				var workDirectory = Path.Combine(PackageDirectory, "temp-" + Guid.NewGuid().ToString("N"));
				try
				{
					ZipFile.ExtractToDirectory(basePackage, workDirectory);
					foreach (var delta in releases)
						ApplyDelta(workDirectory, Path.Combine(PackageDirectory, delta.Filename));
					File.Delete(fullPackage);
					ZipFile.CreateFromDirectory(workDirectory, fullPackage);
				}
				finally
				{
					if (Directory.Exists(workDirectory))
						Directory.Delete(workDirectory, true);
				}
			}
			else
			{
				var downloaded = Path.Combine(PackageDirectory, releases.Last(entry => !entry.IsDelta).Filename);
				if (!string.Equals(downloaded, fullPackage, StringComparison.OrdinalIgnoreCase))
					File.Copy(downloaded, fullPackage, true);
			}
			progress?.Invoke(40);

			var newAppDirectory = Path.Combine(RootAppDirectory, AppFolderPrefix + Format(newVersion));
			var partialDirectory = newAppDirectory + ".partial";
			if (Directory.Exists(partialDirectory))
				Directory.Delete(partialDirectory, true);
			ZipFile.ExtractToDirectory(fullPackage, partialDirectory);
			if (Directory.Exists(newAppDirectory))
				Directory.Delete(newAppDirectory, true);
			Directory.Move(partialDirectory, newAppDirectory);
			progress?.Invoke(70);

			var newEntry = ReleaseEntry.GenerateFromFile(fullPackage);
			var local = LocalReleases().Where(entry => entry.Filename != newEntry.Filename).Concat(new[] { newEntry });
			File.WriteAllLines(Path.Combine(PackageDirectory, "RELEASES"), local.Select(entry => entry.EntryAsString));

			var executableName = Path.GetFileName(ExecutablePath);
			RunHook(Path.Combine(newAppDirectory, executableName), "--squirrel-updated", newVersion);
			progress?.Invoke(90);

			foreach (var oldDirectory in Directory.GetDirectories(RootAppDirectory, AppFolderPrefix + "*"))
			{
				var name = Path.GetFileName(oldDirectory);
				if (!Version.TryParse(name.Substring(AppFolderPrefix.Length), out var oldVersion) || ReleaseEntry.Normalize(oldVersion) >= CurrentVersion)
					continue;
				RunHook(Path.Combine(oldDirectory, executableName), "--squirrel-obsolete", newVersion);
				try
				{
					Directory.Delete(oldDirectory, true);
				}
				catch (IOException)
				{
				}
			}

			progress?.Invoke(100);
			return newAppDirectory;
		});

		/// <summary>
		/// Every entry except ".same" is copied as a whole file. Squirrel's delta packages hold
		/// binary diffs that Squirrel patches onto the older files, and this stub applies no such
		/// patch.
		/// </summary>
		private static void ApplyDelta(string workDirectory, string deltaPackage)
		{
			var kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			using (var archive = ZipFile.OpenRead(deltaPackage))
			{
				foreach (var entry in archive.Entries.Where(entry => entry.Name.Length > 0))
				{
					var relativePath = entry.FullName.Replace('\\', '/');
					if (relativePath.EndsWith(".same", StringComparison.OrdinalIgnoreCase))
					{
						relativePath = relativePath.Substring(0, relativePath.Length - ".same".Length);
						if (!File.Exists(Path.Combine(workDirectory, relativePath)))
							throw new InvalidDataException($"The delta package keeps '{relativePath}', which the older release lacks.");
						kept.Add(relativePath);
						continue;
					}
					var target = Path.Combine(workDirectory, relativePath);
					Directory.CreateDirectory(Path.GetDirectoryName(target));
					entry.ExtractToFile(target, true);
					kept.Add(relativePath);
				}
			}
			foreach (var file in Directory.GetFiles(workDirectory, "*", SearchOption.AllDirectories))
			{
				var relativePath = file.Substring(workDirectory.Length + 1).Replace('\\', '/');
				if (!kept.Contains(relativePath))
					File.Delete(file);
			}
		}

		/// <summary>Writes the uninstall entry (name, version, location, uninstall command) under HKCU.</summary>
		public Task<RegistryKey> CreateUninstallerRegistryEntry() => Task.Run(() =>
		{
			var version = LocalReleases().Where(entry => !entry.IsDelta).Select(entry => entry.Version).DefaultIfEmpty(CurrentVersion).Max();
			var info = GetExecutableInfo(ExecutablePath);
			var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + ApplicationName);
			key.SetValue("DisplayName", info.Title);
			key.SetValue("DisplayVersion", version == null ? string.Empty : Format(version));
			key.SetValue("Publisher", info.Company);
			key.SetValue("InstallLocation", RootAppDirectory);
			key.SetValue("UninstallString", $"\"{Path.Combine(RootAppDirectory, "Update.exe")}\" --uninstall");
			key.SetValue("QuietUninstallString", $"\"{Path.Combine(RootAppDirectory, "Update.exe")}\" --uninstall -s");
			return key;
		});

		#endregion

		#region Shortcuts

		/// <summary>
		/// Shortcuts here are plain text files that only bear the .lnk name; Squirrel writes real
		/// Windows shell links.
		/// </summary>
		public void CreateShortcutsForExecutable(string exeName, ShortcutLocation locations, bool updateOnly, string programArguments = null, string icon = null)
		{
			var target = Path.Combine(AppDirectory, exeName);
			var info = GetExecutableInfo(target);
			foreach (var path in GetShortcutPaths(exeName, locations, info))
			{
				if (updateOnly && !File.Exists(path))
					continue;
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllText(path, new StringBuilder()
					.AppendLine("[Shortcut]")
					.AppendLine("Target=" + target)
					.AppendLine("Arguments=" + programArguments)
					.AppendLine("WorkingDirectory=" + AppDirectory)
					.AppendLine("Icon=" + (icon ?? target))
					.AppendLine("AppUserModelID=" + $"com.squirrel.{ApplicationName.Replace(" ", string.Empty)}.{Path.GetFileNameWithoutExtension(exeName).Replace(" ", string.Empty)}")
					.ToString(), new UTF8Encoding(false));
			}
		}

		public void RemoveShortcutsForExecutable(string exeName, ShortcutLocation locations)
		{
			var info = GetExecutableInfo(Path.Combine(AppDirectory, exeName));
			foreach (var path in GetShortcutPaths(exeName, locations, info).Where(File.Exists))
				File.Delete(path);
		}

		private IEnumerable<string> GetShortcutPaths(string exeName, ShortcutLocation locations, (string Title, string Company) info)
		{
			var fileName = info.Title + ".lnk";
			var startMenu = GetFolder(Environment.SpecialFolder.StartMenu, "Start Menu");
			if (locations.HasFlag(ShortcutLocation.StartMenu))
				yield return Path.Combine(startMenu, "Programs", info.Company, fileName);
			if (locations.HasFlag(ShortcutLocation.Desktop))
				yield return Path.Combine(GetFolder(Environment.SpecialFolder.DesktopDirectory, "Desktop"), fileName);
			if (locations.HasFlag(ShortcutLocation.Startup))
				yield return Path.Combine(GetFolder(Environment.SpecialFolder.Startup, Path.Combine("Start Menu", "Programs", "Startup")), fileName);
			if (locations.HasFlag(ShortcutLocation.AppRoot))
				yield return Path.Combine(RootAppDirectory, fileName);
		}

		/// <summary>Where the system has no such folder (Mono on Linux), it is put under the roaming data folder as on Windows.</summary>
		private static string GetFolder(Environment.SpecialFolder folder, string fallback)
		{
			var path = Environment.GetFolderPath(folder);
			return string.IsNullOrEmpty(path)
				? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", fallback)
				: path;
		}

		private static (string Title, string Company) GetExecutableInfo(string path)
		{
			string title = null, company = null;
			if (!File.Exists(path))
				path = ExecutablePath;
			if (File.Exists(path))
			{
				var info = FileVersionInfo.GetVersionInfo(path);
				title = string.IsNullOrWhiteSpace(info.ProductName) ? info.FileDescription : info.ProductName;
				company = info.CompanyName;
			}
			if (string.IsNullOrWhiteSpace(title))
				title = Path.GetFileNameWithoutExtension(path);
			if (string.IsNullOrWhiteSpace(company))
				company = title;
			return (title, company);
		}

		#endregion

		#region Restart

		/// <summary>
		/// Starts the newest installed version of the app (or exeToStart) with the arguments once this
		/// process has exited.
		/// </summary>
		public static Task RestartAppWhenExited(string exeToStart = null, string arguments = null) => Task.Run(() =>
		{
			var appDirectory = GetAppDirectory();
			var rootDirectory = Path.GetDirectoryName(appDirectory);
			var newest = Path.GetFileName(appDirectory).StartsWith(AppFolderPrefix, StringComparison.OrdinalIgnoreCase)
				? Directory.GetDirectories(rootDirectory, AppFolderPrefix + "*")
				           .Where(directory => !directory.EndsWith(".partial") && Version.TryParse(Path.GetFileName(directory).Substring(AppFolderPrefix.Length), out _))
				           .OrderBy(directory => ReleaseEntry.Normalize(Version.Parse(Path.GetFileName(directory).Substring(AppFolderPrefix.Length))))
				           .Last()
				: appDirectory;
			var executable = Path.Combine(newest, exeToStart ?? Path.GetFileName(ExecutablePath));
			var processId = Process.GetCurrentProcess().Id;

			ProcessStartInfo startInfo;
			if (Environment.OSVersion.Platform == PlatformID.Unix)
			{
				var runner = Type.GetType("Mono.Runtime") != null ? "mono " : string.Empty;
				var script = $"while kill -0 {processId} 2>/dev/null; do sleep 0.5; done; cd {Quote(newest)} && exec {runner}{Quote(executable)} {arguments}";
				startInfo = new ProcessStartInfo("/bin/sh", "-c " + Quote(script));
			}
			else
			{
				var script = $"Wait-Process -Id {processId} -ErrorAction SilentlyContinue; Start-Process -FilePath '{executable}' -WorkingDirectory '{newest}'"
				             + (string.IsNullOrWhiteSpace(arguments) ? string.Empty : $" -ArgumentList '{arguments.Replace("'", "''")}'");
				startInfo = new ProcessStartInfo("powershell", $"-NoProfile -WindowStyle Hidden -Command \"{script}\"");
			}
			startInfo.UseShellExecute = false;
			startInfo.WorkingDirectory = newest;
			startInfo.EnvironmentVariables.Remove(AppDirectoryVariable);
			Process.Start(startInfo)?.Dispose();
		});

		private static string Quote(string text) => "'" + text.Replace("'", "'\\''") + "'";

		#endregion

		#region Helpers

		/// <summary>
		/// Squirrel throws this when Update.exe is missing from the root folder. Here only the
		/// folder name is checked, and Update.exe is never looked for.
		/// </summary>
		private void EnsureInstalled()
		{
			if (!IsInstalledApp)
				throw new InvalidOperationException($"Update.exe not found, not a Squirrel-installed app? '{AppDirectory}' isn't an app-<version> folder.");
			if (string.IsNullOrWhiteSpace(_updateUrlOrPath))
				throw new InvalidOperationException("No update URL or folder was given.");
		}

		private void AcquireLock()
		{
			if (_lock != null)
				return;
			Directory.CreateDirectory(RootAppDirectory);
			// Another manager's lock is waited for, at most 2 seconds.
			for (var attempt = 0; ; attempt++)
			{
				try
				{
					_lock = new FileStream(Path.Combine(RootAppDirectory, ".squirrel-lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
					return;
				}
				catch (IOException exception)
				{
					if (attempt == 20)
						throw new IOException("Couldn't acquire lock, is another instance running?", exception);
				}
				System.Threading.Thread.Sleep(100);
			}
		}

		private IEnumerable<ReleaseEntry> LocalReleases()
		{
			var path = Path.Combine(PackageDirectory, "RELEASES");
			return File.Exists(path) ? ReleaseEntry.ParseReleaseFile(File.ReadAllText(path)) : Enumerable.Empty<ReleaseEntry>();
		}

		private static bool IsUrl(string urlOrPath)
			=> urlOrPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || urlOrPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

		private string CombineFeed(string fileName)
			=> IsUrl(_updateUrlOrPath) ? _updateUrlOrPath.TrimEnd('/') + "/" + fileName : Path.Combine(_updateUrlOrPath, fileName);

		private string ReadFeedText(string fileName)
		{
			if (!IsUrl(_updateUrlOrPath))
				return File.ReadAllText(CombineFeed(fileName));
			using (var client = new WebClient())
				return client.DownloadString(CombineFeed(fileName));
		}

		private static bool IsPackageValid(string path, ReleaseEntry release)
		{
			if (!File.Exists(path) || new FileInfo(path).Length != release.Filesize)
				return false;
			using (var stream = File.OpenRead(path))
				return string.Equals(ReleaseEntry.ComputeSha1(stream), release.SHA1, StringComparison.OrdinalIgnoreCase);
		}

		private static string Format(Version version) => version.Revision > 0 ? version.ToString(4) : version.ToString(3);

		/// <summary>Runs an install hook of a version and waits for it, at most 15 seconds.</summary>
		private static void RunHook(string executable, string hook, Version version)
		{
			if (!File.Exists(executable))
				return;
			var onMono = Type.GetType("Mono.Runtime") != null;
			var arguments = $"{hook} {Format(version)}";
			var startInfo = onMono
				? new ProcessStartInfo("mono", $"\"{executable}\" {arguments}")
				: new ProcessStartInfo(executable, arguments);
			startInfo.UseShellExecute = false;
			startInfo.WorkingDirectory = Path.GetDirectoryName(executable);
			startInfo.EnvironmentVariables.Remove(AppDirectoryVariable);
			using (var process = Process.Start(startInfo))
				if (process != null && !process.WaitForExit((int)_hookTimeout.TotalMilliseconds))
					process.Kill();
		}

		#endregion

		public void Dispose()
		{
			_lock?.Dispose();
			_lock = null;
		}
	}
}
