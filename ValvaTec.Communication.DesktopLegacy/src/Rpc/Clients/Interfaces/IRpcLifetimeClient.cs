using System.Threading.Tasks;

namespace ValvaTec.Communication.DesktopLegacy.Rpc.Clients.Interfaces
{
	/// <summary>
	/// Called by the service when it stops; the companion program ends.
	/// </summary>
	public interface IRpcLifetimeClient : IRpcClient
	{
		Task ShutDownAsync();
	}
}
