// Stand-in for the outside content CLI: the JSON-RPC calls it serves and the calls it makes back
// (Log, Install.Locations.Scan.ConfirmImport, PickManifestAction, LaunchRunning,
// InstallVersionSwitchPick and the Downloads.Drive.* notifications). Installs are real: a build's
// archive is unpacked into <install location>\<game id>, the cave is kept in the database, and
// uninstalling deletes the folder. Licence checks always refuse.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using StreamJsonRpc;

namespace ContentCli
{
    internal sealed class Server
    {
        private const string ReceiptFileName = ".valvatec-receipt.json";

        private readonly Store _store;
        private readonly string _secret;
        private readonly bool _log;
        private readonly ManualResetEventSlim _exit;
        private readonly SemaphoreSlim _queueSignal = new SemaphoreSlim(0);
        private JsonRpc _jsonRpc;
        private bool _isAuthenticated;
        private bool _isP2PEnabled;
        private CancellationTokenSource _driveCancellationTokenSource;
        private CancellationTokenSource _operationCancellationTokenSource;
        private string _activeDownloadId;

        public Server(Store store, string secret, bool log, ManualResetEventSlim exit)
        {
            _store = store;
            _secret = secret;
            _log = log;
            _exit = exit;
        }

        public void Attach(JsonRpc jsonRpc)
        {
            _jsonRpc = jsonRpc;
            _isAuthenticated = false;
        }

        /// <summary>
        /// Every call but Meta.Authenticate needs the secret first.
        /// </summary>
        private JObject Db
        {
            get
            {
                if (!_isAuthenticated)
                    throw new LocalRpcException("Not authenticated.") { ErrorCode = 401 };
                return _store.Db;
            }
        }

        /* Meta, Profile, P2P. */

        [JsonRpcMethod("Meta.Authenticate")]
        public JObject Authenticate(string secret)
        {
            _isAuthenticated = secret == _secret;
            return new JObject { ["ok"] = _isAuthenticated };
        }

        [JsonRpcMethod("Meta.Shutdown")]
        public void Shutdown()
        {
            Log("info", "Shutting down.");
            Task.Delay(200).ContinueWith(_ => _exit.Set());
        }

        [JsonRpcMethod("Profile.LoginWithAPIKey")]
        public JObject LoginWithAPIKey(string apiKey)
        {
            if (string.IsNullOrEmpty(apiKey))
                throw new LocalRpcException("An API key is needed to log in.") { ErrorCode = 12000 };

            lock (Db)
            {
                var profile = new JObject { ["id"] = (long) (uint) apiKey.GetHashCode(), ["lastConnected"] = DateTime.UtcNow };
                _store.Profiles.Clear();
                _store.Profiles.Add(profile);
                _store.Save();
                Log("info", $"Logged in as profile {profile["id"]}.");
                return new JObject { ["profile"] = profile };
            }
        }

        [JsonRpcMethod("Profile.List")]
        public JObject ListProfiles()
        {
            lock (Db)
                return new JObject { ["profiles"] = _store.Profiles.DeepClone() };
        }

        /// <summary>
        /// Peer transfers are only switched on and off; this stand-in fetches from its catalogue
        /// alone.
        /// </summary>
        [JsonRpcMethod("P2P.Enable")]
        public void EnableP2P() => SetP2P(true, "P2P enabled.");

        [JsonRpcMethod("P2P.Disable")]
        public void DisableP2P() => SetP2P(false, "P2P disabled.");

        [JsonRpcMethod("P2P.EnableTransfers")]
        public void EnableP2PTransfers() => SetP2P(_isP2PEnabled ? true : throw new LocalRpcException("P2P is disabled."), "P2P transfers enabled.");

        [JsonRpcMethod("P2P.DisableTransfers")]
        public void DisableP2PTransfers() => SetP2P(_isP2PEnabled, "P2P transfers disabled.");

        private void SetP2P(bool isEnabled, string message)
        {
            lock (Db)
                _isP2PEnabled = isEnabled;
            Log("info", message);
        }

        /* Fetch and caves. */

