using System;
using System.IO;
using DynamicData;
using ValvaTec.Communication.DesktopLegacy.Rpc.Models;

namespace ValvaTec.Communication.DesktopLegacy
{
	/// <summary>
	/// Publishes the distribution system's titles under the same keys as the incoming infos, each
	/// with an absolute file path.
	/// </summary>
	public sealed class LegacyContentDistributionSystemContentsProvider : IObservable<IChangeSet<LegacyContentDistributionSystemContent, string>>
	{
		/// <summary>
		/// RefCount shares one upstream subscription among all observers and drops it when the last
		/// one disposes.
		/// </summary>
		private readonly IObservable<IChangeSet<LegacyContentDistributionSystemContent, string>> observable;

		/// <summary>
		/// Only infos with an installation folder and a non-empty file path pass, since
		/// Path.Combine throws on null. Example: C:\Games with bin\app.exe gives
		/// C:\Games\bin\app.exe.
		/// </summary>
		public LegacyContentDistributionSystemContentsProvider(IObservable<IChangeSet<RpcContentInfo, string>> legacyContentInfos)
		{
			// The title's file path is taken relative to the folder it is installed in.
			observable = legacyContentInfos
				.Filter(info => info.ContentDistributionSystemInfo?.InstallationDirectoryPath != null
					&& !string.IsNullOrEmpty(info.StationContent.Content?.FilePath))
				.Transform(info => new LegacyContentDistributionSystemContent(
					info.StationContent.Content.Id,
					info.StationContent.Content.Title,
					Path.Combine(info.ContentDistributionSystemInfo.InstallationDirectoryPath, info.StationContent.Content.FilePath),
					info.StationContent.Content.Arguments))
				.RefCount();
		}

		public IDisposable Subscribe(IObserver<IChangeSet<LegacyContentDistributionSystemContent, string>> observer) => observable.Subscribe(observer);
	}
}
