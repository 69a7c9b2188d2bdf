using System;
using DynamicData;
using ValvaTec.Communication.DesktopLegacy.Rpc.Models;

namespace ValvaTec.Communication.DesktopLegacy
{
	public sealed class LegacyPathContentsProvider : IObservable<IChangeSet<LegacyPathContent, string>>
	{
		private readonly IObservable<IChangeSet<LegacyPathContent, string>> observable;

		/// <summary>
		/// Takes only infos with no distribution system info, launched by path and with a non-empty
		/// path. The path is kept as given, and the id comes from the station content.
		/// </summary>
		public LegacyPathContentsProvider(IObservable<IChangeSet<RpcContentInfo, string>> legacyContentInfos)
		{
			// Titles of the distribution system are left to its own provider.
			observable = legacyContentInfos
				.Filter(info => info.ContentDistributionSystemInfo == null
					&& info.StationContent.Content?.LaunchMethod == LaunchMethod.Path
					&& !string.IsNullOrEmpty(info.StationContent.Content.FilePath))
				.Transform(info => new LegacyPathContent(
					info.StationContent.Id,
					info.StationContent.Content.Title,
					info.StationContent.Content.FilePath,
					info.StationContent.Content.Arguments))
				.RefCount();
		}

		public IDisposable Subscribe(IObserver<IChangeSet<LegacyPathContent, string>> observer) => observable.Subscribe(observer);
	}
}
