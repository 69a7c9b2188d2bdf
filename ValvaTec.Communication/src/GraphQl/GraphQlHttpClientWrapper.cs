/*
 * Wraps one lazily created GraphQL HTTP client behind IGraphQlHttpClient. Setting EndPoint creates
 * the client on first use and retargets it afterwards, Token replaces the Bearer authorization
 * header, and the send methods forward to the client. Token is ignored until EndPoint has been
 * set, and after Dispose the next EndPoint set starts a new client.
 */
using GraphQL.Client.Http;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using GraphQL.Client;
using GraphQL.Common.Request;
using GraphQL.Common.Response;

namespace ValvaTec.Communication.GraphQl
{
    [ExcludeFromCodeCoverage]
    internal sealed class GraphQlHttpClientWrapper : IGraphQlHttpClient
    {
        private GraphQLHttpClient _client;

        public Uri EndPoint
        {
            set
            {
                if(_client is null)
                    _client = new GraphQLHttpClient(value);
                else
                    _client.EndPoint = value;
            }
        }

        public string Token
        {
            set
            {
                if(_client is null)
                    return;

                // Clearing the header first means a null or whitespace token removes any earlier
                // Bearer header instead of leaving it in place.
                _client.DefaultRequestHeaders.Authorization = null;
                if(!string.IsNullOrWhiteSpace(value))
                    _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", value);
            }
        }

        public void Dispose()
        {
            _client?.Dispose();
            _client = null;
        }

        /// <summary>
        /// With no client yet, or after Dispose, these return a null task instead of sending
        /// anything.
        /// </summary>
        public Task<GraphQLResponse> SendQueryAsync(GraphQLRequest request, CancellationToken cancellationToken) => _client?.SendQueryAsync(request, cancellationToken);
        public Task<GraphQLResponse> SendMutationAsync(GraphQLRequest request, CancellationToken cancellationToken) => _client?.SendMutationAsync(request, cancellationToken);
        public Task<IGraphQLSubscriptionResult> SendSubscribeAsync(GraphQLRequest request, CancellationToken cancellationToken = default) => _client?.SendSubscribeAsync(request, cancellationToken);
    }
}
