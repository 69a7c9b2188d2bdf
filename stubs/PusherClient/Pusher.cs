// Working replacement of the PusherClient library (Pusher websocket protocol client), only the members part 001 calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PusherClient
{
	/// <summary>
	/// One websocket connection to a Pusher server (protocol 7): the socket id comes with
	/// pusher:connection_established, private channels are signed through the authorizer,
	/// channel events go to the listeners bound on the channel, and an idle connection is pinged.
	/// A connection lost without DisconnectAsync is reopened and its channels subscribed again.
	/// </summary>
	public class Pusher
	{
		private const int ProtocolVersion = 7;
		private static readonly TimeSpan PongTimeout = TimeSpan.FromSeconds(30);
		private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(30);
		private static readonly TimeSpan MaximumReconnectDelay = TimeSpan.FromSeconds(30);

		private readonly string _applicationKey;
		private readonly PusherOptions _options;
		private readonly Dictionary<string, Channel> _channels = new Dictionary<string, Channel>();
		private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
		private ClientWebSocket _socket;
		private CancellationTokenSource _stop;
		private Task _receiveLoop;
		private TaskCompletionSource<string> _established;
		private TimeSpan _activityTimeout;
		private DateTime _lastActivity;
		private DateTime? _pingSentAt;
		private string _broadcaster;
		private int _generation;

		public event EventHandler<ConnectionState> ConnectionStateChanged;
		public event EventHandler<PusherException> Error;

		public string SocketID { get; private set; }

		public ConnectionState State { get; private set; } = ConnectionState.Initialized;

		public Pusher(string applicationKey, PusherOptions options = null)
		{
			_applicationKey = applicationKey ?? throw new ArgumentNullException(nameof(applicationKey));
			_options = options ?? new PusherOptions();
		}

		/// <summary>
		/// Opens the socket and waits for the socket id. The broadcaster, when given, is sent as
		/// the xBroadcaster header of the handshake, as the channel auth request sends it.
		/// </summary>
		public async Task<ConnectionState> ConnectAsync(string broadcaster = null)
		{
			if (State == ConnectionState.Connected)
			{
				return ConnectionState.AlreadyConnected;
			}

			_broadcaster = broadcaster;
			var generation = Interlocked.Increment(ref _generation);
			return await OpenAsync(generation).ConfigureAwait(false) ? ConnectionState.Connected : ConnectionState.ConnectionFailed;
		}

		private async Task<bool> OpenAsync(int generation)
		{
			SetState(ConnectionState.Connecting);
			var socket = new ClientWebSocket();
			if (!string.IsNullOrWhiteSpace(_broadcaster))
			{
				socket.Options.SetRequestHeader("xBroadcaster", _broadcaster);
			}

			_socket = socket;
			_stop = new CancellationTokenSource();
			_established = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
			_activityTimeout = TimeSpan.FromSeconds(_options.DefaultActivityTimeout > 0 ? _options.DefaultActivityTimeout : 120);
			try
			{
				await socket.ConnectAsync(BuildUri(), _stop.Token).ConfigureAwait(false);
				_lastActivity = DateTime.UtcNow;
				_receiveLoop = Task.Run(() => ReceiveLoopAsync(socket, generation, _stop.Token));
				_ = Task.Run(() => ActivityLoopAsync(socket, _stop.Token));
				var finished = await Task.WhenAny(_established.Task, Task.Delay(ReplyTimeout)).ConfigureAwait(false);
				if (finished != _established.Task)
				{
					throw new PusherException("No connection_established from the server.", 4000);
				}

				SocketID = await _established.Task.ConfigureAwait(false);
			}
			catch (Exception exception)
			{
				RaiseError(exception);
				AbortSocket();
				SetState(ConnectionState.ConnectionFailed);
				return false;
			}

			SetState(ConnectionState.Connected);
			return true;
		}

		public async Task<ConnectionState> DisconnectAsync()
		{
			Interlocked.Increment(ref _generation);
			var socket = _socket;
			if (socket == null)
			{
				ClearChannels();
				return ConnectionState.NotConnected;
			}

			SetState(ConnectionState.Disconnecting);
			try
			{
				if (socket.State == WebSocketState.Open)
				{
					using (var timeout = new CancellationTokenSource(ReplyTimeout))
					{
						await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Disconnect", timeout.Token).ConfigureAwait(false);
					}

					if (_receiveLoop != null)
					{
						await Task.WhenAny(_receiveLoop, Task.Delay(TimeSpan.FromSeconds(5))).ConfigureAwait(false);
					}
				}
			}
			finally
			{
				AbortSocket();
				ClearChannels();
			}

			SetState(ConnectionState.Disconnected);
			return ConnectionState.Disconnected;
		}

		/// <summary>
		/// Subscribes and waits for the server to confirm; private- and presence- channels are
		/// signed through the authorizer first. Fails with a PusherException when refused.
		/// </summary>
		public async Task<Channel> SubscribeAsync(string channelName)
		{
			// A call made before connecting is refused here, unlike PusherClient, which keeps the
			// channel and subscribes it once the connection is up.
			if (State != ConnectionState.Connected)
			{
				throw new PusherException($"Cannot subscribe to {channelName} while {State}.", 4000);
			}

			Channel channel;
			lock (_channels)
			{
				if (_channels.TryGetValue(channelName, out channel) && channel.IsSubscribed)
				{
					return channel;
				}

				_channels[channelName] = channel = new Channel(channelName, this);
			}

			try
			{
				await SubscribeChannelAsync(channel).ConfigureAwait(false);
			}
			catch
			{
				lock (_channels)
				{
					_channels.Remove(channelName);
				}

				throw;
			}

			return channel;
		}

		private async Task SubscribeChannelAsync(Channel channel)
		{
			var channelName = channel.Name;
			var data = new JObject { ["channel"] = channelName };
			if (channelName.StartsWith("private-", StringComparison.Ordinal) || channelName.StartsWith("presence-", StringComparison.Ordinal))
			{
				if (_options.Authorizer == null)
				{
					throw Refuse(channelName, "No authorizer for a private channel.");
				}

				var socketId = SocketID;
				var reply = await Task.Run(() => _options.Authorizer.Authorize(channelName, socketId)).ConfigureAwait(false);
				var auth = ParseData(reply) as JObject;
				if (auth?["auth"] == null)
				{
					throw Refuse(channelName, "The channel was not authorized.");
				}

				data["auth"] = auth["auth"];
				if (auth["channel_data"] != null)
				{
					data["channel_data"] = auth["channel_data"];
				}
			}

			var subscribed = channel.Subscribed.Task;
			await SendAsync("pusher:subscribe", data).ConfigureAwait(false);
			var finished = await Task.WhenAny(subscribed, Task.Delay(ReplyTimeout)).ConfigureAwait(false);
			if (finished != subscribed)
			{
				throw Refuse(channelName, "No reply to the subscription.");
			}

			await subscribed.ConfigureAwait(false);
		}

		/// <summary>Opens the connection again with growing pauses, then subscribes the channels it had.</summary>
		private async Task ReconnectAsync(int generation)
		{
			var delay = TimeSpan.FromSeconds(1);
			while (generation == _generation)
			{
				SetState(ConnectionState.WaitingToReconnect);
				await Task.Delay(delay).ConfigureAwait(false);
				delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, MaximumReconnectDelay.Ticks));
				if (generation != _generation || !await OpenAsync(generation).ConfigureAwait(false))
				{
					continue;
				}

				Channel[] channels;
				lock (_channels)
				{
					channels = _channels.Values.ToArray();
				}

				foreach (var channel in channels)
				{
					try
					{
						channel.ResetSubscription();
						await SubscribeChannelAsync(channel).ConfigureAwait(false);
					}
					catch (Exception exception)
					{
						RaiseError(exception);
					}
				}

				return;
			}
		}

		internal void Unsubscribe(Channel channel)
		{
			lock (_channels)
			{
				if (!_channels.TryGetValue(channel.Name, out var known) || known != channel)
				{
					return;
				}

				_channels.Remove(channel.Name);
			}

			if (State == ConnectionState.Connected)
			{
				SendAsync("pusher:unsubscribe", new JObject { ["channel"] = channel.Name }).GetAwaiter().GetResult();
			}
		}

		private PusherException Refuse(string channelName, string message)
		{
			var exception = new PusherException($"{channelName}: {message}", 4009);
			RaiseError(exception);
			return exception;
		}

		private Uri BuildUri()
		{
			var host = _options.Host.TrimEnd('/');
			if (!host.StartsWith("ws://", StringComparison.OrdinalIgnoreCase) && !host.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
			{
				host = (_options.Encrypted ? "wss://" : "ws://") + host;
			}

			return new Uri($"{host}/app/{Uri.EscapeDataString(_applicationKey)}?protocol={ProtocolVersion}&client=dotnet&version=1.0");
		}

		private async Task SendAsync(string eventName, JToken data, string channel = null)
		{
			var message = new JObject { ["event"] = eventName, ["data"] = data };
			if (channel != null)
			{
				message["channel"] = channel;
			}

			var bytes = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
			var socket = _socket ?? throw new PusherException("Not connected.", 4000);
			await _sendLock.WaitAsync().ConfigureAwait(false);
			try
			{
				await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
			}
			finally
			{
				_sendLock.Release();
			}
		}

		private async Task ReceiveLoopAsync(ClientWebSocket socket, int generation, CancellationToken cancellationToken)
		{
			var buffer = new byte[8192];
			try
			{
				while (socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
				{
					using (var message = new MemoryStream())
					{
						WebSocketReceiveResult result;
						do
						{
							result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);
							message.Write(buffer, 0, result.Count);
						}
						while (!result.EndOfMessage);

						// The close status is never read, so every close not started by
						// DisconnectAsync leads to a reconnect, including codes 4000 to 4099,
						// after which the Pusher protocol says the client should not reconnect.
						if (result.MessageType == WebSocketMessageType.Close)
						{
							break;
						}

						_lastActivity = DateTime.UtcNow;
						_pingSentAt = null;
						Handle(Encoding.UTF8.GetString(message.ToArray()));
					}
				}
			}
			catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
			{
				RaiseError(exception);
			}
			catch
			{
			}

			_established?.TrySetException(new PusherException("The connection closed.", 4000));
			if (_socket == socket && State != ConnectionState.Disconnecting)
			{
				AbortSocket();
				SetState(ConnectionState.Disconnected);
				if (generation == _generation)
				{
					_ = Task.Run(() => ReconnectAsync(generation));
				}
			}
		}

		private async Task ActivityLoopAsync(ClientWebSocket socket, CancellationToken cancellationToken)
		{
			try
			{
				while (!cancellationToken.IsCancellationRequested && socket.State == WebSocketState.Open)
				{
					await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
					var now = DateTime.UtcNow;
					if (_pingSentAt.HasValue)
					{
						if (now - _pingSentAt.Value > PongTimeout)
						{
							RaiseError(new PusherException("No pong from the server.", 4201));
							socket.Abort();
						}
					}
					else if (now - _lastActivity > _activityTimeout)
					{
						_pingSentAt = now;
						await SendAsync("pusher:ping", new JObject()).ConfigureAwait(false);
					}
				}
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception exception)
			{
				RaiseError(exception);
			}
		}

		private void Handle(string text)
		{
			JObject message;
			try
			{
				message = JObject.Parse(text);
			}
			catch (JsonException exception)
			{
				RaiseError(exception);
				return;
			}

			var eventName = (string)message["event"];
			var channelName = (string)message["channel"];
			var data = ParseData(message["data"]);
			switch (eventName)
			{
				case "pusher:connection_established":
					var timeout = (int?)data?["activity_timeout"];
					if (timeout.HasValue && timeout.Value > 0 && timeout.Value < _activityTimeout.TotalSeconds)
					{
						_activityTimeout = TimeSpan.FromSeconds(timeout.Value);
					}

					_established?.TrySetResult((string)data?["socket_id"]);
					return;
				case "pusher:ping":
					_ = SendAsync("pusher:pong", new JObject());
					return;
				case "pusher:pong":
					return;
				case "pusher:error":
					var error = new PusherException((string)data?["message"] ?? "Pusher error", (int?)data?["code"] ?? 4000);
					_established?.TrySetException(error);
					RaiseError(error);
					return;
			}

			if (channelName == null)
			{
				return;
			}

			Channel channel;
			lock (_channels)
			{
				_channels.TryGetValue(channelName, out channel);
			}

			if (channel == null)
			{
				return;
			}

			switch (eventName)
			{
				case "pusher_internal:subscription_succeeded":
					channel.Subscribed.TrySetResult(true);
					return;
				case "pusher:subscription_error":
					channel.Subscribed.TrySetException(new PusherException($"{channelName}: subscription refused.", (int?)data?["status"] ?? 4009));
					return;
			}

			try
			{
				channel.Emit(eventName, data);
			}
			catch (Exception exception)
			{
				RaiseError(exception);
			}
		}

		/// <summary>The protocol sends data as a JSON string; it is parsed, and left as a string when it is not JSON.</summary>
		private static JToken ParseData(JToken data)
		{
			if (data == null || data.Type != JTokenType.String)
			{
				return data;
			}

			return ParseData((string)data);
		}

		private static JToken ParseData(string data)
		{
			if (data == null)
			{
				return null;
			}

			try
			{
				return JToken.Parse(data);
			}
			catch (JsonException)
			{
				return new JValue(data);
			}
		}

		private void AbortSocket()
		{
			var socket = _socket;
			_socket = null;
			SocketID = null;
			try
			{
				_stop?.Cancel();
			}
			catch (ObjectDisposedException)
			{
			}

			socket?.Abort();
			socket?.Dispose();
		}

		private void ClearChannels()
		{
			lock (_channels)
			{
				_channels.Clear();
			}
		}

		private void SetState(ConnectionState state)
		{
			if (State == state)
			{
				return;
			}

			State = state;
			ConnectionStateChanged?.Invoke(this, state);
		}

		private void RaiseError(Exception exception)
		{
			Error?.Invoke(this, exception as PusherException ?? new PusherException(exception.Message, 4000));
		}
	}
}
