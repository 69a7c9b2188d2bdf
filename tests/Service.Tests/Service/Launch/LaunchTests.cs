using System;
using System.Diagnostics;
using System.IO;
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

namespace Service.Tests.Service.Launch
{
	/// <summary>
	/// Jobs S5, S7, S12, S13, S14 and S23 through the service started from its Main (LaunchRun), and
	/// the rules they rest on: launch-method order, home-app fall-back and its loop guard, branch
	/// refusal and the home app's delay after the last launch.
	/// </summary>
	public sealed class LaunchTests : IClassFixture<LaunchRun>
	{
		private readonly LaunchRun _run;

		public LaunchTests(LaunchRun run) => _run = run;

		/// <summary>
		/// Kills the process if it still runs, then waits until it has really exited before the
		/// test goes on.
		/// </summary>
		private static void End(Process process)
		{
			if (!process.HasExited)
			{
				process.Kill();
			}

			process.WaitForExit();
		}

		/// <summary>
		/// The page answers with a JSON string whose "data" field holds the launch result.
		/// </summary>
		private string StartGame(string id) => (string)JObject.Parse(_run.CallAsync("startGame", $"{{\"id\":\"{id}\"}}").Result.Value<string>())["data"]!;

		[Fact]
		public void ATitleStartsByItsExecutableFromTheSecondSteamLibraryInItsFolderAndQuits()
		{
			// Later log waits look only past this mark, so lines written during earlier tests
			// can't match.
			var mark = _run.ReadLog().Length;
			var launch = _run.CallAsync("startGame", "{\"id\":\"game-path\"}");
			using var title = _run.WaitForProcess("OrbitRunner");
			var folder = Path.Combine(_run.Library, "steamapps", "common", "OrbitRunner");
			// /proc cmdline holds NUL-separated arguments: the executable's path, then "600".
			Assert.Equal(Path.Combine(folder, "OrbitRunner.exe") + "\0" + "600\0", File.ReadAllText($"/proc/{title.Id}/cmdline"));
			Assert.Equal(folder, LaunchRun.ReadLink($"/proc/{title.Id}/cwd"));
			// Makes this process the scene app; the launch answers only once that has happened.
			_run.SetSceneApp(title.Id);
			Assert.Equal("{\"data\":\"Succeeded\"}", launch.Result.Value<string>());
			_run.WaitForLog(mark, "-[\"RenderingStarted\"]-> \"Rendering\"\" (Orbit Runner)\"");

			_run.CallAsync("quitCurrentApp").Wait();
			Assert.True(title.WaitForExit(10000));
			_run.WaitForLog(mark, "\"Rendering\" -[\"QuitCompleted\"]-> \"NoSceneApp\"");
		}

		/// <summary>Job S26: the companion program that the service starts links to it and posts the session of a title the service launched.</summary>
		[Fact]
		public void TheCompanionPostsTheSessionOfALaunchedTitleWithTheServicesStation()
		{
			var mark = _run.ReadLog().Length;
			var sessions = Sessions().Length;
			// A home-app start of this title by another test may still wait for its ended process.
			var launch = _run.CallAsync("startGame", "{\"id\":\"game-appkey\",\"restartIfRunning\":true}");
			using var title = _run.WaitForProcess("Home");
			_run.SetSceneApp(title.Id);
			Assert.Equal("{\"data\":\"Succeeded\"}", launch.Result.Value<string>());
			// Runs the title for three seconds so the posted duration falls within 2 to 20.
			Thread.Sleep(3000);
			End(title);
			_run.WaitForLog(mark, "\"Rendering\" -[\"QuitCompleted\"]-> \"NoSceneApp\"");

			Assert.True(BackendProcess.WaitUntil(() => Sessions().Length > sessions, LaunchRun.Timeout), "No session was posted.");
			var session = Sessions().Last();
			Assert.Equal(_run.StationId, (string)session["station"]!["uuid"]!);
			Assert.Equal("Deep Dive", (string)session["content"]!["name"]!);
			Assert.InRange((long)session["duration"]!, 2, 20);
		}

