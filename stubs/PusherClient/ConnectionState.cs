// Working replacement of the PusherClient library (Pusher websocket protocol client), only the members part 001 calls.
using System;

namespace PusherClient
{
	public enum ConnectionState
	{
		Initialized,
		Connecting,
		Connected,
		AlreadyConnected,
		ConnectionFailed,
		Disconnecting,
		Disconnected,
		WaitingToReconnect,
		NotConnected,
		DisconnectionFailed
	}

	public class PusherException : Exception
	{
		public int Code { get; }

		public PusherException(string message, int code) : base(message)
		{
			Code = code;
		}
	}
}
