using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using Newtonsoft.Json.Linq;
using SOLBETEC.IPC;
using SOLBETEC.IPC.Advertisements;
using Service.Tests.Communication;
using Zyan.Communication;
using Xunit;

namespace Service.Tests.Service.Ipc
{
	/// <summary>
	/// Job S25: the IPC host that IpcSystem opens on TCP 3190 when the service's Main runs it,
	/// called as the in-headset launcher calls it, over a real TCP connection.
	/// </summary>
	public sealed class IpcTests : IClassFixture<IpcService>
	{
		/// <summary>
		/// Every wait for a pushed value or a backend request gives up after this long, so a
		/// missing push fails the test instead of hanging it.
		/// </summary>
		private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
		private readonly IpcService _service;

		public IpcTests(IpcService service)
		{
			_service = service;
		}

		/// <summary>
		/// Turns a collection into a subscriber callback that queues each pushed value and answers
		/// true for every one.
		/// </summary>
		private static Func<T, bool> Into<T>(BlockingCollection<T> received) => value =>
		{
			received.Add(value);
			return true;
		};

		/// <summary>
		/// Takes the next pushed value, or fails naming the expected type if none arrives within
		/// Timeout.
		/// </summary>
		private static T Next<T>(BlockingCollection<T> received)
		{
			Assert.True(received.TryTake(out var value, Timeout), $"No {typeof(T).Name} arrived.");
			return value;
		}

		/// <summary>
		/// Applies the JSON patch to the backend's "exp-1" experience record, which the service
		/// then picks up as a change.
		/// </summary>
		private void PatchExperience(string patch) => _service.Backend.Patch("experiences", "exp-1", JObject.Parse(patch));

		[Fact]
		public void TheLauncherPanelsOfThePageReachTheSubscriber()
		{
			var panels = _service.Connect().CreateProxy<IPanelInfoProvider>();
			var received = new BlockingCollection<PanelInfo[]>();
			panels.SubscribeToPanelChanges(Into(received));
			// A new subscriber first gets the current panels; that value is dropped so the next
			// one comes from the page call.
			Next(received);

			var json = "[{\"id\":\"main\",\"usage\":[\"launcher\"],\"renderRectangle\":{\"x\":0,\"y\":0,\"width\":1024,\"height\":768},\"collisionRectangles\":[{\"x\":10,\"y\":20,\"width\":100,\"height\":50}]},"
			           + "{\"id\":\"left\",\"usage\":\"dashboard\",\"renderRectangle\":{\"x\":1024,\"y\":0,\"width\":512,\"height\":512}}]";
			_service.CallPage("panelsChanged", json);

			// Only "main" lists "launcher" in its usage; "left" is a dashboard panel and is
			// filtered out. Its render rectangle starts at 0,0, so a Rectangle with only a width
			// and height set is equal to it.
			var launcherPanel = Assert.Single(Next(received));
			Assert.Equal("main", launcherPanel.Id);
			Assert.Equal(new Rectangle { Width = 1024, Height = 768 }, launcherPanel.RenderRectangle);
			Assert.Equal(new Rectangle { X = 10, Y = 20, Width = 100, Height = 50 }, Assert.Single(launcherPanel.CollisionRectangles));

			// The same panels once more are no change.
			_service.CallPage("panelsChanged", json);
			// An identical panel list must push nothing; three seconds of silence is taken as
			// proof.
			Assert.False(received.TryTake(out _, TimeSpan.FromSeconds(3)), "Unchanged panels were sent again.");
		}

		[Fact]
		public void AMovedPanelIsStoredAndGivenToTheNextLauncher()
		{
			var moved = new Transform { Position = new Vector3 { X = 0.5f, Y = 1.25f, Z = -1 }, Scale = new Vector3 { X = 1, Y = 1, Z = 1 } };
			_service.Connect().CreateProxy<IPanelInfoProvider>().PanelTransformsChanged(new Dictionary<string, Transform> { ["moved"] = moved });

			var settings = Path.Combine(_service.DataRoot, "Settings", "PanelSettings.json");
			// Waits until the move is written to disk, so the second connection can only get it
			// from the stored settings. 1.25 is exact in binary floating point, so the equality
			// test is exact.
			Assert.True(BackendProcess.WaitUntil(() => (float)JObject.Parse(_service.ReadShared(settings))["transformsContainer"]!["transformsById"]!["moved"]!["position"]!["y"]! == 1.25f, Timeout));
			var received = new BlockingCollection<IDictionary<string, Transform>>();
			// A fresh subscriber's first value is the stored transforms.
			_service.Connect().CreateProxy<IPanelInfoProvider>().SubscribeToPanelTransformChanges(Into(received));
			Assert.Equal(moved, Next(received)["moved"]);
		}

