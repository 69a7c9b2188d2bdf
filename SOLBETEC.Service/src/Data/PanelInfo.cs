/*
 * Describes one panel's identity, usage, render rectangle, collision rectangles, frozen state and
 * optional modal parent, and gives it value equality. Id and ModalParentId compare ignoring case,
 * and GetHashCode hashes them with the same case-insensitive comparer, so equal panels hash alike.
 * Collision rectangles go through one sequence comparer in both Equals and GetHashCode. The == and
 * != operators route through object.Equals.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using Newtonsoft.Json;
using SOLBETEC.Service.Utilities;

namespace SOLBETEC.Service.Data
{
    [ExcludeFromCodeCoverage]
    internal sealed class PanelInfo : IEquatable<PanelInfo>
    {
        public string Id = string.Empty;
        public PanelUsage Usage;

        /// <summary>
        /// In JSON this field is named "freezeRendering", so that name, not the field name, must
        /// appear in serialized data.
        /// </summary>
        [JsonProperty("freezeRendering")]
        public bool IsRenderingFrozen;

        /// <summary>
        /// May be null; Equals then matches only another null, and the hash adds 0 for it.
        /// </summary>
        public string ModalParentId;
        /// <summary>
        /// Starts as an empty array so comparisons and hashing never meet a null list by default.
        /// </summary>
        public IList<RectangleF> CollisionRectangles = Array.Empty<RectangleF>();
        public RectangleF RenderRectangle;

        /// <summary>
        /// The same comparer instance serves Equals and GetHashCode, keeping the two consistent for
        /// rectangle lists.
        /// </summary>
        private static readonly SequenceEqualityComparer<RectangleF> CollisionRectanglesComparer = new SequenceEqualityComparer<RectangleF>();

        public bool Equals(PanelInfo other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // CollisionRectangles is compared and hashed element by element, whatever its list type.
            return string.Equals(Id, other.Id, StringComparison.InvariantCultureIgnoreCase)
                   && Usage == other.Usage
                   && IsRenderingFrozen == other.IsRenderingFrozen
                   && string.Equals(ModalParentId, other.ModalParentId, StringComparison.InvariantCultureIgnoreCase)
                   && RenderRectangle.Equals(other.RenderRectangle)
                   && CollisionRectanglesComparer.Equals(CollisionRectangles, other.CollisionRectangles);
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

            return obj is PanelInfo other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Id is hashed without a null check, so it must be non-null here; the empty-string
                // default satisfies this unless a caller assigns null.
                var hashCode = StringComparer.InvariantCultureIgnoreCase.GetHashCode(Id);
                // Usage is cast to int so its numeric value feeds the hash directly.
                hashCode = (hashCode * 397) ^ (int)Usage;
                hashCode = (hashCode * 397) ^ IsRenderingFrozen.GetHashCode();
                hashCode = (hashCode * 397) ^ (ModalParentId != null
                    ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(ModalParentId)
                    : 0);
                hashCode = (hashCode * 397) ^ RenderRectangle.GetHashCode();
                hashCode = (hashCode * 397) ^ CollisionRectanglesComparer.GetHashCode(CollisionRectangles);
                return hashCode;
            }
        }

        /// <summary>
        /// object.Equals handles null on either side before calling the overridden Equals, so
        /// comparing two null panels gives true.
        /// </summary>
        public static bool operator ==(PanelInfo left, PanelInfo right) => Equals(left, right);

        public static bool operator !=(PanelInfo left, PanelInfo right) => !Equals(left, right);
    }
}
