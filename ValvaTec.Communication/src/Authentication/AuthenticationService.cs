/*
 * Logs a user in through a GraphQL mutation, stores the returned token in the data repository, and
 * reshapes the returned organization into lists of selectable locations and stations. The GraphQL
 * service and the repository are passed to the constructor and are only read after that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using ValvaTec.Communication.Data;
using ValvaTec.Communication.Data.Models;
using ValvaTec.Communication.GraphQl;

namespace ValvaTec.Communication.Authentication
{
    internal sealed class AuthenticationService : IAuthenticationService
    {
        [NotNull]
        private readonly IGraphQlService _graphQlService;

        [NotNull]
        private readonly IDataRepository _dataRepository;

        internal AuthenticationService([NotNull] IGraphQlService graphQlService, [NotNull] IDataRepository dataRepository)
        {
            this._graphQlService = graphQlService;
            this._dataRepository = dataRepository;
        }

        [NotNull]
        public async Task<(bool? CanPairStations, OrganizationOverview Organization, IReadOnlyList<AvailableLocation> Locations, bool LoginSuccess)> LogInAsync([NotNull] string email,
            [NotNull] string password, CancellationToken cancellationToken)
        {
            if (email is null)
            {
                throw new ArgumentNullException(nameof(email));
            }

            if (password is null)
            {
                throw new ArgumentNullException(nameof(password));
            }

            // Email and password are sent as the variables of a mutation whose shape comes from
            // AuthenticatedUser; a null result counts as a failed login.
            var user = await this._graphQlService.MutateAsync<AuthenticatedUser>(new
            {
                email = email, password = password
            }, cancellationToken).ConfigureAwait(false);

            AuthenticationToken authenticationToken = user is null ? null : new AuthenticationToken(user.Token);
            bool loginSuccess = user != null;
            // The repository write also happens on failure, with a null token, and it finishes
            // before the result tuple is built.
            await this._dataRepository.AddOrUpdateAsync(authenticationToken, cancellationToken).ConfigureAwait(false);

            // Every element is null when user is null, and Locations is also null when
            // Organization is null; each location keeps its title, and each of its stations
            // becomes an id and title pair.
            return (user?.CanPairStations, user?.Organization,
                user?.Organization?.Locations.Select(
                    overview => new AvailableLocation(overview.Title, overview.Stations.Select(stationOverview => new AvailableStation(stationOverview.Id, stationOverview.Title)).ToList()))
                    .ToList(), loginSuccess);
        }
    }
}
