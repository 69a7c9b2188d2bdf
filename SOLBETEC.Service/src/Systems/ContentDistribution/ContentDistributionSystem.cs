/*
 * Runs an external content distribution CLI as a child process and drives it through a Stateless
 * state machine. Starting the machine launches the process; the first stdout line carrying a
 * secret and TCP address makes ConnectToCliAsync open a JSON-RPC connection, authenticate, log in
 * and fire ConnectedToCli. A guard on that trigger then picks either a full wipe of all content or
 * a waiting state that imports content and waits for the idle system. While idle, the code drives
 * downloads, checks for updates every 30 minutes and syncs installs and uninstalls with the
 * backend station. The CLI's download callbacks report status back through Communication, and they
 * share retry counts with the update check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Resources;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ByteSizeLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SOLBETEC.Service.Data;
using SOLBETEC.Service.Systems.ContentDistribution.CLIReferences;
using SOLBETEC.Service.UI;
using SOLBETEC.Service.Utilities;
using ValvaTec.Communication.Data.Models;
using StreamJsonRpc;
using Process = System.Diagnostics.Process;
using Game = SOLBETEC.Service.Systems.ContentDistribution.CLIReferences.Game;
using Action = SOLBETEC.Service.Systems.ContentDistribution.CLIReferences.Action;

namespace SOLBETEC.Service.Systems.ContentDistribution
{
    /// <summary>
    /// The constructor is private and only configures the state hierarchy. Every public entry point
    /// works through StateMachine or the shared _process and _jsonRpc fields, so the state decides
    /// which calls are valid. For example, StartContentAsync and RetrieveInstallationInfosAsync
    /// refuse to work outside CliRunning.
    /// </summary>
    internal sealed class ContentDistributionSystem : System<ContentDistributionSystem.State, ContentDistributionSystem.Trigger, ContentDistributionSystem>
    {
        /// <summary>
        /// Holds one count per ownership ID. OnOperationErroredAsync adds one per errored
        /// operation, and OnOperationFinishedAsync sets an existing entry back to 0.
        /// CheckForUpdatesAsync skips a title once its count reaches MaxRetries. For example, three
        /// errored downloads of one title stop its automatic updates until an operation for it
        /// finishes. The field is static, so the counts survive stopping and restarting the system.
        /// </summary>
        private static Dictionary<string, int> RetryCounts = new Dictionary<string, int>();
        private const int MaxRetries = 3;
        /// <summary>
        /// WipingAllContentData and ConnectedToCliAndWaitingForIdleSystem are substates of
        /// CliRunning, and RunningBecauseOfIdle is a substate of the waiting state.
        /// IsInState(State.CliRunning) is therefore true in all four running states. A Stop from
        /// the deepest state runs the exit actions of every level down to Unstarted.
        /// </summary>
        public enum State
        {
            Unstarted,
            CliRunning,
            WipingAllContentData,
            ConnectedToCliAndWaitingForIdleSystem,
            RunningBecauseOfIdle
        }

        /// <summary>
        /// ConnectToCliAsync fires ConnectedToCli. The idle system's hooks in
        /// SetUpConnectionsToOtherSystems fire the three idle triggers. Stop is fired by startup
        /// failures, an unexpected process exit and the end of a wipe.
        /// </summary>
        public enum Trigger
        {
            Start,
            ConnectedToCli,
            IdleStarted,
            IdleStopped,
            IdleForcefullyStopped,
            Stop
        }

        /// <summary>
        /// Set by StartContentAsync before the launch is confirmed. It is cleared when CliRunning
        /// is exited or when the process whose PID matches RunningProcessId exits.
        /// </summary>
        public Data.Game RunningContent { get; private set; }
        /// <summary>
        /// The PID the CLI reports through its LaunchRunning callback. OnLaunchedProcessExited
        /// compares against it, so it stays null until that callback arrives.
        /// </summary>
        public int? RunningProcessId { get; private set; }

        /// <summary>
        /// Collects progress log lines from OnOperationProgressAsync. It is only subscribed while
        /// RunningBecauseOfIdle is active, and there it is sampled, so values pushed at other times
        /// are dropped.
        /// </summary>
        private readonly Subject<(string messageTemplate, object[] args)> _progressLoggingSubject = new Subject<(string, object[])>();
        /// <summary>
        /// Kept as an int so it can be compared directly with RemoteInvocationException.ErrorCode
        /// in QueueInstallVersionSwitch.
        /// </summary>
        private const int OperationAbortedCode = (int) Code.OperationAborted;
        /// <summary>
        /// This margin is added to an upload's size to get the free space a location must have. For
        /// example, a 2,000,000,000-byte upload needs more than 7,000,000,000 free bytes.
        /// </summary>
        private const long InstallLocationCapacityThreshold = 5_000_000_000L; // 5 GB.
        /// <summary>
        /// Holds the pending result of the latest StartContentAsync call.
        /// OnLaunchedProcessStartAsync resolves it with true. A failed run, or a newer start,
        /// resolves it with false.
        /// </summary>
        private TaskCompletionSource<bool> _startCompletionSource;
        /// <summary>
        /// When this is non-null at ConnectedToCli, the guard sends the machine into the wipe state
        /// instead of the waiting state. Entering Unstarted resolves it.
        /// </summary>
        private TaskCompletionSource<object> _wipeCompletionSource;
        /// <summary>
        /// A null value means the update loop is not running. StartCheckingForUpdates and
        /// StopCheckingForUpdatesAsync use it as their on/off marker.
        /// </summary>
        private CancellationTokenSource _updateCancellationTokenSource;
        private Task _updateCheckTask;
        /// <summary>
        /// The delay between two update checks. The first check runs as soon as the loop starts.
        /// </summary>
        private static readonly TimeSpan _updateCheckInterval = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Holds the CLI process. It is set back to null after a failed start, after an unexpected
        /// exit and after StopCliAsync, and StopCliAsync returns early on null.
        /// </summary>
        private Process _process;
        /// <summary>
        /// Created in ConnectToCliAsync and disposed in StopCliAsync. Every CLI wrapper (Fetch,
        /// Install, Downloads and the others) is built over it anew for each call.
        /// </summary>
        private JsonRpc _jsonRpc;
        /// <summary>
        /// Index -1 is what OnInstallVersionSwitchPickAsync answers when no build was chosen.
        /// </summary>
        private static readonly InstallVersionSwitchPickResult _cancelResult = new InstallVersionSwitchPickResult{ index = -1 };

        private ContentDistributionSystem() : base(new Stateless.StateMachine<State, Trigger>(State.Unstarted), Trigger.Stop)
        {
            // Unstarted state.
            StateMachine.Configure(State.Unstarted)
                .Ignore(Trigger.IdleStarted)
                .Ignore(Trigger.IdleStopped)
                .Ignore(Trigger.IdleForcefullyStopped)
                .Ignore(Trigger.Stop)
                .Permit(Trigger.Start, State.CliRunning)
                .OnEntry(() =>
                {
                    // Reached from every Stop transition. This resolves the task
                    // ForceUninstallAllContentAndInstallLocationsAsync waits on, whether the wipe
                    // ran or the CLI failed before it.
                    _wipeCompletionSource?.TrySetResult(null);
                    _wipeCompletionSource = null;
                });

            // CLI running state.
            StateMachine.Configure(State.CliRunning)
                .Ignore(Trigger.IdleStarted)
                .Ignore(Trigger.IdleStopped)
                .Ignore(Trigger.IdleForcefullyStopped)
                .PermitIf(Trigger.ConnectedToCli, State.WipingAllContentData, () => _wipeCompletionSource != null)
                .PermitIf(Trigger.ConnectedToCli, State.ConnectedToCliAndWaitingForIdleSystem, () => _wipeCompletionSource == null)
                .Permit(Trigger.Stop, State.Unstarted)
                .OnEntryAsync(StartCliAsync, "Starts the CLI.")
                .OnExitAsync(StopCliAsync, "Stops the CLI.")
                .OnExit(() =>
                {
                    // Clearing these on exit means a title launched through the CLI is no longer
                    // tracked once the CLI is stopped, even if the title keeps running.
                    RunningContent = null;
                    RunningProcessId = null;
                });

            StateMachine.Configure(State.WipingAllContentData)
                .SubstateOf(State.CliRunning)
                .Permit(Trigger.Stop, State.Unstarted)
                .OnEntry(StopReadingProcessOutput, "Stops reading data from the CLI process' output stream.")
                .OnEntryAsync(async () =>
                {
                    // A failed fetch leaves cavesResult null, which skips the uninstall loop
                    // rather than aborting the wipe.
                    CavesResult cavesResult = null;
                    try
                    {
                        cavesResult = await new Fetch(_jsonRpc).CavesAsync().ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        Logger.Warn(e, "Tried getting all caves. Continuing as if all content is already uninstalled.");
                    }

                    if (cavesResult?.items != null)
                    {
                        // Each cave is uninstalled on its own. One failure is logged and the loop
                        // goes on with the rest.
                        var uninstall = new Uninstall(_jsonRpc);
                        foreach (var cave in cavesResult.items)
                        {
                            try
                            {
                                await uninstall.PerformAsync(cave.id).ConfigureAwait(false);
                                Logger.Info("Uninstalled '{contentTitle} ({ownershipId})'.", cave.game.title, cave.game.contentOwnershipUUID);
                            }
                            catch (Exception e)
                            {
                                Logger.Error(e, "Tried uninstalling '{contentTitle} ({ownershipId})'.", cave.game.title, cave.game.contentOwnershipUUID);
                            }
                        }
                    }

                    LocationsListResult locationsListResult = null;
                    try
                    {
                        // The folders are deleted only after the CLI has uninstalled what it knows
                        // about, so whatever the uninstalls leave behind is removed with the
                        // folder.
                        locationsListResult = await new Install(_jsonRpc).LocationsListAsync().ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        Logger.Warn(e, "Tried getting all install locations. Continuing as if all install locations are already wiped.");
                    }

                    if (locationsListResult?.installLocations != null)
                    {
                        foreach (var location in locationsListResult.installLocations)
                        {
                            try
                            {
                                // The recursive delete removes the whole location folder,
                                // including any files the CLI does not track.
                                Directory.Delete(location.path, recursive: true);
                            }
                            catch (Exception e)
                            {
                                Logger.Error(e, "Tried deleting the install location folder at '{path}'.", location.path);
                            }
                        }
                    }

                    // Ends the wipe by leaving CliRunning. That stops the CLI, and the Unstarted
                    // entry action then resolves the wipe completion source.
                    await StateMachine.FireAsync(Trigger.Stop).ConfigureAwait(false);
                }, "Wipes all content data.");

            // Because the flag is a local captured by the closure, it persists for the lifetime of
            // the instance. A later entry of this state skips the heal even if the toggle is still
            // on.
            bool didQueueFullHeal = false; // Queue a heal of all titles at application start. Extremely bad but quick solution for the repair-prior-to-game-launch strategy. 
            // The entry actions run in the order they are registered: stop reading output, import
            // content from drives, recreate missing location folders, queue heals, then check
            // whether the idle system is already idle.
            StateMachine.Configure(State.ConnectedToCliAndWaitingForIdleSystem)
                .SubstateOf(State.CliRunning)
                .Permit(Trigger.IdleStarted, State.RunningBecauseOfIdle)
                .OnEntry(StopReadingProcessOutput, "Stops reading data from the CLI process' output stream.")
                .OnEntryAsync(ImportExistingContentFromAllDrivesAsync, "Imports existing content from all drives.")
                .OnEntryAsync(CreateMissingInstallLibraryFoldersAsync, "Creates the folder for any known install library in case it's missing.")
                .OnEntryAsync(async () =>
                {
                    if (didQueueFullHeal || !LaunchArguments.Toggles[LaunchArguments.ToggleArgument.QueueCdsHeal])
                        return;

                    Logger.Info("Queuing heal operations for all installed titles.");
                    // Set before the caves are fetched, so a failed fetch also counts as the one
                    // heal attempt.
                    didQueueFullHeal = true;

                    CavesResult cavesResult = null;
                    try
                    {
                        cavesResult = await new Fetch(_jsonRpc).CavesAsync().ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        Logger.Warn(e, "Tried getting all caves. Continuing as if all titles are already healed.");
                    }

                    if (cavesResult?.items == null)
                        return;

                    var count = 0;
                    foreach (var cave in cavesResult.items)
                    {
                        var ownershipId = cave.game.contentOwnershipUUID;
                        // Only the game from this lookup is used. The cave passed to the heal is
                        // the one from the list above, so its upload and build are the ones being
                        // repaired.
                        var (game, _) = await TryFindCaveAsync(ownershipId).ConfigureAwait(false);
                        if (game == null)
                        {
                            Logger.Error("Unable to queue heal of '{ownershipId}': The title is unknown to the CLI.", ownershipId);
                            continue;
                        }

                        // The count only includes titles the CLI knows. QueueContentHealAsync can
                        // still skip a title or log a failure after it is counted.
                        await QueueContentHealAsync(game, cave).ConfigureAwait(false);
                        count++;
                    }

                    Logger.Info("Queued {count} heal operation(s).", count);
                }, "Queues a heal operation for all titles.")
                .OnEntryFromAsync(Trigger.ConnectedToCli, async transition =>
                {
                    // CliRunning ignores IdleStarted, so an idle period that began before the
                    // connection was lost. Only on the ConnectedToCli entry does this code check
                    // the idle system's current state and fire the trigger itself.
                    if (Singleton<ContentDistributionIdleSystem>.Instance.StateMachine.IsInState(IdleSystem<ContentDistributionIdleSystem>.State.Idle))
                        await StateMachine.FireAsync(Trigger.IdleStarted).ConfigureAwait(false);
                }, "Handles the current state of the idle system and transitions the idle mode system if needed.");

            // These locals hold resources that belong to RunningBecauseOfIdle. The entry actions
            // create them and the exit actions cancel or dispose them and set them back to null.
            CancellationTokenSource stationChangeSubscriptionCancellationTokenSource = null;
            CancellationTokenSource downloadProcessCancellationTokenSource = null;
            IDisposable progressLoggingSubscription = null;

            // Both ways out of idle lead back to the waiting state. The CLI keeps running there,
            // and only the idle work (downloads, update checks, station sync, idle-only P2P)
            // stops.
            StateMachine.Configure(State.RunningBecauseOfIdle)
                .SubstateOf(State.ConnectedToCliAndWaitingForIdleSystem)
                .Permit(Trigger.IdleStopped, State.ConnectedToCliAndWaitingForIdleSystem)
                .Permit(Trigger.IdleForcefullyStopped, State.ConnectedToCliAndWaitingForIdleSystem)
                .OnEntry(() =>
                {
                    // Sample emits at most the latest progress message every 10 seconds, so a busy
                    // download logs one line per 10 seconds instead of one per CLI callback.
                    progressLoggingSubscription = _progressLoggingSubject
                        .Sample(TimeSpan.FromSeconds(10))
                        .Do(tuple => Logger.Info(tuple.messageTemplate, tuple.args))
                        .Subscribe();
                }, "Starts logging progress.")
                .OnEntry(StartCheckingForUpdates, "Starts checking for updates.")
                .OnExitAsync(StopCheckingForUpdatesAsync, "Stops checking for updates.")
                .OnEntry(() =>
                {
                    stationChangeSubscriptionCancellationTokenSource = new CancellationTokenSource();
                    var cancellationToken = stationChangeSubscriptionCancellationTokenSource.Token;

                    var syncSubject = new Subject<IReadOnlyList<StationContent>>();
                    // Throttle waits for 5 quiet seconds and then passes on only the newest list.
                    // Observable.FromAsync with Concat runs each sync to completion before the
                    // next starts, so two syncs never overlap.
                    syncSubject
                        .Throttle(TimeSpan.FromSeconds(5))
                        .Select(list => Observable.FromAsync(() => SyncWithBackendAsync(list)))
                        .Concat()
                        .Subscribe(token: cancellationToken);

                    // The selector keeps only content entries that have an ownership, and it maps
                    // a null station to a null list, which SyncWithBackendAsync ignores. The given
                    // comparer decides when a new list counts as a change worth pushing. The token
                    // created on entry ends the subscription on exit.
                    ServiceSystem.Communication.SubscribeAsync<Station, IReadOnlyList<StationContent>>(
                        true,
                        station => station?.Content.Where(content => content.Content?.Ownership != null).ToList(),
                        list =>
                        {
                            syncSubject.OnNext(list);
                            return Task.CompletedTask;
                        },
                        new SequenceEqualityComparer<StationContent>(new StatusIgnoringStationContentComparer()),
                        cancellationToken);
                }, "Handles the current state and subscribes to data changes through Communications.")
                .OnEntryAsync(QueueLicenseChecksAsync, "Queues license checks.")
                .OnEntryAsync(async () =>
                {
                    // With CdsP2POnlyWhenIdle set, transfers are enabled here and disabled on
                    // exit. Without it they are enabled at connection and disabled in
                    // StopCliAsync.
                    if (LaunchArguments.Toggles[LaunchArguments.ToggleArgument.CdsP2POnlyWhenIdle])
                        await EnableP2PTransfersAsync().ConfigureAwait(false);
                }, "Enables P2P transfers.")
                .OnEntryAsync(async () =>
                {
                    var downloads = new Downloads(_jsonRpc);
                    try
                    {
                        // Finished entries are cleared before driving, so the download list only
                        // holds pending and running work.
                        await downloads.ClearFinishedAsync().ConfigureAwait(false);
                        Logger.Info("Cleared all finished downloads");
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "Tried clearing all finished downloads.");
                    }

                    downloadProcessCancellationTokenSource = new CancellationTokenSource();
                    var cancellationToken = downloadProcessCancellationTokenSource.Token;
#pragma warning disable 4014
                    // DriveAsync does not return while the CLI is driving downloads, so it runs on
                    // a pool task. The token only keeps the task from starting if it is cancelled
                    // first; the running drive is ended by DriveCancelAsync in the exit action.
                    Task.Run(async () =>
#pragma warning restore 4014
                    {
                        Logger.Info("Starting download process.");
                        try
                        {
                            // A ConnectionLostException is swallowed because the connection closes
                            // whenever the CLI is stopped during a drive.
                            await downloads.DriveAsync().ConfigureAwait(false);
                        }
                        catch (ConnectionLostException) { }
                        catch (Exception e)
                        {
                            Logger.Error(e, "Tried driving the download process.");
                        }
                    }, cancellationToken);
                }, "Clears all finished downloads, then starts downloading and waits for new downloads to be queued.")
                .OnExitAsync(async () =>
                {
                    var downloads = new Downloads(_jsonRpc);
                    // The token is cancelled before DriveCancelAsync, so a drive task that has not
                    // started yet never starts.
                    downloadProcessCancellationTokenSource?.Cancel();
                    downloadProcessCancellationTokenSource = null;

                    try
                    {
                        var cancelResult = await downloads.DriveCancelAsync().ConfigureAwait(false);
                        // didCancel chooses the wording: "canceled" when the CLI reports that it
                        // stopped an active drive, "stopped" otherwise.
                        Logger.Info($"Download process {(cancelResult.didCancel ? "canceled" : "stopped")}.");
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "Tried stopping the download process.");
                    }

                    try
                    {
                        // Finished entries are cleared again after the drive ends, so nothing left
                        // from this idle period stays listed.
                        await downloads.ClearFinishedAsync().ConfigureAwait(false);
                        Logger.Info("Cleared all finished downloads");
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "Tried clearing all finished downloads.");
                    }
                }, "Stops downloading, canceling if needed, then clears all finished downloads.")
                .OnExitAsync(async () =>
                {
                    if (LaunchArguments.Toggles[LaunchArguments.ToggleArgument.CdsP2POnlyWhenIdle])
                        await DisableP2PTransfersAsync().ConfigureAwait(false);
                }, "Disables P2P transfers.")
                .OnExit(() =>
                {
                    // Cancelling the token ends the Communication subscription and the Rx pipeline
                    // on the sync subject that shares it.
                    stationChangeSubscriptionCancellationTokenSource?.Cancel();
                    stationChangeSubscriptionCancellationTokenSource = null;
                }, "Cancel listening to data changes through Communications.")
                .OnExit(() =>
                {
                    progressLoggingSubscription?.Dispose();
                    progressLoggingSubscription = null;
                }, "Stops logging progress.");
        }

        /// <summary>
        /// Hooks the idle system's Idle state so its entry and exit fire triggers on this machine.
        /// A ForceOffIdle exit becomes IdleForcefullyStopped and every other exit becomes
        /// IdleStopped. States that ignore these triggers, Unstarted and CliRunning, drop them.
        /// </summary>
        public override void SetUpConnectionsToOtherSystems()
        {
            base.SetUpConnectionsToOtherSystems();

            Singleton<ContentDistributionIdleSystem>.Instance.StateMachine.Configure(IdleSystem<ContentDistributionIdleSystem>.State.Idle)
                .OnEntryAsync(() => StateMachine.FireAsync(Trigger.IdleStarted), "Notifies the content distribution system about the idle system going idle.")
                .OnExitAsync(transition => StateMachine.FireAsync(transition.Trigger == IdleSystem<ContentDistributionIdleSystem>.Trigger.ForceOffIdle ? Trigger.IdleForcefullyStopped : Trigger.IdleStopped), "Notifies the content distribution system about the idle system no longer being idle.");
        }

        protected override Task DoStartAsync()
        {
            // Start is only permitted from Unstarted and moves the machine to CliRunning, whose
            // entry action launches the CLI.
            return StateMachine.FireAsync(Trigger.Start);
        }

        /// <summary>
        /// Reuses the normal start path to wipe. With the completion source set, the ConnectedToCli
        /// guard chooses WipingAllContentData, and that state's final Stop leads to Unstarted,
        /// which resolves the source. The system is restarted afterwards only if it was running
        /// before the call.
        /// </summary>
        public async Task ForceUninstallAllContentAndInstallLocationsAsync()
        {
            var wasRunning = IsRunning;
            await StopAsync().ConfigureAwait(false);

            // Kept in a local, because the Unstarted entry action sets the field back to null.
            var wipeCompletionSource = _wipeCompletionSource = new TaskCompletionSource<object>();
            try
            {
                // A start exception is only logged. The wait below still ends once any path enters
                // Unstarted.
                await StartAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Tried force uninstalling all content and install locations.");
            }
            await wipeCompletionSource.Task.ConfigureAwait(false);
            // Cleared again so a later normal start is not routed into the wipe state.
            _wipeCompletionSource = null;

            if (wasRunning)
                await StartAsync().ConfigureAwait(false);
        }

        public async Task<bool> StartContentAsync(Data.Game content)
        {
            // Any start still waiting for LaunchRunning is resolved with false here, so its caller
            // stops waiting and only the newest start can be confirmed.
            _startCompletionSource?.TrySetResult(false);
            _startCompletionSource = null;

            if (!StateMachine.IsInState(State.CliRunning))
                return false;

            // The title must have an ownership ID, be known to the CLI and have a cave (an
            // install) before anything is launched. Each failed check returns false without
            // touching RunningContent.
            var ownershipId = content.OwnershipId;
            if (ownershipId == null)
                return false;

            var (game, cave) = await TryFindCaveAsync(ownershipId).ConfigureAwait(false);
            if (game == null)
            {
                Logger.Error("Unable to start '{ownershipId}': The title is unknown.", ownershipId);
                return false;
            }
            if (cave == null)
            {
                Logger.Warn("Unable to start '{contentTitle} ({ownershipId})': The title is not installed.", content.Title, ownershipId);
                return false;
            }

            RunningContent = content;
            var startCompletionSource = _startCompletionSource = new TaskCompletionSource<bool>();
            Logger.Info("Starting '{contentTitle} ({ownershipId})'.", content.Title, ownershipId);
#pragma warning disable 4014
            // Preparing and running happen on a pool task. The method's result comes from the
            // completion source, not from this task.
            Task.Run(async () =>
#pragma warning restore 4014
            {
                try
                {
                    // A failed prepare is only logged, and the run is tried anyway.
                    await new Launch(_jsonRpc).PrepareAsync(null, cave.id).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Tried preparing to start '{contentTitle} ({ownershipId})'.", content.Title, ownershipId);
                }

                try
                {
                    await new Launch(_jsonRpc).RunAsync(null, cave.id).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Tried starting '{contentTitle} ({ownershipId})'.", content.Title, ownershipId);
                    // The local copy is resolved rather than the field, which a newer start may
                    // already have replaced.
                    startCompletionSource.TrySetResult(false);
                }
            });

            // Resolves to true only when LaunchRunning arrives, and to false when the launch fails
            // or a later start replaces this one.
            return await startCompletionSource.Task.ConfigureAwait(false);
        }

        /// <summary>
        /// Returns null when the CLI is not running or the cave fetch fails. Otherwise it returns a
        /// lazily evaluated sequence of one pair per cave, with a null folder when a cave has no
        /// install info.
        /// </summary>
        public async Task<IEnumerable<(string ownershipId, string installFolder)>> RetrieveInstallationInfosAsync()
        {
            if (!StateMachine.IsInState(State.CliRunning))
                return null;

            CavesResult cavesResult = null;
            try
            {
                cavesResult = await new Fetch(_jsonRpc).CavesAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Tried getting all caves to extract content info from. Continuing as if no caves exist.");
            }
            return cavesResult?.items?.Select(item => (ownershipId: item.game.contentOwnershipUUID, installFolder: item.installInfo?.installFolder));
        }

        /* CLI process. */

        private async Task StartCliAsync()
        {
            // The CLI runs as a JSON daemon over TCP, with its database under the content data
            // folder and this process's ID passed as --destiny-pid. It prints a listen
            // notification on stdout, which OnProcessOutputReceived waits for.
            var contentApiUrlPrefix = LaunchArguments.Strings[LaunchArguments.StringArgument.ContentApiUrlPrefix];
            var dbPath = Path.Combine(Paths.Directories.Data.Content, "Data.db");
            ProcessStartInfo startInfo;
            // The current process object is only needed for its ID and is disposed right after the
            // arguments are built.
            using (var currentProcess = Process.GetCurrentProcess())
            {
                startInfo = new ProcessStartInfo
                {
                    RedirectStandardOutput = true,
                    Arguments = $"--address \"{contentApiUrlPrefix}\" daemon --json --dbpath \"{dbPath}\" --transport tcp --destiny-pid {currentProcess.Id} --p2p-port=9888 --p2p-cache \"{Paths.Directories.Data.Caches.Content}\"",
                    FileName = Paths.Files.ContentDistributionCli,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
            }

            // With LogCdsInterop on, the CLI gets --log and a debug environment variable set to
            // "1". EnvironmentVariables can only be used because UseShellExecute is false.
            if (LaunchArguments.Toggles[LaunchArguments.ToggleArgument.LogCdsInterop])
            {
                startInfo.Arguments += " --log";
                startInfo.EnvironmentVariables.Add("GO_VALVATEC_DEBUG", "1");
            }

            try
            {
                Logger.Info("Starting the CLI process.");
                _process = new Process { StartInfo = startInfo };
                // OutputDataReceived must be attached before BeginOutputReadLine, or early lines
                // could be lost. Exited is only raised when EnableRaisingEvents is set.
                _process.Exited += OnProcessExited;
                _process.EnableRaisingEvents = true;
                _process.OutputDataReceived += OnProcessOutputReceived;
                _process.Start();
                _process.BeginOutputReadLine();
                Logger.Info("Started the CLI process. Waiting for 'ListenNotification'.");
            }
            catch (Exception e)
            {
                // The field is cleared before Stop is fired, so StopCliAsync on the CliRunning
                // exit returns immediately.
                _process = null;
                Logger.Fatal(e, "Tried starting the CLI. Stopping the system.");
                await StateMachine.FireAsync(Trigger.Stop).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The teardown runs in this order: detach the exit handler and output reading, turn off
        /// P2P, ask the CLI to shut down over RPC, dispose the RPC connection, then end the
        /// process. A shutdown call that succeeds makes the final kill use a zero timeout;
        /// otherwise it gets 5 seconds.
        /// </summary>
        private async Task StopCliAsync()
        {
            if (_process == null)
                return;

            // Detached before the shutdown and the kill, so an intended stop is not reported as an
            // unexpected exit.
            _process.Exited -= OnProcessExited;

            StopReadingProcessOutput();

            // With CdsP2POnlyWhenIdle on, the idle state's exit action has already disabled
            // transfers before this runs, because the substate is exited first.
            if (!LaunchArguments.Toggles[LaunchArguments.ToggleArgument.CdsP2POnlyWhenIdle])
                await DisableP2PTransfersAsync().ConfigureAwait(false);

            if (LaunchArguments.Toggles[LaunchArguments.ToggleArgument.EnableCdsP2P])
            {
                try
                {
                    await new P2P(_jsonRpc).DisableAsync().ConfigureAwait(false);
                    Logger.Info("Disabled P2P.");
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Tried disabling P2P.");
                }
            }

            var timeout = TimeSpan.FromSeconds(5);
            if (_jsonRpc != null)
            {
                try
                {
                    await new Meta(_jsonRpc).ShutdownAsync().ConfigureAwait(false);
                    timeout = TimeSpan.Zero;
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Tried shutting down the CLI.");
                }

                try
                {
                    _jsonRpc.Dispose();
                    // Completion is awaited so the connection has fully ended before _jsonRpc is
                    // dropped.
                    await _jsonRpc.Completion.ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Tried disposing the JSON RPC object.");
                }
                _jsonRpc = null;
            }

            await _process.SafeKillAndDisposeAsync(timeout).ConfigureAwait(false);
            _process = null;
        }

        /// <summary>
        /// Detaches the handler before cancelling the asynchronous read. It is called on entry into
        /// either connected substate and again in StopCliAsync.
        /// </summary>
        private void StopReadingProcessOutput()
        {
            _process.OutputDataReceived -= OnProcessOutputReceived;
            _process.CancelOutputRead();
        }

        /// <summary>
        /// Only attached while an exit would be unexpected. The process is disposed and cleared
        /// before Stop, so StopCliAsync then finds no process and returns at once.
        /// </summary>
        private async void OnProcessExited(object sender, EventArgs eventArgs)
        {
            Logger.Fatal("The CLI process exited unexpectedly. Exit code was {exitCode}. Stopping the system.", _process.ExitCode);
            _process.Dispose();
            _process = null;
            await StateMachine.FireAsync(Trigger.Stop).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs for each stdout line. Blank lines are skipped, lines that are not JSON are logged
        /// and skipped, and JSON without both a secret and a TCP address is ignored. Only a
        /// complete listen notification leads to ConnectToCliAsync.
        /// </summary>
        private async void OnProcessOutputReceived(object sender, DataReceivedEventArgs eventArgs)
        {
            if (string.IsNullOrWhiteSpace(eventArgs.Data))
                return;

            ListenNotification listenNotification;
            try
            {
                listenNotification = JsonConvert.DeserializeObject<ListenNotification>(eventArgs.Data);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Tried deserializing to expected 'ListenNotification'. Data:\n{data}", eventArgs.Data);
                return;
            }

            if (listenNotification.Secret == null || listenNotification.Tcp == null)
                return;

            Logger.Info("Received the expected 'ListenNotification'. Connecting to the CLI now.");
            await ConnectToCliAsync(listenNotification).ConfigureAwait(false);
        }

        /* CLI connection. */

        private async Task ConnectToCliAsync(ListenNotification listenNotification)
        {
            // The encoder writes UTF-8 without a byte order mark and throws on invalid bytes.
            // StringEnumConverter sends enums as their names.
            var UTF8EncodingWithoutBOM = new UTF8Encoding(false, true);
            var jsonMessageFormatter = new JsonMessageFormatter(UTF8EncodingWithoutBOM);
            jsonMessageFormatter.JsonSerializer.Formatting = Formatting.None;
            jsonMessageFormatter.JsonSerializer.NullValueHandling = NullValueHandling.Include;
            jsonMessageFormatter.JsonSerializer.Converters.Add(new StringEnumConverter());
            var socketUri = new Uri("http://" + listenNotification.Tcp.Address);
            var socket = new TcpClient(socketUri.Host, socketUri.Port);
            var socketStream = socket.GetStream();
            // Messages are newline-delimited JSON over the same socket stream in both directions.
            var jsonRpcMessageHandler = new NewLineDelimitedMessageHandler(socketStream, socketStream, jsonMessageFormatter);
            // With this flag set, the cancellation tokens passed to the Downloads.Drive callbacks
            // are cancelled when the connection closes.
            _jsonRpc = new JsonRpc(jsonRpcMessageHandler) { CancelLocallyInvokedMethodsWhenConnectionIsClosed = true };
            _jsonRpc.AddLocalRpcTarget(new CliLogger());
            // Every callback the CLI can invoke is registered before StartListening, so requests
            // that arrive right after the connection opens find a handler.
            _jsonRpc.AddLocalRpcMethod("Install.Locations.Scan.ConfirmImport", (Func<long, Task<InstallLocationsScanConfirmImportResult>>) ConfirmImportAsync);
            _jsonRpc.AddLocalRpcMethod("PickManifestAction", (Func<IReadOnlyList<Action>, Task<PickManifestActionResult>>) PickManifestActionAsync);
            _jsonRpc.AddLocalRpcMethod("LaunchRunning", (Func<int, Task>) OnLaunchedProcessStartAsync);
            _jsonRpc.AddLocalRpcMethod("Downloads.Drive.Started", (Func<Download, CancellationToken, Task>) OnOperationStartedAsync);
            _jsonRpc.AddLocalRpcMethod("Downloads.Drive.Progress", (Func<Download, DownloadProgress, float[], CancellationToken, Task>) OnOperationProgressAsync);
            _jsonRpc.AddLocalRpcMethod("Downloads.Drive.Errored", (Func<Download, CancellationToken, Task>) OnOperationErroredAsync);
            _jsonRpc.AddLocalRpcMethod("Downloads.Drive.Finished", (Func<Download, CancellationToken, Task>) OnOperationFinishedAsync);
            _jsonRpc.AddLocalRpcMethod("Downloads.Drive.Discarded", (Func<Download, CancellationToken, Task>) OnOperationDiscardedAsync);
            _jsonRpc.AddLocalRpcMethod("InstallVersionSwitchPick", (Func<Cave, Upload, Build[], Task<InstallVersionSwitchPickResult>>) OnInstallVersionSwitchPickAsync);
            _jsonRpc.StartListening();

            AuthenticateResult result;
            try
            {
                // The secret from the listen notification is the only credential for this
                // connection. An exception or a non-ok result stops the whole system.
                result = await new Meta(_jsonRpc).AuthenticateAsync(listenNotification.Secret).ConfigureAwait(false);
                Logger.Info("Authenticated to the CLI.");
            }
            catch (Exception e)
            {
                Logger.Fatal(e, "Tried authenticating. Stopping the system.");
                await StateMachine.FireAsync(Trigger.Stop).ConfigureAwait(false);
                return;
            }
            if (!result.ok)
            {
                Logger.Fatal("Unable to authenticate. Stopping the system.");
                await StateMachine.FireAsync(Trigger.Stop).ConfigureAwait(false);
                return;
            }

            var profile = new Profile(_jsonRpc);
            try
            {
                var authToken = await ServiceSystem.Communication.GetAsync<AuthenticationToken>().ConfigureAwait(false);
                // A failed login is not fatal. The profile check below accepts any profile the CLI
                // already holds from an earlier run.
                await profile.LoginWithAPIKeyAsync(authToken?.Value).ConfigureAwait(false);
                Logger.Info("Logged in to the CLI.");
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Tried logging in. Falling back to check whether a profile already exists.");
            }

            try
            {
                var listResult = await profile.ListAsync().ConfigureAwait(false);
                // An empty profile list is turned into an exception so it takes the same fatal
                // path as a failed list call.
                if (listResult.profiles.Length == 0)
                    throw new Exception("No profile found.");
            }
            catch (Exception e)
            {
                Logger.Fatal(e, "Tried checking whether a profile exists. Stopping the system.");
                await StateMachine.FireAsync(Trigger.Stop).ConfigureAwait(false);
                return;
            }

            if (LaunchArguments.Toggles[LaunchArguments.ToggleArgument.EnableCdsP2P])
            {
                try
                {
                    // P2P itself is enabled whenever EnableCdsP2P is set. Transfers are enabled
                    // here only when they are not limited to idle periods.
                    await new P2P(_jsonRpc).EnableAsync().ConfigureAwait(false);
                    Logger.Info("Enabled P2P.");

                    if (!LaunchArguments.Toggles[LaunchArguments.ToggleArgument.CdsP2POnlyWhenIdle])
                        await EnableP2PTransfersAsync().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Tried enabling P2P.");
                }
            }

            // Fired last, so the guard sees _wipeCompletionSource as the wipe method left it, and
            // every substate entry action finds an authenticated connection.
            await StateMachine.FireAsync(Trigger.ConnectedToCli).ConfigureAwait(false);
        }

        public async Task UnpinCave(Cave cave)
        {
            // Calls the CLI over the current connection and lets any exception reach the caller.
            await new Caves(_jsonRpc).SetPinnedAsync(cave.id, false);
        }

        public async Task<Cave[]> GetAllCavesAsync()
        {
            // Unlike the other cave fetches in this class, failures are not caught here. The
            // result can be null when the CLI returns no items.
            return (await new Fetch(_jsonRpc).CavesAsync()).items;
        }

        public async Task<bool> QueueInstallVersionSwitch(Cave cave)
        {
            // Returns false for a null cave or any queue failure. An OperationAborted error code
            // from the CLI counts as handled and returns true, the same as a successful queue.
            if (cave == null) { return false; }
            Logger.Info("Queuing version switch for cave '{gameName} ({caveId})'", cave.game?.title ?? "Unknown Game", cave.id);

            try
            {
                await new Install(_jsonRpc).VersionSwitchQueueAsync(cave.id);
            }
            catch (RemoteInvocationException e) when (e.ErrorCode == OperationAbortedCode)
            {
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Attempted to queue '{gameName} ({caveId})' for version switch, but encountered exception: {exception}", cave.game?.title ?? "Unknown Game", cave.id, e.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// A CLI callback that asks which build to switch to. It finds the open build-switch form
        /// by its type name, hands it the builds and waits for the user's choice. A missing form or
        /// a cancelled wait answers index -1.
        /// </summary>
        private async Task<InstallVersionSwitchPickResult> OnInstallVersionSwitchPickAsync(Cave cave, Upload upload, Build[] builds)
        {
            if (!(Application.OpenForms[nameof(SwitchGameBuildForm)] is SwitchGameBuildForm switchGameBuildForm))
            {
                Logger.Error("Could not set builds for {typeName} because it was not in the list of open forms", nameof(SwitchGameBuildForm));
                return _cancelResult;
            }

            long buildSelection;
            try
            {
                buildSelection = await switchGameBuildForm.SetBuildsAndWaitForChoice(builds);
            }
            catch (TaskCanceledException) { return _cancelResult; }
            catch (OperationCanceledException) { return _cancelResult; }

            // The chosen value is passed to the CLI unchanged as the build index.
            return new InstallVersionSwitchPickResult
            {
                index = buildSelection,
            };
        }

        /* P2P. */

        private async Task EnableP2PTransfersAsync()
        {
            // Both P2P transfer helpers do nothing unless EnableCdsP2P is set. Failures are only
            // logged, so callers keep going.
            if (!LaunchArguments.Toggles[LaunchArguments.ToggleArgument.EnableCdsP2P])
                return;

            try
            {
                await new P2P(_jsonRpc).EnableTransfersAsync().ConfigureAwait(false);
                Logger.Info("Enabled P2P transfers.");
            }
            catch (Exception e)
            {
                Logger.Error(e, "Tried enabling P2P transfers.");
            }
        }

        private async Task DisableP2PTransfersAsync()
        {
            if (!LaunchArguments.Toggles[LaunchArguments.ToggleArgument.EnableCdsP2P])
                return;

            try
            {
                await new P2P(_jsonRpc).DisableTransfersAsync().ConfigureAwait(false);
                Logger.Info("Disabled P2P transfers.");
            }
            catch (Exception e)
            {
                Logger.Error(e, "Tried disabling P2P transfers.");
            }
        }

        /* Update check loop. */

        private void StartCheckingForUpdates()
        {
            // Calling this while the loop is already running does nothing, so repeated entry
            // actions start only one loop.
            if (_updateCancellationTokenSource != null)
                return;

            _updateCancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = _updateCancellationTokenSource.Token;
            Logger.Info("Starting to check for updates.");
            _updateCheckTask = Task.Run(async () =>
            {
                // Each pass checks first and then waits 30 minutes. Cancelling during the wait
                // throws out of Task.Delay and ends the task with a cancellation.
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        await CheckForUpdatesAsync().ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "Tried checking for updates. Will retry (later).");
                    }

                    await Task.Delay(_updateCheckInterval, cancellationToken).ConfigureAwait(false);
                }
            }, cancellationToken);
        }

        private async Task StopCheckingForUpdatesAsync()
        {
            if (_updateCancellationTokenSource == null)
                return;

            Logger.Info("Stopping to check for updates.");
            // The source is cleared before the task is awaited, so a new loop can be started even
            // while the old one finishes.
            _updateCancellationTokenSource.Cancel();
            _updateCancellationTokenSource = null;
            try
            {
                await _updateCheckTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                Logger.Warn(e, "Tried waiting for the update check loop to end.");
            }
        }

        private async Task CheckForUpdatesAsync()
        {
            CheckUpdateResult result;
            try
            {
                // A failed check is logged and ends this pass. The loop in StartCheckingForUpdates
                // tries again after the next interval.
                result = await new Unprefixed(_jsonRpc).CheckUpdateAsync(null, true).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Tried checking for updates.");
                return;
            }

            if (result.warnings?.Length > 0)
                Logger.Warn("There were warnings checking for updates: {warnings}", string.Join("\n", result.warnings));

            if (result.updates == null)
                return;

            // The download list is fetched once per pass and used to skip titles that already have
            // an Update download queued.
            ListResult downloadsListResult = null;
            try
            {
                downloadsListResult = await new Downloads(_jsonRpc).ListAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Tried listing all downloads while checking for updates. Continuing as if no downloads exist.");
            }

            // Each update passes through these filters in order: it must have a game, have no
            // Update already queued for that game, be direct, offer at least one choice, have its
            // expected executable on some drive, and be under the retry limit. Only the first
            // choice is queued.
            foreach (var choice in result.updates)
            {
                var game = choice.game;

                if (game == null)
                {
                    Logger.Warn("Ignoring update for cave '{caveId}' because this update has no content.", choice.caveId);
                    continue;
                }

                if (downloadsListResult?.downloads?.Any(download => download.reason == DownloadReason.Update && download.game?.id == game.id)
                    ?? false)
                    continue;

                if (!choice.direct)
                {
                    Logger.Warn("Ignoring update for '{contentTitle} ({ownershipId})' because it's not a direct update.", game.title, game.contentOwnershipUUID);
                    continue;
                }

                var updateChoice = choice.choices?.FirstOrDefault();
                if (updateChoice == null)
                {
                    Logger.Warn("Ignoring update for '{contentTitle} ({ownershipId})' because it gave no update choice.", game.title, game.contentOwnershipUUID);
                    continue;
                }

                var expectedExePath = ConstructExpectedExePath(game);
                // A title whose executable is not at the expected path on any drive gets no
                // automatic update.
                if (!ExeFileExists(expectedExePath))
                {
                    Logger.Warn("No executable found for '" + game.title + "'. Skipping update.");
                    continue;
                }

                if (RetryCounts.TryGetValue(game.contentOwnershipUUID, out var retryCount) && retryCount >= MaxRetries)
                {
                    Logger.Warn("Max retry attempts reached for '{contentTitle} ({ownershipId})'.", game.title, game.contentOwnershipUUID);
                    continue;
                }

                try
                {
                    await new Install(_jsonRpc).QueueAsync(
                        choice.caveId,
                        DownloadReason.Update,
                        null,
                        false,
                        null,
                        game,
                        updateChoice.upload,
                        updateChoice.build,
                        false,
                        null,
                        true
                    ).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Error while queuing an update of '{contentTitle} ({ownershipId})' with upload '{uploadId}', build '{buildId}' and confidence {confidence}. Retrying...", game.title, game.contentOwnershipUUID, updateChoice.upload.uuid, updateChoice.build.uuid, updateChoice.confidence);
                    // A queue failure moves on to the next update. This title is tried again on
                    // the next pass.
                    continue;
                }

                Logger.Info("Queued update of '{contentTitle} ({ownershipId})' with upload '{uploadId}', build '{buildId}' and confidence {confidence}.", game.title, game.contentOwnershipUUID, updateChoice.upload.uuid, updateChoice.build.uuid, updateChoice.confidence);
            }
        }

        private bool ExeFileExists(string exePath)
        {
            return File.Exists(exePath);
        }

        /// <summary>
        /// Returns the first candidate path that exists, or else the first drive's candidate, which
        /// ExeFileExists then rejects. With no drives at all it returns null, and File.Exists(null)
        /// returns false.
        /// </summary>
        private string ConstructExpectedExePath(Game game)
        {
            // Example: title "My Game" with id 42 gives <drive>\Northwind Content\42\MyGame.exe, on the
            // drive whose install location holds it.
            var exeFileName = game.title.Replace(" ", "") + ".exe";
            var paths = DriveInfo.GetDrives().Select(drive => Path.Combine(drive.RootDirectory.FullName, Application.CompanyName + " Content", game.id.ToString(), exeFileName)).ToList();
            return paths.FirstOrDefault(ExeFileExists) ?? paths.FirstOrDefault();
        }

        /* Licensing loop. */
        private async Task QueueLicenseChecksAsync()
        {
            var downloads = new Downloads(_jsonRpc);
            ListResult listResult = null;
            try
            {
                listResult = await downloads.ListAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Tried listing all downloads while queueing license checks. Continuing as if no downloads exist.");
            }

            // A license check already in the list means nothing is queued. A failed list call
            // leaves listResult null, so checks are queued anyway.
            if (listResult?.downloads?.Any(download => download.reason == DownloadReason.LicenseCheck) ?? false)
                return;

            try
            {
                await downloads.QueueLicenseChecksAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Tried queuing license checks.");
            }
        }

        /* Synchronization. */

        private async Task SyncWithBackendAsync(IReadOnlyList<StationContent> backendStationContents)
        {
            Logger.Info("Syncing with backend.");

            // Entries with no ownership are dropped. A null list means no station is known yet, so
            // nothing is queued, least of all an uninstall of every installed title.
            if (backendStationContents == null)
                return;
            backendStationContents = backendStationContents.Where(content => content.Content?.Ownership != null).ToList();

            foreach (var stationContent in backendStationContents.Where(content => content.TargetStatus.HasValue))
            {
                // Only InstallPending and UninstallPending lead to action. Any other target status
                // is skipped here.
                switch (stationContent.TargetStatus.Value)
                {
                    case StationContentStatus.InstallPending:
                        await QueueContentInstallationAsync(stationContent).ConfigureAwait(false);
                        break;
                    case StationContentStatus.UninstallPending:
                        var ownershipId = stationContent.Content.Ownership.Id;
                        await QueueContentUninstallAsync(ownershipId).ConfigureAwait(false);
                        break;
                }
            }

            CavesResult cavesResult = null;
            try
            {
                cavesResult = await new Fetch(_jsonRpc).CavesAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Tried getting all caves. Continuing as if no caves exist.");

            }
            if (cavesResult?.items != null)
            {
                // A failed cave fetch skips this pass, so nothing is uninstalled just because the
                // caves could not be read.
                foreach (var cave in cavesResult.items.Where(cave => backendStationContents.All(content => content.Content.Ownership.Id != cave.game.contentOwnershipUUID)))
                {
                    await QueueContentUninstallAsync(cave.game.contentOwnershipUUID).ConfigureAwait(false);
                }
            }

            ListResult listResult = null;
            try
            {
                listResult = await new Downloads(_jsonRpc).ListAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Tried listing all downloads while syncing with backend. Continuing as if no downloads exist.");
                
            }
            if (listResult?.downloads != null)
            {
                // Downloads without a game, such as license checks, are excluded before the
                // ownership comparison. A title may reach QueueContentUninstallAsync from both
                // this pass and the cave pass; the second call finds the uninstall already queued.
                foreach (var download in listResult.downloads.Where(download => download.game != null).Where(download => backendStationContents.All(content => content.Content.Ownership.Id != download.game.contentOwnershipUUID)))
                {
                    await QueueContentUninstallAsync(download.game.contentOwnershipUUID).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Steps in order: resolve the game, bail out if a non-uninstall operation is already
        /// queued, discard pending uninstalls, report Installed if a cave exists, then pick the
        /// first upload with a completed build and find a location for it. Each failure is reported
        /// to the backend as InstallError with a type and message.
        /// </summary>
        private async Task QueueContentInstallationAsync(StationContent stationContent)
        {
            var ownershipId = stationContent.Content?.Ownership?.Id;
            if (ownershipId == null)
            {
                Logger.Error("Unable to queue install of '{contentTitle}': The ownership ID is null.", stationContent.Content?.Title);
                return;
            }

            var (game, cave) = await TryFindCaveAsync(ownershipId).ConfigureAwait(false);
            if (game == null)
            {
                Logger.Error("Unable to queue install of '{contentTitle} ({ownershipId})': The title is unknown to the CLI.", stationContent.Content.Title, ownershipId);
                await ServiceSystem.Communication.MutateAsync(stationContent, StationContentStatus.InstallError, errorType: StationContentErrorType.Other, errorMessage: $"Unknown content '{ownershipId}'.", progress: null, eta: null, bps: null).ConfigureAwait(false);
                return;
            }

            IReadOnlyList<Download> ongoingDownloads;
            try
            {
                var listResult = await new Downloads(_jsonRpc).ListAsync().ConfigureAwait(false);
                // A null list or null downloads becomes an empty list, so the checks below treat
                // "nothing listed" and "nothing pending" the same way.
                ongoingDownloads = listResult?.downloads?.Where(download => download.game != null).Where(download => download.game.contentOwnershipUUID == ownershipId).ToList() ?? (IReadOnlyList<Download>) Array.Empty<Download>();
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Tried listing all downloads while queuing install of '{contentTitle} ({ownershipId})'. Continuing as if no downloads are listed for this content.", stationContent.Content.Title, ownershipId);
                ongoingDownloads = Array.Empty<Download>();
            }

            if (ongoingDownloads.Any(download => download.reason != DownloadReason.Uninstall))
            {
                Logger.Info("Unable to queue install of '{contentTitle} ({ownershipId})': The title is already queued for install.", stationContent.Content.Title, ownershipId);
                return;
            }

            // Pending uninstalls are discarded before the cave check, so a title still installed
            // stays installed and is reported as Installed below.
            var ongoingUninstalls = ongoingDownloads.Where(download => download.reason == DownloadReason.Uninstall);
            foreach (var ongoingUninstall in ongoingUninstalls)
            {
                try
                {
                    await new Downloads(_jsonRpc).DiscardAsync(ongoingUninstall.id).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Tried discarding an uninstall operation ('{reason}') of '{contentTitle} ({ownershipId})'.", ongoingUninstall.reason, game.title, ownershipId);
                    continue;
                }
                Logger.Info("Discarded an uninstall operation ('{reason}') of '{contentTitle} ({ownershipId})'.", ongoingUninstall.reason, game.title, ownershipId);
            }

            if (cave != null)
            {
                Logger.Info("Unable to queue install of '{contentTitle} ({ownershipId})': The title is already installed.", game.title, ownershipId);
                await ServiceSystem.Communication.MutateAsync(stationContent, StationContentStatus.Installed, progress: null, eta: null, bps: null, errorType: null, errorMessage: null).ConfigureAwait(false);
                return;
            }

            GameUploadsResult uploads = null;
            try
            {
                uploads = await new Fetch(_jsonRpc).GameUploadsAsync(ownershipId, true, true).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Tried getting all uploads while queuing install of '{contentTitle} ({ownershipId})'. Continuing as if no uploads are known for this content.", stationContent.Content.Title, ownershipId);
            }
            // Only uploads whose build is in the Completed state qualify, and the first one in the
            // CLI's order is used.
            var matchingUpload = uploads?.uploads?.Where(upload => upload.build?.state == BuildState.Completed).FirstOrDefault();
            if (matchingUpload == null)
            {
                Logger.Error("Unable to queue install of '{contentTitle} ({ownershipId})': No matching upload found.", stationContent.Content.Title, ownershipId);
                await ServiceSystem.Communication.MutateAsync(stationContent, StationContentStatus.InstallError, errorType: StationContentErrorType.Other, errorMessage: $"No matching upload found for '{ownershipId}'.", progress: null, eta: null, bps: null).ConfigureAwait(false);
                return;
            }

            var (installLocationSummary, didCreateInstallLocation) = await FindOrCreateInstallLocationAsync(game, matchingUpload).ConfigureAwait(false);
            if (installLocationSummary == null)
            {
                Logger.Error("Unable to queue install of '{contentTitle} ({ownershipId})': No install location available.", stationContent.Content.Title, ownershipId);
                // The message names the upload size plus the 5 GB margin, formatted with up to two
                // decimals in invariant culture.
                await ServiceSystem.Communication.MutateAsync(stationContent, StationContentStatus.InstallError, errorType: StationContentErrorType.Disk, errorMessage: $"No drive with at least {ByteSize.FromBytes(matchingUpload.size + InstallLocationCapacityThreshold).ToString("0.##", NumberFormatInfo.InvariantInfo, false)}.", progress: null, eta: null, bps: null).ConfigureAwait(false);
                return;
            }
            if (didCreateInstallLocation)
            {
                Logger.Info("Trying to queue install of '{contentTitle} ({ownershipId})' again after a new install location was created and existing content was imported. (To check whether it's already installed or installing.)", stationContent.Content.Title, ownershipId);
                await QueueContentInstallationAsync(stationContent).ConfigureAwait(false);
                return;
            }

            try
            {
                await new Install(_jsonRpc).QueueAsync(
                    null,
                    DownloadReason.Install,
                    installLocationSummary.id,
                    false,
                    null,
                    game,
                    matchingUpload,
                    matchingUpload.build,
                    false,
                    null,
                    true
                ).ConfigureAwait(false);
                Logger.Info("Queued install of '{contentTitle} ({ownershipId})'.", stationContent.Content.Title, ownershipId);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Tried queueing install of '{contentTitle} ({ownershipId})'.", stationContent.Content.Title, ownershipId);
                await ServiceSystem.Communication.MutateAsync(stationContent, StationContentStatus.InstallError, errorType: StationContentErrorType.Other, errorMessage: e.Message, progress: null, eta: null, bps: null).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Queues an Update for the cave's own upload and build, which reinstalls the version
        /// already in place. Any listed download for the same game, whatever its reason, blocks the
        /// heal so it cannot pile onto ongoing work.
        /// </summary>
        private async Task QueueContentHealAsync(Game game, Cave cave)
        {
            ListResult downloadsListResult = null;
            try
            {
                downloadsListResult = await new Downloads(_jsonRpc).ListAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Tried listing all downloads of '{contentTitle} ({ownershipId})' while queuing a heal operation. Continuing as if no downloads exist.", game.title, game.contentOwnershipUUID);
            }
            if (downloadsListResult?.downloads?.Any(download => download.game?.id == game.id) ?? false)
            {
                Logger.Warn("Not queuing a heal operation for '{contentTitle} ({ownershipId})': An ongoing download exists.", game.title, game.contentOwnershipUUID);
                return;
            }

            try
            {
                await new Install(_jsonRpc).QueueAsync(
                    cave.id,
                    DownloadReason.Update,
                    null,
                    false,
                    null,
                    game,
                    cave.upload,
                    cave.build,
                    false,
                    null,
                    true
                ).ConfigureAwait(false);
                Logger.Info("Successfully queued a heal of '{contentTitle} ({ownershipId})' with upload '{uploadId}' and build '{buildId}'.", game.title, game.contentOwnershipUUID, cave.upload.uuid, cave.build.uuid);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Tried queuing a heal of '{contentTitle} ({ownershipId})' with upload '{uploadId}' and build '{buildId}'.", game.title, game.contentOwnershipUUID, cave.upload.uuid, cave.build.uuid);
            }
        }

        /// <summary>
        /// Mirrors QueueContentInstallationAsync. The station entry is looked up only to report
        /// status; when the backend has no entry for the title, the outcome is only logged.
        /// </summary>
        private async Task QueueContentUninstallAsync(string ownershipId)
        {
            var backendStation = await ServiceSystem.Communication.GetAsync<Station>().ConfigureAwait(false);
            var stationContent = backendStation?.Content.FirstOrDefault(content => content.Content?.Ownership?.Id == ownershipId);

            var (game, cave) = await TryFindCaveAsync(ownershipId).ConfigureAwait(false);
            if (game == null)
            {
                Logger.Error("Unable to queue uninstall of '{ownershipId}': The title is unknown to the CLI.", ownershipId);
                if (stationContent != null)
                    await ServiceSystem.Communication.MutateAsync(stationContent, StationContentStatus.Uninstalled, progress: null, eta: null, bps: null, errorType: null, errorMessage: null).ConfigureAwait(false);
                return;
            }

            IReadOnlyList<Download> ongoingDownloads;
            try
            {
                var listResult = await new Downloads(_jsonRpc).ListAsync().ConfigureAwait(false);
                ongoingDownloads = listResult?.downloads?.Where(download => download.game != null).Where(download => download.game.contentOwnershipUUID == game.contentOwnershipUUID).ToList() ?? (IReadOnlyList<Download>) Array.Empty<Download>();
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Tried listing all downloads while queuing uninstall of '{contentTitle} ({ownershipId})'. Continuing as if no downloads are listed for this content.", game.title, ownershipId);
                ongoingDownloads = Array.Empty<Download>();
            }

            // A queued uninstall is enough to stop here. Any other pending operations for the
            // title are discarded below before a new uninstall is queued.
            if (ongoingDownloads.Any(download => download.reason == DownloadReason.Uninstall))
            {
                Logger.Info("Unable to queue uninstall of '{contentTitle} ({ownershipId})': The title is already queued for uninstall.", game.title, ownershipId);
                return;
            }

            var ongoingInstalls = ongoingDownloads.Where(download => download.reason != DownloadReason.Uninstall);
            foreach (var ongoingInstall in ongoingInstalls)
            {
                try
                {
                    await new Downloads(_jsonRpc).DiscardAsync(ongoingInstall.id).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Tried discarding an install operation ('{reason}') of '{contentTitle} ({ownershipId})'.", ongoingInstall.reason, game.title, ownershipId);
                    continue;
                }
                Logger.Info("Discarded an install operation ('{reason}') of '{contentTitle} ({ownershipId})'.", ongoingInstall.reason, game.title, ownershipId);
            }

            if (cave == null)
            {
                Logger.Info("Unable to queue uninstall of '{contentTitle} ({ownershipId})': The title is already uninstalled.", game.title, ownershipId);
                if (stationContent != null)
                    await ServiceSystem.Communication.MutateAsync(stationContent, StationContentStatus.Uninstalled, progress: null, eta: null, bps: null, errorType: null, errorMessage: null).ConfigureAwait(false);
                return;
            }

            try
            {
                await new Install(_jsonRpc).QueueAsync(
                    cave.id,
                    DownloadReason.Uninstall,
                    null,
                    false,
                    null,
                    null,
                    null,
                    null,
                    false,
                    null,
                    true
                ).ConfigureAwait(false);
                Logger.Info("Queued uninstall of '{contentTitle} ({ownershipId})'.", game.title, ownershipId);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Tried queueing uninstall of '{contentTitle} ({ownershipId})'.", game.title, ownershipId);
                if (stationContent != null)
                    await ServiceSystem.Communication.MutateAsync(stationContent, StationContentStatus.UninstallError, errorType: StationContentErrorType.Other, errorMessage: e.Message, progress: null, eta: null, bps: null).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Kept as a long so it compares directly with download.errorCode in
        /// OnOperationErroredAsync.
        /// </summary>
        private const long ContentCorruptCode = (long) Code.ContentCorrupt;
        /// <summary>
        /// Returns (null, null) when the game is unknown or its fetch fails, and (game, null) when
        /// the game is known but has no cave or the cave fetch fails. Callers treat a null cave as
        /// "not installed", so a failed cave fetch looks the same as no install.
        /// </summary>
        private async Task<(Game game, Cave cave)> TryFindCaveAsync(string ownershipId)
        {
            var fetch = new Fetch(_jsonRpc);

            Game game = null;
            try
            {
                var gameResult = await fetch.GameAsync(ownershipId, false).ConfigureAwait(false);
                game = gameResult?.game; 
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Tried fetching the game for '{ownershipId}'.", ownershipId);
            }
            if (game == null)
                return (null, null);

            CavesResult cavesResult = null;
            try
            {
                cavesResult = await fetch.CavesAsync(filters: new CavesFilters { gameId = game.id }).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Tried fetching the caves for '{contentTitle} ({ownershipId})'.", game.title, ownershipId);
            }

            return (game, cavesResult?.items?.FirstOrDefault());
        }

        /// <summary>
        /// First tries the first registered location whose reported free size exceeds the required
        /// size, but only if its root is a fixed drive. Otherwise it creates a content folder on
        /// the fixed drive with the most free space that is not already registered. For example, a
        /// 3 GB upload needs more than 8 GB; with 10 GB free on C: and 50 GB on D:, D: is tried
        /// first.
        /// </summary>
        private async Task<(InstallLocationSummary installLocation, bool didCreateInstallLocation)> FindOrCreateInstallLocationAsync(Game content, Upload upload)
        {
            var minimumSize = upload.size + InstallLocationCapacityThreshold;
            var install = new Install(_jsonRpc);
            LocationsListResult listResult = null;
            try
            {
                listResult = await install.LocationsListAsync().ConfigureAwait(false);
                if (listResult.installLocations != null)
                    foreach (var installLocationSummary in listResult.installLocations)
                        installLocationSummary.path = installLocationSummary.path.GetNormalizedPath();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Tried listing all install locations. Continuing as if none exist.");
            }

            var locationSummary = listResult?.installLocations?.FirstOrDefault(summary => summary.sizeInfo.freeSize > minimumSize);
            DriveInfo[] drives;
            try
            {
                drives = DriveInfo.GetDrives();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Tried getting information about all drives.");
                return (null, false);
            }
            // The comparison is ordinal. For example, RootDirectory.FullName "D:\" has to equal
            // Path.GetPathRoot of the location path, "D:\" for "D:\X".
            if (locationSummary != null && drives.Any(i => i.RootDirectory.FullName == Path.GetPathRoot(locationSummary.path) && i.DriveType == DriveType.Fixed))
                return (locationSummary, false);

            var pathsWithMinimumSpace = drives
                .Where(info =>
                {
                    // Reading AvailableFreeSpace throws for drives that are not ready, and those
                    // drives are treated as not qualifying.
                    try
                    {
                        return info.AvailableFreeSpace > minimumSize && info.DriveType == DriveType.Fixed;
                    }
                    catch
                    {
                        return false;
                    }
                })
                .OrderByDescending(info => info.AvailableFreeSpace)
                .Select(info => Path.Combine(info.RootDirectory.FullName, Application.CompanyName + " Content").GetNormalizedPath())
                .Where(path => listResult?.installLocations?.Any(summary => string.Equals(summary.path, path, StringComparison.Ordinal)) != true);
            foreach (var path in pathsWithMinimumSpace)
            {
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Tried creating a new install location directory. Trying another path instead (if there is one).");
                    continue;
                }

                LocationsAddResult addResult;
                try
                {
                    addResult = await install.LocationsAddAsync(null, path).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Tried adding a new install location. Trying another path instead (if there is one).");
                    continue;
                }

                // A failed folder creation or registration moves on to the drive with the next
                // most free space. The boolean result is false on this path too.
                return (addResult.installLocation, false);
            }

            Logger.Error("Unable to find an install location for '{contentTitle} ({ownershipId})': No drive exists to hold enough data ({bytes} bytes).", content.title, content.uuid, minimumSize);
            return (null, false);
        }

        /// <summary>
        /// Registers any existing content folder on any drive that is not yet a location, then asks
        /// the CLI to scan all locations. Imports are confirmed automatically by
        /// ConfirmImportAsync. When no new folder is found, no scan runs.
        /// </summary>
        private async Task ImportExistingContentFromAllDrivesAsync()
        {
            DriveInfo[] driveInfos;
            try
            {
                driveInfos = DriveInfo.GetDrives();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Tried getting information about all drives.");
                return;
            }

            var install = new Install(_jsonRpc);
            LocationsListResult listResult = null;
            try
            {
                listResult = await install.LocationsListAsync().ConfigureAwait(false);
                if (listResult.installLocations != null)
                    foreach (var installLocationSummary in listResult.installLocations)
                        installLocationSummary.path = installLocationSummary.path.GetNormalizedPath();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Tried listing all install locations. Continuing as if none exist.");
            }

            var pathsOnExistingDrives = driveInfos
                .Select(info =>
                {
                    try
                    {
                        return Path.Combine(info.RootDirectory.FullName, Application.CompanyName + " Content").GetNormalizedPath();
                    }
                    catch
                    {
                        // A path that fails to build becomes null, and Directory.Exists(null)
                        // returns false, so it drops out in the next filter.
                        return null;
                    }
                })
                .Where(Directory.Exists)
                .Where(path => listResult?.installLocations?.Any(summary => string.Equals(summary.path, path, StringComparison.Ordinal)) != true);
            var paths = pathsOnExistingDrives.ToList();
            if (paths.Count == 0)
                return;

            foreach (var path in paths)
            {
                try
                {
                    await install.LocationsAddAsync(null, path).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Tried adding a new install location. Trying another path instead (if there is one).");
                }
            }

            try
            {
                var result = await install.LocationsScanAsync(string.Empty).ConfigureAwait(false);
                Logger.Info("Imported {importedCount} out of {foundCount} content that already exists at the added install locations.", result.numImportedItems, result.numFoundItems);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Tried scanning the install locations.");
            }
        }

        /// <summary>
        /// Folders that used be existing can be moved or deleted. In such cases we can no longer trust that they exist (through DriveInfo queries).
        /// So, for any known install library locations, we create Library folders at launch of the Service.
        /// </summary>
        private async Task CreateMissingInstallLibraryFoldersAsync()
        {
            var install = new Install(_jsonRpc);
            LocationsListResult listResult = null;
            try
            {
                listResult = await install.LocationsListAsync().ConfigureAwait(false);
                if (listResult.installLocations != null)
                    foreach (var installLocationSummary in listResult.installLocations)
                        installLocationSummary.path = installLocationSummary.path.GetNormalizedPath();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Tried listing all install locations. Continuing as if none exist.");
            }

            var summaries = listResult?.installLocations;
            if (summaries == null)
                return;

            // A location whose folder cannot be created is removed from the CLI. If the fetched
            // list held exactly one location, the application's base directory is registered first
            // so one location remains. The count is taken from the list fetched at the start, not
            // rechecked after each removal.
            foreach (var summary in summaries)
            {
                try
                {
                    var directoryInfo = new DirectoryInfo(summary.path);
                    if (directoryInfo.Exists)
                        continue;

                    directoryInfo.Create();
                    Logger.Info("Created a missing folder for an existing install location at '{path}'.", summary.path);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Tried creating a missing folder for an existing install location at '{path}'. Removing the install location now instead.", summary.path);
                    try
                    {
                        if (summaries.Length == 1)
                        {
                            var appDirectory = AppDomain.CurrentDomain.BaseDirectory;
                            Logger.Info("Attempting to create a new install folder at '{path}' because we're about to remove the last install location (because we're unable to create the folder) and there needs to be at least one.", appDirectory);
                            Directory.CreateDirectory(appDirectory);
                            await install.LocationsAddAsync(null, appDirectory).ConfigureAwait(false);
                        }

                        await install.LocationsRemoveAsync(summary.id).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Tried removing the install location that we couldn't create a folder for at '{path}'.", summary.path);
                    }
                }
            }
        }

        /* CLI notifications. */

        private static Task<InstallLocationsScanConfirmImportResult> ConfirmImportAsync(long numItems)
        {
            Logger.Info("Confirming import of {count} items.", numItems);
            return Task.FromResult(new InstallLocationsScanConfirmImportResult
            {
                confirm = true,
            });
        }

        /// <summary>
        /// Always picks the first action in the list. The list itself is not inspected.
        /// </summary>
        private static Task<PickManifestActionResult> PickManifestActionAsync(IReadOnlyList<Action> actions)
        {
            Logger.Info("Picking manifest action at index {index}.", 0L);
            return Task.FromResult(new PickManifestActionResult
            {
                index = 0,
            });
        }

        /// <summary>
        /// The PID is stored before the pending start is resolved, so a caller of StartContentAsync
        /// sees RunningProcessId set once it gets true.
        /// </summary>
        private Task OnLaunchedProcessStartAsync(int pid)
        {
            Logger.Info("Process with PID '{processId}' started.", pid);
            RunningProcessId = pid;
            _startCompletionSource?.TrySetResult(true);
            _startCompletionSource = null;
            // The CLI's child is watched by its PID, so the title is let go once it has ended.
            try
            {
                var process = Process.GetProcessById(pid);
                process.Exited += (sender, eventArgs) =>
                {
                    process.Dispose();
                    OnLaunchedProcessExited(pid);
                };
                // The handler is attached before raising is enabled, so an exit right after
                // enabling is still handled.
                process.EnableRaisingEvents = true;
            }
            catch (ArgumentException)
            {
                // The title has ended already.
                OnLaunchedProcessExited(pid);
            }
            return Task.CompletedTask;
        }

        private void OnLaunchedProcessExited(int pid)
        {
            Logger.Info("Process with PID '{processId}' exited.", pid);
            // A later launch's title stays tracked.
            if (RunningProcessId != pid)
                return;

            RunningContent = null;
            RunningProcessId = null;
        }

        /// <summary>
        /// Only logs. Operations without a game, such as license checks, are logged by their reason
        /// alone.
        /// </summary>
        private static async Task OnOperationStartedAsync(Download download, CancellationToken cancellationToken)
        {
            if (download.game == null)
            {
                Logger.Info("Operation '{reason}' started.", download.reason);
                return;
            }

            var ownershipId = download.game.contentOwnershipUUID;
            var backendStation = await ServiceSystem.Communication.GetAsync<Station>(cancellationToken).ConfigureAwait(false);
            var stationContent = backendStation?.Content.FirstOrDefault(content => content.Content?.Ownership?.Id == ownershipId);
            if (stationContent?.Content == null)
            {
                Logger.Error("Unable to find content '{ownershipId}' to report a started operation '{reason}' for.", ownershipId, download.reason);
                return;
            }

            Logger.Info("Operation '{reason}' of '{contentTitle} ({ownershipId})' started.", download.reason, stationContent.Content.Title, ownershipId);
        }

        private async Task OnOperationProgressAsync(Download download, DownloadProgress progress, float[] speedHistory, CancellationToken cancellationToken)
        {
            // Callbacks reporting zero bytes per second are dropped entirely, so they neither log
            // nor update the backend.
            if (Math.Abs(progress.bps) < double.Epsilon)
                return;

            if (download.game == null)
            {
                _progressLoggingSubject.OnNext(("Operation '{reason}' progressed: {percentage}% {eta}secs {bps}bps", new object[]
                {
                    download.reason,
                    (int) (progress.progress * 100),
                    (int) progress.eta,
                    (int) progress.bps
                }));
                return;
            }

            var ownershipId = download.game.contentOwnershipUUID;
            var backendStation = await ServiceSystem.Communication.GetAsync<Station>(cancellationToken).ConfigureAwait(false);
            var stationContent = backendStation?.Content.FirstOrDefault(content => content.Content?.Ownership?.Id == ownershipId);
            if (stationContent?.Content == null)
            {
                Logger.Error("Unable to find content '{ownershipId}' to report operation '{reason}' progress for.", ownershipId, download.reason);
                return;
            }

            _progressLoggingSubject.OnNext(("Operation '{reason}' of '{contentTitle} ({ownershipId})' progressed: {percentage}% {eta}secs {bps}bps", new object[]
            {
                download.reason,
                stationContent.Content.Title,
                ownershipId,
                (int) (progress.progress * 100),
                (int) progress.eta,
                (int) progress.bps
            }));
            // The status is Uninstalling for an uninstall, Updating for an update and Installing
            // for anything else. Progress is a whole percent; for example, 0.4567 becomes 45.
            await ServiceSystem.Communication.MutateAsync(stationContent, download.reason == DownloadReason.Uninstall ? StationContentStatus.Uninstalling : download.reason == DownloadReason.Update ? StationContentStatus.Updating : StationContentStatus.Installing, progress: (int) (progress.progress * 100), eta: (int) progress.eta, bps: (int) progress.bps, cancellationToken: cancellationToken, errorType: null, errorMessage: null).ConfigureAwait(false);
        }

        private async Task OnOperationErroredAsync(Download download, CancellationToken cancellationToken)
        {
            if (download.game == null)
            {
                Logger.Error("Operation '{reason}' errored:\n{error} ({errorCode}): {errorMessage}", download.reason, download.error, download.errorCode, download.errorMessage);
                return;
            }


            // The count goes up before the station entry is looked up, so errors count even for
            // titles the backend does not list.
            if (RetryCounts.ContainsKey(download.game.contentOwnershipUUID))
            {
                RetryCounts[download.game.contentOwnershipUUID] += 1;
            }
            else
            {
                RetryCounts[download.game.contentOwnershipUUID] = 1;
            }

            var ownershipId = download.game.contentOwnershipUUID;
            var backendStation = await ServiceSystem.Communication.GetAsync<Station>(cancellationToken).ConfigureAwait(false);
            var stationContent = backendStation?.Content.FirstOrDefault(content => content.Content?.Ownership?.Id == ownershipId);
            if (stationContent?.Content == null)
            {
                Logger.Error("Unable to find content '{ownershipId}' to report an operation '{reason}' error for.", ownershipId, download.reason);
                return;


            }

            

            Logger.Error("Operation '{reason}' of '{contentTitle} ({ownershipId})' errored:\n{error} ({errorCode}): {errorMessage}", download.reason, stationContent.Content.Title, ownershipId, download.error, download.errorCode, download.errorMessage);
            try
            {
                await new Downloads(_jsonRpc).DiscardAsync(download.id).ConfigureAwait(false);
                Logger.Info("Discarded the errored operation '{reason}' of '{contentTitle} ({ownershipId})'.", download.reason, stationContent.Content.Title, ownershipId);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Tried discarding the errored operation '{reason}' of '{contentTitle} ({ownershipId})'.", download.reason, stationContent.Content.Title, ownershipId);
            }

            // A corrupt-content error queues a heal, unless the failed operation was an Update for
            // exactly the cave's current upload and build. That is what a heal queues, so healing
            // again would repeat the same operation.
            if (download.errorCode == ContentCorruptCode)
            {
                CaveResult caveResult = null;
                try
                {
                    caveResult = await new Fetch(_jsonRpc).CaveAsync(download.caveId).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Logger.Fatal(e, "Tried fetching the cave for operation '{reason}' of '{contentTitle} ({ownershipId})' to queue a heal operation for.", download.reason, stationContent.Content.Title, ownershipId);
                }

                if (caveResult?.cave == null)
                {
                    Logger.Fatal("Not queuing a heal operation after operation '{reason}' of '{contentTitle} ({ownershipId})' errored: The errored operation's cave doesn't exist.", download.reason, stationContent.Content.Title, ownershipId);
                }
                else if (download.reason == DownloadReason.Update && caveResult.cave.upload.id == download.upload.id && caveResult.cave.build.id == download.build.id)
                {
                    Logger.Fatal("Not queuing a heal operation after operation '{reason}' of '{contentTitle} ({ownershipId})' errored: The errored operation itself is a heal operation, would result in an infinite loop.", download.reason, stationContent.Content.Title, ownershipId);
                }
                else
                {
                    Logger.Warn("Queuing a heal operation after operation '{reason}' of '{contentTitle} ({ownershipId})' errored.", download.reason, stationContent.Content.Title, ownershipId);
                    await QueueContentHealAsync(download.game, caveResult.cave).ConfigureAwait(false);
                }
            }

            // Codes not defined in Code become null and map to Other. NoSpace maps to Disk and
            // ContentCorrupt to Corruption.
            var errorCode = download.errorCode.HasValue && Enum.IsDefined(typeof(Code), (int) download.errorCode.Value) ? (Code) (int) download.errorCode.Value : (Code?) null;
            var errorType = errorCode switch
            {
                Code.NoSpace => StationContentErrorType.Disk,
                Code.ContentCorrupt => StationContentErrorType.Corruption,
                _ => StationContentErrorType.Other
            };
            await ServiceSystem.Communication.MutateAsync(stationContent, download.reason == DownloadReason.Uninstall ? StationContentStatus.UninstallError : StationContentStatus.InstallError, errorType: errorType, errorMessage: download.errorMessage, cancellationToken: cancellationToken, progress: null, eta: null, bps: null).ConfigureAwait(false);
        }

        /// <summary>
        /// Operations without a game are logged with their duration and discarded. For a game, an
        /// existing retry count is reset to 0 (no entry is added), the operation is discarded, and
        /// the backend gets Installed or Uninstalled depending on the reason.
        /// </summary>
        private async Task OnOperationFinishedAsync(Download download, CancellationToken cancellationToken)
        {
            if (download.game == null)
            {
                Logger.Info("Operation '{reason}' finished in {duration}.", download.reason, download.finishedAt.Value - download.startedAt);
                try
                {
                    await new Downloads(_jsonRpc).DiscardAsync(download.id).ConfigureAwait(false);
                    Logger.Info("Discarded the finished operation '{reason}'.", download.reason);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Tried discarding the finished operation '{reason}'.", download.reason);
                }
                return;
            }

            if (RetryCounts.ContainsKey(download.game.contentOwnershipUUID))
            {
                RetryCounts[download.game.contentOwnershipUUID] = 0;
            }

            var ownershipId = download.game.contentOwnershipUUID;
            var backendStation = await ServiceSystem.Communication.GetAsync<Station>(cancellationToken).ConfigureAwait(false);
            var stationContent = backendStation?.Content.FirstOrDefault(content => content.Content?.Ownership?.Id == ownershipId);
            if (stationContent?.Content == null)
            {
                Logger.Error("Unable to find content '{ownershipId}' to report a finished operation '{reason}' for.", ownershipId, download.reason);
                return;
            }

            Logger.Info("Operation '{reason}' of '{contentTitle} ({ownershipId})' finished in {duration}.", download.reason, stationContent.Content.Title, ownershipId, download.finishedAt.Value - download.startedAt);
            try
            {
                await new Downloads(_jsonRpc).DiscardAsync(download.id).ConfigureAwait(false);
                Logger.Info("Discarded the finished operation '{reason}' of '{contentTitle} ({ownershipId})'.", download.reason, stationContent.Content.Title, ownershipId);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Tried discarding the finished operation '{reason}' of '{contentTitle} ({ownershipId})'.", download.reason, stationContent.Content.Title, ownershipId);
            }
            await ServiceSystem.Communication.MutateAsync(stationContent, download.reason == DownloadReason.Uninstall ? StationContentStatus.Uninstalled : StationContentStatus.Installed, cancellationToken: cancellationToken, progress: null, eta: null, bps: null, errorType: null, errorMessage: null).ConfigureAwait(false);
        }

        /// <summary>
        /// After a discard, the status comes from whether the title still has a cave. For example,
        /// a discarded update of an installed title reports Installed, and a discarded first
        /// install reports Uninstalled.
        /// </summary>
        private async Task OnOperationDiscardedAsync(Download download, CancellationToken cancellationToken)
        {
            if (download.game == null)
            {
                Logger.Info("Operation '{reason}' discarded.", download.reason);
                return;
            }

            var ownershipId = download.game.contentOwnershipUUID;
            var backendStation = await ServiceSystem.Communication.GetAsync<Station>(cancellationToken).ConfigureAwait(false);
            var stationContent = backendStation?.Content.FirstOrDefault(content => content.Content?.Ownership?.Id == ownershipId);
            if (stationContent?.Content == null)
            {
                Logger.Error("Unable to find content '{ownershipId}' to report a discarded operation '{reason}' for.", ownershipId, download.reason);
                return;
            }

            Logger.Info("Operation '{reason}' of '{contentTitle} ({ownershipId})' discarded.", download.reason, stationContent.Content.Title, ownershipId);
            var (_, cave) = await TryFindCaveAsync(ownershipId).ConfigureAwait(false);
            await ServiceSystem.Communication.MutateAsync(stationContent, cave == null ? StationContentStatus.Uninstalled : StationContentStatus.Installed, cancellationToken: cancellationToken, progress: null, eta: null, bps: null, errorType: null, errorMessage: null).ConfigureAwait(false);
        }
    }
}