        [JsonRpcMethod("Fetch.Game")]
        public JObject FetchGame(string contentOwnershipUUID, bool fresh)
        {
            lock (Db)
                return new JObject { ["game"] = _store.FindGame(contentOwnershipUUID) };
        }

        [JsonRpcMethod("Fetch.GameUploads")]
        public JObject FetchGameUploads(string contentOwnershipUUID, bool compatible, bool fresh)
        {
            lock (Db)
                return new JObject { ["uploads"] = new JArray(_store.FindUploads(contentOwnershipUUID)) };
        }

        [JsonRpcMethod("Fetch.Caves")]
        public JObject FetchCaves(JObject filters = null)
        {
            var gameId = (long?) filters?["gameId"];
            lock (Db)
                return new JObject { ["items"] = new JArray(_store.Caves.Where(cave => gameId == null || (long) cave["game"]["id"] == gameId).Select(cave => cave.DeepClone())) };
        }

        [JsonRpcMethod("Fetch.Cave")]
        public JObject FetchCave(string caveId)
        {
            lock (Db)
                return new JObject { ["cave"] = FindCave(caveId)?.DeepClone() };
        }

        [JsonRpcMethod("Caves.SetPinned")]
        public void SetPinned(string caveId, bool pinned)
        {
            lock (Db)
            {
                var cave = FindCave(caveId) ?? throw new LocalRpcException($"No cave '{caveId}'.");
                cave["pinned"] = pinned;
                _store.Save();
            }
        }

        /* Install locations. */

        [JsonRpcMethod("Install.Locations.List")]
        public JObject ListInstallLocations()
        {
            lock (Db)
                return new JObject { ["installLocations"] = new JArray(_store.InstallLocations.OfType<JObject>().Select(Summary)) };
        }

        [JsonRpcMethod("Install.Locations.Add")]
        public JObject AddInstallLocation(string id, string path)
        {
            lock (Db)
            {
                var location = _store.InstallLocations.OfType<JObject>().FirstOrDefault(candidate => (string) candidate["path"] == path);
                if (location == null)
                {
                    Directory.CreateDirectory(path);
                    location = new JObject { ["id"] = id ?? Guid.NewGuid().ToString(), ["path"] = path };
                    _store.InstallLocations.Add(location);
                    _store.Save();
                    Log("info", $"Added install location '{path}'.");
                }
                return new JObject { ["installLocation"] = Summary(location) };
            }
        }

        [JsonRpcMethod("Install.Locations.Remove")]
        public void RemoveInstallLocation(string id)
        {
            lock (Db)
            {
                var location = _store.InstallLocations.OfType<JObject>().FirstOrDefault(candidate => (string) candidate["id"] == id) ?? throw new LocalRpcException($"No install location '{id}'.");
                if (_store.Downloads.Any(download => (string) download["installLocationId"] == id && download["finishedAt"].Type == JTokenType.Null))
                    throw new LocalRpcException("The install location has active downloads.") { ErrorCode = 18000 };
                foreach (var cave in _store.Caves.Where(cave => (string) cave["installInfo"]["installLocation"] == id).ToList())
                    cave.Remove();
                location.Remove();
                _store.Save();
            }
        }

        /// <summary>
        /// Folders in the install locations that hold a receipt but no cave are offered for
        /// import through Install.Locations.Scan.ConfirmImport.
        /// </summary>
        [JsonRpcMethod("Install.Locations.Scan")]
        public async Task<JObject> ScanInstallLocations(string legacyMarketPath)
        {
            List<(string folder, string locationId, JObject receipt)> found;
            lock (Db)
            {
                found = _store.InstallLocations.OfType<JObject>()
                    .Where(location => Directory.Exists((string) location["path"]))
                    .SelectMany(location => Directory.GetDirectories((string) location["path"]).Select(folder => (folder, locationId: (string) location["id"])))
                    .Where(item => File.Exists(Path.Combine(item.folder, ReceiptFileName)))
                    .Where(item => !_store.Caves.Any(cave => (string) cave["installInfo"]["installFolder"] == item.folder))
                    .Select(item => (item.folder, item.locationId, JObject.Parse(File.ReadAllText(Path.Combine(item.folder, ReceiptFileName)))))
                    .ToList();
            }
            if (found.Count == 0)
                return new JObject { ["numFoundItems"] = 0, ["numImportedItems"] = 0 };

            var answer = await CallAsync("Install.Locations.Scan.ConfirmImport", (long) found.Count).ConfigureAwait(false);
            if (answer?["confirm"]?.Value<bool>() != true)
                return new JObject { ["numFoundItems"] = found.Count, ["numImportedItems"] = 0 };

            lock (Db)
            {
                foreach (var (folder, locationId, receipt) in found)
                    _store.Caves.Add(NewCave(receipt["game"], receipt["upload"], receipt["build"], folder, locationId));
                _store.Save();
            }
            Log("info", $"Imported {found.Count} item(s).");
            return new JObject { ["numFoundItems"] = found.Count, ["numImportedItems"] = found.Count };
        }

