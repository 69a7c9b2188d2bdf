/*
 * Defines the JSON shape of a recorded ad impression. The constructor copies the placement
 * position, rotation, format, id, start and end times and placement type from a TrackedImpression,
 * and builds a new Headset from its headset. The launcher, station, organization, location,
 * booking and experience ids and the Session are not set there, so they stay null until a caller
 * assigns them.
 */
using System;
using SOLBETEC.IPC;
using SOLBETEC.IPC.Advertisements;

namespace SOLBETEC.Service.Systems.IPC.Advertisements
{
    internal sealed class RecordedImpression
    {
        [Newtonsoft.Json.JsonProperty("launcher_id")]
        public string LauncherId { get; set; }
        [Newtonsoft.Json.JsonProperty("ad_position")]
        public Vector3 PlacementPosition;
        [Newtonsoft.Json.JsonProperty("ad_rotation")]
        public Vector3 PlacementRotation;
        [Newtonsoft.Json.JsonProperty("ad_format")]
        public AdFormat AdFormat;
        [Newtonsoft.Json.JsonProperty("station_id")]
        public string StationId { get; set; }
        [Newtonsoft.Json.JsonProperty("organization_id")]
        public string OrganizationId { get; set; }
        [Newtonsoft.Json.JsonProperty("location_id")]
        public string LocationId { get; set; }
        [Newtonsoft.Json.JsonProperty("booking_id")]
        public string BookingId { get; set; }
        [Newtonsoft.Json.JsonProperty("experience_id")]
        public string ExperienceId { get; set; }
        /// <summary>
        /// Headset and Session have no JsonProperty attribute, so by default Newtonsoft writes them
        /// under their member names.
        /// </summary>
        public Headset Headset;
        public Session Session;
        [Newtonsoft.Json.JsonProperty("placement_id")]
        public string PlacementId;
        [Newtonsoft.Json.JsonProperty("start_time")]
        public DateTime StartTime;
        [Newtonsoft.Json.JsonProperty("end_time")]
        public DateTime EndTime;
        [Newtonsoft.Json.JsonProperty("source")]
        public PlacementType Source;

        public RecordedImpression(TrackedImpression trackedImpression)
        {
            this.PlacementPosition = trackedImpression.PlacementPosition;
            this.PlacementRotation = trackedImpression.PlacementRotation;
            this.AdFormat = trackedImpression.AdFormat;
            // Builds a separate Headset object rather than storing the tracked impression's own
            // instance.
            this.Headset = new Headset(trackedImpression.Headset);
            this.PlacementId = trackedImpression.PlacementId;
            this.StartTime = trackedImpression.StartTime;
            this.EndTime = trackedImpression.EndTime;
            // The tracked PlacementType is serialized under the "source" key.
            this.Source = trackedImpression.PlacementType;
        }
    }
    
    internal sealed class Session {
        /// <summary>
        /// The attribute makes Newtonsoft serialize this private field, so a Session is written as
        /// an object with a single "uuid" key.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("uuid")]
        private string _id;

        public Session(string sessionId)
        {
            _id = sessionId;
        }
    }
}
