/*
 * Launches, quits and automatically restarts the station's VR apps, working with the OpenVR
 * scene-app state machine, the content distribution system and the video reel form. The private
 * constructor hooks into the scene-app state machine. Leaving Polling cancels or quits a home app.
 * Each change to a new known scene app records a launch time and cancels any pending home-app
 * start. Entering NoSceneApp schedules a delayed home-app start, and a station subscription reacts
 * when the home app setting changes. LaunchAsync resolves a game, checks Steam branch
 * restrictions, tries OpenVR, content distribution, URI and executable launching in turn, then
 * waits for the scene app, falling back to the home app on failure; the _launching* fields hold
 * the shared launch state and are managed through SetLaunchingGame.
 */
using NLog;
using ValvaTec.Communication.Data.Models;
using SOLBETEC.Service.Data;
using SOLBETEC.Service.Extensions;
using SOLBETEC.Service.Repositories;
using SOLBETEC.Service.Services;
using SOLBETEC.Service.UI;
using SOLBETEC.Service.Utilities;
using SOLBETEC.Service.Systems.ContentDistribution;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SOLBETEC.FixedOpenVRInterop.Native;
using SOLBETEC.Service.Systems.StationUI;
using ApplicationError = SOLBETEC.FixedOpenVRInterop.Native.EVRApplicationError;
using SOLBETEC.Service.Services.Interfaces;

namespace SOLBETEC.Service.Systems
{
	internal sealed partial class AppLifetimeHandler : Singleton<AppLifetimeHandler>
	{
		public static readonly Regex SteamLaunchUriAppIdRegex = new Regex(@"steam:\/\/\w*\b\/(?'appId'\w*)(?:\/VR)?", RegexOptions.Compiled);

		private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

		private readonly IAppBranchRestrictionService _appBranchRestrictionService;
		private readonly IInstalledBranchService _steamBranchService;

		/// <summary>
		/// Minimum time after the last successful launch before the home app is started again once
		/// no scene app runs.
		/// </summary>
		private static readonly TimeSpan _startHomeAppAfterNoSceneAppDelay = TimeSpan.FromSeconds(15.0);

		/// <summary>
		/// MinValue means nothing has launched yet: the NoSceneApp delay then comes out hugely
		/// negative, is not clamped because the two-minute window is long past, and the home app
		/// starts without waiting.
		/// </summary>
		private DateTime _lastSuccessfulLaunchTime = DateTime.MinValue;

		/// <summary>
		/// Non-null while a launch is underway; it blocks automatic home-app starts and lets a
		/// repeated request for the same game wait instead of relaunching.
		/// </summary>
		private Game _launchingGame;
		/// <summary>
		/// Process started directly by this class; it is disposed when the launching game is
		/// cleared.
		/// </summary>
		private Process _launchingProcess;
		/// <summary>
		/// Cancelled when the launching game is cleared, which stops the scene-app wait in
		/// LaunchAsync.
		/// </summary>
		private CancellationTokenSource _launchCancellationTokenSource;
		/// <summary>
		/// Cancels the pending delayed home-app start from the NoSceneApp handler.
		/// </summary>
		private CancellationTokenSource _startHomeAppAfterNoSceneAppCancellationTokenSource;


		#region Constructors and Finalizers

		private AppLifetimeHandler(IAppBranchRestrictionService appBranchRestrictionServiceIn, IInstalledBranchService steamBranchServiceIn)
        {
			_appBranchRestrictionService = appBranchRestrictionServiceIn;
			_steamBranchService = steamBranchServiceIn;
		}

