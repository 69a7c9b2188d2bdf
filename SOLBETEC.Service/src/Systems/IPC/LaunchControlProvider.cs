/*
 * Launches content by uuid through the app lifetime handler, blocking until the launch finishes,
 * and returns the result as text.
 */
using SOLBETEC.IPC;
using SOLBETEC.Service.Utilities;

namespace SOLBETEC.Service.Systems.IPC
{
    internal sealed class LaunchControlProvider : ILaunchControlProvider
    {
        public string StartContent(string uuid, bool restartIfRunning)
        {
            return Singleton<AppLifetimeHandler>.Instance.LaunchAsync(uuid, restartIfRunning).GetAwaiter().GetResult().ToString();
        }
    }
}
