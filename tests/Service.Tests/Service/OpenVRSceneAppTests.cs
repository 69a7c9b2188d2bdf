using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Service.Tests.Communication;
using Xunit;

namespace Service.Tests.Service
{
	/// <summary>
	/// Job S13 on the OpenVR stand-in: the service, started from its Main against the backend
	/// stand-in, connects to OpenVR, recognises the scene application named in the stand-in's
	/// state file by its OpenVR application key, and sees it end with its process.
	/// </summary>
	public sealed class OpenVRSceneAppTests : IDisposable
	{
		/// <summary>
		/// The backend's folder holds the service's HOME, its state file and its cloud log, so
		/// everything the run writes sits under one folder.
		/// </summary>
		private readonly BackendProcess _backend = new BackendProcess();
		private readonly string _home;
		private readonly string _stateFile;
		private Process? _service;
		private Process? _title;

		public OpenVRSceneAppTests()
		{
			// HOME for the service, so its config, token and logs never touch the profile of the
			// user running the tests.
			_home = Directory.CreateDirectory(Path.Combine(_backend.Folder, "home")).FullName;
			_stateFile = Path.Combine(_backend.Folder, "openvr.json");
		}

		private string Log => Path.Combine(_home, ".config", "Northwind", "Logs", "CurrentSession.log");

		public void Dispose()
		{
			foreach (var process in new[] { _service, _title })
			{
				if (process != null && !process.HasExited)
				{
					ServiceProcess.Kill(process);
				}
				process?.Dispose();
			}

			_backend.Dispose();
		}

		private string ReadLog()
		{
			// The service keeps the log open for writing while it runs, so it can only be opened
			// if writing and deleting are shared.
			using var stream = new FileStream(Log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			return new StreamReader(stream).ReadToEnd();
		}

		private void WriteState(JToken sceneApplication)
		{
			File.WriteAllText(_stateFile, new JObject
			{
				["installed"] = true,
				["running"] = true,
				["devices"] = new JArray(new JObject { ["class"] = "HMD", ["position"] = new JArray(0, 1.7, 0) }),
				["sceneApplication"] = sceneApplication
			}.ToString());
		}

		[Fact]
		public void TheSceneAppIsRecognisedByItsAppKeyAndEndsWithItsProcess()
		{
			var repository = AppDomain.CurrentDomain.BaseDirectory;
			// The service's build output is found relative to the folder that holds Program.sln.
			while (!File.Exists(Path.Combine(repository, "Program.sln")))
			{
				repository = Path.GetDirectoryName(repository.TrimEnd(Path.DirectorySeparatorChar))!;
			}

			// The test's own build configuration, so the service is taken from the same one:
			// ".../bin/Release/net6.0/" trims to ".../bin/Release/net6.0", whose parent's name is
			// "Release".
			var configuration = Path.GetFileName(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));
			var exe = Path.Combine(repository, "SOLBETEC.Service", "bin", configuration, "net48", "SOLBETEC.Service.exe");
			Directory.CreateDirectory(Path.Combine(_home, ".config", "Northwind"));
			// A saved token lets the service create its station without waiting at the login form.
			File.WriteAllText(Path.Combine(_home, ".config", "Northwind", "auth.json"), "{\"token\":\"token-operator\"}");
			// No scene application at first, so the one written later is seen as a new app.
			WriteState(JValue.CreateNull());

			// Stations that exist before the start, so the service's new station is found by
			// difference.
			var stations = _backend.ReadData()["stations"]!.Select(station => (string)station["id"]!).ToArray();
			var startInfo = new ProcessStartInfo("mono", $"\"{exe}\" -ApiUrlPrefix {_backend.Url}/graphql -UiUrlPrefix {_backend.Url}/files/ui -VideoReelUrlPrefix {_backend.Url}/files/reel -ContentApiUrlPrefix {_backend.Url}/content -UpdateUrl {_backend.Folder} -SteamAppBranchRestrictionsUrl {_backend.Url}/Configuration/SteamAppBranchRestrictions.json")
			{
				UseShellExecute = false
			};
			startInfo.EnvironmentVariables["HOME"] = _home;
			startInfo.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(_home, ".config");
			startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
			startInfo.EnvironmentVariables["STACKDRIVER_LOG_FILE"] = Path.Combine(_backend.Folder, "cloud.log");
			startInfo.EnvironmentVariables["OPENVR_STANDIN_STATE"] = _stateFile;
			_service = Process.Start(startInfo)!;

			// The station the service creates gets the title whose manifest key is its app key.
			string? stationId = null;
			Assert.True(BackendProcess.WaitUntil(() => (stationId = _backend.ReadData()["stations"]!.Select(station => (string)station["id"]!).Except(stations).FirstOrDefault()) != null, TimeSpan.FromSeconds(90)));
			_backend.Patch("stations", stationId!, JObject.Parse("{\"stationGames\":[{\"id\":\"sg-t\",\"enabled\":true,\"game\":\"game-appkey\",\"status\":\"installed\",\"targetStatus\":\"installed\",\"updatedAt\":\"2026-01-01T00:00:00Z\"}]}"));
			// The scene app is only written once OpenVR is connected and polling, so its start is
			// seen as a change.
			Assert.True(BackendProcess.WaitUntil(() => ReadLog().Contains("-[\"OpenVRConnected\"]-> \"Polling\""), TimeSpan.FromSeconds(60)));

			// A real process whose id the state file names; its end is what should end the scene
			// app.
			_title = Process.Start(new ProcessStartInfo("sleep", "600") { UseShellExecute = false })!;
			WriteState(new JObject { ["processId"] = _title.Id, ["key"] = "steam.app.100003", ["state"] = "Running", ["rendering"] = true });
			// The title's name in the transition shows the key was matched to the enabled title.
			// On failure the log is the message.
			Assert.True(BackendProcess.WaitUntil(() => ReadLog().Contains("-[\"RenderingStarted\"]-> \"Rendering\"\" (Deep Dive)\""), TimeSpan.FromSeconds(30)), ReadLog());

			// The state file still names the app, so only the process's end can lead to
			// NoSceneApp.
			_title.Kill();
			Assert.True(BackendProcess.WaitUntil(() => ReadLog().Contains("\"Rendering\" -[\"QuitCompleted\"]-> \"NoSceneApp\""), TimeSpan.FromSeconds(30)), ReadLog());
		}
	}
}
