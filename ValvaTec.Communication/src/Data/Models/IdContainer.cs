/*
 * Wraps a single non-null string Id in an immutable object. Json.NET builds it through the
 * internal constructor, and equality and hashing depend on Id alone.
 */
using System;
using JetBrains.Annotations;
using Newtonsoft.Json;

namespace ValvaTec.Communication.Data.Models
{
    [PublicAPI]
    public sealed class IdContainer : IEquatable<IdContainer>
    {
        [NotNull]
        public readonly string Id;

        /// <summary>
        /// Code outside this assembly cannot call this constructor directly. Json.NET can still use
        /// it because JsonConstructor marks it.
        /// </summary>
        [JsonConstructor]
        internal IdContainer([NotNull] string id)
        {
            Id = id;
        }

        public bool Equals(IdContainer other)
        {
            if (other == null)
            {
                return false;
            }

            // Two containers are equal when their Id strings match ordinally and case-sensitively.
            return ReferenceEquals(this, other) || string.Equals(Id, other.Id);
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

            return obj is IdContainer && Equals((IdContainer) obj);
        }

        public override int GetHashCode()
        {
            // This relies on the NotNull contract on Id. A null Id would make this call throw,
            // even though Equals would accept it.
            return Id.GetHashCode();
        }

        public static bool operator ==([CanBeNull] IdContainer left, [CanBeNull] IdContainer right)
        {
            return Equals(left, right);
        }

        public static bool operator !=([CanBeNull] IdContainer left, [CanBeNull] IdContainer right)
        {
            return !Equals(left, right);
        }
    }
}
