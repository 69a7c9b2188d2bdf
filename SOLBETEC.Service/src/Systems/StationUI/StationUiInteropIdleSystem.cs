/*
 * Passes a one-minute span and true to the shared idle base, adding nothing else.
 */
using System;

namespace SOLBETEC.Service.Systems.StationUI
{
    internal sealed class StationUiInteropIdleSystem : IdleSystem<StationUiInteropIdleSystem>
    {
        private StationUiInteropIdleSystem() : base(TimeSpan.FromMinutes(1), true)
        {

        }
    }
}
