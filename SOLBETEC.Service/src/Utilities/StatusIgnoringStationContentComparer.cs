using System.Collections.Generic;
using ValvaTec.Communication.Data.Models;

namespace SOLBETEC.Service.Utilities
{
	/// <summary>
	/// Two entries are equal when Id, Enabled, Content and TargetStatus match, so the status,
	/// progress and errors that the station reports itself do not count as a change. A null on
	/// either side is never equal.
	/// </summary>
	internal sealed class StatusIgnoringStationContentComparer : IEqualityComparer<StationContent>
	{
		public bool Equals(StationContent x, StationContent y)
		{
			if (ReferenceEquals(y, null) || ReferenceEquals(x, null))
				return false;
			if (ReferenceEquals(x, y))
				return true;

			return string.Equals(x.Id, y.Id) && x.Enabled == y.Enabled && Equals(x.Content, y.Content) && x.TargetStatus == y.TargetStatus;
		}

		public int GetHashCode(StationContent obj)
		{
			unchecked
			{
				var hashCode = obj.Id.GetHashCode();
				hashCode = (hashCode * 397) ^ obj.TargetStatus.GetHashCode();
				return hashCode;
			}
		}
	}
}
