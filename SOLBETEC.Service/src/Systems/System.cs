/*
 * Serves as the base of every system: it wraps a Stateless machine whose initial state also counts
 * as stopped, so a system is running whenever it has left that state. StartAsync calls the
 * subclass's DoStartAsync only when stopped, and StopAsync fires the stop trigger only when
 * running. Both log exceptions instead of throwing them. Every transition is logged at trace
 * level, and unhandled triggers are logged as errors instead of being thrown, which leaves the
 * state unchanged.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using Stateless;
using SOLBETEC.Service.Utilities;

namespace SOLBETEC.Service.Systems
{
    internal abstract class System<TState, TTrigger, TSelf> : Singleton<TSelf>, ISystem where TSelf : System<TState, TTrigger, TSelf>
    {
        /// <summary>
        /// One logger per concrete system, named after its full type name.
        /// </summary>
        protected static readonly Logger Logger = LogManager.GetLogger(typeof(TSelf).FullName);

        /// <summary>
        /// Raised by subclasses through OnStateAdditionChanged.
        /// </summary>
        public event EventHandler StateAdditionChanged;

        public readonly StateMachine<TState, TTrigger> StateMachine;

        private readonly TState _initialState;
        private readonly TTrigger _stopTrigger;

        public bool IsRunning => !StateMachine.IsInState(_initialState);

        /// <summary>
        /// Null by default, which selects the plain trace message.
        /// </summary>
        public virtual string StateAddition { get; }

        /// <summary>
        /// Removes every "System" from the type name before splitting it, so "OverlaySystem"
        /// becomes "Overlay".
        /// </summary>
        public virtual string Name { get; } = typeof(TSelf).Name.Replace("System", string.Empty).SplitCamelCase();

        protected System(StateMachine<TState, TTrigger> stateMachine, TTrigger stopTrigger)
        {
            StateMachine = stateMachine;
            // The state at construction becomes the stopped state that IsRunning and StopAsync
            // rely on.
            _initialState = stateMachine.State;
            _stopTrigger = stopTrigger;
            stateMachine.OnTransitioned(transition =>
            {
                if (StateAddition == null)
                {
                    Logger.Trace("Transitioned: {source} -[{trigger}]-> {destination}", transition.Source.ToString(), transition.Trigger.ToString(), transition.Destination.ToString());
                }
                else
                {
                    Logger.Trace("Transitioned: {source} -[{trigger}]-> {destination}{stateAddition}",
                                 transition.Source.ToString(),
                                 transition.Trigger.ToString(),
                                 transition.Destination.ToString(),
                                 " " + StateAddition);
                }
            });
            // Setting this handler replaces Stateless's default exception, so an unhandled trigger
            // is only logged, with the unmet guard descriptions when there are any.
            stateMachine.OnUnhandledTrigger((state, trigger, unmetGuardConditions) =>
            {
                Exception exception;
                if (unmetGuardConditions != null && unmetGuardConditions.Any())
                {
                    exception = new InvalidOperationException(string.Format(StateMachineResources.NoTransitionsUnmetGuardConditions, trigger, state, string.Join(", ", unmetGuardConditions)));
                }
                else
                {
                    exception = new InvalidOperationException(string.Format(StateMachineResources.NoTransitionsPermitted, trigger, state));
                }
                Logger.Error(exception, "An unhandled trigger was fired.");
            });
        }

        /// <summary>
        /// Subclasses call this base first and then wire their links to other systems.
        /// </summary>
        public virtual void SetUpConnectionsToOtherSystems()
        {
        }

        public async Task StartAsync()
        {
            if (IsRunning)
            {
                return;
            }

            try
            {
                await DoStartAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Tried starting.");
            }
        }

        public async Task StopAsync()
        {
            if (!IsRunning)
            {
                return;
            }

            try
            {
                await StateMachine.FireAsync(_stopTrigger).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Tried stopping.");
            }
        }

        protected void OnStateAdditionChanged()
        {
            StateAdditionChanged?.Invoke(this, EventArgs.Empty);
        }

        protected abstract Task DoStartAsync();
    }
}
