using System;
using JetBrains.Annotations;

namespace ValvaTec.Communication
{
    /// <summary>
    /// Represents the settings required for connecting with the API.
    /// </summary>
    [PublicAPI]
    public sealed class ApiConfiguration
    {
        /// <summary>
        /// Read once by the Communication.ApiConfiguration setter, which copies it into the GraphQL
        /// service; later changes to this object have no effect.
        /// </summary>
        public readonly Uri GraphQlUri;
        
        /// <summary>
        /// Constructs an <see cref="ApiConfiguration"/> using the provided <see cref="Environment"/>.
        /// </summary>
        /// <param name="environment">The <see cref="Environment"/> to use.</param>
        /// <exception cref="ArgumentOutOfRangeException">When the provided <paramref name="environment"/> is invalid.</exception>
        public ApiConfiguration(Environment environment)
        {
            // Any value outside the two named environments throws, so a new enum member needs its
            // own case here or construction fails.
            switch (environment)
            {
                case Environment.Production:
                    GraphQlUri = new Uri("https://api.service.example/graphql/");
                    break;
                case Environment.Staging:
                    GraphQlUri = new Uri("https://staging-api.service.example/graphql/");
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(environment), environment, null);
            }
        }

        /// <summary>
        /// Constructs an <see cref="ApiConfiguration"/> using the provided <see cref="Uri"/>. This Uri is where queries
        /// are sent to.
        /// </summary>
        /// <param name="graphQlUri">The API Uri.</param>
        public ApiConfiguration(Uri graphQlUri)
        {
            // The Uri is stored as given with no null or format check; a bad value surfaces only
            // when the GraphQL service sends a query.
            GraphQlUri = graphQlUri;
        }

        /// <summary>
        /// Represents an environment destination.
        /// </summary>
        public enum Environment
        {
            Production,
            Staging
        }
    }
}
