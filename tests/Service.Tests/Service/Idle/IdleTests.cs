using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Service.Tests.Communication;
using Service.Tests.Service.StationUi;
using Xunit;

namespace Service.Tests.Service.Idle
{
	/// <summary>
	/// The service, started from its Main with a one-minute idle timeout and the browser's dev tools,
	/// against the backend, OpenVR and browser stand-ins.
	/// </summary>
	public sealed class IdleRun : StationUiRun
	{
		public string StationId { get; }

		public IdleRun() : base("-IdleModeTimeout 1 -ShowCefDevTools")
		{
			StationId = (string)Backend.ReadData()["stations"]!.Last!["id"]!;

			Bind();
		}
	}

	/// <summary>
	/// Jobs S15, S16 and S17: idle mode from the headset's pose, the video reel it opens and closes,
	/// and the station UI in the SteamVR dashboard.
	/// </summary>
	public sealed class IdleTests : IClassFixture<IdleRun>
	{
		private const string DashboardOverlay = "Northwind.overlay.invisibleDashboardOverlay";
		private readonly IdleRun _run;

		public IdleTests(IdleRun run) => _run = run;

		private int LogMark => StationUiRun.Read(_run.ServiceLog).Length;

		private string LogFrom(int mark)
		{
			var text = StationUiRun.Read(_run.ServiceLog);
			return text.Substring(Math.Min(mark, text.Length));
		}

		private void WaitForLog(int mark, string part, int seconds = 60)
			=> Assert.True(BackendProcess.WaitUntil(() => LogFrom(mark).Contains(part), TimeSpan.FromSeconds(seconds)), $"No '{part}' in:\n{LogFrom(mark)}");

		private void MoveHeadsetTo(double x) => _run.ChangeState(state => state["devices"]![0]!["position"] = new JArray(x, 1.7, 0));

		private void PatchStation(string patch) => _run.Backend.Patch("station", _run.StationId, JObject.Parse(patch));

		private JObject OpenVRState() => JObject.Parse(StationUiRun.Read(_run.Backend.Folder + "/openvr.json"));

		[Fact]
		public void AStillHeadsetStartsTheVideoReelAndMovingItBringsTheHomeAppBack()
		{
			var mark = LogMark;
			var scripts = _run.ScriptsMark;
			MoveHeadsetTo(0.1);
			var moved = DateTime.UtcNow;

			WaitForLog(mark, "IdleModeIdleSystem|Transitioned: \"InUse\" -[\"TimeoutCompleted\"]-> \"Idle\"", 120);
			Assert.True(DateTime.UtcNow - moved > TimeSpan.FromSeconds(55), "Idle came before the timeout.");
			WaitForLog(mark, "IdleModeSystem|Transitioned: \"WaitingForIdleSystem\" -[\"IdleStarted\"]-> \"Running\"");
			WaitForLog(mark, "Started app 'Video Reel'");
			_run.WaitForScript(scripts, "/files/reel", "loaded");
			_run.WaitForScript(scripts, "/files/reel", "dev tools requested");

			// A movement up to the threshold is no movement.
			mark = LogMark;
			MoveHeadsetTo(0.105);
			Thread.Sleep(1500);
			Assert.DoesNotContain("HeadsetMoved", LogFrom(mark));

			// The reel is stopped before the home app starts.
			MoveHeadsetTo(0.5);
			WaitForLog(mark, "IdleModeIdleSystem|Transitioned: \"Idle\" -[\"HeadsetMoved\"]-> \"InUse\"");
			WaitForLog(mark, "IdleModeSystem|Transitioned: \"Running\" -[\"IdleStopped\"]-> \"WaitingForIdleSystem\"");
			WaitForLog(mark, "IdleModeSystem|Starting 'Launcher (Rooftop)'");
		}

