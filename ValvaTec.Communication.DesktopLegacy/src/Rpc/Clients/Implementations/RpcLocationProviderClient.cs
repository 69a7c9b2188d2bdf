using System.Threading;
using System.Threading.Tasks;
using ValvaTec.Communication.DesktopLegacy.Rpc.Clients.Interfaces;
using ValvaTec.Communication.DesktopLegacy.Rpc.Models;

namespace ValvaTec.Communication.DesktopLegacy.Rpc.Clients.Implementations
{
	/// <summary>
	/// Fetches the location through the server's GetLocationAsync; pushed changes go through the
	/// base's OnChangedAsync.
	/// </summary>
	public sealed class RpcLocationProviderClient : RpcValueProviderClient<RpcLocation>, IRpcLocationClient
	{
		public Task OnLocationChangedAsync(RpcLocation location) => OnChangedAsync(location);

		protected override Task<RpcLocation> GetAsync(IRpcServer rpcServer, CancellationToken cancellationToken) =>
			rpcServer.GetLocationAsync(cancellationToken);
	}
}
