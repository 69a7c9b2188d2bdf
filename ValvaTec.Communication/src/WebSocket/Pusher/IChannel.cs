using System;
using JetBrains.Annotations;

namespace ValvaTec.Communication.WebSocket.Pusher
{
    internal interface IChannel
    {
        /// <summary>
        /// The listener receives the event's parsed JSON data.
        /// </summary>
        void Bind([NotNull] string eventName, [NotNull] Action<dynamic> listener);

        void Unsubscribe();

        void UnbindAll();
    }
}
