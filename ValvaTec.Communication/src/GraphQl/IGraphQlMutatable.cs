using JetBrains.Annotations;

namespace ValvaTec.Communication.GraphQl
{
    /// <summary>
    /// The result of a GraphQL mutation; its parameters come from <see cref="GraphQlMutatableAttribute"/>.
    /// </summary>
    [PublicAPI]
    public interface IGraphQlMutatable : IGraphQlOperation
    {
    }
}
