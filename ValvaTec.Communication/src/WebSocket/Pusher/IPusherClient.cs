using System;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using PusherClient;
using ValvaTec.Communication.Data.Models;

namespace ValvaTec.Communication.WebSocket.Pusher
{
    /// <summary>
    /// Must be disposed. ConnectAsync and DisconnectAsync both report the connection state they end
    /// in.
    /// </summary>
    internal interface IPusherClient : IDisposable
    {
        [NotNull]
        Task<ConnectionState> ConnectAsync([NotNull] PusherConfiguration configuration, [NotNull] AuthenticationToken token, CancellationToken cancellationToken);

        [NotNull]
        Task<ConnectionState> DisconnectAsync();

        /// <summary>
        /// Needs a prior <see cref="ConnectAsync"/>.
        /// </summary>
        [NotNull]
        Task<IChannel> SubscribeAsync([NotNull] string channelName, CancellationToken cancellationToken);
    }
}
