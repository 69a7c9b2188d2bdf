/*
 * Drives the station's idle mode as a three-state machine. It waits until the station settings
 * name an idle mode with maintenance mode off, then waits for IdleModeIdleSystem to report Idle,
 * and while Running it either shows the video reel or quits the current app. Settings changes
 * reach HandleDataStateAsync through the Station subscription. The idle system's Idle entry and
 * exit are wired to fire IdleStarted, IdleStopped or IdleForcefullyStopped here. Leaving Running
 * stops the video reel and may launch a follow-up app picked from the station settings, which
 * every handler rereads from ServiceSystem.Communication.
 */
using System;
using System.Threading.Tasks;
using SOLBETEC.Service.UI;
using SOLBETEC.Service.Data;
using SOLBETEC.Service.Extensions;
using SOLBETEC.Service.Utilities;
using ValvaTec.Communication.Data.Models;
using Station = ValvaTec.Communication.Data.Models.Station;

namespace SOLBETEC.Service.Systems
{
    internal sealed class IdleModeSystem : System<IdleModeSystem.State, IdleModeSystem.Trigger, IdleModeSystem>
    {
        public enum State
        {
            WaitingForData = 0,
            WaitingForIdleSystem,
            Running
        }

        public enum Trigger
        {
            DataReady = 0,
            DataNotReady,
            IdleStarted,
            IdleStopped,
            IdleForcefullyStopped,
            Stop
        }

        // ReSharper disable once SuggestBaseTypeForParameter
        private IdleModeSystem()
            : base(new Stateless.StateMachine<State, Trigger>(State.WaitingForData), Trigger.Stop)
        {
            // Without usable settings only DataReady moves on, and idle signals arriving here are
            // dropped, which is why WaitingForIdleSystem re-checks the idle system on entry.
            StateMachine.Configure(State.WaitingForData)
                .Ignore(Trigger.DataNotReady)
                .Ignore(Trigger.IdleStarted)
                .Ignore(Trigger.IdleStopped)
                .Ignore(Trigger.IdleForcefullyStopped)
                .Ignore(Trigger.Stop)
                .Permit(Trigger.DataReady, State.WaitingForIdleSystem);

            StateMachine.Configure(State.WaitingForIdleSystem)
                .Ignore(Trigger.DataReady)
                .Ignore(Trigger.IdleStopped)
                .Ignore(Trigger.IdleForcefullyStopped)
                .Permit(Trigger.DataNotReady, State.WaitingForData)
                .Permit(Trigger.IdleStarted, State.Running)
                .Permit(Trigger.Stop, State.WaitingForData)
                .OnEntryAsync(async transition =>
                {
                    // Only checked when arriving from WaitingForData, because an IdleStarted fired
                    // while data was missing was ignored; arriving from Running means the idle
                    // system has just left Idle.
                    if (transition.Source == State.WaitingForData &&
                        Singleton<IdleModeIdleSystem>.Instance.StateMachine.IsInState(
                            IdleModeIdleSystem.State.Idle))
                    {
                        await StateMachine.FireAsync(Trigger.IdleStarted).ConfigureAwait(false);
                    }
                }, "Handles the current state of the idle system and transitions the idle mode system if needed.");

            // DataReady re-enters Running, running the exit handler and then the entry handler
            // again, so a settings change is applied without leaving the state; IdleStarted is
            // ignored because idle is already in effect.
            StateMachine.Configure(State.Running)
                .Ignore(Trigger.IdleStarted)
                .PermitReentry(Trigger.DataReady)
                .Permit(Trigger.DataNotReady, State.WaitingForData)
                .Permit(Trigger.IdleStopped, State.WaitingForIdleSystem)
                .Permit(Trigger.IdleForcefullyStopped, State.WaitingForIdleSystem)
                .Permit(Trigger.Stop, State.WaitingForData)
                .OnEntryAsync(async () =>
                {
                    Station station = await ServiceSystem.Communication.GetAsync<Station>().ConfigureAwait(false);

                    // A null station or idle mode matches no case; Videos with maintenance mode
                    // enabled also falls through, since its guard fails and Desktop does not
                    // match.
                    switch (station?.IdleMode)
                    {
                        case IdleMode.Videos when !station.IsMaintenanceModeEnabled:
                            Logger.Trace("Starting {0}.", Game.VideoReel);
                            Singleton<AppLifetimeHandler>.Instance.LaunchAsync(Game.VideoReel, false);
                            break;
                        case IdleMode.Desktop:
                        {
                            if (!station.IsMaintenanceModeEnabled)
                            {
                                Logger.Trace("Quitting current app.");
                                await AppLifetimeHandler.QuitCurrentAppAsync().ConfigureAwait(false);
                            }
                            break;
                        }
                    }
                }, "Quits the current title and starts the video reel if the idle mode setting says so.")
                .OnExitAsync(async transition =>
                {
                    Station station = await ServiceSystem.Communication.GetAsync<Station>().ConfigureAwait(false);

                    // On re-entry the entry handler runs right after this, so the open reel is
                    // stopped only when the fresh settings no longer ask for videos, and no
                    // follow-up app is launched.
                    if (transition.IsReentry)
                    {
                        if (VideoReelForm.Instance != null &&
                            // ReSharper disable once PossibleInvalidOperationException
                            (station == null || station.IdleMode != IdleMode.Videos ||
                             station.IsMaintenanceModeEnabled))
                        {
                            await VideoReelForm.StopAsync().ConfigureAwait(false);
                        }

                        return;
                    }

                    // A real exit (IdleStopped, IdleForcefullyStopped, DataNotReady or Stop) stops
                    // the reel whatever the idle mode was.
                    await VideoReelForm.StopAsync().ConfigureAwait(false);

                    // No follow-up app is launched on Stop, while OpenVR is not connected, or
                    // while a scene app is current, leaving whatever runs untouched.
                    if (transition.Trigger == Trigger.Stop ||
                        !Singleton<OpenVRSystem>.Instance.StateMachine.IsInState(OpenVRSystem.State.Connected) ||
                        Singleton<OpenVRSceneAppSystem>.Instance.CurrentSceneApp != null)
                    {
                        return;
                    }

                    // Theme park mode without the launcher returns to the designated game; any
                    // other case launches the station's home app.
                    if (station != null && station.IsThemeParkModeEnabled && !station.IsLauncherEnabled)
                    {
                        HotKeySystem.StartDesignatedGame(false);
                    }
                    else
                    {
                        Game game = station?.GetHomeApp();

                        Logger.Trace("Starting {0}.", game);

                        Singleton<AppLifetimeHandler>.Instance.LaunchAsync(game, false);
                    }
                }, "Stops the video reel by starting another app based on the station settings.");
        }

