using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using ValvaTec.Communication.DesktopLegacy.Rpc.Clients.Interfaces;

namespace ValvaTec.Communication.DesktopLegacy.Rpc.Clients.Implementations
{
	public sealed class RpcLifetimeClient : IRpcLifetimeClient
	{
		private readonly IHostApplicationLifetime applicationLifetime;

		public RpcLifetimeClient(IHostApplicationLifetime applicationLifetime)
		{
			this.applicationLifetime = applicationLifetime;
		}

		/// <summary>
		/// Only signals the host to stop. The task is already complete when returned, so callers do
		/// not wait for the host to stop.
		/// </summary>
		public Task ShutDownAsync()
		{
			applicationLifetime.StopApplication();
			return Task.CompletedTask;
		}
	}
}
