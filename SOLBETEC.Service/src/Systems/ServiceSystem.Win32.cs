/*
 * Declares the Win32 call that sets the current thread's execution state, along with its flag
 * values, which the suspend handler uses to keep the system awake while it stops.
 */
using System;
using System.Runtime.InteropServices;

namespace SOLBETEC.Service.Systems
{
    internal sealed partial class ServiceSystem
    {
        private static class NativeMethods
        {
            [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern ExecutionState SetThreadExecutionState(ExecutionState state);

            /// <summary>
            /// Flags, so values such as Continuous and SystemRequired can be combined with a
            /// bitwise OR.
            /// </summary>
            [Flags]
            internal enum ExecutionState : uint
            {
                AwayModeRequired = 0x00000040,
                Continuous = 0x80000000,
                DisplayRequired = 0x00000002,
                SystemRequired = 0x00000001,
            }
        }
    }
}
