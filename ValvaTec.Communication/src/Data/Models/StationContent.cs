/*
 * Immutable record of one content item on a station, filled from JSON through the constructor; it
 * implements IGraphQlOperation and IWebSocketData. The constructor may rebuild the nested Content
 * and stores every other argument as given. Equality and the hash code both cover all eleven
 * fields, so two instances built from the same data compare equal and hash alike.
 */
using System;
using JetBrains.Annotations;
using Newtonsoft.Json;
using ValvaTec.Communication.GraphQl;

namespace ValvaTec.Communication.Data.Models
{
    [GraphQlCustomization(OperationName = "StationGame")]
    [PublicAPI]
    public sealed class StationContent : IGraphQlOperation, IWebSocketData, IEquatable<StationContent>
    {
        [JsonConstructor]
        public StationContent([NotNull] string id, bool enabled, [CanBeNull] Content content, [CanBeNull] int? progress, [CanBeNull] int? eta, [CanBeNull] int? bps,
            [CanBeNull] StationContentErrorType? errorType, [CanBeNull] string errorMessage, [CanBeNull] StationContentStatus? status,
            [CanBeNull] StationContentStatus? targetStatus, [CanBeNull] System.DateTime? updatedAt)
        {
            Id = id;
            // Content is rebuilt only when both statuses are null and content has an Ownership:
            // the copy takes every field from content except the third constructor argument, which
            // is null. Example: status null, targetStatus null and Ownership set gives a new
            // Content; a non-null status, a null content or a null Ownership keeps the given
            // object.
            Content = targetStatus != null || status != null || content?.Ownership is null
                ? content
                : new Content(content.Id, content.Title, null, content.License, content.Preset, content.LaunchMethod,
                    content.FilePath, content.Arguments, content.Uri, content.AppKey);
            Enabled = enabled;
            Progress = progress;
            Eta = eta;
            Bps = bps;
            ErrorType = errorType;
            ErrorMessage = errorMessage;
            Status = status;
            TargetStatus = targetStatus;
            UpdatedAt = updatedAt;
        }

        [NotNull]
        public readonly string Id;
        public readonly bool Enabled;

        /// <summary>
        /// Read from and written to the JSON property named game.
        /// </summary>
        [JsonProperty("game")]
        [CanBeNull]
        public readonly Content Content;
        [CanBeNull]
        public readonly int? Progress;
        [CanBeNull]
        public readonly int? Eta;
        [CanBeNull]
        public readonly int? Bps;
        [CanBeNull]
        public readonly StationContentErrorType? ErrorType;
        [CanBeNull]
        public readonly string ErrorMessage;
        [CanBeNull]
        public readonly StationContentStatus? Status;
        [CanBeNull]
        public readonly StationContentStatus? TargetStatus;
        [CanBeNull]
        public readonly System.DateTime? UpdatedAt;

        #region Equality members

        public bool Equals(StationContent other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Content is compared through object.Equals, so two nulls match and otherwise
            // Content's own Equals decides; the nullable fields match when both sides are null.
            return string.Equals(this.Id, other.Id) && object.Equals(this.Content, other.Content) && this.Enabled == other.Enabled && this.Progress == other.Progress &&
                   this.Eta == other.Eta && this.Bps == other.Bps && this.ErrorType == other.ErrorType && string.Equals(this.ErrorMessage, other.ErrorMessage) &&
                   this.Status == other.Status && this.TargetStatus == other.TargetStatus && this.UpdatedAt.Equals(other.UpdatedAt);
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

            return obj is StationContent other && this.Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplication binds tighter than ^, so this line is (Id hash * 397) ^ Content
                // hash; unchecked lets each step wrap on overflow instead of throwing. Id must be
                // non-null here.
                var hashCode = this.Id.GetHashCode() * 397 ^ (this.Content != null ? this.Content.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ this.Enabled.GetHashCode();
                hashCode = (hashCode * 397) ^ this.Progress.GetHashCode();
                hashCode = (hashCode * 397) ^ this.Eta.GetHashCode();
                hashCode = (hashCode * 397) ^ this.Bps.GetHashCode();
                hashCode = (hashCode * 397) ^ this.ErrorType.GetHashCode();
                hashCode = (hashCode * 397) ^ (this.ErrorMessage != null ? this.ErrorMessage.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ this.Status.GetHashCode();
                hashCode = (hashCode * 397) ^ this.TargetStatus.GetHashCode();
                hashCode = (hashCode * 397) ^ this.UpdatedAt.GetHashCode();
                return hashCode;
            }
        }

        public static bool operator ==([CanBeNull] StationContent left, [CanBeNull] StationContent right)
        {
            // object.Equals handles a null on either side and otherwise calls the Equals(object)
            // override above.
            return object.Equals(left, right);
        }

        public static bool operator !=([CanBeNull] StationContent left, [CanBeNull] StationContent right)
        {
            return !object.Equals(left, right);
        }

        #endregion
    }
}
