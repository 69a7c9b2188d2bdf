using System.Threading;
using System.Threading.Tasks;
using ValvaTec.Communication.DesktopLegacy.Rpc.Clients.Interfaces;
using ValvaTec.Communication.DesktopLegacy.Rpc.Models;

namespace ValvaTec.Communication.DesktopLegacy.Rpc.Clients.Implementations
{
	/// <summary>
	/// Fetches the experience through the server's GetExperienceAsync; pushed changes go through
	/// the base's OnChangedAsync.
	/// </summary>
	public sealed class RpcExperienceProviderClient : RpcValueProviderClient<RpcExperience>, IRpcExperienceClient
	{
		public Task OnExperienceChangedAsync(RpcExperience experience) => OnChangedAsync(experience);

		protected override Task<RpcExperience> GetAsync(IRpcServer rpcServer, CancellationToken cancellationToken) =>
			rpcServer.GetExperienceAsync(cancellationToken);
	}
}