		/// <summary>
		/// Builds the default Steam-based services, with two separate installed-branch service
		/// instances, then wires the state machine handlers and the station subscription.
		/// </summary>
		private AppLifetimeHandler() : this(new SteamAppBranchRestrictionService(new RestrictedAppRepository(), new SteamInstalledBranchService(new RegistryService())), new SteamInstalledBranchService(new RegistryService()))
		{
			{
				var stateMachine = OpenVRSceneAppSystem.Instance.StateMachine;

				stateMachine.Configure(OpenVRSceneAppSystem.State.Polling)
					.OnExitAsync(async () =>
					{
						// A home app still mid-launch when polling stops has its launch cancelled.
						if (Game.PotentialHomeApps.Contains(_launchingGame))
						{
							await CancelLaunchAsync().ConfigureAwait(false);
						}

						// The video reel, or a potential home app that is the current scene app,
						// is quit as well.
						if (VideoReelForm.Instance != null || Game.PotentialHomeApps.Contains(OpenVRSceneAppSystem.Instance.CurrentSceneApp))
						{
							await QuitCurrentAppAsync().ConfigureAwait(false);
						}
					}, "Cancels the launch of the Launcher or Video Reel or stops them if they are running.");

				// Captured by the closure below, so it carries the last seen scene app from one
				// transition to the next.
				Game previousSceneApp = OpenVRSceneAppSystem.Instance.CurrentSceneApp;
				stateMachine.OnTransitioned(_ =>
				{
					Game currentSceneApp = OpenVRSceneAppSystem.Instance.CurrentSceneApp;
					bool sceneAppTheSame = previousSceneApp == currentSceneApp;

					previousSceneApp = currentSceneApp;

					// Only a change to a different, known app counts; a null app makes the
					// expression true through the null-conditional, as does an unknown one.
					if (sceneAppTheSame || currentSceneApp?.IsUnknown != false)
					{
						return;
					}

					// Any newly recognised app counts as a successful launch, even one not started
					// here, so the home-app delay is measured from this moment.
					_lastSuccessfulLaunchTime = DateTime.UtcNow;

					// An app is running now, so any delayed home-app start must not fire.
					if (_startHomeAppAfterNoSceneAppCancellationTokenSource != null)
					{
						_startHomeAppAfterNoSceneAppCancellationTokenSource.Cancel();
						_startHomeAppAfterNoSceneAppCancellationTokenSource.Dispose();
						_startHomeAppAfterNoSceneAppCancellationTokenSource = null;
					}
				});

				stateMachine.Configure(OpenVRSceneAppSystem.State.NoSceneApp)
					.OnEntry(() =>
					{
						// Replaces any earlier pending start so only one delayed start exists at a
						// time.
						_startHomeAppAfterNoSceneAppCancellationTokenSource?.Cancel();
						_startHomeAppAfterNoSceneAppCancellationTokenSource?.Dispose();
						_startHomeAppAfterNoSceneAppCancellationTokenSource = new CancellationTokenSource();

						CancellationToken stopToken = _startHomeAppAfterNoSceneAppCancellationTokenSource.Token;

						Task.Run(async () =>
						{
							// With the last launch 10 s ago the delay is 5 s; 20 s ago gives -5 s,
							// which the clamp below raises to 1 s because it is within two
							// minutes; 3 minutes ago stays negative and no wait happens.
							TimeSpan delay = _lastSuccessfulLaunchTime + _startHomeAppAfterNoSceneAppDelay - DateTime.UtcNow;

							if (delay.TotalSeconds < 1.0 && _lastSuccessfulLaunchTime + TimeSpan.FromMinutes(2.0) > DateTime.UtcNow)
							{
								delay = TimeSpan.FromSeconds(1.0);
							}

							if (delay.TotalMilliseconds > 0.0)
							{
								// Cancelling the token makes Task.Delay throw, ending the task
								// before the home app is started.
								await Task.Delay(delay, stopToken).ConfigureAwait(false);
							}

							_logger.Info("Starting the home app if nothing else is running because of no scene app running anymore. Waited {0}.", delay);

							// The called method re-checks the current state, so a stale timer
							// firing does nothing when something else is running.
							StartHomeAppIfNothingElseIsRunning();
						}, stopToken);
					}, "Starts the home app if needed.");
			}

			ServiceSystem
				.Communication
				.SubscribeAsync(
					notifyAboutCurrentState: true,
					interestGetter: (Station station) => station?.GetHomeApp(),
					onChange: homeApp =>
					{
						// Home-app changes are only acted on while the scene-app system is
						// polling.
						if (!OpenVRSceneAppSystem.Instance.StateMachine.IsInState(OpenVRSceneAppSystem.State.Polling))
						{
							return Task.CompletedTask;
						}

						// With no home app configured, a running potential home app is quit.
						if (homeApp == null)
						{
							if (Game.PotentialHomeApps.Contains(OpenVRSceneAppSystem.Instance.CurrentSceneApp))
							{
								return QuitCurrentAppAsync();
							}

							return Task.CompletedTask;
						}

						_logger.Trace("The home app to use was changed to {0}. Starting the new home app ", homeApp);

						// Passing true lets the start proceed even though a potential home app is
						// already the current scene app.
						StartHomeAppIfNothingElseIsRunning(true);

						return Task.CompletedTask;
					});
		}

		#endregion


