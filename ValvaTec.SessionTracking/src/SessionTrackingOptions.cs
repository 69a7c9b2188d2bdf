/*
 * Settings record whose delay sets how long sessions wait before their identifier lookup.
 */
using Amadevus.RecordGenerator;
using System;

namespace ValvaTec.SessionTracking
{
    [Record]
    public sealed partial class SessionTrackingOptions
    {
        public TimeSpan LegacySessionIdentifierRetrievalDelay { get; }

        public Uri ApiEndpoint { get; }
    }
}
