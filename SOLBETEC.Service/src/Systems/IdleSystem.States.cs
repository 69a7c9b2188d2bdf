using System;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using SOLBETEC.FixedOpenVRInterop.Native;
using SOLBETEC.Service.Utilities;
using Stateless;
using Stateless.Reflection;

namespace SOLBETEC.Service.Systems
{
    /// <summary>
    /// The station is idle once the headset has not moved by more than the threshold for the
    /// timeout, or when idle is forced on; it is in use again when the headset moves or idle is
    /// forced off. While OpenVR is disconnected, no movement can be seen: a detector that counts
    /// that as idle is idle, any other stays in use without a timeout.
    /// </summary>
    internal abstract partial class IdleSystem<TSelf>
    {
        private readonly TimeSpan _timeout;
        private readonly bool _isIdleWhileOpenVRIsDisconnected;

        protected IdleSystem(TimeSpan timeout, bool isIdleWhileOpenVRIsDisconnected)
            : base(new StateMachine<State, Trigger>(State.Unstarted), Trigger.Stop)
        {
            _timeout = timeout;
            _isIdleWhileOpenVRIsDisconnected = isIdleWhileOpenVRIsDisconnected;
            Name = base.Name;

            StateMachine.Configure(State.Unstarted)
                        .Ignore(Trigger.OpenVRConnected)
                        .Ignore(Trigger.OpenVRDisconnected)
                        .Ignore(Trigger.HeadsetMoved)
                        .Ignore(Trigger.TimeoutCompleted)
                        .Ignore(Trigger.ForceOnIdle)
                        .Ignore(Trigger.ForceOffIdle)
                        .Ignore(Trigger.Stop)
                        .PermitDynamic(Trigger.Start,
                                       () => IsIdleWithoutOpenVR() ? State.Idle : State.InUse,
                                       "Checks whether the OpenVR connection is missing and that counts as idle.",
                                       new DynamicStateInfos
                                       {
                                           { State.Idle, "If OpenVR is disconnected and that counts as idle." },
                                           { State.InUse, "Otherwise." }
                                       });

            StateMachine.Configure(State.Idle)
                        .Ignore(Trigger.TimeoutCompleted)
                        .Ignore(Trigger.ForceOnIdle)
                        .Ignore(Trigger.OpenVRDisconnected)
                        .Permit(Trigger.OpenVRConnected, State.InUse)
                        .Permit(Trigger.HeadsetMoved, State.InUse)
                        .Permit(Trigger.ForceOffIdle, State.InUse)
                        .Permit(Trigger.Stop, State.Unstarted);

            StateMachine.Configure(State.InUse)
                        .InternalTransition(Trigger.HeadsetMoved, RestartTimeout)
                        .InternalTransition(Trigger.ForceOffIdle, RestartTimeout)
                        .InternalTransition(Trigger.OpenVRConnected, RestartTimeout)
                        .PermitDynamic(Trigger.OpenVRDisconnected,
                                       () => _isIdleWhileOpenVRIsDisconnected ? State.Idle : State.InUse,
                                       "Becomes idle if a missing OpenVR connection counts as idle, else stays in use without a timeout.",
                                       new DynamicStateInfos
                                       {
                                           { State.Idle, "If a missing OpenVR connection counts as idle." },
                                           { State.InUse, "Otherwise." }
                                       })
                        .Permit(Trigger.TimeoutCompleted, State.Idle)
                        .Permit(Trigger.ForceOnIdle, State.Idle)
                        .Permit(Trigger.Stop, State.Unstarted)
                        .OnEntry(RestartTimeout, "Starts the timeout while OpenVR is connected.")
                        .OnExit(CancelTimeout, "Cancels the timeout.");
        }

        private static bool IsOpenVRConnected => Singleton<OpenVRSystem>.Instance.StateMachine.IsInState(OpenVRSystem.State.Connected);

        private bool IsIdleWithoutOpenVR() => _isIdleWhileOpenVRIsDisconnected && !IsOpenVRConnected;

        /// <summary>
        /// Runs on every OpenVR poll: a headset that moved by more than the threshold since the
        /// last movement counts as moved.
        /// </summary>
        private async void CheckForIdleAsync(object sender, EventArgs eventArgs)
        {
            if (!IsRunning)
            {
                return;
            }

            try
            {
                var poses = new TrackedDevicePose_t[1];
                OpenVR.System?.GetDeviceToAbsoluteTrackingPose(ETrackingUniverseOrigin.TrackingUniverseStanding, 0, poses);
                if (!poses[0].bPoseIsValid)
                {
                    return;
                }

                var matrix = poses[0].mDeviceToAbsoluteTracking;
                var position = new Vector3(matrix.m3, matrix.m7, matrix.m11);
                if (Vector3.Distance(position, _lastPosition) <= MovementThreshold)
                {
                    return;
                }

                _lastPosition = position;
                await StateMachine.FireAsync(Trigger.HeadsetMoved).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Tried checking for idle.");
            }
        }

        private void RestartTimeout()
        {
            CancelTimeout();
            if (!IsOpenVRConnected)
            {
                return;
            }

            var cancellationTokenSource = new CancellationTokenSource();
            _timeoutCheckCancellationTokenSource = cancellationTokenSource;
            Task.Delay(_timeout, cancellationTokenSource.Token)
                .ContinueWith(async task =>
                              {
                                  if (!task.IsCanceled)
                                  {
                                      await StateMachine.FireAsync(Trigger.TimeoutCompleted).ConfigureAwait(false);
                                  }
                              }, TaskScheduler.Default);
        }

        private void CancelTimeout()
        {
            _timeoutCheckCancellationTokenSource?.Cancel();
            _timeoutCheckCancellationTokenSource = null;
        }
    }
}
