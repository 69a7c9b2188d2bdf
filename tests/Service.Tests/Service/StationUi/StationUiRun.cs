using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Service.Tests.Communication;
using Xunit;

namespace Service.Tests.Service.StationUi
{
	/// <summary>
	/// One service, started from its Main against the backend, OpenVR and browser stand-ins, whose
	/// station UI page is played through the browser stand-in's page folder (CEFSHARP_PAGE_DIR);
	/// the scripts it evaluates are read from CEFSHARP_SCRIPT_LOG.
	/// </summary>
	public class StationUiRun : IDisposable
	{
		private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
		private readonly string _pageFolder;
		private readonly string _scriptLog;
		private readonly string _stateFile;
		private readonly Process _service;
		private readonly Process? _tray;
		private int _commands;

		internal BackendProcess Backend { get; } = new BackendProcess();
		public string Home { get; }
		public string ServiceLog => Path.Combine(Home, ".config", "Northwind", "Logs", "CurrentSession.log");
		public string SettingsFolder => Path.Combine(Home, ".config", "Northwind", "Settings");
		public string CacheFolder => Path.Combine(Home, ".config", "Northwind", "Caches", "Files");

		public StationUiRun() : this(string.Empty)
		{
		}

		/// <summary>
		/// The given launch arguments come before the addresses; the tray process, when given, runs
		/// before the service so that its icon docks there.
		/// </summary>
		protected StationUiRun(string arguments, Process? tray = null)
		{
			_tray = tray;
			Home = Directory.CreateDirectory(Path.Combine(Backend.Folder, "home")).FullName;
			_pageFolder = Directory.CreateDirectory(Path.Combine(Backend.Folder, "page")).FullName;
			_scriptLog = Path.Combine(Backend.Folder, "scripts.log");
			_stateFile = Path.Combine(Backend.Folder, "openvr.json");
			File.WriteAllText(_stateFile, new JObject
			{
				["installed"] = true,
				["running"] = true,
				["devices"] = JArray.Parse("[{\"class\":\"HMD\",\"position\":[0,1.7,0],\"properties\":{\"Prop_SerialNumber_String\":\"HMD-1\"}},"
				                           + "{\"class\":\"Controller\",\"role\":\"RightHand\",\"position\":[0.2,1.2,-0.3],\"properties\":{\"Prop_SerialNumber_String\":\"C-1\"}}]")
			}.ToString());
			Directory.CreateDirectory(Path.Combine(Home, ".config", "Northwind"));
			File.WriteAllText(Path.Combine(Home, ".config", "Northwind", "auth.json"), "{\"token\":\"token-operator\"}");

			var repository = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(repository, "Program.sln")))
			{
				repository = Path.GetDirectoryName(repository.TrimEnd(Path.DirectorySeparatorChar))!;
			}

