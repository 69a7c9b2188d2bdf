/*
 * Immutable organization summary holding an id, an optional content-only flag and the nested
 * location overviews, built by Json.NET through the internal constructor. Equals compares all
 * three fields, and GetHashCode folds in the same three fields in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Newtonsoft.Json;

namespace ValvaTec.Communication.Data.Models
{
    /// <summary>
    /// Unlike Organization, this carries no Name and nests the full location list.
    /// </summary>
    public sealed class OrganizationOverview : IEquatable<OrganizationOverview>
    {
        [NotNull]
        public readonly string Id;
        [CanBeNull, JsonProperty("contentOnly")]
        public readonly bool? HasAccessToContentOnly;
        [NotNull, ItemNotNull]
        public readonly IReadOnlyList<LocationOverview> Locations;

        [JsonConstructor]
        internal OrganizationOverview([NotNull] string id, [CanBeNull] bool? hasAccessToContentOnly, [NotNull, ItemNotNull] IReadOnlyList<LocationOverview> locations)
        {
            Id = id;
            // Null means the flag was absent or null in the JSON, and it stays distinct from
            // false.
            HasAccessToContentOnly = hasAccessToContentOnly;
            Locations = locations;
        }

        public bool Equals(OrganizationOverview other)
        {
            if (other == null)
            {
                return false;
            }

            // Locations are compared in order, recursing into LocationOverview.Equals for each
            // element.
            return ReferenceEquals(this, other) || Id == other.Id && HasAccessToContentOnly == other.HasAccessToContentOnly && Locations.SequenceEqual(other.Locations);
        }

        /// <summary>
        /// A null obj fails the is test, so no explicit null check is needed.
        /// </summary>
        public override bool Equals(object obj)
        {
            return ReferenceEquals(this, obj) || obj is OrganizationOverview && Equals((OrganizationOverview) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = Id.GetHashCode();
                // A null flag hashes as 0, the same as false, so those two collide in the hash
                // even though Equals still tells them apart.
                hashCode = (hashCode * 397) ^ HasAccessToContentOnly.GetHashCode();
                // The fold is order-sensitive, like the SequenceEqual in Equals. With no locations
                // it adds 0, which leaves the earlier value times 397.
                hashCode = (hashCode * 397) ^ Locations.Aggregate(0, (hash, location) => (hash * 397) ^ location.GetHashCode());
                return hashCode;
            }
        }

        public static bool operator ==([CanBeNull] OrganizationOverview left, [CanBeNull] OrganizationOverview right)
        {
            // Resolves to static object.Equals, which returns true for two nulls or one reference
            // and false when only one side is null. Otherwise it calls the Equals(object)
            // override.
            return Equals(left, right);
        }

        public static bool operator !=([CanBeNull] OrganizationOverview left, [CanBeNull] OrganizationOverview right)
        {
            return !Equals(left, right);
        }
    }
}
