/*
 * Keeps the station UI shown inside the OpenVR dashboard in step with the station's settings and
 * the UI visibility lock, and mirrors the result in a two-level state machine. Transitions of the
 * OpenVR system are turned into connect and disconnect triggers. Once connected, the machine sits
 * in DashboardHidden or its substate DashboardVisible, and while in either it handles each OpenVR
 * poll. Each poll reads the lock, the organization and the station, may change the UI's dashboard
 * flag, and then fires DashboardShown or DashboardHidden so the state matches that flag.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Stateless;
using Stateless.Reflection;
using SOLBETEC.FixedOpenVRInterop.Native;
using SOLBETEC.Service.Systems.StationUI;
using SOLBETEC.Service.Utilities;
using ValvaTec.Communication.Data.Models;

namespace SOLBETEC.Service.Systems
{
    internal sealed class OverlaySystem : System<OverlaySystem.State, OverlaySystem.Trigger, OverlaySystem>
    {
        public enum State
        {
            WaitingForOpenVRConnection,
            DashboardHidden,
            DashboardVisible,
        }
        
        public enum Trigger
        {
            OpenVRConnected,
            OpenVRDisconnected,
            DashboardShown,
            DashboardHidden,
            Stop,
        }

        /// <summary>
        /// WaitingForOpenVRConnection is the initial state, which the base class treats as stopped;
        /// the base fires Stop to return to it.
        /// </summary>
        private OverlaySystem() : base(new StateMachine<State, Trigger>(State.WaitingForOpenVRConnection), Trigger.Stop)
        {
            // Ignoring the other triggers keeps them away from the base class's unhandled-trigger
            // error log. OpenVRConnected picks its target by asking OpenVR whether the dashboard
            // is open right now; a null Overlay counts as hidden.
            StateMachine.Configure(State.WaitingForOpenVRConnection)
                        .Ignore(Trigger.OpenVRDisconnected)
                        .Ignore(Trigger.DashboardShown)
                        .Ignore(Trigger.DashboardHidden)
                        .Ignore(Trigger.Stop)
                        .PermitDynamic(Trigger.OpenVRConnected,
                                       () => OpenVR.Overlay?.IsDashboardVisible() == true ? State.DashboardVisible : State.DashboardHidden,
                                       "Checks whether the dashboard is currently visible and transitions the system to the appropriate state.",
                                       new DynamicStateInfos
                                       {
                                           { State.DashboardVisible, "If the dashboard is visible." },
                                           { State.DashboardHidden, "If the dashboard is hidden." },
                                       });
            // Leaving for WaitingForOpenVRConnection, through either a disconnect or Stop, exits
            // this state and so removes the poll handler.
            StateMachine.Configure(State.DashboardHidden)
                        .Ignore(Trigger.OpenVRConnected)
                        .Ignore(Trigger.DashboardHidden)
                        .Permit(Trigger.OpenVRDisconnected, State.WaitingForOpenVRConnection)
                        .Permit(Trigger.DashboardShown, State.DashboardVisible)
                        .Permit(Trigger.Stop, State.WaitingForOpenVRConnection)
                        .OnEntry(() => Singleton<OpenVRSystem>.Instance.Polled += HandleDashboardVisibility,
                                 "Subscribes to the OpenVR polling loop to handle dashboard visibility.")
                        .OnExit(() => Singleton<OpenVRSystem>.Instance.Polled -= HandleDashboardVisibility,
                                "Unsubscribes from the OpenVR polling loop to stop handling dashboard visibility.");
            // Because DashboardVisible is a substate, a move from DashboardHidden into it does not
            // exit DashboardHidden, so the poll handler stays subscribed while either state is
            // active. It inherits the superstate's disconnect and Stop transitions.
            StateMachine.Configure(State.DashboardVisible)
                        .SubstateOf(State.DashboardHidden)
                        .Permit(Trigger.DashboardHidden, State.DashboardHidden);
        }

        public override void SetUpConnectionsToOtherSystems()
        {
            base.SetUpConnectionsToOtherSystems();

            // Every OpenVR transition fires a trigger; any destination other than Connected counts
            // as a disconnect.
            Singleton<OpenVRSystem>.Instance.StateMachine.OnTransitionedAsync(transition =>
            {
                return StateMachine.FireAsync(transition.Destination == OpenVRSystem.State.Connected ? Trigger.OpenVRConnected : Trigger.OpenVRDisconnected);
            });
        }
        
        /// <summary>
        /// Seeds the connection status from OpenVR's current state. If OpenVR is in neither checked
        /// state, nothing fires and the machine keeps waiting.
        /// </summary>
        protected override async Task DoStartAsync()
        {
            var openVrStateMachine = Singleton<OpenVRSystem>.Instance.StateMachine;

            if (openVrStateMachine.IsInState(OpenVRSystem.State.Connected))
            {
                await StateMachine.FireAsync(Trigger.OpenVRConnected).ConfigureAwait(false);
            }
            else if (openVrStateMachine.IsInState(OpenVRSystem.State.Disconnected))
            {
                await StateMachine.FireAsync(Trigger.OpenVRDisconnected).ConfigureAwait(false);
            }
        }

        private void HandleDashboardVisibility(object sender, EventArgs eventArgs)
        {
            var stationUiSystem = Singleton<StationUiSystem>.Instance;

            // Null means the UI's dashboard flag is left as it is.
            bool? changeIsUiVisibleInsideDashboardTo = null;

            var uiVisibilityLockTargetState = stationUiSystem.UiVisibilityLockTargetState;
            // A hide lock (false) always applies. A show lock (true) applies only while the scene
            // app is rendering, so with lock true and no rendering the value stays null.
            if (uiVisibilityLockTargetState.HasValue &&
                (!uiVisibilityLockTargetState.Value || Singleton<OpenVRSceneAppSystem>.Instance.StateMachine.IsInState(OpenVRSceneAppSystem.State.Rendering)))
            {
                changeIsUiVisibleInsideDashboardTo = uiVisibilityLockTargetState;
            }

            // True only when the dashboard is open and the UI is not already shown in it.
            bool shouldShowDashboardContentForStation = OpenVR.Overlay?.IsDashboardVisible() == true && !stationUiSystem.IsUiVisibleInDashboard;

            // Both records are read synchronously on each poll. Either may be null, and every
            // check below treats null as no match.
            var organization = ServiceSystem.Communication.GetAsync<Organization>().GetAwaiter().GetResult();

            var station = ServiceSystem.Communication.GetAsync<Station>().GetAwaiter().GetResult();

            // Forces the UI into the open dashboard when restrictions are on, the organization is
            // not content-only, and the default dashboard elements are off, unless a "hide" lock
            // applies. A null organization never matches.
            if (shouldShowDashboardContentForStation && changeIsUiVisibleInsideDashboardTo != false &&
                station?.AreOverlayRestrictionsEnabled == true &&
                organization is { HasAccessToContentOnly: false } &&
                station?.AreDefaultDashboardElementsEnabled == false)
            {
                changeIsUiVisibleInsideDashboardTo = true;
            }

            // Enabled default dashboard elements cancel any decision made above, including one
            // from the lock.
            if (station?.AreDefaultDashboardElementsEnabled == true)
            {
                changeIsUiVisibleInsideDashboardTo = null;
            }

            // Maintenance mode freezes the flag; a null station counts as not in maintenance.
            // Example: lock unset, dashboard open, UI hidden, restrictions on, organization not
            // content-only, defaults off and no maintenance, so the flag becomes true.
            if (changeIsUiVisibleInsideDashboardTo.HasValue && station?.IsMaintenanceModeEnabled != true)
            {
                stationUiSystem.IsUiVisibleInDashboard = changeIsUiVisibleInsideDashboardTo.Value;
            }
            
            // The state follows the flag even when this poll left the flag unchanged, so a change
            // made elsewhere is picked up on the next poll.
            if (stationUiSystem.IsUiVisibleInDashboard != StateMachine.IsInState(State.DashboardVisible))
            {
                StateMachine.FireAsync(stationUiSystem.IsUiVisibleInDashboard ? Trigger.DashboardShown : Trigger.DashboardHidden).GetAwaiter().GetResult();
            }
        }
    }
}
