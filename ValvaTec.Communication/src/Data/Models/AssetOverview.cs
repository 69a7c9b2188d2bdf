/*
 * Declares three int-backed public enums, for banner size, banner type and idle mode, each
 * numbered from zero in declaration order.
 */
using JetBrains.Annotations;

namespace ValvaTec.Communication.Data.Models
{
    [PublicAPI]
    public enum BannerSize : int
    {
        Half,
        Full,
        Landscape,
        Portrait,
        Square
    }

    [PublicAPI]
    public enum BannerType : int
    {
        Station,
        Launcher
    }

    [PublicAPI]
    public enum IdleMode : int
    {
        Videos,
        Desktop
    }
}