        /* Queuing. */

        [JsonRpcMethod("Install.Queue")]
        public JObject Queue(string caveId, string reason, string installLocationId, bool noCave, string installFolder, JObject game, JObject upload, JObject build, bool ignoreInstallers, string stagingFolder, bool queueDownload)
        {
            lock (Db)
            {
                var cave = caveId == null ? null : FindCave(caveId) ?? throw new LocalRpcException($"No cave '{caveId}'.");
                if (reason == "install")
                {
                    var location = _store.InstallLocations.OfType<JObject>().FirstOrDefault(candidate => (string) candidate["id"] == installLocationId) ?? throw new LocalRpcException($"No install location '{installLocationId}'.");
                    installFolder = installFolder ?? Path.Combine((string) location["path"], game?["id"]?.ToString() ?? throw new LocalRpcException("No game to install."));
                }
                else
                {
                    if (cave == null)
                        throw new LocalRpcException($"A '{reason}' needs a cave.");
                    installFolder = (string) cave["installInfo"]["installFolder"];
                    installLocationId = (string) cave["installInfo"]["installLocation"];
                    game = game ?? (JObject) cave["game"];
                }
                if (reason != "uninstall" && (upload == null || build == null))
                    throw new LocalRpcException($"A '{reason}' needs an upload and a build.");

                var download = NewDownload(reason, caveId, game, upload ?? cave?["upload"], build ?? cave?["build"], installLocationId, installFolder);
                if (queueDownload)
                    Enqueue(download);
                return new JObject { ["download"] = download.DeepClone() };
            }
        }

        /// <summary>
        /// Offers the builds of the cave's upload through InstallVersionSwitchPick and queues the
        /// picked one; the switched cave is pinned so that update checks leave it on that build.
        /// </summary>
        [JsonRpcMethod("Install.VersionSwitch.Queue")]
        public async Task QueueVersionSwitch(string caveId)
        {
            JObject cave;
            lock (Db)
                cave = (JObject) (FindCave(caveId) ?? throw new LocalRpcException($"No cave '{caveId}'.")).DeepClone();
            var (upload, builds) = _store.FindUploadBuilds((string) cave["game"]["contentOwnershipUUID"], (long) cave["upload"]["id"]);
            if (upload == null || builds.Length == 0)
                throw new LocalRpcException("The catalogue has no builds for this cave.") { ErrorCode = 2001 };

            var answer = await CallAsync("InstallVersionSwitchPick", cave, upload, builds).ConfigureAwait(false);
            var index = answer?["index"]?.Value<long>() ?? -1;
            if (index < 0 || index >= builds.Length)
                throw new LocalRpcException("The version switch was aborted.") { ErrorCode = 410 };

            upload["build"] = builds[index];
            lock (Db)
                Enqueue(NewDownload("version-switch", caveId, (JObject) cave["game"], upload, builds[index], (string) cave["installInfo"]["installLocation"], (string) cave["installInfo"]["installFolder"]));
        }

        [JsonRpcMethod("Downloads.QueueLicenseChecks")]
        public void QueueLicenseChecks()
        {
            lock (Db)
                if (!_store.Downloads.Any(download => (string) download["reason"] == "license-check" && download["finishedAt"].Type == JTokenType.Null))
                    Enqueue(NewDownload("license-check", null, null, null, null, null, null));
        }