		#region Members

		/// <summary>
		/// The ID is matched against the included games first and then the station's content, so an
		/// included game shadows station content with the same ID.
		/// </summary>
		public async Task<LaunchResult> LaunchAsync(string appId, bool restartIfRunning)
		{
			// With the NewLauncherOverride toggle set, nothing is launched and AlreadyRunning is
			// reported.
			if (LaunchArguments.Toggles[LaunchArguments.ToggleArgument.NewLauncherOverride])
			{
				return LaunchResult.AlreadyRunning;
			}

			Station station = await ServiceSystem.Communication.GetAsync<Station>(CancellationToken.None).ConfigureAwait(false);
			// Content entries are cast to Game and nulls dropped; a null station yields no station
			// games.
			IEnumerable<Game> stationGames = station?.Content.Select(content => (Game) content.Content).Where(enumeratedGame => enumeratedGame != null);

			Game game = Game.AllIncludedGames.Concat(stationGames ?? Array.Empty<Game>()).FirstOrDefault(enumeratedGame => enumeratedGame.Id == appId);

			if (game != null)
			{
				return await LaunchAsync(game, restartIfRunning).ConfigureAwait(false);
			}

			_logger.Error("Not starting app with ID '{0}' because there is no known app with that ID.", appId);

			return LaunchResult.IdUnknown;
		}

