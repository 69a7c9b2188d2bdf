/*
 * Sets up an IdleSystem whose timeout is the CdsTimeout launch-argument time span, passing true to
 * the base constructor.
 */
using SOLBETEC.Service.Data;

namespace SOLBETEC.Service.Systems.ContentDistribution
{
    internal sealed class ContentDistributionIdleSystem : IdleSystem<ContentDistributionIdleSystem>
    {
        private ContentDistributionIdleSystem() : base(LaunchArguments.TimeSpans[LaunchArguments.TimeSpanArgument.CdsTimeout], true) {}
    }
}
