/*
 * Holds four non-null strings, Key, Host, AuthEndpoint and Broadcaster, as an immutable internal
 * value that Json.NET builds through its constructor. Two configurations are equal only when all
 * four strings match ordinally. GetHashCode combines the same four strings in the same order, so
 * equal configurations hash alike.
 */
using System;
using JetBrains.Annotations;
using Newtonsoft.Json;

namespace ValvaTec.Communication.Data.Models
{
    internal sealed class PusherConfiguration : IPersistable, IEquatable<PusherConfiguration>
    {
        [NotNull]
        public readonly string Key;
        [NotNull]
        public readonly string Host;
        [NotNull]
        public readonly string AuthEndpoint;
        [NotNull]
        public readonly string Broadcaster;

        [JsonConstructor]
        internal PusherConfiguration([NotNull] string key, [NotNull] string host, [NotNull] string authEndpoint, [NotNull] string broadcaster)
        {
            Key = key;
            Host = host;
            AuthEndpoint = authEndpoint;
            Broadcaster = broadcaster;
        }

        public bool Equals(PusherConfiguration other)
        {
            if (other == null)
            {
                return false;
            }

            // The && chain stops at the first of the four strings that differs.
            return ReferenceEquals(this, other) || string.Equals(Key, other.Key) && string.Equals(Host, other.Host) && string.Equals(AuthEndpoint, other.AuthEndpoint) && string.Equals(Broadcaster, other.Broadcaster);
        }

        public override bool Equals(object obj)
        {
            // A null obj gives false here without an explicit check. ReferenceEquals(this, null)
            // is false, and null fails the `is` test.
            return ReferenceEquals(this, obj) || obj is PusherConfiguration && Equals((PusherConfiguration) obj);
        }

        public override int GetHashCode()
        {
            // unchecked lets each multiplication by 397 wrap on overflow. The four strings are
            // folded in declaration order.
            unchecked
            {
                // All four fields must be non-null, since each hash is taken without a null check.
                int hashCode = Key.GetHashCode();
                hashCode = (hashCode * 397) ^ Host.GetHashCode();
                hashCode = (hashCode * 397) ^ AuthEndpoint.GetHashCode();
                hashCode = (hashCode * 397) ^ Broadcaster.GetHashCode();
                return hashCode;
            }
        }

        /// <summary>
        /// Both operands null gives true and one null gives false. Otherwise the result comes from
        /// left's Equals(object).
        /// </summary>
        public static bool operator ==([CanBeNull] PusherConfiguration left, [CanBeNull] PusherConfiguration right)
        {
            return Equals(left, right);
        }

        public static bool operator !=([CanBeNull] PusherConfiguration left, [CanBeNull] PusherConfiguration right)
        {
            return !Equals(left, right);
        }
    }
}
