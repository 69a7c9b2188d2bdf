/*
 * Public, disposable entry point of the library. It brings together configuration, connection,
 * login, station management, content status updates, model subscriptions and typed storage behind
 * one interface. Several signatures mirror internal services: LogInAsync matches
 * IAuthenticationService, the SubscribeAsync pair matches IModelSubscriptionService, and GetAsync
 * and AddOrUpdateAsync match IDataRepository, here with default cancellation tokens.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using ValvaTec.Communication.Data.Models;

namespace ValvaTec.Communication
{
    [PublicAPI]
    public interface ICommunication : IDisposable
    {
        /// <summary>
        /// Write-only: this interface lets callers set the value but never read it back.
        /// </summary>
        [NotNull]
        ApiConfiguration ApiConfiguration { set; }

        /// <summary>
        /// Both type arguments must be persistable, one exposing a token string and the other a
        /// station id.
        /// </summary>
        [NotNull]
        Task<bool> MigrateAsync<TToken, TStationId>(CancellationToken cancellationToken = default)
            where TToken : IMigratableAuthenticationToken
            where TStationId : IMigratableStationId;

        [NotNull]
        Task<bool> ConnectAsync(CancellationToken cancellationToken = default);

        [NotNull]
        Task DisconnectAsync();

        [NotNull]
        Task DeleteAllDataAsync(CancellationToken cancellationToken = default);

        [NotNull]
        Task<(bool? CanPairStations, OrganizationOverview Organization, IReadOnlyList<AvailableLocation> Locations, bool LoginSuccess)> LogInAsync([NotNull] string email,
            [NotNull] string password, CancellationToken cancellationToken = default);

        /// <summary>
        /// Only status is required; progress, eta, bps, errorType and errorMessage may each be
        /// null.
        /// </summary>
        [NotNull]
        Task MutateAsync([NotNull] StationContent content, StationContentStatus status, int? progress, int? eta, int? bps, StationContentErrorType? errorType, [CanBeNull] string errorMessage,
            CancellationToken cancellationToken = default);

        [NotNull]
        Task CreateStationAsync([CanBeNull] string name, CancellationToken cancellationToken = default);

        [NotNull]
        Task SelectStationAsync([NotNull] AvailableStation station, CancellationToken cancellationToken = default);

        [NotNull]
        Task DeleteStationAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// The comparer is optional in both overloads and defaults to null.
        /// </summary>
        [NotNull]
        Task SubscribeAsync<TModel, TInterest>(bool notifyAboutCurrentState, [NotNull] Func<TModel, TInterest> interestGetter, [NotNull] Func<TInterest, Task> onChange,
            [CanBeNull] IEqualityComparer<TInterest> equalityComparer = null, CancellationToken cancellationToken = default)
            where TModel : IPersistable;

        [NotNull]
        Task SubscribeAsync<TModel>(bool notifyAboutCurrentState, [NotNull] Func<TModel, Task> onChange, [CanBeNull] IEqualityComparer<TModel> equalityComparer = null,
            CancellationToken cancellationToken = default)
            where TModel : IPersistable;

        /// <summary>
        /// The task itself is never null, but its result may be.
        /// </summary>
        [NotNull]
        [ItemCanBeNull]
        Task<T> GetAsync<T>(CancellationToken cancellationToken = default) where T : IPersistable;

        [NotNull]
        Task AddOrUpdateAsync<T>([CanBeNull] T value, CancellationToken cancellationToken = default) where T : IPersistable;
    }
}
