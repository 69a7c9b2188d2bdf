using System;
using Newtonsoft.Json;

namespace ValvaTec.SessionTracking.Api
{
    public sealed class ApiContentSession : IEquatable<ApiContentSession> {
        [JsonProperty("code")]
        public string LegacyId { get; }
        public DateTime StartTime { get; }
        public DateTime? EndTime { get; }
        public long? Duration { get; }
        public int? Cost { get; }
        public ApiContentSessionState? State { get; }
        public ApiContent Content { get; }
        public ApiStation Station { get; }
        public ApiExperience Experience { get; }
        public ApiIdentifiable Booking { get; }
        public ApiIdentifiable Customer { get; }
        public ApiOrganization Organization { get; }
        public ApiLocation Location { get; }

        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public ApiContentSession(string legacyId, DateTime startTime, DateTime? endTime, long? duration, int? cost, ApiContentSessionState? state, ApiContent content, ApiStation station, ApiExperience experience, ApiIdentifiable booking, ApiIdentifiable customer, ApiOrganization organization, ApiLocation location) {
            LegacyId = legacyId;
            StartTime = startTime;
            EndTime = endTime;
            Duration = duration;
            Cost = cost;
            State = state;
            Content = content;
            Station = station;
            Experience = experience;
            Booking = booking;
            Customer = customer;
            Organization = organization;
            Location = location;
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public ApiContentSession Update(string legacyId, DateTime startTime, DateTime? endTime, long? duration, int? cost, ApiContentSessionState? state, ApiContent content, ApiStation station, ApiExperience experience, ApiIdentifiable booking, ApiIdentifiable customer, ApiOrganization organization, ApiLocation location) {
            return new ApiContentSession(legacyId, startTime, endTime, duration, cost, state, content, station, experience, booking, customer, organization, location);
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public ApiContentSession WithLegacyId(string value) {
            return Update(value, this.StartTime, this.EndTime, this.Duration, this.Cost, this.State, this.Content, this.Station, this.Experience, this.Booking, this.Customer, this.Organization, this.Location);
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public ApiContentSession WithStartTime(DateTime value) {
            return Update(this.LegacyId, value, this.EndTime, this.Duration, this.Cost, this.State, this.Content, this.Station, this.Experience, this.Booking, this.Customer, this.Organization, this.Location);
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public ApiContentSession WithEndTime(DateTime? value) {
            return Update(this.LegacyId, this.StartTime, value, this.Duration, this.Cost, this.State, this.Content, this.Station, this.Experience, this.Booking, this.Customer, this.Organization, this.Location);
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public ApiContentSession WithDuration(long? value) {
            return Update(this.LegacyId, this.StartTime, this.EndTime, value, this.Cost, this.State, this.Content, this.Station, this.Experience, this.Booking, this.Customer, this.Organization, this.Location);
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public ApiContentSession WithCost(int? value) {
            return Update(this.LegacyId, this.StartTime, this.EndTime, this.Duration, value, this.State, this.Content, this.Station, this.Experience, this.Booking, this.Customer, this.Organization, this.Location);
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public ApiContentSession WithState(ApiContentSessionState? value) {
            return Update(this.LegacyId, this.StartTime, this.EndTime, this.Duration, this.Cost, value, this.Content, this.Station, this.Experience, this.Booking, this.Customer, this.Organization, this.Location);
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public ApiContentSession WithContent(ApiContent value) {
            return Update(this.LegacyId, this.StartTime, this.EndTime, this.Duration, this.Cost, this.State, value, this.Station, this.Experience, this.Booking, this.Customer, this.Organization, this.Location);
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public ApiContentSession WithStation(ApiStation value) {
            return Update(this.LegacyId, this.StartTime, this.EndTime, this.Duration, this.Cost, this.State, this.Content, value, this.Experience, this.Booking, this.Customer, this.Organization, this.Location);
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public ApiContentSession WithExperience(ApiExperience value) {
            return Update(this.LegacyId, this.StartTime, this.EndTime, this.Duration, this.Cost, this.State, this.Content, this.Station, value, this.Booking, this.Customer, this.Organization, this.Location);
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public ApiContentSession WithBooking(ApiIdentifiable value) {
            return Update(this.LegacyId, this.StartTime, this.EndTime, this.Duration, this.Cost, this.State, this.Content, this.Station, this.Experience, value, this.Customer, this.Organization, this.Location);
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public ApiContentSession WithCustomer(ApiIdentifiable value) {
            return Update(this.LegacyId, this.StartTime, this.EndTime, this.Duration, this.Cost, this.State, this.Content, this.Station, this.Experience, this.Booking, value, this.Organization, this.Location);
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public ApiContentSession WithOrganization(ApiOrganization value) {
            return Update(this.LegacyId, this.StartTime, this.EndTime, this.Duration, this.Cost, this.State, this.Content, this.Station, this.Experience, this.Booking, this.Customer, value, this.Location);
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public ApiContentSession WithLocation(ApiLocation value) {
            return Update(this.LegacyId, this.StartTime, this.EndTime, this.Duration, this.Cost, this.State, this.Content, this.Station, this.Experience, this.Booking, this.Customer, this.Organization, value);
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public override string ToString() {
            return new { LegacyId, StartTime, EndTime, Duration, Cost, State, Content, Station, Experience, Booking, Customer, Organization, Location }.ToString();
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public ApiContentSession.Builder ToBuilder() {
            var result = new ApiContentSession.Builder();
            result.LegacyId = LegacyId;
            result.StartTime = StartTime;
            result.EndTime = EndTime;
            result.Duration = Duration;
            result.Cost = Cost;
            result.State = State;
            result.Content = Content;
            result.Station = Station;
            result.Experience = Experience;
            result.Booking = Booking;
            result.Customer = Customer;
            result.Organization = Organization;
            result.Location = Location;
            return result;
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public void Deconstruct(out string legacyId, out DateTime startTime, out DateTime? endTime, out long? duration, out int? cost, out ApiContentSessionState? state, out ApiContent content, out ApiStation station, out ApiExperience experience, out ApiIdentifiable booking, out ApiIdentifiable customer, out ApiOrganization organization, out ApiLocation location) {
            legacyId = LegacyId;
            startTime = StartTime;
            endTime = EndTime;
            duration = Duration;
            cost = Cost;
            state = State;
            content = Content;
            station = Station;
            experience = Experience;
            booking = Booking;
            customer = Customer;
            organization = Organization;
            location = Location;
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public override bool Equals(object obj) { return Equals(obj as ApiContentSession); }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public override int GetHashCode() {
            unchecked { // Overflow is fine, just wrap
                int hash = (int) 2085527896;
                hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(LegacyId);
                hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<DateTime>.Default.GetHashCode(StartTime);
                hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<DateTime?>.Default.GetHashCode(EndTime);
                hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<long?>.Default.GetHashCode(Duration);
                hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<int?>.Default.GetHashCode(Cost);
                hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<ApiContentSessionState?>.Default.GetHashCode(State);
                hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<ApiContent>.Default.GetHashCode(Content);
                hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<ApiStation>.Default.GetHashCode(Station);
                hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<ApiExperience>.Default.GetHashCode(Experience);
                hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<ApiIdentifiable>.Default.GetHashCode(Booking);
                hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<ApiIdentifiable>.Default.GetHashCode(Customer);
                hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<ApiOrganization>.Default.GetHashCode(Organization);
                hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<ApiLocation>.Default.GetHashCode(Location);
                return hash;
            }
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public bool Equals(ApiContentSession other) {
            return ((object)this == other)
                || other != null
                && LegacyId == other.LegacyId
                && System.Collections.Generic.EqualityComparer<DateTime>.Default.Equals(StartTime, other.StartTime)
                && System.Collections.Generic.EqualityComparer<DateTime?>.Default.Equals(EndTime, other.EndTime)
                && Duration == other.Duration
                && Cost == other.Cost
                && System.Collections.Generic.EqualityComparer<ApiContentSessionState?>.Default.Equals(State, other.State)
                && System.Collections.Generic.EqualityComparer<ApiContent>.Default.Equals(Content, other.Content)
                && System.Collections.Generic.EqualityComparer<ApiStation>.Default.Equals(Station, other.Station)
                && System.Collections.Generic.EqualityComparer<ApiExperience>.Default.Equals(Experience, other.Experience)
                && System.Collections.Generic.EqualityComparer<ApiIdentifiable>.Default.Equals(Booking, other.Booking)
                && System.Collections.Generic.EqualityComparer<ApiIdentifiable>.Default.Equals(Customer, other.Customer)
                && System.Collections.Generic.EqualityComparer<ApiOrganization>.Default.Equals(Organization, other.Organization)
                && System.Collections.Generic.EqualityComparer<ApiLocation>.Default.Equals(Location, other.Location);
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public static bool operator == (ApiContentSession left, ApiContentSession right) {
            return System.Collections.Generic.EqualityComparer<ApiContentSession>.Default.Equals(left, right);
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public static bool operator != (ApiContentSession left, ApiContentSession right) {
            return !(left == right);
        }

        public class Builder
        {
            [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
            public string LegacyId { get; set; }
            [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
            public DateTime StartTime { get; set; }
            [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
            public DateTime? EndTime { get; set; }
            [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
            public long? Duration { get; set; }
            [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
            public int? Cost { get; set; }
            [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
            public ApiContentSessionState? State { get; set; }
            [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
            public ApiContent Content { get; set; }
            [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
            public ApiStation Station { get; set; }
            [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
            public ApiExperience Experience { get; set; }
            [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
            public ApiIdentifiable Booking { get; set; }
            [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
            public ApiIdentifiable Customer { get; set; }
            [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
            public ApiOrganization Organization { get; set; }
            [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
            public ApiLocation Location { get; set; }

            [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
            public ApiContentSession ToImmutable() {
                return new ApiContentSession(this.LegacyId, this.StartTime, this.EndTime, this.Duration, this.Cost, this.State, this.Content, this.Station, this.Experience, this.Booking, this.Customer, this.Organization, this.Location);
            }
        }
    }
}
