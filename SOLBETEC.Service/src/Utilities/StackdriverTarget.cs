using Google.Cloud.Logging.NLog;
using NLog.Targets;

namespace SOLBETEC.Service.Utilities
{
	/// <summary>
	/// The cloud log target of one run; the identifier given names this run's target.
	/// </summary>
	[Target("Stackdriver")]
	internal sealed class StackdriverTarget : GoogleStackdriverTarget
	{
		public StackdriverTarget(string identifier)
		{
			Name = identifier;
		}
	}
}
