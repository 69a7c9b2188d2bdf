using JetBrains.Annotations;

namespace ValvaTec.Communication.Data.Models
{
    /// <summary>
    /// Marks a model that arrives as the payload of a websocket event.
    /// </summary>
    [PublicAPI]
    public interface IWebSocketData
    {
    }
}
