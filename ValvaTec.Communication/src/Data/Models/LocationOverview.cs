/*
 * Immutable value holding a location title and its station list, filled by Json.NET through the
 * internal constructor. Equality and hashing both walk the stations in list order, so two
 * instances match only when the titles are equal and the stations pair up position by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Newtonsoft.Json;

namespace ValvaTec.Communication.Data.Models
{
    /// <summary>
    /// Title plus the stations of one location, compared element by element.
    /// </summary>
    public sealed class LocationOverview : IEquatable<LocationOverview>
    {
        [NotNull]
        public readonly string Title;
        [NotNull, ItemNotNull]
        public readonly IReadOnlyList<StationOverview> Stations;

        [JsonConstructor]
        internal LocationOverview([NotNull] string title, [NotNull, ItemNotNull] IReadOnlyList<StationOverview> stations)
        {
            Title = title;
            // Keeps the list reference as given, with no copy or sort, so the station order is
            // whatever the caller or the JSON supplied.
            Stations = stations;
        }

        public bool Equals(LocationOverview other)
        {
            if (other == null)
            {
                return false;
            }

            // SequenceEqual is order-sensitive: the same stations in another order are not equal.
            return ReferenceEquals(this, other) || string.Equals(Title, other.Title) && Stations.SequenceEqual(other.Stations);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return obj is LocationOverview && Equals((LocationOverview) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Empty Stations fold to 0, so the result is the Title hash times 397. For
                // stations hashing a then b the fold gives (a*397)^b, while b then a gives
                // (b*397)^a, so order changes the hash just as it changes equality.
                return (Title.GetHashCode() * 397) ^ Stations.Aggregate(0, (hash, station) => (hash * 397) ^ station.GetHashCode());
            }
        }

        public static bool operator ==([CanBeNull] LocationOverview left, [CanBeNull] LocationOverview right)
        {
            return Equals(left, right);
        }

        public static bool operator !=([CanBeNull] LocationOverview left, [CanBeNull] LocationOverview right)
        {
            return !Equals(left, right);
        }
    }
}