		[Fact]
		public void ForcedIdleQuitsTheAppInDesktopModeAndWaitsOutMaintenanceMode()
		{
			// Restarts the timeout, so that only forced idle happens here.
			MoveHeadsetTo(0.3);
			var mark = LogMark;
			PatchStation("{\"idleMode\":\"desktop\",\"maintenanceModeEnabled\":true}");
			WaitForLog(mark, "IdleModeSystem|Transitioned: \"WaitingForIdleSystem\" -[\"DataNotReady\"]-> \"WaitingForData\"");

			_run.Call("forceSetIdle", "{\"idle\":true}");
			WaitForLog(mark, "IdleModeIdleSystem|Transitioned: \"InUse\" -[\"ForceOnIdle\"]-> \"Idle\"");
			Thread.Sleep(1000);
			Assert.DoesNotContain("IdleModeSystem|Quitting", LogFrom(mark));
			Assert.DoesNotContain("IdleModeSystem|Starting", LogFrom(mark));

			// The end of maintenance reaches the idle mode, which finds the station idle already.
			PatchStation("{\"maintenanceModeEnabled\":false}");
			WaitForLog(mark, "IdleModeSystem|Transitioned: \"WaitingForData\" -[\"DataReady\"]-> \"WaitingForIdleSystem\"");
			WaitForLog(mark, "IdleModeSystem|Transitioned: \"WaitingForIdleSystem\" -[\"IdleStarted\"]-> \"Running\"");
			WaitForLog(mark, "IdleModeSystem|Quitting current app.");
			Assert.DoesNotContain("Starting app 'Video Reel'", LogFrom(mark));

			// Another idle mode while idle applies at once.
			PatchStation("{\"idleMode\":\"videos\"}");
			WaitForLog(mark, "IdleModeSystem|Transitioned: \"Running\" -[\"DataReady\"]-> \"Running\"");
			WaitForLog(mark, "Started app 'Video Reel'");

			mark = LogMark;
			_run.Call("forceSetIdle", "{\"idle\":false}");
			WaitForLog(mark, "IdleModeSystem|Transitioned: \"Running\" -[\"IdleForcefullyStopped\"]-> \"WaitingForIdleSystem\"");
			WaitForLog(mark, "IdleModeSystem|Starting 'Launcher (Rooftop)'");
			PatchStation("{\"idleMode\":\"videos\"}");
		}

		[Fact]
		public void ThemeParkModeSwitchedOnAfterStartRegistersTheHotKeys()
		{
			var mark = LogMark;
			PatchStation("{\"themeParkModeEnabled\":true}");
			WaitForLog(mark, "HotKeySystem|Transitioned: \"WaitingForData\" -[\"DataReady\"]-> \"Running\"");
			PatchStation("{\"themeParkModeEnabled\":false}");
			WaitForLog(mark, "HotKeySystem|Transitioned: \"Running\" -[\"DataNotReady\"]-> \"WaitingForData\"");
		}

		[Fact]
		public void TheStationUiIsInTheDashboardByTheVenueSettingsAndTheLock()
		{
			// With SteamVR's own dashboard elements, the dashboard shows what the user picks.
			var mark = LogMark;
			_run.ChangeState(state =>
			{
				state["dashboardVisible"] = true;
				state["activeDashboardOverlay"] = null;
			});
			Thread.Sleep(1500);
			Assert.DoesNotContain("OverlaySystem|Transitioned", LogFrom(mark));
			_run.ChangeState(state => state["activeDashboardOverlay"] = DashboardOverlay);
			WaitForLog(mark, "OverlaySystem|Transitioned: \"DashboardHidden\" -[\"DashboardShown\"]-> \"DashboardVisible\"");
			_run.ChangeState(state => state["dashboardVisible"] = false);
			WaitForLog(mark, "OverlaySystem|Transitioned: \"DashboardVisible\" -[\"DashboardHidden\"]-> \"DashboardHidden\"");

			// Overlay restrictions without SteamVR's own elements open the station UI in the dashboard.
			PatchStation("{\"overlayRestrictionsEnabled\":true,\"defaultDashboardElementsEnabled\":false}");
			_run.ChangeState(state =>
			{
				state["dashboardVisible"] = true;
				state["activeDashboardOverlay"] = null;
			});
			Assert.True(BackendProcess.WaitUntil(() => (string?)OpenVRState()["activeDashboardOverlay"] == DashboardOverlay, TimeSpan.FromSeconds(60)));
			_run.ChangeState(state => state["dashboardVisible"] = false);

			// The page's "hide" lock holds against that show.
			_run.Call("setDashboard", "{\"visible\":false,\"locked\":true}");
			mark = LogMark;
			_run.ChangeState(state =>
			{
				state["dashboardVisible"] = true;
				state["activeDashboardOverlay"] = null;
			});
			Thread.Sleep(3000);
			Assert.DoesNotContain("-[\"DashboardShown\"]->", LogFrom(mark));
			_run.Call("setDashboard", "{\"locked\":false}");
			_run.ChangeState(state => state["dashboardVisible"] = false);

			// The page's lock closes the dashboard whenever it opens, until it is unlocked.
			PatchStation("{\"overlayRestrictionsEnabled\":false}");
			_run.Call("setDashboard", "{\"visible\":false,\"locked\":true}");
			_run.ChangeState(state => state["dashboardVisible"] = true);
			Assert.True(BackendProcess.WaitUntil(() => OpenVRState()["dashboardVisible"]!.Value<bool>() == false, TimeSpan.FromSeconds(60)));
			_run.Call("setDashboard", "{\"locked\":false}");
			_run.ChangeState(state => state["dashboardVisible"] = true);
			Thread.Sleep(1500);
			Assert.True(OpenVRState()["dashboardVisible"]!.Value<bool>());

			_run.ChangeState(state => state["dashboardVisible"] = false);
			PatchStation("{\"defaultDashboardElementsEnabled\":true}");
		}
	}
}
