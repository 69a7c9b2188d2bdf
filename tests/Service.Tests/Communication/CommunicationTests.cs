using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SOLBETEC.Service.Data.Legacy;
using ValvaTec.Communication;
using ValvaTec.Communication.Data.Models;
using ValvaTec.Communication.Exceptions;
using Xunit;

namespace Service.Tests.Communication
{
	/// <summary>
	/// Part 001's jobs through Communication against the backend stand-in. Each test starts its own
	/// backend and cache file; the backend helper disconnects and disposes each Communication,
	/// because model subscriptions are shared by the whole process.
	/// </summary>
	public sealed class CommunicationTests : IDisposable
	{
		private const string Email = "operator@example.com";
		private const string Password = "operator-password";

		/// <summary>
		/// xUnit creates a new instance for each test and disposes it afterwards, so each test gets
		/// its own backend.
		/// </summary>
		private readonly BackendProcess _backend = new BackendProcess();

		/// <summary>Ends the tests' own subscriptions, which would otherwise outlive them.</summary>
		private readonly CancellationTokenSource _subscriptions = new CancellationTokenSource();

		public void Dispose()
		{
			// Subscriptions are cancelled before the backend goes away, so they do not outlive the
			// test.
			_subscriptions.Cancel();
			_backend.Dispose();
		}

		private static async Task<ICommunication> LogInAndSelectAsync(ICommunication communication, string stationId)
		{
			var (_, _, locations, loginSuccess) = await communication.LogInAsync(Email, Password);
			Assert.True(loginSuccess);
			// Single throws if LogIn returned no station with that id, or more than one.
			await communication.SelectStationAsync(locations.SelectMany(location => location.Stations).Single(station => station.Id == stationId));
			return communication;
		}

		[Fact]
		public async Task LogIn_accepts_the_right_password_and_refuses_a_wrong_one()
		{
			var communication = _backend.NewCommunication();

			var refused = await communication.LogInAsync(Email, "wrong-password");
			Assert.False(refused.LoginSuccess);
			Assert.Null(refused.Locations);
			// A refused login stores no token.
			Assert.Null(await communication.GetAsync<AuthenticationToken>());

			var accepted = await communication.LogInAsync(Email, Password);
			Assert.True(accepted.LoginSuccess);
			Assert.True(accepted.CanPairStations);
			Assert.Equal("org-1", accepted.Organization.Id);
			Assert.Equal(new[] {"Annex", "Main Hall"}, accepted.Locations.Select(location => location.Title).OrderBy(title => title));
			Assert.Equal("token-operator", (await communication.GetAsync<AuthenticationToken>()).Value);
			// Equal overviews from another reply hash alike.
			Assert.Equal(accepted.Organization.GetHashCode(), (await communication.LogInAsync(Email, Password)).Organization.GetHashCode());
		}

		[Fact]
		public async Task SelectStation_fetches_its_models_and_CreateStation_makes_a_new_one()
		{
			var communication = await LogInAndSelectAsync(_backend.NewCommunication(), "station-2");
			var station = await communication.GetAsync<Station>();
			Assert.Equal("Bay 2", station.Title);
			Assert.Equal("sg-5", station.Content.Single().Id);
			Assert.Equal("Local Arcade", (await communication.GetAsync<Organization>()).Name);
			Assert.Equal("loc-1", (await communication.GetAsync<Location>()).Id);
			Assert.Equal("exp-1", (await communication.GetAsync<Experience>()).Id);

			// The created station becomes the selected one, so GetAsync returns it afterwards.
			await communication.CreateStationAsync("Bay 9");
			var created = await communication.GetAsync<Station>();
			Assert.Equal("Bay 9", created.Title);
			Assert.Contains(_backend.ReadData()["stations"], record => (string)record["id"] == created.Id && (string)record["title"] == "Bay 9");
		}

		[Fact]
		public async Task SelectStation_accepts_only_a_station_that_LogIn_returned()
		{
			var communication = _backend.NewCommunication();
			var station = new AvailableStation("station-2", "Bay 2");
			await Assert.ThrowsAsync<ArgumentException>(() => communication.SelectStationAsync(station));

			await communication.LogInAsync(Email, Password);
			// After a login, an AvailableStation made here with the same id and title is still
			// refused, and nothing is selected.
			await Assert.ThrowsAsync<ArgumentException>(() => communication.SelectStationAsync(station));
			Assert.Null(await communication.GetAsync<Station>());
		}

