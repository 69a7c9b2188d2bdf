/*
 * Snapshot of one tracked device's connection, class, role and battery state, with a comparison
 * that ignores battery jitter below one percentage point so callers can skip near-identical
 * updates.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using SOLBETEC.FixedOpenVRInterop.Native;

namespace SOLBETEC.Service.Data
{
    [ExcludeFromCodeCoverage]
    internal struct DeviceInfo
    {
        /// <summary>
        /// Battery is compared as a fraction, so 0.01 means one percentage point.
        /// </summary>
        private const float PercentageThreshold = 0.01F;

        public string SerialNumber;
        [JsonIgnore] public bool IsConnected;
        [JsonIgnore] public bool ProvidesBatteryStatus;
        [JsonProperty("type")] public ETrackedDeviceClass? Class;
        [JsonProperty("role")] public ETrackedControllerRole? ControllerRole;
        [JsonProperty("charging")] public bool? IsCharging;
        public float? Battery;

        /// <summary>
        /// Serial numbers compare case-insensitively. The JSON-ignored flags still count. A battery
        /// reading appearing or disappearing counts as different. Otherwise the difference must
        /// exceed the threshold: 0.50 vs 0.505 is not different, while 0.50 vs 0.52 is.
        /// </summary>
        [SuppressMessage("ReSharper", "PossibleInvalidOperationException")]
        public bool IsDifferentEnoughComparedTo(DeviceInfo other)
        {
            return !string.Equals(SerialNumber, other.SerialNumber, StringComparison.InvariantCultureIgnoreCase)
                   || IsConnected != other.IsConnected
                   || ProvidesBatteryStatus != other.ProvidesBatteryStatus
                   || Class != other.Class
                   || ControllerRole != other.ControllerRole
                   || IsCharging != other.IsCharging
                   || Battery.HasValue != other.Battery.HasValue
                   || (Battery.HasValue && other.Battery.HasValue
                                        && Math.Abs(Battery.Value - other.Battery.Value) > PercentageThreshold);
        }
    }
}
