using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using ValvaTec.Communication.Authentication;
using ValvaTec.Communication.Data;
using ValvaTec.Communication.Data.Models;
using ValvaTec.Communication.DependencyInjection;
using ValvaTec.Communication.Exceptions;
using ValvaTec.Communication.GraphQl;
using ValvaTec.Communication.GraphQl.Mutations;
using ValvaTec.Communication.WebSocket;

namespace ValvaTec.Communication
{
    /// <summary>
    /// Encapsulates communication with the online API. This includes authenticating, sending
    /// queries and mutations, as well as receiving websocket updates.
    /// </summary>
    /// <remarks>
    /// This class caches data model values to balance network usage versus storage size on disk. All data is
    /// fetched on startup and then maintained via websocket updates.
    /// </remarks>
    /// <example>
    /// var communication = new Communication(LogManager.GetFileLogger("/Logs/Communication.txt"),
    ///                                       new FileInfo("/Data/Communication/data.sqlite"));
    /// await communication.LogInAsync(email, password);
    /// await communication.ConnectAsync();
    /// await communication.SubscribeAsync&lt;AvailableLocation>(false, async location =>
    /// {
    ///     await DownloadAndInstallExperiencesAsync(location.Experiences);
    /// });
    /// </example>
    /// <example id="SubscriptionExample">
    /// await communication.SubscribeAsync&lt;StationContent, string>(true, content => content.ExperienceId, async experienceId =>
    ///    await DownloadAndInstallExperienceAsync(experienceId));
    /// await communication.MutateAsync(content, StationContentStatus.Installing,
    ///                                 null, null, null,
    ///                                 StationContentErrorType.DiskFull,
    ///                                 "You ran out of disk space!");
    /// </example>
    [PublicAPI]
    public sealed class Communication : ICommunication, IDisposable
    {
        /// <summary>
        /// Allows configuring API destination URIs.
        /// </summary>
        /// <example>API configuration example</example>
        /// <code>
        /// // Example
        /// var communication = new Communication(...);
        /// communication.ApiConfiguration = new ApiConfiguration(ApiConfiguration.Environment.Production);
        /// </code>
        public ApiConfiguration ApiConfiguration
        {
            // Set-only; the new Uri applies to queries sent after this point, including during an
            // open connection.
            set => _graphQlService.ApiUri = value.GraphQlUri;
        }

        private readonly ServiceLocator _serviceLocator;
        private readonly IAuthenticationService _authenticationService;
        private readonly IModelSubscriptionService _modelSubscriptionService;
        private readonly IDataRepository _dataRepository;
        private readonly IGraphQlService _graphQlService;
        private readonly IWebSocketNotifier _webSocketNotifier;
        private readonly IStationContentMutator _stationContentMutator;

        /// <summary>
        /// Lives for the whole instance, not one connection, so the token feed into the GraphQL
        /// service survives DisconnectAsync and ConnectAsync cycles.
        /// </summary>
        private readonly CancellationTokenSource _authenticationTokenSubscriptionCancellationTokenSource;

        /// <summary>
        /// Null until ConnectAsync, and set back to null by DisconnectAsync; every read has to
        /// allow for null.
        /// </summary>
        private CancellationTokenSource _subscriptionsCancellationTokenSource;

        private bool _isRunning;
        private bool _didFetchUserConfiguration;
        
        /// <summary>
        /// Filled only by LogInAsync; SelectStationAsync rejects every station while this is null.
        /// </summary>
        [CanBeNull] private IReadOnlyList<AvailableLocation> _availableLocations;