		[Fact]
		public void PressingAndReleasingThePointerClicksInTheBrowser()
		{
			var panels = _service.Connect().CreateProxy<IPanelInfoProvider>();
			var position = new Vector2 { X = 100.4f, Y = 200.6f };

			// Released, pressed, pressed again, released: only the two changes of state may click.
			// The repeated press adds nothing. 100.4 and 200.6 round to (100, 201).
			panels.HandlePointerState(position, false);
			panels.HandlePointerState(position, true);
			panels.HandlePointerState(position, true);
			panels.HandlePointerState(position, false);

			Assert.True(BackendProcess.WaitUntil(() => _service.ReadShared(_service.BrowserLog).Contains("mouse Left up at (100, 201)"), Timeout));
			var clicks = _service.ReadShared(_service.BrowserLog).Split('\n').Where(line => line.Contains("mouse Left")).ToArray();
			Assert.Equal(2, clicks.Length);
			Assert.Contains("mouse Left down at (100, 201)", clicks[0]);
		}

		[Fact]
		public void ResettingAPanelPutsBackItsDefaultTransformAndFailsForTheCallerOnlyWithoutOne()
		{
			var panels = _service.Connect().CreateProxy<IPanelInfoProvider>();
			var received = new BlockingCollection<IDictionary<string, Transform>>();
			panels.SubscribeToPanelTransformChanges(Into(received));
			// Drops the value sent on subscribing.
			Next(received);
			panels.PanelTransformsChanged(new Dictionary<string, Transform> { ["main"] = new Transform { Position = new Vector3 { X = 1, Y = 2, Z = 3 } } });
			panels.ResetPanel("main");
			// After the reset, main is back to a unit scale with every other field at its default.
			Assert.Equal(new Transform { Scale = new Vector3 { X = 1, Y = 1, Z = 1 } }, Next(received)["main"]);

			// An empty id is accepted without an error. An id with no default transform throws,
			// and the error reaches the caller through the proxy.
			panels.ResetPanel(string.Empty);
			Assert.ThrowsAny<Exception>(() => panels.ResetPanel("no-default"));

			Assert.False(panels.GetPanelEditorEnabled());
		}

		[Fact]
		public void TheBannersArriveAsBillboardsWithCachedImages()
		{
			var received = new BlockingCollection<BillboardInfo[]>();
			_service.Connect().CreateProxy<IBillboardInfoProvider>().SubscribeToBillboardChanges(Into(received));

			var billboards = Next(received);
			// Earlier pushes may not hold banner-2 yet, so they are skipped.
			while (billboards.All(billboard => billboard.Id != "banner-2"))
			{
				billboards = Next(received);
			}

			// The station banner arrives too, as its own type.
			Assert.Equal(BannerType.Station, Assert.Single(billboards, item => item.Id == "banner-1").Type);
			// Apart from the station banner, exactly one billboard must arrive.
			var billboard = Assert.Single(billboards, item => item.Id != "banner-1");
			Assert.Equal("banner-2", billboard.Id);
			Assert.Equal(BannerType.Launcher, billboard.Type);
			Assert.Equal(BillboardOrientation.Landscape, billboard.Orientation);
			// The image URL is a path into the local banner cache, and the file must already hold
			// data.
			Assert.Equal(Path.Combine(_service.DataRoot, "Caches", "Banners", "banner-2.png"), billboard.ImageUrl);
			Assert.True(new FileInfo(billboard.ImageUrl).Length > 0);
		}

		[Fact]
		public void ChangedBannersOfTheExperienceArriveAsNewBillboards()
		{
			var received = new BlockingCollection<BillboardInfo[]>();
			_service.Connect().CreateProxy<IBillboardInfoProvider>().SubscribeToBillboardChanges(Into(received));
			// The original banners are kept so they can be put back at the end; other tests in
			// this class share the same backend.
			var banners = _service.Backend.ReadData()["experiences"]!.First(experience => (string)experience["id"]! == "exp-1")["banners"]!;

			// banner-4 points at a file the backend doesn't have. Its download fails, and it must
			// neither become a billboard nor leave a cache file.
			PatchExperience("{\"banners\":[{\"id\":\"banner-3\",\"type\":\"launcher\",\"size\":\"square\",\"imageUrl\":\"" + _service.Backend.Url + "/files/banners/blank.png\"},"
			                + "{\"id\":\"banner-4\",\"type\":\"launcher\",\"size\":\"full\",\"imageUrl\":\"" + _service.Backend.Url + "/files/banners/missing.png\"}]}");

			var billboards = Next(received);
			// Skips pushes that still carry the old banners.
			while (billboards.Any(billboard => billboard.Id == "banner-2"))
			{
				billboards = Next(received);
			}

			var billboard = Assert.Single(billboards);
			Assert.Equal("banner-3", billboard.Id);
			Assert.Equal(BillboardOrientation.Square, billboard.Orientation);
			Assert.False(File.Exists(Path.Combine(_service.DataRoot, "Caches", "Banners", "banner-4.png")));

			// Restores the original banners for the other tests.
			PatchExperience(new JObject { ["banners"] = banners }.ToString());
			Assert.True(BackendProcess.WaitUntil(() => Next(received).Any(item => item.Id == "banner-2"), Timeout));
		}

