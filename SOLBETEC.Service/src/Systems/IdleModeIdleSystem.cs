/*
 * An idle system whose timeout comes from the IdleModeTimeout launch argument, with false passed
 * as its second base argument.
 */
using SOLBETEC.Service.Data;

namespace SOLBETEC.Service.Systems
{
    internal sealed class IdleModeIdleSystem : IdleSystem<IdleModeIdleSystem>
    {
        private IdleModeIdleSystem()
            : base(LaunchArguments.TimeSpans[LaunchArguments.TimeSpanArgument.IdleModeTimeout], false)
        {
        }
    }
}
