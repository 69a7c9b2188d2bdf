using System;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace ValvaTec.Communication.DesktopLegacy.Rpc.Clients.Implementations
{
	/// <summary>
	/// Publishes the latest value of one model of the service: fetched when the link is made and
	/// then replaced by each push. Nothing is published before the first link.
	/// </summary>
	public abstract class RpcValueProviderClient<T> : IRpcClient, IObservable<T>
	{
		private readonly ReplaySubject<T> values = new ReplaySubject<T>(1);

		public IDisposable Subscribe(IObserver<T> observer) => values.Subscribe(observer);

		public async Task OnAttachedAsync(IRpcServer rpcServer, CancellationToken cancellationToken) =>
			values.OnNext(await GetAsync(rpcServer, cancellationToken).ConfigureAwait(false));

		protected abstract Task<T> GetAsync(IRpcServer rpcServer, CancellationToken cancellationToken);

		protected Task OnChangedAsync(T value)
		{
			values.OnNext(value);
			return Task.CompletedTask;
		}
	}
}
