/*
 * Declares a builder that turns a variables object into a GraphQL request, plus an operation
 * string, for a mutatable type T.
 */
using GraphQL.Common.Request;
using JetBrains.Annotations;
using ValvaTec.Communication.Data.Models;

namespace ValvaTec.Communication.GraphQl
{
    internal interface IGraphQlMutationBuilder
    {
        (GraphQLRequest Request, string Operation) Build<T>([NotNull] object variables) where T : IGraphQlMutatable;
    }
}