        /// <summary>
        /// Constructs a <see cref="Communication"/> using default security settings. Best for end user applications.
        /// </summary>
        /// <param name="loggerFactory">A <see cref="ILoggerFactory"/> for receiving logs while running.</param>
        /// <param name="dataStorageFileInfo">Where on disk to store cached data. This can be deleted during an uninstall.</param>
        public Communication([NotNull] ILoggerFactory loggerFactory, [NotNull] IFileInfo dataStorageFileInfo)
        {
            // Productionized services
            _serviceLocator = new ServiceLocator(loggerFactory, dataStorageFileInfo);
            _authenticationService = _serviceLocator.Get<IAuthenticationService>();
            _modelSubscriptionService = _serviceLocator.Get<IModelSubscriptionService>();
            _dataRepository = _serviceLocator.Get<IDataRepository>();
            _graphQlService = _serviceLocator.Get<IGraphQlService>();
            _webSocketNotifier = _serviceLocator.Get<IWebSocketNotifier>();
            _stationContentMutator = _serviceLocator.Get<IStationContentMutator>();

            _authenticationTokenSubscriptionCancellationTokenSource = new CancellationTokenSource();

            // Not awaited. Passing notifyAboutCurrentState true pushes any cached token into the
            // GraphQL service at once, so queries after a restart are authenticated without a new
            // login.
            _modelSubscriptionService.SubscribeAsync<AuthenticationToken>(notifyAboutCurrentState: true,
                                                                          onChange: token =>
                                                                                    {
                                                                                        _graphQlService.AuthenticationToken = token;
                                                                                        return Task.CompletedTask;
                                                                                    },
                                                                          equalityComparer: null,
                                                                          cancellationToken: _authenticationTokenSubscriptionCancellationTokenSource.Token);
        }

        /// <summary>
        /// Constructs a <see cref="Communication"/> using custom settings.
        /// </summary>
        internal Communication([NotNull] IAuthenticationService authenticationService,
                               [NotNull] IModelSubscriptionService modelSubscriptionService,
                               [NotNull] IDataRepository dataRepository,
                               [NotNull] IGraphQlService graphQlService,
                               [NotNull] IWebSocketNotifier webSocketNotifier,
                               [NotNull] IStationContentMutator stationContentMutator)
        {
            // This constructor sets no service locator and no token subscription, so the GraphQL
            // service's token has to be supplied by the caller; Dispose then skips those fields
            // because they are null.
            _authenticationService = authenticationService;
            _modelSubscriptionService = modelSubscriptionService;
            _dataRepository = dataRepository;
            _graphQlService = graphQlService;
            _webSocketNotifier = webSocketNotifier;
            _stationContentMutator = stationContentMutator;
        }
        
        /// <summary>
        /// This API will attempt to migrate authentication tokens to the new Communication API. It's intended to be
        /// called once during the upgrade from 2.10.7 to the Communication API in 2.10.8.
        /// 
        /// If the tokens don't exist, this will return <see langword="false"/>. The prior authentication storage
        /// location will be erased during the operation.
        /// 
        /// NOTE: Existing logins for users will be erased during this operation. This API should only be used across
        /// major version changes.
        /// </summary>
        /// <param name="cancellationToken">A means to cancel the operation.</param>
        /// <typeparam name="TToken">A <see cref="IMigratableAuthenticationToken"/> for migrating authentication tokens.</typeparam>
        /// <typeparam name="TStationId">A <see cref="IMigratableStationId"/> for migrating station IDs.</typeparam>
        /// <returns>A <see langword="bool"/> representing whether the tokens were migrated successfully.</returns>
        public async Task<bool> MigrateAsync<TToken, TStationId>(CancellationToken cancellationToken = default)
            where TToken : IMigratableAuthenticationToken
            where TStationId : IMigratableStationId
        {
            // Both old values are read before either delete, because the deletes would otherwise
            // remove what is being migrated.
            var previousToken = await _dataRepository.GetAsync<TToken>(cancellationToken).ConfigureAwait(false);
            var previousStationId = await _dataRepository.GetAsync<TStationId>(cancellationToken).ConfigureAwait(false);
            
            // This will remove any existing records.
            await _dataRepository.DeleteAsync<TToken>(cancellationToken).ConfigureAwait(false);
            // The old records are removed even when the method returns false, so a second call
            // will always find nothing and return false.
            await _dataRepository.DeleteAsync<TStationId>(cancellationToken).ConfigureAwait(false);
            
            // Early exit path.
            if (EqualityComparer<TToken>.Default.Equals(previousToken, default(TToken)) || EqualityComparer<TStationId>.Default.Equals(previousStationId, default(TStationId)))
            {
                // Both a token and a station id are required; with either missing, nothing is
                // written and the old data is already gone.
                return false;
            }
            
            // Migrate the values.
            var migratedToken = EqualityComparer<TToken>.Default.Equals(previousToken, default(TToken))
                                ? null
                                : new AuthenticationToken(previousToken.Token);
            // Reached only when both values are non-default, so migratedToken is never null here.
            var selectedStation = new SelectedStation(previousStationId.StationId);
            await _dataRepository.AddOrUpdateAsync(migratedToken, cancellationToken).ConfigureAwait(false);
            await _dataRepository.AddOrUpdateAsync(selectedStation, cancellationToken).ConfigureAwait(false);
            
            // Needs the SelectedStation written just above, because the fetch returns early
            // without one.
            await FetchAllInitialModelsAsync(cancellationToken).ConfigureAwait(false);

            return true;
        }
        
