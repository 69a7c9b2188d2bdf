/*
 * Declares subscriptions to a persistable model type. The first overload takes a getter that picks
 * an interest value out of the model, and the second works on the model itself. Both take a flag
 * about the current state, an optional equality comparer and a cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using ValvaTec.Communication.Data.Models;

namespace ValvaTec.Communication.Data
{
    internal interface IModelSubscriptionService
    {
        [NotNull]
        Task SubscribeAsync<TModel, TInterest>(bool notifyAboutCurrentState, [NotNull] Func<TModel, TInterest> interestGetter, [NotNull] Func<TInterest, Task> onChange,
            [CanBeNull] IEqualityComparer<TInterest> equalityComparer, CancellationToken cancellationToken)
            where TModel : IPersistable;

        [NotNull]
        Task SubscribeAsync<TModel>(bool notifyAboutCurrentState, [NotNull] Func<TModel, Task> onChange, [CanBeNull] IEqualityComparer<TModel> equalityComparer,
            CancellationToken cancellationToken)
            where TModel : IPersistable;
    }
}
