/*
 * Exception naming a type, whose message says the type was not decorated with any parameters.
 */
using System;
using JetBrains.Annotations;

namespace ValvaTec.Communication.Exceptions
{
    [PublicAPI]
    public sealed class GraphQlMutatableAttributeParametersMissingException : Exception
    {
        public GraphQlMutatableAttributeParametersMissingException([NotNull] Type type)
            : base($"The type '{type.FullName}' was not decorated with any parameters.")
        {
        }
    }
}
