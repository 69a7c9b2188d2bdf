using System.Threading.Tasks;
using ValvaTec.Communication.DesktopLegacy.Rpc.Models;

namespace ValvaTec.Communication.DesktopLegacy.Rpc.Clients.Interfaces
{
	/// <summary>
	/// Pushed by the service when the station changes.
	/// </summary>
	public interface IRpcStationClient : IRpcClient
	{
		Task OnStationChangedAsync(RpcStation station);
	}
}
