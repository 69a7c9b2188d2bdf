// Stand-in for the outside content CLI: its content catalogue and its database.
//
// The catalogue is the folder given with --address (a path or a file:// URL). It holds
// catalogue.json and the build archives beside it:
//
//   catalogue.json
//   { "games": [ { "id": 1, "title": "Tree Demo", "contentOwnershipUUID": "ownership-1",
//       "uploads": [ { "id": 10, "uuid": "upload-10", "filename": "TreeDemo.zip",
//         "builds": [ { "id": 100, "uuid": "build-100", "version": 1, "userVersion": "1.0",
//                       "archive": "TreeDemo-1.0.zip" } ] } ] } ] }
//   TreeDemo-1.0.zip   (unpacked as is into <install location>\<game id>; a manifest.json with
//                       { "actions": [ { "name", "path", "args" } ] } in it names the launch
//                       actions, else the .exe named after the title without spaces is run)
//
// The last build of an upload is its newest; adding a build to catalogue.json offers an update.
// The catalogue is read again on every call. The database (--dbpath) is a JSON file with the
// install locations, caves, downloads and profiles.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ContentCli
{
    internal sealed class Store
    {
        private readonly string _cataloguePath;
        private readonly string _dbPath;

        public Store(string address, string dbPath)
        {
            _cataloguePath = Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : address;
            _dbPath = dbPath;
            Db = File.Exists(dbPath) ? JObject.Parse(File.ReadAllText(dbPath)) : new JObject();
            foreach (var name in new[] { "installLocations", "caves", "downloads", "profiles" })
                if (!(Db[name] is JArray))
                    Db[name] = new JArray();
        }

        /// <summary>
        /// Lock on this object while reading or changing it, and Save after a change.
        /// </summary>
        public JObject Db { get; }

        public JArray InstallLocations => (JArray) Db["installLocations"];
        public JArray Caves => (JArray) Db["caves"];
        public JArray Downloads => (JArray) Db["downloads"];
        public JArray Profiles => (JArray) Db["profiles"];

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_dbPath)));
            File.WriteAllText(_dbPath, Db.ToString(Formatting.Indented));
        }

        /* Catalogue. */

        private IEnumerable<JObject> CatalogueGames()
        {
            var file = Path.Combine(_cataloguePath, "catalogue.json");
            if (!File.Exists(file))
                return Enumerable.Empty<JObject>();
            return (JObject.Parse(File.ReadAllText(file))["games"] as JArray ?? new JArray()).OfType<JObject>();
        }

        private JObject CatalogueGame(string contentOwnershipUUID) =>
            CatalogueGames().FirstOrDefault(game => (string) game["contentOwnershipUUID"] == contentOwnershipUUID);

        public JObject FindGame(string contentOwnershipUUID)
        {
            var game = CatalogueGame(contentOwnershipUUID);
            return game == null ? null : GameJson(game);
        }

        /// <summary>
        /// Each upload with its newest build.
        /// </summary>
        public IEnumerable<JObject> FindUploads(string contentOwnershipUUID) =>
            (CatalogueGame(contentOwnershipUUID)?["uploads"] as JArray ?? new JArray()).OfType<JObject>()
                .Select(upload => UploadJson(upload, Builds(upload).LastOrDefault()));

        /// <summary>
        /// The upload as the catalogue has it now and all its builds, oldest first.
        /// </summary>
        public (JObject upload, JObject[] builds) FindUploadBuilds(string contentOwnershipUUID, long uploadId)
        {
            var upload = (CatalogueGame(contentOwnershipUUID)?["uploads"] as JArray ?? new JArray()).OfType<JObject>()
                .FirstOrDefault(candidate => (long) candidate["id"] == uploadId);
            if (upload == null)
                return (null, Array.Empty<JObject>());
            var builds = Builds(upload).ToArray();
            return (UploadJson(upload, builds.LastOrDefault()), builds.Select(BuildJson).ToArray());
        }

        /// <summary>
        /// The archive file of a build, or null when the catalogue has none.
        /// </summary>
        public string FindArchive(long buildId)
        {
            var build = CatalogueGames()
                .SelectMany(game => (game["uploads"] as JArray ?? new JArray()).OfType<JObject>())
                .SelectMany(Builds)
                .FirstOrDefault(candidate => (long) candidate["id"] == buildId);
            var archive = build == null ? null : Path.Combine(_cataloguePath, (string) build["archive"]);
            return archive != null && File.Exists(archive) ? archive : null;
        }

        private static IEnumerable<JObject> Builds(JObject upload) => (upload["builds"] as JArray ?? new JArray()).OfType<JObject>();

        private static JObject GameJson(JObject game) => new JObject
        {
            ["id"] = game["id"],
            ["uuid"] = game["uuid"] ?? game["contentOwnershipUUID"],
            ["title"] = game["title"],
            ["contentOwnershipUUID"] = game["contentOwnershipUUID"]
        };

        private JObject BuildJson(JObject build)
        {
            var archive = Path.Combine(_cataloguePath, (string) build["archive"] ?? string.Empty);
            return new JObject
            {
                ["id"] = build["id"],
                ["uuid"] = build["uuid"],
                ["state"] = build["state"] ?? (File.Exists(archive) ? "complete" : "failed"),
                ["version"] = build["version"] ?? build["id"],
                ["userVersion"] = build["userVersion"],
                ["createdAt"] = File.Exists(archive) ? File.GetLastWriteTimeUtc(archive) : DateTime.UtcNow
            };
        }

        /// <summary>
        /// The size is what the build's archive takes once unpacked.
        /// </summary>
        private JObject UploadJson(JObject upload, JObject build)
        {
            long size = 0;
            var archive = build == null ? null : Path.Combine(_cataloguePath, (string) build["archive"] ?? string.Empty);
            if (archive != null && File.Exists(archive))
                using (var zip = ZipFile.OpenRead(archive))
                    size = zip.Entries.Sum(entry => entry.Length);
            return new JObject
            {
                ["id"] = upload["id"],
                ["uuid"] = upload["uuid"],
                ["filename"] = upload["filename"],
                ["size"] = size,
                ["build"] = build == null ? null : BuildJson(build)
            };
        }
    }
}
