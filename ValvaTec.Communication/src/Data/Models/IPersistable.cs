using JetBrains.Annotations;

namespace ValvaTec.Communication.Data.Models
{
    /// <summary>
    /// Marks a model that the local store keeps, one value per type.
    /// </summary>
    [PublicAPI]
    public interface IPersistable
    {
    }
}
