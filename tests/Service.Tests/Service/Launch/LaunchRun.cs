using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Service.Tests.Communication;
using Service.Tests.Service.StationUi;
using Xunit;

namespace Service.Tests.Service.Launch
{
	/// <summary>
	/// One service started from its Main against the backend, OpenVR and browser stand-ins, with a
	/// Steam folder (found through Mono's registry under the run's HOME) whose second library holds
	/// a title. Titles are copies of sleep; a test writes the stand-in's scene application as the
	/// runtime does when a title connects. Launches are asked for as the station UI page does. The
	/// tray (trayer) runs first so the service's icon docks; SteamVR has a Mixed Reality driver.
	/// </summary>
	public sealed class LaunchRun : IDisposable
	{
		public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
		private readonly string _pageFolder;
		private readonly Process _tray = TrayFormTests.StartTray();
		private Process _service;
		private int _commands;

		internal BackendProcess Backend { get; } = new BackendProcess();
		public string Home { get; }
		public string StateFile { get; }
		public string StationId { get; }
		public string Library { get; }
		public string Titles { get; }
		public string Log => Path.Combine(Home, ".config", "Northwind", "Logs", "CurrentSession.log");

		public LaunchRun()
		{
			var folder = Backend.Folder;
			Home = Directory.CreateDirectory(Path.Combine(folder, "home")).FullName;
			_pageFolder = Directory.CreateDirectory(Path.Combine(folder, "page")).FullName;
			Titles = Directory.CreateDirectory(Path.Combine(folder, "titles")).FullName;
			StateFile = Path.Combine(folder, "openvr.json");

			var steam = Directory.CreateDirectory(Path.Combine(folder, "steam", "steamapps")).Parent!.FullName;
			Library = Directory.CreateDirectory(Path.Combine(folder, "library", "steamapps")).Parent!.FullName;
			File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"), $"\"libraryfolders\"\n{{\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{Library}\"\n\t}}\n}}\n");
			var registry = Directory.CreateDirectory(Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "valve", "steam")).FullName;
			File.WriteAllText(Path.Combine(registry, "values.xml"), $"<values>\n<value name=\"SteamPath\"\ntype=\"string\">{steam}</value>\n</values>");
			SetBranch(null);
			Title(Path.Combine(Library, "steamapps", "common", "OrbitRunner", "OrbitRunner.exe"));
			Title(Path.Combine(Titles, "SteamTour", "SteamTour.exe"));
			Title(Path.Combine(Titles, "SkyClimb", "SkyClimb.exe"));
			Title(Path.Combine(Titles, "Home", "Home.exe"));
			Title(Path.Combine(folder, "runtime", "bin", "win64", "vrserver.exe"));
			Directory.CreateDirectory(Path.Combine(folder, "runtime", "drivers", "driver_MixedReality"));

			File.WriteAllText(StateFile, new JObject
			{
				["installed"] = true,
				["runtimePath"] = Path.Combine(folder, "runtime"),
				["running"] = true,
				["devices"] = JArray.Parse("[{\"class\":\"HMD\",\"position\":[0,1.7,0]}]"),
				["applications"] = new JArray(
					new JObject { ["key"] = "openvr.tool.steamvr_tutorial", ["name"] = "SteamVR Tutorial", ["binaryPath"] = Path.Combine(Titles, "SteamTour", "SteamTour.exe"), ["arguments"] = "600" },
					new JObject { ["key"] = "steam.app.999", ["name"] = "Stranger", ["binaryPath"] = "/opt/stranger/stranger.exe" })
			}.ToString());
			Directory.CreateDirectory(Path.Combine(Home, ".config", "Northwind"));

			// The station's titles: one by its executable under %STEAM_PATH% (restricted Steam app
			// 100001), the SteamVR tutorial (its OpenVR key, although its executable exists too),
			// one whose executable is missing, and the home app.
			Backend.Patch("games", "game-path", JObject.Parse("{\"arguments\":\"600\",\"uri\":\"steam://rungameid/100001\"}"));
			Backend.Patch("games", "game-uri", new JObject { ["launchMethod"] = "path", ["filePath"] = Path.Combine(Titles, "SkyClimb", "SkyClimb.exe"), ["arguments"] = "600", ["uri"] = "steam://launch/8005105440492103152/vr" });
			Backend.Patch("games", "game-content", new JObject { ["filePath"] = Path.Combine(Titles, "Missing", "Missing.exe"), ["ownership"] = null, ["license"] = null });
			Backend.Patch("games", "game-appkey", new JObject { ["launchMethod"] = "path", ["filePath"] = Path.Combine(Titles, "Home", "Home.exe"), ["arguments"] = "600" });

