using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DynamicData;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Sentry;
using ValvaTec.Communication.DesktopLegacy.Rpc.Models;
using ValvaTec.SteamInsight;
using ValvaTec.Windows;
using Xunit;
using static Companion.Tests.TestSupport;

namespace Companion.Tests
{
	/// <summary>
	/// The jobs C1, C2 and C3 through the companion's own host. They share one home folder, where
	/// the Steam client's folder is looked up.
	/// </summary>
	public sealed class CompanionJobTests
	{
		private static readonly string Home = CreateDirectory();

		/// <summary>
		/// The static constructor runs before the first test of this class, so every host started
		/// here already sees the shared home folder.
		/// </summary>
		static CompanionJobTests()
		{
			Environment.SetEnvironmentVariable("HOME", Home);
		}

		[Fact]
		public async Task C1_LinksToTheServiceFollowsItsModelsAndShutsDownOnRequest()
		{
			using var peer = new ServicePeer(new[] { ServicePeer.PathContentInfo("station-content-1", "Title One", "/games/one.exe", "-vr") });
			var scope = new Scope(new SentryOptions());
			using var host = await StartCompanionAsync(scope, peer.Arguments);
			var contentInfos = host.Services.GetRequiredService<IObservable<IChangeSet<RpcContentInfo, string>>>().AsObservableCache();

			await EventuallyAsync(() => { lock (scope) return scope.User.Username == "Station One"; });
			await EventuallyAsync(() => contentInfos.Lookup("station-content-1").HasValue);
			Assert.Equal("/games/one.exe", contentInfos.Lookup("station-content-1").Value.StationContent.Content.FilePath);
			lock (scope)
			{
				Assert.Equal("station-1", scope.User.Id);
				Assert.Equal("Arcade", scope.Tags["organization.name"]);
				Assert.Equal("Hall", scope.Tags["location.title"]);
				Assert.Equal("experience-1", scope.Tags["experience.id"]);
			}

			await peer.Rpc.NotifyAsync("OnStationChangedAsync", new { Id = "station-1", Title = "Renamed" });
			await EventuallyAsync(() => { lock (scope) return scope.User.Username == "Renamed"; });

			await peer.Rpc.InvokeAsync("ShutDownAsync");
			await host.WaitForShutdownAsync().WaitAsync(TimeSpan.FromSeconds(10));
		}

		[Fact]
		public async Task C2_SteamFoldersAndAppInfoGiveTheExecutablesOfInstalledTitles()
		{
			var steam = Path.Combine(Home, ".steam", "steam");
			var otherLibrary = Path.Combine(Home, "library two");
			File.WriteAllText(CreateFile(steam, "steamapps", "libraryfolders.vdf"),
				"\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + otherLibrary.Replace("\\", "\\\\") + "\"\n\t}\n}\n");
			// The first value is the same one the reader test accepts; another value makes the
			// reader return nothing.
			WriteAppInfo(Path.Combine(steam, "appcache", "appinfo.vdf"), 0x07564427,
				(620, "Portal 2", new[] { ("portal2.sh", "-game portal2", "linux"), ("portal2.exe", "-game portal2", "windows") }),
				(450390, "The Lab", new[] { ("TheLab.exe", "", (string)null) }),
				(999, "Not Installed", new[] { ("absent.exe", "", (string)null) }));
			CreateFile(steam, "steamapps", "appmanifest_620.acf");
			var portal = CreateFile(steam, "steamapps", "common", "Portal 2", "portal2.exe");
			CreateFile(otherLibrary, "steamapps", "appmanifest_450390.acf");
			var lab = CreateFile(otherLibrary, "steamapps", "common", "The Lab", "TheLab.exe");

			using var host = await StartCompanionAsync(new Scope(new SentryOptions()));
			var executables = host.Services.GetRequiredService<IObservable<IChangeSet<SteamExecutableInfo, int>>>().AsObservableCache();

			await EventuallyAsync(() => executables.Count == 2);
			// Of Portal 2's two launch entries, the Windows one is chosen, with its own arguments.
			Assert.Equal(new SteamExecutableInfo(620, portal, null, "-game portal2"), executables.Lookup(620).Value);
			Assert.Equal(lab, executables.Lookup(450390).Value.ExecutablePath);

			// Installing and uninstalling after the start are followed.
			CreateFile(steam, "steamapps", "common", "Not Installed", "absent.exe");
			CreateFile(steam, "steamapps", "appmanifest_999.acf");
			// The longer wait gives the folder watch time to see the change.
			await EventuallyAsync(() => executables.Lookup(999).HasValue, seconds: 5);
			File.Delete(Path.Combine(steam, "steamapps", "appmanifest_620.acf"));
			await EventuallyAsync(() => !executables.Lookup(620).HasValue, seconds: 5);
			await host.StopAsync();
		}

