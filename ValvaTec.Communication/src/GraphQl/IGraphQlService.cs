using System;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using ValvaTec.Communication.Data.Models;

namespace ValvaTec.Communication.GraphQl
{
    internal interface IGraphQlService
    {
        [NotNull]
        Uri ApiUri { set; }

        [CanBeNull]
        AuthenticationToken AuthenticationToken { set; }

        /// <summary>
        /// Yields default(T) when the request or the reply failed.
        /// </summary>
        [NotNull]
        Task<T> QueryAsync<T>(CancellationToken cancellationToken) where T : IGraphQlQueryable;

        /// <summary>
        /// The public properties of <paramref name="arguments"/> are the mutation's variables.
        /// </summary>
        [NotNull]
        Task<T> MutateAsync<T>([NotNull] object arguments, CancellationToken cancellationToken) where T : IGraphQlMutatable;

        [NotNull]
        Task MutateAsync([NotNull] string operationName, [NotNull] object arguments, CancellationToken cancellationToken);
    }
}
