/*
 * Wraps a single token string as an immutable value that Json.NET can build through its
 * constructor; two instances are equal when their strings match ordinally, and the hash is the
 * string's own hash, so equal tokens hash alike.
 */
using System;
using JetBrains.Annotations;
using Newtonsoft.Json;

namespace ValvaTec.Communication.Data.Models
{
    [PublicAPI]
    public sealed class AuthenticationToken : IPersistable, IEquatable<AuthenticationToken>
    {
        [NotNull]
        public readonly string Value;

        [JsonConstructor]
        public AuthenticationToken([NotNull] string value)
        {
            Value = value;
        }

        /// <summary>
        /// Returns false for null and true for the same reference; otherwise compares Value
        /// ordinally, so case matters.
        /// </summary>
        public bool Equals(AuthenticationToken other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return string.Equals(Value, other.Value);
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

            return obj is AuthenticationToken other && Equals(other);
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        /// <summary>
        /// Routes through static object.Equals, so two null operands compare equal and a single
        /// null compares unequal without throwing.
        /// </summary>
        public static bool operator ==([CanBeNull] AuthenticationToken left, [CanBeNull] AuthenticationToken right) => Equals(left, right);

        public static bool operator !=([CanBeNull] AuthenticationToken left, [CanBeNull] AuthenticationToken right) => !Equals(left, right);
    }
}
