/*
 * Records progress and status of station content locally and reports changes to the server through
 * a "storeStationGame" GraphQL mutation. MutateAsync always rewrites the matching entry in the
 * stored Station, which notifies Station subscribers, and queues a mutation only when status,
 * progress, error type or error message differ from the content passed in. Queued reports pass
 * through a pipeline built in the constructor that sends at most one mutation per content id per
 * interval, one at a time, until Dispose cancels it.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using ValvaTec.Communication.Data;
using ValvaTec.Communication.Data.Models;

namespace ValvaTec.Communication.GraphQl.Mutations
{
    internal sealed class StationContentMutator : IStationContentMutator, IDisposable
    {
        /// <summary>
        /// Window length per content id; a window opens with the first report for that id.
        /// </summary>
        private static readonly TimeSpan _sendingInterval = TimeSpan.FromSeconds(10);
        private readonly IGraphQlService _graphQlService;
        private readonly IDataRepository _dataRepository;
        private readonly Subject<(string id, object arguments)> _sendingSubject;
        private readonly CancellationTokenSource _sendingCancellationTokenSource;

        public StationContentMutator([NotNull] IGraphQlService graphQlService, [NotNull] IDataRepository dataRepository)
        {
            _graphQlService = graphQlService;
            _dataRepository = dataRepository;
            _sendingCancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = _sendingCancellationTokenSource.Token;
            // E.g. reports for id A at 0, 3 and 7 seconds produce one mutation at 10 seconds
            // carrying the 7-second arguments, and a report at 12 seconds opens a new window sent
            // at 22.
            _sendingSubject = new Subject<(string, object)>();
            // Groups by content id until the timer fires, keeps the last arguments in each group,
            // and Concat runs the mutations one after another so sends never overlap; a send that is
            // cancelled, such as by a request timeout, is dropped so later reports are still sent.
            _sendingSubject
                .GroupByUntil(tuple => tuple.id, _ => Observable.Timer(_sendingInterval))
                .SelectMany(result => result.Aggregate(default(object), (accumulate, tuple) => tuple.arguments))
                .Select(arguments => Observable.FromAsync(() => _graphQlService.MutateAsync("storeStationGame", arguments, cancellationToken))
                    .Catch((OperationCanceledException _) => Observable.Empty<Unit>()))
                .Concat()
                .Subscribe(cancellationToken);
        }

        public async Task MutateAsync(StationContent content, StationContentStatus status, int? progress, int? eta, int? bps, StationContentErrorType? errorType, string errorMessage, CancellationToken cancellationToken)
        {
            // Computed before the local update, from the caller's content; eta and bps are left
            // out, so a change to them alone updates local state but sends nothing.
            var isImportantStateUnchanged = content.Status == status && content.Progress == progress && content.ErrorType == errorType && content.ErrorMessage == errorMessage;
            await UpdateLocalStateAsync(content, status, progress, eta, bps, errorType, errorMessage, cancellationToken).ConfigureAwait(false);
            if (isImportantStateUnchanged)
            {
                return;
            }

            // The report is queued even when the local update found no station or no entry.
            _sendingSubject.OnNext((content.Id, new {id = content.Id, status, progress, eta, bps, errorType, errorMessage}));
        }

        public void Dispose()
        {
            // Cancelling ends the pipeline's subscription and cancels the token of any running
            // mutation; reports still waiting in a window are not sent.
            _sendingCancellationTokenSource.Cancel();
        }

        private async Task UpdateLocalStateAsync(StationContent content, StationContentStatus status, int? progress, int? eta, int? bps, StationContentErrorType? errorType, string errorMessage, CancellationToken cancellationToken)
        {
            var station = await _dataRepository.GetAsync<Station>(cancellationToken).ConfigureAwait(false);
            // Without a stored station, or below without an entry of this id, nothing is stored.
            if (station == null)
            {
                return;
            }

            var stationContents = station.Content.ToList();
            var index = stationContents.FindIndex(stationContent => stationContent.Id == content.Id);
            if (index == -1)
            {
                return;
            }

            // Id, Enabled, Content and TargetStatus come from the caller's content, the rest from
            // the arguments, plus the current UTC time.
            stationContents[index] = new StationContent(content.Id, content.Enabled, content.Content, progress, eta, bps, errorType, errorMessage, status, content.TargetStatus, DateTime.UtcNow);
            // Every other station field is copied; AddOrUpdateAsync then runs the Station
            // subscribers.
            await _dataRepository.AddOrUpdateAsync(new Station(station.Id, station.Title, stationContents, station.ShouldQuitContentOnTimeUp, station.AreDefaultDashboardElementsEnabled, station.IsLauncherEnabled, station.IsTimerEnabled, station.IsThemeParkModeEnabled, station.IdleMode, station.IdleModeVolume, station.AreOverlayRestrictionsEnabled, station.IsLauncherContentPreviewEnabled, station.IsSafetyModeEnabled, station.IsMaintenanceModeEnabled, station.Organization, station.Experience, station.Location), cancellationToken).ConfigureAwait(false);
        }
    }
}