        [JsonRpcMethod("Uninstall.Perform")]
        public void Uninstall(string caveId)
        {
            lock (Db)
            {
                var cave = FindCave(caveId) ?? throw new LocalRpcException($"No cave '{caveId}'.");
                DeleteFolder((string) cave["installInfo"]["installFolder"]);
                cave.Remove();
                _store.Save();
                Log("info", $"Uninstalled '{cave["game"]["title"]}'.");
            }
        }

        /* Downloads. */

        [JsonRpcMethod("Downloads.List")]
        public JObject ListDownloads()
        {
            lock (Db)
                return new JObject { ["downloads"] = _store.Downloads.DeepClone() };
        }

        [JsonRpcMethod("Downloads.ClearFinished")]
        public void ClearFinished()
        {
            lock (Db)
            {
                foreach (var download in _store.Downloads.Where(download => download["finishedAt"].Type != JTokenType.Null).ToList())
                    download.Remove();
                _store.Save();
            }
        }

        /// <summary>
        /// Removes the download; one that had not ended yet is stopped and reported as discarded.
        /// </summary>
        [JsonRpcMethod("Downloads.Discard")]
        public void Discard(string downloadId)
        {
            JObject download;
            lock (Db)
            {
                download = _store.Downloads.OfType<JObject>().FirstOrDefault(candidate => (string) candidate["id"] == downloadId) ?? throw new LocalRpcException($"No download '{downloadId}'.");
                download.Remove();
                _store.Save();
                if (download["finishedAt"].Type != JTokenType.Null)
                    return;
                if (_activeDownloadId == downloadId)
                    _operationCancellationTokenSource?.Cancel();
            }
            _ = CallAsync("Downloads.Drive.Discarded", download);
        }

