// Working replacement of Zyan.Communication (only the members the service calls, and a minimal client).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using StreamJsonRpc;
using Zyan.Communication.Protocols.Tcp;
using Zyan.Communication.Protocols.Tcp.DuplexChannel;

namespace Zyan.Communication
{
	/// <summary>
	/// Hosts registered component instances for remote clients over TCP. Each client connection is
	/// one JSON-RPC session; delegate arguments become callbacks to that client.
	/// </summary>
	public class ZyanComponentHost : IDisposable
	{
		private static readonly TimeSpan CallbackTimeout = TimeSpan.FromSeconds(30);

		private readonly ConcurrentDictionary<string, (Type Interface, object Instance)> _components = new ConcurrentDictionary<string, (Type, object)>();
		private readonly ConcurrentDictionary<ClientSession, bool> _sessions = new ConcurrentDictionary<ClientSession, bool>();
		private readonly TcpListener _listener;
		private readonly CancellationTokenSource _stop = new CancellationTokenSource();

		public string Name { get; }

		public event EventHandler<LoginEventArgs> ClientLoggedOff;
		public event EventHandler<LoginEventArgs> ClientSessionTerminated;

		/// <summary>Starts listening at once; fails with a SocketException when the port is taken.</summary>
		public ZyanComponentHost(string name, TcpDuplexServerProtocolSetup protocolSetup)
		{
			// Only TcpPort is read from protocolSetup, and only loopback is listened on. The
			// library's host also applies the setup's other settings, such as encryption and
			// authentication.
			Name = name ?? throw new ArgumentNullException(nameof(name));
			_listener = new TcpListener(IPAddress.Loopback, protocolSetup.TcpPort);
			_listener.Start();
			Task.Run(AcceptLoopAsync);
		}

		public void RegisterComponent<TInterface, TImplementation>(TImplementation instance) where TImplementation : TInterface
		{
			if (!typeof(TInterface).IsInterface)
			{
				throw new ArgumentException($"{typeof(TInterface)} is not an interface.");
			}

			_components[typeof(TInterface).FullName] = (typeof(TInterface), instance);
		}

		public void Dispose()
		{
			_stop.Cancel();
			_listener.Stop();
			foreach (var session in _sessions.Keys)
			{
				session.Close();
			}
		}

		private async Task AcceptLoopAsync()
		{
			while (!_stop.IsCancellationRequested)
			{
				TcpClient client;
				try
				{
					client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
				}
				catch (Exception) when (_stop.IsCancellationRequested)
				{
					return;
				}
				catch (SocketException)
				{
					continue;
				}

				var session = new ClientSession(this, client);
				_sessions[session] = true;
				session.Start();
			}
		}

		private sealed class ClientSession
		{
			private readonly ZyanComponentHost _host;
			private readonly TcpClient _client;
			private readonly string _address;
			private JsonRpc _rpc;
			private int _ended;

			public ClientSession(ZyanComponentHost host, TcpClient client)
			{
				_host = host;
				_client = client;
				_address = client.Client.RemoteEndPoint?.ToString();
			}

			public void Start()
			{
				var stream = _client.GetStream();
				_rpc = new JsonRpc(new HeaderDelimitedMessageHandler(stream, stream, Wire.CreateFormatter()));
				_rpc.AddLocalRpcTarget(this, new JsonRpcTargetOptions { AllowNonPublicInvocation = true });
				_rpc.Disconnected += (_, __) => End(_host.ClientSessionTerminated);
				_rpc.StartListening();
			}

			public void Close()
			{
				_rpc?.Dispose();
				_client.Dispose();
			}

			[JsonRpcMethod("zyan.logon")]
			public bool Logon(string hostName)
			{
				if (hostName != _host.Name)
				{
					throw new InvalidOperationException($"No component host named '{hostName}' here.");
				}

				return true;
			}

