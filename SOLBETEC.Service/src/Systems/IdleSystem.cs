/*
 * Provides the shared idle-detection base: a state machine over Unstarted, Idle and InUse whose
 * triggers cover start and stop, OpenVR connection changes, headset movement, timeouts and forced
 * idle toggles. It hooks CheckForIdleAsync to OpenVRSystem's Polled event and mirrors OpenVR
 * connection transitions into its own triggers.
 */
using System;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using SOLBETEC.Service.Utilities;

namespace SOLBETEC.Service.Systems
{
    internal abstract partial class IdleSystem<TSelf> : System<IdleSystem<TSelf>.State, IdleSystem<TSelf>.Trigger, TSelf>,
        IIdleSystem
        where TSelf : IdleSystem<TSelf>
    {
        public enum State
        {
            Unstarted = 0,
            Idle,
            InUse
        }

        public enum Trigger
        {
            Start = 0,
            OpenVRConnected,
            OpenVRDisconnected,
            HeadsetMoved,
            TimeoutCompleted,
            ForceOnIdle,
            ForceOffIdle,
            Stop
        }

        private const float MovementThreshold = 0.01f;

        private CancellationTokenSource _timeoutCheckCancellationTokenSource;
        private Vector3 _lastPosition;

        public override string Name { get; }

        public override void SetUpConnectionsToOtherSystems()
        {
            base.SetUpConnectionsToOtherSystems();

            // ReSharper disable once AssignNullToNotNullAttribute
            // ReSharper disable once PossibleNullReferenceException
            OpenVRSystem openVRSystem = Singleton<OpenVRSystem>.Instance;

            // ReSharper disable once AssignNullToNotNullAttribute
            openVRSystem.Polled += CheckForIdleAsync;

            // ReSharper disable once PossibleNullReferenceException
            // ReSharper disable once AssignNullToNotNullAttribute
            openVRSystem.StateMachine.OnTransitionedAsync(async transition =>
            {
                // Transitions caused by Failed are not forwarded; any other transition counts as
                // connected only when it lands in Connected, and as disconnected otherwise.
                if (transition.Trigger != OpenVRSystem.Trigger.Failed)
                {
                    await StateMachine.FireAsync(transition.Destination == OpenVRSystem.State.Connected
                            ? Trigger.OpenVRConnected
                            : Trigger.OpenVRDisconnected)
                        .ConfigureAwait(false);
                }
            });
        }

        /// <summary>
        /// True fires ForceOnIdle and false fires ForceOffIdle; IdleModeSystem reports an exit from
        /// Idle caused by ForceOffIdle as IdleForcefullyStopped.
        /// </summary>
        public Task ForceSetAsync(bool state)
        {
            return StateMachine.FireAsync(state ? Trigger.ForceOnIdle : Trigger.ForceOffIdle);
        }

        protected override Task DoStartAsync()
        {
            return StateMachine.FireAsync(Trigger.Start);
        }
    }
}
