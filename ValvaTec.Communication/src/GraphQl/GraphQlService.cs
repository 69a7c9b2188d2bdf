/*
 * Runs GraphQL queries and mutations through a retry policy and turns the responses into typed
 * results. Typed calls get a request and a response path from the query or mutation builder, send
 * the request through the HTTP client under the registry's retry policy, and deserialize the part
 * of the data found at that path. The untyped mutation writes its arguments inline into the query
 * text. Transport failures and error responses are logged and end as default values rather than
 * exceptions, except cancellation, which propagates.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GraphQL.Common.Request;
using GraphQL.Common.Response;
using JetBrains.Annotations;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Polly;
using Polly.Registry;
using ValvaTec.Communication.Data.Models;
using ValvaTec.Communication.Extensions;

namespace ValvaTec.Communication.GraphQl
{
    internal sealed class GraphQlService : IGraphQlService
    {
        private readonly IGraphQlQueryBuilder _queryBuilder;
        private readonly IGraphQlMutationBuilder _mutationBuilder;
        private readonly IGraphQlHttpClient _client;
        private readonly IReadOnlyPolicyRegistry<string> _policyRegistry;
        private readonly ILogger _logger;
        /// <summary>
        /// Polly context carrying the logger, built once and passed to every policy execution.
        /// </summary>
        private readonly Context _loggerContext;
        private readonly JsonSerializer _jsonSerializer;

        public Uri ApiUri { set => _client.EndPoint = value; }
        public AuthenticationToken AuthenticationToken { set => _client.Token = value?.Value; }

        public GraphQlService(IGraphQlQueryBuilder queryBuilder, IGraphQlMutationBuilder mutationBuilder, IGraphQlHttpClient client, IReadOnlyPolicyRegistry<string> policyRegistry, ILogger logger, JsonSerializer jsonSerializer) {
            _queryBuilder = queryBuilder;
            _mutationBuilder = mutationBuilder;
            _client = client;
            _policyRegistry = policyRegistry;
            _logger = logger;
            _loggerContext = new Context().WithLogger(_logger);
            _jsonSerializer = jsonSerializer;
        }

        public async Task<T> QueryAsync<T>(CancellationToken cancellationToken) where T : IGraphQlQueryable {
            var (request, responseLookup) = await _queryBuilder.BuildAsync<T>(cancellationToken).ConfigureAwait(false);

            var response = await TryExecuteAsync(() => _client.SendQueryAsync(request, cancellationToken)).ConfigureAwait(false);
            return HandleResponse<T>(response, responseLookup);
        }

        public async Task<T> MutateAsync<T>(object arguments, CancellationToken cancellationToken) where T : IGraphQlMutatable {
            var (request, responseLookup) = _mutationBuilder.Build<T>(arguments);

            var response = await TryExecuteAsync(() => _client.SendMutationAsync(request, cancellationToken)).ConfigureAwait(false);
            return HandleResponse<T>(response, responseLookup);
        }

        public async Task MutateAsync(string operationName, object arguments, CancellationToken cancellationToken) {
            // Serializing with the shared serializer and writing names unquoted turns an object
            // into GraphQL argument syntax, for example {id:"5",open:true}. The Substring then
            // drops the outer braces, leaving id:"5",open:true.
            var document = JObject.FromObject(arguments, _jsonSerializer);

            string argument;
            using(var writer = new StringWriter()) {
                using(var jsonWriter = new JsonTextWriter(writer)) {
                    jsonWriter.QuoteName = false;
                    await document.WriteToAsync(jsonWriter, cancellationToken).ConfigureAwait(false);

                    argument = writer.ToString();
                }
            }

            // Only id is selected and the result is discarded; the response is checked just so
            // that failures get logged.
            var request = new GraphQLRequest {
                Query = $@"
mutation {{
    {operationName}({argument.Substring(1, argument.Length - 2)}) {{
        id
    }}
}}
"
            };

            var response = await TryExecuteAsync(() => _client.SendMutationAsync(request, cancellationToken)).ConfigureAwait(false);
            HandleResponse(response);
        }

        private async Task<GraphQLResponse> TryExecuteAsync(Func<Task<GraphQLResponse>> func) {
            try {
                // The policy is fetched by name on each call, and func is invoked anew for each
                // attempt, so every retry sends the request again.
                var policy = _policyRegistry.Get<IAsyncPolicy>(PolicyNames.GraphQlRetryPolicy);
                return await policy.ExecuteAsync(ctx => func(), _loggerContext).ConfigureAwait(false);
            }
            catch(OperationCanceledException) { throw; }
            catch(Exception ex) {
                _logger.LogError(ex, "GraphQlRequest failed.");
                return null;
            }
        }

        private T HandleResponse<T>([CanBeNull] GraphQLResponse response, [JetBrains.Annotations.NotNull] string responseLookup) {
            if(response == null || !HandleResponse(response))
                return default;

            try {
                // The lookup is a dotted path, so "station.valves" selects Data.station.valves. A
                // failing cast, a missing token or a deserialization error is logged below and
                // yields default.
                return ((JObject)response.Data).SelectToken(responseLookup).ToObject<T>(_jsonSerializer);
            }
            catch(Exception ex) {
                _logger.LogError(ex, $"Unable to deserialize response into {typeof(T)}.", new { Data = (object)response.Data });
                return default;
            }
        }

        private bool HandleResponse([CanBeNull] GraphQLResponse response) {
            // Any non-null Errors value counts as a failure, even when data is also present.
            if(response?.Data == null || response.Errors != null) {
                _logger.LogError("The GraphQL response was empty or contained errors:\n{response}", new { Data = (object)response?.Data, Errors = response == null ? null : JsonConvert.SerializeObject(response.Errors) });
                return false;
            }

            return true;
        }
    }
}
