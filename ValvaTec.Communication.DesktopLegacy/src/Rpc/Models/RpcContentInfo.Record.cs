using System;

namespace ValvaTec.Communication.DesktopLegacy.Rpc.Models
{
	// The members the record generator made for RpcContentInfo, written by hand.
	public sealed partial class RpcContentInfo : IEquatable<RpcContentInfo>
	{
		public RpcContentInfo(RpcStationContent stationContent, RpcContentDistributionSystemInfo contentDistributionSystemInfo)
		{
			StationContent = stationContent;
			ContentDistributionSystemInfo = contentDistributionSystemInfo;
		}

		/// <summary>
		/// The static object.Equals treats two nulls as equal and one null as unequal, then defers
		/// to the members' own Equals.
		/// </summary>
		public bool Equals(RpcContentInfo other) =>
			other is not null
			&& Equals(StationContent, other.StationContent)
			&& Equals(ContentDistributionSystemInfo, other.ContentDistributionSystemInfo);

		public override bool Equals(object obj) => Equals(obj as RpcContentInfo);

		public override int GetHashCode() => HashCode.Combine(StationContent, ContentDistributionSystemInfo);
	}
}
