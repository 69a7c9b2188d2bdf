// Working replacement of GraphQL.Client 1.x (stubs/GraphQL.Client): a request is POSTed as JSON
// (query, operationName, camel-cased variables) with the client's default headers, and the reply's
// data and errors are handed back.
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GraphQL.Common.Request;
using GraphQL.Common.Response;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace GraphQL.Common.Request
{
    public class GraphQLRequest
    {
        public string Query { get; set; }
        public string OperationName { get; set; }
        public object Variables { get; set; }
    }
}

namespace GraphQL.Common.Response
{
    public class GraphQLResponse
    {
        /// <summary>The reply's "data" object, a JObject.</summary>
        public dynamic Data { get; set; }

        /// <summary>Null when the reply has no errors.</summary>
        public GraphQLError[] Errors { get; set; }
    }

    public class GraphQLError
    {
        public string Message { get; set; }
        public JToken Path { get; set; }
    }
}

namespace GraphQL.Client
{
    public interface IGraphQLSubscriptionResult : IDisposable
    {
    }

    public interface IGraphQLClient : IDisposable
    {
        Task<GraphQLResponse> SendQueryAsync(GraphQLRequest request, CancellationToken cancellationToken = default);
        Task<GraphQLResponse> SendMutationAsync(GraphQLRequest request, CancellationToken cancellationToken = default);
        Task<IGraphQLSubscriptionResult> SendSubscribeAsync(GraphQLRequest request, CancellationToken cancellationToken = default);
    }
}

namespace GraphQL.Client.Http
{
    public class GraphQLHttpClient : GraphQL.Client.IGraphQLClient
    {
        private static readonly JsonSerializerSettings _requestSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        private readonly HttpClient _httpClient = new HttpClient();

        public GraphQLHttpClient(Uri endPoint)
        {
            EndPoint = endPoint;
        }

        public Uri EndPoint { get; set; }

        public HttpRequestHeaders DefaultRequestHeaders => _httpClient.DefaultRequestHeaders;

        public Task<GraphQLResponse> SendQueryAsync(GraphQLRequest request, CancellationToken cancellationToken = default) => PostAsync(request, cancellationToken);

        public Task<GraphQLResponse> SendMutationAsync(GraphQLRequest request, CancellationToken cancellationToken = default) => PostAsync(request, cancellationToken);

        /// <summary>Subscriptions need a websocket transport, which no caller uses.</summary>
        public Task<GraphQL.Client.IGraphQLSubscriptionResult> SendSubscribeAsync(GraphQLRequest request, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException("GraphQL subscriptions are not supported over HTTP.");

        public void Dispose() => _httpClient.Dispose();

        /// <summary>
        /// A reply that is not a GraphQL JSON object throws <see cref="HttpRequestException"/>, with the
        /// status code when it was not a success.
        /// </summary>
        private async Task<GraphQLResponse> PostAsync(GraphQLRequest request, CancellationToken cancellationToken)
        {
            var body = JsonConvert.SerializeObject(request, _requestSettings);
            using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
            using (var response = await _httpClient.PostAsync(EndPoint, content, cancellationToken).ConfigureAwait(false))
            {
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                JObject reply;
                try
                {
                    reply = JObject.Parse(text);
                }
                catch (JsonReaderException exception)
                {
                    throw new HttpRequestException($"The GraphQL endpoint answered {(int)response.StatusCode} {response.ReasonPhrase} without a JSON reply.", exception);
                }

                return new GraphQLResponse
                {
                    Data = reply["data"] as JObject,
                    Errors = reply["errors"]?.ToObject<GraphQLError[]>()
                };
            }
        }
    }
}
