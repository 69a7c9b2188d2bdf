// Working replacement of Akavache's encrypted SQLite cache (stubs/Akavache): keeps objects by key
// in the given file, each value serialized as JSON and encrypted through the encryption provider.
// The file is JSON (key, encrypted value, creation and expiry time), rewritten on every change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using Newtonsoft.Json;

namespace Akavache.Sqlite3
{
    public class SQLiteEncryptedBlobCache : ISecureBlobCache
    {
        private readonly string _path;
        private readonly IEncryptionProvider _encryptionProvider;
        private readonly IScheduler _scheduler;
        private readonly object _lock = new object();
        private readonly AsyncSubject<Unit> _shutdown = new AsyncSubject<Unit>();
        private readonly Dictionary<string, Entry> _entries;
        private bool _isDisposed;

        public SQLiteEncryptedBlobCache(string databaseFile, IEncryptionProvider encryptionProvider = null, IScheduler scheduler = null)
        {
            _path = databaseFile;
            _encryptionProvider = encryptionProvider ?? new EncryptionProvider();
            _scheduler = scheduler ?? BlobCache.TaskpoolScheduler;
            // Unlike Akavache, which keeps a SQLite database at this path, this stub reads the
            // file as JSON, so a database left there by Akavache makes the constructor throw.
            _entries = File.Exists(_path)
                ? Deserialize<Dictionary<string, Entry>>(File.ReadAllText(_path), null) ?? new Dictionary<string, Entry>()
                : new Dictionary<string, Entry>();
        }

        public DateTimeKind? ForcedDateTimeKind { get; set; }

        public IObservable<Unit> Shutdown => _shutdown;

        public IObservable<T> GetObject<T>(string key) => Run(() =>
        {
            Entry entry;
            lock (_lock)
            {
                ThrowIfDisposed();
                if (!_entries.TryGetValue(key, out entry) || entry.ExpiresAt <= DateTimeOffset.UtcNow)
                {
                    throw new KeyNotFoundException($"The given key '{key}' was not present in the cache.");
                }
            }

            var json = Encoding.UTF8.GetString(_encryptionProvider.DecryptBlock(entry.Value).Wait());
            return Deserialize<T>(json, SerializerSettings());
        });

        public IObservable<Unit> InsertObject<T>(string key, T value, DateTimeOffset? absoluteExpiration = null) => Run(() =>
        {
            var json = Serialize(value, SerializerSettings());
            var encrypted = _encryptionProvider.EncryptBlock(Encoding.UTF8.GetBytes(json)).Wait();
            lock (_lock)
            {
                ThrowIfDisposed();
                _entries[key] = new Entry {Value = encrypted, CreatedAt = DateTimeOffset.UtcNow, ExpiresAt = absoluteExpiration};
                Save();
            }

            return Unit.Default;
        });

        public IObservable<Unit> Invalidate(string key) => Run(() =>
        {
            lock (_lock)
            {
                ThrowIfDisposed();
                if (_entries.Remove(key)) { Save(); }
            }

            return Unit.Default;
        });

        /// <summary>Every change is already on disk, so disposing only closes the cache.</summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (_isDisposed) { return; }
                _isDisposed = true;
            }

            _shutdown.OnNext(Unit.Default);
            _shutdown.OnCompleted();
        }

        private IObservable<T> Run<T>(Func<T> work) => Observable.Start(work, _scheduler);

        private JsonSerializerSettings SerializerSettings() => new JsonSerializerSettings
        {
            DateTimeZoneHandling = ForcedDateTimeKind == DateTimeKind.Utc ? DateTimeZoneHandling.Utc
                : ForcedDateTimeKind == DateTimeKind.Local ? DateTimeZoneHandling.Local
                : DateTimeZoneHandling.RoundtripKind
        };

        /// <summary>Written to a temporary file first, so a crash never leaves half a file.</summary>
        private void Save()
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(_path));
            Directory.CreateDirectory(directory);
            var temporaryPath = _path + ".tmp";
            File.WriteAllText(temporaryPath, Serialize(_entries, null));
            if (File.Exists(_path)) { File.Delete(_path); }
            File.Move(temporaryPath, _path);
        }

        // JsonSerializer.Create leaves out the host's JsonConvert.DefaultSettings, whose camel-cased
        // dictionary keys would change the stored keys between writing and reading.
        private static string Serialize(object value, JsonSerializerSettings settings)
        {
            var writer = new StringWriter();
            JsonSerializer.Create(settings).Serialize(writer, value);
            return writer.ToString();
        }

        private static T Deserialize<T>(string json, JsonSerializerSettings settings)
            => JsonSerializer.Create(settings).Deserialize<T>(new JsonTextReader(new StringReader(json)));

        private void ThrowIfDisposed()
        {
            if (_isDisposed) { throw new ObjectDisposedException(nameof(SQLiteEncryptedBlobCache)); }
        }

        private sealed class Entry
        {
            public byte[] Value { get; set; }
            public DateTimeOffset CreatedAt { get; set; }
            public DateTimeOffset? ExpiresAt { get; set; }
        }
    }
}
