using SOLBETEC.Service.Data;

namespace SOLBETEC.Service.Extensions
{
	internal static class LaunchResultExtensions
	{
		/// <summary>
		/// A launch succeeded when the app started or already ran.
		/// </summary>
		public static bool IsSuccessful(this LaunchResult launchResult) =>
			launchResult == LaunchResult.Started || launchResult == LaunchResult.AlreadyRunning;
	}
}