        public override void SetUpConnectionsToOtherSystems()
        {
            base.SetUpConnectionsToOtherSystems();

            // Reevaluates data readiness whenever idle mode or maintenance mode changes, but only
            // while the service runs: WaitingForData counts as not running, so IsRunning would
            // never let the data in.
            ServiceSystem.Communication.SubscribeAsync<Station, (IdleMode?, bool)>(true, station => (station?.IdleMode, station?.IsMaintenanceModeEnabled == true), async _ =>
            {
                if (Singleton<ServiceSystem>.Instance.StateMachine.IsInState(ServiceSystem.State.Running))
                {
                    // The projected tuple is discarded; HandleDataStateAsync rereads the station
                    // and fires DataReady or DataNotReady.
                    await HandleDataStateAsync().ConfigureAwait(false);
                }
            });

            // ReSharper disable once StringLiteralTypo
            Singleton<IdleModeIdleSystem>.Instance.StateMachine.Configure(IdleSystem<IdleModeIdleSystem>.State.Idle)
                .OnEntryAsync(() => StateMachine.FireAsync(Trigger.IdleStarted),
                    "Notifies the idle mode system about the idle system going idle.")
                .OnExitAsync(transition => StateMachine.FireAsync(transition.Trigger ==
                                                                  // ReSharper disable once StringLiteralTypo
                                                                  IdleSystem<IdleModeIdleSystem>.Trigger.ForceOffIdle
                    ? Trigger.IdleForcefullyStopped
                    : Trigger.IdleStopped), "Notifies the idle mode system about the idle system no longer being idle.");
        }

        /// <summary>
        /// Starting evaluates the current settings once, so the machine leaves WaitingForData at
        /// once if they are already usable.
        /// </summary>
        protected override Task DoStartAsync()
        {
            return HandleDataStateAsync();
        }

        /// <summary>
        /// Desktop with maintenance off gives DataReady, while a missing station, no idle mode, or
        /// maintenance on gives DataNotReady, sending Running or WaitingForIdleSystem back to
        /// WaitingForData.
        /// </summary>
        private async Task HandleDataStateAsync()
        {
            // ReSharper disable once SuggestVarOrType_SimpleTypes
            var station = await ServiceSystem.Communication.GetAsync<Station>().ConfigureAwait(false);

            await StateMachine
                .FireAsync(station?.IdleMode != null && !station.IsMaintenanceModeEnabled
                    ? Trigger.DataReady
                    : Trigger.DataNotReady).ConfigureAwait(false);
        }
    }
}
