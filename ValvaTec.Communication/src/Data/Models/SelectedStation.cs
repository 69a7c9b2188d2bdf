/*
 * Wraps the non-null Id of a station in an immutable internal value that Json.NET builds through
 * its constructor. Equality and hashing depend only on that Id.
 */
using System;
using JetBrains.Annotations;
using Newtonsoft.Json;

namespace ValvaTec.Communication.Data.Models
{
    internal sealed class SelectedStation : IPersistable, IEquatable<SelectedStation>
    {
        [NotNull]
        public readonly string Id;

        [JsonConstructor]
        internal SelectedStation([NotNull] string id)
        {
            Id = id;
        }

        public bool Equals(SelectedStation other)
        {
            if (other == null)
            {
                return false;
            }

            // The Ids are compared ordinally and case-sensitively. No other state takes part.
            return ReferenceEquals(this, other) || string.Equals(Id, other.Id);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return obj is SelectedStation && Equals((SelectedStation) obj);
        }

        public override int GetHashCode()
        {
            // This relies on the NotNull contract on Id, since a null Id would make this call
            // throw.
            return Id.GetHashCode();
        }

        /// <summary>
        /// Both null gives true and one null gives false. Otherwise the result comes from left's
        /// Equals(object), and != negates it.
        /// </summary>
        public static bool operator ==([CanBeNull] SelectedStation left, [CanBeNull] SelectedStation right)
        {
            return Equals(left, right);
        }

        public static bool operator !=([CanBeNull] SelectedStation left, [CanBeNull] SelectedStation right)
        {
            return !Equals(left, right);
        }
    }
}
