using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Sentry;
using ValvaTec.Windows;

namespace Companion.Tests
{
	internal static class TestSupport
	{
		public static async Task EventuallyAsync(Func<bool> condition, int seconds = 20)
		{
			var deadline = DateTime.UtcNow.AddSeconds(seconds);
			while (!condition())
			{
				if (DateTime.UtcNow > deadline)
					throw new TimeoutException("The condition was not met in time.");
				await Task.Delay(100);
			}
		}

		/// <summary>
		/// Starts the companion's own host with the given command line; the hub keeps the scope
		/// the companion configures so a test can read it.
		/// </summary>
		public static async Task<IHost> StartCompanionAsync(Scope scope, params string[] arguments)
		{
			var hub = DispatchProxy.Create<IHub, ScopeHub>();
			((ScopeHub)(object)hub).Scope = scope;
			var host = Program.CreateHostBuilder(arguments)
				.ConfigureServices(services => services.AddSingleton(hub))
				.Build();
			await host.StartAsync();
			return host;
		}

		/// <summary>
		/// Starts the backend stand-in (stubs/Backend, built like the tests) on a free port with a
		/// copy of its data file; its first line names its address.
		/// </summary>
		public static async Task<(Process Process, string Url)> StartBackendAsync()
		{
			var root = AppContext.BaseDirectory;
			while (!File.Exists(Path.Combine(root, "Program.sln")))
				root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
			var configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));
			var data = Path.Combine(CreateDirectory(), "backend-data.json");
			File.Copy(Path.Combine(root, "stubs", "Backend", "backend-data.json"), data);
			var process = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(root, "stubs", "Backend", "bin", configuration, "net8.0", "Backend.dll"), "--port", "0", "--data", data }, RedirectStandardOutput = true });
			return (process, (await process.StandardOutput.ReadLineAsync()).Split(' ')[3]);
		}

		public static string CreateDirectory()
		{
			var path = Path.Combine(Path.GetTempPath(), "companion-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(path);
			return path;
		}

		public static string CreateFile(params string[] pathParts)
		{
			var path = Path.Combine(pathParts);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, string.Empty);
			return path;
		}

		/// <summary>
		/// Writes an appinfo.vdf of version 0x07564427: each app has a 40-byte header before its
		/// binary key-value table, and an app id of zero ends the file.
		/// </summary>
		public static void WriteAppInfo(string path, uint version, params (int AppId, string InstallDirectory, (string Executable, string Arguments, string OsList)[] Launches)[] apps)
		{
			byte[] Name(byte type, string name) => new[] { type }.Concat(Encoding.UTF8.GetBytes(name + "\0")).ToArray();
			byte[] Text(string name, string value) => Name(1, name).Concat(Encoding.UTF8.GetBytes(value + "\0")).ToArray();
			byte[] Table(string name, params byte[][] items) => Name(0, name).Concat(items.SelectMany(item => item)).Append((byte)8).ToArray();

			Directory.CreateDirectory(Path.GetDirectoryName(path));
			using var writer = new BinaryWriter(File.Create(path));
			writer.Write(version);
			writer.Write(1u);
			foreach (var (appId, installDirectory, launches) in apps)
			{
				var launchTables = launches.Select((launch, index) => Table(index.ToString(),
					new[] { Text("executable", launch.Executable), Text("arguments", launch.Arguments), Text("type", "default") }
						.Concat(launch.OsList == null ? Array.Empty<byte[]>() : new[] { Table("config", Text("oslist", launch.OsList)) })
						.ToArray())).ToArray();
				var data = Table("appinfo",
						Name(2, "appid").Concat(BitConverter.GetBytes(appId)).ToArray(),
						Table("common", Text("name", "App " + appId)),
						Table("config", Text("installdir", installDirectory), Table("launch", launchTables)))
					.Append((byte)8).ToArray();
				writer.Write(appId);
				writer.Write(40 + data.Length);
				writer.Write(new byte[40]);
				writer.Write(data);
			}
			writer.Write(0);
		}
	}

	/// <summary>
	/// A hub that only runs scope configurations on its scope; every other call does nothing.
	/// </summary>
	public class ScopeHub : DispatchProxy
	{
		public Scope Scope { get; set; }

		protected override object Invoke(MethodInfo targetMethod, object[] args)
		{
			if (targetMethod.Name == nameof(IHub.ConfigureScope) && args.Length == 1 && args[0] is Action<Scope> configure)
			{
				lock (Scope)
					configure(Scope);
			}

			return targetMethod.ReturnType.IsValueType && targetMethod.ReturnType != typeof(void)
				? Activator.CreateInstance(targetMethod.ReturnType)
				: null;
		}
	}
}
