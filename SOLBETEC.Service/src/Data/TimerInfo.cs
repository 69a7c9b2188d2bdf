/*
 * Session timer state, an end time and a paused flag, with value equality over both fields so
 * identical updates can be recognised.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace SOLBETEC.Service.Data
{
    [ExcludeFromCodeCoverage]
    internal sealed class TimerInfo : IEquatable<TimerInfo>
    {
        public DateTime EndTime;

        [JsonProperty("paused")]
        public bool IsPaused;

        public bool Equals(TimerInfo other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

#pragma warning disable CA1062
            // DateTime.Equals compares ticks only, so equal times with different Kind values count
            // as equal.
            return EndTime.Equals(other.EndTime) && IsPaused == other.IsPaused;
#pragma warning restore CA1062
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return obj is TimerInfo other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Mixes both fields with the same 397 multiply-xor pattern used by Game.
                return (EndTime.GetHashCode() * 397) ^ IsPaused.GetHashCode();
            }
        }

        /// <summary>
        /// The static object.Equals treats two nulls as equal and one null as unequal before
        /// calling the override.
        /// </summary>
        public static bool operator ==(TimerInfo left, TimerInfo right) => Equals(left, right);

        public static bool operator !=(TimerInfo left, TimerInfo right) => !Equals(left, right);
    }
}
