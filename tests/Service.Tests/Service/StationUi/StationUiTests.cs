using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Service.Tests.Service.StationUi
{
	/// <summary>
	/// Jobs S18 and S19: the station UI in VR and its page interop, run from the service's Main on
	/// the browser, OpenVR and backend stand-ins. The page's side is played through the browser
	/// stand-in; what the service sends back is read from the scripts it evaluates.
	/// </summary>
	public sealed class StationUiTests : IClassFixture<StationUiRun>
	{
		/// <summary>
		/// Two panels: "main" can take pointer input over its whole area; "side" has no collision
		/// rectangles. Together they span 800 wide and 600 + 300 = 900 high.
		/// </summary>
		private const string Panels = "[{\"id\":\"main\",\"usage\":\"dashboard\",\"renderRectangle\":{\"x\":0,\"y\":0,\"width\":800,\"height\":600},"
		                              + "\"collisionRectangles\":[{\"x\":0,\"y\":0,\"width\":800,\"height\":600}]},"
		                              + "{\"id\":\"side\",\"usage\":\"global\",\"renderRectangle\":{\"x\":0,\"y\":600,\"width\":400,\"height\":300},\"collisionRectangles\":[]}]";

		private readonly StationUiRun _run;

		public StationUiTests(StationUiRun run) => _run = run;

		/// <summary>
		/// The script's argument is a JSON string that itself holds JSON, so it is parsed twice:
		/// f("{\"a\":1}"); gives "{\"a\":1}", then {"a":1}.
		/// </summary>
		private static JToken Argument(string scriptLine) => JToken.Parse(JToken.Parse(scriptLine.Substring(scriptLine.IndexOf('(') + 1).TrimEnd(')', ';', '\r')).Value<string>()!);

		[Fact]
		public void PanelsBecomeOverlaysAndControllerClicksReachThePage()
		{
			_run.Bind();
			_run.Call("panelsChanged", Panels);
			_run.Call("setDashboard", "{\"visible\":true}");
			_run.WaitForServiceLog("StationUiSystem|Transitioned:", "-> \"Rendering\"");

			// The browser covers every panel (800 x 900); the pointer's y counts from the bottom.
			var mark = _run.ScriptsMark;
			// The pointer's y of 770 counts from the bottom of the 900-high browser, so the page
			// sees 900 - 770 = 130 from the top.
			_run.ChangeState(state => state["pointer"] = JObject.Parse("{\"overlay\":\"Northwind.overlay.main\",\"x\":130,\"y\":770,\"pressed\":true}"));
			_run.WaitForScript(mark, "mouse Left down at (130, 130)");
			_run.ChangeState(state => state["pointer"] = JObject.Parse("{\"overlay\":\"Northwind.overlay.main\",\"x\":130,\"y\":770,\"pressed\":false}"));
			_run.WaitForScript(mark, "mouse Left up at (130, 130)");

			// A panel without collision rectangles takes no pointer input.
			mark = _run.ScriptsMark;
			_run.ChangeState(state => state["pointer"] = JObject.Parse("{\"overlay\":\"Northwind.overlay.side\",\"x\":10,\"y\":10,\"pressed\":true}"));
			_run.ChangeState(state => state["pointer"] = JObject.Parse("{\"overlay\":\"Northwind.overlay.side\",\"x\":10,\"y\":10,\"pressed\":false}"));
			// An absence can't be waited for, so a fixed pause gives the service time to send any
			// click.
			System.Threading.Thread.Sleep(1500);
			Assert.DoesNotContain("mouse Left", _run.Scripts(mark));
		}

		[Fact]
		public void BindingPushesTheCurrentStateAndDevices()
		{
			var mark = _run.ScriptsMark;
			_run.Bind();

			var identity = Argument(_run.WaitForScript(mark, "window.interopToJS.stationIdentityChanged("));
			var station = _run.Backend.ReadData()["stations"]!.Single(record => (string?)record["id"] == (string?)identity["id"]);
			Assert.Equal("token-operator", (string?)identity["token"]);
			// getStationIdentity answers with a JSON string holding the same identity that was
			// pushed.
			Assert.Equal(identity["id"], JToken.Parse(_run.Call("getStationIdentity").Value<string>()!)["id"]);
			Assert.NotNull(station);
			Assert.True((bool)Argument(_run.WaitForScript(mark, "window.interopToJS.steamVRChanged("))["isRunning"]!);
			Assert.NotNull(Argument(_run.WaitForScript(mark, "window.interopToJS.audioChanged("))["volume"]);
			Assert.NotNull(Argument(_run.WaitForScript(mark, "window.interopToJS.dashboardChanged("))["isVisible"]);
			Assert.NotNull(Argument(_run.WaitForScript(mark, "window.interopToJS.idleChanged("))["isIdle"]);
			Assert.NotNull(Argument(_run.WaitForScript(mark, "window.interopToJS.idleModeChanged("))["isRunning"]);
			Assert.IsType<JArray>(Argument(_run.WaitForScript(mark, "window.interopToJS.appChanged(")));

			// notifyAboutCurrentState sends it all again; devices follow within the 30 s sample.
			mark = _run.ScriptsMark;
			_run.Call("notifyAboutCurrentState");
			_run.WaitForScript(mark, "window.interopToJS.steamVRChanged(");
			// Searched from the first script, since the devices may have been pushed before the
			// mark.
			var devices = (JArray)Argument(_run.WaitForScript(0, "window.interopToJS.devicesChanged("))["devices"]!;
			// The order is HMD first, then the controller.
			Assert.Equal(new[] { "HMD-1", "C-1" }, devices.Select(device => (string?)device["serialNumber"]));
		}

		[Fact]
		public void StartGameAnswersInDataAndCancelAndQuitReachTheLaunches()
		{
			_run.Bind();
			// An unknown id still answers, with Failed wrapped in "data".
			Assert.Equal("{\"data\":\"Failed\"}", _run.Call("startGame", "{\"id\":\"no-such-game\",\"restartIfRunning\":true}").Value<string>());
			_run.WaitForServiceLog("Not starting app with ID 'no-such-game' because there is no known app with that ID.");
			_run.Call("cancelLaunch");
			_run.WaitForServiceLog("Canceling current launch if there is one.");
			_run.Call("quitCurrentApp");
			_run.WaitForServiceLog("Quitting current app.");
		}

		[Fact]
		public void CachedFilesAreDownloadedThenServedThroughTheFileCacheScheme()
		{
			_run.Bind();
			var argument = $"{{\"url\":\"{_run.Backend.Url}/files/banners/blank.png\"}}";
			// Nothing is cached on the first ask; the path appears once the download is done.
			Assert.Equal(JTokenType.Null, _run.Call("getCachedFilePath", argument).Type);

			string? path = null;
			Assert.True(Communication.BackendProcess.WaitUntil(() => (path = _run.Call("getCachedFilePath", argument).Value<string>()) != null, System.TimeSpan.FromSeconds(30)));
			Assert.StartsWith("file-cache://", path);
			// The cache folder holds exactly the one file named by the path.
			Assert.Equal(new[] { path!.Substring("file-cache://".Length) }, Directory.GetFiles(_run.CacheFolder).Select(Path.GetFileName));

			var served = _run.Request(path);
			Assert.Equal(200, (int)served["statusCode"]!);
			Assert.Equal("image/png", (string?)served["mimeType"]);
			// A path that climbs out of the cache folder answers 404, the same as a missing file.
			Assert.Equal(404, (int)_run.Request("file-cache://../Browser/x")["statusCode"]!);
			Assert.Equal(404, (int)_run.Request("file-cache://missing.png")["statusCode"]!);
		}

		[Fact]
		public void AudioIdleAndDashboardCallsPushTheirNewState()
		{
			_run.Bind();
			var mark = _run.ScriptsMark;
			_run.Call("setAudio", "{\"volume\":0.25}");
			Assert.Equal(0.25, (double)Argument(_run.WaitForScript(mark, "window.interopToJS.audioChanged("))["volume"]!, 3);

			// A forced idle starts the idle mode's video reel, whose page has its own interop object.
			mark = _run.ScriptsMark;
			_run.Call("forceSetIdle", "{\"idle\":true}");
			Assert.True((bool)Argument(_run.WaitForScript(mark, "window.interopToJS.idleChanged("))["isIdle"]!);
			Assert.True((bool)Argument(_run.WaitForScript(mark, "window.interopToJS.idleModeChanged("))["isRunning"]!);
			// Only the appChanged that carries the reel counts; earlier ones may carry no app.
			Assert.Equal("video_reel", (string?)Argument(_run.WaitForScript(mark, "window.interopToJS.appChanged(", "video_reel"))[0]!["type"]);
			_run.WaitForScript(mark, "/files/reel", "loaded");
			// The reel page has its own interop object, so it is bound on its own.
			_run.Bind("/files/reel");
			Assert.Equal("", _run.CallOn("/files/reel", "startGame", "{\"id\":\"game-uri\"}").Value<string>());
			_run.WaitForScript(mark, "/files/reel", "window.interopToJS.stationIdentityChanged(");

			mark = _run.ScriptsMark;
			_run.Call("forceSetIdle", "{\"idle\":false}");
			Assert.False((bool)Argument(_run.WaitForScript(mark, "window.interopToJS.idleChanged("))["isIdle"]!);
			// The reel ends with the idle mode; with no title to start, the page is told that no app runs.
			_run.WaitForScript(mark, "window.interopToJS.appChanged(\"[]\")");
		}

		[Fact]
		public void BookingsSetTheMixCastSessionAndAnEmptyIdClearsIt()
		{
			_run.Bind();
			_run.Call("bookingChanged", "{\"id\":\"booking-7\"}");
			_run.WaitForServiceLog("MixCast session is now \"active\"");
			// An empty id counts as no booking.
			_run.Call("bookingChanged", "{\"id\":\"\"}");
			_run.WaitForServiceLog("MixCast session is now \"inactive\"");
		}

		[Fact]
		public void GraphQlResponsesPassThroughAndRestartBrowserMakesANewPage()
		{
			_run.Bind();
			var body = "{\"data\":{\"newSession\":{\"id\":\"session-42\"}}}";
			// The backend's body reaches the page unchanged.
			Assert.Equal(body, (string?)_run.Request(_run.Backend.Url + "/graphql", body)["body"]);

			var mark = _run.ScriptsMark;
			_run.Call("restartBrowser");
			_run.WaitForScript(mark, "/files/ui", "browser initialized");
			mark = _run.ScriptsMark;
			// The new page must be bound again, and binding pushes the identity again.
			_run.Bind();
			_run.WaitForScript(mark, "window.interopToJS.stationIdentityChanged(");
		}
	}
}
