/*
 * Immutable options with the reader and writer pipe handle strings, plus a generated builder.
 */
using Amadevus.RecordGenerator;

namespace ValvaTec.Communication.DesktopLegacy.Rpc
{
    [Record(Diff = false, GenerateBuilder = true)]
    public sealed partial class RpcOptions
    {
        public string ReaderPipeHandle { get; }

        public string WriterPipeHandle { get; }
    }
}
