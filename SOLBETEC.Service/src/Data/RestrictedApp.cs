using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace SOLBETEC.Service.Data
{
	/// <summary>
	/// A Steam app that may only run on the listed branches, as downloaded from the branch
	/// restrictions address.
	/// </summary>
	internal sealed class RestrictedApp : IEquatable<RestrictedApp>
	{
		[JsonProperty("appId")]
		public string AppId;

		[JsonProperty("allowedBranches")]
		public IReadOnlyList<string> AllowedBranches = Array.Empty<string>();

		public bool Equals(RestrictedApp other) =>
			other is not null && string.Equals(AppId, other.AppId) && (AllowedBranches ?? Array.Empty<string>()).SequenceEqual(other.AllowedBranches ?? Array.Empty<string>());

		public override bool Equals(object obj) => obj is RestrictedApp other && Equals(other);

		public override int GetHashCode() => AppId?.GetHashCode() ?? 0;
	}
}
