using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Service.Tests.Communication;
using Service.Tests.Service.StationUi;
using Xunit;

namespace Service.Tests.Service
{
	/// <summary>
	/// Job S21: the service, installed as "Northwind/app-1.0.0" of a temporary folder and set up
	/// against the backend stand-in through its auth file, finds release 1.1.0 in a local feed,
	/// falls back from the delta (its own full package isn't kept, so the delta can't apply) to the
	/// full package, applies it and restarts from "app-1.1.0". Needs a display (xvfb-run).
	/// </summary>
	public sealed class SelfUpdateTests : IDisposable
	{
		private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "self-update-" + Guid.NewGuid().ToString("N"))).FullName;

		private string Home => Path.Combine(_root, "home");
		private string Feed => Path.Combine(_root, "feed");
		private string AppRoot => Path.Combine(_root, "Northwind");

		public void Dispose()
		{
			// The restarted service and anything else started from the temporary folder.
			foreach (var process in Process.GetProcesses())
			{
				try
				{
					if (File.ReadAllText($"/proc/{process.Id}/cmdline").Contains(_root))
					{
						process.Kill();
					}
				}
				catch (Exception)
				{
					// Gone already, or not ours to read.
				}
			}

			Thread.Sleep(500);
			Directory.Delete(_root, true);
		}

		[Fact]
		public void TheServiceUpdatesItselfFromTheFeedAndRestartsInTheNewVersion()
		{
			using var backend = new BackendProcess();
			var built = Path.GetDirectoryName(ServiceExecutable())!;
			var oldApp = Path.Combine(AppRoot, "app-1.0.0");
			CopyDirectory(built, oldApp);
			MakeFeed(oldApp);
			var company = FileVersionInfo.GetVersionInfo(Path.Combine(oldApp, "SOLBETEC.Service.exe")).CompanyName;
			Directory.CreateDirectory(Path.Combine(Home, ".config", company));
			File.WriteAllText(Path.Combine(Home, ".config", company, "auth.json"), "{\"token\": \"token-operator\"}");

			var arguments = $"-ApiUrlPrefix {backend.Url}/graphql -UiUrlPrefix {backend.Url}/files/ui -VideoReelUrlPrefix {backend.Url}/files/reel "
			                + $"-ContentApiUrlPrefix {backend.Url}/content -UpdateUrl \"{Feed}\" -UpdateTimeout 0 -SteamAppBranchRestrictionsUrl {backend.Url}/Configuration/SteamAppBranchRestrictions.json";
			var startInfo = new ProcessStartInfo("mono", $"\"{Path.Combine(oldApp, "SOLBETEC.Service.exe")}\" {arguments}") { UseShellExecute = false, WorkingDirectory = oldApp };
			startInfo.EnvironmentVariables["HOME"] = Home;
			startInfo.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
			startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
			startInfo.EnvironmentVariables["STACKDRIVER_LOG_FILE"] = Path.Combine(_root, "cloud.log");
			using var service = Process.Start(startInfo)!;

			var newExecutable = Path.Combine(AppRoot, "app-1.1.0", "SOLBETEC.Service.exe");
			var deadline = DateTime.UtcNow.AddMinutes(2);
			while (DateTime.UtcNow < deadline && !(service.HasExited && IsRunning(newExecutable)))
			{
				Thread.Sleep(500);
			}

			Assert.True(service.HasExited, "The old version is still running.");
			Assert.True(IsRunning(newExecutable), "The new version wasn't started.");
			Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(AppRoot, "app-1.1.0", "release.txt")));

			// The new version reads back the station that the old one stored, and starts without a sign-in.
			var session = Path.Combine(Home, ".config", company, "Logs", "CurrentSession.log");
			Assert.True(BackendProcess.WaitUntil(() => StationUiRun.Read(session).Contains(newExecutable)
			                                           && StationUiRun.Read(session).Contains("ServiceSystem|Transitioned: \"Unstarted\" -[\"Start\"]->"), TimeSpan.FromSeconds(60)), StationUiRun.Read(session));
		}

		/// <summary>
		/// The service, taken for "Northwind/app-1.0.0" through SQUIRREL_APP_DIR, finds 1.1.0 on a feed
		/// that holds the package request back, so it stays in Downloading. The page's restart request
		/// goes through ServiceSystem.RestartAsync to SquirrelSystem.RequestShutdownAsync, which refuses
		/// it: nothing restarts and the download goes on.
		/// </summary>
		[Fact]
		public void ARestartDuringTheDownloadIsRefused()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var feedUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
			listener.Stop();
			var held = new List<HttpListenerContext>();
			using var feed = new HttpListener { Prefixes = { feedUrl } };
			feed.Start();
			feed.BeginGetContext(Serve, null);
			void Serve(IAsyncResult result)
			{
				try
				{
					var context = feed.EndGetContext(result);
					feed.BeginGetContext(Serve, null);
					if (context.Request.Url.AbsolutePath.EndsWith("/RELEASES"))
					{
						var releases = Encoding.ASCII.GetBytes(new string('0', 40) + " Northwind-1.1.0-full.nupkg 1");
						context.Response.OutputStream.Write(releases, 0, releases.Length);
						context.Response.Close();
						return;
					}

					lock (held) { held.Add(context); }
				}
				catch (Exception)
				{
					// The feed was closed with the test.
				}
			}

			Environment.SetEnvironmentVariable("SQUIRREL_APP_DIR", Path.Combine(AppRoot, "app-1.0.0"));
			try
			{
				using var run = new UpdatingRun($"-UpdateUrl {feedUrl} -UpdateTimeout 0");
				run.WaitForServiceLog("SquirrelSystem", "-[\"IdleStarted\"]-> \"Downloading\"");
				run.Bind();
				run.Call("restartBackgroundService");

				var log = StationUiRun.Read(run.ServiceLog);
				Assert.DoesNotContain("Restarting the app with arguments", log);
				Assert.EndsWith("-[\"IdleStarted\"]-> \"Downloading\"", log.Split('\n').Last(line => line.Contains("|SquirrelSystem|")).TrimEnd());
				run.Bind();

				// A download that fails ends the update instead of staying in Downloading.
				lock (held) { held.ForEach(context => { context.Response.StatusCode = 500; context.Response.Close(); }); held.Clear(); }
				run.WaitForServiceLog("SquirrelSystem", "-[\"DownloadFailed\"]-> \"Unstarted\"");
			}
			finally
			{
				Environment.SetEnvironmentVariable("SQUIRREL_APP_DIR", null);
				// Answered before the feed closes, which Mono's listener doesn't survive with a request open.
				lock (held) { held.ForEach(context => context.Response.Abort()); }
			}
		}

		private sealed class UpdatingRun : StationUiRun
		{
			public UpdatingRun(string arguments) : base(arguments)
			{
			}
		}

		/// <summary>The service as the solution builds it, in the tests' own configuration (bin/&lt;configuration&gt;/net48/).</summary>
		internal static string ServiceExecutable()
		{
			var repository = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(repository, "Program.sln")))
			{
				repository = Path.GetDirectoryName(repository.TrimEnd(Path.DirectorySeparatorChar))!;
			}

			var configuration = Path.GetFileName(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));
			return Path.Combine(repository, "SOLBETEC.Service", "bin", configuration, "net48", "SOLBETEC.Service.exe");
		}

		private static bool IsRunning(string executable)
			=> Directory.GetDirectories("/proc").Any(directory =>
			{
				try
				{
					return File.ReadAllText(Path.Combine(directory, "cmdline")).Contains(executable);
				}
				catch (Exception)
				{
					return false;
				}
			});

		/// <summary>
		/// Release 1.1.0 as a full package (the app folder plus release.txt) and as a delta from
		/// 1.0.0 (release.txt, and an empty "&lt;path&gt;.same" for every file kept).
		/// </summary>
		private void MakeFeed(string app)
		{
			Directory.CreateDirectory(Feed);
			var files = Directory.GetFiles(app, "*", SearchOption.AllDirectories).Select(file => file.Substring(app.Length + 1)).ToArray();
			var full = Path.Combine(Feed, "Northwind-1.1.0-full.nupkg");
			var delta = Path.Combine(Feed, "Northwind-1.1.0-delta.nupkg");
			using (var archive = ZipFile.Open(full, ZipArchiveMode.Create))
			{
				foreach (var file in files)
				{
					archive.CreateEntryFromFile(Path.Combine(app, file), file);
				}

				WriteEntry(archive.CreateEntry("release.txt").Open(), "1.1.0");
			}

			using (var archive = ZipFile.Open(delta, ZipArchiveMode.Create))
			{
				foreach (var file in files)
				{
					WriteEntry(archive.CreateEntry(file + ".same").Open(), string.Empty);
				}

				WriteEntry(archive.CreateEntry("release.txt").Open(), "1.1.0");
			}

			File.WriteAllLines(Path.Combine(Feed, "RELEASES"), new[] { full, delta }.Select(package =>
			{
				using var sha1 = SHA1.Create();
				var bytes = File.ReadAllBytes(package);
				return $"{BitConverter.ToString(sha1.ComputeHash(bytes)).Replace("-", string.Empty)} {Path.GetFileName(package)} {bytes.Length}";
			}));
		}

		private static void WriteEntry(Stream entry, string text)
		{
			using var writer = new StreamWriter(entry);
			writer.Write(text);
		}

		private static void CopyDirectory(string source, string target)
		{
			foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
			{
				var copy = Path.Combine(target, file.Substring(source.Length + 1));
				Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
				File.Copy(file, copy);
			}
		}
	}
}
