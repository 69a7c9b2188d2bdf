/*
 * Tracks which VR scene app is running, with its process id, in a state machine driven by the
 * OpenVR system's connection transitions. After a connection it enters Polling (with substates
 * NoSceneApp, Launching, Running, Rendering and Quitting) and subscribes to the OpenVR poll event.
 * SetCurrentSceneApp turns a process id into a Game: it tries the content distribution's running
 * process, path and argument rules over built-in and station content, the OpenVR app key and two
 * fixed file-name rules, then the parent process. WaitForAppToRunAsync keeps one pending waiter
 * under a lock, which the CurrentSceneApp setter, a stop, cancellation, timeout or a newer request
 * completes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SOLBETEC.FixedOpenVRInterop;
using SOLBETEC.FixedOpenVRInterop.Native;
using SOLBETEC.Service.Data;
using SOLBETEC.Service.Systems.ContentDistribution;
using SOLBETEC.Service.Utilities;
using ValvaTec.Communication.Data.Models;
using Stateless;
using Action = System.Action;

namespace SOLBETEC.Service.Systems
{
    internal sealed partial class OpenVRSceneAppSystem : System<OpenVRSceneAppSystem.State, OpenVRSceneAppSystem.Trigger, OpenVRSceneAppSystem>
    {
        /// <summary>
        /// Polling is the superstate of NoSceneApp, Launching, Running and Quitting, and Rendering
        /// is a substate of Running, so IsInState(Running) also holds while Rendering.
        /// </summary>
        public enum State
        {
            Unstarted,
            WaitingForOpenVRConnection,
            Polling,
            NoSceneApp,
            Launching,
            Running,
            Rendering,
            Quitting
        }

        /// <summary>
        /// Every trigger is handled in every state, either by a transition or by an explicit
        /// Ignore, so firing one in the wrong state does nothing.
        /// </summary>
        public enum Trigger
        {
            Start,
            OpenVRConnected,
            OpenVRDisconnected,
            LaunchStarted,
            LaunchCompleted,
            RenderingStarted,
            RenderingStopped,
            QuitStarted,
            QuitCompleted,
            Stop
        }

        /// <summary>
        /// Upper bound for WaitForAppToRunAsync; when it elapses the waiter resolves as TimedOut
        /// unless another outcome came first.
        /// </summary>
        private static readonly TimeSpan _waitToRunTimeout = TimeSpan.FromMinutes(2);

        private static readonly Regex _spaceJunkiesRegex = new Regex(@"uplay://.*\b12320\b", RegexOptions.Compiled);
        private static readonly Regex _eagleFlightRegex = new Regex(@"uplay://.*\b11720\b", RegexOptions.Compiled);

        /// <summary>
        /// Static, so they are shared by all calls; each holds the last failure so that a repeat of
        /// the same message or error code is not logged again on every poll.
        /// </summary>
        private static Exception _previousTryMatchAppByProcessException;
        private static Exception _previousProcessCommandLineException;
        private static EVRApplicationError _previousTryMatchAppByAppKeyError;

        /// <summary>
        /// Guards _appStartWaiter, which the poll handler, state exits and WaitForAppToRunAsync
        /// callers can touch from different threads.
        /// </summary>
        private readonly object _appStartWaiterLock = new object();
        /// <summary>
        /// At most one pending launch wait: the game being waited for and the source its caller
        /// awaits, or null when nobody waits.
        /// </summary>
        private (Game Game, TaskCompletionSource<LaunchResult> TaskCompletionSource)? _appStartWaiter;
        private Game _currentSceneApp;
        /// <summary>
        /// Set when an unknown app is first assigned and cleared after its single error log, so
        /// each unknown detection logs at most once.
        /// </summary>
        private bool _canLogUnknownGame;
        /// <summary>
        /// UTC time at which the current unknown app was assigned; SetCurrentSceneApp logs only
        /// after _unknownGameLogDelay has passed since then.
        /// </summary>
        private DateTime _unknownGameDetectedStartTime;

        public override string Name { get; } = "OpenVR Scene App";

        public Game CurrentSceneApp
        {
            // With the NewLauncherOverride toggle on, readers always see LauncherRooftop, while
            // the setter and the unknown-app logic keep working on the real backing field.
            get => LaunchArguments.Toggles[LaunchArguments.ToggleArgument.NewLauncherOverride]
                ? Game.LauncherRooftop
                : _currentSceneApp;
            private set
            {
                // Taken before the assignment so that the state-addition notification and the
                // unknown-app timer reset only on a real change, not on every poll that sets the
                // same value.
                bool changed = _currentSceneApp != value;

                _currentSceneApp = value;

                if (changed)
                {
                    OnStateAdditionChanged();

                    // Restarting the timer on each change means an unknown app must stay current
                    // for the whole delay before it is logged.
                    if (_currentSceneApp != null && _currentSceneApp.IsUnknown)
                    {
                        _unknownGameDetectedStartTime = DateTime.UtcNow;
                        _canLogUnknownGame = true;
                    }
                }

                // The waiter check runs on every assignment, changed or not, so a waiter
                // registered for the app already set is completed on the next set while the
                // machine is in Running or Rendering.
                if (_currentSceneApp == null || !StateMachine.IsInState(State.Running))
                {
                    return;
                }

                lock (_appStartWaiterLock)
                {
                    // A waiter for another game stays pending; it can still end through
                    // cancellation, timeout, a newer request or leaving Polling.
                    if (_appStartWaiter == null ||
                        _appStartWaiter.Value.Game != _currentSceneApp)
                    {
                        return;
                    }

                    // TrySetResult is used because the cancellation or timeout callbacks may
                    // already have completed the same source; the first result wins.
                    _appStartWaiter.Value.TaskCompletionSource.TrySetResult(LaunchResult.Started);
                    _appStartWaiter = null;
                }
            }
        }

        /// <summary>
        /// Holds the id that was last passed to SetCurrentSceneApp, even when no Game could be
        /// matched for it.
        /// </summary>
        public int? CurrentSceneAppProcessId { get; private set; }

        /// <summary>
        /// Shown next to the state name, for example "(Title)"; null when no app is set.
        /// </summary>
        public override string StateAddition => CurrentSceneApp == null ? null : $"({CurrentSceneApp.Title})";

        /// <summary>
        /// Example: an unknown app assigned at 10:00:00 UTC is logged by the first
        /// SetCurrentSceneApp call at or after 10:02:00, provided it stays current.
        /// </summary>
        private readonly TimeSpan _unknownGameLogDelay = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Builds the machine in Unstarted; the state rules below are fixed once here and decide
        /// which triggers move the system.
        /// </summary>
        private OpenVRSceneAppSystem() : base(new StateMachine<State, Trigger>(State.Unstarted), Trigger.Stop)
        {
            // Before Start every trigger except Start is ignored, and entering Unstarted from a
            // Stop clears the current app because SetCurrentSceneApp forces a null id outside
            // Polling.
            StateMachine.Configure(State.Unstarted)
                        .Ignore(Trigger.OpenVRConnected)
                        .Ignore(Trigger.OpenVRDisconnected)
                        .Ignore(Trigger.LaunchStarted)
                        .Ignore(Trigger.LaunchCompleted)
                        .Ignore(Trigger.RenderingStarted)
                        .Ignore(Trigger.RenderingStopped)
                        .Ignore(Trigger.QuitStarted)
                        .Ignore(Trigger.QuitCompleted)
                        .Ignore(Trigger.Stop)
                        .Permit(Trigger.Start, State.WaitingForOpenVRConnection)
                        .OnEntry(() => SetCurrentSceneApp(null), "Sets the current scene app to null.");

            // Entry clears the app, then checks the OpenVR system's state at once, because its
            // transition event fires only on later changes and the connection may already exist.
            StateMachine.Configure(State.WaitingForOpenVRConnection)
                        .Ignore(Trigger.OpenVRDisconnected)
                        .Ignore(Trigger.LaunchStarted)
                        .Ignore(Trigger.LaunchCompleted)
                        .Ignore(Trigger.RenderingStarted)
                        .Ignore(Trigger.RenderingStopped)
                        .Ignore(Trigger.QuitStarted)
                        .Ignore(Trigger.QuitCompleted)
                        .Permit(Trigger.OpenVRConnected, State.Polling)
                        .Permit(Trigger.Stop, State.Unstarted)
                        .OnEntry(() => SetCurrentSceneApp(null), "Sets the current scene app to null.")
                        .OnEntryAsync(async () =>
                         {
                             // Only Connected moves on to Polling; OpenVRDisconnected is ignored
                             // in this state, so in that branch the machine keeps waiting.
                             var openVrStateMachine = Singleton<OpenVRSystem>.Instance.StateMachine;

                             if (openVrStateMachine.IsInState(OpenVRSystem.State.Connected))
                             {
                                 await StateMachine.FireAsync(Trigger.OpenVRConnected).ConfigureAwait(false);
                             }
                             else if (openVrStateMachine.IsInState(OpenVRSystem.State.Disconnected))
                             {
                                 await StateMachine.FireAsync(Trigger.OpenVRDisconnected).ConfigureAwait(false);
                             }
                         }, "Transitions the system if the OpenVR connection info already exists.");

            // Transitions declared here are inherited by all substates unless one ignores or
            // redefines the trigger, so for example QuitStarted reaches Quitting from NoSceneApp,
            // Launching, Running or Rendering.
            StateMachine.Configure(State.Polling)
                        .Ignore(Trigger.OpenVRConnected)
                        .Permit(Trigger.OpenVRDisconnected, State.WaitingForOpenVRConnection)
                        .Permit(Trigger.LaunchStarted, State.Launching)
                        .Permit(Trigger.LaunchCompleted, State.Running)
                        .Permit(Trigger.RenderingStarted, State.Rendering)
                        .Permit(Trigger.RenderingStopped, State.Running)
                        .Permit(Trigger.QuitStarted, State.Quitting)
                        .Permit(Trigger.QuitCompleted, State.NoSceneApp)
                        .Permit(Trigger.Stop, State.Unstarted)
                        .OnEntry(() => Singleton<OpenVRSystem>.Instance.Polled += OnPolled,
                                 "Subscribes to the OpenVR polling loop.")
                        .OnExit(() => Singleton<OpenVRSystem>.Instance.Polled -= OnPolled,
                                "Unsubscribes from the OpenVR polling loop.")
                        .OnExit(() =>
                                {
                                    // Moves between substates do not exit Polling, so this runs
                                    // only on disconnect or Stop, and any pending waiter is
                                    // released with SceneAppSystemStopped rather than left until
                                    // timeout.
                                    lock (_appStartWaiterLock)
                                    {
                                        if (_appStartWaiter.HasValue)
                                        {
                                            _appStartWaiter.Value.TaskCompletionSource
                                                           .TrySetResult(LaunchResult.SceneAppSystemStopped);

                                            _appStartWaiter = null;
                                        }
                                    }
                                });

            // QuitCompleted is ignored here because NoSceneApp is already its target.
            StateMachine.Configure(State.NoSceneApp)
                        .SubstateOf(State.Polling)
                        .Ignore(Trigger.QuitCompleted);

            // A repeated LaunchStarted while launching is ignored rather than re-entering the
            // state.
            StateMachine.Configure(State.Launching)
                        .SubstateOf(State.Polling)
                        .Ignore(Trigger.LaunchStarted);

            // Running overrides LaunchCompleted and RenderingStopped inherited from Polling, which
            // would otherwise re-enter Running itself.
            StateMachine.Configure(State.Running)
                        .SubstateOf(State.Polling)
                        .Ignore(Trigger.LaunchCompleted)
                        .Ignore(Trigger.RenderingStopped)
                        .Permit(Trigger.RenderingStarted, State.Rendering);

            // Rendering inherits from Running, so the Polling transitions, such as QuitStarted or
            // OpenVRDisconnected, still apply while rendering.
            StateMachine.Configure(State.Rendering)
                        .SubstateOf(State.Running)
                        .Ignore(Trigger.RenderingStarted)
                        .Permit(Trigger.RenderingStopped, State.Running);

            // Repeated QuitStarted triggers are ignored while a quit is in progress; QuitCompleted
            // is inherited and leads to NoSceneApp.
            StateMachine.Configure(State.Quitting)
                        .SubstateOf(State.Polling)
                        .Ignore(Trigger.QuitStarted);
        }

        public override void SetUpConnectionsToOtherSystems()
        {
            base.SetUpConnectionsToOtherSystems();

            // Every transition of the OpenVR system becomes one trigger here: a Connected
            // destination fires OpenVRConnected, and any other destination fires
            // OpenVRDisconnected.
            Singleton<OpenVRSystem>.Instance.StateMachine
                                   .OnTransitionedAsync(transition => StateMachine.FireAsync(transition.Destination == OpenVRSystem.State.Connected
                                                                                                 ? Trigger.OpenVRConnected
                                                                                                 : Trigger.OpenVRDisconnected));
        }

        /// <summary>
        /// Resolves with the first of these: the matching app set while Running, caller
        /// cancellation, the two-minute timeout, a newer wait replacing this one, or the system
        /// leaving Polling.
        /// </summary>
        public async Task<LaunchResult> WaitForAppToRunAsync(Game game, CancellationToken? cancellationToken = null)
        {
            // Compares against the getter, so with the launcher override on only LauncherRooftop
            // counts as already running.
            if (CurrentSceneApp == game)
            {
                return LaunchResult.AlreadyRunning;
            }

            // Created before the lock so the cancellation and timeout registrations exist before
            // the waiter becomes visible to the setter.
            var taskCompletionSource = new TaskCompletionSource<LaunchResult>();
            // If the token is already cancelled, Register runs the callback at once and the wait
            // ends as Canceled.
            cancellationToken?.Register(() => taskCompletionSource.TrySetResult(LaunchResult.Canceled));
            // The timer starts here, so the two minutes include any time spent waiting for the
            // lock.
            var timeoutCancellationTokenSource = new CancellationTokenSource(_waitToRunTimeout);
            timeoutCancellationTokenSource.Token.Register(() =>
                                                          {
                                                              taskCompletionSource.TrySetResult(LaunchResult.TimedOut);
                                                          });

            // Replacing a waiter completes the old one first, so an earlier caller never hangs
            // because a newer request took its slot.
            lock (_appStartWaiterLock)
            {
                if (_appStartWaiter.HasValue)
                {
                    _appStartWaiter.Value.TaskCompletionSource
                                   .TrySetResult(LaunchResult.AnotherAppStartRequested);
                }

                _appStartWaiter = (game, taskCompletionSource);
            }

            // ConfigureAwait(false) lets the continuation run on whichever thread completed the
            // source, such as a poll or timer callback.
            var result = await taskCompletionSource.Task.ConfigureAwait(false);

            // Disposing the source after the result also stops a timeout that has not fired yet.
            timeoutCancellationTokenSource.Dispose();

            return result;
        }

        /// <summary>
        /// Start is only permitted from Unstarted; the entry logic of WaitingForOpenVRConnection
        /// then decides whether to go on into Polling.
        /// </summary>
        protected override Task DoStartAsync() => StateMachine.FireAsync(Trigger.Start);

        /// <summary>
        /// A null id clears the app; a non-null id is matched only while in Polling, so calls made
        /// in other states always clear both the app and its process id.
        /// </summary>
        private void SetCurrentSceneApp(uint? processId)
        {
            if (!StateMachine.IsInState(State.Polling))
            {
                processId = null;
            }

            // TryMatchApp returns null for id 0, so a zero id also leaves no current app.
            var currentApp = processId == null
                                 ? null
                                 : TryMatchApp(processId.Value);

            // The id is stored before the app so that code reacting to the app change sees the
            // matching id.
            CurrentSceneAppProcessId = (int?)processId;
            CurrentSceneApp = currentApp;

            // Rechecked on every call, because the delay can pass only between polls; once
            // _canLogUnknownGame is false, no further log is written until a new unknown app is
            // assigned.
            if (StateMachine.IsInState(State.Polling) &&
                _currentSceneApp != null &&
                _currentSceneApp.IsUnknown &&
                _canLogUnknownGame)
            {
                var currentTime = DateTime.UtcNow;

                if (_unknownGameDetectedStartTime + _unknownGameLogDelay <= currentTime)
                {
                    Logger.Error("Current scene is an unknown title: {Game}",
                                 _currentSceneApp.ToDetailedString());

                    _canLogUnknownGame = false;
                }
            }
        }

        /// <summary>
        /// Matching order: content distribution's own process, then path rules, OpenVR app key and
        /// fixed file names for the process, then the same for its parent, ending with a Game built
        /// from the app key.
        /// </summary>
        private static Game TryMatchApp(uint processId)
        {
            // Id 0 means no scene process, so matching is skipped.
            if (processId == 0)
            {
                return null;
            }

            // A process launched by the content distribution system maps straight to its content
            // without inspecting the process.
            var system = Singleton<ContentDistributionSystem>.Instance;

            if (system.RunningProcessId == processId)
            {
                return system.RunningContent;
            }

            // Process info is read once and shared by the path rule and the file-name rule below.
            var (arguments, fileName, fileDirectoryPath) = GetProcessInfo(processId);

            string appKey = null;
            // TryMatchAppByAppKey returns Game.Unknown, not null, when the key lookup fails, which
            // ends the chain there; the parent lookup below is reached only when a key was found
            // but no app matched it.
            var game = TryMatchAppByProcess(processId, fileName, fileDirectoryPath, arguments) ??
                       TryMatchAppByAppKey(processId, out appKey) ??
                       TryMatchUplayApp(fileName);

            if (game != null)
            {
                return game;
            }

            // Example: a scene launched through a wrapper process whose child registers with
            // OpenVR can still be matched when the parent's path or key fits.
            try
            {
                using var process = Process.GetProcessById((int)processId);
                // Any failure here, including a missing parent id, falls back to a Game built from
                // the child's key.
                var parentProcessId = process.GetParentProcessId();
                processId = (uint)parentProcessId.Value;
            }
            catch
            {
                // appKey may be null if the child's key lookup failed; CreateAppForAppKey still
                // returns a Game in that case.
                return CreateAppForAppKey(appKey);
            }

            if (system.RunningProcessId == processId)
            {
                return system.RunningContent;
            }

            (arguments, fileName, fileDirectoryPath) = GetProcessInfo(processId);

            // The final fallback always gives a Game, so the IsUnknown check below cannot meet
            // null; the parent's key is preferred and the child's key is used when the parent has
            // none.
            game = TryMatchAppByProcess(processId, fileName, fileDirectoryPath, arguments) ??
                   TryMatchAppByAppKey(processId, out var parentAppKey) ??
                   TryMatchUplayApp(fileName) ??
                   CreateAppForAppKey(parentAppKey ?? appKey);

            // If the parent is this service's own process, describing it would only describe the
            // service, so the child's app key is used instead.
            if (game.IsUnknown && processId == Process.GetCurrentProcess().Id)
            {
                game = CreateAppForAppKey(appKey);
            }

            return game;
        }

        /// <summary>
        /// Returns the first Path-launched game, built-in ones before station content, whose file
        /// name, directory and arguments all fit the process; on any exception it returns null.
        /// </summary>
        private static Game TryMatchAppByProcess(uint processId,
                                                 string fileName,
                                                 string fileDirectoryPath,
                                                 IReadOnlyCollection<string> arguments)
        {
            try
            {
                // Blocks on the asynchronous station query; a null station leaves only the
                // built-in games.
                var stationStatus = ServiceSystem.Communication.GetAsync<Station>(CancellationToken.None).GetAwaiter().GetResult();

                // Content entries that cast to null are dropped before matching.
                var appMatches = stationStatus
                                ?.Content
                                .Select(content => (Game)content.Content)
                                .Where(game => game != null)
                                .ToArray() ?? Array.Empty<Game>();

                var app = Game.AllIncludedGames
                              .Concat(appMatches)
                              .Where(app => app.LaunchMethod == LaunchMethod.Path)
                              .FirstOrDefault(app =>
                                              {
                                                  // Both parts come from the app's configured
                                                  // FilePath, which may hold only a file name.
                                                  var appFileName = System.IO.Path.GetFileName(app.FilePath);
                                                  var appDirectoryPath = System.IO.Path.GetDirectoryName(app.FilePath);

                                                  // The file name comparison is ordinal and
                                                  // case-sensitive.
                                                  var fileNameMatch = string.Equals(appFileName,
                                                                                    fileName,
                                                                                    StringComparison.Ordinal);

                                                  // A missing directory on either side counts as a
                                                  // match, so a bare file name in FilePath matches a
                                                  // process with that name in any folder.
                                                  var directoryMatch = string.IsNullOrWhiteSpace(appDirectoryPath) ||
                                                                       string.IsNullOrWhiteSpace(fileDirectoryPath) ||
                                                                       string.Equals(appDirectoryPath.GetNormalizedPath(),
                                                                                     fileDirectoryPath
                                                                                        .GetNormalizedPath(),
                                                                                     StringComparison.Ordinal);

                                                  // The pattern with var always succeeds, so this is
                                                  // the inner test: no target tokens or no process
                                                  // arguments count as a match; otherwise each
                                                  // space-separated target token must occur inside
                                                  // some process argument, e.g. targets "-vr -x" match
                                                  // process arguments "-vr" and "-x=1".
                                                  var argumentsMatch = app.Arguments?.Split(' ') is var targetArguments &&
                                                                       (targetArguments == null ||
                                                                        targetArguments.Length == 0 ||
                                                                        arguments == null ||
                                                                        arguments.Count == 0 ||
                                                                        targetArguments
                                                                           .All(targetArgument => arguments
                                                                                               .Any(processArgument =>
                                                                                                        processArgument
                                                                                                           .IndexOf(targetArgument,
                                                                                                                    StringComparison.Ordinal) !=
                                                                                                        -1)));

                                                  return fileNameMatch && directoryMatch && argumentsMatch;
                                              });

                // A match on the built-in legacy tutorial is swapped for the station's entry with
                // the same Uri, when the station has one.
                if (app?.Uri == Game.LegacyStandaloneTutorial.Uri)
                {
                    app = appMatches.FirstOrDefault(x => x.Uri == Game.LegacyStandaloneTutorial.Uri) ??
                          app;
                }

                return app;
            }
            catch (Exception error)
            {
                // The warning is written only when the message differs from the previous failure;
                // the stored exception is replaced either way.
                if (!string.Equals(error.Message, _previousTryMatchAppByProcessException?.Message))
                {
                    Logger.Warn(error, "Tried to get a process object for the process ID {ProcessId}.", processId);
                }
                _previousTryMatchAppByProcessException = error;
                return null;
            }
        }

        /// <summary>
        /// Splits the process command line into executable path and space-separated arguments; when
        /// the command line can't be parsed, the file name falls back to the process name plus
        /// ".exe".
        /// </summary>
        private static (string[] ProcessArguments, string FileName, string FileDirectoryPath) GetProcessInfo(
            uint processId)
        {
            // Starts as an empty array so an unparsed command line yields no arguments; only an
            // exception makes it null.
            var processArguments = Array.Empty<string>();
            string fileName = null, fileDirectoryPath = null, processName = null;

            try
            {
                using var process = Process.GetProcessById((int)processId);
                processName = process.ProcessName;
                var commandLineArguments = process.GetCommandLine();

                if (commandLineArguments != null)
                {
                    // The path is a quoted string with trailing spaces, or text up to the first
                    // ".exe " followed by a space, or text up to ".exe" at the end; e.g. "\"C:\\A
                    // B\\x.exe\" -vr" gives path C:\A B\x.exe and arguments "-vr".
                    var match = Regex.Match(commandLineArguments,
                                            @"^(?'path'"".*""\s*|.+?\.exe |.+\.exe)(?'arguments'.*)$");

                    if (match.Success)
                    {
                        // Group 1 is path and group 2 is arguments, as the pattern has no unnamed
                        // groups; quotes and spaces are trimmed from the path.
                        var processPath = match.Groups[1].Value.Trim(' ', '"');
                        fileName = System.IO.Path.GetFileName(processPath);
                        fileDirectoryPath = System.IO.Path.GetDirectoryName(processPath);
                        // Splitting on single spaces can yield empty entries, e.g. from doubled
                        // spaces or an empty arguments part.
                        processArguments = match.Groups[2].Value.Split(' ');
                    }
                }
            }
            catch (Exception error)
            {
                // Same rule as in TryMatchAppByProcess: a repeated message is not logged again.
                if (!string.Equals(error.Message, _previousProcessCommandLineException?.Message))
                {
                    Logger.Warn(error,
                                "Tried to get the command line of the process object for the process ID {ProcessId}.",
                                processId);
                }
                _previousProcessCommandLineException = error;
                processArguments = null;
                fileName = null;
                fileDirectoryPath = null;
            }

            // processName is read before the command line, so this fallback still applies when the
            // command-line read threw or the pattern failed.
            if (string.IsNullOrWhiteSpace(fileName) && !string.IsNullOrWhiteSpace(processName))
            {
                fileName = $"{processName}.exe";
            }

            return (processArguments, fileName, fileDirectoryPath);
        }

        /// <summary>
        /// appKey is the key OpenVR reports for the process, or null when the lookup fails, which
        /// also returns Game.Unknown.
        /// </summary>
        private static Game TryMatchAppByAppKey(uint processId, out string appKey)
        {
            // The capacity doubles as the buffer size passed to OpenVR, so the key is read into at
            // most 128 characters.
            var stringBuilder = new StringBuilder(128);

            // When OpenVR.Applications is null, the lookup is treated as the SteamVRIsExiting
            // error.
            var error = OpenVR.Applications?.GetApplicationKeyByProcessId(processId,
                                                                          stringBuilder,
                                                                          (uint)stringBuilder.Capacity) ??
                        EVRApplicationError.EVRApplicationError_SteamVRIsExiting;

            if (error != EVRApplicationError.EVRApplicationError_None)
            {
                // Compared with the last error code, so the same failure repeated on every poll is
                // logged once.
                if (error != _previousTryMatchAppByAppKeyError)
                {
                    Logger.Warn("Failed to get the app key for a process with ID {ProcessId}: {Error}",
                                processId,
                                error);
                }
                _previousTryMatchAppByAppKeyError = error;
                appKey = null;

                return Game.Unknown;
            }

            appKey = stringBuilder.ToString();

            // The matches below use only station content, not the built-in games.
            var stationStatus = ServiceSystem.Communication.GetAsync<Station>(CancellationToken.None).GetAwaiter().GetResult();

            var apps = stationStatus
                      ?.Content
                      .Select(content => (Game)content.Content)
                      .Where(game => game != null) ?? Array.Empty<Game>();

            // This key maps to the station entry with that Uri, or to null if the station has
            // none.
            if (appKey == "openvr.tool.steamvr_tutorial")
            {
                return apps.FirstOrDefault(game => game.Uri == "steam://launch/8005105440492103152/vr");
            }

            // Copied because an out parameter cannot be captured inside the lambda below.
            var appKeyCopy = appKey;
            // Matched case-insensitively anywhere in the key.
            var wasAppKeyGenerated = appKey.IndexOf("generated", StringComparison.InvariantCultureIgnoreCase) >= 0;

            // Three alternatives, since && binds tighter than ||: the key ends with "." plus the
            // Steam app id from the game's Uri; or the key contains "generated" and also contains
            // the game's Id; or the key equals the game's AppKey, ignoring case.
            return apps.FirstOrDefault(game =>
                                       {
                                           // Games with no Uri, or whose Uri doesn't match the
                                           // pattern, leave steamAppId null and can match only by
                                           // the other two alternatives.
                                           var match = game.Uri == null
                                                           ? null
                                                           : AppLifetimeHandler.SteamLaunchUriAppIdRegex.Match(game.Uri);

                                           string steamAppId = null;

                                           if (match?.Success == true)
                                           {
                                               steamAppId = match.Groups["appId"].Value;
                                           }

                                           // Example: if the Uri's appId group is "123", a key
                                           // like "x.y.123" matches, but "x.y.1234" does not.
                                           return !string.IsNullOrWhiteSpace(steamAppId) &&
                                                      appKeyCopy.EndsWith($".{steamAppId}", StringComparison.Ordinal) ||
                                                  wasAppKeyGenerated &&
                                                      appKeyCopy.LastIndexOf(game.Id,
                                                                             StringComparison.InvariantCultureIgnoreCase) >=
                                                          0 ||
                                                  appKeyCopy.Equals(game.AppKey,
                                                                    StringComparison.InvariantCultureIgnoreCase);
                                       });
        }

        /// <summary>
        /// Only three file names, compared ignoring case, lead to a lookup; any other name returns
        /// null before the station is queried.
        /// </summary>
        private static Game TryMatchUplayApp(string fileName)
        {
            Regex regex;

            if (string.Equals(fileName, "spacejunkies.exe", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(fileName, "sj.exe", StringComparison.OrdinalIgnoreCase))
            {
                regex = _spaceJunkiesRegex;
            }
            else if (string.Equals(fileName, "EagleFlight.exe", StringComparison.OrdinalIgnoreCase))
            {
                regex = _eagleFlightRegex;
            }
            else
            {
                return null;
            }

            // Blocking station query, as in the other matchers; a null station yields no apps and
            // so null.
            var station = ServiceSystem.Communication.GetAsync<Station>(CancellationToken.None).GetAwaiter().GetResult();

            var apps = station
                      ?.Content
                      .Select(content => (Game)content.Content)
                      .Where(game => game != null) ?? Array.Empty<Game>();

            // Returns the first station game whose Uri matches the chosen pattern, or null.
            return apps.FirstOrDefault(game => game.Uri != null && regex.IsMatch(game.Uri));
        }

        /// <summary>
        /// Builds an unknown-game placeholder filled from the OpenVR properties for the key; it
        /// returns Game.Unknown only when building the Game throws.
        /// </summary>
        private static Game CreateAppForAppKey(string appKey)
        {
            var stringBuilder = new StringBuilder(128);

            // All properties share one buffer, cleared before each read, so a value is at most the
            // buffer's 128-character capacity.
            string GetAppKeyProperty(EVRApplicationProperty property)
            {
                stringBuilder.Clear();
                // Preset to a failure code so that, if OpenVR.Applications is null and no call
                // happens, the property reads as an empty string.
                var error = EVRApplicationError.EVRApplicationError_SteamVRIsExiting;

                OpenVR.Applications?.GetApplicationPropertyString(appKey,
                                                                  property,
                                                                  stringBuilder,
                                                                  (uint)stringBuilder.Capacity,
                                                                  ref error);

                // Any error, including a null or unknown key, gives an empty string rather than
                // null.
                return error == EVRApplicationError.EVRApplicationError_None
                           ? stringBuilder.ToString()
                           : string.Empty;
            }

            var name = GetAppKeyProperty(EVRApplicationProperty.EVRApplicationProperty_Name_String);
            var binaryPath = GetAppKeyProperty(EVRApplicationProperty.EVRApplicationProperty_BinaryPath_String);

            // The arguments read runs inside the try, but the name and binary path reads above do
            // not.
            try
            {
                // Takes Game.Unknown's Id, and records the key only when OpenVR gave a name for
                // it.
                return new Game
                {
                    Id = Game.Unknown.Id,
                    Title = name,
                    FilePath = binaryPath,
                    Arguments = GetAppKeyProperty(EVRApplicationProperty.EVRApplicationProperty_Arguments_String),
                    AppKeyGivenByOpenVr = string.IsNullOrWhiteSpace(name) ? string.Empty : appKey
                };
            }
            catch
            {
                // Any exception from building the Game falls back to the shared Game.Unknown
                // instance.
                return Game.Unknown;
            }
        }
    }
}
