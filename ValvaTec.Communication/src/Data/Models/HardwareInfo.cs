/*
 * Holds an immutable snapshot of a machine's hardware, operating system, VR runtime and play-area
 * details, which Json.NET reads and writes under the snake_case names given in the JsonProperty
 * attributes. Each value is a public readonly field that only the constructor sets, so an instance
 * cannot change after it is built or deserialized. Value equality covers all 21 fields. The typed
 * Equals does the comparison, while Equals(object) and the == and != operators route to it.
 * GetHashCode folds the same fields in the same order, so instances that compare equal produce the
 * same hash.
 */
using System;
using JetBrains.Annotations;
using Newtonsoft.Json;

namespace ValvaTec.Communication.Data.Models
{
    [PublicAPI]
    public sealed class HardwareInfo : IEquatable<HardwareInfo>
    {
        /// <summary>
        /// Equality compares this and the other float fields with float.Equals rather than ==. As a
        /// result NaN matches NaN, and 0 matches -0.
        /// </summary>
        [JsonProperty("ram")]
        public readonly float RamCapacity;
        /// <summary>
        /// Any of the string fields may be null. Two nulls compare equal in Equals, and a null
        /// contributes 0 to the hash.
        /// </summary>
        [CanBeNull, JsonProperty("cpu_name")]
        public readonly string CpuName;
        [JsonProperty("cpu_cores")]
        public readonly uint CpuCores;
        [JsonProperty("cpu_clock")]
        public readonly uint CpuClock;

        [CanBeNull, JsonProperty("gpu_name")]
        public readonly string GpuName;
        [JsonProperty("vram")]
        public readonly float VramCapacity;
        [CanBeNull, JsonProperty("gpu_driver")]
        public readonly string GpuDriverVersion;

        [CanBeNull, JsonProperty("os_name")]
        public readonly string OsName;
        [CanBeNull, JsonProperty("os_version")]
        public readonly string OsVersion;

        [CanBeNull, JsonProperty("anti_virus")]
        public readonly string AntiVirusName;

        [CanBeNull, JsonProperty("steamvr_path")]
        public readonly string SteamVRRuntimePath;
        [CanBeNull, JsonProperty("steamvr_version")]
        public readonly string SteamVRVersion;
        [CanBeNull, JsonProperty("oculus_path")]
        public readonly string OculusRuntimePath;
        [CanBeNull, JsonProperty("oculus_version")]
        public readonly string OculusVersion;
        [CanBeNull, JsonProperty("revive_path")]
        public readonly string ReviveRuntimePath;
        [CanBeNull, JsonProperty("revive_version")]
        public readonly string ReviveVersion;

        /// <summary>
        /// In the hash this bool contributes 1 when true and 0 when false.
        /// </summary>
        [JsonProperty("omni_connected")]
        public readonly bool IsOmniConnected;
        [JsonProperty("playarea_width")]
        public readonly float PlayAreaWidth;
        [JsonProperty("playarea_depth")]
        public readonly float PlayAreaDepth;

        [CanBeNull, JsonProperty("headset_name")]
        public readonly string HeadsetModelName;
        [CanBeNull, JsonProperty("controllers_name")]
        public readonly string ControllersModelName;

        /// <summary>
        /// The JsonConstructor attribute makes Json.NET build instances through this constructor.
        /// Arguments are assigned to fields with no checks, so nulls, zeros or negative floats are
        /// kept exactly as given.
        /// </summary>
        [PublicAPI]
        [JsonConstructor]
        public HardwareInfo(float ramCapacity, [CanBeNull] string cpuName, uint cpuCores, uint cpuClock, [CanBeNull] string gpuName, float vramCapacity, [CanBeNull] string gpuDriverVersion, [CanBeNull] string osName, [CanBeNull] string osVersion, [CanBeNull] string antiVirusName, [CanBeNull] string steamVRRuntimePath, [CanBeNull] string steamVRVersion, [CanBeNull] string oculusRuntimePath, [CanBeNull] string oculusVersion, [CanBeNull] string reviveRuntimePath, [CanBeNull] string reviveVersion, bool isOmniConnected, float playAreaWidth, float playAreaDepth, [CanBeNull] string headsetModelName, [CanBeNull] string controllersModelName)
        {
            RamCapacity = ramCapacity;
            CpuName = cpuName;
            CpuCores = cpuCores;
            CpuClock = cpuClock;
            GpuName = gpuName;
            VramCapacity = vramCapacity;
            GpuDriverVersion = gpuDriverVersion;
            OsName = osName;
            OsVersion = osVersion;
            AntiVirusName = antiVirusName;
            SteamVRRuntimePath = steamVRRuntimePath;
            SteamVRVersion = steamVRVersion;
            OculusRuntimePath = oculusRuntimePath;
            OculusVersion = oculusVersion;
            ReviveRuntimePath = reviveRuntimePath;
            ReviveVersion = reviveVersion;
            IsOmniConnected = isOmniConnected;
            PlayAreaWidth = playAreaWidth;
            PlayAreaDepth = playAreaDepth;
            HeadsetModelName = headsetModelName;
            ControllersModelName = controllersModelName;
        }

