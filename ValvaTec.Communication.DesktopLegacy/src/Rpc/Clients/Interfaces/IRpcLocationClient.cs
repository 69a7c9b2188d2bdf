using System.Threading.Tasks;
using ValvaTec.Communication.DesktopLegacy.Rpc.Models;

namespace ValvaTec.Communication.DesktopLegacy.Rpc.Clients.Interfaces
{
	/// <summary>
	/// Pushed by the service when the location changes.
	/// </summary>
	public interface IRpcLocationClient : IRpcClient
	{
		Task OnLocationChangedAsync(RpcLocation location);
	}
}