		[Fact]
		public async Task C3_ARunningTitleBecomesASessionThatIsPostedWhenItEnds()
		{
			// The "30" argument keeps the copy of sleep alive for longer than the three seconds it
			// is allowed to run.
			var title = CopyOfSleep();
			using var backend = new HttpListener();
			var port = FreePort();
			backend.Prefixes.Add($"http://127.0.0.1:{port}/");
			backend.Start();
			// The backend listens before the companion starts, so the session post has somewhere
			// to go.
			var posted = backend.GetContextAsync();

			using var peer = new ServicePeer(new[] { ServicePeer.PathContentInfo("station-content-7", "Sleeper", title, "30") });
			using var host = await StartCompanionAsync(new Scope(new SentryOptions()),
				peer.Arguments.Concat(new[] { "--SessionTracking:ApiEndpoint", $"http://127.0.0.1:{port}/content-sessions" }).ToArray());
			await RunForThreeSecondsAsync(host, title);

			var context = await posted.WaitAsync(TimeSpan.FromSeconds(20));
			var body = JObject.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
			// The companion gets a 201 reply, so its post counts as answered.
			context.Response.StatusCode = 201;
			context.Response.Close();
			Assert.Equal("POST", context.Request.HttpMethod);
			Assert.Equal("/content-sessions", context.Request.Url.AbsolutePath);
			Assert.Equal("booking-session-1", (string)body["code"]);
			Assert.Equal("station-content-7", (string)body["content"]["uuid"]);
			Assert.Equal("Sleeper", (string)body["content"]["name"]);
			Assert.Equal("content", (string)body["content"]["type"]);
			Assert.Equal("station-1", (string)body["station"]["uuid"]);
			Assert.Equal("organization-1", (string)body["organization"]["uuid"]);
			// The title is killed after about three seconds, so a duration between 2 and 10 allows
			// for timing slack.
			Assert.InRange((long)body["duration"], 2, 10);
			Assert.True((DateTime)body["end_time"] > (DateTime)body["start_time"]);
			// A finished session claims no running state.
			Assert.Null(body["state"]);
			await host.StopAsync();
		}

		[Fact]
		public async Task C1_AnErrorOfTheLoggerReachesTheBackendAsAReportCarryingTheScope()
		{
			var (backend, url) = await StartBackendAsync();
			try
			{
				var title = CopyOfSleep();
				using var peer = new ServicePeer(new[] { ServicePeer.PathContentInfo("station-content-8", "Sleeper", title, "30") });
				// The stand-in serves no sessions at that path, so the post fails and is logged at Error.
				using var host = Program.CreateHostBuilder(peer.Arguments.Concat(new[]
				{
					"--SessionTracking:ApiEndpoint", url + "/unserved", "--Sentry:Dsn", url.Replace("http://", "http://companion@") + "/1"
				}).ToArray()).Build();
				await host.StartAsync();
				await RunForThreeSecondsAsync(host, title);

				using var http = new HttpClient();
				JToken report = null;
				// The report is assigned inside the predicate so that it can be read once polling
				// succeeds.
				await EventuallyAsync(() => (report = JObject.Parse(http.GetStringAsync(url + "/admin/received").Result)["errorReports"]
					.FirstOrDefault(received => (string)received.SelectToken("body.tags.eventId") == "SessionSendingFailed")) != null);
				Assert.Equal("station-1", (string)report["body"]["user"]["id"]);
				Assert.Equal("Station One", (string)report["body"]["user"]["username"]);
				Assert.Equal("organization-1", (string)report["body"]["tags"]["organization.id"]);
				Assert.Equal("Hall", (string)report["body"]["tags"]["location.title"]);
				Assert.Equal("experience-1", (string)report["body"]["tags"]["experience.id"]);
				await host.StopAsync();
			}
			finally
			{
				// The backend process is killed even when an assertion fails.
				backend.Kill();
			}
		}

		/// <summary>A title: a copy of sleep in a folder of its own.</summary>
		private static string CopyOfSleep()
		{
			var title = Path.Combine(CreateDirectory(), "Game.exe");
			File.Copy("/bin/sleep", title);
			// The owner needs the execute bit for Process.Start to run the copy. SetUnixFileMode
			// throws on Windows.
			File.SetUnixFileMode(title, UnixFileMode.UserRead | UnixFileMode.UserExecute);
			return title;
		}

		/// <summary>Once the companion knows the peer's one title, runs it for three seconds.</summary>
		private static async Task RunForThreeSecondsAsync(IHost host, string title)
		{
			var contentInfos = host.Services.GetRequiredService<IObservable<IChangeSet<RpcContentInfo, string>>>().AsObservableCache();
			// Starting the title before its content info is known could leave the process
			// unmatched.
			await EventuallyAsync(() => contentInfos.Count == 1);

			using var process = Process.Start(title, "30");
			await Task.Delay(TimeSpan.FromSeconds(3));
			// Killing the process ends the session that the companion then posts.
			process.Kill();
		}

		private static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}
}
