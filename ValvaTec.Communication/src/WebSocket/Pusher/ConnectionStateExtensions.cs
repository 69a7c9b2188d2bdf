/*
 * Counts both Connected and AlreadyConnected as connected; every other Pusher connection state
 * counts as not connected.
 */
using PusherClient;

namespace ValvaTec.Communication.WebSocket.Pusher
{
	internal static class ConnectionStateExtensions
	{
		public static bool IsConnected(this ConnectionState connectionState)
		{
			return connectionState == ConnectionState.Connected || connectionState == ConnectionState.AlreadyConnected;
		}
	}
}
