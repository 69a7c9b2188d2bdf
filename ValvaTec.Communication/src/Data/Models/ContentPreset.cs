/*
 * Holds a preset's Id and Title as an immutable value with a public constructor that Json.NET
 * uses, so it can also be built directly; equality and hashing both rest on exactly these two
 * strings.
 */
using System;
using JetBrains.Annotations;
using Newtonsoft.Json;
using ValvaTec.Communication.GraphQl;

namespace ValvaTec.Communication.Data.Models
{
    [PublicAPI]
    public sealed class ContentPreset : IEquatable<ContentPreset>
    {
        [NotNull]
        public readonly string Id;

        [NotNull]
        public readonly string Title;

        [JsonConstructor]
        public ContentPreset([NotNull] string id, [NotNull] string title)
        {
            Id = id;
            Title = title;
        }

        public bool Equals(ContentPreset other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Returns false for null and true for the same reference; otherwise both strings must
            // match ordinally, case included.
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

            return obj is ContentPreset other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Scaling the Id hash by 397 before the XOR keeps swapped Id and Title values from
                // colliding, and unchecked lets the product wrap.
                return (Id.GetHashCode() * 397) ^ Title.GetHashCode();
            }
        }

        public static bool operator ==([CanBeNull] ContentPreset left, [CanBeNull] ContentPreset right) => Equals(left, right);

        public static bool operator !=([CanBeNull] ContentPreset left, [CanBeNull] ContentPreset right) => !Equals(left, right);
    }
}
