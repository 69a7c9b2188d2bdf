using System.Threading.Tasks;
using System.Collections.Generic;
using ValvaTec.Communication.DesktopLegacy.Rpc.Models;

namespace ValvaTec.Communication.DesktopLegacy.Rpc.Clients.Interfaces
{
	/// <summary>
	/// Pushed by the service with the full list of content infos whenever the station's titles change.
	/// </summary>
	public interface IRpcContentInfosClient : IRpcClient
	{
		Task OnLegacyContentInfosChangedAsync(IReadOnlyCollection<RpcContentInfo> contentInfos);
	}
}
