/*
 * Immutable record pairing a Steam app id with the library path holding its manifest.
 */
using Amadevus.RecordGenerator;

namespace ValvaTec.SteamInsight
{
    [Record]
    public sealed partial class SteamContentLibraryPathInfo
    {
        public int Id { get; }

        public string LibraryPath { get; }
    }
}
