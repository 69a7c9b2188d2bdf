/*
 * Holds the result of an authentication request as an immutable value: whether the user may pair
 * stations, a token string and an optional organization, filled in by Json.NET through the marked
 * constructor. Equality compares all three fields and the hash mixes the same three, so equal
 * instances hash alike.
 */
using System;
using JetBrains.Annotations;
using Newtonsoft.Json;
using ValvaTec.Communication.GraphQl;

namespace ValvaTec.Communication.Data.Models
{
    [GraphQlCustomization(OperationName = "authenticateUser")]
    [GraphQlMutatable("email:String!", "password:String!")]
    internal sealed class AuthenticatedUser : IGraphQlMutatable, IEquatable<AuthenticatedUser>
    {
        public readonly bool CanPairStations;

        [NotNull]
        public readonly string Token;

        [CanBeNull]
        public readonly OrganizationOverview Organization;

        [JsonConstructor]
        internal AuthenticatedUser(bool canPairStations, [NotNull] string token, [CanBeNull] OrganizationOverview organization)
        {
            CanPairStations = canPairStations;
            Token = token;
            Organization = organization;
        }

        /// <summary>
        /// Null is never equal and the same reference is equal at once; otherwise all three fields
        /// must match, with Organization compared through static Equals so two null organizations
        /// count as equal.
        /// </summary>
        public bool Equals(AuthenticatedUser other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return CanPairStations == other.CanPairStations &&
                   string.Equals(Token, other.Token) &&
                   Equals(Organization, other.Organization);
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

            return obj is AuthenticatedUser other && Equals(other);
        }

        /// <summary>
        /// Mixes the fields by multiplying by 397 and XOR-ing, with unchecked letting overflow
        /// wrap. For example, CanPairStations true hashes to 1, then 1 * 397 = 397 is XOR-ed with
        /// the token hash; a null Organization contributes 0.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = CanPairStations.GetHashCode();
                hashCode = (hashCode * 397) ^ Token.GetHashCode();
                hashCode = (hashCode * 397) ^ (Organization != null ? Organization.GetHashCode() : 0);
                return hashCode;
            }
        }

        public static bool operator ==([CanBeNull] AuthenticatedUser left, [CanBeNull] AuthenticatedUser right) => Equals(left, right);

        public static bool operator !=([CanBeNull] AuthenticatedUser left, [CanBeNull] AuthenticatedUser right) => !Equals(left, right);
    }
}