        /// <summary>
        /// Runs the queued operations in order until Downloads.Drive.Cancel. An operation stopped
        /// by the cancel stays queued for the next drive.
        /// </summary>
        [JsonRpcMethod("Downloads.Drive")]
        public async Task Drive(CancellationToken cancellationToken)
        {
            CancellationTokenSource driveCancellationTokenSource;
            lock (Db)
            {
                _driveCancellationTokenSource?.Cancel();
                driveCancellationTokenSource = _driveCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            }
            var token = driveCancellationTokenSource.Token;
            Log("info", "Driving downloads.");
            while (!token.IsCancellationRequested)
            {
                JObject next;
                lock (Db)
                    next = _store.Downloads.OfType<JObject>().FirstOrDefault(download => download["finishedAt"].Type == JTokenType.Null);
                if (next == null)
                {
                    try
                    {
                        await _queueSignal.WaitAsync(token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { }
                    continue;
                }
                await PerformAsync(next, token).ConfigureAwait(false);
            }
            Log("info", "Stopped driving downloads.");
        }

        [JsonRpcMethod("Downloads.Drive.Cancel")]
        public JObject CancelDrive()
        {
            lock (Db)
            {
                var didCancel = _activeDownloadId != null;
                _driveCancellationTokenSource?.Cancel();
                _driveCancellationTokenSource = null;
                return new JObject { ["didCancel"] = didCancel };
            }
        }

        private async Task PerformAsync(JObject download, CancellationToken driveToken)
        {
            var operationCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(driveToken);
            lock (Db)
            {
                _operationCancellationTokenSource = operationCancellationTokenSource;
                _activeDownloadId = (string) download["id"];
            }

            var reason = (string) download["reason"];
            try
            {
                await CallAsync("Downloads.Drive.Started", Snapshot(download)).ConfigureAwait(false);
                switch (reason)
                {
                    case "license-check":
                        throw new OperationFailedException(null, "LicenseRefused", "The licence server refused the licence check.");
                    case "uninstall":
                        await ReportProgressAsync(download, 0.5, 1, Stopwatch.StartNew()).ConfigureAwait(false);
                        Uninstall((string) download["caveId"]);
                        break;
                    default:
                        await UnpackAsync(download, operationCancellationTokenSource.Token).ConfigureAwait(false);
                        break;
                }

                lock (Db)
                {
                    download["finishedAt"] = DateTime.UtcNow;
                    _store.Save();
                }
                Log("info", $"Finished '{reason}' of '{Title(download)}'.");
                await CallAsync("Downloads.Drive.Finished", Snapshot(download)).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                Log("info", $"Stopped '{reason}' of '{Title(download)}'.");
            }
            catch (Exception exception)
            {
                var failure = exception as OperationFailedException;
                lock (Db)
                {
                    download["error"] = failure?.Error ?? exception.GetType().Name;
                    download["errorMessage"] = exception.Message;
                    download["errorCode"] = failure?.Code;
                    download["finishedAt"] = DateTime.UtcNow;
                    _store.Save();
                }
                Log("error", $"'{reason}' of '{Title(download)}' errored: {exception.Message}");
                await CallAsync("Downloads.Drive.Errored", Snapshot(download)).ConfigureAwait(false);
            }
            finally
            {
                lock (Db)
                {
                    _activeDownloadId = null;
                    _operationCancellationTokenSource = null;
                }
            }
        }

        /// <summary>
        /// Unpacks the build's archive into a staging folder beside the install folder, then puts
        /// it in the install folder's place with a receipt that a scan can import again.
        /// </summary>
        private async Task UnpackAsync(JObject download, CancellationToken cancellationToken)
        {
            var installFolder = (string) download["installFolder"];
            var archive = _store.FindArchive((long) download["build"]["id"])
                          ?? throw new OperationFailedException(12000, "BuildMissing", $"The catalogue has no archive for build {download["build"]["id"]}.");
            var size = (long?) download["upload"]?["size"] ?? 0;
            var freeSize = FreeSize(installFolder);
            if (freeSize.HasValue && freeSize.Value < size)
                throw new OperationFailedException(20000, "NoSpace", $"{size} bytes are needed but only {freeSize.Value} are free.");

            var stagingFolder = installFolder + ".staging";
            DeleteFolder(stagingFolder);
            try
            {
                var stopwatch = Stopwatch.StartNew();
                using (var zip = ZipFile.OpenRead(archive))
                {
                    var total = Math.Max(1, zip.Entries.Sum(entry => entry.Length));
                    long done = 0;
                    var root = Path.GetFullPath(stagingFolder) + Path.DirectorySeparatorChar;
                    foreach (var entry in zip.Entries)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var target = Path.GetFullPath(Path.Combine(stagingFolder, entry.FullName));
                        if (!target.StartsWith(root, StringComparison.Ordinal))
                            throw new OperationFailedException(22000, "ContentCorrupt", $"The archive entry '{entry.FullName}' leaves the install folder.");
                        if (entry.FullName.EndsWith("/"))
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                        done += entry.Length;
                        await ReportProgressAsync(download, done, total, stopwatch).ConfigureAwait(false);
                    }
                }
                File.WriteAllText(Path.Combine(stagingFolder, ReceiptFileName), new JObject { ["game"] = download["game"], ["upload"] = download["upload"], ["build"] = download["build"] }.ToString());
                cancellationToken.ThrowIfCancellationRequested();

                lock (Db)
                {
                    DeleteFolder(installFolder);
                    Directory.Move(stagingFolder, installFolder);
                    var cave = download["caveId"].Type == JTokenType.String ? FindCave((string) download["caveId"]) : null;
                    if (cave == null)
                    {
                        cave = NewCave(download["game"], download["upload"], download["build"], installFolder, (string) download["installLocationId"]);
                        _store.Caves.Add(cave);
                        download["caveId"] = cave["id"];
                    }
                    else
                    {
                        cave["upload"] = download["upload"];
                        cave["build"] = download["build"];
                        cave["installInfo"]["installedSize"] = FolderSize(installFolder);
                        if ((string) download["reason"] == "version-switch")
                            cave["pinned"] = true;
                    }
                    _store.Save();
                }
            }
            finally
            {
                DeleteFolder(stagingFolder);
            }
        }

        private Task ReportProgressAsync(JObject download, double done, double total, Stopwatch stopwatch)
        {
            var bps = done / Math.Max(stopwatch.Elapsed.TotalSeconds, 0.001);
            var progress = new JObject { ["progress"] = done / total, ["eta"] = (total - done) / bps, ["bps"] = bps };
            return CallAsync("Downloads.Drive.Progress", Snapshot(download), progress, new[] { (float) bps });
        }

        /* Launching. */

        [JsonRpcMethod("Launch.Prepare")]
        public void Prepare(string prereqsDir, string caveId) => LaunchFolder(caveId);

        /// <summary>
        /// Starts the cave's title, reports its process through LaunchRunning and returns when it
        /// exits. A manifest.json in the install folder offers its actions through
        /// PickManifestAction; without one the title's .exe is run.
        /// </summary>
        [JsonRpcMethod("Launch.Run")]
        public async Task Run(string prereqsDir, string caveId)
        {
            var (folder, title) = LaunchFolder(caveId);
            string path, arguments = string.Empty;
            var manifestPath = Path.Combine(folder, "manifest.json");
            if (File.Exists(manifestPath))
            {
                var actions = JObject.Parse(File.ReadAllText(manifestPath))["actions"] as JArray ?? new JArray();
                var answer = await CallAsync("PickManifestAction", actions).ConfigureAwait(false);
                var action = actions.ElementAtOrDefault((int) (answer?["index"]?.Value<long>() ?? 0)) ?? throw new LocalRpcException("No manifest action was picked.") { ErrorCode = 5000 };
                path = Path.Combine(folder, (string) action["path"]);
                arguments = string.Join(" ", (action["args"] as JArray ?? new JArray()).Select(argument => $"\"{argument}\""));
            }
            else
            {
                path = new[] { Path.Combine(folder, title.Replace(" ", "") + ".exe") }.Concat(Directory.GetFiles(folder, "*.exe"))
                    .FirstOrDefault(File.Exists) ?? throw new LocalRpcException("No executable to launch.") { ErrorCode = 5000 };
            }

            var process = Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = false, WorkingDirectory = folder });
            Log("info", $"Launched '{title}' as process {process.Id}.");
            await CallAsync("LaunchRunning", process.Id).ConfigureAwait(false);
            await Task.Run(() => process.WaitForExit()).ConfigureAwait(false);
            Log("info", $"'{title}' exited with code {process.ExitCode}.");
        }

