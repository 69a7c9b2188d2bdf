/*
 * Stores and reads objects by key in an encrypted SQLite blob cache at a given file path, turning
 * the cache's observables into tasks that honour a cancellation token. Lookups for missing keys
 * yield the type's default instead of failing. Disposing and clearing all data both shut the cache
 * down first; clearing then deletes the database file, after which this instance's cache is no
 * longer usable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using Akavache;
using Akavache.Sqlite3;
using JetBrains.Annotations;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace ValvaTec.Communication.Data
{
    [ExcludeFromCodeCoverage]
    internal sealed class SecureBlobCacheWrapper : IDataStore, IDisposable
    {
        private readonly IFileInfo _databaseFileInfo;
        private readonly ILogger _logger;
        private readonly ISecureBlobCache _secureBlobCache;

        public SecureBlobCacheWrapper([NotNull] IFileInfo databaseFileInfo, [NotNull] IEncryptionProvider encryptionProvider, [NotNull] IScheduler scheduler,
            [NotNull] ILogger logger)
        {
            _databaseFileInfo = databaseFileInfo;
            _logger = logger;

            // ForcedDateTimeKind makes stored dates come back with UTC kind.
            _secureBlobCache = new SQLiteEncryptedBlobCache(databaseFileInfo.PhysicalPath, encryptionProvider, scheduler) {ForcedDateTimeKind = DateTimeKind.Utc};
        }

        public void Dispose()
        {
            // Blocks until shutdown completes, so this returns only after the cache is closed.
            DisposeAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        public Task<T> GetObjectAsync<T>(string key, CancellationToken cancellationToken)
        {
            // A missing key raises KeyNotFoundException, which is swapped for default(T), so
            // callers cannot tell a missing key from a stored default value.
            return _secureBlobCache.GetObject<T>(key)
                .Catch((KeyNotFoundException exception) => Observable.Return(default(T)))
                .ToTask(cancellationToken);
        }

        public Task InsertObjectAsync<T>(string key, T value, DateTimeOffset? absoluteExpiration, CancellationToken cancellationToken)
        {
            return _secureBlobCache.InsertObject(key, value, absoluteExpiration)
                .ToTask(cancellationToken);
        }

        public Task DeleteAsync<T>(string key, CancellationToken cancellationToken)
        {
            return _secureBlobCache.Invalidate(key)
                .ToTask(cancellationToken);
        }

        public async Task DeleteAllDataAsync(CancellationToken cancellationToken)
        {
            // The cache is shut down first so the database file is released before deletion; a
            // failed delete is logged, not thrown.
            await DisposeAsync(cancellationToken)
                .ConfigureAwait(false);

            try
            {
                File.Delete(_databaseFileInfo.PhysicalPath);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, $"Tried to delete the file at '{_databaseFileInfo.PhysicalPath}'.");
            }
        }

        [NotNull]
        private Task DisposeAsync(CancellationToken cancellationToken)
        {
            _secureBlobCache.Dispose();

            // Dispose starts the shutdown and Shutdown signals when it has finished, so awaiting
            // it waits for the cache to close.
            return _secureBlobCache.Shutdown
                .ToTask(cancellationToken);
        }
    }
}
