using System;

namespace ValvaTec.SessionTracking
{
    // The members the record generator made for SessionTrackingOptions, written by hand.
    public sealed partial class SessionTrackingOptions
    {
        public SessionTrackingOptions(TimeSpan legacySessionIdentifierRetrievalDelay, Uri apiEndpoint)
        {
            LegacySessionIdentifierRetrievalDelay = legacySessionIdentifierRetrievalDelay;
            ApiEndpoint = apiEndpoint;
        }

        /// <summary>
        /// Mutable builder. Unset members stay at TimeSpan.Zero and a null ApiEndpoint, and
        /// ToImmutable passes them on unchecked.
        /// </summary>
        public sealed class Builder
        {
            public TimeSpan LegacySessionIdentifierRetrievalDelay { get; set; }

            public Uri ApiEndpoint { get; set; }

            public SessionTrackingOptions ToImmutable() => new SessionTrackingOptions(LegacySessionIdentifierRetrievalDelay, ApiEndpoint);
        }
    }
}
