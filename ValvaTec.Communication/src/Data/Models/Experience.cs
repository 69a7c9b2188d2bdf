/*
 * Describes an experience as an immutable value built by Json.NET through the internal
 * constructor: an id, launcher and tutorial references, a banner list and an advertising flag. The
 * constructor stores the banners sorted by Id, and equality and hashing both walk that sorted list
 * in order, so the input order of banners affects neither. All five fields take part in equality
 * and in the hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Newtonsoft.Json;
using ValvaTec.Communication.GraphQl;

namespace ValvaTec.Communication.Data.Models
{
    [PublicAPI]
    public sealed class Experience : IGraphQlQueryable, IPersistable, IWebSocketData, IEquatable<Experience>
    {
        [NotNull]
        public readonly string Id;

        [NotNull]
        public readonly IdContainer Launcher;

        [NotNull]
        public readonly IdContainer Tutorial;

        [NotNull, ItemNotNull]
        public readonly IReadOnlyList<Banner> Banners;

        [JsonProperty("advertisingEnabled")]
        public readonly bool IsAdvertisingEnabled;

        [JsonConstructor]
        internal Experience([NotNull] string id, [NotNull] IdContainer launcher, [NotNull] IdContainer tutorial, [NotNull, ItemNotNull] IReadOnlyList<Banner> banners,
            bool isAdvertisingEnabled)
        {
            Id = id;
            Launcher = launcher;
            Tutorial = tutorial;
            // A null banner list throws here; banners with equal Ids keep their input order
            // because OrderBy is stable.
            Banners = banners.OrderBy(banner => banner.Id)
                .ToList();
            IsAdvertisingEnabled = isAdvertisingEnabled;
        }

        public bool Equals(Experience other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Launcher and Tutorial are compared with instance Equals, so both must be non-null as
            // annotated, unlike the null-tolerant static Equals used in the other models.
            return string.Equals(Id, other.Id) &&
                   Launcher.Equals(other.Launcher) &&
                   Tutorial.Equals(other.Tutorial) &&
                   Banners.SequenceEqual(other.Banners) &&
                   IsAdvertisingEnabled.Equals(other.IsAdvertisingEnabled);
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

            return obj is Experience other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = Id.GetHashCode();
                hashCode = (hashCode * 397) ^ Launcher.GetHashCode();
                hashCode = (hashCode * 397) ^ Tutorial.GetHashCode();
                // The banners fold into one value from seed 0, so an empty list adds 0 at this
                // step.
                hashCode = (hashCode * 397) ^ Banners.Aggregate(0, (hash, banner) => (hash * 397) ^ banner.GetHashCode());
                hashCode = (hashCode * 397) ^ IsAdvertisingEnabled.GetHashCode();
                return hashCode;
            }
        }

        public static bool operator ==([CanBeNull] Experience left, [CanBeNull] Experience right) => Equals(left, right);

        public static bool operator !=([CanBeNull] Experience left, [CanBeNull] Experience right) => !Equals(left, right);
    }
}
