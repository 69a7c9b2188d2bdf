/*
 * Reduces a per-process session stream to one session per backend id. Sessions are arranged into a
 * tree by parent process id and only roots are kept, so a child of an already matched process
 * forms no session of its own. Each BackendId group then keeps its earliest-created process, and
 * the result is rekeyed by BackendId.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using DynamicData;

namespace ValvaTec.SessionTracking;

internal sealed class ContentSessionsMerger : IObservable<IChangeSet<ContentSession, string>>
{
    private readonly IObservable<IChangeSet<ContentSession, string>> observable;

    public ContentSessionsMerger(IObservable<IChangeSet<ContentSession, uint>> contentSessions)
    {
        observable = contentSessions
            .TransformToTree(session => session.ProcessInfo.ParentId!.Value)
            .Transform(node => node.IsRoot ? node : null!)
            .Filter(node => node != null)
            .Transform(node => node.Item)
            .GroupWithImmutableState(session => session.BackendId)
            .Transform(grouping => grouping.Items.OrderBy(session => session.ProcessInfo.CreationDate).First())
            .ChangeKey(session => session.BackendId)
            .Select(RemoveTerminatedSessions)
            .RefCount();
    }

    public IDisposable Subscribe(IObserver<IChangeSet<ContentSession, string>> observer)
    {
        return observable.Subscribe(observer);
    }

    private static IChangeSet<ContentSession, string> RemoveTerminatedSessions(IChangeSet<ContentSession, string> changeSet)
    {
        // Each Update whose process now has a termination date is followed by a Remove with the
        // same key, items and indexes, so subscribers see the final state and then drop the
        // session.
        var terminationRemovals = changeSet
            .Where(change => change.Reason == ChangeReason.Update && change.Current.ProcessInfo.TerminationDate != null)
            .Select(change => new Change<ContentSession, string>(
                ChangeReason.Remove,
                change.Key,
                change.Current,
                change.Previous,
                change.CurrentIndex,
                change.PreviousIndex));
        return new ChangeSet<ContentSession, string>(changeSet.Concat(terminationRemovals));
    }
}
