/*
 * Holds one station's Id and Title as an immutable value built by Json.NET through the internal
 * constructor, with equality and hashing both based on exactly these two strings.
 */
using System;
using JetBrains.Annotations;
using Newtonsoft.Json;

namespace ValvaTec.Communication.Data.Models
{
    [PublicAPI]
    public sealed class AvailableStation : IEquatable<AvailableStation>
    {
        [NotNull]
        public readonly string Id;

        [NotNull]
        public readonly string Title;

        [JsonConstructor]
        internal AvailableStation([NotNull] string id, [NotNull] string title)
        {
            Id = id;
            Title = title;
        }

        public bool Equals(AvailableStation other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Both strings are compared ordinally, so Ids differing only in case make distinct
            // stations.
            return string.Equals(Id, other.Id) &&
                   string.Equals(Title, other.Title);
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

            return obj is AvailableStation other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplying the Id hash by 397 before the XOR keeps swapped values apart: Id "a"
                // with Title "b" and Id "b" with Title "a" would cancel to the same value under a
                // plain XOR.
                return (Id.GetHashCode() * 397) ^ Title.GetHashCode();
            }
        }

        public static bool operator ==([CanBeNull] AvailableStation left, [CanBeNull] AvailableStation right) => Equals(left, right);

        public static bool operator !=([CanBeNull] AvailableStation left, [CanBeNull] AvailableStation right) => !Equals(left, right);
    }
}
