namespace ValvaTec.Communication.DesktopLegacy.Rpc
{
	// The members the record generator made for RpcOptions, written by hand.
	public sealed partial class RpcOptions
	{
		public RpcOptions(string readerPipeHandle, string writerPipeHandle)
		{
			ReaderPipeHandle = readerPipeHandle;
			WriterPipeHandle = writerPipeHandle;
		}

		public sealed class Builder
		{
			public string ReaderPipeHandle { get; set; }

			public string WriterPipeHandle { get; set; }

			public RpcOptions ToImmutable() => new RpcOptions(ReaderPipeHandle, WriterPipeHandle);
		}
	}
}
