using System.Threading.Tasks;

namespace SOLBETEC.Service.Systems
{
	internal sealed partial class AppLifetimeHandler
	{
		/// <summary>
		/// Stops waiting for the app that is launching: its wait ends with LaunchResult.Canceled
		/// and nothing counts as launching any more. An app that already started keeps running.
		/// </summary>
		public Task CancelLaunchAsync()
		{
			if (_launchingGame != null)
			{
				_logger.Info("Cancelling the launch of app {0}.", _launchingGame);
			}

			SetLaunchingGame(null);

			return Task.CompletedTask;
		}
	}
}
