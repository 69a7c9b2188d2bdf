/*
 * Exception with a fixed message stating that communication is connected.
 */
using System;
using JetBrains.Annotations;

namespace ValvaTec.Communication.Exceptions
{
    [PublicAPI]
    public sealed class ConnectedException : Exception
    {
        public ConnectedException()
            : base("Communication is connected.")
        {
        }
    }
}