		[Fact]
		public void TheServiceStartsItsCompanionAgainWhenTheLinkIsLost()
		{
			var mark = _run.ReadLog().Length;
			using var companion = _run.WaitForProcess("ValvaTec.Windows");
			var id = companion.Id;
			End(companion);
			_run.WaitForLog(mark, "\"ConnectionLost\" -[\"Start\"]-> \"Running\"");
			// A companion with a new process id proves a restart and not the old process.
			Assert.True(BackendProcess.WaitUntil(() => Process.GetProcessesByName("ValvaTec.Windows").Any(process => process.Id != id), LaunchRun.Timeout), "No companion was started again.");
		}

		private JToken[] Sessions() => _run.Backend.Received()["contentSessions"]!.Select(session => session["body"]!).Where(body => (string)body["content"]!["uuid"]! == "sg-game-appkey").ToArray();

		[Fact]
		public void TheTutorialStartsThroughItsOpenVRKeyBeforeItsExecutable()
		{
			var mark = _run.ReadLog().Length;
			Assert.Equal("Succeeded", StartGame("game-uri"));
			_run.WaitForLog(mark, "|Starting app 'Sky Climb' with ID 'game-uri' via OpenVR.");
			using var tutorial = _run.WaitForProcess("SteamTour");
			// Started through its OpenVR key, the title's own executable must never run.
			Assert.Empty(Process.GetProcessesByName("SkyClimb"));
			End(tutorial);
			_run.WaitForLog(mark, "-[\"QuitCompleted\"]-> \"NoSceneApp\"");
		}

		[Fact]
		public void ARestrictedSteamTitleOnABranchThatIsNotAllowedIsRefused()
		{
			var mark = _run.ReadLog().Length;
			_run.SetBranch("beta");
			try
			{
				Assert.Equal("Failed", StartGame("game-path"));
				_run.WaitForLog(mark, "Steam app '\"100001\"' is installed on branch '\"beta\"', which is \"not allowed\".");
				// A refused branch must not even attempt a start.
				Assert.DoesNotContain("Starting app 'Orbit Runner'", _run.ReadLog().Substring(mark));
			}
			finally
			{
				// Resets the branch so later launches aren't refused.
				_run.SetBranch(null);
			}
		}

		[Fact]
		public void AnUnknownSceneAppIsNamedByItsOpenVRApplication()
		{
			var mark = _run.ReadLog().Length;
			using var stranger = Process.Start(new ProcessStartInfo("sleep", "600") { UseShellExecute = false })!;
			_run.SetSceneApp(stranger.Id, "steam.app.999");
			_run.WaitForLog(mark, "-[\"RenderingStarted\"]-> \"Rendering\"\" (Stranger)\"");
			End(stranger);
			_run.WaitForLog(mark, "\"Rendering\" -[\"QuitCompleted\"]-> \"NoSceneApp\"");
		}

		[Fact]
		public void AFailedLaunchFallsBackToTheHomeAppAndTheHomeAppItselfDoesNotLoop()
		{
			var mark = _run.ReadLog().Length;
			_run.WithHomeApp("game-content", () =>
			{
				// The home app is the title whose executable is missing: each try of it ends there,
				// none falls back to it again.
				_run.WaitForLog(mark, "|Not starting app 'Canyon Flight' with ID 'game-content' because no start method was able to do so and it's the home app.");
				// Gives further tries two seconds to show up. Each home-app refusal must pair with
				// exactly one missing-executable line, so no try falls back to the home app again.
				Thread.Sleep(2000);
				var log = _run.ReadLog().Substring(mark);
				Assert.Equal(Count(log, "and it's the home app."), Count(log, "because the app's executable doesn't exist"));

				mark = _run.ReadLog().Length;
				_run.Backend.Patch("experiences", "exp-1", JObject.Parse("{\"launcher\":\"game-appkey\"}"));
				_run.Backend.Patch("stations", _run.StationId, JObject.Parse("{\"title\":\"Bay 9\"}"));
				_run.WaitForLog(mark, "The home app to use was changed to 'Deep Dive'");
				using var home = _run.WaitForProcess("Home");
				_run.SetSceneApp(home.Id);
				_run.WaitForLog(mark, "(Deep Dive)");

				mark = _run.ReadLog().Length;
				// A failed launch answers Failed and then queues the home app in case nothing else
				// is running.
				Assert.Equal("Failed", StartGame("game-content"));
				_run.WaitForLog(mark, "|Starting 'Deep Dive' with ID 'game-appkey' if nothing else is running because we couldn't start 'Canyon Flight' with ID 'game-content'.");
			});
		}

