/*
 * Internal result of the GraphQL me operation, with RequiresNestingInStation set to false. It
 * holds the Pusher configuration and an optional token. Equality compares both fields, and the
 * hash code uses the same two fields, so equal instances hash alike.
 */
using System;
using JetBrains.Annotations;
using Newtonsoft.Json;
using ValvaTec.Communication.GraphQl;

namespace ValvaTec.Communication.Data.Models
{
    [GraphQlCustomization(OperationName = "me", RequiresNestingInStation = false)]
    internal sealed class UserConfiguration : IGraphQlQueryable, IEquatable<UserConfiguration>
    {
        [JsonConstructor]
        internal UserConfiguration([NotNull] PusherConfiguration pusherConfiguration, [CanBeNull] string token)
        {
            this.PusherConfiguration = pusherConfiguration;
            this.Token = token;
        }

        [NotNull]
        public readonly PusherConfiguration PusherConfiguration;
        [CanBeNull]
        public readonly string Token;

        #region Equality members

        public bool Equals(UserConfiguration other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // PusherConfiguration is compared with its own Equals, which needs this instance's
            // field to be non-null; Token uses ordinal string comparison, under which two nulls
            // are equal.
            return this.PusherConfiguration.Equals(other.PusherConfiguration) && string.Equals(this.Token, other.Token);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // A null obj fails the type test and returns false, so no separate null check is
            // needed.
            return obj is UserConfiguration other && this.Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A null Token contributes 0 to the hash.
                return this.PusherConfiguration.GetHashCode() * 397 ^ (this.Token != null ? this.Token.GetHashCode() : 0);
            }
        }

        public static bool operator ==([CanBeNull] UserConfiguration left, [CanBeNull] UserConfiguration right)
        {
            return object.Equals(left, right);
        }

        public static bool operator !=([CanBeNull] UserConfiguration left, [CanBeNull] UserConfiguration right)
        {
            return !object.Equals(left, right);
        }

        #endregion
    }
}
