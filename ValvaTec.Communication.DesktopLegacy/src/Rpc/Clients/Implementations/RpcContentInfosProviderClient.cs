using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using ValvaTec.Communication.DesktopLegacy.Rpc.Clients.Interfaces;
using ValvaTec.Communication.DesktopLegacy.Rpc.Models;

namespace ValvaTec.Communication.DesktopLegacy.Rpc.Clients.Implementations
{
	/// <summary>
	/// Keeps the service's content infos keyed by station content id: fetched when the link is
	/// made, replaced by each push, and kept while the link is down.
	/// </summary>
	public sealed class RpcContentInfosProviderClient : IRpcContentInfosClient, IObservable<IChangeSet<RpcContentInfo, string>>
	{
		private readonly SourceCache<RpcContentInfo, string> contentInfos = new SourceCache<RpcContentInfo, string>(info => info.StationContent.Id);

		public IDisposable Subscribe(IObserver<IChangeSet<RpcContentInfo, string>> observer) => contentInfos.Connect().Subscribe(observer);

		public async Task OnAttachedAsync(IRpcServer rpcServer, CancellationToken cancellationToken) =>
			Replace(await rpcServer.GetLegacyContentInfosAsync(cancellationToken).ConfigureAwait(false));

		public Task OnLegacyContentInfosChangedAsync(IReadOnlyCollection<RpcContentInfo> contentInfos)
		{
			Replace(contentInfos);
			return Task.CompletedTask;
		}

		private void Replace(IEnumerable<RpcContentInfo> infos) =>
			contentInfos.EditDiff(infos ?? Enumerable.Empty<RpcContentInfo>(), EqualityComparer<RpcContentInfo>.Default);
	}
}
