/*
 * Exception with a fixed message stating that communication is disconnected.
 */
using System;
using JetBrains.Annotations;

namespace ValvaTec.Communication.Exceptions
{
    [PublicAPI]
    public sealed class DisconnectedException : Exception
    {
        public DisconnectedException()
            : base("Communication is disconnected.")
        {
        }
    }
}