        private (string folder, string title) LaunchFolder(string caveId)
        {
            lock (Db)
            {
                var cave = FindCave(caveId) ?? throw new LocalRpcException($"No cave '{caveId}'.");
                var folder = (string) cave["installInfo"]["installFolder"];
                if (!Directory.Exists(folder))
                    throw new LocalRpcException($"The install folder '{folder}' is gone.") { ErrorCode = 404 };
                return (folder, (string) cave["game"]["title"] ?? string.Empty);
            }
        }

        /* Updates. */

        /// <summary>
        /// A cave whose upload has a newer build in the catalogue gets a direct update to it.
        /// Pinned caves are left on their build.
        /// </summary>
        [JsonRpcMethod("CheckUpdate")]
        public JObject CheckUpdate(string[] caveIds, bool verbose)
        {
            var updates = new JArray();
            var warnings = new JArray();
            lock (Db)
            {
                foreach (var cave in _store.Caves.Where(cave => caveIds == null || caveIds.Contains((string) cave["id"])).Where(cave => cave["pinned"]?.Value<bool>() != true))
                {
                    var (upload, builds) = _store.FindUploadBuilds((string) cave["game"]["contentOwnershipUUID"], (long) cave["upload"]["id"]);
                    var newest = builds.LastOrDefault();
                    if (upload == null || newest == null)
                    {
                        warnings.Add($"The catalogue no longer has the upload of '{cave["game"]["title"]}'.");
                        continue;
                    }
                    if ((long) newest["id"] <= (long) cave["build"]["id"])
                        continue;

                    updates.Add(new JObject
                    {
                        ["caveId"] = cave["id"],
                        ["game"] = cave["game"],
                        ["direct"] = true,
                        ["choices"] = new JArray(new JObject { ["upload"] = upload, ["build"] = newest, ["confidence"] = 1.0 })
                    });
                }
            }
            return new JObject { ["updates"] = updates, ["warnings"] = warnings };
        }

