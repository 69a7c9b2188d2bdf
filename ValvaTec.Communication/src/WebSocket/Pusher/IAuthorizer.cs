using System;
using JetBrains.Annotations;

namespace ValvaTec.Communication.WebSocket.Pusher
{
    /// <summary>
    /// Channel authorizer of the Pusher client, set up with the endpoint and credentials of the
    /// backend before each connection.
    /// </summary>
    internal interface IAuthorizer : PusherClient.IAuthorizer, IDisposable
    {
        [NotNull]
        Uri EndPoint { set; }

        [CanBeNull]
        string Token { set; }

        [CanBeNull]
        string Broadcaster { set; }
    }
}
