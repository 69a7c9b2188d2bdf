using System.Threading;
using System.Threading.Tasks;
using ValvaTec.Communication.DesktopLegacy.Rpc.Clients.Interfaces;
using ValvaTec.Communication.DesktopLegacy.Rpc.Models;

namespace ValvaTec.Communication.DesktopLegacy.Rpc.Clients.Implementations
{
	/// <summary>
	/// Fetches the station through the server's GetStationAsync; pushed changes go through the
	/// base's OnChangedAsync.
	/// </summary>
	public sealed class RpcStationProviderClient : RpcValueProviderClient<RpcStation>, IRpcStationClient
	{
		public Task OnStationChangedAsync(RpcStation station) => OnChangedAsync(station);

		protected override Task<RpcStation> GetAsync(IRpcServer rpcServer, CancellationToken cancellationToken) =>
			rpcServer.GetStationAsync(cancellationToken);
	}
}