			var configuration = Path.GetFileName(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));
			var exe = Path.Combine(repository, "SOLBETEC.Service", "bin", configuration, "net48", "SOLBETEC.Service.exe");
			var url = Backend.Url;
			var startInfo = new ProcessStartInfo("mono", $"\"{exe}\" -AllowPanelEditor {arguments} -ApiUrlPrefix {url}/graphql -UiUrlPrefix {url}/files/ui -VideoReelUrlPrefix {url}/files/reel -OperatorPanelUrlPrefix {url}/files/operator -ContentApiUrlPrefix {url}/content -UpdateUrl {Backend.Folder} -SteamAppBranchRestrictionsUrl {url}/Configuration/SteamAppBranchRestrictions.json")
			{
				UseShellExecute = false
			};
			startInfo.EnvironmentVariables["HOME"] = Home;
			startInfo.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
			startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
			startInfo.EnvironmentVariables["STACKDRIVER_LOG_FILE"] = Path.Combine(Backend.Folder, "cloud.log");
			startInfo.EnvironmentVariables["OPENVR_STANDIN_STATE"] = _stateFile;
			startInfo.EnvironmentVariables["CEFSHARP_PAGE_DIR"] = _pageFolder;
			startInfo.EnvironmentVariables["CEFSHARP_SCRIPT_LOG"] = _scriptLog;
			_service = Process.Start(startInfo)!;

			Assert.True(BackendProcess.WaitUntil(() => Read(ServiceLog).Contains("-[\"StationUiBrowserStarted\"]-> \"WaitingForBoundObject\""), TimeSpan.FromSeconds(90)), "The station UI did not start.");
			Assert.True(BackendProcess.WaitUntil(() => Read(ServiceLog).Contains("StationUiSystem|Transitioned: \"WaitingForOpenVRConnection\" -[\"OpenVRConnected\"]->"), Timeout), Read(ServiceLog));
		}

		public static string Read(string path)
		{
			if (!File.Exists(path)) { return string.Empty; }
			using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			return new StreamReader(stream).ReadToEnd();
		}

		/// <summary>What the browsers logged (loads, bindings, calls, evaluated scripts, mouse events) from the given offset on.</summary>
		public string Scripts(int from = 0)
		{
			var text = Read(_scriptLog);
			return text.Substring(Math.Min(from, text.Length));
		}

		public int ScriptsMark => Read(_scriptLog).Length;

		/// <summary>Waits for a line of the browsers' log after the mark that holds every part.</summary>
		public string WaitForScript(int mark, params string[] parts)
		{
			string? line = null;
			Assert.True(BackendProcess.WaitUntil(() => (line = Scripts(mark).Split('\n').FirstOrDefault(candidate => parts.All(candidate.Contains))) != null, Timeout),
				$"No line with '{string.Join("', '", parts)}' in:\n{Scripts(mark)}");
			return line!;
		}

		public void WaitForServiceLog(params string[] parts)
			=> Assert.True(BackendProcess.WaitUntil(() => Read(ServiceLog).Split('\n').Any(line => parts.All(line.Contains)), Timeout), $"No line with '{string.Join("', '", parts)}' in the service log.");

		/// <summary>Does what the page does in the browser whose address holds the given part; gives the stand-in's answer.</summary>
		public JToken Page(JObject command, string browser = "/files/ui")
		{
			command["browser"] = browser;
			var name = Path.Combine(_pageFolder, $"{++_commands:D3}");
			File.WriteAllText(name + ".tmp", command.ToString());
			File.Move(name + ".tmp", name + ".json");
			Assert.True(BackendProcess.WaitUntil(() => File.Exists(name + ".result") && Read(name + ".result").Length > 0, Timeout), "The page command was not run: " + command);
			var answer = JObject.Parse(Read(name + ".result"));
			Assert.True(answer["error"] == null, (string?)answer["error"]);
			return answer["result"]!;
		}

		/// <summary>Binds interopToCEF as the page does once it has loaded; a browser still being made binds nothing yet.</summary>
		public void Bind(string browser = "/files/ui")
			=> Assert.True(BackendProcess.WaitUntil(() => Page(JObject.Parse("{\"bind\":[\"interopToCEF\"]}"), browser).Any(), Timeout), "interopToCEF was not bound.");

		/// <summary>Calls a method of the page's interopToCEF with the given arguments (JSON text).</summary>
		public JToken Call(string method, params string[] args)
			=> Page(new JObject { ["call"] = new JObject { ["object"] = "interopToCEF", ["method"] = method, ["args"] = new JArray(args.Cast<object>().ToArray()) } });

		public JToken CallOn(string browser, string method, params string[] args)
			=> Page(new JObject { ["call"] = new JObject { ["object"] = "interopToCEF", ["method"] = method, ["args"] = new JArray(args.Cast<object>().ToArray()) } }, browser);

		public JToken Request(string url, string? body = null) => Page(new JObject { ["request"] = new JObject { ["url"] = url, ["body"] = body } });

		/// <summary>Changes the OpenVR stand-in's state file, which the stand-in also writes back to.</summary>
		public void ChangeState(Action<JObject> change)
		{
			Assert.True(BackendProcess.WaitUntil(() =>
			{
				var state = JObject.Parse(File.ReadAllText(_stateFile));
				change(state);
				File.WriteAllText(_stateFile, state.ToString());
				return true;
			}, Timeout));
		}

		public void Dispose()
		{
			if (!_service.HasExited)
			{
				ServiceProcess.Kill(_service);
			}

			_service.Dispose();
			if (_tray != null && !_tray.HasExited)
			{
				_tray.Kill();
			}

			_tray?.Dispose();
			Backend.Dispose();
		}
	}
}
