using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using SOLBETEC.IPC;
using Service.Tests.Communication;
using Zyan.Communication;
using Zyan.Communication.Protocols.Tcp;

namespace Service.Tests.Service.Ipc
{
	/// <summary>
	/// The service, started from its Main against the backend stand-in with a station made from an
	/// auth.json, in a temporary HOME; its IPC host listens on the fixed TCP port 3190, so the start
	/// waits until no other run holds that port. The page of the station UI is played through the
	/// browser stand-in's page folder.
	/// </summary>
	public sealed class IpcService : IDisposable
	{
		private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
		private readonly Process _service;
		private ZyanConnection? _connection;
		private int _pageCalls;

		internal BackendProcess Backend { get; } = new BackendProcess();
		public string Home { get; }
		public string DataRoot => Path.Combine(Home, ".config", "Northwind");
		public string PageFolder => Path.Combine(Backend.Folder, "page");
		public string BrowserLog => Path.Combine(Backend.Folder, "browser.log");
		public string StationId { get; }

		public IpcService()
		{
			var repository = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(repository, "Program.sln")))
			{
				repository = Path.GetDirectoryName(repository.TrimEnd(Path.DirectorySeparatorChar))!;
			}

			var configuration = Path.GetFileName(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));
			var exe = Path.Combine(repository, "SOLBETEC.Service", "bin", configuration, "net48", "SOLBETEC.Service.exe");
			Home = Directory.CreateDirectory(Path.Combine(Backend.Folder, "home")).FullName;
			Directory.CreateDirectory(DataRoot);
			Directory.CreateDirectory(PageFolder);
			File.WriteAllText(Path.Combine(DataRoot, "auth.json"), "{\"token\":\"token-operator\"}");
			if (!BackendProcess.WaitUntil(() => !IsListening(), TimeSpan.FromMinutes(5)))
			{
				throw new InvalidOperationException($"Another program holds TCP port {Configuration.TcpPortNumber}.");
			}

			var stations = Backend.ReadData()["stations"]!.Select(station => (string)station["id"]!).ToArray();
			var url = Backend.Url;
			var startInfo = new ProcessStartInfo("mono", $"\"{exe}\" -ApiUrlPrefix {url}/graphql -UiUrlPrefix {url}/files/ui -VideoReelUrlPrefix {url}/files/reel -ContentApiUrlPrefix {url}/content -UpdateUrl {Backend.Folder} -SteamAppBranchRestrictionsUrl {url}/Configuration/SteamAppBranchRestrictions.json -AdTrackingUrlPrefix {url} -AdTrackingFunctionName impressions")
			{
				UseShellExecute = false
			};
			startInfo.EnvironmentVariables["HOME"] = Home;
			startInfo.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
			startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
			startInfo.EnvironmentVariables["STACKDRIVER_LOG_FILE"] = Path.Combine(Backend.Folder, "cloud.log");
			startInfo.EnvironmentVariables["OPENVR_STANDIN_STATE"] = Path.Combine(Backend.Folder, "openvr.json");
			startInfo.EnvironmentVariables["CEFSHARP_PAGE_DIR"] = PageFolder;
			startInfo.EnvironmentVariables["CEFSHARP_SCRIPT_LOG"] = BrowserLog;
			_service = Process.Start(startInfo)!;

			// The host is this service's once IpcSystem runs without having met the port taken.
			string? stationId = null;
			var log = Path.Combine(DataRoot, "Logs", "CurrentSession.log");
			if (!BackendProcess.WaitUntil(() => (stationId = Backend.ReadData()["stations"]!.Select(station => (string)station["id"]!).Except(stations).FirstOrDefault()) != null, TimeSpan.FromSeconds(90))
			    || !BackendProcess.WaitUntil(() => ReadShared(log).Contains("|IpcSystem|Transitioned: \"Stopped\" -[\"Start\"]-> \"Running\""), TimeSpan.FromSeconds(90))
			    || ReadShared(log).Contains("Tried to create Zyan component host")
			    || !BackendProcess.WaitUntil(() => Connect() != null, TimeSpan.FromSeconds(30)))
			{
				Dispose();
				throw new InvalidOperationException("The service did not create its station or open its IPC host.");
			}

			StationId = stationId!;
		}

		private static bool IsListening()
		{
			using var client = new TcpClient();
			try
			{
				client.Connect("127.0.0.1", Configuration.TcpPortNumber);
				return true;
			}
			catch (SocketException)
			{
				return false;
			}
		}

		/// <summary>
		/// A new connection as the in-headset launcher makes it; the previous one logs off first, as
		/// only one launcher runs at a time.
		/// </summary>
		public ZyanConnection Connect()
		{
			if (_connection != null)
			{
				_connection.Dispose();
				Thread.Sleep(500);
			}

			// Another service that finds the port taken ends all other copies of the service.
			if (_service.HasExited)
			{
				throw new InvalidOperationException("The service has exited.");
			}

			return _connection = new ZyanConnection($"tcpex://localhost:{Configuration.TcpPortNumber}/{Configuration.HostName}", new TcpDuplexClientProtocolSetup());
		}

		/// <summary>
		/// Does what the station UI's page does: binds the interop object and calls one of its
		/// methods; the browser stand-in leaves the call to a browser where the object is bound.
		/// </summary>
		public JToken? CallPage(string method, params object[] args)
		{
			if (!BackendProcess.WaitUntil(() => PageCommand(new JObject { ["bind"] = new JArray("interopToCEF") })["result"]!.Any(), Timeout))
			{
				throw new TimeoutException("No browser of the station UI bound the interop object.");
			}

			var result = PageCommand(new JObject { ["call"] = new JObject { ["object"] = "interopToCEF", ["method"] = method, ["args"] = JArray.FromObject(args) } });
			return result["error"] != null ? throw new InvalidOperationException((string)result["error"]!) : result["result"];
		}

		private JObject PageCommand(JObject command)
		{
			var name = Path.Combine(PageFolder, $"{Interlocked.Increment(ref _pageCalls):D4}");
			command["browser"] = "/files/ui";
			File.WriteAllText(name + ".tmp", command.ToString());
			File.Move(name + ".tmp", name + ".json");
			JObject? result = null;
			if (!BackendProcess.WaitUntil(() => (result = JObject.Parse(File.ReadAllText(name + ".result"))) != null, Timeout))
			{
				throw new TimeoutException("The browser stand-in did not run a page command.");
			}

			return result!;
		}

		public string ReadShared(string path)
		{
			using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			return new StreamReader(stream).ReadToEnd();
		}

		public void Dispose()
		{
			_connection?.Dispose();
			if (!_service.HasExited)
			{
				ServiceProcess.Kill(_service);
			}

			_service.Dispose();
			Backend.Dispose();
		}
	}
}
