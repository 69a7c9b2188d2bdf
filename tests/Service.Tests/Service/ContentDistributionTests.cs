using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SOLBETEC.IPC;
using Service.Tests.Communication;
using Service.Tests.Service.StationUi;
using Xunit;
using Zyan.Communication;
using Zyan.Communication.Protocols.Tcp;

namespace Service.Tests.Service
{
	/// <summary>
	/// Job S20: the service, started from its Main against the backend stand-in, runs the content
	/// CLI stand-in (Assets/valvatec-cli.exe) on a catalogue folder and, idle without OpenVR,
	/// installs and uninstalls the station's title as the backend's target status asks.
	/// </summary>
	public sealed class ContentDistributionTests : IDisposable
	{
		private readonly BackendProcess _backend = new BackendProcess();
		private readonly string _home;
		private readonly string _catalogue;
		private readonly string _installLocation;
		private Process? _service;
		private readonly Process _tray = TrayFormTests.StartTray();

		public ContentDistributionTests()
		{
			_home = Directory.CreateDirectory(Path.Combine(_backend.Folder, "home")).FullName;
			_catalogue = Directory.CreateDirectory(Path.Combine(_backend.Folder, "catalogue")).FullName;
			_installLocation = Path.Combine(_backend.Folder, "Northwind Content");
		}

		public void Dispose()
		{
			if (_service != null && !_service.HasExited)
			{
				ServiceProcess.Kill(_service);
			}
			_service?.Dispose();
			_tray.Kill();
			_tray.Dispose();
			// The CLI ends by itself once the service's process is gone.
			Thread.Sleep(3000);
			_backend.Dispose();
		}

