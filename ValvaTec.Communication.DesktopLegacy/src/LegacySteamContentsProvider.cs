/*
 * Turns a live keyed change set of RPC content infos into a change set of Steam content entries.
 * Only items with no distribution system info and a non-null content URI are kept, and their
 * absolute URI is matched against a Steam URI pattern. A match yields an app id and an optional
 * argument string, while non-matching or timed-out items are dropped. The whole pipeline is shared
 * through RefCount across subscribers.
 */
using System;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using DynamicData;
using ValvaTec.Communication.DesktopLegacy.Rpc.Models;

namespace ValvaTec.Communication.DesktopLegacy
{
    public sealed class LegacySteamContentsProvider : IObservable<IChangeSet<LegacySteamContent, string>>
    {
        private static readonly Regex SteamUriRegex = new Regex(@"steam:\/\/\w*\b\/(?'appId'\w*)(?:\/(?i)VR(?-i))?.*?(?:\/\/(?'arguments'.*$))?", RegexOptions.Compiled, TimeSpan.FromMilliseconds(100));

        private readonly IObservable<IChangeSet<LegacySteamContent, string>> observable;

        public LegacySteamContentsProvider(IObservable<IChangeSet<RpcContentInfo, string>> legacyContentInfos)
        {
            observable = legacyContentInfos
                .Filter(info => info.ContentDistributionSystemInfo == null && info.StationContent.Content?.Uri != null)
                .Transform(info =>
                {
                    Match match;
                    try
                    {
                        match = SteamUriRegex.Match(info.StationContent.Content.Uri.AbsoluteUri);
                    }
                    catch (RegexMatchTimeoutException)
                    {
                        // A null tuple stands for a timed-out match, and the Filter below drops it
                        // together with failed matches.
                        return default((RpcContentInfo info, Match match)?);
                    }
                    return (info, match);
                })
                .Filter(tuple => tuple?.match.Success ?? false)
                .Transform(tuple => tuple.Value)
                .Transform(tuple =>
                {
                    var (info, match) = tuple;
                    var appId = match.Groups["appId"].Value;
                    // When the arguments group did not take part in the match, Value is the empty
                    // string, so content without "//" gets empty arguments.
                    var arguments = match.Groups["arguments"].Value;
                    var stationContent = info.StationContent;

                    // The cache key of the source item is kept by Transform, so the station
                    // content keeps its key.
                    return new LegacySteamContent(stationContent.Id, stationContent.Content.Title, appId, arguments);
                })
                .RefCount();
        }

        public IDisposable Subscribe(IObserver<IChangeSet<LegacySteamContent, string>> observer) => observable.Subscribe(observer);
    }
}
