/*
 * Immutable content record with id, title, optional launch method, file path, arguments and URI,
 * compared by value.
 */
using Amadevus.RecordGenerator;

namespace ValvaTec.Communication.DesktopLegacy.Rpc.Models
{
	[Record(Features.Default | Features.Equality)]
	public sealed partial class RpcContent
	{
		public string Id { get; }

		public string Title { get; }

		public LaunchMethod? LaunchMethod { get; }

		public string FilePath { get; }

		public string Arguments { get; }

		public System.Uri Uri { get; }
	}
}