        public bool Equals(HardwareInfo other)
        {
            // This goes through operator ==, which calls the static object.Equals. That call
            // answers a null comparison by reference checks alone and never calls back into this
            // method, so there is no recursion.
            if (other == null)
            {
                return false;
            }

            // The reference check is a shortcut. After it, the && chain stops at the first field
            // that differs. string.Equals compares ordinally and case-sensitively, so "Rift" and
            // "rift" count as different values.
            return ReferenceEquals(this, other) || RamCapacity.Equals(other.RamCapacity) && string.Equals(CpuName, other.CpuName) && CpuCores == other.CpuCores && CpuClock == other.CpuClock && string.Equals(GpuName, other.GpuName) && VramCapacity.Equals(other.VramCapacity) && string.Equals(GpuDriverVersion, other.GpuDriverVersion) && string.Equals(OsName, other.OsName) && string.Equals(OsVersion, other.OsVersion) && string.Equals(AntiVirusName, other.AntiVirusName) && string.Equals(SteamVRRuntimePath, other.SteamVRRuntimePath) && string.Equals(SteamVRVersion, other.SteamVRVersion) && string.Equals(OculusRuntimePath, other.OculusRuntimePath) && string.Equals(OculusVersion, other.OculusVersion) && string.Equals(ReviveRuntimePath, other.ReviveRuntimePath) && string.Equals(ReviveVersion, other.ReviveVersion) && IsOmniConnected == other.IsOmniConnected && PlayAreaWidth.Equals(other.PlayAreaWidth) && PlayAreaDepth.Equals(other.PlayAreaDepth) && string.Equals(HeadsetModelName, other.HeadsetModelName) && string.Equals(ControllersModelName, other.ControllersModelName);
        }

        /// <summary>
        /// The type is sealed, so the `is` check below accepts only HardwareInfo itself before
        /// handing off to the typed Equals.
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

            return obj is HardwareInfo && Equals((HardwareInfo) obj);
        }

        public override int GetHashCode()
        {
            // unchecked lets the repeated multiplication by 397 wrap on overflow instead of
            // throwing, even in a build with overflow checking on.
            unchecked
            {
                // Each later step computes hash * 397 XOR the next field's hash. For example, a
                // running hash of 1 followed by a null CpuName gives 1 * 397 ^ 0 = 397. Keep the
                // field order identical to Equals when adding fields.
                int hashCode = RamCapacity.GetHashCode();
                hashCode = (hashCode * 397) ^ (CpuName != null ? CpuName.GetHashCode() : 0);
                // The uint is reinterpreted as an int, so a value above int.MaxValue becomes
                // negative rather than failing.
                hashCode = (hashCode * 397) ^ (int)CpuCores;
                hashCode = (hashCode * 397) ^ (int)CpuClock;
                hashCode = (hashCode * 397) ^ (GpuName != null ? GpuName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ VramCapacity.GetHashCode();
                hashCode = (hashCode * 397) ^ (GpuDriverVersion != null ? GpuDriverVersion.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (OsName != null ? OsName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (OsVersion != null ? OsVersion.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (AntiVirusName != null ? AntiVirusName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (SteamVRRuntimePath != null ? SteamVRRuntimePath.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (SteamVRVersion != null ? SteamVRVersion.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (OculusRuntimePath != null ? OculusRuntimePath.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (OculusVersion != null ? OculusVersion.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (ReviveRuntimePath != null ? ReviveRuntimePath.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (ReviveVersion != null ? ReviveVersion.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ IsOmniConnected.GetHashCode();
                hashCode = (hashCode * 397) ^ PlayAreaWidth.GetHashCode();
                hashCode = (hashCode * 397) ^ PlayAreaDepth.GetHashCode();
                hashCode = (hashCode * 397) ^ (HeadsetModelName != null ? HeadsetModelName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (ControllersModelName != null ? ControllersModelName.GetHashCode() : 0);
                return hashCode;
            }
        }

        /// <summary>
        /// Both operands null gives true and exactly one null gives false. Otherwise the result
        /// comes from left's Equals(object). != is the exact negation.
        /// </summary>
        public static bool operator ==([CanBeNull] HardwareInfo left, [CanBeNull] HardwareInfo right)
        {
            return Equals(left, right);
        }

        public static bool operator !=([CanBeNull] HardwareInfo left, [CanBeNull] HardwareInfo right)
        {
            return !Equals(left, right);
        }
    }
}
