using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using ValvaTec.Communication.Data.Models;

namespace ValvaTec.Communication.GraphQl.Mutations
{
    internal interface IStationContentMutator
    {
        /// <summary>
        /// Only content must be non-null. The progress, eta, bps and error fields may each be null.
        /// </summary>
        [NotNull]
        Task MutateAsync([NotNull] StationContent content, StationContentStatus status, int? progress, int? eta, int? bps, StationContentErrorType? errorType,
            [CanBeNull] string errorMessage, CancellationToken cancellationToken);
    }
}