		/// <summary>The pixels of the tray menu's row at that height (as in ClickTrayItem), once painted; the menu is closed again.</summary>
		private static string TrayRow(int offset)
		{
			var menu = TrayFormTests.OpenTrayMenu();
			string? row = null, previous;
			// Screenshots every half second until two in a row match, so the menu has finished
			// painting. The 16-pixel-high crop is centred on the row.
			do
			{
				previous = row;
				Thread.Sleep(500);
				using var import = Process.Start(new ProcessStartInfo("import", $"-window root -crop {menu.Width}x16+{menu.Left}+{menu.Y(offset) - 8} ppm:-") { UseShellExecute = false, RedirectStandardOutput = true })!;
				var pixels = new MemoryStream();
				import.StandardOutput.BaseStream.CopyTo(pixels);
				row = Convert.ToBase64String(pixels.ToArray());
			}
			while (row != previous);
			TrayFormTests.XDoTool("key Escape");
			return row;
		}

		[Fact]
		public void TheTrayItemOfTheHomeAppFollowsTheStationsHomeApp()
		{
			// "Start Launcher (Disabled)", then "Start Deep Dive", "Start Sky Climb" and "Start Deep Dive" again.
			var disabled = TrayRow(44);
			_run.WithHomeApp("game-appkey", () =>
			{
				string? deepDive = null;
				Assert.True(BackendProcess.WaitUntil(() => (deepDive = TrayRow(44)) != disabled, LaunchRun.Timeout));
				_run.Backend.Patch("experiences", "exp-1", JObject.Parse("{\"launcher\":\"game-uri\"}"));
				Assert.True(BackendProcess.WaitUntil(() => TrayRow(44) != deepDive, LaunchRun.Timeout));
				_run.Backend.Patch("experiences", "exp-1", JObject.Parse("{\"launcher\":\"game-appkey\"}"));
				Assert.True(BackendProcess.WaitUntil(() => TrayRow(44) == deepDive, LaunchRun.Timeout));
			});
		}

		[Fact]
		public void TheMixedRealityTrayItemStopsSteamVRRunsTheSupportToolStartsSteamVRAndFlips()
		{
			// SteamVR runs (its server, a copy of sleep in the runtime's bin folder); the item reads "Enable ...".
			var mark = _run.ReadLog().Length;
			using var server = Process.Start(new ProcessStartInfo(Path.Combine(_run.Backend.Folder, "runtime", "bin", "win64", "vrserver.exe"), "600") { UseShellExecute = false })!;
			var enable = TrayRow(-65);
			TrayFormTests.ClickTrayItem(-65);
			Assert.True(server.WaitForExit(20000));
			_run.WaitForLog(mark, "|Successfully started SteamVR via the Steam URL.");
			// Part 009 wrote Mono's registry (HKEY_LOCAL_MACHINE under MONO_REGISTRY_PATH, HKEY_CURRENT_USER under HOME).
			Assert.Contains("\"DisableBloomFor6dof\"\ntype=\"int\">1<", File.ReadAllText(Path.Combine(_run.Backend.Folder, "machine", "LocalMachine", "software", "microsoft", "windows", "dwm", "values.xml")));
			Assert.Contains("\"ScreensaverModeEnabled\"\ntype=\"int\">1<", File.ReadAllText(Path.Combine(_run.Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "holographic", "values.xml")));
			Assert.True(BackendProcess.WaitUntil(() => TrayRow(-65) != enable, LaunchRun.Timeout));
		}

		[Fact]
		public void ALaunchWaitingForItsTitleIsCancelledFromThePage()
		{
			// Launched as the in-headset launcher does (IPC), since the page's calls run one at a time.
			using var connection = new ZyanConnection($"tcpex://localhost:{Configuration.TcpPortNumber}/{Configuration.HostName}", new TcpDuplexClientProtocolSetup());
			// StartContent blocks until the title runs or the launch is cancelled, so it runs on
			// another thread.
			var launch = Task.Run(() => connection.CreateProxy<ILaunchControlProvider>().StartContent("game-path", false));
			using var title = _run.WaitForProcess("OrbitRunner");
			_run.CallAsync("cancelLaunch").Wait();
			Assert.Equal("Canceled", launch.Result);
			End(title);
		}

