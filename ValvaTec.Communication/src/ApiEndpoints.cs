/*
 * Holds the two GraphQL endpoint addresses as constants, one for production and one for staging.
 */
namespace ValvaTec.Communication
{
    internal static class ApiEndpoints
    {
        public const string ProductionGraphQl = "https://api.platform.example/graphql/";
        public const string StagingGraphQl = "https://staging-api.platform.example/graphql/";
    }
}