			var repository = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(repository, "Program.sln")))
			{
				repository = Path.GetDirectoryName(repository.TrimEnd(Path.DirectorySeparatorChar))!;
			}

			var configuration = Path.GetFileName(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));
			var exe = Path.Combine(repository, "SOLBETEC.Service", "bin", configuration, "net48", "SOLBETEC.Service.exe");
			var url = Backend.Url;
			var stations = Backend.ReadData()["stations"]!.Select(station => (string)station["id"]!).ToArray();
			var startInfo = new ProcessStartInfo("mono", $"\"{exe}\" -ApiUrlPrefix {url}/graphql -UiUrlPrefix {url}/files/ui -VideoReelUrlPrefix {url}/files/reel -ContentApiUrlPrefix {url}/content -UpdateUrl {folder} -SteamAppBranchRestrictionsUrl {url}/Configuration/SteamAppBranchRestrictions.json")
			{
				UseShellExecute = false
			};
			startInfo.EnvironmentVariables["HOME"] = Home;
			startInfo.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
			startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
			startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(folder, "machine");
			startInfo.EnvironmentVariables["STACKDRIVER_LOG_FILE"] = Path.Combine(folder, "cloud.log");
			startInfo.EnvironmentVariables["OPENVR_STANDIN_STATE"] = StateFile;
			startInfo.EnvironmentVariables["CEFSHARP_PAGE_DIR"] = _pageFolder;
			startInfo.EnvironmentVariables["CEFSHARP_SCRIPT_LOG"] = Path.Combine(folder, "scripts.log");
			startInfo.EnvironmentVariables["SessionTracking__ApiEndpoint"] = url + "/content-sessions";
			// A browser made before the station UI interop system listens for its creation binds
			// nothing (the systems start while they are still being joined): the service then
			// starts once more, on a new station.
			for (var attempt = 0; ; attempt++)
			{
				File.WriteAllText(Path.Combine(Home, ".config", "Northwind", "auth.json"), "{\"token\":\"token-operator\"}");
				File.Delete(Path.Combine(Home, ".config", "Northwind", "Settings", "Data.db"));
				File.Delete(Log);
				_service = Process.Start(startInfo)!;

				string? stationId = null;
				Assert.True(BackendProcess.WaitUntil(() => (stationId = Backend.ReadData()["stations"]!.Select(station => (string)station["id"]!).Except(stations).FirstOrDefault()) != null, TimeSpan.FromSeconds(90)), "No station was created.");
				StationId = stationId!;
				stations = stations.Concat(new[] { StationId }).ToArray();
				// The home app stays off until a test turns it on, so that it does not start
				// between the other launches.
				Backend.Patch("stations", StationId, JObject.Parse("{\"launcherEnabled\":false}"));
				SetStationGames();
				Assert.True(BackendProcess.WaitUntil(() => ReadLog().Contains("-[\"StationUiBrowserStarted\"]-> \"WaitingForBoundObject\""), Timeout), ReadLog());
				if (BackendProcess.WaitUntil(() => Page(JObject.Parse("{\"bind\":[\"interopToCEF\"]}")).Any(), attempt < 2 ? TimeSpan.FromSeconds(10) : Timeout))
				{
					break;
				}

				ServiceProcess.Kill(_service);
			}

			Assert.True(BackendProcess.WaitUntil(() => ReadLog().Contains("|Creating 9 shortcuts."), Timeout), "The station's titles did not arrive.");
			Assert.True(BackendProcess.WaitUntil(() => ReadLog().Contains("\"Polling\" -[\"QuitCompleted\"]-> \"NoSceneApp\""), Timeout), "No scene app state.");
		}

		public void SetStationGames(string? disabled = null)
			=> Backend.Patch("stations", StationId, JObject.Parse("{\"stationGames\":["
				+ string.Join(",", new[] { "game-path", "game-uri", "game-content", "game-appkey" }.Select(game => $"{{\"id\":\"sg-{game}\",\"enabled\":{(game == disabled ? "false" : "true")},\"game\":\"{game}\",\"status\":\"installed\",\"targetStatus\":\"installed\",\"updatedAt\":\"2026-01-01T00:00:00Z\"}}"))
				+ "]}"));

		/// <summary>Runs the body with the home app on, the experience's launcher being the given title; ends the home app after.</summary>
		public void WithHomeApp(string launcher, Action body)
		{
			Backend.Patch("experiences", "exp-1", new JObject { ["launcher"] = launcher });
			Backend.Patch("stations", StationId, JObject.Parse("{\"launcherEnabled\":true}"));
			try
			{
				body();
			}
			finally
			{
				Backend.Patch("stations", StationId, JObject.Parse("{\"launcherEnabled\":false}"));
				Backend.Patch("experiences", "exp-1", JObject.Parse("{\"launcher\":\"93208360-21a6-11e8-b37e-5f1880ecba41\"}"));
				EndTitles("Home");
				// The OpenVR stand-in looks for an ended scene app every 500 ms; the next test's scene
				// app must not replace it before the service has seen it quit.
				Thread.Sleep(TimeSpan.FromSeconds(1.5));
			}
		}

		public static string ReadLink(string path)
		{
			using var readlink = Process.Start(new ProcessStartInfo("readlink", path) { UseShellExecute = false, RedirectStandardOutput = true })!;
			return readlink.StandardOutput.ReadToEnd().Trim();
		}

		/// <summary>Ends this run's titles of those names.</summary>
		public void EndTitles(params string[] names)
		{
			foreach (var process in names.SelectMany(Process.GetProcessesByName).Where(process => ReadLink($"/proc/{process.Id}/exe").StartsWith(Backend.Folder)))
			{
				process.Kill();
				process.WaitForExit();
			}
		}

		private static void Title(string path)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			File.Copy("/bin/sleep", path, true);
		}

		/// <summary>Writes the app manifest of Steam app 100001 in the second library, on the given beta branch or the default one.</summary>
		public void SetBranch(string? branch)
			=> File.WriteAllText(Path.Combine(Library, "steamapps", "appmanifest_100001.acf"),
				"\"AppState\"\n{\n\t\"appid\"\t\t\"100001\"\n" + (branch == null ? "" : $"\t\"UserConfig\"\n\t{{\n\t\t\"BetaKey\"\t\t\"{branch}\"\n\t}}\n") + "}\n");

		public string ReadLog()
		{
			if (!File.Exists(Log)) { return string.Empty; }
			using var stream = new FileStream(Log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			return new StreamReader(stream).ReadToEnd();
		}

		public void WaitForLog(int from, string part)
			=> Assert.True(BackendProcess.WaitUntil(() => ReadLog().Substring(from).Contains(part), Timeout), $"No '{part}' in:\n{ReadLog().Substring(from)}");

		/// <summary>Does what the page does; gives the browser stand-in's answer.</summary>
		public JToken Page(JObject command)
		{
			command["browser"] = "/files/ui";
			var name = Path.Combine(_pageFolder, $"{++_commands:D3}");
			File.WriteAllText(name + ".tmp", command.ToString());
			File.Move(name + ".tmp", name + ".json");
			Assert.True(BackendProcess.WaitUntil(() => File.Exists(name + ".result") && new FileInfo(name + ".result").Length > 0, TimeSpan.FromMinutes(3)), "The page command was not run: " + command);
			var answer = JObject.Parse(File.ReadAllText(name + ".result"));
			Assert.True(answer["error"] == null, (string?)answer["error"]);
			return answer["result"]!;
		}

		public Task<JToken> CallAsync(string method, params string[] args)
			=> Task.Run(() => Page(new JObject { ["call"] = new JObject { ["object"] = "interopToCEF", ["method"] = method, ["args"] = new JArray(args.Cast<object>().ToArray()) } }));

		/// <summary>The running process started from the given executable, once it is there.</summary>
		public Process WaitForProcess(string name)
		{
			Process? process = null;
			Assert.True(BackendProcess.WaitUntil(() => (process = Process.GetProcessesByName(name).FirstOrDefault()) != null, Timeout), $"{name} did not start.");
			return process!;
		}

		/// <summary>Makes the process the runtime's scene application, rendering, as a title does once it runs.</summary>
		public void SetSceneApp(int processId, string? key = null)
			=> Assert.True(BackendProcess.WaitUntil(() =>
			{
				var state = JObject.Parse(File.ReadAllText(StateFile));
				state["sceneApplication"] = new JObject { ["processId"] = processId, ["key"] = key, ["state"] = "Running", ["rendering"] = true };
				File.WriteAllText(StateFile, state.ToString());
				return true;
			}, Timeout));

		public void Dispose()
		{
			if (!_service.HasExited)
			{
				ServiceProcess.Kill(_service);
			}

			_service.Dispose();
			EndTitles("OrbitRunner", "SteamTour", "SkyClimb", "Home", "vrserver");
			_tray.Kill();
			_tray.Dispose();
			Backend.Dispose();
		}
	}
}
