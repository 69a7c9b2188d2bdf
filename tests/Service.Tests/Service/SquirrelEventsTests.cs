using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Service.Tests.Service
{
	/// <summary>
	/// Job S22: runs the service's Main as the updater runs it for an install event
	/// ("--squirrel-install 1.0.0" and the like), as if installed in "Northwind/app-1.0.0" of a
	/// temporary folder (SQUIRREL_APP_DIR), with HOME there too.
	/// </summary>
	public sealed class SquirrelEventsTests : IDisposable
	{
		private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "squirrel-events-" + Guid.NewGuid().ToString("N"))).FullName;
		private readonly string _exe;
		private readonly FileVersionInfo _info;

		public SquirrelEventsTests()
		{
			// The same executable the self-update tests run.
			_exe = SelfUpdateTests.ServiceExecutable();
			_info = FileVersionInfo.GetVersionInfo(_exe);
			Directory.CreateDirectory(AppDirectory);
		}

		private string Home => Path.Combine(_root, "home");
		private string AppDirectory => Path.Combine(_root, "Northwind", "app-1.0.0");
		/// <summary>
		/// The data folder is named by the executable's company name, so the test follows it if
		/// that changes.
		/// </summary>
		private string DataRoot => Path.Combine(Home, ".config", _info.CompanyName);
		/// <summary>
		/// The shortcut is named by the product name.
		/// </summary>
		private string DesktopShortcut => Path.Combine(Home, "Desktop", _info.ProductName + ".lnk");

		public void Dispose()
		{
			Directory.Delete(_root, true);
		}

		private int Run(string squirrelEvent, string version)
		{
			var startInfo = new ProcessStartInfo("mono", $"\"{_exe}\" {squirrelEvent} {version}") { UseShellExecute = false };
			startInfo.EnvironmentVariables["HOME"] = Home;
			startInfo.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
			startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
			startInfo.EnvironmentVariables["SQUIRREL_APP_DIR"] = AppDirectory;
			startInfo.EnvironmentVariables["STACKDRIVER_LOG_FILE"] = Path.Combine(_root, "cloud.log");
			using var process = Process.Start(startInfo)!;
			// A bounded wait: a hung service is killed and the test fails with a timeout instead
			// of blocking the run.
			if (!process.WaitForExit(120_000))
			{
				process.Kill();
				throw new TimeoutException($"The service didn't exit after '{squirrelEvent}'.");
			}

			return process.ExitCode;
		}

		[Fact]
		public void InstallCreatesTheShortcutsAndUninstallRemovesThemAndTheData()
		{
			Assert.Equal(0, Run("--squirrel-install", "1.0.0"));
			// The shortcut is read as text; it must point at the executable in the app folder, not
			// at the one the test started.
			Assert.Contains("Target=" + Path.Combine(AppDirectory, "SOLBETEC.Service.exe"), File.ReadAllText(DesktopShortcut));
			Assert.True(Directory.Exists(Path.Combine(DataRoot, "Logs")));

			// Uninstall must remove the data folder as a whole, not only the logs created at
			// install.
			Assert.Equal(0, Run("--squirrel-uninstall", "1.0.0"));
			Assert.False(File.Exists(DesktopShortcut));
			Assert.False(Directory.Exists(DataRoot));
		}

		[Theory]
		[InlineData("4.1.0", false)]
		[InlineData("4.1.1", true)]
		public void AnUpdateClearsTheBrowserCacheOnlyUpToVersion410(string version, bool isCacheKept)
		{
			// Created before the update so its removal shows the update cleared it. Updating to
			// 4.1.0 still clears it; 4.1.1 and later keep it.
			var browserCache = Directory.CreateDirectory(Path.Combine(DataRoot, "Caches", "Browser")).FullName;

			Assert.Equal(0, Run("--squirrel-updated", version));

			Assert.Equal(isCacheKept, Directory.Exists(browserCache));
		}
	}
}
