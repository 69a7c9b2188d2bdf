using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using Microsoft.Extensions.Logging.Abstractions;
using ValvaTec.Communication.DesktopLegacy;
using ValvaTec.Communication.DesktopLegacy.Rpc;
using ValvaTec.Communication.DesktopLegacy.Rpc.Models;
using ValvaTec.ProcessInsight;
using ValvaTec.SessionTracking;
using ValvaTec.SessionTracking.Api;
using ValvaTec.SteamInsight;
using Xunit;
using static Companion.Tests.TestSupport;

namespace Companion.Tests
{
	public sealed class SessionRuleTests
	{
		/// <summary>
		/// A fixed UTC start keeps the process times, and the values compared against them,
		/// deterministic.
		/// </summary>
		private static readonly DateTime Start = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);

		[Fact]
		public void ProcessesMatchTitlesByExecutablePathThenByArguments()
		{
			var folder = CreateDirectory();
			var game = CreateFile(folder, "Game.exe");
			var steamGame = CreateFile(folder, "steam", "Steam.exe");
			var processes = new SourceCache<ProcessInfo, uint>(info => info.Id);
			var pathContents = new SourceCache<LegacyPathContent, string>(content => content.BackendId);
			var steamContents = new SourceCache<LegacySteamContent, string>(content => content.BackendId);
			var steamExecutables = new SourceCache<SteamExecutableInfo, int>(info => info.Id);
			using var sessions = new ContentSessionsProvider(
					processes.Connect(),
					new SourceCache<LegacyContentDistributionSystemContent, string>(content => content.BackendContentId).Connect(),
					pathContents.Connect(),
					steamContents.Connect(),
					steamExecutables.Connect())
				.AsObservableCache();
			// The two titles share one executable and differ only in their arguments.
			pathContents.AddOrUpdate(new[]
			{
				new LegacyPathContent("easy", "Easy", game, "-easy"),
				new LegacyPathContent("hard", "Hard", game, "-hard"),
			});
			steamContents.AddOrUpdate(new LegacySteamContent("steam-title", "Steam Title", "620", ""));
			steamExecutables.AddOrUpdate(new SteamExecutableInfo(620, steamGame, null, "-steam"));

			processes.AddOrUpdate(new[]
			{
				new ProcessInfo(10, 1, game, "-hard", Start, null),
				new ProcessInfo(11, 1, game, "-unknown", Start, null),
				new ProcessInfo(12, 1, Path.Combine(folder, "Other.exe"), "-easy", Start, null),
				new ProcessInfo(13, 1, steamGame, "-steam", Start, null),
			});

			// Process 10 has the same path as both titles, and its arguments pick "hard".
			Assert.Equal("hard", sessions.Lookup(10).Value.BackendId);
			// Unknown arguments fall back to the titles of that path.
			Assert.True(sessions.Lookup(11).HasValue);
			// Process 12 has "easy"'s arguments but another path, so the path must match first.
			Assert.False(sessions.Lookup(12).HasValue);
			// The Steam title refers to app "620" as a string, and it matches the executable info
			// keyed by the integer 620.
			Assert.Equal("Steam Title", sessions.Lookup(13).Value.ContentTitle);
		}

		[Fact]
		public void ChildProcessesMergeIntoTheirParentsSessionWhichEndsWithIt()
		{
			var sessions = new SourceCache<ContentSession, uint>(session => session.ProcessInfo.Id);
			var changes = new System.Collections.Generic.List<Change<ContentSession, string>>();
			using var merged = new ContentSessionsMerger(sessions.Connect())
				.Subscribe(changeSet => changes.AddRange(changeSet));
			var launcher = new ProcessInfo(10, 1, "/games/launcher.exe", "", Start, null);
			// The child's parent id of 10 is the launcher's process id.
			var child = new ProcessInfo(11, 10, "/games/game.exe", "", Start.AddSeconds(5), null);

			sessions.AddOrUpdate(new[]
			{
				new ContentSession("title", launcher, "Title", null),
				new ContentSession("title", child, "Title", null),
			});
			// The child joins the launcher's session, so there is one change, keyed by the
			// launcher.
			Assert.Single(changes);
			Assert.Equal(10u, changes[0].Current.ProcessInfo.Id);

			// The record copy only sets the launcher's end time, and that alone removes the merged
			// session.
			sessions.AddOrUpdate(new ContentSession("title", launcher with { TerminationDate = Start.AddMinutes(3) }, "Title", null));
			Assert.Contains(changes, change => change.Reason == ChangeReason.Remove && change.Current.ProcessInfo.TerminationDate == Start.AddMinutes(3));
		}

