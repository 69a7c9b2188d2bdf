/*
 * Represents an organization as an immutable Id, Name and an optional content-only flag, built by
 * Json.NET through its internal constructor. Equality requires all three fields to match.
 * GetHashCode folds the same three fields, so equal organizations hash alike.
 */
using System;
using JetBrains.Annotations;
using Newtonsoft.Json;
using ValvaTec.Communication.GraphQl;

namespace ValvaTec.Communication.Data.Models
{
    [PublicAPI]
    public sealed class Organization : IGraphQlQueryable, IPersistable, IWebSocketData, IEquatable<Organization>
    {
        [NotNull]
        public readonly string Id;
        [NotNull]
        public readonly string Name;
        /// <summary>
        /// This field has three states, true, false and null. The JSON key is "contentOnly", unlike
        /// the field name.
        /// </summary>
        [CanBeNull, JsonProperty("contentOnly")]
        public readonly bool? HasAccessToContentOnly;

        [JsonConstructor]
        internal Organization([NotNull] string id, [NotNull] string name, [CanBeNull] bool? hasAccessToContentOnly)
        {
            Id = id;
            Name = name;
            HasAccessToContentOnly = hasAccessToContentOnly;
        }

        public bool Equals(Organization other)
        {
            if (other == null)
            {
                return false;
            }

            // The lifted == on bool? treats null == null as true and null == false as false. A
            // missing flag therefore never equals an explicit false.
            return ReferenceEquals(this, other) || string.Equals(Id, other.Id) && string.Equals(Name, other.Name) && HasAccessToContentOnly == other.HasAccessToContentOnly;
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

            return obj is Organization && Equals((Organization) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Id and Name must be non-null, because their hashes are taken without a null
                // check.
                int hashCode = Id.GetHashCode();
                hashCode = (hashCode * 397) ^ Name.GetHashCode();
                // A null bool? hashes to 0, the same as false. The two still differ under Equals,
                // so only the hash collides.
                hashCode = (hashCode * 397) ^ HasAccessToContentOnly.GetHashCode();
                return hashCode;
            }
        }

        public static bool operator ==([CanBeNull] Organization left, [CanBeNull] Organization right)
        {
            return Equals(left, right);
        }

        public static bool operator !=([CanBeNull] Organization left, [CanBeNull] Organization right)
        {
            return !Equals(left, right);
        }
    }
}