		/// <summary>
		/// The number of occurrences is the pieces minus one, so "a-b-c" split on "-" gives 3
		/// pieces and 2 hits.
		/// </summary>
		private static int Count(string text, string part) => text.Split(new[] { part }, StringSplitOptions.None).Length - 1;

		[Fact]
		public void TheHomeAppStartsByItselfFifteenSecondsAfterTheLastLaunch()
		{
			var launch = _run.CallAsync("startGame", "{\"id\":\"game-path\"}");
			using var title = _run.WaitForProcess("OrbitRunner");
			_run.SetSceneApp(title.Id);
			Assert.Equal("{\"data\":\"Succeeded\"}", launch.Result.Value<string>());
			var launched = DateTime.UtcNow;
			var mark = _run.ReadLog().Length;

			// Turned on while a title runs, the home app waits for it to end.
			_run.WithHomeApp("game-appkey", () =>
			{
				_run.WaitForLog(mark, "The home app to use was changed to 'Deep Dive'");
				End(title);
				_run.WaitForLog(mark, "-[\"QuitCompleted\"]-> \"NoSceneApp\"");
				// Right after the title ends, the home app has not started yet; it waits out the
				// delay.
				Assert.Empty(Process.GetProcessesByName("Home"));

				using var home = _run.WaitForProcess("Home");
				var waited = DateTime.UtcNow - launched;
				// Measured from the last launch, not from the title's end: 15 s expected, with
				// slack on both sides.
				Assert.InRange(waited.TotalSeconds, 13.5, 25);
				_run.WaitForLog(mark, "|Starting app 'Deep Dive' with ID 'game-appkey' because nothing else is running.");
				_run.SetSceneApp(home.Id);
				_run.WaitForLog(mark, "|App 'Deep Dive' with ID 'game-appkey' was successfully recognized as the current scene app");
			});
		}

		/// <summary>Job S23: the target of a shortcut that the service wrote, the control program, run with its arguments starts the title; an unknown id gets the service's answer.</summary>
		[Fact]
		public void AContentShortcutStartsItsTitleThroughTheControlProgram()
		{
			var mark = _run.ReadLog().Length;
			var shortcut = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(SelfUpdateTests.ServiceExecutable())!, "Northwind", "Content", "Orbit Runner.lnk"))
				.Where(line => line.Contains("=")).ToDictionary(line => line.Substring(0, line.IndexOf('=')), line => line.Substring(line.IndexOf('=') + 1));
			Process Control(string arguments) => Process.Start(new ProcessStartInfo(shortcut["Target"], arguments) { UseShellExecute = false, WorkingDirectory = shortcut["WorkingDirectory"], RedirectStandardOutput = true })!;

			using var control = Control(shortcut["Arguments"]);
			using var title = _run.WaitForProcess("OrbitRunner");
			_run.SetSceneApp(title.Id);
			// The control program prints the service's answer and exits with 0 for Started.
			Assert.Equal("Started", control.StandardOutput.ReadToEnd().Trim());
			control.WaitForExit();
			Assert.Equal(0, control.ExitCode);
			End(title);
			_run.WaitForLog(mark, "\"Rendering\" -[\"QuitCompleted\"]-> \"NoSceneApp\"");

			using var unknown = Control("start content \"no-such-game\"");
			Assert.Equal("IdUnknown", unknown.StandardOutput.ReadToEnd().Trim());
			unknown.WaitForExit();
			Assert.Equal(1, unknown.ExitCode);
		}

		[Fact]
		public void ShortcutsAreRebuiltForTheEnabledTitlesFiveSecondsAfterTheStationChanges()
		{
			var mark = _run.ReadLog().Length;
			var changed = DateTime.UtcNow;
			_run.SetStationGames(disabled: "game-content");
			try
			{
				// Expects one shortcut per enabled title, the disabled one left out.
				_run.WaitForLog(mark, "|Creating 8 shortcuts.");
				// The rebuild waits about five seconds after the change; half a second of slack is
				// allowed.
				Assert.True(DateTime.UtcNow - changed >= TimeSpan.FromSeconds(4.5));
			}
			finally
			{
				// Re-enables all titles for the other tests.
				_run.SetStationGames();
			}
		}
	}
}
