// Working replacement of Zyan.Communication (only the members the service calls, and a minimal client).
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zyan.Communication.Protocols.Tcp
{
	/// <summary>Server side of the duplex TCP protocol: the port the host listens on (127.0.0.1 only).</summary>
	public class TcpDuplexServerProtocolSetup
	{
		public int TcpPort { get; }

		public TcpDuplexServerProtocolSetup(int tcpPort)
		{
			TcpPort = tcpPort;
		}
	}

	/// <summary>Client side of the duplex TCP protocol; callbacks come back over the same connection.</summary>
	public class TcpDuplexClientProtocolSetup
	{
	}
}

namespace Zyan.Communication.Protocols.Tcp.DuplexChannel
{
	/// <summary>Thrown when a message cannot travel over the connection, e.g. a callback to a client that is gone.</summary>
	public class MessageException : Exception
	{
		public MessageException(string message, Exception innerException = null) : base(message, innerException)
		{
		}
	}
}

namespace Zyan.Communication
{
	public class LoginEventArgs : EventArgs
	{
		public string ClientAddress { get; }
		public DateTime Timestamp { get; }

		public LoginEventArgs(string clientAddress, DateTime timestamp)
		{
			ClientAddress = clientAddress;
			Timestamp = timestamp;
		}
	}

	/// <summary>
	/// The wire: JSON-RPC (StreamJsonRpc, header-delimited) over one TCP connection. The client calls
	/// "zyan.logon"(hostName) and "zyan.invoke"(component, method, args); a delegate argument travels as
	/// { "$callback": id } and the server calls it back with "zyan.callback"(id, args). "zyan.logoff" ends a session.
	/// </summary>
	internal static class Wire
	{
		public const string CallbackKey = "$callback";

		public static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings { Converters = { new IntPtrConverter() } });

		public static JToken ToToken(object value) => value == null ? JValue.CreateNull() : JToken.FromObject(value, Serializer);

		public static object FromToken(JToken token, Type type)
		{
			if (type == typeof(void))
			{
				return null;
			}

			if (token == null || token.Type == JTokenType.Null)
			{
				return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
			}

			return token.ToObject(type, Serializer);
		}

		public static StreamJsonRpc.JsonMessageFormatter CreateFormatter()
		{
			var formatter = new StreamJsonRpc.JsonMessageFormatter();
			formatter.JsonSerializer.Converters.Add(new IntPtrConverter());
			return formatter;
		}

		/// <summary>Handles (such as a shared texture's) travel as their number.</summary>
		private sealed class IntPtrConverter : JsonConverter
		{
			public override bool CanConvert(Type objectType) => objectType == typeof(IntPtr);

			public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => writer.WriteValue(((IntPtr)value).ToInt64());

			public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) => new IntPtr(Convert.ToInt64(reader.Value));
		}
	}
}
