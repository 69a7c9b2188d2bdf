using System;
using System.Diagnostics;
using System.IO;
using Service.Tests.Communication;
using Xunit;

namespace Service.Tests.Service
{
	/// <summary>
	/// Job S1: the service's Main, started twice with HOME in a temporary folder; with no station it
	/// waits at the login form. Its backend address is a closed local port.
	/// </summary>
	public sealed class SingleInstanceTests : IDisposable
	{
		/// <summary>
		/// A fresh folder per run, so no earlier run's log or instance is seen.
		/// </summary>
		private readonly string _home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "single-instance-" + Guid.NewGuid().ToString("N"))).FullName;
		private Process? _first;
		private Process? _second;

		private string Log => Path.Combine(_home, ".config", "Northwind", "Logs", "CurrentSession.log");

		public void Dispose()
		{
			foreach (var process in new[] { _first, _second })
			{
				if (process != null && !process.HasExited)
				{
					ServiceProcess.Kill(process);
				}

				process?.Dispose();
			}

			Directory.Delete(_home, true);
		}

		private Process Start()
		{
			var repository = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(repository, "Program.sln")))
			{
				repository = Path.GetDirectoryName(repository.TrimEnd(Path.DirectorySeparatorChar))!;
			}

			var configuration = Path.GetFileName(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));
			var exe = Path.Combine(repository, "SOLBETEC.Service", "bin", configuration, "net48", "SOLBETEC.Service.exe");
			var startInfo = new ProcessStartInfo("mono", $"\"{exe}\" -ApiUrlPrefix http://127.0.0.1:9/graphql -UpdateUrl http://127.0.0.1:9/update -SteamAppBranchRestrictionsUrl http://127.0.0.1:9/branches.json -ShowDiagnosticsFormAtStartup") { UseShellExecute = false };
			startInfo.EnvironmentVariables["HOME"] = _home;
			startInfo.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(_home, ".config");
			startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
			startInfo.EnvironmentVariables["STACKDRIVER_LOG_FILE"] = Path.Combine(_home, "cloud.log");
			return Process.Start(startInfo)!;
		}

		private string ReadLog()
		{
			// The service keeps the log open for writing, so reading needs write and delete
			// sharing.
			using var stream = new FileStream(Log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			return new StreamReader(stream).ReadToEnd();
		}

		[Fact]
		public void ASecondStartEndsTheFirstAndLogsItsStart()
		{
			_first = Start();
			// The second start only comes once the first has its log and waits at setup, so both
			// really run at once.
			Assert.True(BackendProcess.WaitUntil(() => ReadLog().Contains("No station data found, running first time setup."), TimeSpan.FromSeconds(60)));

			_second = Start();
			// The second start must end the first, not the other way round.
			Assert.True(_first.WaitForExit(60_000), "The first service still runs after the second start.");
			Assert.True(BackendProcess.WaitUntil(() => ReadLog().Contains($"This process' command line is"), TimeSpan.FromSeconds(30)));
			// The second stays running after ending the first.
			Assert.False(_second.HasExited);
		}
	}
}
