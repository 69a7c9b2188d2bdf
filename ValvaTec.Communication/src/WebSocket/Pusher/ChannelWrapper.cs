/*
 * Adapts a PusherClient Channel to IChannel by passing each bind, unsubscribe and unbind-all call
 * straight through to the wrapped channel.
 */
using System;
using PusherClient;

namespace ValvaTec.Communication.WebSocket.Pusher
{
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	internal sealed class ChannelWrapper : IChannel
    {
		private readonly Channel _channel;

		public ChannelWrapper(Channel channel)
		{
			_channel = channel;
		}

		public void Bind(string eventName, Action<dynamic> listener)
		{
			_channel.Bind(eventName, listener);
		}

		public void Unsubscribe()
		{
			_channel.Unsubscribe();
		}

		public void UnbindAll()
		{
			_channel.UnbindAll();
		}
	}
}
