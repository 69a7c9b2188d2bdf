/*
 * Posts a record of each finished content session to a backend REST API. Incoming session change
 * sets are first held back by a configurable delay, then each added session is paired with an
 * identifier fetched from the current RPC server and cached under its backend id. When a session
 * is removed, its cached pair is combined with the latest organization, location, experience and
 * station into an API model and posted. HTTP and Refit failures are logged instead of ending the
 * pipeline. A different RPC server instance restarts the pairing with an empty cache.
 */
using DynamicData;
using DynamicData.Kernel;
using Microsoft.Extensions.Logging;
using ValvaTec.Communication.DesktopLegacy.Rpc;
using ValvaTec.Communication.DesktopLegacy.Rpc.Models;
using ValvaTec.ProcessInsight;
using ValvaTec.SessionTracking.Api;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace ValvaTec.SessionTracking
{
    public sealed class ContentSessionsSender : IDisposable
    {
        /// <summary>
        /// Holds the whole pipeline; disposing it stops sending and cancels any identifier lookup
        /// still awaiting.
        /// </summary>
        private readonly IDisposable subscription;

        public ContentSessionsSender(ILogger<ContentSessionsSender> logger,
                                     IObservable<SessionTrackingOptions> options,
                                     IObservable<IRpcServer> rpcServer,
                                     IObservable<IChangeSet<ContentSession, string>> mergedContentSessions,
                                     IObservable<RpcOrganization> organization,
                                     IObservable<RpcLocation> location,
                                     IObservable<RpcExperience> experience,
                                     IObservable<RpcStation> station,
                                     IBackendRestApi<ApiContentSession> api,
                                     IScheduler scheduler)
        {
            // DistinctUntilChanged ignores a repeat of an equal server, and Switch drops the
            // previous server's cache. Only Remove changes lead to a send.
            subscription = rpcServer.DistinctUntilChanged()
                                    .Select(rpcServer => ObserveSessionsWithLegacyIdentifier(mergedContentSessions, rpcServer, options, scheduler))
                                    .Switch()
                                    .Select(changeSet =>
                                        from change in changeSet
                                        where change.Reason == ChangeReason.Remove
                                        select change.Current)
                                    .SelectMany(tuple => tuple)
                                    .Select(tuple =>
                                    {
                                        // For a Remove, Current is the pair as last stored, so
                                        // sessionIdentifier is the one fetched when the session
                                        // was added.
                                        var (session, sessionIdentifier) = tuple;
                                        // Each removal builds one request; the following Merge
                                        // keeps a send still in flight when the next session ends.
                                        return CreateApiSession(session, sessionIdentifier, organization, location, experience, station)
                                            .Select(apiSession => api.Post(apiSession))
                                            .Merge()
                                            .Select(response => response.EnsureSuccessStatusCode())
                                            .Catch<HttpResponseMessage, Refit.ApiException>(exception =>
                                            {
                                                // Returning null ends this single send with a null
                                                // response instead of an error, so the outer Merge
                                                // and subscription keep running.
                                                logger.SessionSendingFailed(exception);
                                                return Observable.Return<HttpResponseMessage>(null);
                                            })
                                            .Catch<HttpResponseMessage, HttpRequestException>(exception =>
                                            {
                                                // EnsureSuccessStatusCode throws
                                                // HttpRequestException for a non-success status, so
                                                // rejected posts are handled here along with network
                                                // failures.
                                                logger.SessionSendingFailed(exception);
                                                return Observable.Return<HttpResponseMessage>(null);
                                            })
                                            .Do(response => response?.Dispose());
                                    })
                                    .Merge()
                                    .Subscribe();
        }

        public void Dispose() => subscription.Dispose();

        /// <summary>
        /// Mirrors mergedContentSessions into a cache keyed by BackendId. RemoveKey uses the source
        /// key, so the two keys are expected to match.
        /// </summary>
        private static IObservable<IChangeSet<(ContentSession, string), string>> ObserveSessionsWithLegacyIdentifier(IObservable<IChangeSet<ContentSession, string>> mergedContentSessions, IRpcServer rpcServer, IObservable<SessionTrackingOptions> options, IScheduler scheduler)
        {
            return ObservableChangeSet.Create<(ContentSession Session, string LegacyIdentifier), string>(cache =>
            {
                // A changed delay resubscribes to mergedContentSessions with the new value.
                // Example: with a 2 s delay, a session added at 10:00:00 is looked up at 10:00:02.
                return options.Select(options => options.LegacySessionIdentifierRetrievalDelay)
                              .DistinctUntilChanged()
                              .Select(retrievalDelay => mergedContentSessions.Delay(retrievalDelay, scheduler))
                              .Switch()
                              .Select(changeSet => Observable.FromAsync(async cancellationToken =>
                              {
                                  // Each change set runs as one cancellable task. Concat starts
                                  // the next only when it finishes, so lookups stay in order and a
                                  // Remove never overtakes its Add.
                                  foreach (var change in changeSet)
                                  {
                                      var session = change.Current;
                                      string sessionIdentifier;
                                      switch (change.Reason)
                                      {
                                          case ChangeReason.Add:
                                              // Without a server, or on a null reply, the
                                              // identifier is empty, so later code never sees
                                              // null.
                                              sessionIdentifier = rpcServer is null
                                                  ? string.Empty
                                                  : (await rpcServer.GetSessionIdentifierAsync(cancellationToken).ConfigureAwait(false)) ?? string.Empty;
                                              cache.AddOrUpdate((session, sessionIdentifier));
                                              break;
                                          case ChangeReason.Remove:
                                              // The cache emits a Remove carrying the stored pair,
                                              // which the constructor turns into a send.
                                              cache.RemoveKey(change.Key);
                                              break;
                                          case ChangeReason.Update:
                                              // Keeps the identifier fetched at Add; Lookup
                                              // assumes the key is already cached.
                                              cache.AddOrUpdate((session, cache.Lookup(change.Key).Value.LegacyIdentifier));
                                              break;
                                          case ChangeReason.Refresh:
                                              cache.Refresh((session, cache.Lookup(change.Key).Value.LegacyIdentifier));
                                              break;
                                          case ChangeReason.Moved:
                                              break;
                                          default:
                                              throw new InvalidOperationException($"Unexpected change reason '{change.Reason}'.");
                                      }
                                  }
                                  return Unit.Default;
                              }))
                              .Concat()
                              .Subscribe();
            }, tuple => tuple.Session.BackendId);
        }

        /// <summary>
        /// CombineLatest emits only after organization, location, experience and station have each
        /// produced a value. FirstAsync takes that first combination and completes, so a send waits
        /// until all four are known.
        /// </summary>
        private static IObservable<ApiContentSession> CreateApiSession(in ContentSession session, string sessionIdentifier, IObservable<RpcOrganization> organization, IObservable<RpcLocation> location, IObservable<RpcExperience> experience, IObservable<RpcStation> station)
        {
            var processInfo = session.ProcessInfo;
            var apiContent = new ApiContent(id: null, uuid: session.BackendId, name: session.ContentTitle, type: ApiContentType.Content, preset: null, license: null, price: null, supportsMultiplayer: null);
            // Duration is truncated to whole seconds: 10:00:00 to 10:05:30.9 gives 330. With no
            // TerminationDate, endTime and duration are null and state is Running.
            return organization.CombineLatest(location, experience, station, (org, location, experience, station) =>
                                new ApiContentSession(
                                    legacyId: sessionIdentifier ?? string.Empty,
                                    startTime: processInfo.CreationDate,
                                    endTime: processInfo.TerminationDate,
                                    duration: (long?)(processInfo.TerminationDate - processInfo.CreationDate)?.TotalSeconds,
                                    cost: null,
                                    state: processInfo.TerminationDate is null ? ApiContentSessionState.Running : null,
                                    content: apiContent,
                                    station: station is null ? null : new ApiStation(null, station.Id, station.Title),
                                    experience: experience is null ? null : new ApiExperience(null, experience.Id),
                                    booking: null,
                                    customer: null,
                                    organization: org is null ? null : new ApiOrganization(null, org.Id, org.Name),
                                    location: location is null ? null : new ApiLocation(null, location.Id, location.Title)))
            .FirstAsync();
        }
    }
}
