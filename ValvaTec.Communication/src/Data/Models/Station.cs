/*
 * Immutable station configuration read from the "station" property of a GraphQL response and built
 * by Json.NET through the internal constructor. The constructor puts the content entries into Id
 * order, which lets the ordered comparison in Equals and the ordered fold in GetHashCode see the
 * same entries alike. Equals and GetHashCode cover all seventeen fields in the same order, from Id
 * through the three IdContainer references. The == and != operators route through static
 * object.Equals, so null on either side is handled before the typed Equals runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Newtonsoft.Json;
using ValvaTec.Communication.GraphQl;

namespace ValvaTec.Communication.Data.Models
{
    /// <summary>
    /// ResponseLookup names the JSON property that holds the station object in the GraphQL
    /// response.
    /// </summary>
    [PublicAPI]
    [GraphQlCustomization(OperationName = "", ResponseLookup = "station")]
    public sealed class Station : IGraphQlQueryable, IPersistable, IWebSocketData, IEquatable<Station>
    {
        [NotNull]
        public readonly string Id;

        [NotNull]
        public readonly string Title;
        /// <summary>
        /// The JSON key is "stationGames" even though the field is named Content.
        /// </summary>
        [NotNull, ItemNotNull, JsonProperty("stationGames")]
        public readonly IReadOnlyList<StationContent> Content;

        /// <summary>
        /// Boolean keys missing from the JSON leave these flags false, because Json.NET passes
        /// default values for constructor parameters it finds no data for.
        /// </summary>
        [JsonProperty("quitGameOnTimeUp")]
        public readonly bool ShouldQuitContentOnTimeUp;
        [JsonProperty("defaultDashboardElementsEnabled")]
        public readonly bool AreDefaultDashboardElementsEnabled;
        [JsonProperty("launcherEnabled")]
        public readonly bool IsLauncherEnabled;
        [JsonProperty("timerEnabled")]
        public readonly bool IsTimerEnabled;
        [JsonProperty("themeParkModeEnabled")]
        public readonly bool IsThemeParkModeEnabled;
        /// <summary>
        /// Nullable, so a missing idle mode is kept separate from the enum's default member.
        /// </summary>
        [CanBeNull]
        public readonly IdleMode? IdleMode;
        /// <summary>
        /// No JsonProperty, so this binds to the key "idleModeVolume" by name match.
        /// </summary>
        public readonly float IdleModeVolume;
        [JsonProperty("overlayRestrictionsEnabled")]
        public readonly bool AreOverlayRestrictionsEnabled;
        [JsonProperty("launcherContentPreviewEnabled")]
        public readonly bool IsLauncherContentPreviewEnabled;
        [JsonProperty("safetyMode")]
        public readonly bool IsSafetyModeEnabled;
        [JsonProperty("maintenanceModeEnabled")]
        public readonly bool IsMaintenanceModeEnabled;

        /// <summary>
        /// These three references take part in Equals and GetHashCode through IdContainer's own
        /// members, so any change to how IdContainer compares changes how stations compare.
        /// </summary>
        [NotNull]
        public readonly IdContainer Organization;
        [NotNull]
        public readonly IdContainer Experience;
        [NotNull]
        public readonly IdContainer Location;

        /// <summary>
        /// Content must be non-null; OrderBy throws ArgumentNullException otherwise.
        /// </summary>
        [JsonConstructor]
        internal Station([NotNull] string id, [NotNull] string title, [NotNull, ItemNotNull, JsonProperty("stationGames")] IReadOnlyList<StationContent> content, bool shouldQuitContentOnTimeUp, bool areDefaultDashboardElementsEnabled, bool isLauncherEnabled, bool isTimerEnabled, bool isThemeParkModeEnabled, [CanBeNull] IdleMode? idleMode, float idleModeVolume, bool areOverlayRestrictionsEnabled, bool isLauncherContentPreviewEnabled, bool isSafetyModeEnabled, bool isMaintenanceModeEnabled, [NotNull] IdContainer organization, [NotNull] IdContainer experience, [NotNull] IdContainer location)
        {
            // Json.NET pairs each parameter with the same-named member, ignoring case, and reads
            // it from that member's JSON key. For example, shouldQuitContentOnTimeUp is filled
            // from "quitGameOnTimeUp".
            Id = id;
            Title = title;
            // Sorting by Id copies the list into a stable order, so Equals's ordered SequenceEqual
            // does not depend on the order the server sent items in. Items with equal Ids keep
            // their incoming order, because OrderBy is stable.
            Content = content.OrderBy(stationContent => stationContent.Id).ToList();
            ShouldQuitContentOnTimeUp = shouldQuitContentOnTimeUp;
            AreDefaultDashboardElementsEnabled = areDefaultDashboardElementsEnabled;
            IsLauncherEnabled = isLauncherEnabled;
            IsTimerEnabled = isTimerEnabled;
            IsThemeParkModeEnabled = isThemeParkModeEnabled;
            // A null IdleMode stays null. Equals compares it with lifted ==, which is true for two
            // nulls and false when only one side has a value.
            IdleMode = idleMode;
            IdleModeVolume = idleModeVolume;
            AreOverlayRestrictionsEnabled = areOverlayRestrictionsEnabled;
            IsLauncherContentPreviewEnabled = isLauncherContentPreviewEnabled;
            IsSafetyModeEnabled = isSafetyModeEnabled;
            IsMaintenanceModeEnabled = isMaintenanceModeEnabled;
            Organization = organization;
            Experience = experience;
            Location = location;
        }

        public bool Equals(Station other)
        {
            // This == calls the overloaded operator, which reaches object.Equals(other, null) and
            // is true only when other is null, so the check does not recurse.
            if (other == null)
            {
                return false;
            }

            // IdContainer fields are compared with their own Equals, so a null Organization,
            // Experience or Location here throws instead of returning false.
            return ReferenceEquals(this, other) || string.Equals(Id, other.Id) && string.Equals(Title, other.Title) && Content.SequenceEqual(other.Content) && ShouldQuitContentOnTimeUp == other.ShouldQuitContentOnTimeUp && AreDefaultDashboardElementsEnabled == other.AreDefaultDashboardElementsEnabled && IsLauncherEnabled == other.IsLauncherEnabled && IsTimerEnabled == other.IsTimerEnabled && IsThemeParkModeEnabled == other.IsThemeParkModeEnabled && IdleMode == other.IdleMode && IdleModeVolume.Equals(other.IdleModeVolume) && AreOverlayRestrictionsEnabled == other.AreOverlayRestrictionsEnabled && IsLauncherContentPreviewEnabled == other.IsLauncherContentPreviewEnabled && IsSafetyModeEnabled == other.IsSafetyModeEnabled && IsMaintenanceModeEnabled == other.IsMaintenanceModeEnabled && Organization.Equals(other.Organization) && Experience.Equals(other.Experience) && Location.Equals(other.Location);
        }

        /// <summary>
        /// Null and same-reference cases return early. A non-Station object fails the is test, so
        /// the cast never runs on it.
        /// </summary>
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

            return obj is Station && Equals((Station) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Starts from the Id hash and mixes in each later field by multiplying the running
                // value by 397 and XOR-ing in that field's hash. unchecked lets the multiplication
                // wrap instead of throwing. For example, an Id hash of 1 and a Title hash of 2
                // give 1*397 ^ 2 = 399 after two steps.
                int hashCode = Id.GetHashCode();
                hashCode = (hashCode * 397) ^ Title.GetHashCode();
                // Content was sorted in the constructor, so two stations with the same entries
                // fold them in the same order. With no content, this step XORs in 0.
                hashCode = (hashCode * 397) ^ Content.Aggregate(0, (hash, content) => (hash * 397) ^ content.GetHashCode());
                // Each bool adds 1 for true and 0 for false before the next multiply.
                hashCode = (hashCode * 397) ^ ShouldQuitContentOnTimeUp.GetHashCode();
                hashCode = (hashCode * 397) ^ AreDefaultDashboardElementsEnabled.GetHashCode();
                hashCode = (hashCode * 397) ^ IsLauncherEnabled.GetHashCode();
                hashCode = (hashCode * 397) ^ IsTimerEnabled.GetHashCode();
                hashCode = (hashCode * 397) ^ IsThemeParkModeEnabled.GetHashCode();
                // Nullable enum hashes as 0 when null.
                hashCode = (hashCode * 397) ^ IdleMode.GetHashCode();
                // Equals uses float.Equals, which, unlike ==, counts two NaN volumes as equal. A
                // NaN volume therefore still equals itself.
                hashCode = (hashCode * 397) ^ IdleModeVolume.GetHashCode();
                hashCode = (hashCode * 397) ^ AreOverlayRestrictionsEnabled.GetHashCode();
                hashCode = (hashCode * 397) ^ IsLauncherContentPreviewEnabled.GetHashCode();
                hashCode = (hashCode * 397) ^ IsSafetyModeEnabled.GetHashCode();
                hashCode = (hashCode * 397) ^ IsMaintenanceModeEnabled.GetHashCode();
                hashCode = (hashCode * 397) ^ Organization.GetHashCode();
                hashCode = (hashCode * 397) ^ Experience.GetHashCode();
                hashCode = (hashCode * 397) ^ Location.GetHashCode();
                return hashCode;
            }
        }

        public static bool operator ==([CanBeNull] Station left, [CanBeNull] Station right)
        {
            return Equals(left, right);
        }

        public static bool operator !=([CanBeNull] Station left, [CanBeNull] Station right)
        {
            // Defined as the exact negation of ==, so the two operators never disagree.
            return !Equals(left, right);
        }
    }
}
