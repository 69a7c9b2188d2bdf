using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using ValvaTec.Communication.Data.Models;

namespace ValvaTec.Communication.WebSocket
{
    internal interface IWebSocketNotifier
    {
        /// <summary>
        /// Connects and keeps the cached models of the station up to date from its channel.
        /// </summary>
        [NotNull]
        Task ConnectAsync([NotNull] PusherConfiguration pusherConfiguration, [NotNull] AuthenticationToken authenticationToken, [NotNull] string stationId,
            CancellationToken cancellationToken);

        [NotNull]
        Task DisconnectAsync();
    }
}
