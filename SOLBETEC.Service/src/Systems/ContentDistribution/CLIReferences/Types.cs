using System;

namespace SOLBETEC.Service.Systems.ContentDistribution.CLIReferences
{
    /// <summary>
    /// The data the content CLI sends and takes. Field names are the wire names.
    /// </summary>
    public sealed class ListenNotification
    {
        public string Secret;
        public ListenNotificationTcp Tcp;
    }

    public sealed class ListenNotificationTcp
    {
        /// <summary>
        /// Host and port, such as "127.0.0.1:51234".
        /// </summary>
        public string Address;
    }

    public sealed class Game
    {
        public long id;
        public string uuid;
        public string title;
        public string contentOwnershipUUID;
    }

    public sealed class Build
    {
        public long id;
        public string uuid;
        public BuildState state;
        public long version;
        public string userVersion;
        public DateTime createdAt;
    }

    public sealed class Upload
    {
        public long id;
        public string uuid;
        public string filename;
        /// <summary>
        /// Bytes the upload takes once installed.
        /// </summary>
        public long size;
        public Build build;
    }

    public sealed class CaveInstallInfo
    {
        public string installFolder;
        public string installLocation;
        public long installedSize;
    }

    public sealed class Cave
    {
        public string id;
        public Game game;
        public Upload upload;
        public Build build;
        public CaveInstallInfo installInfo;
        public bool pinned;
    }

    public sealed class CavesFilters
    {
        public long gameId;
    }

    public sealed class InstallLocationSizeInfo
    {
        public long installedSize;
        public long freeSize;
        public long totalSize;
    }

    public sealed class InstallLocationSummary
    {
        public string id;
        public string path;
        public InstallLocationSizeInfo sizeInfo;
    }

    public sealed class Download
    {
        public string id;
        public DownloadReason reason;
        public string caveId;
        public Game game;
        public Upload upload;
        public Build build;
        public DateTime startedAt;
        public DateTime? finishedAt;
        public string error;
        public string errorMessage;
        /// <summary>
        /// One of <see cref="Code"/>, or another number.
        /// </summary>
        public long? errorCode;
    }

    public sealed class DownloadProgress
    {
        /// <summary>
        /// From 0 to 1.
        /// </summary>
        public double progress;
        /// <summary>
        /// Seconds left.
        /// </summary>
        public double eta;
        public double bps;
    }

    /// <summary>
    /// One way a title can be started, offered through the "PickManifestAction" call back.
    /// </summary>
    public sealed class Action
    {
        public string name;
        public string path;
        public string[] args;
    }

    public sealed class ProfileSummary
    {
        public long id;
        public DateTime lastConnected;
    }

    public sealed class GameUpdateChoice
    {
        public Upload upload;
        public Build build;
        public double confidence;
    }

    public sealed class GameUpdate
    {
        public string caveId;
        public Game game;
        /// <summary>
        /// True when the update keeps the installed upload and only moves to a newer build.
        /// </summary>
        public bool direct;
        public GameUpdateChoice[] choices;
    }

    /* Results. */

    public sealed class AuthenticateResult
    {
        public bool ok;
    }

    public sealed class ProfileLoginResult
    {
        public ProfileSummary profile;
    }

    public sealed class ProfileListResult
    {
        public ProfileSummary[] profiles;
    }

    public sealed class GameResult
    {
        public Game game;
    }

    public sealed class GameUploadsResult
    {
        public Upload[] uploads;
    }

    public sealed class CavesResult
    {
        public Cave[] items;
    }

    public sealed class CaveResult
    {
        public Cave cave;
    }

    public sealed class InstallQueueResult
    {
        public Download download;
    }

    public sealed class LocationsListResult
    {
        public InstallLocationSummary[] installLocations;
    }

    public sealed class LocationsAddResult
    {
        public InstallLocationSummary installLocation;
    }

    public sealed class LocationsScanResult
    {
        public long numFoundItems;
        public long numImportedItems;
    }

    public sealed class ListResult
    {
        public Download[] downloads;
    }

    public sealed class DriveCancelResult
    {
        public bool didCancel;
    }

    public sealed class CheckUpdateResult
    {
        public GameUpdate[] updates;
        public string[] warnings;
    }

    /* Results of the calls the CLI makes. */

    /// <summary>
    /// The answer to "Install.Locations.Scan.ConfirmImport", under the name the system uses.
    /// </summary>
    public sealed class InstallLocationsScanConfirmImportResult : LocationsScanConfirmImportResult
    {
    }

    public sealed class PickManifestActionResult
    {
        public long index;
    }

    /// <summary>
    /// The index into the offered builds, or -1 to cancel the switch.
    /// </summary>
    public sealed class InstallVersionSwitchPickResult
    {
        public long index;
    }
}
