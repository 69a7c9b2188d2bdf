/*
 * Declares a lower-level object store addressed by string keys, with an optional absolute
 * expiration on insert, deletion of a single key, and deletion of all data.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;

namespace ValvaTec.Communication.Data
{
    internal interface IDataStore
    {
        [NotNull]
        Task<T> GetObjectAsync<T>([NotNull] string key, CancellationToken cancellationToken);

        [NotNull]
        Task InsertObjectAsync<T>([NotNull] string key, [CanBeNull] T value, [CanBeNull] DateTimeOffset? absoluteExpiration, CancellationToken cancellationToken);

        [NotNull]
        Task DeleteAsync<T>([NotNull] string key, CancellationToken cancellationToken);

        [NotNull]
        Task DeleteAllDataAsync(CancellationToken cancellationToken);
    }
}
