using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SOLBETEC.FixedOpenVRInterop.Native;
using SOLBETEC.Service.Commands;
using Stateless;

namespace SOLBETEC.Service.Systems
{
    /// <summary>
    /// Keeps the connection to the OpenVR runtime: it connects while started, retries after a
    /// failed attempt, and while connected polls OpenVR, raising EventPolled for each event and
    /// then Polled once per poll. A quit event from the runtime disconnects.
    /// </summary>
    internal sealed class OpenVRSystem : System<OpenVRSystem.State, OpenVRSystem.Trigger, OpenVRSystem>
    {
        public enum State
        {
            Unstarted,
            Disconnected,
            Connected
        }

        public enum Trigger
        {
            Start,
            Connect,
            Failed,
            Disconnect,
            Stop
        }

        private static readonly TimeSpan _pollInterval = TimeSpan.FromMilliseconds(100);
        private static readonly TimeSpan _connectRetryInterval = TimeSpan.FromSeconds(2);

        private CancellationTokenSource _loopCancellationTokenSource;
        private EVRInitError _previousInitError;

        public event EventHandler Polled;
        public event EventHandler<VREvent_t> EventPolled;

        public override string Name { get; } = "OpenVR";

        private OpenVRSystem() : base(new StateMachine<State, Trigger>(State.Unstarted), Trigger.Stop)
        {
            StateMachine.Configure(State.Unstarted)
                        .Ignore(Trigger.Connect)
                        .Ignore(Trigger.Failed)
                        .Ignore(Trigger.Disconnect)
                        .Ignore(Trigger.Stop)
                        .Permit(Trigger.Start, State.Disconnected)
                        .OnEntry(() =>
                                 {
                                     _loopCancellationTokenSource?.Cancel();
                                     _loopCancellationTokenSource = null;
                                     OpenVR.Shutdown();
                                 }, "Stops the loop and disconnects from OpenVR.");

            // A failed attempt re-enters this state, so listeners can tell it from a disconnect.
            StateMachine.Configure(State.Disconnected)
                        .Ignore(Trigger.Disconnect)
                        .PermitReentry(Trigger.Failed)
                        .Permit(Trigger.Connect, State.Connected)
                        .Permit(Trigger.Stop, State.Unstarted)
                        .OnEntryFrom(Trigger.Start, () =>
                                     {
                                         _loopCancellationTokenSource = new CancellationTokenSource();
                                         var cancellationToken = _loopCancellationTokenSource.Token;
                                         Task.Run(() => RunLoopAsync(cancellationToken));
                                     }, "Starts the loop that connects to and polls OpenVR.");

            StateMachine.Configure(State.Connected)
                        .Ignore(Trigger.Connect)
                        .Ignore(Trigger.Failed)
                        .Permit(Trigger.Disconnect, State.Disconnected)
                        .Permit(Trigger.Stop, State.Unstarted)
                        .OnExit(() => OpenVR.Shutdown(), "Disconnects from OpenVR.");
        }

        /// <summary>
        /// Starts SteamVR unless OpenVR is connected; true once it is connected.
        /// </summary>
        public async Task<bool> StartSteamVRIfNeededAsync()
        {
            if (StateMachine.IsInState(State.Connected))
            {
                return true;
            }

            switch (HandleSteamVR.GetState())
            {
                case HandleSteamVR.SteamVRState.NotInstalled:
                    Logger.Error("Can't start SteamVR because it isn't installed.");
                    return false;
                case HandleSteamVR.SteamVRState.Unresponsive:
                    Logger.Warn("Restarting SteamVR because it isn't responding.");
                    await HandleSteamVR.StopAsync().ConfigureAwait(false);
                    break;
            }

            return await HandleSteamVR.StartAsync().ConfigureAwait(false);
        }

        protected override Task DoStartAsync() => StateMachine.FireAsync(Trigger.Start);

        private async Task RunLoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    if (StateMachine.IsInState(State.Connected))
                    {
                        await PollAsync().ConfigureAwait(false);
                    }
                    else
                    {
                        await TryConnectAsync().ConfigureAwait(false);
                    }
                }
                catch (Exception exception)
                {
                    Logger.Error(exception, "Tried polling OpenVR.");
                }

                try
                {
                    await Task.Delay(StateMachine.IsInState(State.Connected) ? _pollInterval : _connectRetryInterval, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }

        private async Task TryConnectAsync()
        {
            var error = EVRInitError.VRInitError_None;
            OpenVR.Init(ref error, EVRApplicationType.VRApplication_Overlay);

            if (error == EVRInitError.VRInitError_None)
            {
                _previousInitError = error;
                Logger.Info("Connected to OpenVR.");
                await StateMachine.FireAsync(Trigger.Connect).ConfigureAwait(false);
                return;
            }

            // Each attempt fails the same way while SteamVR is off, so only a new error is logged.
            if (error != _previousInitError)
            {
                Logger.Info("Couldn't connect to OpenVR: {Error}", error);
            }
            _previousInitError = error;
            await StateMachine.FireAsync(Trigger.Failed).ConfigureAwait(false);
        }

        private async Task PollAsync()
        {
            var system = OpenVR.System;
            if (system == null)
            {
                await StateMachine.FireAsync(Trigger.Disconnect).ConfigureAwait(false);
                return;
            }

            var vrEvent = new VREvent_t();
            var eventSize = (uint)Marshal.SizeOf(typeof(VREvent_t));
            while (system.PollNextEvent(ref vrEvent, eventSize))
            {
                if ((EVREventType)vrEvent.eventType == EVREventType.VREvent_Quit)
                {
                    Logger.Info("OpenVR is quitting.");
                    system.AcknowledgeQuit_Exiting();
                    await StateMachine.FireAsync(Trigger.Disconnect).ConfigureAwait(false);
                    return;
                }

                EventPolled?.Invoke(this, vrEvent);
            }

            Polled?.Invoke(this, EventArgs.Empty);
        }
    }
}
