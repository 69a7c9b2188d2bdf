using System;

namespace ValvaTec.Communication.DesktopLegacy.Rpc.Models
{
	// The members the record generator made for RpcContentDistributionSystemInfo, written by hand.
	public sealed partial class RpcContentDistributionSystemInfo : IEquatable<RpcContentDistributionSystemInfo>
	{
		public RpcContentDistributionSystemInfo(string contentOwnershipId, string installationDirectoryPath)
		{
			ContentOwnershipId = contentOwnershipId;
			InstallationDirectoryPath = installationDirectoryPath;
		}

		/// <summary>
		/// Both members must match, and two null strings count as equal. GetHashCode combines the
		/// same two, so change both lists together.
		/// </summary>
		public bool Equals(RpcContentDistributionSystemInfo other) =>
			other is not null
			&& ContentOwnershipId == other.ContentOwnershipId
			&& InstallationDirectoryPath == other.InstallationDirectoryPath;

		public override bool Equals(object obj) => Equals(obj as RpcContentDistributionSystemInfo);

		public override int GetHashCode() => HashCode.Combine(ContentOwnershipId, InstallationDirectoryPath);
	}
}
