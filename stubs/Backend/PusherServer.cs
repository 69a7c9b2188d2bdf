// Stand-in (server) of the cloud backend: the Pusher websocket side (protocol 7) and its
// private-channel signatures.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
	internal sealed class PusherServer
	{
		private sealed class Connection
		{
			public WebSocket Socket;
			public readonly HashSet<string> Channels = new HashSet<string>();
			public readonly SemaphoreSlim SendLock = new SemaphoreSlim(1, 1);
		}

		private readonly ConcurrentDictionary<string, Connection> _connections = new ConcurrentDictionary<string, Connection>();
		private readonly string _key;
		private readonly string _secret;
		private readonly Random _random = new Random();

		public PusherServer(string key, string secret)
		{
			_key = key;
			_secret = secret;
		}

		/// <summary>"key:hex(HMAC-SHA256(secret, socketId:channel))", the channel auth signature.</summary>
		public string Sign(string socketId, string channelName)
		{
			using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_secret));
			return _key + ":" + Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(socketId + ":" + channelName))).ToLowerInvariant();
		}

		public async Task RunAsync(string key, WebSocket socket, CancellationToken cancellationToken)
		{
			var connection = new Connection { Socket = socket };
			if (key != _key)
			{
				await SendAsync(connection, new JObject { ["event"] = "pusher:error", ["data"] = new JObject { ["message"] = $"Application key {key} not found", ["code"] = 4001 } }).ConfigureAwait(false);
				await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "Unknown key", cancellationToken).ConfigureAwait(false);
				return;
			}

			string socketId;
			lock (_random)
			{
				socketId = $"{_random.Next(100000, 999999)}.{_random.Next(1000000, 9999999)}";
			}

			_connections[socketId] = connection;
			try
			{
				await SendAsync(connection, Message("pusher:connection_established", new JObject { ["socket_id"] = socketId, ["activity_timeout"] = 120 })).ConfigureAwait(false);
				var buffer = new byte[16384];
				while (socket.State == WebSocketState.Open)
				{
					using var text = new MemoryStream();
					WebSocketReceiveResult result;
					do
					{
						result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);
						text.Write(buffer, 0, result.Count);
					}
					while (!result.EndOfMessage);

					if (result.MessageType == WebSocketMessageType.Close)
					{
						await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, cancellationToken).ConfigureAwait(false);
						break;
					}

					await HandleAsync(connection, socketId, Encoding.UTF8.GetString(text.ToArray())).ConfigureAwait(false);
				}
			}
			catch (Exception exception) when (exception is WebSocketException || exception is OperationCanceledException)
			{
			}
			finally
			{
				_connections.TryRemove(socketId, out _);
			}
		}

		private async Task HandleAsync(Connection connection, string socketId, string text)
		{
			JObject message;
			try
			{
				message = JObject.Parse(text);
			}
			catch (JsonException)
			{
				return;
			}

			var data = message["data"] is JValue { Type: JTokenType.String } value ? JToken.Parse((string)value) : message["data"];
			var channel = (string)data?["channel"];
			switch ((string)message["event"])
			{
				case "pusher:ping":
					await SendAsync(connection, Message("pusher:pong", new JObject())).ConfigureAwait(false);
					break;
				case "pusher:subscribe":
					var isPrivate = channel.StartsWith("private-", StringComparison.Ordinal) || channel.StartsWith("presence-", StringComparison.Ordinal);
					if (isPrivate && (string)data["auth"] != Sign(socketId, channel))
					{
						await SendAsync(connection, Message("pusher:subscription_error", new JObject { ["type"] = "AuthError", ["error"] = "Invalid signature", ["status"] = 401 }, channel)).ConfigureAwait(false);
						break;
					}

					lock (connection.Channels)
					{
						connection.Channels.Add(channel);
					}

					await SendAsync(connection, Message("pusher_internal:subscription_succeeded", new JObject(), channel)).ConfigureAwait(false);
					break;
				case "pusher:unsubscribe":
					lock (connection.Channels)
					{
						connection.Channels.Remove(channel);
					}

					break;
			}
		}

		/// <summary>Sends an event to every connection subscribed to the channel; returns how many got it.</summary>
		public async Task<int> PublishAsync(string channel, string eventName, JObject data)
		{
			var receivers = _connections.Values.Where(connection =>
			{
				lock (connection.Channels)
				{
					return connection.Channels.Contains(channel);
				}
			}).ToList();
			foreach (var connection in receivers)
			{
				try
				{
					await SendAsync(connection, Message(eventName, data, channel)).ConfigureAwait(false);
				}
				catch (WebSocketException)
				{
				}
			}

			return receivers.Count;
		}

		/// <summary>Pusher sends the data of an event as a JSON string.</summary>
		private static JObject Message(string eventName, JObject data, string channel = null)
		{
			var message = new JObject { ["event"] = eventName, ["data"] = data.ToString(Formatting.None) };
			if (channel != null)
			{
				message["channel"] = channel;
			}

			return message;
		}

		private static async Task SendAsync(Connection connection, JObject message)
		{
			var bytes = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
			await connection.SendLock.WaitAsync().ConfigureAwait(false);
			try
			{
				await connection.Socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
			}
			finally
			{
				connection.SendLock.Release();
			}
		}
	}
}
