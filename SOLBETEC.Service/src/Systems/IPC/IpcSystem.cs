/*
 * Runs the IPC server as a two-state machine. Starting creates a Zyan TCP duplex host and
 * registers the four provider instances as its components; stopping disposes the host. The
 * providers are created together with the system, so their constructors' data subscriptions run
 * before the server starts. Their client callbacks are cleared whenever a client logs off or its
 * session is terminated.
 */
using System;
using System.Threading.Tasks;
using JetBrains.Annotations;
using SOLBETEC.IPC;
using SOLBETEC.IPC.Advertisements;
using SOLBETEC.Service.Commands;
using SOLBETEC.Service.Systems.IPC.Advertisements;
using Stateless;
using Zyan.Communication;
using Zyan.Communication.Protocols.Tcp;

// ReSharper disable HeuristicUnreachableCode
namespace SOLBETEC.Service.Systems.IPC
{
    internal sealed class IpcSystem : System<IpcSystem.State, IpcSystem.Trigger, IpcSystem>
    {
        /// <summary>
        /// These exact instances are registered with the host, so their state lives as long as this
        /// system.
        /// </summary>
        public readonly PanelInfoProvider PanelInfoProvider = new PanelInfoProvider();
        public readonly BillboardInfoProvider BillboardInfoProvider = new BillboardInfoProvider();
        public readonly AdvertisementsInfoProvider AdvertisementsInfoProvider = new AdvertisementsInfoProvider();
        public readonly LaunchControlProvider LaunchControlProvider = new LaunchControlProvider();

        [CanBeNull]
        private ZyanComponentHost _componentHost;

        private IpcSystem() : base(new StateMachine<State, Trigger>(State.Stopped), Trigger.Stop)
        {
            // A repeated Stop while stopped, or a repeated Start while running, is ignored rather
            // than rejected.
            StateMachine.Configure(State.Stopped)
                .Ignore(Trigger.Stop)
                .Permit(Trigger.Start, State.Running);

            StateMachine.Configure(State.Running)
                .Ignore(Trigger.Start)
                .Permit(Trigger.Stop, State.Stopped)
                .OnEntryAsync(async () =>
                {
                    try
                    {
                        _componentHost = new ZyanComponentHost(Configuration.HostName, new TcpDuplexServerProtocolSetup(Configuration.TcpPortNumber));
                    }
                    catch (Exception exception)
                    {
                        Logger.Warn(exception, "Tried to create Zyan component host. Trying again after ensuring single instance now...");
                        try
                        {
                            // After a failed host creation, runs the single-instance check and
                            // then retries once. If the retry also throws, the exception
                            // propagates out of the entry action.
                            await EnsureSingleServiceInstance.RunAsync().ConfigureAwait(false);
                        }
                        catch (Exception)
                        {
                            Logger.Error(exception, "Tried ensuring single instance after Zyan component host creation failed.");
                        }

                        _componentHost = new ZyanComponentHost(Configuration.HostName, new TcpDuplexServerProtocolSetup(Configuration.TcpPortNumber));
                    }

                    _componentHost.ClientLoggedOff += OnClientLoggedOffOrSessionTerminated;
                    _componentHost.ClientSessionTerminated += OnClientLoggedOffOrSessionTerminated;

                    _componentHost.RegisterComponent<IPanelInfoProvider, PanelInfoProvider>(PanelInfoProvider);
                    _componentHost.RegisterComponent<IBillboardInfoProvider, BillboardInfoProvider>(BillboardInfoProvider);
                    _componentHost.RegisterComponent<IAdvertisementsInfoProvider, AdvertisementsInfoProvider>(AdvertisementsInfoProvider);
                    _componentHost.RegisterComponent<ILaunchControlProvider, LaunchControlProvider>(LaunchControlProvider);
                }, "Starts the server.")
                .OnExit(() =>
                {
                    if (_componentHost == null)
                    {
                        return;
                    }

                    // The host is disposed before the handlers are detached. Clearing the field
                    // makes a later exit return early.
                    _componentHost.Dispose();
                    _componentHost.ClientSessionTerminated -= OnClientLoggedOffOrSessionTerminated;
                    _componentHost.ClientLoggedOff -= OnClientLoggedOffOrSessionTerminated;
                    _componentHost = null;
                }, "Stops the server.");
        }

        /// <summary>
        /// Clears the callbacks of the three notifying providers so later changes are not pushed to
        /// a client that has left. LaunchControlProvider holds no callbacks.
        /// </summary>
        private void OnClientLoggedOffOrSessionTerminated(object sender,  LoginEventArgs eventArgs)
        {
            PanelInfoProvider.ResetAllSubscriptions();
            BillboardInfoProvider.ResetAllSubscriptions();
            AdvertisementsInfoProvider.ResetAllSubscriptions();
        }

        /// <summary>
        /// Firing Start while already running is ignored by the configuration above.
        /// </summary>
        protected override Task DoStartAsync()
        {
            return StateMachine.FireAsync(Trigger.Start);
        }

        public enum State
        {
            Stopped,
            Running
        }

        public enum Trigger
        {
            Start,
            Stop
        }
    }
}
