/*
 * Pairs a non-null Id with a non-null Title in an immutable object that Json.NET builds through
 * its internal constructor. Two locations are equal only when both strings match. The hash
 * combines both strings in the same order, so equal locations hash alike.
 */
using System;
using JetBrains.Annotations;
using Newtonsoft.Json;
using ValvaTec.Communication.GraphQl;

namespace ValvaTec.Communication.Data.Models
{
    [PublicAPI]
    public sealed class Location : IGraphQlQueryable, IPersistable, IWebSocketData, IEquatable<Location>
    {
        [NotNull]
        public readonly string Id;
        [NotNull]
        public readonly string Title;

        [JsonConstructor]
        internal Location([NotNull] string id, [NotNull] string title)
        {
            Id = id;
            Title = title;
        }

        public bool Equals(Location other)
        {
            if (other == null)
            {
                return false;
            }

            // Both Id and Title must match ordinally. The same Id with a different Title is not
            // equal.
            return ReferenceEquals(this, other) || string.Equals(Id, other.Id) && string.Equals(Title, other.Title);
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

            return obj is Location && Equals((Location) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // The Id hash is multiplied by 397 and XORed with the Title hash. For example,
                // hashes 2 and 5 give 794 ^ 5 = 799. Both strings must be non-null here.
                return (Id.GetHashCode() * 397) ^ Title.GetHashCode();
            }
        }

        public static bool operator ==([CanBeNull] Location left, [CanBeNull] Location right)
        {
            return Equals(left, right);
        }

        public static bool operator !=([CanBeNull] Location left, [CanBeNull] Location right)
        {
            return !Equals(left, right);
        }
    }
}
