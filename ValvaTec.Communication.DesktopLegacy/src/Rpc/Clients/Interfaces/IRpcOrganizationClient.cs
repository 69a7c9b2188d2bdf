using System.Threading.Tasks;
using ValvaTec.Communication.DesktopLegacy.Rpc.Models;

namespace ValvaTec.Communication.DesktopLegacy.Rpc.Clients.Interfaces
{
	/// <summary>
	/// Pushed by the service when the organization changes.
	/// </summary>
	public interface IRpcOrganizationClient : IRpcClient
	{
		Task OnOrganizationChangedAsync(RpcOrganization organization);
	}
}
