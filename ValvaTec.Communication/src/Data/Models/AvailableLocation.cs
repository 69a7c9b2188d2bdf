/*
 * Describes a titled location and its stations as an immutable value. The constructor stores a
 * copy of the stations sorted by Id, and both equality and hashing walk that sorted list in order,
 * so locations built from the same stations in different orders compare and hash the same.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Newtonsoft.Json;

namespace ValvaTec.Communication.Data.Models
{
    [PublicAPI]
    public sealed class AvailableLocation : IEquatable<AvailableLocation>
    {
        [NotNull]
        public readonly string Title;

        [NotNull, ItemNotNull]
        public readonly IReadOnlyList<AvailableStation> Stations;

        [JsonConstructor]
        internal AvailableLocation([NotNull] string title, [NotNull, ItemNotNull] IReadOnlyList<AvailableStation> stations)
        {
            Title = title;
            // OrderBy is stable and uses the default string comparer, so stations sharing an Id
            // keep their input order and can still make otherwise equal locations differ; a null
            // list throws here.
            Stations = stations.OrderBy(station => station.Id)
                .ToList();
        }

        public bool Equals(AvailableLocation other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return string.Equals(Title, other.Title) &&
                   Stations.SequenceEqual(other.Stations);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, null))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return obj is AvailableLocation other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // With no stations the aggregate stays at its seed 0, so the hash is just the
                // Title hash times 397.
                return (Title.GetHashCode() * 397) ^ Stations.Aggregate(0, (hash, station) => (hash * 397) ^ station.GetHashCode());
            }
        }

        public static bool operator ==([CanBeNull] AvailableLocation left, [CanBeNull] AvailableLocation right) => Equals(left, right);

        public static bool operator !=([CanBeNull] AvailableLocation left, [CanBeNull] AvailableLocation right) => !Equals(left, right);
    }
}
