/*
 * Persists one object per model type through the injected data store under a key derived from the
 * type, and lets callers subscribe to writes of that type. AddOrUpdateAsync stores first and then
 * awaits every subscriber of that type; reads and deletes only reach the store. Subscriber lists
 * sit in a static generic class, so each model type has one list shared by all repository
 * instances.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using ValvaTec.Communication.Data.Models;

namespace ValvaTec.Communication.Data
{
    internal sealed class DataRepository : IDataRepository
    {
        private readonly IDataStore _dataStore;

        internal DataRepository([NotNull] IDataStore dataStore)
        {
            _dataStore = dataStore;
        }

        public IDisposable Subscribe<T>(Func<T, Task> callback)
            where T : IPersistable => SubscriptionRepository<T>.Add(callback);

        public Task<T> GetAsync<T>(CancellationToken cancellationToken)
            where T : IPersistable => _dataStore.GetObjectAsync<T>(CachedModelKey<T>.Value, cancellationToken);

        public async Task AddOrUpdateAsync<T>(T value, CancellationToken cancellationToken)
            where T : IPersistable
        {
            // If the insert throws, no subscriber is called.
            await _dataStore.InsertObjectAsync(CachedModelKey<T>.Value, value, null, cancellationToken).ConfigureAwait(false);
            await SubscriptionRepository<T>.NotifyAllAsync(value).ConfigureAwait(false);
        }

        public Task DeleteAsync<T>(CancellationToken cancellationToken)
            where T : IPersistable => _dataStore.DeleteAsync<T>(CachedModelKey<T>.Value, cancellationToken);

        public Task DeleteAllDataAsync(CancellationToken cancellationToken)
        {
            return _dataStore.DeleteAllDataAsync(cancellationToken);
        }

        /// <summary>
        /// Its static constructor runs once per closed type, so each key is computed once and
        /// reused.
        /// </summary>
        private static class CachedModelKey<T> where T : IPersistable
        {
            [NotNull]
            public static readonly string Value;

            static CachedModelKey()
            {
                // Types assignable to either migratable interface use their short name, others the
                // namespace-qualified one: a type Foo in namespace A.B gets "Foo" in the first
                // case and "A.B.Foo" otherwise.
                Value = typeof(IMigratableAuthenticationToken).IsAssignableFrom(typeof(T)) || typeof(IMigratableStationId).IsAssignableFrom(typeof(T)) ? typeof(T).Name : typeof(T).FullName;
            }
        }

        private static class SubscriptionRepository<T>
            where T : IPersistable
        {
            /// <summary>
            /// Locked on each add, removal and snapshot, as subscriptions come and go on any thread.
            /// </summary>
            private static readonly List<Subscription> _subscriptions = new List<Subscription>();

            [NotNull]
            public static IDisposable Add(Func<T, Task> callback)
            {
                var subscription = new Subscription(callback);
                lock (_subscriptions) { _subscriptions.Add(subscription); }
                return subscription;
            }

            public static Task NotifyAllAsync(T value)
            {
                List<Subscription> snapshot;
                // Copying under the lock lets callbacks subscribe or dispose during notification
                // without altering the list being enumerated.
                lock (_subscriptions) { snapshot = _subscriptions.ToList(); }
                // Callbacks run concurrently; the returned task completes when all of theirs do
                // and faults if any of them faults.
                return Task.WhenAll(snapshot.Select(subscription => subscription.InvokeAsync(value)));
            }

            private sealed class Subscription : IDisposable
            {
                private readonly Func<T, Task> _callback;

                public Subscription(Func<T, Task> callback)
                {
                    _callback = callback;
                }

                public Task InvokeAsync(T value) => _callback.Invoke(value);

                public void Dispose()
                {
                    // Removal is by reference, so a second Dispose is a no-op and a callback added
                    // twice needs two disposals.
                    lock (_subscriptions) { _subscriptions.Remove(this); }
                }
            }
        }
    }
}
