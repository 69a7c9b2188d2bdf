using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.FileProviders.Physical;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using ValvaTec.Communication;
using ValvaTec.Communication.Exceptions;

namespace Service.Tests.Communication
{
	/// <summary>
	/// Starts the backend stand-in (stubs/Backend, built beside the tests by the solution) on a free
	/// 127.0.0.1 port with a temporary copy of its data file, and gives each test a Communication
	/// whose Data.db lies in the same temporary folder.
	/// </summary>
	internal sealed class BackendProcess : IDisposable
	{
		private static readonly HttpClient Http = new HttpClient();
		private readonly List<ICommunication> _communications = new List<ICommunication>();
		private Process? _process;

		public string Folder { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "backend-" + Guid.NewGuid().ToString("N"))).FullName;
		public string DataFile => Path.Combine(Folder, "backend-data.json");
		public string DataDb => Path.Combine(Folder, "Data.db");
		public string Url { get; }

		public BackendProcess()
		{
			var root = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(root, "Program.sln")))
			{
				root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
			}

			// The tests' own configuration: bin/<configuration>/net48/.
			var configuration = Path.GetFileName(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));
			var backend = Path.Combine(root, "stubs", "Backend", "bin", configuration, "net8.0", "Backend.dll");
			File.Copy(Path.Combine(root, "stubs", "Backend", "backend-data.json"), DataFile);

			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			Url = $"http://127.0.0.1:{port}";

			var ready = new TaskCompletionSource<bool>();
			var startInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", $"\"{backend}\" --port {port} --data \"{DataFile}\"")
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			_process = Process.Start(startInfo)!;
			_process.OutputDataReceived += (_, line) =>
			{
				if (line.Data?.StartsWith("Backend stand-in on") == true) { ready.TrySetResult(true); }
			};
			_process.Exited += (_, __) => ready.TrySetResult(false);
			_process.EnableRaisingEvents = true;
			_process.BeginOutputReadLine();
			_process.BeginErrorReadLine();
			if (!ready.Task.Wait(TimeSpan.FromSeconds(60)) || !ready.Task.Result)
			{
				throw new InvalidOperationException($"The backend stand-in {backend} did not start.");
			}
		}

		/// <summary>
		/// Disconnected and disposed with the backend, so no subscription outlives its test even
		/// when the test fails.
		/// </summary>
		public ICommunication NewCommunication()
		{
			var communication = new ValvaTec.Communication.Communication(NullLoggerFactory.Instance, new PhysicalFileInfo(new FileInfo(DataDb)))
			{
				ApiConfiguration = new ApiConfiguration(new Uri(Url + "/graphql/"))
			};
			_communications.Add(communication);
			return communication;
		}

		/// <summary>The backend's data file as it is saved now.</summary>
		public JObject ReadData() => JObject.Parse(File.ReadAllText(DataFile));

		public JObject Received() => JObject.Parse(Http.GetStringAsync(Url + "/admin/received").Result);

		/// <summary>Changes a record on the backend, which pushes the model's event to the station.</summary>
		public void Patch(string collection, string id, JObject patch)
		{
			using var content = new StringContent(patch.ToString(), Encoding.UTF8, "application/json");
			Http.PostAsync($"{Url}/admin/models/{collection}/{id}", content).Result.EnsureSuccessStatusCode();
		}

		/// <summary>Ends a Communication as the program does on exit: disconnect, then dispose.</summary>
		public void Close(ICommunication communication)
		{
			try
			{
				communication.DisconnectAsync().Wait();
			}
			catch (Exception exception) when (exception.GetBaseException() is DisconnectedException)
			{
			}

			communication.Dispose();
			_communications.Remove(communication);
		}

		public void Stop()
		{
			if (_process == null) { return; }
			if (!_process.HasExited)
			{
				_process.Kill();
				_process.WaitForExit();
			}

			_process.Dispose();
			_process = null;
		}

		public void Dispose()
		{
			foreach (var communication in _communications.ToArray())
			{
				Close(communication);
			}

			Stop();
			Directory.Delete(Folder, true);
		}

		/// <summary>
		/// Polls until the condition holds, for at most the given time; a condition that throws (a
		/// data file read while it is written) does not hold yet.
		/// </summary>
		public static bool WaitUntil(Func<bool> condition, TimeSpan timeout)
		{
			bool Holds()
			{
				try
				{
					return condition();
				}
				catch (Exception)
				{
					return false;
				}
			}

			var stopwatch = Stopwatch.StartNew();
			while (!Holds())
			{
				if (stopwatch.Elapsed > timeout) { return false; }
				Thread.Sleep(100);
			}

			return true;
		}
	}
}
