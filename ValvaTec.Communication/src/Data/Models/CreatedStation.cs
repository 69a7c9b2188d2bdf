/*
 * Holds the id returned for a station as an immutable value, on a class tagged with the operation
 * name storeStation and a single station argument; two instances are equal when their ids match
 * ordinally, and the hash is the id's hash.
 */
using System;
using JetBrains.Annotations;
using Newtonsoft.Json;
using ValvaTec.Communication.GraphQl;

namespace ValvaTec.Communication.Data.Models
{
    [GraphQlCustomization(OperationName = "storeStation")]
    [GraphQlMutatable("station:StationInput")]
    internal sealed class CreatedStation : IGraphQlMutatable, IEquatable<CreatedStation>
    {
        [NotNull]
        public readonly string Id;

        [JsonConstructor]
        public CreatedStation([NotNull] string id)
        {
            Id = id;
        }

        public bool Equals(CreatedStation other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // A null argument still returns false here, because the type pattern never matches
            // null.
            return obj is CreatedStation other && Equals(other);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        /// <summary>
        /// Static object.Equals handles null operands before reaching the instance Equals.
        /// </summary>
        public static bool operator ==([CanBeNull] CreatedStation left, [CanBeNull] CreatedStation right) => Equals(left, right);

        public static bool operator !=([CanBeNull] CreatedStation left, [CanBeNull] CreatedStation right) => !Equals(left, right);
    }
}
