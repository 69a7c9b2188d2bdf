/*
 * Declares a mutation's GraphQL parameters as "name:type" strings and lets the mutation builder
 * read them back as a name-to-type dictionary, from a type or from one of its interfaces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using JetBrains.Annotations;

namespace ValvaTec.Communication.GraphQl
{
    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class | AttributeTargets.Interface)]
    [BaseTypeRequired(typeof(IGraphQlOperation))]
    internal sealed class GraphQlMutatableAttribute : Attribute
    {
        [JetBrains.Annotations.NotNull]
        private readonly IReadOnlyDictionary<string, string> _parameters;

        public GraphQlMutatableAttribute([JetBrains.Annotations.NotNull] params string[] parameters)
        {
            // The greedy name group runs to the last colon, so "id:ID!" gives id mapped to ID!. A
            // string without a colon adds nothing, and a repeated name makes ToDictionary throw.
            _parameters = parameters.SelectMany(parameter => Regex.Matches(parameter, "(?'name'.*):(?'type'.*)").Cast<Match>()).ToDictionary(match => match.Groups["name"].Value, match => match.Groups["type"].Value);
        }

        [JetBrains.Annotations.NotNull, SuppressMessage("ReSharper", "AssignNullToNotNullAttribute")]
        public static IReadOnlyDictionary<string, string> GetParameters([JetBrains.Annotations.NotNull] Type type) => (type.GetCustomAttribute<GraphQlMutatableAttribute>(true) ?? type.GetInterfaces().Select(interfaceType => interfaceType.GetCustomAttribute<GraphQlMutatableAttribute>()).FirstOrDefault(attribute => attribute != null))?._parameters ?? new Dictionary<string, string>();
    }
}