		private string ReadLog()
		{
			using var stream = new FileStream(Path.Combine(_home, ".config", "Northwind", "Logs", "CurrentSession.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			return new StreamReader(stream).ReadToEnd();
		}

		private JToken Cave() => JObject.Parse(File.ReadAllText(Path.Combine(_home, ".config", "Northwind", "Content", "Data.db")))["caves"]!.Single();

		/// <summary>
		/// Clicks the tray item at that offset from the menu's bottom and returns the window of the
		/// form it opens.
		/// </summary>
		private static string OpenForm(int offset, string title)
		{
			TrayFormTests.ClickTrayItem(offset);
			string? window = null;
			Assert.True(BackendProcess.WaitUntil(() => (window = TrayFormTests.XDoTool($"search --name \"{title}\"").Split('\n').FirstOrDefault(id => id.Length > 0)) != null, TimeSpan.FromSeconds(20)), title);
			return window!;
		}

		/// <summary>
		/// Switch Game Builds: picks the installed title, asks for its builds and uses the first, 1.0.
		/// </summary>
		private void SwitchToTheFirstBuild(string exePath)
		{
			var window = OpenForm(-86, "Switch Game Builds");
			ClickUntil(window, "53 40", "57 191", () => ReadLog().Contains("Queuing version switch"), TimeSpan.FromSeconds(5));
			ClickUntil(window, "48 236", "62 388", () => File.Exists(exePath) && File.ReadAllText(exePath) == "1.0", TimeSpan.FromSeconds(10));
		}

		/// <summary>
		/// Clicks a list entry and then a button of the form, at those points, again until the condition
		/// holds within the wait: clicks sent before the form lists its entries are lost.
		/// </summary>
		private void ClickUntil(string window, string entry, string button, Func<bool> taken, TimeSpan wait)
		{
			Assert.True(BackendProcess.WaitUntil(() =>
			{
				TrayFormTests.XDoTool($"mousemove --window {window} {entry} click 1 mousemove --window {window} {button} click 1");
				return BackendProcess.WaitUntil(taken, wait);
			}, TimeSpan.FromSeconds(60)), ReadLog());
		}

		[Fact]
		public void SwitchGameBuildsInstallsTheChosenBuildAndPinsTheTitle()
		{
			SwitchToTheFirstBuild(StartAndInstall());
			Assert.True(BackendProcess.WaitUntil(() => (long)Cave()["build"]!["id"]! == 700 && (bool)Cave()["pinned"]!, TimeSpan.FromSeconds(10)), ReadLog());
		}

		[Fact]
		public void UnpinGameUnpinsThePinnedTitle()
		{
			SwitchToTheFirstBuild(StartAndInstall());
			Assert.True(BackendProcess.WaitUntil(() => (bool)Cave()["pinned"]!, TimeSpan.FromSeconds(10)), ReadLog());
			ClickUntil(OpenForm(-64, "Unpin Game"), "53 40", "57 191", () => !(bool)Cave()["pinned"]!, TimeSpan.FromSeconds(5));
		}

		private JToken? StationGame(string id) =>
			_backend.ReadData()["stations"]!.SelectMany(station => station["stationGames"]!).FirstOrDefault(content => (string)content["id"]! == id);

		/// <summary>
		/// Starts the service with -TechSupport, a tray on the display and a catalogue of two builds, and
		/// has the backend's target status install the title: the newest build.
		/// </summary>
		private string StartAndInstall()
		{
			var exe = SelfUpdateTests.ServiceExecutable();
			var dataRoot = Directory.CreateDirectory(Path.Combine(_home, ".config", "Northwind", "Content")).Parent!.FullName;
			File.WriteAllText(Path.Combine(dataRoot, "auth.json"), "{\"token\":\"token-operator\"}");
			// The CLI's database starts with one install location, so nothing is written beside the
			// drives' roots.
			File.WriteAllText(Path.Combine(dataRoot, "Content", "Data.db"), new JObject { ["installLocations"] = new JArray(new JObject { ["id"] = "test", ["path"] = _installLocation }) }.ToString());
			foreach (var version in new[] { "1.0", "2.0" })
			{
				using var zip = ZipFile.Open(Path.Combine(_catalogue, $"CanyonFlight-{version}.zip"), ZipArchiveMode.Create);
				using var writer = new StreamWriter(zip.CreateEntry("CanyonFlight.exe").Open());
				writer.Write(version);
			}
			File.WriteAllText(Path.Combine(_catalogue, "catalogue.json"), "{\"games\":[{\"id\":7,\"title\":\"Canyon Flight\",\"contentOwnershipUUID\":\"ownership-1\",\"uploads\":[{\"id\":70,\"uuid\":\"upload-70\",\"builds\":[{\"id\":700,\"uuid\":\"build-700\",\"userVersion\":\"1.0\",\"archive\":\"CanyonFlight-1.0.zip\"},{\"id\":701,\"uuid\":\"build-701\",\"userVersion\":\"2.0\",\"archive\":\"CanyonFlight-2.0.zip\"}]}]}]}");

			var stations = _backend.ReadData()["stations"]!.Select(station => (string)station["id"]!).ToArray();
			var startInfo = new ProcessStartInfo("mono", $"\"{exe}\" -ApiUrlPrefix {_backend.Url}/graphql -UiUrlPrefix {_backend.Url}/files/ui -VideoReelUrlPrefix {_backend.Url}/files/reel -ContentApiUrlPrefix \"{_catalogue}\" -UpdateUrl {_backend.Folder} -SteamAppBranchRestrictionsUrl {_backend.Url}/Configuration/SteamAppBranchRestrictions.json -TechSupport")
			{
				UseShellExecute = false
			};
			startInfo.EnvironmentVariables["HOME"] = _home;
			startInfo.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(_home, ".config");
			startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
			startInfo.EnvironmentVariables["STACKDRIVER_LOG_FILE"] = Path.Combine(_backend.Folder, "cloud.log");
			// SteamVR is not installed until a test writes the OpenVR stand-in's state file.
			startInfo.EnvironmentVariables["OPENVR_STANDIN_STATE"] = Path.Combine(_backend.Folder, "openvr.json");
			_service = Process.Start(startInfo)!;

			string? stationId = null;
			Assert.True(BackendProcess.WaitUntil(() => (stationId = _backend.ReadData()["stations"]!.Select(station => (string)station["id"]!).Except(stations).FirstOrDefault()) != null, TimeSpan.FromSeconds(90)), ReadLog());
			_backend.Patch("stations", stationId!, JObject.Parse("{\"stationGames\":[{\"id\":\"sg-t\",\"enabled\":true,\"game\":\"game-content\",\"status\":null,\"targetStatus\":\"install_pending\",\"updatedAt\":\"2026-01-01T00:00:00Z\"}]}"));

			Assert.True(BackendProcess.WaitUntil(() => (string?)StationGame("sg-t")!["status"] == "installed", TimeSpan.FromSeconds(90)), ReadLog());
			return Path.Combine(_installLocation, "7", "CanyonFlight.exe");
		}

		/// <summary>Job S12: the installed build is no program the CLI can run, so its launch answers Failed at once and the home app is tried.</summary>
		[Fact]
		public void AContentLaunchThatCannotRunFailsAtOnceAndFallsBackToTheHomeApp()
		{
			StartAndInstall();
			File.WriteAllText(Path.Combine(_backend.Folder, "openvr.json"), "{\"installed\":true,\"running\":true,\"devices\":[{\"class\":\"HMD\",\"position\":[0,1.7,0]}]}");
			using var connection = new ZyanConnection($"tcpex://localhost:{Configuration.TcpPortNumber}/{Configuration.HostName}", new TcpDuplexClientProtocolSetup());
			var launch = Task.Run(() => connection.CreateProxy<ILaunchControlProvider>().StartContent("game-content", false));
			Assert.True(launch.Wait(TimeSpan.FromSeconds(60)), ReadLog());
			Assert.Equal("AllLaunchMethodsFailed", launch.Result);
			Assert.True(ReadLog().Contains("|ERROR|ContentDistributionSystem|Tried starting "), ReadLog());
			Assert.True(ReadLog().Contains("if nothing else is running because we couldn't start 'Canyon Flight' with ID 'game-content'."), ReadLog());
		}

		/// <summary>Job S12: a content title that has ended by itself is let go, so the next launch quits the video reel started after it.</summary>
		[Fact]
		public void AContentTitleThatEndedByItselfNoLongerKeepsTheNextLaunchFromQuittingTheVideoReel()
		{
			var exePath = StartAndInstall();
			File.Copy("/bin/sleep", exePath, true);
			File.WriteAllText(Path.Combine(Path.GetDirectoryName(exePath)!, "manifest.json"), "{\"actions\":[{\"path\":\"CanyonFlight.exe\",\"args\":[\"1\"]}]}");
			File.WriteAllText(Path.Combine(_backend.Folder, "openvr.json"), "{\"installed\":true,\"running\":true,\"devices\":[{\"class\":\"HMD\",\"position\":[0,1.7,0]}]}");
			using var connection = new ZyanConnection($"tcpex://localhost:{Configuration.TcpPortNumber}/{Configuration.HostName}", new TcpDuplexClientProtocolSetup());
			var launchControl = connection.CreateProxy<ILaunchControlProvider>();
			// The title never becomes the scene app, so its launch waits until the next one.
			_ = Task.Run(() => launchControl.StartContent("game-content", false));
			Assert.True(BackendProcess.WaitUntil(() => ReadLog().Split('\n').Any(line => line.Contains("|ContentDistributionSystem|Process with PID '") && line.Contains("' exited.")), TimeSpan.FromSeconds(60)), ReadLog());

			Assert.Equal("Started", launchControl.StartContent("Video Reel", false));
			_ = Task.Run(() => launchControl.StartContent("game-content", false));
			Assert.True(BackendProcess.WaitUntil(() => ReadLog().Split('\n').Count(line => line.Contains("|ContentDistributionSystem|Starting '")) == 2, TimeSpan.FromSeconds(60)), ReadLog());
			Assert.Equal("Started", launchControl.StartContent("Video Reel", false));
		}

		[Fact]
		public void TheTargetStatusInstallsAndUninstallsTheTitleFromTheCatalogue()
		{
			var exePath = StartAndInstall();
			Assert.Equal("2.0", File.ReadAllText(exePath));

			_backend.Patch("stationGames", "sg-t", JObject.Parse("{\"targetStatus\":\"uninstall_pending\"}"));
			Assert.True(BackendProcess.WaitUntil(() => (string?)StationGame("sg-t")!["status"] == "uninstalled", TimeSpan.FromSeconds(60)), ReadLog());
			Assert.False(File.Exists(exePath));

			// A CLI that ends by itself stops the system.
			var cli = Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(id => id.All(char.IsDigit)).First(id =>
			{
				try { return File.ReadAllText($"/proc/{id}/cmdline") is var commandLine && commandLine.Contains("valvatec-cli.exe\0--address") && commandLine.Contains($"--destiny-pid\0{_service!.Id}\0"); }
				catch (IOException) { return false; }
			});
			Process.GetProcessById(int.Parse(cli)).Kill();
			Assert.True(BackendProcess.WaitUntil(() => ReadLog().Contains("The CLI process exited unexpectedly."), TimeSpan.FromSeconds(30)), ReadLog());
		}
	}
}
