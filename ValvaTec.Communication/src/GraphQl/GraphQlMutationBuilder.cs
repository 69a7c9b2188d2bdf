/*
 * Builds GraphQL mutation requests for IGraphQlMutatable types. The non-generic class only
 * forwards to a static generic class, whose static constructor assembles the query text once per T
 * from the GraphQlMutatable parameters, the optional GraphQlCustomization attribute and the type's
 * fragment. Each Build call then checks the supplied variables object against those parameters. It
 * returns a new request holding the cached query, together with the path to the result in the
 * response data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GraphQL.Common.Request;
using JetBrains.Annotations;
using ValvaTec.Communication.Exceptions;
using ValvaTec.Communication.Extensions;

namespace ValvaTec.Communication.GraphQl
{
    internal sealed class GraphQlMutationBuilder : IGraphQlMutationBuilder
    {
        public (GraphQLRequest, string) Build<T>(object variables) where T : IGraphQlMutatable => GraphQlMutationBuilder<T>.Build(variables);
    }

    internal static class GraphQlMutationBuilder<T> where T : IGraphQlMutatable
    {
        private static readonly GraphQLRequest _request;
        private static readonly string _responseLookup;

        /// <summary>
        /// Maps each parameter name to its GraphQL type, in the order used both for the declared
        /// list and for the property check in Build.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> _parameters;

        static GraphQlMutationBuilder() {
            var type = typeof(T);

            _parameters = GraphQlMutatableAttribute.GetParameters(typeof(T));

            var operationName = type.Name.ToCamelCase();
            var customizationAttribute = (GraphQlCustomizationAttribute)type.GetCustomAttributes(typeof(GraphQlCustomizationAttribute), true).FirstOrDefault();

            var fullOperationName = customizationAttribute?.OperationName ?? operationName;
            var fullResponseLookup = customizationAttribute?.ResponseLookup ?? fullOperationName;

            // For parameters id:ID! and name:String this gives "$id:ID!,$name:String" and "id:
            // $id,name: $name", so the query becomes "mutation ($id:ID!,$name:String) {op (id:
            // $id,name: $name) {fragment}}".
            var parametersAsDeclared = string.Join(",", _parameters.Select(pair => $"${pair.Key}:{pair.Value}"));
            var parametersAsPassed = string.Join(",", _parameters.Select(pair => $"{pair.Key}: ${pair.Key}"));
            var fragment = type.GetGraphQlFragment();

            var operation = $"{fullOperationName} ({parametersAsPassed}) {{{fragment}}}";

            if(!string.IsNullOrWhiteSpace(parametersAsDeclared))
                parametersAsDeclared = $"({parametersAsDeclared})";

            // A mutation without parameters is rejected here. Because this throws inside the
            // static constructor, it surfaces as a TypeInitializationException on the first use of
            // this T.
            if(string.IsNullOrWhiteSpace(parametersAsDeclared))
                throw new GraphQlMutatableAttributeParametersMissingException(type);

            _request = new GraphQLRequest {
                Query = $"mutation {parametersAsDeclared} {{{operation}}}"
            };

            _responseLookup = fullResponseLookup;
        }

        public static (GraphQLRequest, string) Build([JetBrains.Annotations.NotNull] object variables) {
            if(variables == null)
                throw new ArgumentNullException(nameof(variables));

            var parameterNames = _parameters.Keys.ToList();
            var propertyNames = variables.GetType().GetProperties().Select(info => info.Name).ToList();

            if(parameterNames.Count != propertyNames.Count)
                throw new GraphQlMutatableAttributeParametersMismatchException(typeof(T));

            // Property names are compared to parameter names position by position, and every
            // property whose name differs from the parameter at its index is reported.
            var mismatches = propertyNames.Where((name, index) => name != parameterNames[index]).ToList();
            if(mismatches.Count > 0)
                throw new GraphQlMutatableAttributeParametersMismatchException(typeof(T), mismatches);

            // A fresh request each call, so concurrent Build calls for the same T do not share Variables.
            return (new GraphQLRequest {
                Query = _request.Query,
                Variables = variables
            }, _responseLookup);
        }
    }
}
