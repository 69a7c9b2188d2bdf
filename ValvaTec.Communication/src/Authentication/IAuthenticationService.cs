/*
 * Declares the login contract that AuthenticationService implements: email and password go in, and
 * a tuple comes out with pairing permission, organization, selectable locations and a success
 * flag.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using ValvaTec.Communication.Data.Models;

namespace ValvaTec.Communication.Authentication
{
    internal interface IAuthenticationService
    {
        [NotNull]
        Task<(bool? CanPairStations, OrganizationOverview Organization, IReadOnlyList<AvailableLocation> Locations, bool LoginSuccess)> LogInAsync([NotNull] string email,
            [NotNull] string password, CancellationToken cancellationToken);
    }
}
