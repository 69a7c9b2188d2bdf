/*
 * Immutable record pairing a content ownership id with an installation directory path, compared by
 * value.
 */
using Amadevus.RecordGenerator;
using Newtonsoft.Json;

namespace ValvaTec.Communication.DesktopLegacy.Rpc.Models
{
	[Record(Features.Default | Features.Equality)]
	public sealed partial class RpcContentDistributionSystemInfo
	{
		/// <summary>
		/// In JSON this property is named contentOwnershipUuid rather than by its C# name.
		/// </summary>
		[JsonProperty("contentOwnershipUuid")]
		public string ContentOwnershipId { get; }

		public string InstallationDirectoryPath { get; }
	}
}
