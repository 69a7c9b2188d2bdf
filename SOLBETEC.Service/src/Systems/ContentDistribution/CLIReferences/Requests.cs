using System.Threading.Tasks;
using StreamJsonRpc;

namespace SOLBETEC.Service.Systems.ContentDistribution.CLIReferences
{
    /// <summary>
    /// Calls of the content CLI, grouped by the prefix of their JSON-RPC method names. Arguments
    /// are sent by name, nulls included.
    /// </summary>
    public abstract class CliRequests
    {
        private readonly JsonRpc _jsonRpc;

        protected CliRequests(JsonRpc jsonRpc)
        {
            _jsonRpc = jsonRpc;
        }

        protected Task<TResult> InvokeAsync<TResult>(string method, object arguments = null)
        {
            return _jsonRpc.InvokeWithParameterObjectAsync<TResult>(method, arguments ?? new object());
        }

        protected Task InvokeAsync(string method, object arguments = null)
        {
            return _jsonRpc.InvokeWithParameterObjectAsync(method, arguments ?? new object());
        }
    }

    public sealed class Meta : CliRequests
    {
        public Meta(JsonRpc jsonRpc) : base(jsonRpc) { }

        public Task<AuthenticateResult> AuthenticateAsync(string secret) => InvokeAsync<AuthenticateResult>("Meta.Authenticate", new { secret });

        public Task ShutdownAsync() => InvokeAsync("Meta.Shutdown");
    }

    public sealed class Profile : CliRequests
    {
        public Profile(JsonRpc jsonRpc) : base(jsonRpc) { }

        public Task<ProfileLoginResult> LoginWithAPIKeyAsync(string apiKey) => InvokeAsync<ProfileLoginResult>("Profile.LoginWithAPIKey", new { apiKey });

        public Task<ProfileListResult> ListAsync() => InvokeAsync<ProfileListResult>("Profile.List");
    }

    public sealed class P2P : CliRequests
    {
        public P2P(JsonRpc jsonRpc) : base(jsonRpc) { }

        public Task EnableAsync() => InvokeAsync("P2P.Enable");

        public Task DisableAsync() => InvokeAsync("P2P.Disable");

        public Task EnableTransfersAsync() => InvokeAsync("P2P.EnableTransfers");

        public Task DisableTransfersAsync() => InvokeAsync("P2P.DisableTransfers");
    }

    public sealed class Fetch : CliRequests
    {
        public Fetch(JsonRpc jsonRpc) : base(jsonRpc) { }

        public Task<GameResult> GameAsync(string contentOwnershipUUID, bool fresh) => InvokeAsync<GameResult>("Fetch.Game", new { contentOwnershipUUID, fresh });

        public Task<GameUploadsResult> GameUploadsAsync(string contentOwnershipUUID, bool compatible, bool fresh) => InvokeAsync<GameUploadsResult>("Fetch.GameUploads", new { contentOwnershipUUID, compatible, fresh });

        public Task<CavesResult> CavesAsync(CavesFilters filters = null) => InvokeAsync<CavesResult>("Fetch.Caves", new { filters });

        public Task<CaveResult> CaveAsync(string caveId) => InvokeAsync<CaveResult>("Fetch.Cave", new { caveId });
    }

    public sealed class Caves : CliRequests
    {
        public Caves(JsonRpc jsonRpc) : base(jsonRpc) { }

        public Task SetPinnedAsync(string caveId, bool pinned) => InvokeAsync("Caves.SetPinned", new { caveId, pinned });
    }

    public sealed class Install : CliRequests
    {
        public Install(JsonRpc jsonRpc) : base(jsonRpc) { }

        public Task<InstallQueueResult> QueueAsync(string caveId, DownloadReason reason, string installLocationId, bool noCave, string installFolder, Game game, Upload upload, Build build, bool ignoreInstallers, string stagingFolder, bool queueDownload) =>
            InvokeAsync<InstallQueueResult>("Install.Queue", new { caveId, reason, installLocationId, noCave, installFolder, game, upload, build, ignoreInstallers, stagingFolder, queueDownload });

        public Task VersionSwitchQueueAsync(string caveId) => InvokeAsync("Install.VersionSwitch.Queue", new { caveId });

        public Task<LocationsListResult> LocationsListAsync() => InvokeAsync<LocationsListResult>("Install.Locations.List");

        public Task<LocationsAddResult> LocationsAddAsync(string id, string path) => InvokeAsync<LocationsAddResult>("Install.Locations.Add", new { id, path });

        public Task LocationsRemoveAsync(string id) => InvokeAsync("Install.Locations.Remove", new { id });

        public Task<LocationsScanResult> LocationsScanAsync(string legacyMarketPath) => InvokeAsync<LocationsScanResult>("Install.Locations.Scan", new { legacyMarketPath });
    }

    public sealed class Uninstall : CliRequests
    {
        public Uninstall(JsonRpc jsonRpc) : base(jsonRpc) { }

        public Task PerformAsync(string caveId) => InvokeAsync("Uninstall.Perform", new { caveId });
    }

    public sealed class Downloads : CliRequests
    {
        public Downloads(JsonRpc jsonRpc) : base(jsonRpc) { }

        public Task<ListResult> ListAsync() => InvokeAsync<ListResult>("Downloads.List");

        public Task ClearFinishedAsync() => InvokeAsync("Downloads.ClearFinished");

        public Task DiscardAsync(string downloadId) => InvokeAsync("Downloads.Discard", new { downloadId });

        public Task QueueLicenseChecksAsync() => InvokeAsync("Downloads.QueueLicenseChecks");

        /// <summary>
        /// Runs the queued operations one after another and returns only once DriveCancelAsync is
        /// called. Progress arrives through the "Downloads.Drive.*" notifications.
        /// </summary>
        public Task DriveAsync() => InvokeAsync("Downloads.Drive");

        public Task<DriveCancelResult> DriveCancelAsync() => InvokeAsync<DriveCancelResult>("Downloads.Drive.Cancel");
    }

    public sealed class Launch : CliRequests
    {
        public Launch(JsonRpc jsonRpc) : base(jsonRpc) { }

        public Task PrepareAsync(string prereqsDir, string caveId) => InvokeAsync("Launch.Prepare", new { prereqsDir, caveId });

        /// <summary>
        /// The started process is reported through the "LaunchRunning" call back.
        /// </summary>
        public Task RunAsync(string prereqsDir, string caveId) => InvokeAsync("Launch.Run", new { prereqsDir, caveId });
    }

    /// <summary>
    /// The update check is the one call whose method name has no prefix.
    /// </summary>
    public sealed class Unprefixed : CliRequests
    {
        public Unprefixed(JsonRpc jsonRpc) : base(jsonRpc) { }

        public Task<CheckUpdateResult> CheckUpdateAsync(string[] caveIds, bool verbose) => InvokeAsync<CheckUpdateResult>("CheckUpdate", new { caveIds, verbose });
    }
}
