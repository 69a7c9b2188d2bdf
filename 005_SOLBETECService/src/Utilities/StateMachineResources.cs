namespace SOLBETEC.Service.Utilities
{
	/// <summary>
	/// The messages of the state machine's unhandled-trigger exceptions: {0} trigger, {1} state,
	/// {2} the unmet guard descriptions.
	/// </summary>
	internal static class StateMachineResources
	{
		public const string NoTransitionsPermitted = "No valid leaving transitions are permitted from state '{1}' for trigger '{0}'. Consider ignoring the trigger.";

		public const string NoTransitionsUnmetGuardConditions = "Trigger '{0}' is valid for transition from state '{1}' but a guard condition is not met. Guard descriptions: '{2}'.";
	}
}
