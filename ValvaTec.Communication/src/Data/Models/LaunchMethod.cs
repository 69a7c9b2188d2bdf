/*
 * Declares the public LaunchMethod enum: Path is 0 and Uri is 1.
 */
using JetBrains.Annotations;

namespace ValvaTec.Communication.Data.Models
{
    [PublicAPI]
    public enum LaunchMethod : int
    {
        Path,
        Uri
    }
}