			[JsonRpcMethod("zyan.logoff")]
			public void Logoff()
			{
				End(_host.ClientLoggedOff);
			}

			/// <summary>Runs on the thread pool so the connection keeps reading while a call waits on a callback.</summary>
			[JsonRpcMethod("zyan.invoke")]
			public Task<JToken> InvokeAsync(string component, string method, JArray args) => Task.Run(() => Invoke(component, method, args ?? new JArray()));

			private JToken Invoke(string component, string methodName, JArray args)
			{
				if (!_host._components.TryGetValue(component, out var registration))
				{
					throw new InvalidOperationException($"No component registered for {component}.");
				}

				var method = new[] { registration.Interface }.Concat(registration.Interface.GetInterfaces())
					.SelectMany(type => type.GetMethods())
					.FirstOrDefault(candidate => candidate.Name == methodName && candidate.GetParameters().Length == args.Count)
					?? throw new MissingMethodException(component, methodName);
				var parameters = method.GetParameters();
				var values = new object[parameters.Length];
				for (var index = 0; index < parameters.Length; index++)
				{
					var type = parameters[index].ParameterType;
					values[index] = typeof(Delegate).IsAssignableFrom(type) && args[index] is JObject callback && callback[Wire.CallbackKey] != null
						? CreateCallback(type, (int)callback[Wire.CallbackKey])
						: Wire.FromToken(args[index], type);
				}

				try
				{
					return Wire.ToToken(method.Invoke(registration.Instance, values));
				}
				catch (TargetInvocationException exception) when (exception.InnerException != null)
				{
					throw exception.InnerException;
				}
			}

			/// <summary>A delegate of the parameter's type that calls the client back and waits for its answer.</summary>
			private Delegate CreateCallback(Type delegateType, int id)
			{
				var invoke = delegateType.GetMethod("Invoke");
				var parameters = invoke.GetParameters().Select(parameter => Expression.Parameter(parameter.ParameterType, parameter.Name)).ToArray();
				var call = Expression.Call(Expression.Constant(this), typeof(ClientSession).GetMethod(nameof(Callback), BindingFlags.Instance | BindingFlags.NonPublic),
					Expression.Constant(id),
					Expression.NewArrayInit(typeof(object), parameters.Select(parameter => Expression.Convert(parameter, typeof(object)))),
					Expression.Constant(invoke.ReturnType, typeof(Type)));
				Expression body = invoke.ReturnType == typeof(void) ? (Expression)call : Expression.Convert(call, invoke.ReturnType);
				return Expression.Lambda(delegateType, body, parameters).Compile();
			}

			private object Callback(int id, object[] args, Type returnType)
			{
				if (_ended != 0)
				{
					throw new MessageException($"The client {_address} is no longer connected.");
				}

				JToken result;
				try
				{
					var call = _rpc.InvokeAsync<JToken>("zyan.callback", id, new JArray(args.Select(Wire.ToToken)));
					if (!call.Wait(CallbackTimeout))
					{
						throw new MessageException($"The client {_address} did not answer a callback in time.");
					}

					result = call.Result;
				}
				catch (AggregateException exception) when (exception.InnerException is ConnectionLostException || exception.InnerException is ObjectDisposedException || exception.InnerException is IOException)
				{
					throw new MessageException($"The client {_address} is no longer connected.", exception.InnerException);
				}
				catch (Exception exception) when (exception is ConnectionLostException || exception is ObjectDisposedException)
				{
					throw new MessageException($"The client {_address} is no longer connected.", exception);
				}

				return Wire.FromToken(result, returnType);
			}

			private void End(EventHandler<LoginEventArgs> handler)
			{
				if (Interlocked.Exchange(ref _ended, 1) != 0)
				{
					return;
				}

				_host._sessions.TryRemove(this, out _);
				if (!_host._stop.IsCancellationRequested)
				{
					handler?.Invoke(_host, new LoginEventArgs(_address, DateTime.Now));
				}
			}
		}
	}
}
