/*
 * Keeps the app updated through Squirrel with a state machine that checks, downloads, applies and
 * restarts, each long step waiting for an idle system. Start begins a check loop on a background
 * task that repeats every five minutes. A found update waits until SquirrelIdleSystem reports
 * Idle, downloads, waits for idle again to apply, then waits once more to restart or quit.
 * Background tasks report back only by firing triggers, while _updateInfo, Progress and the
 * progress form carry data between states. Stop returns to Unstarted, sends a waiting step on
 * without idle, or shows the progress form during a download or apply.
 */
using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using SOLBETEC.Service.Commands;
using SOLBETEC.Service.Data;
using SOLBETEC.Service.UI;
using SOLBETEC.Service.Utilities;
using Squirrel;
using Stateless;

namespace SOLBETEC.Service.Systems
{
    /// <summary>
    /// Idle system that gates the update steps; its timeout comes from the UpdateTimeout launch
    /// argument, and SquirrelSystem hooks its Idle state.
    /// </summary>
    internal sealed class SquirrelIdleSystem : IdleSystem<SquirrelIdleSystem>
    {
        private SquirrelIdleSystem() : base(LaunchArguments.TimeSpans[LaunchArguments.TimeSpanArgument.UpdateTimeout], true)
        {
        }
    }

    internal sealed class SquirrelSystem
        : System<SquirrelSystem.State, SquirrelSystem.Trigger, SquirrelSystem>
    {
        /// <summary>
        /// A Progress&lt;T&gt; that also keeps the last reported value in Value, so the current
        /// percentage can be read without handling the ProgressChanged event.
        /// </summary>
        public sealed class ProgressWithCurrentValue<T> : Progress<T>
        {
            public T Value { get; private set; }

            #region Progress overrides

            protected override void OnReport(T value)
            {
                base.OnReport(value);
                // Value is set on the reporting thread after base.OnReport, which posts the
                // callbacks to the captured synchronization context.
                Value = value;
            }

            #endregion
        }

        public enum State
        {
            Unstarted,
            CheckingForUpdates,
            WaitingForIdleSystemSuperstate,
            WaitingForIdleSystemToDownload,
            Downloading,
            WaitingForIdleSystemToUpdate,
            Updating,
            WaitingForIdleSystemToRestart,
            RestartingOrQuitting
        }
        public enum Trigger
        {
            Start,
            UpdateFound,
            IdleStarted,
            Downloaded,
            DownloadFailed,
            Updated,
            Retry,
            FullPackageFailed,
            Stop
        }

        #region Private fields

        /// <summary>
        /// Pause between checks while in CheckingForUpdates; cancelling the token cuts it short.
        /// </summary>
        private static readonly TimeSpan _updateCheckInterval = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Created on each entry to CheckingForUpdates and cancelled and cleared on exit, which
        /// stops the loop started by that entry.
        /// </summary>
        private CancellationTokenSource? _updateCancellationTokenSource;
        /// <summary>
        /// Written by the check loop and read by the download and apply steps; it is non-null when
        /// Downloading or Updating is entered, since UpdateFound is fired only after a result with
        /// releases to apply.
        /// </summary>
        private UpdateInfo? _updateInfo;
        /// <summary>
        /// Stays null until the first Stop during a download or apply; the waiting states check its
        /// Visible flag and the restart step reads its quit choice.
        /// </summary>
        private UpdateInProgressForm? _updateInProgressForm;
 
        #endregion

        #region Public properties

        /// <summary>
        /// Combined progress from 0 to 100: the download fills 0 to 50 and the apply 50 to 100.
        /// </summary>
        public readonly ProgressWithCurrentValue<int> Progress = new ProgressWithCurrentValue<int>();

        #endregion

        private SquirrelSystem()
            : base(new StateMachine<State, Trigger>(State.Unstarted), Trigger.Stop)
        {
            // Stop and IdleStarted are ignored here, so a shutdown request or an idle notification
            // before Start changes nothing.
            StateMachine.Configure(State.Unstarted)
                        .Ignore(Trigger.IdleStarted)
                        .Ignore(Trigger.Stop)
                        .Permit(Trigger.Start, State.CheckingForUpdates);

            // Stop cancels checking and returns to Unstarted; IdleStarted is ignored because no
            // update is pending yet.
            StateMachine.Configure(State.CheckingForUpdates)
                        .Ignore(Trigger.IdleStarted)
                        .Permit(Trigger.UpdateFound, State.WaitingForIdleSystemToDownload)
                        .Permit(Trigger.Stop, State.Unstarted)
                        .OnEntry(transition =>
                                 {
                                     // A fresh source on every entry, so re-entering through Retry
                                     // starts the loop with an uncancelled token.
                                     _updateCancellationTokenSource = new CancellationTokenSource();
                                     CancellationToken cancellationToken = _updateCancellationTokenSource.Token;
                                     Task.Run(async () =>
                                              {
                                                  // Each pass creates its own UpdateManager and
                                                  // disposes it before the delay.
                                                  while (!cancellationToken.IsCancellationRequested)
                                                  {
                                                      using (var updateManager = new UpdateManager(LaunchArguments
                                                          .Strings
                                                          [LaunchArguments.StringArgument.UpdateUrl]))
                                                      {
                                                          try
                                                          {
                                                              // The argument is true only when this state was
                                                              // entered through Retry, which asks Squirrel to
                                                              // ignore delta updates so the next attempt fetches a
                                                              // full package.
                                                              _updateInfo = await updateManager.CheckForUpdate(
                                                                  transition.Trigger == Trigger.Retry).ConfigureAwait(false);

                                                              // A null result or an empty ReleasesToApply means no
                                                              // update; the loop then waits and checks again.
                                                              if (_updateInfo?.ReleasesToApply.Any() == true)
                                                              {
                                                                  // Firing UpdateFound leaves this state, whose exit
                                                                  // cancels the token, and the return ends this loop
                                                                  // at once.
                                                                  await StateMachine
                                                                      .FireAsync(Trigger.UpdateFound)
                                                                      .ConfigureAwait(false);
                                                                  return;
                                                              }
                                                          }
                                                          catch (Exception e)
                                                          {
                                                              // A lock failure is recognised by its message text
                                                              // and answered by running
                                                              // EnsureSingleServiceInstance, while any other error
                                                              // is only logged; both cases fall through to the
                                                              // delay and another check.
                                                              if (e.Message.StartsWith("Couldn't acquire lock", StringComparison.OrdinalIgnoreCase))
                                                              {
                                                                  Logger.Warn(e, "Squirrel said it couldn't acquire a lock. Ensuring single instance now...");

                                                                  try
                                                                  {
                                                                      await EnsureSingleServiceInstance
                                                                          .RunAsync()
                                                                          .ConfigureAwait(false);
                                                                  }
                                                                  catch (Exception exception)
                                                                  {
                                                                      Logger.Error(exception, "Tried ensuring single instance after Squirrel said it couldn't acquire a lock.");
                                                                  }
                                                              }
                                                              else
                                                              {
                                                                  Logger.Error(e, "Tried checking for updates. Will retry.");
                                                              }
                                                          }
                                                      }

                                                      // If the token is cancelled during the delay,
                                                      // Task.Delay throws and the background task ends
                                                      // instead of checking again.
                                                      await Task.Delay(_updateCheckInterval, cancellationToken).ConfigureAwait(false);
                                                  }
                                              },
                                              cancellationToken);
                                 },
                                 "Checks for updates.")
                        .OnExit(() =>
                                {
                                    // The entry action has always set the source before this exit
                                    // runs.
                                    _updateCancellationTokenSource!.Cancel();
                                    _updateCancellationTokenSource = null;
                                },
                                "Stops the update checking loop.");

            // Shared parent of the three waiting states: entering one of them from outside fires
            // IdleStarted at once if SquirrelIdleSystem is already idle, because the Idle entry
            // hook fires only on a later move into Idle. Stop goes to Unstarted unless the
            // substate routes it elsewhere.
            StateMachine.Configure(State.WaitingForIdleSystemSuperstate)
                        .Permit(Trigger.Stop, State.Unstarted)
                        .OnEntryAsync(async () =>
                                      {
                                          if (Singleton<SquirrelIdleSystem>
                                              .Instance
                                              .StateMachine
                                              .IsInState(IdleSystem<SquirrelIdleSystem>.State.Idle))
                                          {
                                              await StateMachine
                                                    .FireAsync(Trigger.IdleStarted)
                                                    .ConfigureAwait(false);
                                          }
                                      },
                                      "Fires the idle started trigger if the idle system is already idle.");
            // IdleStarted starts the download; Stop is inherited from the superstate and returns
            // to Unstarted.
            StateMachine.Configure(State.WaitingForIdleSystemToDownload)
                        .SubstateOf(State.WaitingForIdleSystemSuperstate)
                        .Permit(Trigger.IdleStarted, State.Downloading);

            // IdleStarted is ignored while downloading; Stop doesn't interrupt the download but
            // shows the progress form. A failed download is final and returns to Unstarted, as a
            // failed full package does.
            StateMachine.Configure(State.Downloading)
                        .Ignore(Trigger.IdleStarted)
                        .Permit(Trigger.Downloaded, State.WaitingForIdleSystemToUpdate)
                        .Permit(Trigger.DownloadFailed, State.Unstarted)
                        .InternalTransition(Trigger.Stop, ShowForm)
                        .OnEntry(() =>
                                 {
                                     // The download runs on a background task so the entry action
                                     // returns at once; its outcome comes back only as the
                                     // Downloaded or DownloadFailed trigger.
                                     Task.Run(async () =>
                                              {
                                                  using (var updateManager = new UpdateManager(LaunchArguments
                                                      .Strings
                                                      [LaunchArguments.StringArgument.UpdateUrl]))
                                                  {
                                                      try
                                                      {
                                                          // Squirrel's 0 to 100 download progress is halved
                                                          // into the first half of Progress, e.g. 60 is
                                                          // reported as 30.
                                                          await updateManager.DownloadReleases(
                                                              _updateInfo!.ReleasesToApply,
                                                              progress => ((IProgress<int>)Progress).Report(progress / 2))
                                                                             .ConfigureAwait(false);
                                                      }
                                                      catch (Exception e)
                                                      {
                                                          Logger.Error(e, "Tried downloading the releases to apply. Not retrying.");
                                                          // Unstarted is left only by Start, so no further
                                                          // checks run until the system is started again.
                                                          await StateMachine.FireAsync(Trigger.DownloadFailed).ConfigureAwait(false);
                                                          return;
                                                      }
                                                  }

                                                  await StateMachine.FireAsync(Trigger.Downloaded).ConfigureAwait(false);
                                              });
                                 },
                                 "Downloads the releases to apply.");

            // Reached after a download; Stop skips the idle wait and starts applying at once.
            StateMachine.Configure(State.WaitingForIdleSystemToUpdate)
                        .SubstateOf(State.WaitingForIdleSystemSuperstate)
                        .Permit(Trigger.IdleStarted, State.Updating)
                        .Permit(Trigger.Stop, State.Updating)
                        .OnEntryAsync(async () =>
                                      {
                                          // The form is shown only by a Stop during a download or
                                          // apply; while it is still open, IdleStarted is fired so
                                          // the apply starts without waiting for idle.
                                          if (_updateInProgressForm?.Visible == true)
                                          {
                                              await StateMachine
                                                    .FireAsync(Trigger.IdleStarted)
                                                    .ConfigureAwait(false);
                                          }
                                      },
                                      "Immediately continues the state transitions in case the progress UI is shown.");

            // IdleStarted is ignored, which also absorbs a second one when both the superstate and
            // the substate entry fire it.
            StateMachine.Configure(State.Updating)
                        .Ignore(Trigger.IdleStarted)
                        .Permit(Trigger.Updated, State.WaitingForIdleSystemToRestart)
                        .Permit(Trigger.Retry, State.CheckingForUpdates)
                        .Permit(Trigger.FullPackageFailed, State.Unstarted)
                        .InternalTransition(Trigger.Stop, ShowForm)
                        .OnEntry(() =>
                                 {
                                     // Like the download, the apply runs in the background and
                                     // reports only through the Updated, Retry or
                                     // FullPackageFailed trigger.
                                     Task.Run(async () =>
                                              {
                                                  using (var updateManager = new UpdateManager(LaunchArguments
                                                      .Strings
                                                      [LaunchArguments.StringArgument.UpdateUrl]))
                                                  {
                                                      try
                                                      {
                                                          // The apply fills the second half of Progress:
                                                          // Squirrel's 40 becomes 50 + 40 / 2 = 70, and 100
                                                          // becomes 100.
                                                          await updateManager.ApplyReleases(
                                                              _updateInfo!,
                                                              progress => ((IProgress<int>)Progress).Report(50
                                                                                                            + progress
                                                                                                            / 2))
                                                                             .ConfigureAwait(false);
                                                      }
                                                      catch (Exception e)
                                                      {
                                                          if (_updateInfo!.ReleasesToApply.Any(entry => !entry.IsDelta))
                                                          {
                                                              // If we were downloading full packages already, we won't retry.
                                                              Logger.Error(e, "Tried applying the downloaded releases. Not retrying because at least one package was a full package.");
                                                              await StateMachine.FireAsync(Trigger.FullPackageFailed).ConfigureAwait(false);
                                                              return;
                                                          }

                                                          // If we were downloading delta packages, we will retry because maybe a full package will fix it...
                                                          Logger.Error(e, "Tried applying the downloaded releases. Will retry by downloading the full package first.");
                                                          // Retry leads back to CheckingForUpdates, whose
                                                          // entry then checks with delta updates ignored.
                                                          await StateMachine.FireAsync(Trigger.Retry).ConfigureAwait(false);
                                                          return;
                                                      }

                                                      // Runs only after a successful apply, with the same
                                                      // UpdateManager, before Updated is fired.
                                                      await updateManager.CreateUninstallerRegistryEntry()
                                                                         .ConfigureAwait(false);
                                                  }

                                                  await StateMachine.FireAsync(Trigger.Updated).ConfigureAwait(false);
                                              });
                                 },
                                 "Applies the downloaded releases and updates the uninstaller registry entry.");

            // Stop here skips the idle wait and goes straight to restarting or quitting.
            StateMachine.Configure(State.WaitingForIdleSystemToRestart)
                        .SubstateOf(State.WaitingForIdleSystemSuperstate)
                        .Permit(Trigger.IdleStarted, State.RestartingOrQuitting)
                        .Permit(Trigger.Stop, State.RestartingOrQuitting)
                        .OnEntryAsync(async () =>
                                      {
                                          // An open progress form again means the restart or quit
                                          // happens without waiting for idle.
                                          if (_updateInProgressForm?.Visible == true)
                                          {
                                              await StateMachine
                                                    .FireAsync(Trigger.IdleStarted)
                                                    .ConfigureAwait(false);
                                          }
                                      },
                                      "Immediately continues the state transitions in case the progress UI is shown.");

            // The entry action chooses between quitting and restarting from the progress form's
            // radio button; Stop afterwards returns to Unstarted.
            StateMachine.Configure(State.RestartingOrQuitting)
                        .Ignore(Trigger.IdleStarted)
                        .Permit(Trigger.Stop, State.Unstarted)
                        .OnEntryAsync(async () =>
                                      {
                                          // ReSharper disable once PossibleNullReferenceException
                                          if (_updateInProgressForm?.quitRadioButton.Checked == true)
                                          {
                                              Logger.Info("Quitting the app because it was updated and it was requested by leaving the update progress UI open.");
                                              await Singleton<ServiceSystem>.Instance.QuitAsync().ConfigureAwait(false);
                                          }
                                          else
                                          {
                                              Logger.Info("Restarting the app because it was updated and is idle.");
                                              // Without the form, or with the quit option
                                              // unchecked, the app restarts, which is the path
                                              // taken when every step was reached through idle
                                              // alone.
                                              await Singleton<ServiceSystem>.Instance.RestartAsync("").ConfigureAwait(false);
                                          }
                                      },
                                      "Restarts the app to switch to the new version.");
        }

        #region System<SquirrelSystem> overrides

        public override void SetUpConnectionsToOtherSystems()
        {
            base.SetUpConnectionsToOtherSystems();

            // Hooks the idle system's Idle entry so each move into Idle sends IdleStarted here;
            // every state this machine enters either permits or ignores IdleStarted, so the hook
            // never raises an unhandled trigger.
            Singleton<SquirrelIdleSystem>.Instance
                                         .StateMachine
                                         .Configure(IdleSystem<SquirrelIdleSystem>.State.Idle)
                                         .OnEntryAsync(()
                                                           => StateMachine.FireAsync(Trigger.IdleStarted),
                                                       "Fires the IdleStarted trigger.");
        }

        /// <summary>
        /// Fires Stop and reports whether shutdown can go ahead: true if the machine ends in
        /// Unstarted or RestartingOrQuitting, false if a download or apply is running or was just
        /// started by this Stop.
        /// </summary>
        public async Task<bool> RequestShutdownAsync()
        {
            await StateMachine.FireAsync(Trigger.Stop).ConfigureAwait(false);
            // E.g. Stop in Downloading only shows the form and gives false, while Stop in
            // WaitingForIdleSystemToRestart enters RestartingOrQuitting and gives true.
            return StateMachine.IsInState(State.Unstarted) || StateMachine.IsInState(State.RestartingOrQuitting);
        }

        #endregion

        #region System<SquirrelSystem> implementation

        /// <summary>
        /// Start is permitted only from Unstarted and begins the check loop.
        /// </summary>
        protected override Task DoStartAsync() => StateMachine.FireAsync(Trigger.Start);

        #endregion

        /// <summary>
        /// Runs on the UI context: the first call creates, shows and keeps the form, and later
        /// calls bring that same form back.
        /// </summary>
        private void ShowForm()
            => ApplicationContext.Instance.RunOnUiContext(() =>
            {
                if (_updateInProgressForm != null)
                {
                    // Normal undoes a minimize or maximize before the form is activated.
                    _updateInProgressForm.WindowState = System.Windows.Forms.FormWindowState.Normal;
                    _updateInProgressForm.Activate();
                    return;
                }

                _updateInProgressForm = new UpdateInProgressForm();
                _updateInProgressForm.Show();
            });
    }
}
