/*
 * Declares storage for persistable values that are chosen by their type T alone, since none of its
 * methods take a key; Subscribe registers an asynchronous callback for values of T and returns a
 * disposable handle.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using ValvaTec.Communication.Data.Models;

namespace ValvaTec.Communication.Data
{
    internal interface IDataRepository
    {
        [NotNull]
        IDisposable Subscribe<T>([NotNull] Func<T, Task> callback) where T : IPersistable;

        [NotNull]
        [ItemCanBeNull]
        Task<T> GetAsync<T>(CancellationToken cancellationToken) where T : IPersistable;

        /// <summary>
        /// The signature accepts a null value.
        /// </summary>
        [NotNull]
        Task AddOrUpdateAsync<T>([CanBeNull] T value, CancellationToken cancellationToken) where T : IPersistable;

        [NotNull]
        Task DeleteAsync<T>(CancellationToken cancellationToken) where T : IPersistable;

        [NotNull]
        Task DeleteAllDataAsync(CancellationToken cancellationToken);
    }
}
