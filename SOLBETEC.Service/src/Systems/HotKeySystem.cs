/*
 * Registers Ctrl+Shift+F1 and Ctrl+Shift+F2 as global hot keys while the station's theme park mode
 * flag is true, and launches a game when either is pressed. A two-state machine holds the keys:
 * entering Running registers them and attaches the press handler, and leaving Running undoes both.
 * HandleDataStateAsync reads the station, compares the flag with the current state and fires
 * triggers only when the two disagree. It runs once when the system starts and again on every flag
 * change while the service system is running.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ValvaTec.Communication.Data.Models;
using SOLBETEC.Service.Commands;
using SOLBETEC.Service.Data;
using SOLBETEC.Service.Extensions;
using SOLBETEC.Service.Utilities;
using Stateless;

namespace SOLBETEC.Service.Systems
{
    internal sealed class HotKeySystem : System<HotKeySystem.State, HotKeySystem.Trigger, HotKeySystem>
    {
        public enum State
        {
            WaitingForData,
            Running
        }

        public enum Trigger
        {
            DataReady,
            DataNotReady,
            Stop
        }

        #region Private fields

        /// <summary>
        /// Slot 0 holds the F1 registration and slot 1 the F2 registration; a null slot means
        /// nothing is registered there, so the exit action skips it.
        /// </summary>
        private static readonly int?[] _hotKeyRegistrationIDs = new int?[2];

        #endregion

        private HotKeySystem()
            : base(new StateMachine<State, Trigger>(State.WaitingForData), Trigger.Stop)
        {
            // Repeated DataNotReady or Stop while waiting are ignored, which lets
            // HandleDataStateAsync fire DataNotReady unconditionally before DataReady.
            StateMachine.Configure(State.WaitingForData)
                        .Ignore(Trigger.DataNotReady)
                        .Ignore(Trigger.Stop)
                        .Permit(Trigger.DataReady, State.Running);

            StateMachine.Configure(State.Running)
                        .Permit(Trigger.DataNotReady, State.WaitingForData)
                        .Permit(Trigger.Stop, State.WaitingForData)
                        .OnEntry(() =>
                                 {
                                     _hotKeyRegistrationIDs[0] = HotKeyManager.RegisterHotKey(Keys.F1,
                                                                                              KeyModifiers.Control
                                                                                              | KeyModifiers.Shift);
                                     _hotKeyRegistrationIDs[1] = HotKeyManager.RegisterHotKey(Keys.F2,
                                                                                              KeyModifiers.Control
                                                                                              | KeyModifiers.Shift);
                                     // The handler is attached only after both keys are registered
                                     // and is detached first on exit, so it only sees presses
                                     // while the keys exist.
                                     HotKeyManager.HotKeyPressed += OnHotKeyPressed;
                                 },
                                 "Registers the hot keys.")
                        .OnExit(() =>
                                {
                                    HotKeyManager.HotKeyPressed -= OnHotKeyPressed;
                                    // Only filled slots are unregistered; ToList turns the IDs
                                    // into a list so List.ForEach can pass each one to
                                    // UnregisterHotKey.
                                    _hotKeyRegistrationIDs
                                        .Where(id => id.HasValue)
                                        .Select(id => id!.Value)
                                        .ToList()
                                        .ForEach(HotKeyManager.UnregisterHotKey);
                                    // Clearing the slots keeps a later exit from unregistering IDs
                                    // that were already released.
                                    _hotKeyRegistrationIDs[0] = null;
                                    _hotKeyRegistrationIDs[1] = null;
                                },
                                "Unregisters the hot keys.");
        }

        #region System<HotKeySystem> overrides

        public override void SetUpConnectionsToOtherSystems()
        {
            base.SetUpConnectionsToOtherSystems();

            // Reacts to changes of the theme park flag, but only while the service runs:
            // WaitingForData counts as not running, so IsRunning would never let the data in.
            ServiceSystem.Communication.SubscribeAsync<Station, bool?>(true,
                                                                       station => station?.IsThemeParkModeEnabled,
                                                                       async _ =>
                                                                       {
                                                                           if (Singleton<ServiceSystem>.Instance.StateMachine.IsInState(ServiceSystem.State.Running))
                                                                           {
                                                                               await HandleDataStateAsync()
                                                                                   .ConfigureAwait(false);
                                                                           }
                                                                       });
        }

        #endregion

        public static void StartDesignatedGame(bool restartIfRunning = true)
        {
            // Blocks the calling thread until the station has been read.
            var station = ServiceSystem.Communication.GetAsync<Station>().GetAwaiter().GetResult();
            // The designated game is the Content of the first entry in the station's Content; a
            // null station or an empty list leaves game null and ends in the error below.
            var game = station?.Content.FirstOrDefault()?.Content;

            if (game == null)
            {
                Logger.Error(
                    "Can't start the designated game because there are no games assigned to this station or the assigned games aren't known yet.");
                return;
            }

            Logger.Trace("Starting {0}.", game);
            // The returned launch task is not awaited, so the method returns without waiting for
            // the launch.
            Singleton<AppLifetimeHandler>.Instance.LaunchAsync((Game)game, restartIfRunning);
        }

        #region System<HotKeySystem> implementation

        /// <summary>
        /// Evaluates the current flag once at start, so the hot keys match the station without
        /// waiting for a change notification.
        /// </summary>
        protected override Task DoStartAsync() => HandleDataStateAsync();

        #endregion

        private async Task HandleDataStateAsync()
        {
            var station = await ServiceSystem.Communication.GetAsync<Station>().ConfigureAwait(false);
            // Only an explicit true counts as ready; a null station or a null flag counts as not
            // ready.
            bool isDataReady = station?.IsThemeParkModeEnabled == true;

            // Only waiting while ready, or running while not ready, needs a transition; e.g.
            // running with the flag true gives false != true and returns at once.
            if (StateMachine.IsInState(State.WaitingForData) != isDataReady)
            {
                return;
            }

            // Ignored while waiting; while running it returns to WaitingForData, and that exit
            // from Running unregisters the keys.
            await StateMachine.FireAsync(Trigger.DataNotReady).ConfigureAwait(false);

            if (isDataReady)
            {
                // Reached only from WaitingForData, so this enters Running and registers the keys.
                await StateMachine.FireAsync(Trigger.DataReady).ConfigureAwait(false);
            }
        }

        private static async void OnHotKeyPressed(object? sender, HotKeyEventArgs eventArgs)
        {
            // Both keys share the same modifiers, so only the key is checked; any other key is
            // ignored, and both launches restart a game that is already running.
            switch (eventArgs.Key)
            {
                case Keys.F1:
                    StartDesignatedGame();
                    break;
                case Keys.F2:
                {
                    var station = await ServiceSystem.Communication.GetAsync<Station>().ConfigureAwait(false);
                    var game = station?.GetHomeApp();
                    Logger.Trace("Starting {0}.", game);
                    Singleton<AppLifetimeHandler>.Instance.LaunchAsync(game, true);
                    break;
                }
            }
        }
    }
}