		[Fact]
		public async Task SessionsStartingAndEndingCloseTogetherAreEachPostedWithTheirIdentifier()
		{
			var sessions = new SourceCache<ContentSession, string>(session => session.BackendId);
			var api = new SlowApi();
			using var sender = new ContentSessionsSender(NullLogger<ContentSessionsSender>.Instance,
				Observable.Return(new SessionTrackingOptions(TimeSpan.Zero, null)),
				Observable.Return(DispatchProxy.Create<IRpcServer, SlowRpcServer>()),
				sessions.Connect(),
				Observable.Return<RpcOrganization>(null), Observable.Return<RpcLocation>(null),
				Observable.Return<RpcExperience>(null), Observable.Return<RpcStation>(null),
				api, Scheduler.Default);

			// The second title starts while the first one's identifier is awaited, and ends while
			// the first one's post is pending.
			sessions.AddOrUpdate(new ContentSession("one", new ProcessInfo(10, 1, "/games/one.exe", "", Start, null), "One", null));
			sessions.AddOrUpdate(new ContentSession("two", new ProcessInfo(11, 1, "/games/two.exe", "", Start, null), "Two", null));
			sessions.RemoveKey("one");
			sessions.RemoveKey("two");

			// Each post takes half a second after a fifth of a second spent getting an identifier,
			// so five seconds leaves room for both.
			await EventuallyAsync(() => api.Answered.Count == 2, seconds: 5);
			Assert.Equal(new[] { "one", "two" }, api.Answered.Select(session => session.Content.Uuid).OrderBy(id => id));
			// Both sessions carry the identifier, even though each one ended before its post went
			// out.
			Assert.All(api.Answered, session => Assert.Equal("booking-session", session.LegacyId));
		}

		[Fact]
		public void AppInfoReaderGivesTheWindowsLaunchEntryOfEachApp()
		{
			var path = Path.Combine(CreateDirectory(), "appinfo.vdf");
			// App 700 has no launch entries and is left out. An entry with no OS counts as a
			// Windows entry.
			WriteAppInfo(path, 0x07564427,
				(620, "Portal 2", new[] { ("portal2.sh", "-linux", "linux"), ("bin/portal2.exe", "-game portal2", "windows") }),
				(450390, "The Lab", new[] { ("TheLab.exe", "", (string)null) }),
				(700, "No Launch", Array.Empty<(string, string, string)>()));
			var reader = new SteamAppInfoReader(NullLogger<SteamAppInfoReader>.Instance);

			Assert.Equal(new[]
			{
				new SteamExecutableInfo(620, Path.Combine("Portal 2", "bin/portal2.exe"), null, "-game portal2"),
				new SteamExecutableInfo(450390, Path.Combine("The Lab", "TheLab.exe"), null, ""),
			}, reader.Read(path));

			// When the first value differs from the one above, nothing is read, even for a valid
			// app.
			WriteAppInfo(path, 0x07564428, (620, "Portal 2", new[] { ("portal2.exe", "", "windows") }));
			Assert.Empty(reader.Read(path));
		}

		/// <summary>An API that answers each post after half a second and keeps what it answered.</summary>
		private sealed class SlowApi : IBackendRestApi<ApiContentSession>
		{
			public ConcurrentQueue<ApiContentSession> Answered { get; } = new ConcurrentQueue<ApiContentSession>();

			public IObservable<HttpResponseMessage> Post(ApiContentSession value) =>
				Observable.Timer(TimeSpan.FromSeconds(0.5)).Select(_ =>
				{
					Answered.Enqueue(value);
					return new HttpResponseMessage(HttpStatusCode.Created);
				});
		}

		/// <summary>An RPC server that gives each session identifier after a fifth of a second.</summary>
		public class SlowRpcServer : DispatchProxy
		{
			/// <summary>
			/// Every call on this proxy returns the identifier, whatever the method, and treats its
			/// first argument as the cancellation token.
			/// </summary>
			protected override object Invoke(MethodInfo targetMethod, object[] args) => GetSessionIdentifierAsync((CancellationToken)args[0]);

			private static async Task<string> GetSessionIdentifierAsync(CancellationToken cancellationToken)
			{
				await Task.Delay(200, cancellationToken);
				return "booking-session";
			}
		}
	}
}
