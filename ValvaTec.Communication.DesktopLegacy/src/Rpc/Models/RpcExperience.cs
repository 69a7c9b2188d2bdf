/*
 * Immutable record holding only an experience id, compared by value.
 */
using Amadevus.RecordGenerator;

namespace ValvaTec.Communication.DesktopLegacy.Rpc.Models
{
	[Record(Features.Default | Features.Equality)]
	public sealed partial class RpcExperience
	{
		public string Id { get; }
	}
}
