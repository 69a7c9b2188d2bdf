/*
 * Immutable id and title pair for a station. It can only be created inside this assembly or by
 * JSON deserialization, and two instances are equal when both strings match.
 */
using System;
using JetBrains.Annotations;
using Newtonsoft.Json;

namespace ValvaTec.Communication.Data.Models
{
    public sealed class StationOverview : IEquatable<StationOverview>
    {
        [JsonConstructor]
        internal StationOverview([NotNull] string id, [NotNull] string title)
        {
            Id = id;
            Title = title;
        }

        [NotNull]
        public readonly string Id;

        [NotNull]
        public readonly string Title;

        #region Equality members

        public bool Equals(StationOverview other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // string.Equals compares ordinally and case-sensitively, so ids that differ only in
            // case count as different stations.
            return string.Equals(this.Id, other.Id) && string.Equals(this.Title, other.Title);
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return obj is StationOverview other && this.Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines the two hashes as (Id * 397) ^ Title, wrapping on overflow; both
                // strings must be non-null, or this throws.
                return (this.Id.GetHashCode() * 397) ^ this.Title.GetHashCode();
            }
        }

        public static bool operator ==([CanBeNull] StationOverview left, [CanBeNull] StationOverview right)
        {
            // Routes through object.Equals, which returns true for two nulls and false when only
            // one side is null.
            return object.Equals(left, right);
        }

        public static bool operator !=([CanBeNull] StationOverview left, [CanBeNull] StationOverview right)
        {
            return !object.Equals(left, right);
        }

        #endregion
    }
}
