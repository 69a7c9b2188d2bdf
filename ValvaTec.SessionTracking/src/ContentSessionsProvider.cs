/*
 * Matches running processes against three kinds of known content by executable path and publishes
 * the resulting sessions keyed by process id. Processes are filtered, their paths normalized and
 * grouped once, and that grouping is shared by the three matchings built in TrackSessions. Each
 * matching goes through MatchOnProcessInfos, and the three outputs are unioned. Steam content
 * reaches the matching only after being joined to its executable info by app id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DynamicData;
using ValvaTec.Communication.DesktopLegacy;
using ValvaTec.ProcessInsight;
using ValvaTec.SteamInsight;

namespace ValvaTec.SessionTracking;

public sealed class ContentSessionsProvider : IObservable<IChangeSet<ContentSession, uint>>
{
    private readonly IObservable<IChangeSet<ContentSession, uint>> observable;

    public ContentSessionsProvider(
        IObservable<IChangeSet<ProcessInfo, uint>> processInfos,
        IObservable<IChangeSet<LegacyContentDistributionSystemContent, string>> contentDistributionSystemContents,
        IObservable<IChangeSet<LegacyPathContent, string>> pathContents,
        IObservable<IChangeSet<LegacySteamContent, string>> steamContents,
        IObservable<IChangeSet<SteamExecutableInfo, int>> steamExecutableInfos)
    {
        // Process id 0 and processes whose executable file does not exist are dropped. Paths are
        // normalized with TryGetExistingPath, keeping the raw path when it returns null, so
        // grouping uses the same form as the content paths in MatchOnProcessInfos.
        var matchableProcessInfosByExecutablePath = processInfos
            .Filter(info => info.Id != 0 && File.Exists(info.ExecutablePath))
            .Transform(info =>
            {
                var executablePath = info.ExecutablePath;
                executablePath = executablePath.TryGetExistingPath() ??
                                 executablePath;
                return info.WithExecutablePath(executablePath);
            })
            .GroupWithImmutableState(info => info.ExecutablePath)
            .RefCount();

        observable = TrackSessions(
                matchableProcessInfosByExecutablePath,
                contentDistributionSystemContents,
                pathContents,
                steamContents,
                steamExecutableInfos)
            .RefCount();
    }

    public IDisposable Subscribe(IObserver<IChangeSet<ContentSession, uint>> observer)
    {
        return observable.Subscribe(observer);
    }

    private static IObservable<IChangeSet<ContentSession, uint>> TrackSessions(
        IObservable<IChangeSet<IGrouping<ProcessInfo, uint, string>, string>> matchableProcessInfosByExecutablePath,
        IObservable<IChangeSet<LegacyContentDistributionSystemContent, string>> contentDistributionSystemContents,
        IObservable<IChangeSet<LegacyPathContent, string>> pathContents,
        IObservable<IChangeSet<LegacySteamContent, string>> steamContents,
        IObservable<IChangeSet<SteamExecutableInfo, int>> steamExecutableInfos)
    {
        var distributionSessions = MatchOnProcessInfos(
            matchableProcessInfosByExecutablePath,
            contentDistributionSystemContents,
            content => content.ExecutablePath,
            content => content.Arguments,
            content => content.BackendContentId,
            content => content.BackendContentTitle);
        var pathSessions = MatchOnProcessInfos(
            matchableProcessInfosByExecutablePath,
            pathContents,
            content => content.ExecutablePath,
            content => content.Arguments,
            content => content.BackendId,
            content => content.BackendContentTitle);
        // Content is rekeyed by SteamAppId and joined to executable infos whose integer Id is
        // formatted with the invariant culture, so content with no executable info yields no
        // session. The joined pair is then rekeyed by app id to fit the string key
        // MatchOnProcessInfos expects.
        var steamSessionMatches = steamContents
                .ChangeKey(content => content.SteamAppId)
                .InnerJoin(
                    steamExecutableInfos,
                    executableInfo => executableInfo.Id.ToString(CultureInfo.InvariantCulture),
                    (content, executableInfo) => (content, executableInfo))
                .ChangeKey(tuple => tuple.content.SteamAppId);
        var steamSessions = MatchOnProcessInfos(
            matchableProcessInfosByExecutablePath,
            steamSessionMatches,
            tuple => tuple.executableInfo.ExecutablePath,
            tuple => tuple.executableInfo.Arguments,
            tuple => tuple.content.BackendId,
            tuple => tuple.content.BackendContentTitle);
        // Or keeps a session while any of the three sources holds it under that process id.
        return ObservableCacheEx.Or(new[] { distributionSessions, pathSessions, steamSessions });
    }

    /// <summary>
    /// Joins process groups to content groups on executable path and expands each joined pair into
    /// sessions keyed by process id.
    /// </summary>
    private static IObservable<IChangeSet<ContentSession, uint>> MatchOnProcessInfos<TRight>(
        IObservable<IChangeSet<IGrouping<ProcessInfo, uint, string>, string>> matchableProcessInfosByExecutablePath,
        IObservable<IChangeSet<TRight, string>> right,
        Func<TRight, string> executablePathExtractor,
        Func<TRight, string> argumentsExtractor,
        Func<TRight, string> backendIdExtractor,
        Func<TRight, string> contentNameExtractor)
    {
        IEnumerable<ContentSession> CreateSessions(IGrouping<ProcessInfo, uint, string> processInfoGrouping, IGrouping<TRight, string, string> rightGrouping)
        {
            IEnumerable<ContentSession> CreateSession(ProcessInfo processInfo)
            {
                // Among content sharing the executable, content whose arguments equal the process
                // arguments (ordinal) is preferred. If none match, all content on that path is
                // used. For example, with contents "-a" and "-b", a process run with "-b" gives
                // one session, while a process run with "-c" gives two.
                var pathMatches = rightGrouping.Items.ToList();
                var argumentMatches = pathMatches.Where(value => string.Equals(argumentsExtractor(value), processInfo.Arguments, StringComparison.Ordinal)).ToList();
                var processMatches = argumentMatches.Count == 0 ? pathMatches : argumentMatches;
                return processMatches.Select(value => new ContentSession(
                    backendIdExtractor(value),
                    processInfo,
                    contentNameExtractor(value),
                    sourceContent: value));
            }

            return processInfoGrouping.Items.SelectMany(CreateSession);
        }

        return matchableProcessInfosByExecutablePath
            .InnerJoinMany(
                right,
                value =>
                {
                    // Content paths get the same normalization as process paths so both sides of
                    // the join compare equal.
                    var executablePath = executablePathExtractor(value);
                    return executablePath.TryGetExistingPath() ??
                           executablePath;
                },
                CreateSessions)
            .TransformMany(sessions => sessions, session => session.ProcessInfo.Id);
    }
}
