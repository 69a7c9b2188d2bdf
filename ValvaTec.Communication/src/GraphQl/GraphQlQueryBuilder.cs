/*
 * Builds station-scoped GraphQL query requests for IGraphQlQueryable types. The static generic
 * class fixes the query text and the response path once per T. Each BuildAsync call reads the
 * selected station from the data repository and attaches its id as the stationId variable on a new
 * request.
 */
using ValvaTec.Communication.Data;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GraphQL.Common.Request;
using JetBrains.Annotations;
using ValvaTec.Communication.Data.Models;
using ValvaTec.Communication.Extensions;

namespace ValvaTec.Communication.GraphQl
{
    internal sealed class GraphQlQueryBuilder : IGraphQlQueryBuilder
    {
        private readonly IDataRepository _dataRepository;

        public GraphQlQueryBuilder(IDataRepository dataRepository) {
            _dataRepository = dataRepository;
        }

        public Task<(GraphQLRequest, string)> BuildAsync<T>(CancellationToken cancellationToken) where T : IGraphQlQueryable => GraphQlQueryBuilder<T>.BuildAsync(_dataRepository, cancellationToken);
    }

    internal static class GraphQlQueryBuilder<T> where T : IGraphQlQueryable
    {
        private static readonly GraphQLRequest _request;
        private static readonly string _responseLookup;

        static GraphQlQueryBuilder() {
            var type = typeof(T);

            var defaultOperationName = type.Name.ToCamelCase();
            var attribute = (GraphQlCustomizationAttribute)type.GetCustomAttributes(typeof(GraphQlCustomizationAttribute), true).FirstOrDefault();

            // Without the attribute, or when the attribute leaves nesting on, the field is wrapped
            // in station(stationId) and the result is looked up under "station.<operation>".
            var requiresNestingInStation = attribute?.RequiresNestingInStation ?? true;
            var operationName = attribute?.OperationName ?? defaultOperationName;
            var responseLookup = attribute?.ResponseLookup ?? (requiresNestingInStation ? $"station.{operationName}" : operationName);

            // A blank operation name leaves the fragment bare at the top level; otherwise the
            // field becomes "op{fragment}".
            var field = $"{operationName}{(string.IsNullOrWhiteSpace(operationName) ? string.Empty : "{")}{type.GetGraphQlFragment()}{(string.IsNullOrWhiteSpace(operationName) ? string.Empty : "}")}";

            _request = new GraphQLRequest {
                Query = requiresNestingInStation ? $"query ($stationId: ID) {{ station(stationId: $stationId) {{{field}}} }}" : $"query {{{field}}}"
            };
            _responseLookup = responseLookup;
        }

        public static async Task<(GraphQLRequest, string)> BuildAsync([JetBrains.Annotations.NotNull] IDataRepository dataRepository, CancellationToken cancellationToken) {
            // The station is read on every call, so a change of selected station applies to the
            // next request. With no selected station, the variable is null.
            var selectedStation = await dataRepository.GetAsync<SelectedStation>(cancellationToken).ConfigureAwait(false);
            return (new GraphQLRequest {
                Query = _request.Query,
                OperationName = _request.OperationName,
                Variables = new { stationId = selectedStation?.Id }
            }, _responseLookup);
        }
    }
}
