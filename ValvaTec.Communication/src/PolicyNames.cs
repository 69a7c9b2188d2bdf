/*
 * Holds the constant name of the GraphQL retry policy.
 */
namespace ValvaTec.Communication
{
    internal static class PolicyNames
    {
        public const string GraphQlRetryPolicy = "GraphQlRetryPolicy";
    }
}
