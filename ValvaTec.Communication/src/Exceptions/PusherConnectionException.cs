/*
 * Exception whose message carries the Pusher ConnectionState returned by a connection request.
 */
using System;
using PusherClient;

namespace ValvaTec.Communication.Exceptions
{
    public sealed class PusherConnectionException : Exception
    {
        public PusherConnectionException(ConnectionState connectionState)
            : base($"The Pusher connection request returned with the ConnectionState: {connectionState}")
        {
        }
    }
}