		/// <summary>
		/// Returns AlreadyRunning for a null game as well as under the override toggle.
		/// </summary>
		public async Task<LaunchResult> LaunchAsync(Game game, bool restartIfRunning)
		{
			if (game == null || LaunchArguments.Toggles[LaunchArguments.ToggleArgument.NewLauncherOverride])
			{
				return LaunchResult.AlreadyRunning;
			}

			// We can only check a game's installed branch if it's from Steam.
			if (game.OwnershipId == null)
			{
				// The branch check only applies to games without an ownership ID whose URI matches
				// the Steam pattern; other games skip it.
				Match match = game.Uri == null ? null : SteamLaunchUriAppIdRegex.Match(game.Uri);

				if (match?.Success == true)
				{
					string appId = match.Groups["appId"].Value;

					if (!_appBranchRestrictionService.IsAppInAllowedBranch(appId))
					{
						_logger.Warn("Not starting app {game} because it's not using a restricted branch.", game);

						return LaunchResult.InstalledBranchNotInRestrictions;
					}
				}
			}

			// A second request for the game that is already launching joins the existing wait
			// instead of starting it twice.
			if (!restartIfRunning && game.Id == _launchingGame?.Id)
			{
				_logger.Info("Not starting app {0} because it's launching already and no restart of it was requested. Waiting for it to be recognized as the current scene app...", game);

				return await OpenVRSceneAppSystem.Instance.WaitForAppToRunAsync(game, _launchCancellationTokenSource?.Token).ConfigureAwait(false);
			}

			await CancelLaunchAsync().ConfigureAwait(false);

			// Running is decided by ID match with the current scene app, or for the video reel by
			// its form being open.
			if (game.Id == OpenVRSceneAppSystem.Instance.CurrentSceneApp?.Id || (game == Game.VideoReel && VideoReelForm.Instance != null))
			{
				if (restartIfRunning)
				{
					_logger.Info("Quitting app {0} because a restart of it was requested.", game);

					await QuitCurrentAppAsync().ConfigureAwait(false);
				}
				else
				{
					_logger.Info("Not starting app {0} because it's running already and no restart of it was requested.", game);

					return LaunchResult.AlreadyRunning;
				}
			}

			// The video reel and other apps are exclusive: starting the reel quits the current
			// app, and an open reel is closed before any other app starts.
			if (game == Game.VideoReel || VideoReelForm.Instance != null)
			{
				await QuitCurrentAppAsync().ConfigureAwait(false);
			}

			if (game == Game.VideoReel)
			{
				_logger.Info("Starting app {0}.", game);

				// The launching game is set only while the reel starts, so automatic home-app
				// starts are blocked during that time.
				SetLaunchingGame(game);
				await VideoReelForm.StartAsync().ConfigureAwait(false);
				_logger.Info("Started app {0}.", game);
				SetLaunchingGame(null);

				return LaunchResult.Started;
			}

			// Set before starting SteamVR so the NoSceneApp timer cannot launch the home app in
			// the meantime; this also disposes the previous wait token source.
			SetLaunchingGame(game);

			if (!await OpenVRSystem.Instance.StartSteamVRIfNeededAsync().ConfigureAwait(false))
			{
				_logger.Error("Not starting app {0} because starting SteamVR was unsuccessful.", game);

				SetLaunchingGame(null);

				return LaunchResult.StartingSteamVRFailed;
			}

			// Content started through content distribution is quit before the new app starts.
			if (ContentDistributionSystem.Instance.RunningContent != null)
			{
				await QuitCurrentAppAsync().ConfigureAwait(false);
			}

			// One specific URI is started via OpenVR with the given application key; if that fails
			// it falls through to the other methods.
			bool result = game.Uri == "steam://launch/8005105440492103152/vr" && TryStartOpenVRApp(game, "openvr.tool.steamvr_tutorial");

			if (!result)
			{
				// The fallbacks run in order: content distribution, URI, then executable path.
				// Each returns false when its method does not apply.
				result = await ContentDistributionSystem.Instance.StartContentAsync(game).ConfigureAwait(false);
			}

			if (!result)
			{
				result = await TryStartAppViaUriAsync(game).ConfigureAwait(false);
			}

			if (!result)
			{
				result = await TryStartAppViaProcessAsync(game).ConfigureAwait(false);
			}

			if (result)
			{
				StationUiSystem.Instance.IsUiVisibleInDashboard = false;

				_logger.Info("Started app {0}. Waiting for it to be recognized as the current scene app...", game);

				var stopwatch = new Stopwatch();

				stopwatch.Start();

				// Created after SetLaunchingGame nulled the old source; a later
				// SetLaunchingGame(null) cancels it and so ends this wait.
				_launchCancellationTokenSource = new CancellationTokenSource();

				LaunchResult launchResult = await OpenVRSceneAppSystem.Instance.WaitForAppToRunAsync(game, _launchCancellationTokenSource.Token).ConfigureAwait(false);

				stopwatch.Stop();

				// For AnotherAppStartRequested the launching state is left alone, because a newer
				// launch may already have set its own game, which clearing here would erase.
				if (launchResult == LaunchResult.AnotherAppStartRequested || launchResult == LaunchResult.SceneAppSystemStopped)
				{
					_logger.Info("Cancelling waiting for app {0} after {1}: {2}", game, stopwatch.Elapsed, launchResult);

					if (launchResult == LaunchResult.SceneAppSystemStopped)
					{
						SetLaunchingGame(null);
					}

					return launchResult;
				}

				SetLaunchingGame(null);

				if (launchResult.IsSuccessful())
				{
					_lastSuccessfulLaunchTime = DateTime.UtcNow;

					_logger.Info("App {0} was successfully recognized as the current scene app after {1}: {2}", game, stopwatch.Elapsed, launchResult);

					return launchResult;
				}

				_logger.Error("App {0} was not recognized as the current scene app after {1}: {2}", game, stopwatch.Elapsed, launchResult);

				// A cancelled wait returns without falling back to the home app.
				if (launchResult == LaunchResult.Canceled)
				{
					return launchResult;
				}
			}

			// Reached when every start method failed or the app was not recognised for a reason
			// other than cancellation.
			SetLaunchingGame(null);

			Station stationInfo = await ServiceSystem.Communication.GetAsync<Station>(CancellationToken.None).ConfigureAwait(false);
			Game homeApp = stationInfo.GetHomeApp();

			// A failing home app is not relaunched as its own fallback, which would otherwise
			// repeat endlessly.
			if (game == homeApp)
			{
				_logger.Error("Not starting app {0} because no start method was able to do so and it's the home app.", game);

				return LaunchResult.AllLaunchMethodsFailed;
			}

			_logger.Warn("Starting {0} if nothing else is running because we couldn't start {1}.", homeApp, game);

			// The launching game was cleared above, so the check inside this call does not block
			// the fallback.
			StartHomeAppIfNothingElseIsRunning();

			return LaunchResult.AllLaunchMethodsFailed;
		}

