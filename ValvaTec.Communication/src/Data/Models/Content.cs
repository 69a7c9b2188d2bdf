/*
 * Describes one content entry as an immutable value created through a public constructor that
 * Json.NET uses for deserialization. Only Id and Title are marked non-null; ownership, license,
 * preset, launch method, file path, arguments, uri and app key may each be missing. Equality
 * compares all ten fields and the hash mixes all ten, treating null on both sides as equal and
 * hashing null as 0, so equal instances hash alike.
 */
using System;
using JetBrains.Annotations;
using Newtonsoft.Json;
using ValvaTec.Communication.GraphQl;

namespace ValvaTec.Communication.Data.Models
{
    [PublicAPI]
    public sealed class Content : IEquatable<Content>
    {
        [NotNull]
        public readonly string Id;

        [NotNull]
        public readonly string Title;

        [CanBeNull]
        public readonly IdContainer Ownership;

        [CanBeNull]
        public readonly IdContainer License;

        [CanBeNull]
        public readonly ContentPreset Preset;

        [CanBeNull]
        public readonly LaunchMethod? LaunchMethod;

        [CanBeNull]
        public readonly string FilePath;

        [CanBeNull]
        public readonly string Arguments;

        [CanBeNull]
        public readonly string Uri;

        /// <summary>
        /// The JSON property is named manifestKey while the field is AppKey, so serialized data
        /// uses the former name.
        /// </summary>
        [CanBeNull, JsonProperty("manifestKey")]
        public readonly string AppKey;

        [JsonConstructor]
        public Content([NotNull] string id, [NotNull] string title, [CanBeNull] IdContainer ownership, [CanBeNull] IdContainer license,
            [CanBeNull] ContentPreset preset, [CanBeNull] LaunchMethod? launchMethod, [CanBeNull] string filePath, [CanBeNull] string arguments,
            [CanBeNull] string uri, [CanBeNull] string appKey)
        {
            Id = id;
            Title = title;
            Ownership = ownership;
            License = license;
            Preset = preset;
            LaunchMethod = launchMethod;
            FilePath = filePath;
            Arguments = arguments;
            Uri = uri;
            AppKey = appKey;
        }

        public bool Equals(Content other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Strings are compared ordinally; the three reference-typed parts go through static
            // Equals, which tolerates nulls and then defers to each type's own Equals;
            // LaunchMethod uses nullable ==, which matches only when both lack a value or both
            // hold the same value.
            return string.Equals(Id, other.Id) &&
                   string.Equals(Title, other.Title) &&
                   Equals(Ownership, other.Ownership) &&
                   Equals(License, other.License) &&
                   Equals(Preset, other.Preset) &&
                   LaunchMethod == other.LaunchMethod &&
                   string.Equals(FilePath, other.FilePath) &&
                   string.Equals(Arguments, other.Arguments) &&
                   string.Equals(Uri, other.Uri) &&
                   string.Equals(AppKey, other.AppKey);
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

            return obj is Content other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Id and Title are hashed directly because they are marked non-null; every other
                // field is guarded and contributes 0 when null, and a LaunchMethod without a value
                // also hashes to 0. For example, a Content with only Id and Title set ends as
                // their mix multiplied by 397 eight more times, wrapping under unchecked.
                var hashCode = Id.GetHashCode();
                hashCode = (hashCode * 397) ^ Title.GetHashCode();
                hashCode = (hashCode * 397) ^ (Ownership != null ? Ownership.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (License != null ? License.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Preset != null ? Preset.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ LaunchMethod.GetHashCode();
                hashCode = (hashCode * 397) ^ (FilePath != null ? FilePath.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Arguments != null ? Arguments.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Uri != null ? Uri.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (AppKey != null ? AppKey.GetHashCode() : 0);
                return hashCode;
            }
        }

        public static bool operator ==([CanBeNull] Content left, [CanBeNull] Content right) => Equals(left, right);

        public static bool operator !=([CanBeNull] Content left, [CanBeNull] Content right) => !Equals(left, right);
    }
}