        /// <summary>
        /// Connects to the cloud to begin synchronizing data. For new connections and users, objects won't
        /// exist. Use <see cref="SubscribeAsync{TModel}(bool,Func{TModel, Task},IEqualityComparer{TModel},CancellationToken)"/> to get notified when these objects change.
        /// </summary>
        /// <example>Using <see cref="SubscribeAsync{TModel}(bool,Func{TModel, Task},IEqualityComparer{TModel},CancellationToken)"/></example>
        /// <code>
        /// // Subscribe to changes in the AvailableLocation, so when a new Experience is assigned, we install it.
        /// await communication.SubscribeAsync&lt;AvailableLocation>(false, async location =>
        /// {
        ///     await DownloadAndInstallExperiencesAsync(location.Experiences);
        /// });
        /// </code>
        /// <param name="cancellationToken">A means to cancel the operation.</param>
        /// <exception cref="ConnectedException">You're already connected.</exception>
        public async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
        {
            // A second ConnectAsync while connected throws ConnectedException instead of stacking
            // a second set of subscriptions.
            ThrowIfRunning();

            // Marked running before any await, so a concurrent call throws even while the first
            // fetch is still in progress.
            _isRunning = true;
            _subscriptionsCancellationTokenSource = new CancellationTokenSource();

            // Cancellation registration to cancel _subscriptionsCancellationTokenSource once disconnected.
            using (cancellationToken.Register(() =>
                                              {
                                                  // The registration is disposed when this method
                                                  // returns, so cancelling the caller's token
                                                  // afterwards does not end the subscriptions; only
                                                  // DisconnectAsync does.
                                                  _subscriptionsCancellationTokenSource.Cancel();
                                                  _isRunning = false;
                                              }))
            {
                try
                {
                    // Fetch all initial models to supply an initial state.
                    await FetchAllInitialModelsAsync(cancellationToken).ConfigureAwait(false);

                    // Subscribe to required websocket configuration data changes.
                    await SubscribeToWebSocketRequiredDataChangesAsync(_subscriptionsCancellationTokenSource.Token).ConfigureAwait(false);

                    // Return whether the user is already authenticated.
                    return await IsUserAuthenticatedAsync(cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    // A failed setup leaves the instance disconnected, so it may connect again.
                    _subscriptionsCancellationTokenSource.Cancel();
                    _isRunning = false;
                    throw;
                }
            }
        }

        /// <summary>
        /// Disconnects from the cloud. This may be called to disconnect an existing connection, usually
        /// after logging out.
        /// </summary>
        /// <exception cref="DisconnectedException">You're already disconnected.</exception>
        public async Task DisconnectAsync()
        {
            // Throws DisconnectedException if ConnectAsync never ran or its token was cancelled
            // during setup.
            ThrowIfStopped();

            // Cancelling before the websocket disconnect stops the subscription callbacks from
            // reconnecting while the disconnect runs.
            _subscriptionsCancellationTokenSource.Cancel();
            _subscriptionsCancellationTokenSource.Dispose();
            _subscriptionsCancellationTokenSource = null;
            
            await _webSocketNotifier.DisconnectAsync().ConfigureAwait(false);

            _isRunning = false;
        }

        /// <summary>
        /// Deletes all cached data. Login information is not erased. This may be used when logging out.
        /// </summary>
        public Task DeleteAllDataAsync(CancellationToken cancellationToken)
        {
            // Cached data can only be wiped while disconnected, so live updates cannot write it
            // back in the middle of the wipe.
            ThrowIfRunning();

            return _dataRepository.DeleteAllDataAsync(cancellationToken);
        }

        /// <summary>
        /// Authenticates the user with the API. If successful, this will create an authentication token that
        /// is used to send data to and from the API. You must authenticate before <see cref="ConnectAsync"/> may be used.
        /// </summary>
        /// <example>Using <see cref="LogInAsync"/></example>
        /// <code>
        /// // Example
        /// var communication = new Communication(...)
        ///
        /// // Log the user in!
        /// var (_, _, _, loginSuccess) = await communication.LogInAsync(email, password);
        /// if (!loginSuccess)
        /// {
        ///     Console.WriteLine("Incorrect email or password.");
        /// }
        /// </code>
        public async Task<(bool? CanPairStations,
                           OrganizationOverview Organization,
                           IReadOnlyList<AvailableLocation> Locations,
                           bool LoginSuccess)>
            LogInAsync(string email, string password, CancellationToken cancellationToken = default)
        {
            var (canPairStations, organizationOverview, availableLocations, loginSuccess)
                = await _authenticationService.LogInAsync(email, password, cancellationToken).ConfigureAwait(false);
            
            // Replaced on every login, including a failed one, which narrows the stations
            // SelectStationAsync will accept.
            _availableLocations = availableLocations;

            return (canPairStations, organizationOverview, availableLocations, loginSuccess);
        }

        /// <summary>
        /// Updates the database with the new transcoding values. This is done to mirror the state of the station. Use
        /// this API when the station's content state changes.
        /// </summary>
        /// <param name="content">The <see cref="StationContent"/> to modify.</param>
        /// <param name="status">The new status.</param>
        /// <param name="progress">The percent progress of the current status (and only the current status). If null,
        /// the current value is maintained.</param>
        /// <param name="eta">The number of seconds remaining of the current status (and only the current status). If null,
        /// the current value is maintained.</param>
        /// <param name="bps">The number of bits processed per second of the current status (and only the current
        /// status). If null, the current value is maintained.</param>
        /// <param name="errorType">The type of error, if any.</param>
        /// <param name="errorMessage">The error message, including details for why the error occurred.</param>
        /// <param name="cancellationToken">A means to cancel the operation.</param>
        /// <example id="MutateAsyncSent">
        /// await communication.MutateAsync(content, StationContentStatus.Installing, 50, 30, null, null, null);
        /// </example>
        /// <example id="MutateAsyncError">
        /// await communication.MutateAsync(content, StationContentStatus.Error, null, null, null, StationContentErrorType.IntegrityFailed, "Content got corrupted! Please try downloading the content again.");
        /// </example>
        /// <example>
        /// See <seealso cref="SubscriptionExample">the SubscriptionExample for database example usage</seealso>.
        /// </example>
        public Task MutateAsync([NotNull] StationContent content,
                                StationContentStatus status,
                                int? progress,
                                int? eta,
                                int? bps,
                                StationContentErrorType? errorType,
                                string errorMessage,
                                CancellationToken cancellationToken = default)
        {
            return _stationContentMutator.MutateAsync(content, status, progress, eta, bps, errorType, errorMessage, cancellationToken);
        }

        /// <summary>
        /// Creates a new Station. Logging in is required.
        /// </summary>
        /// <remarks>
        /// Because the data inside the station changes, it's best to delete all cached data (using
        /// <see cref="DeleteAllDataAsync"/>), disconnect (using <see cref="DisconnectAsync"/>), and log back in
        /// (using <see cref="LogInAsync"/>).
        /// </remarks>
        /// <param name="name">The name of the Station to create.</param>
        /// <exception cref="ArgumentException">Couldn't create a station</exception>
        public async Task CreateStationAsync(string name, CancellationToken cancellationToken = default)
        {
            // Create the new Station.
            var createdStation = await _graphQlService.MutateAsync<CreatedStation>(new GraphQlInput<CreateStationMutation<string>>(new CreateStationMutation<string>(name)), cancellationToken).ConfigureAwait(false);

            // Update SelectedStation.
            if (createdStation == null)
            {
                // A null result from the mutation becomes an exception, and the selected station
                // stays unchanged.
                throw new ArgumentException("Unable to create station.");
            }

            await _dataRepository.AddOrUpdateAsync(new SelectedStation(createdStation.Id), cancellationToken).ConfigureAwait(false);
            // Loads the new station's data at once; without this the cache keeps the previous
            // station until the next fetch.
            await FetchAllInitialModelsAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Selects a station. Logging in is required.
        /// </summary>
        /// <remarks>
        /// Because the data inside the station changes, it's best to delete all cached data (using
        /// <see cref="DeleteAllDataAsync"/>), disconnect (using <see cref="DisconnectAsync"/>), and log back in
        /// (using <see cref="LogInAsync"/>).
        /// </remarks>
        /// <param name="station">The station to select.</param>
        /// <exception cref="ArgumentNullException">The provided station was null.</exception>
        /// <exception cref="ArgumentException">The provided station was invalid. The station must be an 'available
        /// station' provided by <see cref="LogInAsync"/> this <see cref="Communication"/> instance during its
        /// lifecycle.</exception>
        public async Task SelectStationAsync(AvailableStation station, CancellationToken cancellationToken = default)
        {
            // Throw if the station was null or wasn't included in a list of stations retrieved by LogInAsync.
            if (station == null)
            {
                throw new ArgumentNullException(nameof(station));
            }

            // Only the same object instances that LogInAsync returned are accepted; an equal
            // station built elsewhere fails the ReferenceEquals test.
            if (_availableLocations is null ||
                !_availableLocations.SelectMany(location => location.Stations).Any(availableStation => ReferenceEquals(availableStation, station)))
            {
                throw new ArgumentException("The provided station isn't part of the list of stations previously queried. The only stations allowed are returned by the method 'LogInAsync'.", nameof(station));
            }

            // Save the station.
            await _dataRepository.AddOrUpdateAsync(new SelectedStation(station.Id), cancellationToken).ConfigureAwait(false);
            await FetchAllInitialModelsAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes the currently selected station.
        /// </summary>
        public async Task DeleteStationAsync(CancellationToken cancellationToken = default)
        {
            // Reads the cached Station, so nothing is deleted when no station has been fetched
            // yet.
            var selectedStation = await GetAsync<Station>(cancellationToken).ConfigureAwait(false);
            if (selectedStation == null) { return; }

            // The cached Station and SelectedStation are left as they are; only the server copy is
            // removed.
            await _graphQlService.MutateAsync<DeletedStation>(new GraphQlInput<DeleteStationMutation<string>>(new DeleteStationMutation<string>(selectedStation.Id)), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Subscribe to a change in a value of <see cref="IPersistable"/> types. For example, in the event of a
        /// <see cref="Station"/> reaching an error state, the <see cref="StationState.Error"/> would be provided in the
        /// callback.
        /// </summary>
        /// <remarks>
        /// This API is cancellable. Once cancelled, this method returns.
        /// </remarks>
        /// <param name="onChange">An asynchronous function to call when the value changes.</param>
        /// <param name="notifyAboutCurrentState">In the event data must be fetched</param>
        /// <param name="cancellationToken">A means to cancel the operation.</param>
        /// <param name="interestGetter">A function to retrieve a value from the <see cref="IPersistable"/>.</param>
        /// <param name="equalityComparer">Uses the provided <see cref="IEqualityComparer{T}"/>. By default, one of two <see cref="IEqualityComparer{T}"/>s will be used. If TInterest inherits from <see cref="IEquatable{T}"/>, this class will be used. If not, then <see cref="StronglyReferenced"/> will be chosen.</param>
        /// <typeparam name="TModel">The <see cref="IPersistable"/> type to receive notifications about.</typeparam>
        /// <typeparam name="TInterest">The part inside <typeparamref name="TModel"/>'s that you care about.</typeparam>
        /// <exception cref="ObjectDisposedException">When the <paramref name="cancellationToken"/> is completed.</exception>
        /// <seealso cref="SubscriptionExample">SubscriptionExample</seealso>
        public Task SubscribeAsync<TModel, TInterest>(bool notifyAboutCurrentState,
                                                      Func<TModel, TInterest> interestGetter,
                                                      Func<TInterest, Task> onChange,
                                                      [CanBeNull] IEqualityComparer<TInterest> equalityComparer = null,
                                                      CancellationToken cancellationToken = default)
            where TModel : IPersistable
        {
            return _modelSubscriptionService.SubscribeAsync(notifyAboutCurrentState, interestGetter, onChange, equalityComparer, cancellationToken);
        }

        /// <summary>
        /// Subscribe to a change in a value of <see cref="IPersistable"/> types. For example, in the event of a
        /// <see cref="Station"/> reaching an error state, the <see cref="StationState.Error"/> would be provided in the
        /// callback.
        /// </summary>
        /// <remarks>
        /// This API is cancellable. Once cancelled, this method returns.
        /// </remarks>
        /// <param name="onChange">An asynchronous function to call when the value changes.</param>
        /// <param name="notifyAboutCurrentState">In the event data must be fetched</param>
        /// <param name="cancellationToken">A means to cancel the operation.</param>
        /// <param name="equalityComparer">Uses the provided <see cref="IEqualityComparer{T}"/>. By default, one of two <see cref="IEqualityComparer{T}"/>s will be used. If TInterest inherits from <see cref="IEquatable{T}"/>, this class will be used. If not, then <see cref="StronglyReferenced"/> will be chosen.</param>
        /// <typeparam name="TModel">The <see cref="IPersistable"/> type to receive notifications about.</typeparam>
        /// <exception cref="ObjectDisposedException">When the <paramref name="cancellationToken"/> is completed.</exception>
        /// <seealso cref="SubscriptionExample">SubscriptionExample</seealso>
        public Task SubscribeAsync<TModel>(bool notifyAboutCurrentState,
                                           Func<TModel, Task> onChange,
                                           [CanBeNull] IEqualityComparer<TModel> equalityComparer = null,
                                           CancellationToken cancellationToken = default) where TModel : IPersistable
        {
            return _modelSubscriptionService.SubscribeAsync(notifyAboutCurrentState, onChange, equalityComparer, cancellationToken);
        }

        /// <summary>
        /// Returns the latest value of the selected <see cref="IPersistable"/> type. For example, this API could be
        /// used to fetch the current <see cref="Station"/>.
        /// </summary>
        /// <example>Getting the current station</example>
        /// <code>
        /// // The current Station. NOTE: You'll need to log in first!
        /// var station = await communication.GetAsync&lt;Station>();
        /// var stationId = station.Id; // hooray!
        /// </code>
        public Task<T> GetAsync<T>(CancellationToken cancellationToken = default) where T : IPersistable
        {
            return _dataRepository.GetAsync<T>(cancellationToken);
        }

        /// <summary>
        /// Adds or updates an existing the provided value. This is generally not used; instead use one of the
        /// convenient APIs provided on this type.
        /// </summary>
        /// <param name="value">The value to save.</param>
        /// <typeparam name="T">The type of value to save.</typeparam>
        public Task AddOrUpdateAsync<T>(T value, CancellationToken cancellationToken) where T : IPersistable
        {
            return _dataRepository.AddOrUpdateAsync(value, cancellationToken);
        }
        
        public void Dispose()
        {
            // Disposing while connected disconnects first, so subscriptions are cancelled and the
            // websocket is closed.
            if (_isRunning)
            {
                DisconnectAsync().GetAwaiter().GetResult();
            }

            _subscriptionsCancellationTokenSource?.Dispose();
            _authenticationTokenSubscriptionCancellationTokenSource?.Cancel();
            _authenticationTokenSubscriptionCancellationTokenSource?.Dispose();
            // Null when the internal constructor was used; injected services are never disposed by
            // this class.
            _serviceLocator?.Dispose();
        }

        private async Task<bool> IsUserAuthenticatedAsync(CancellationToken cancellationToken)
        {
            // A cached token counts as authenticated; it is not checked against the server.
            return await _dataRepository.GetAsync<AuthenticationToken>(cancellationToken).ConfigureAwait(false) != null;
        }

        private async Task SubscribeToWebSocketRequiredDataChangesAsync(CancellationToken cancellationToken)
        {
            // Subscribe to required websocket configuration data changes.
            await Task.WhenAll(
                _modelSubscriptionService.SubscribeAsync<AuthenticationToken>(notifyAboutCurrentState: false,
                                                                              onChange: OnRequiredWebSocketDataChangeAsync,
                                                                              equalityComparer: null,
                                                                              cancellationToken: cancellationToken),
                _modelSubscriptionService.SubscribeAsync<PusherConfiguration>(notifyAboutCurrentState: false,
                                                                              onChange: OnRequiredWebSocketDataChangeAsync,
                                                                              equalityComparer: null,
                                                                              cancellationToken: cancellationToken)
            ).ConfigureAwait(false);
            // Runs after the token and Pusher subscriptions are in place; notifyAboutCurrentState
            // true means a station already cached connects the websocket right away.
            await _modelSubscriptionService.SubscribeAsync<Station, string>(notifyAboutCurrentState: true,
                                                                            interestGetter: station => station?.Id,
                                                                            onChange: OnRequiredWebSocketDataChangeAsync,
                                                                            equalityComparer: null,
                                                                            cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Without a selected station nothing is fetched, including the user configuration, so the
        /// websocket data never arrives.
        /// </summary>
        private async Task FetchAllInitialModelsAsync(CancellationToken cancellationToken)
        {
            // Do we have a selected station?
            var selectedStation = await _dataRepository.GetAsync<SelectedStation>(cancellationToken).ConfigureAwait(false);
            if (selectedStation?.Id == null) { return; }
            
            // Fetch the user configuration.
            if (!_didFetchUserConfiguration)
            {
                // Fetch the data.
                var userConfiguration = await _graphQlService.QueryAsync<UserConfiguration>(cancellationToken).ConfigureAwait(false);
                // Set even when the query returns null, so the user configuration is queried at
                // most once per instance.
                _didFetchUserConfiguration = true;
                
                // Save the data.
                if (userConfiguration != null)
                {
                    await _dataRepository.AddOrUpdateAsync(userConfiguration.PusherConfiguration, cancellationToken).ConfigureAwait(false);
                    // An empty token is skipped so that it does not overwrite a valid cached one.
                    if (!string.IsNullOrEmpty(userConfiguration.Token))
                    {
                        await _dataRepository.AddOrUpdateAsync(new AuthenticationToken(userConfiguration.Token), cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            
            // The four queries run in parallel; if one fails, WhenAll rethrows after all four have
            // finished, and the others may already be saved.
            await Task.WhenAll(
                FetchAndSaveAsync<Station>(cancellationToken),
                FetchAndSaveAsync<Organization>(cancellationToken),
                FetchAndSaveAsync<Location>(cancellationToken),
                FetchAndSaveAsync<Experience>(cancellationToken)
            ).ConfigureAwait(false);
        }

        private async Task FetchAndSaveAsync<T>(CancellationToken cancellationToken) where T : IGraphQlQueryable
        {
            var data = await _graphQlService.QueryAsync<T>(cancellationToken).ConfigureAwait(false);
            // A default result is not saved, so a failed query leaves the previous cached value in
            // place instead of clearing it.
            if (!EqualityComparer<T>.Default.Equals(data, default(T)))
            {
                await _dataRepository.AddOrUpdateAsync(data, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Called for a token, Pusher configuration or station id change; each of these invalidates
        /// the current websocket connection.
        /// </summary>
        private async Task OnRequiredWebSocketDataChangeAsync<T>(T data)
        {
            // If data is null, disconnect websocket.
            if (EqualityComparer<T>.Default.Equals(data, default(T)))
            {
                // Any of the three required values becoming null drops the websocket connection.
                await _webSocketNotifier.DisconnectAsync().ConfigureAwait(false);
                return;
            }

            // Falls back to None because this callback can run after DisconnectAsync has set the
            // source to null.
            var cancellationToken = _subscriptionsCancellationTokenSource?.Token ?? CancellationToken.None;
            var pusherConfiguration = await _dataRepository.GetAsync<PusherConfiguration>(cancellationToken).ConfigureAwait(false);
            var authenticationToken = await _dataRepository.GetAsync<AuthenticationToken>(cancellationToken).ConfigureAwait(false);
            var station = await _dataRepository.GetAsync<Station>(cancellationToken).ConfigureAwait(false);

            // Ensure there's valid data available.
            if (pusherConfiguration == null || authenticationToken == null || station == null)
            {
                // Partial data leaves the websocket unconnected; a later change to one of the
                // three values triggers another attempt.
                return;
            }

            // Connect using the data.
            await _webSocketNotifier.ConnectAsync(pusherConfiguration, authenticationToken, station.Id, cancellationToken).ConfigureAwait(false);
            
            // Send a mutation that updates all values.
            await FetchAllInitialModelsAsync(cancellationToken).ConfigureAwait(false);
        }
        
        private void ThrowIfRunning()
        {
            if (_isRunning) { throw new ConnectedException(); }
        }

        private void ThrowIfStopped()
        {
            if (!_isRunning) { throw new DisconnectedException(); }
        }
    }
}
