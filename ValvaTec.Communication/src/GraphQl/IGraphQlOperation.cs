using JetBrains.Annotations;

namespace ValvaTec.Communication.GraphQl
{
    /// <summary>
    /// Marks a model whose fields make a GraphQL selection.
    /// </summary>
    [PublicAPI]
    public interface IGraphQlOperation
    {
    }
}