		[Fact]
		public async Task A_connected_Communication_refuses_a_second_connect_and_deleting_its_data()
		{
			var communication = await LogInAndSelectAsync(_backend.NewCommunication(), "station-2");
			await communication.ConnectAsync();

			await Assert.ThrowsAsync<ConnectedException>(() => communication.ConnectAsync());
			await Assert.ThrowsAsync<ConnectedException>(() => communication.DeleteAllDataAsync());
			// The refused delete leaves the cache file in place.
			Assert.True(File.Exists(_backend.DataDb));

			await communication.DisconnectAsync();
			// Disconnecting twice throws just as connecting twice does.
			await Assert.ThrowsAsync<DisconnectedException>(() => communication.DisconnectAsync());
		}

		[Fact]
		public async Task A_connect_that_fails_leaves_the_Communication_disconnected()
		{
			var communication = await LogInAndSelectAsync(_backend.NewCommunication(), "station-2");
			_backend.Stop();

			// The test pins no particular exception type for a failed connect.
			await Assert.ThrowsAnyAsync<Exception>(() => communication.ConnectAsync());
			await Assert.ThrowsAsync<DisconnectedException>(() => communication.DisconnectAsync());
			// Because the failed connect left the Communication disconnected, deleting its data is
			// allowed.
			await communication.DeleteAllDataAsync();
		}

		[Fact]
		public async Task Connect_keeps_the_models_in_Data_db_across_a_restart()
		{
			var communication = await LogInAndSelectAsync(_backend.NewCommunication(), "station-1");
			Assert.True(await communication.ConnectAsync());
			var station = await communication.GetAsync<Station>();
			Assert.Equal(4, station.Content.Count);
			// The Communication is closed before the backend stops, so later reads come only from
			// the cache file.
			_backend.Close(communication);

			// With the backend gone, everything comes from the encrypted file.
			_backend.Stop();
			// The station's title does not appear in plain text in the file.
			Assert.DoesNotContain("Bay 1", File.ReadAllText(_backend.DataDb));
			var restarted = _backend.NewCommunication();
			Assert.Equal(station, await restarted.GetAsync<Station>());
			// The reloaded station equals the saved one and hashes alike.
			Assert.Equal(station.GetHashCode(), (await restarted.GetAsync<Station>()).GetHashCode());
			Assert.Equal("token-operator", (await restarted.GetAsync<AuthenticationToken>()).Value);
			Assert.Equal("Main Hall", (await restarted.GetAsync<Location>()).Title);
		}

		[Fact]
		public async Task A_change_on_the_backend_is_pushed_to_a_subscriber()
		{
			var communication = await LogInAndSelectAsync(_backend.NewCommunication(), "station-2");
			int contentCount = (await communication.GetAsync<Station>()).Content.Count();
			await communication.ConnectAsync();
			var titles = new TaskCompletionSource<string>();
			// The selector allows a null station.
			await communication.SubscribeAsync<Station, string>(false, station => station?.Title, title =>
			{
				titles.TrySetResult(title);
				return Task.CompletedTask;
			}, cancellationToken: _subscriptions.Token);

			_backend.Patch("stations", "station-2", new JObject {["title"] = "Bay 2 renamed"});

			// Waiting against a 15 second delay fails the test instead of hanging it when no push
			// comes.
			Assert.Same(titles.Task, await Task.WhenAny(titles.Task, Task.Delay(TimeSpan.FromSeconds(15))));
			Assert.Equal("Bay 2 renamed", titles.Task.Result);
			// The pushed model replaces the cached lists instead of adding to them.
			Assert.Equal(contentCount, (await communication.GetAsync<Station>()).Content.Count());
		}

