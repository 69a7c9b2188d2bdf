/*
 * Turns a stream of RPC options into a stream of connected IRpcServer proxies, or null while no
 * connection exists. Each new pair of pipe handles opens anonymous pipe client streams and builds
 * a length-prefixed JSON-RPC connection that starts listening. Every IRpcClient's methods are then
 * registered and the client is told through OnAttachedAsync. When the handles are invalid or the
 * connection drops, null flows through and clients are detached in reverse order. Replay(1) with
 * RefCount shares one pipeline among subscribers, hands late subscribers the current value and
 * tears everything down after the last unsubscribes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using StreamJsonRpc;

namespace ValvaTec.Communication.DesktopLegacy.Rpc
{
	public sealed class RpcServerProvider : IObservable<IRpcServer>
	{
		private readonly IObservable<IRpcServer> observable;

		public RpcServerProvider(IObservable<RpcOptions> options, IEnumerable<IRpcClient> clients)
		{
			observable = options
				.Select(rpcOptions => (rpcOptions.ReaderPipeHandle, rpcOptions.WriterPipeHandle))
				.DistinctUntilChanged()
				.Select(handles => TryCreateStreams(handles.ReaderPipeHandle, handles.WriterPipeHandle))
				.Select(streams => streams is (var readerStream, var writerStream)
					? CreateRpc(readerStream, writerStream).Do(rpc =>
					{
						rpc?.StartListening();
					})
					: Observable.Return<JsonRpc>(null))
				.Switch()
				.Select(rpc => Observable.FromAsync(async cancellationToken =>
				{
					if (rpc is not null)
					{
						return await AttachServerWithClientsAsync(rpc, clients, cancellationToken)
							.ConfigureAwait(false);
					}
					await DetachClientsAsync(clients, cancellationToken)
						.ConfigureAwait(false);
					return null;
				}))
				.Switch()
				.Replay(bufferSize: 1)
				.RefCount();
		}

		public IDisposable Subscribe(IObserver<IRpcServer> observer) => observable.Subscribe(observer);

		/// <summary>
		/// Returns null when either handle string is rejected, disposing whichever stream had
		/// already opened.
		/// </summary>
		private static (AnonymousPipeClientStream ReaderPipeStream, AnonymousPipeClientStream WriterPipeStream)? TryCreateStreams(string readerPipeHandle, string writerPipeHandle)
		{
			AnonymousPipeClientStream readerStream = null;
			AnonymousPipeClientStream writerStream = null;
			try
			{
				readerStream = new AnonymousPipeClientStream(PipeDirection.In, readerPipeHandle);
				writerStream = new AnonymousPipeClientStream(PipeDirection.Out, writerPipeHandle);
				return (readerStream, writerStream);
			}
			catch (ArgumentException)
			{
				readerStream?.Dispose();
				writerStream?.Dispose();
				return null;
			}
		}

		private static IObservable<JsonRpc> CreateRpc(Stream readerStream, Stream writerStream) =>
			Observable.Create<JsonRpc>(observer =>
			{
				var formatter = new JsonMessageFormatter(Encoding.UTF8);
				// The writer stream is passed before the reader stream, and each message is framed
				// with a length header.
				var messageHandler = new LengthHeaderMessageHandler(writerStream, readerStream, formatter);
				var rpc = new JsonRpc(messageHandler)
				{
					CancelLocallyInvokedMethodsWhenConnectionIsClosed = true,
				};
				// The connection is emitted before listening; the Do in the constructor calls
				// StartListening.
				observer.OnNext(rpc);
				// On disconnect, null is emitted so clients detach, and the connection is disposed
				// unless it was already disposed locally.
				var unexpectedDisconnectSubscription = Observable
					.FromEventPattern<JsonRpcDisconnectedEventArgs>(rpc, nameof(rpc.Disconnected))
					.Select(eventPattern => Observable
						.FromAsync(async () =>
						{
							observer.OnNext(null);
							if (eventPattern.EventArgs.Reason != DisconnectedReason.LocallyDisposed)
							{
								rpc.Dispose();
							}
							await rpc.Completion.ConfigureAwait(false);
						}))
					.Switch()
					.Subscribe();
				// Disposal closes the connection and stops watching for disconnects.
				return new CompositeDisposable(rpc, unexpectedDisconnectSubscription);
			});

		private static async Task<IRpcServer> AttachServerWithClientsAsync(JsonRpc rpc, IEnumerable<IRpcClient> clients, CancellationToken cancellationToken)
		{
			// Temporarily allow local method registration
			rpc.AllowModificationWhileListening = true;
			try
			{
				var server = rpc.Attach<IRpcServer>();

				var interfaceTargetType = typeof(IRpcClient);
				foreach (var client in clients)
				{
					// Picks the client's interfaces that extend IRpcClient and registers their
					// public instance methods by name; for example, a client implementing IFoo,
					// which extends IRpcClient, exposes IFoo's methods.
					var implementedInterfaceMethods = client
						.GetType()
						.FindInterfaces((type, _) => type.GetInterfaces().Any(interfaceType => interfaceType == interfaceTargetType), null)
						.SelectMany(type => type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public));
					foreach (var method in implementedInterfaceMethods)
					{
						rpc.AddLocalRpcMethod(method.Name, method, client);
					}
					// Each client is notified only after its own methods are registered.
					await client
						.OnAttachedAsync(server, cancellationToken)
						.ConfigureAwait(false);
				}
				return server;
			}
			finally
			{
				// Disable registration because JsonRpc.StartListening() was called,
				// and we don't want arbitrary code calling our `rpc` method willy-nilly.
				rpc.AllowModificationWhileListening = false;
			}
		}

		private static async Task DetachClientsAsync(IEnumerable<IRpcClient> clients, CancellationToken cancellationToken)
		{
			// Detaches in the reverse of attach order.
			foreach (var client in clients.Reverse())
			{
				await client
					.OnDetachedAsync(cancellationToken)
					.ConfigureAwait(false);
			}
		}
	}
}
