/*
 * Exception naming a type: one constructor says it was not decorated with any parameters, the
 * other lists the mismatched property names joined by commas, e.g. "... the given properties: a,
 * b.".
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace ValvaTec.Communication.Exceptions
{
    [PublicAPI]
    public sealed class GraphQlMutatableAttributeParametersMismatchException : Exception
    {
        public GraphQlMutatableAttributeParametersMismatchException([NotNull] Type type)
            : base($"The type '{type.FullName}' was not decorated with any parameters.")
        {
        }

        public GraphQlMutatableAttributeParametersMismatchException([NotNull] Type type, [NotNull] IEnumerable<string> mismatches)
            : base($"The type '{type.FullName}' does not match the given properties: {string.Join(", ", mismatches)}.")
        {
        }
    }
}
