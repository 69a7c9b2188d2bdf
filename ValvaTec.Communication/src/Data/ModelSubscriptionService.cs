/*
 * Watches one derived value of a stored model. It reads the current model, takes the value of
 * interest, and then calls onChange only when a later write produces a value that the comparer
 * deems different from the last one seen. Cancelling the token ends the subscription.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValvaTec.Communication.Data.Models;

namespace ValvaTec.Communication.Data
{
    internal sealed class ModelSubscriptionService : IModelSubscriptionService
    {
        private readonly IDataRepository _dataRepository;

        public ModelSubscriptionService(IDataRepository dataRepository)
        {
            _dataRepository = dataRepository;
        }

        public async Task SubscribeAsync<TModel, TInterest>(bool notifyAboutCurrentState, Func<TModel, TInterest> interestGetter, Func<TInterest, Task> onChange, IEqualityComparer<TInterest> equalityComparer, CancellationToken cancellationToken)
            where TModel : IPersistable
        {
            var comparer = equalityComparer ?? EqualityComparer<TInterest>.Default;
            var model = await _dataRepository.GetAsync<TModel>(cancellationToken).ConfigureAwait(false);
            var currentInterest = interestGetter.Invoke(model);
            var subscription = _dataRepository.Subscribe<TModel>(newModel =>
            {
                var newInterest = interestGetter.Invoke(newModel);
                // E.g. with interestGetter station => station.Title, writes that keep the title
                // unchanged complete here without calling onChange.
                if (comparer.Equals(newInterest, currentInterest))
                {
                    return Task.CompletedTask;
                }

                currentInterest = newInterest;
                return onChange.Invoke(currentInterest);
            });
            // If the token is already cancelled, Register runs Dispose immediately.
            cancellationToken.Register(subscription.Dispose);
            if (notifyAboutCurrentState)
            {
                await onChange.Invoke(currentInterest).ConfigureAwait(false);
            }
        }

        public Task SubscribeAsync<TModel>(bool notifyAboutCurrentState, Func<TModel, Task> onChange, IEqualityComparer<TModel> equalityComparer, CancellationToken cancellationToken)
            where TModel : IPersistable => SubscribeAsync<TModel, TModel>(notifyAboutCurrentState, model => model, onChange, equalityComparer, cancellationToken);
    }
}
