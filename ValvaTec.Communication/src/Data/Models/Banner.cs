/*
 * Describes one banner as an immutable value: an id, an optional type and size, and an image
 * address, created by Json.NET through the internal constructor. Equality compares all four fields
 * and the hash mixes the same four, so equal banners hash alike.
 */
using System;
using JetBrains.Annotations;
using Newtonsoft.Json;
using ValvaTec.Communication.GraphQl;

namespace ValvaTec.Communication.Data.Models
{
    [PublicAPI]
    public sealed class Banner : IEquatable<Banner>
    {
        [NotNull]
        public readonly string Id;

        [CanBeNull]
        public readonly BannerType? Type;

        [CanBeNull]
        public readonly BannerSize? Size;

        [NotNull]
        public readonly string ImageUrl;

        [JsonConstructor]
        internal Banner([NotNull] string id, [CanBeNull] BannerType? type, [CanBeNull] BannerSize? size, [NotNull] string imageUrl)
        {
            Id = id;
            Type = type;
            Size = size;
            ImageUrl = imageUrl;
        }

        public bool Equals(Banner other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Type and Size are nullable enums, so == is true when both are null, false when only
            // one is, and otherwise compares the underlying values.
            return string.Equals(Id, other.Id) &&
                   Type == other.Type &&
                   Size == other.Size &&
                   string.Equals(ImageUrl, other.ImageUrl);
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

            return obj is Banner other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = Id.GetHashCode();
                // A nullable enum without a value hashes to 0, so a missing Type or Size adds
                // nothing at its step; each step multiplies the running hash by 397, with
                // unchecked letting it wrap.
                hashCode = (hashCode * 397) ^ Type.GetHashCode();
                hashCode = (hashCode * 397) ^ Size.GetHashCode();
                hashCode = (hashCode * 397) ^ ImageUrl.GetHashCode();
                return hashCode;
            }
        }

        public static bool operator ==([CanBeNull] Banner left, [CanBeNull] Banner right) => Equals(left, right);

        public static bool operator !=([CanBeNull] Banner left, [CanBeNull] Banner right) => !Equals(left, right);
    }
}
