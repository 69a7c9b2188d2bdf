using System.Threading.Tasks;
using ValvaTec.Communication.DesktopLegacy.Rpc.Models;

namespace ValvaTec.Communication.DesktopLegacy.Rpc.Clients.Interfaces
{
	/// <summary>
	/// Pushed by the service when the experience changes.
	/// </summary>
	public interface IRpcExperienceClient : IRpcClient
	{
		Task OnExperienceChangedAsync(RpcExperience experience);
	}
}
