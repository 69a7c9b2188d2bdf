using JetBrains.Annotations;
using ValvaTec.Communication.Data.Models;

namespace ValvaTec.Communication.GraphQl
{
    /// <summary>
    /// A model read with a GraphQL query; the result is kept in the local store.
    /// </summary>
    [PublicAPI]
    public interface IGraphQlQueryable : IGraphQlOperation, IPersistable
    {
    }
}
