/*
 * Immutable record combining station content with its distribution system info, compared by value;
 * the latter is serialized as cdsInfo.
 */
using Amadevus.RecordGenerator;
using Newtonsoft.Json;

namespace ValvaTec.Communication.DesktopLegacy.Rpc.Models
{
	[Record(Features.Default | Features.Equality)]
	public sealed partial class RpcContentInfo
	{
		public RpcStationContent StationContent { get; }

		[JsonProperty("cdsInfo")]
		public RpcContentDistributionSystemInfo ContentDistributionSystemInfo { get; }
	}
}
