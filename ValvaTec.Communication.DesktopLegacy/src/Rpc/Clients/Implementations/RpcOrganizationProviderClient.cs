using System.Threading;
using System.Threading.Tasks;
using ValvaTec.Communication.DesktopLegacy.Rpc.Clients.Interfaces;
using ValvaTec.Communication.DesktopLegacy.Rpc.Models;

namespace ValvaTec.Communication.DesktopLegacy.Rpc.Clients.Implementations
{
	/// <summary>
	/// Fetches the organization through the server's GetOrganizationAsync; pushed changes go
	/// through the base's OnChangedAsync.
	/// </summary>
	public sealed class RpcOrganizationProviderClient : RpcValueProviderClient<RpcOrganization>, IRpcOrganizationClient
	{
		public Task OnOrganizationChangedAsync(RpcOrganization organization) => OnChangedAsync(organization);

		protected override Task<RpcOrganization> GetAsync(IRpcServer rpcServer, CancellationToken cancellationToken) =>
			rpcServer.GetOrganizationAsync(cancellationToken);
	}
}
