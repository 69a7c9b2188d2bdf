// Working replacement of Zyan.Communication: the minimal client side (connect, proxies, callbacks).
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using StreamJsonRpc;
using Zyan.Communication.Protocols.Tcp;

namespace Zyan.Communication
{
	/// <summary>
	/// A connection to a component host at "tcpex://host:port/HostName"; proxies call its
	/// components, and delegates passed to them are called back over this connection.
	/// </summary>
	public class ZyanConnection : IDisposable
	{
		private readonly TcpClient _client;
		private readonly JsonRpc _rpc;
		private readonly ConcurrentDictionary<int, Delegate> _callbacks = new ConcurrentDictionary<int, Delegate>();
		private int _nextCallbackId;

		public ZyanConnection(string serverUrl, TcpDuplexClientProtocolSetup protocolSetup)
		{
			// Only the URL's host, port and path are used here, and protocolSetup is ignored. The
			// library's connection builds its channel from that setup.
			var uri = new Uri(serverUrl);
			_client = new TcpClient();
			_client.Connect(uri.Host, uri.Port);
			var stream = _client.GetStream();
			_rpc = new JsonRpc(new HeaderDelimitedMessageHandler(stream, stream, Wire.CreateFormatter()));
			_rpc.AddLocalRpcMethod("zyan.callback", new Func<int, JArray, Task<JToken>>((id, args) => Task.Run(() => Callback(id, args))));
			_rpc.StartListening();
			_rpc.InvokeAsync<bool>("zyan.logon", uri.AbsolutePath.Trim('/')).GetAwaiter().GetResult();
		}

		public T CreateProxy<T>() where T : class
		{
			var proxy = DispatchProxy.Create<T, ComponentProxy>();
			((ComponentProxy)(object)proxy).Connection = this;
			((ComponentProxy)(object)proxy).Component = typeof(T).FullName;
			return proxy;
		}

		public void Dispose()
		{
			try
			{
				_rpc.NotifyAsync("zyan.logoff").Wait(TimeSpan.FromSeconds(5));
			}
			catch (Exception)
			{
			}

			_rpc.Dispose();
			_client.Dispose();
		}

		private object Invoke(string component, MethodInfo method, object[] args)
		{
			var tokens = new JArray(args.Select(argument =>
			{
				if (argument is Delegate callback)
				{
					var id = Interlocked.Increment(ref _nextCallbackId);
					_callbacks[id] = callback;
					return new JObject { [Wire.CallbackKey] = id };
				}

				return Wire.ToToken(argument);
			}));
			var result = _rpc.InvokeAsync<JToken>("zyan.invoke", component, method.Name, tokens).GetAwaiter().GetResult();
			return Wire.FromToken(result, method.ReturnType);
		}

		private JToken Callback(int id, JArray args)
		{
			if (!_callbacks.TryGetValue(id, out var callback))
			{
				throw new InvalidOperationException($"No callback {id}.");
			}

			var invoke = callback.GetType().GetMethod("Invoke");
			var values = invoke.GetParameters().Select((parameter, index) => Wire.FromToken(args[index], parameter.ParameterType)).ToArray();
			return Wire.ToToken(callback.DynamicInvoke(values));
		}

		public class ComponentProxy : DispatchProxy
		{
			internal ZyanConnection Connection;
			internal string Component;

			protected override object Invoke(MethodInfo targetMethod, object[] args) => Connection.Invoke(Component, targetMethod, args ?? new object[0]);
		}
	}
}
