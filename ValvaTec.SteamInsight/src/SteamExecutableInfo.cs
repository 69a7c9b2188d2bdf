/*
 * Immutable record holding an app's id, executable path, working directory and launch arguments.
 */
using Amadevus.RecordGenerator;

namespace ValvaTec.SteamInsight
{
    [Record]
    public sealed partial class SteamExecutableInfo
    {
        public int Id { get; }

        public string ExecutablePath { get; }

        public string WorkingDirectoryPath { get; }

        public string Arguments { get; }
    }
}
