/*
 * Holds one Pusher client at a time and shares the injected authorizer with it. ConnectAsync first
 * closes any earlier client, then builds an encrypted client from the configuration. It points the
 * authorizer at the auth endpoint, token and broadcaster, and then connects. DisconnectAsync
 * always clears the client, so SubscribeAsync works only between a connect and a disconnect.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PusherClient;
using ValvaTec.Communication.Data.Models;

namespace ValvaTec.Communication.WebSocket.Pusher
{
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	internal sealed class PusherClientWrapper : IPusherClient
	{
		private readonly IAuthorizer _authorizer;
		private PusherClient.Pusher _client;

		public PusherClientWrapper(IAuthorizer authorizer)
		{
			_authorizer = authorizer;
		}

		public void Dispose()
		{
			// The connection is closed before the authorizer it uses is disposed.
			DisconnectAsync().GetAwaiter().GetResult();
			_authorizer.Dispose();
		}

		public async Task<ConnectionState> ConnectAsync(PusherConfiguration configuration, AuthenticationToken token, CancellationToken cancellationToken)
		{
			if (_client != null)
			{
				await DisconnectAsync().ConfigureAwait(false);
			}

			_client = new PusherClient.Pusher(configuration.Key, new PusherOptions { Encrypted = true, Host = configuration.Host, Authorizer = _authorizer, DefaultActivityTimeout = 30 });
			// The authorizer is set up after the client is built but before it connects, so
			// channel authorizations made on this connection use these values.
			_authorizer.EndPoint = new Uri(configuration.AuthEndpoint);
			_authorizer.Token = token.Value;
			_authorizer.Broadcaster = configuration.Broadcaster;
			return await _client.ConnectAsync().ConfigureAwait(false);
		}

		public async Task<ConnectionState> DisconnectAsync()
        {
	        if (_client == null)
	        {
		        // With no client there is nothing to close, so the call reports NotConnected.
		        return ConnectionState.NotConnected;
	        }

	        ConnectionState state;
			try
			{
				state = await _client.DisconnectAsync().ConfigureAwait(false);
			}
			catch
			{
				// Any exception from the client is turned into DisconnectionFailed instead of
				// being thrown. The finally block drops the client either way, so the next connect
				// starts fresh.
				state = ConnectionState.DisconnectionFailed;
			}
			finally
			{
				_client = null;
			}

			return state;
		}

		public async Task<IChannel> SubscribeAsync(string channelName, CancellationToken cancellationToken)
		{
			return new ChannelWrapper(await _client.SubscribeAsync(channelName).ConfigureAwait(false));
		}
	}
}
