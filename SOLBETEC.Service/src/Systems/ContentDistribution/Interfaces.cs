/*
 * Data contracts for talking to the content distribution process over StreamJsonRpc. Each enum
 * pairs a C# member with the text given in its EnumMember attribute, which is what serializers
 * that honour that attribute read and write, so the member names can be changed freely but the
 * attribute values cannot. The two interfaces map C# methods to dotted JSON-RPC method names, so a
 * proxy or target built from them uses those names on the wire.
 */
using System.Runtime.Serialization;
using System.Threading.Tasks;
using StreamJsonRpc;

namespace SOLBETEC.Service.Systems.ContentDistribution
{
    /// <summary>
    /// A single architecture; unlike Architectures it has no "all" member, and the same strings
    /// carry different numbers in the two enums.
    /// </summary>
    public enum Arch
    {
        /// <summary>
        /// An identifier cannot start with a digit, hence the underscore; the wire text stays
        /// "386".
        /// </summary>
        [EnumMember(Value = "386")]
        _386 = 0,
        [EnumMember(Value = "amd64")]
        Amd64 = 1
    }

    public enum Architectures
    {
        [EnumMember(Value = "all")]
        All = 0,
        [EnumMember(Value = "386")]
        _386 = 1,
        [EnumMember(Value = "amd64")]
        Amd64 = 2
    }

    public enum BuildFileState
    {
        [EnumMember(Value = "created")]
        Created = 0,
        [EnumMember(Value = "uploading")]
        Uploading = 1,
        [EnumMember(Value = "uploaded")]
        Uploaded = 2,
        [EnumMember(Value = "failed")]
        Failed = 3
    }

    public enum BuildFileSubType
    {
        [EnumMember(Value = "default")]
        Default = 0,
        [EnumMember(Value = "gzip")]
        Gzip = 1,
        [EnumMember(Value = "optimized")]
        Optimized = 2
    }

    public enum BuildFileType
    {
        [EnumMember(Value = "patch")]
        Patch = 0,
        [EnumMember(Value = "archive")]
        Archive = 1,
        [EnumMember(Value = "signature")]
        Signature = 2,
        [EnumMember(Value = "manifest")]
        Manifest = 3,
        [EnumMember(Value = "unpacked")]
        Unpacked = 4
    }

    public enum BuildState
    {
        [EnumMember(Value = "started")]
        Started = 0,
        [EnumMember(Value = "processing")]
        Processing = 1,
        /// <summary>
        /// The wire text is "complete", not "completed", so matching on the member name would fail.
        /// </summary>
        [EnumMember(Value = "complete")]
        Completed = 2,
        [EnumMember(Value = "failed")]
        Failed = 3
    }

    /// <summary>
    /// Numeric values equal the codes in the attribute text, so casting an incoming integer gives
    /// the same member as parsing the string.
    /// </summary>
    public enum Code
    {
        [EnumMember(Value = "499")]
        OperationCancelled = 499,
        [EnumMember(Value = "410")]
        OperationAborted = 410,
        [EnumMember(Value = "404")]
        InstallFolderDisappeared = 404,
        [EnumMember(Value = "2001")]
        NoCompatibleUploads = 2001,
        [EnumMember(Value = "3000")]
        UnsupportedPackaging = 3000,
        [EnumMember(Value = "3001")]
        UnsupportedHost = 3001,
        [EnumMember(Value = "5000")]
        NoLaunchCandidates = 5000,
        [EnumMember(Value = "6000")]
        JavaRuntimeNeeded = 6000,
        [EnumMember(Value = "9000")]
        NetworkDisconnected = 9000,
        [EnumMember(Value = "12000")]
        APIError = 12000,
        [EnumMember(Value = "16000")]
        DatabaseBusy = 16000,
        [EnumMember(Value = "18000")]
        CantRemoveLocationBecauseOfActiveDownloads = 18000,
        [EnumMember(Value = "20000")]
        NoSpace = 20000,
        [EnumMember(Value = "22000")]
        ContentCorrupt = 22000
    }

    public enum DownloadReason
    {
        [EnumMember(Value = "install")]
        Install = 0,
        [EnumMember(Value = "reinstall")]
        Reinstall = 1,
        [EnumMember(Value = "uninstall")]
        Uninstall = 2,
        [EnumMember(Value = "update")]
        Update = 3,
        /// <summary>
        /// Hyphenated on the wire while the member is Pascal case.
        /// </summary>
        [EnumMember(Value = "version-switch")]
        VersionSwitch = 4,
        [EnumMember(Value = "license-check")]
        LicenseCheck = 5
    }

    public enum Flavor
    {
        /// <summary>
        /// Member names carry a Native or Script prefix that the wire text drops, as "linux" for
        /// NativeLinux.
        /// </summary>
        [EnumMember(Value = "linux")]
        NativeLinux = 0,
        [EnumMember(Value = "macos")]
        NativeMacos = 1,
        [EnumMember(Value = "windows")]
        NativeWindows = 2,
        [EnumMember(Value = "app-macos")]
        AppMacos = 3,
        [EnumMember(Value = "script")]
        Script = 4,
        [EnumMember(Value = "windows-script")]
        ScriptWindows = 5,
        [EnumMember(Value = "jar")]
        Jar = 6,
        [EnumMember(Value = "html")]
        HTML = 7,
        [EnumMember(Value = "love")]
        Love = 8
    }

    public enum GameClassification
    {
        [EnumMember(Value = "game")]
        Game = 0,
        [EnumMember(Value = "tool")]
        Tool = 1,
        [EnumMember(Value = "assets")]
        Assets = 2,
        /// <summary>
        /// Multi-word classifications use underscores on the wire, as "game_mod" and
        /// "physical_game".
        /// </summary>
        [EnumMember(Value = "game_mod")]
        GameMod = 3,
        [EnumMember(Value = "physical_game")]
        PhysicalGame = 4,
        [EnumMember(Value = "soundtrack")]
        Soundtrack = 5,
        [EnumMember(Value = "other")]
        Other = 6,
        [EnumMember(Value = "comic")]
        Comic = 7,
        [EnumMember(Value = "book")]
        Book = 8
    }

    public enum GameType
    {
        [EnumMember(Value = "default")]
        Default = 0,
        [EnumMember(Value = "flash")]
        Flash = 1,
        [EnumMember(Value = "unity")]
        Unity = 2,
        [EnumMember(Value = "java")]
        Java = 3,
        [EnumMember(Value = "html")]
        HTML = 4
    }

    public interface IInstall
    {
        /// <summary>
        /// Exposed over JSON-RPC as Install.Locations.Scan.ConfirmImport, taking the item count as
        /// a 64-bit integer.
        /// </summary>
        [JsonRpcMethod("Install.Locations.Scan.ConfirmImport")]
        Task<LocationsScanConfirmImportResult> LocationsScanConfirmImportAsync(
            long numItems);
    }

    public interface IProfile
    {
        /// <summary>
        /// The attribute fixes the JSON-RPC name, so renaming the C# method does not change the
        /// call made or answered.
        /// </summary>
        [JsonRpcMethod("Profile.RequestCaptcha")]
        Task<RequestCaptchaResult> RequestCaptchaAsync(string recaptchaUrl);

        [JsonRpcMethod("Profile.RequestTOTP")]
        Task<RequestTOTPResult> RequestTOTPAsync();
    }
}