		/// <summary>
		/// Stops the content distribution process first, then the video reel, then the scene app's
		/// process. Returns true when there is nothing to stop, and false when a kill fails or the
		/// process lookup throws.
		/// </summary>
		public static async Task<bool> QuitCurrentAppAsync()
		{
			if (LaunchArguments.Toggles[LaunchArguments.ToggleArgument.NewLauncherOverride])
			{
				return true;
			}

			// We can't replicate the behaviour of the old service when manually killing the launcher's process. This either renders the whole device unusable until the launcher is started again (with displayvtunnel)
			// or unusable until the next launcher update (with Oculus).
			var killDelay = OpenVRSceneAppSystem.Instance.CurrentSceneApp.IsLauncher() ? TimeSpan.Zero : (TimeSpan?) null;

			if (ContentDistributionSystem.Instance.RunningProcessId != null)
			{
				// We need to try to start and then kill the running content process here instead of only stopping it so that the content process can't restart itself forever.
				// It would also maybe be leaking a process handle if the update process started it but didn't start playing the content. If it was playing the content, the new content process would have probably immediately exited.
				try
				{
					// Process.GetProcessById throws when no process with that ID is running; the
					// catch turns this into false.
					return await Process.GetProcessById((int) ContentDistributionSystem.Instance.RunningProcessId).SafeKillWithChildrenAndDisposeAsync(killDelay).ConfigureAwait(false);
				}
				catch
				{
					return false;
				}
			}

			if (VideoReelForm.Instance != null)
			{
				await VideoReelForm.StopAsync().ConfigureAwait(false);
				return true;
			}

			// A missing process ID becomes 0 and is treated as nothing to quit.
			var id = OpenVRSceneAppSystem.Instance.CurrentSceneAppProcessId.GetValueOrDefault();

			if (id == 0)
			{
				return true;
			}

			try
			{
				return await Process.GetProcessById(id).SafeKillAndDisposeAsync(killDelay).ConfigureAwait(false);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Clearing the game disposes the started process and cancels the wait token without
		/// disposing it, so the waiting code can still observe it. Setting a game disposes and
		/// nulls the old source, and LaunchAsync creates a fresh one once starting succeeds.
		/// </summary>
		private void SetLaunchingGame(Game game)
		{
			_launchingGame = game;

			if (_launchingGame == null)
			{
				try
				{
					// Disposing only releases the handle; the process keeps running.
					_launchingProcess?.Dispose();
				}
				catch
				{
					// ignored
				}

				_launchingProcess = null;

				_launchCancellationTokenSource?.Cancel();
			}
			else
			{
				_launchCancellationTokenSource?.Dispose();
				_launchCancellationTokenSource = null;
			}
		}

		private void StartHomeAppIfNothingElseIsRunning(bool ignoreIfHomeAppIsRunning = false)
		{
			if (_launchingGame != null || VideoReelForm.Instance != null || IdleModeSystem.Instance.StateMachine.IsInState(IdleModeSystem.State.Running))
			{
				return;
			}

			// Proceeds only when no scene app is running, or when the ignore flag is set and a
			// potential home app is the current scene app.
			if (!(ignoreIfHomeAppIsRunning && Game.PotentialHomeApps.Contains(OpenVRSceneAppSystem.Instance.CurrentSceneApp)) && !OpenVRSceneAppSystem.Instance.StateMachine.IsInState(OpenVRSceneAppSystem.State.NoSceneApp))
			{
				return;
			}

			// Blocks synchronously on the station fetch, because this method is not async.
			Station currentStation = ServiceSystem.Communication.GetAsync<Station>(CancellationToken.None).GetAwaiter().GetResult();

			Game home = currentStation.GetHomeApp();

			_logger.Info("Starting app {0} because nothing else is running.", home);

			// Can't wait here since we're in a synchronous method.
			_ = LaunchAsync(home, false);
		}

		private async Task<bool> TryStartAppViaUriAsync(Game game)
		{
			// The legacy tutorial is matched by URI and started from its executable whatever its
			// launch method; the game's own arguments take precedence over the tutorial's
			// defaults.
			if (game.Uri == Game.LegacyStandaloneTutorial.Uri)
			{
				_logger.Info("Starting app {0} directly via the executable.", game);

				Process process = await new ProcessStartInfo(Game.LegacyStandaloneTutorial.FilePath)
				{
					// For maintenance apps we can set different arguments so that the splash video or such will normally not be played.
					Arguments = game.Arguments ?? Game.LegacyStandaloneTutorial.Arguments ?? string.Empty
				}.SafeStartAsync().ConfigureAwait(false);

				_launchingProcess = process;

				return _launchingProcess != null;
			}

			if (game.LaunchMethod != LaunchMethod.Uri)
			{
				return false;
			}

			if (string.IsNullOrWhiteSpace(game.Uri))
			{
				_logger.Error("Not starting app {game} because the Uri '{uri}' isn't valid.", game, game.Uri ?? string.Empty);

				return false;
			}

			_logger.Info("Starting app {game} by '{uri}'.", game, game.Uri);

			// The URI itself is the file name to start; success means a positive value from
			// SafeStartAndDisposeAsync.
			return (await new ProcessStartInfo(game.Uri).SafeStartAndDisposeAsync().ConfigureAwait(false)) > 0;
		}

		private async Task<bool> TryStartAppViaProcessAsync(Game game)
		{
			if (game.LaunchMethod != LaunchMethod.Path)
			{
				return false;
			}

			string executablePath = game.FilePath;

			if (string.IsNullOrWhiteSpace(executablePath))
			{
				_logger.Error("Not starting app {0} because the file path isn't set.", game);

				return false;
			}

			// Each Steam library replaces the placeholder in turn and the first existing file
			// wins. For example, "%STEAM_PATH%\x.exe" with libraries C:\Steam and D:\Lib picks
			// D:\Lib\x.exe if only that exists. If none exists, the placeholder stays and the
			// existence check below fails.
			if (executablePath.Contains("%STEAM_PATH%"))
			{
				Station currentStation = await ServiceSystem.Communication.GetAsync<Station>(CancellationToken.None).ConfigureAwait(false);

				// The station is only required to be available here; its value is not otherwise
				// used.
				if (currentStation == null)
				{
					_logger.Error("Not starting app {0} because the station info isn't available yet but the station's Steam apps folder is used as a placeholder in the app's path.", game);

					return false;
				}

				IReadOnlyList<string> steamLibraries = null;

				// Exceptions from the Steam path lookup are swallowed; steamLibraries stays null
				// and the error branch below returns false.
				try
				{
					var steamPath = _steamBranchService.GetSteamPath();
					steamLibraries = _steamBranchService.GetSteamLibraries(steamPath);
				}
				catch
				{
				}

				if (steamLibraries != null && steamLibraries.Count > 0)
				{
					foreach (string steamLibrary in steamLibraries)
					{
						var replaced = executablePath.Replace("%STEAM_PATH%", steamLibrary);

						if (File.Exists(replaced))
						{
							executablePath = replaced;
							break;
						}
					}
				}
				else
				{
					_logger.Error("Not starting app {0} because no Steam library was found on the station but %STEAM_PATH% is used as a placeholder in the app's path.", game);

					return false;
				}
			}

			// For example "C:\Apps\Game" becomes "C:\Apps\Game.exe".
			if (!Path.HasExtension(executablePath))
			{
				_logger.Warn("Adding extension '.exe' to app {0} because the set executable name '{1}' doesn't have an extension.", game, executablePath);

				executablePath = Path.ChangeExtension(executablePath, ".exe");
			}

			if (!File.Exists(executablePath))
			{
				_logger.Error("Not starting app {0} because the app's executable doesn't exist at '{1}'.", game, executablePath);

				return false;
			}

			_logger.Info("Starting app {0} directly via the executable.", game);

			// The working directory is the executable's folder, so relative paths the app uses
			// resolve next to it.
			Process process = await new ProcessStartInfo(executablePath)
			{
				WorkingDirectory = Path.GetDirectoryName(executablePath),
				// For maintenance apps we can set different arguments so that the splash video or such will normally not be played.
				Arguments = game.Arguments ?? string.Empty
			}.SafeStartAsync().ConfigureAwait(false);

			// Kept so SetLaunchingGame(null) can dispose its handle once the launch ends.
			_launchingProcess = process;

			return _launchingProcess != null;
		}

		/// <summary>
		/// Works only while OpenVR is connected. A null Applications interface is treated as the
		/// SteamVRIsExiting error, and an application that is already starting counts as success.
		/// </summary>
		private static bool TryStartOpenVRApp(Game game, string openVrAppKey)
		{
			if (!OpenVRSystem.Instance.StateMachine.IsInState(OpenVRSystem.State.Connected))
			{
				return false;
			}

			_logger.Info("Starting app {0} via OpenVR.", game);

			ApplicationError applicationError = OpenVR.Applications?.LaunchApplication(openVrAppKey) ?? ApplicationError.EVRApplicationError_SteamVRIsExiting;

			if (applicationError == ApplicationError.EVRApplicationError_None
				|| applicationError == ApplicationError.EVRApplicationError_ApplicationAlreadyStarting)
			{
				return true;
			}

			_logger.Error("Not starting app {0} because of an error when starting it via OpenVR: {1}", game, applicationError);

			return false;
		}
		#endregion
	}
}
