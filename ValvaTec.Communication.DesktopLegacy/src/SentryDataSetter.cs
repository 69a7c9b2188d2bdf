/*
 * Keeps the Sentry scope in step with the current session, station, organization, location and
 * experience. Each source is reduced to its id and name or title, and repeats are suppressed.
 * Whenever any value changes, once every source has emitted at least once, the scope's user and
 * tags are rewritten. The subscription lasts until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reactive;
using System.Reactive.Linq;
using Sentry;
using ValvaTec.Communication.DesktopLegacy.Rpc.Models;
using ValvaTec.ErrorReporting;

namespace ValvaTec.Communication.DesktopLegacy
{
    internal sealed class SentryDataSetter : IDisposable
    {
        private readonly IDisposable subscription;

        public SentryDataSetter(IObservable<RpcStation> station, IObservable<RpcOrganization> organization,
            IObservable<RpcLocation> location, IObservable<RpcExperience> experience,
            IObservable<ErrorReportingOptions> options, IHub sentryHub)
        {
            // CombineLatest emits nothing until all five sources have produced a value, so no
            // scope data is set before then.
            subscription = options.Select(options => options.SessionId)
                .DistinctUntilChanged()
                .CombineLatest(station.Select(station => (station?.Id, station?.Title)).DistinctUntilChanged(),
                    organization.Select(organization => (organization?.Id, organization?.Name)).DistinctUntilChanged(),
                    location.Select(location => (location?.Id, location?.Title)).DistinctUntilChanged(),
                    experience.Select(experience => experience?.Id).DistinctUntilChanged(),
                    (sessionId, station, organization, location, experienceId) =>
                    {
                        sentryHub.ConfigureScope(scope =>
                        {
                            // The station, not a person, is reported as the Sentry user.
                            scope.User.Id = station.Id;
                            scope.User.Username = station.Title;
                            // Yields the string "True".
                            scope.User.Other["user.uses_legacy_desktop_client"] = true.ToString(CultureInfo.InvariantCulture);
                            scope.SetTag("transaction_id", sessionId);
                            scope.SetTags(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                            {
                                ["organization.id"] = organization.Id,
                                ["organization.name"] = organization.Name,
                                ["location.id"] = location.Id,
                                ["location.title"] = location.Title,
                                ["experience.id"] = experienceId
                            });
                        });

                        // The result is a placeholder; the scope update above is the side effect
                        // that matters.
                        return Unit.Default;
                    }).Subscribe();
        }

        public void Dispose() => subscription.Dispose();
    }
}
