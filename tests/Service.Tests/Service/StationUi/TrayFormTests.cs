using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Service.Tests.Communication;
using Xunit;

namespace Service.Tests.Service.StationUi
{
	/// <summary>
	/// The service with a system tray (trayer) on the test's X display, so its tray menu can be clicked
	/// (xdotool), and its diagnostics form writing the log.
	/// </summary>
	public sealed class TrayRun : StationUiRun
	{
		public TrayRun() : base("-ShowDiagnosticsFormAtStartup", TrayFormTests.StartTray())
		{
			// A content-only organisation shows "Open Operator Panel" in the menu.
			Backend.Patch("organizations", "org-1", JObject.Parse("{\"contentOnly\":true}"));
			Thread.Sleep(3000);
		}
	}

	/// <summary>
	/// Jobs S8 and S11: the tray's "Edit Panels" (-AllowPanelEditor) and "Open Operator Panel"
	/// (content-only organisations) items, clicked in the tray menu of the service started from its Main,
	/// and the tray menu of a theme-park station (S24).
	/// </summary>
	public sealed class TrayFormTests : IClassFixture<TrayRun>
	{
		private readonly TrayRun _run;

		public TrayFormTests(TrayRun run) => _run = run;

		/// <summary>A system tray at the display's top right, where ClickTrayItem looks for the service's icon.</summary>
		internal static Process StartTray()
			=> Process.Start(new ProcessStartInfo("trayer", "--edge top --align right --widthtype pixel --width 100 --height 32") { UseShellExecute = false })!;

		internal static string XDoTool(string arguments)
		{
			using var process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true })!;
			var output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return output.Trim();
		}

		/// <summary>
		/// Opens the tray menu and clicks the item at that height: from the menu's top when positive
		/// (22 pixels a row below the version row and its separator), from its bottom when negative.
		/// </summary>
		internal static void ClickTrayItem(int offset)
		{
			var menu = OpenTrayMenu();
			XDoTool($"mousemove {menu.Left + 100} {menu.Y(offset)} click 1");
		}

		/// <summary>Opens the tray menu; gives its left edge, width and the screen row of the height given as in ClickTrayItem.</summary>
		internal static (int Left, int Width, Func<int, int> Y) OpenTrayMenu()
		{
			var geometry = XDoTool("search --name \"^panel$\" getwindowgeometry --shell").Split('\n').Select(line => line.Split('=')).ToDictionary(pair => pair[0], pair => int.Parse(pair[1]));
			var x = geometry["X"] + geometry["WIDTH"] - 12;
			XDoTool($"mousemove {x} 14 click 3");
			Match? menu = null;
			Assert.True(BackendProcess.WaitUntil(() => (menu = Regex.Matches(Tree(), @" (\d+)x(\d+)\+-?\d+\+-?\d+ +\+(-?\d+)\+14\s").Cast<Match>()
				.FirstOrDefault(candidate => int.Parse(candidate.Groups[2].Value) > 100)) != null, TimeSpan.FromSeconds(10)), Tree());
			var top = 14;
			var bottom = top + int.Parse(menu!.Groups[2].Value);
			return (int.Parse(menu.Groups[3].Value), int.Parse(menu.Groups[1].Value), offset => offset > 0 ? top + offset : bottom + offset);
		}

		private static string Tree()
		{
			using var process = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true })!;
			return process.StandardOutput.ReadToEnd();
		}

		[Fact]
		public void EditPanelsMovesAPanelAndSetsTheSharpnessThroughTheDataStore()
		{
			_run.Bind();
			_run.Call("panelsChanged", "[{\"id\":\"main\",\"usage\":\"dashboard\",\"renderRectangle\":{\"x\":0,\"y\":0,\"width\":800,\"height\":600},\"collisionRectangles\":[]}]");
			ClickTrayItem(-65);
			string? window = null;
			Assert.True(BackendProcess.WaitUntil(() => (window = XDoTool("search --name \"Panel Editor\"").Split('\n').FirstOrDefault(id => id.Length > 0)) != null, TimeSpan.FromSeconds(20)));

			// A click puts the caret in position Z (the form's third field); the tab order goes on with
			// rotation X, Y, Z, scale X, Y, Z, sharpness and Apply. Keys sent before the new form takes
			// them are lost, so they are sent again until Apply has saved.
			var file = Path.Combine(_run.SettingsFolder, "PanelSettings.json");
			Assert.True(BackendProcess.WaitUntil(() =>
			{
				XDoTool($"windowfocus --sync {window} mousemove --window {window} 170 102 click 1 key ctrl+a type -- -1.5");
				XDoTool("key Tab Tab Tab Tab Tab Tab Tab ctrl+a type 1.5");
				XDoTool("key Tab space");
				return BackendProcess.WaitUntil(() => (float)JObject.Parse(StationUiRun.Read(file))["sharpnessMultiplierContainer"]!["multiplier"]! == 1.5f, TimeSpan.FromSeconds(5));
			}, TimeSpan.FromSeconds(60)), StationUiRun.Read(file));
			var transform = JObject.Parse(StationUiRun.Read(file))["transformsContainer"]!["transformsById"]!["main"]!;
			Assert.Equal(-1.5f, (float)transform["position"]!["z"]!);
			Assert.Equal(1f, (float)transform["scale"]!["x"]!);
		}

		/// <summary>Job S24: the hot keys of a theme-park station leave the tray menu working beside the diagnostics form's log.</summary>
		[Fact]
		public void TheTrayMenuStillOpensOnAThemeParkStation()
		{
			var station = (string)_run.Backend.ReadData()["stations"]!.Last!["id"]!;
			_run.Backend.Patch("stations", station, JObject.Parse("{\"themeParkModeEnabled\":true}"));
			_run.WaitForServiceLog("HotKeySystem|Transitioned: \"WaitingForData\" -[\"DataReady\"]-> \"Running\"");
			// Each call writes a line that scrolls the diagnostics form's log.
			_run.Bind();
			for (var call = 0; call < 20; call++)
			{
				_run.Call("cancelLaunch");
			}

			OpenTrayMenu();
			XDoTool("key Escape");
			_run.Backend.Patch("stations", station, JObject.Parse("{\"themeParkModeEnabled\":false}"));
		}

		[Fact]
		public void OpenOperatorPanelShowsTheOperatorPageForContentOnlyOrganisations()
		{
			var mark = _run.ScriptsMark;
			ClickTrayItem(44);
			_run.WaitForScript(mark, "/files/operator", "loaded");
		}
	}
}