        /* Helpers. */

        private static string Title(JObject download) => (string) (download["game"] as JObject)?["title"];

        private JObject FindCave(string caveId) => _store.Caves.OfType<JObject>().FirstOrDefault(cave => (string) cave["id"] == caveId);

        private JObject Snapshot(JObject download)
        {
            lock (Db)
                return (JObject) download.DeepClone();
        }

        private JObject NewDownload(string reason, string caveId, JToken game, JToken upload, JToken build, string installLocationId, string installFolder) => new JObject
        {
            ["id"] = Guid.NewGuid().ToString(),
            ["reason"] = reason,
            ["caveId"] = caveId,
            ["game"] = game,
            ["upload"] = upload,
            ["build"] = build,
            ["installLocationId"] = installLocationId,
            ["installFolder"] = installFolder,
            ["startedAt"] = DateTime.UtcNow,
            ["finishedAt"] = null,
            ["error"] = null,
            ["errorMessage"] = null,
            ["errorCode"] = null
        };

        private static JObject NewCave(JToken game, JToken upload, JToken build, string installFolder, string installLocationId) => new JObject
        {
            ["id"] = Guid.NewGuid().ToString(),
            ["game"] = game,
            ["upload"] = upload,
            ["build"] = build,
            ["installInfo"] = new JObject { ["installFolder"] = installFolder, ["installLocation"] = installLocationId, ["installedSize"] = FolderSize(installFolder) },
            ["pinned"] = false
        };

        private void Enqueue(JObject download)
        {
            _store.Downloads.Add(download);
            _store.Save();
            _queueSignal.Release();
            Log("info", $"Queued '{download["reason"]}' of '{Title(download)}'.");
        }

        private JObject Summary(JObject location)
        {
            var path = (string) location["path"];
            long? totalSize = null;
            var drive = Drive(path);
            try
            {
                totalSize = drive?.TotalSize;
            }
            catch (Exception) { }
            return new JObject
            {
                ["id"] = location["id"],
                ["path"] = path,
                ["sizeInfo"] = new JObject
                {
                    ["installedSize"] = _store.Caves.Where(cave => (string) cave["installInfo"]["installLocation"] == (string) location["id"]).Sum(cave => (long?) cave["installInfo"]["installedSize"] ?? 0),
                    ["freeSize"] = FreeSize(path) ?? 0,
                    ["totalSize"] = totalSize ?? 0
                }
            };
        }

        private static DriveInfo Drive(string path)
        {
            try
            {
                var fullPath = Path.GetFullPath(path);
                return DriveInfo.GetDrives()
                    .Where(drive => fullPath.StartsWith(drive.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(drive => drive.RootDirectory.FullName.Length)
                    .FirstOrDefault();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static long? FreeSize(string path)
        {
            try
            {
                return Drive(path)?.AvailableFreeSpace;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static long FolderSize(string folder) =>
            Directory.Exists(folder) ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length) : 0;

        private static void DeleteFolder(string folder)
        {
            if (folder != null && Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        private void Log(string level, string message)
        {
            if (string.IsNullOrEmpty(message) || (level == "debug" && !_log))
                return;
            Console.Error.WriteLine($"[{level}] {message}");
            _jsonRpc?.NotifyAsync("Log", level, message);
        }

        private async Task<JToken> CallAsync(string method, params object[] arguments)
        {
            if (_jsonRpc == null)
                throw new InvalidOperationException("Nobody is connected.");
            if (_log)
                Log("debug", $"Calling '{method}'.");
            return await _jsonRpc.InvokeWithCancellationAsync<JToken>(method, arguments, CancellationToken.None).ConfigureAwait(false);
        }

        private sealed class OperationFailedException : Exception
        {
            public OperationFailedException(long? code, string error, string message) : base(message)
            {
                Code = code;
                Error = error;
            }

            public long? Code { get; }
            public string Error { get; }
        }
    }
}
