/*
 * Extends the GraphQL client with disposal and with write-only endpoint and token properties.
 */
using System;
using GraphQL.Client;
using JetBrains.Annotations;

namespace ValvaTec.Communication.GraphQl
{
    internal interface IGraphQlHttpClient : IGraphQLClient, IDisposable
    {
        [NotNull]
        Uri EndPoint { set; }

        [CanBeNull]
        string Token { set; }
    }
}
