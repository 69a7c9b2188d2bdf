/*
 * Declares the asynchronous builder of a GraphQL request and operation string for a queryable type
 * T; it takes no variables, only a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using GraphQL.Common.Request;
using JetBrains.Annotations;
using ValvaTec.Communication.Data.Models;

namespace ValvaTec.Communication.GraphQl
{
    internal interface IGraphQlQueryBuilder
    {
        [NotNull]
        Task<(GraphQLRequest Request, string Operation)> BuildAsync<T>(CancellationToken cancellationToken) where T : IGraphQlQueryable;
    }
}
