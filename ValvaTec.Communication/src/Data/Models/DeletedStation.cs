/*
 * Holds the id returned for a station as an immutable value, on a class tagged with the operation
 * name deleteStation and a single station argument; two instances are equal when their ids match
 * ordinally, and the hash is the id's hash.
 */
using System;
using JetBrains.Annotations;
using Newtonsoft.Json;
using ValvaTec.Communication.GraphQl;

namespace ValvaTec.Communication.Data.Models
{
    [GraphQlCustomization(OperationName = "deleteStation")]
    [GraphQlMutatable("station:StationInput")]
    internal sealed class DeletedStation : IGraphQlMutatable, IEquatable<DeletedStation>
    {
        [NotNull]
        public readonly string Id;

        [JsonConstructor]
        public DeletedStation([NotNull] string id)
        {
            Id = id;
        }

        public bool Equals(DeletedStation other)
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
            return obj is DeletedStation other && Equals(other);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        /// <summary>
        /// Static object.Equals handles null operands before reaching the instance Equals.
        /// </summary>
        public static bool operator ==([CanBeNull] DeletedStation left, [CanBeNull] DeletedStation right) => Equals(left, right);

        public static bool operator !=([CanBeNull] DeletedStation left, [CanBeNull] DeletedStation right) => !Equals(left, right);
    }
}