		[Fact]
		public void StartContentAnswersTheLaunchResult()
		{
			var launchControl = _service.Connect().CreateProxy<ILaunchControlProvider>();

			// The first start runs the title; a second start while it runs answers AlreadyRunning.
			Assert.Equal("IdUnknown", launchControl.StartContent("no-such-title", false));
			Assert.Equal("Started", launchControl.StartContent("Video Reel", false));
			Assert.Equal("AlreadyRunning", launchControl.StartContent("Video Reel", false));
		}

		[Fact]
		public void TheStationsAdvertisementInfoArrivesAndImpressionsArePostedWithItsToken()
		{
			var advertisements = _service.Connect().CreateProxy<IAdvertisementsInfoProvider>();
			var received = new BlockingCollection<AdvertisementsInfo>();
			advertisements.SubscribeToAdvertisementChanges(Into(received));
			var info = Next(received);
			Assert.Equal(_service.StationId, info.StationId);
			Assert.Equal("org-1", info.OrganizationId);
			// Admix may be switched on by a later push rather than the first one.
			Assert.True(info.IsAdmixEnabled || Next(received).IsAdmixEnabled);

			var end = DateTime.UtcNow;
			advertisements.TrackImpression(new TrackedImpression("placement-1", new Vector3 { Z = 2 }, new Vector3(), PlacementType.Admix, end.AddSeconds(-3), end,
				new Headset(110, new Vector3 { Y = 1.7f }, new Vector3()), new AdFormat { Type = AdType.Image }));

			JToken? impression = null;
			// Polls the backend's recorded requests until the impression for this placement shows
			// up.
			Assert.True(BackendProcess.WaitUntil(() => (impression = _service.Backend.Received()["impressions"]!.FirstOrDefault(item => (string)item["body"]!["placement_id"]! == "placement-1")) != null, Timeout));
			Assert.Equal("Bearer token-operator", (string)impression!["authorization"]!);
			var body = impression["body"]!;
			// The source "admix" comes from PlacementType.Admix, and the station, organization,
			// location and experience ids come from the service's own data.
			Assert.Equal(new[] { _service.StationId, "org-1", "loc-1", "exp-1", "admix", "image" },
				new[] { body["station_id"], body["organization_id"], body["location_id"], body["experience_id"], body["source"], body["ad_format"]!["type"] }.Select(value => (string)value!));
		}

		[Fact]
		public void TurningAdvertisingOffIsSentAndStartsANewImpressionSession()
		{
			var advertisements = _service.Connect().CreateProxy<IAdvertisementsInfoProvider>();
			var received = new BlockingCollection<AdvertisementsInfo>();
			advertisements.SubscribeToAdvertisementChanges(Into(received));
			Next(received);

			// Posts an impression and returns the session uuid sent along with it.
			string SessionOf(string placementId)
			{
				advertisements.TrackImpression(new TrackedImpression(placementId, new Vector3(), new Vector3(), PlacementType.SOLBETEC, DateTime.UtcNow, DateTime.UtcNow,
					new Headset(90, new Vector3(), new Vector3()), new AdFormat()));
				JToken? impression = null;
				Assert.True(BackendProcess.WaitUntil(() => (impression = _service.Backend.Received()["impressions"]!.FirstOrDefault(item => (string)item["body"]!["placement_id"]! == placementId)) != null, Timeout));
				return (string)impression!["body"]!["session"]!["uuid"]!;
			}

			var before = SessionOf("before");
			PatchExperience("{\"advertisingEnabled\":false}");
			Assert.False(Next(received).IsAdmixEnabled);
			PatchExperience("{\"advertisingEnabled\":true}");
			Assert.True(Next(received).IsAdmixEnabled);

			// Switching advertising off and on again must start a new session uuid.
			Assert.NotEqual(before, SessionOf("after"));
		}

		[Fact]
		public void AThrowingCallbackOrADroppedLauncherLeavesTheOthersServed()
		{
			var connection = _service.Connect();
			// This subscriber throws on every billboard push, yet advertisement pushes on the same
			// connection must keep coming.
			connection.CreateProxy<IBillboardInfoProvider>().SubscribeToBillboardChanges(_ => throw new InvalidOperationException("The launcher failed."));
			var received = new BlockingCollection<AdvertisementsInfo>();
			connection.CreateProxy<IAdvertisementsInfoProvider>().SubscribeToAdvertisementChanges(Into(received));
			Next(received);

			PatchExperience("{\"advertisingEnabled\":false}");
			Assert.False(Next(received).IsAdmixEnabled);

			// The launcher's connection ends without a log-off, as when its process dies.
			((TcpClient)typeof(ZyanConnection).GetField("_client", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(connection)).Client.Close();
			PatchExperience("{\"advertisingEnabled\":true}");
			var next = new BlockingCollection<AdvertisementsInfo>();
			_service.Connect().CreateProxy<IAdvertisementsInfoProvider>().SubscribeToAdvertisementChanges(Into(next));
			// The first pushes to the new subscriber may still carry the earlier state, so values
			// are taken until one shows advertising on.
			Assert.True(BackendProcess.WaitUntil(() => Next(next).IsAdmixEnabled, Timeout));
		}
	}
}
