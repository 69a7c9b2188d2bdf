using System;

namespace ValvaTec.Communication.DesktopLegacy.Rpc.Models
{
	// The members the record generator made for RpcExperience, written by hand.
	public sealed partial class RpcExperience : IEquatable<RpcExperience>
	{
		public RpcExperience(string id)
		{
			Id = id;
		}

		public bool Equals(RpcExperience other) => other is not null && Id == other.Id;

		public override bool Equals(object obj) => Equals(obj as RpcExperience);

		public override int GetHashCode() => Id?.GetHashCode(StringComparison.Ordinal) ?? 0;
	}
}
