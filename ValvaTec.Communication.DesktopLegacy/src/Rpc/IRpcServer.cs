using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValvaTec.Communication.DesktopLegacy.Rpc.Models;

namespace ValvaTec.Communication.DesktopLegacy.Rpc
{
	/// <summary>
	/// The methods the service serves to its companion; each getter gives null while the service
	/// has no such model yet.
	/// </summary>
	public interface IRpcServer
	{
		Task<RpcStation> GetStationAsync(CancellationToken cancellationToken);

		Task<RpcExperience> GetExperienceAsync(CancellationToken cancellationToken);

		Task<RpcOrganization> GetOrganizationAsync(CancellationToken cancellationToken);

		Task<RpcLocation> GetLocationAsync(CancellationToken cancellationToken);

		Task<IReadOnlyCollection<RpcContentInfo>> GetLegacyContentInfosAsync(CancellationToken cancellationToken);

		Task<string> GetSessionIdentifierAsync(CancellationToken cancellationToken);
	}
}