		[Fact]
		public async Task A_pushed_StationGame_change_is_merged_into_the_cached_station()
		{
			var communication = await LogInAndSelectAsync(_backend.NewCommunication(), "station-1");
			await communication.ConnectAsync();
			var targets = new TaskCompletionSource<StationContentStatus?>();
			await communication.SubscribeAsync<Station, StationContentStatus?>(false, station => station.Content.Single(item => item.Id == "sg-4").TargetStatus, target =>
			{
				targets.TrySetResult(target);
				return Task.CompletedTask;
			}, cancellationToken: _subscriptions.Token);

			_backend.Patch("stationGames", "sg-4", new JObject {["targetStatus"] = "uninstalled"});

			Assert.Same(targets.Task, await Task.WhenAny(targets.Task, Task.Delay(TimeSpan.FromSeconds(15))));
			Assert.Equal(StationContentStatus.Uninstalled, targets.Task.Result);
			// Fields the patch did not touch, such as the ownership, stay in the merged station.
			Assert.Equal("ownership-1", (await communication.GetAsync<Station>()).Content.Single(item => item.Id == "sg-4").Content.Ownership.Id);
		}

		[Fact]
		public async Task MutateAsync_updates_the_cache_at_once_and_sends_the_last_status_after_the_throttle()
		{
			var communication = await LogInAndSelectAsync(_backend.NewCommunication(), "station-1");
			var content = (await communication.GetAsync<Station>()).Content.Single(item => item.Id == "sg-4");

			await communication.MutateAsync(content, StationContentStatus.Installing, 10, 60, 1000, null, null);
			// The second call replaces the first, so the cache holds progress 50.
			await communication.MutateAsync(content, StationContentStatus.Installing, 50, 30, 2000, null, null);

			var cached = (await communication.GetAsync<Station>()).Content.Single(item => item.Id == "sg-4");
			Assert.Equal(StationContentStatus.Installing, cached.Status);
			Assert.Equal(50, cached.Progress);
			// Right after the calls, nothing has been sent, because the throttle has not yet
			// passed.
			Assert.Empty(_backend.Received()["mutations"].Where(IsStoreStationGame));

			Assert.True(BackendProcess.WaitUntil(() => (string)Stored()["status"] == "installing", TimeSpan.FromSeconds(20)));
			Assert.Equal(50, (int)Stored()["progress"]);
			// Both calls end in a single mutation that carries the last values.
			Assert.Single(_backend.Received()["mutations"].Where(IsStoreStationGame));

			JToken Stored() => _backend.ReadData()["stations"].SelectMany(station => station["stationGames"]).Single(item => (string)item["id"] == "sg-4");
			static bool IsStoreStationGame(JToken mutation) => ((string)mutation["body"]["query"]).Contains("storeStationGame");
		}

		[Fact]
		public async Task DeleteStation_removes_the_selected_station_from_the_backend()
		{
			var communication = await LogInAndSelectAsync(_backend.NewCommunication(), "station-3");

			await communication.DeleteStationAsync();

			Assert.DoesNotContain(_backend.ReadData()["stations"], record => (string)record["id"] == "station-3");
		}

		[Fact]
		public async Task DeleteAllData_removes_the_cache_file()
		{
			var communication = await LogInAndSelectAsync(_backend.NewCommunication(), "station-2");
			Assert.True(File.Exists(_backend.DataDb));
			await communication.DeleteAllDataAsync();
			_backend.Close(communication);

			Assert.False(File.Exists(_backend.DataDb));
			// After the file is deleted, a new Communication has no station cached.
			var restarted = _backend.NewCommunication();
			Assert.Null(await restarted.GetAsync<Station>());
		}

		[Fact]
		public async Task MigrateAsync_turns_the_services_legacy_token_and_station_id_into_a_session_once()
		{
			var communication = _backend.NewCommunication();
			// The service's legacy token and station id are stored first, as a migration source.
			await communication.AddOrUpdateAsync(new ApiSettings("token-operator"));
			await communication.AddOrUpdateAsync(new StationInfo("station-1"));

			Assert.True(await communication.MigrateAsync<ApiSettings, StationInfo>());
			Assert.Equal("token-operator", (await communication.GetAsync<AuthenticationToken>()).Value);
			Assert.Equal("Bay 1", (await communication.GetAsync<Station>()).Title);
			Assert.Null(await communication.GetAsync<ApiSettings>());

			// The legacy settings were removed by the first migration, so a second one returns
			// false.
			Assert.False(await communication.MigrateAsync<ApiSettings, StationInfo>());
		}
	}
}
