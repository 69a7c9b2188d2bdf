using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using StreamJsonRpc;

namespace Companion.Tests
{
	/// <summary>
	/// Plays the service's side of the link as ModernServiceSystem sets it up: two anonymous pipes,
	/// length-headed JSON messages, the getters it registers and the pushes it sends.
	/// </summary>
	internal sealed class ServicePeer : IDisposable
	{
		private readonly AnonymousPipeServerStream readerStream = new AnonymousPipeServerStream(PipeDirection.In);
		private readonly AnonymousPipeServerStream writerStream = new AnonymousPipeServerStream(PipeDirection.Out);

		public ServicePeer(IReadOnlyCollection<object> contentInfos)
		{
			ContentInfos = contentInfos;
			Rpc = new JsonRpc(new LengthHeaderMessageHandler(writerStream, readerStream, new JsonMessageFormatter(Encoding.UTF8)));
			Rpc.AddLocalRpcMethod("GetStationAsync", new Func<Task<object>>(() => Task.FromResult<object>(Station)));
			Rpc.AddLocalRpcMethod("GetExperienceAsync", new Func<Task<object>>(() => Task.FromResult<object>(new { Id = "experience-1" })));
			Rpc.AddLocalRpcMethod("GetOrganizationAsync", new Func<Task<object>>(() => Task.FromResult<object>(new { Id = "organization-1", Name = "Arcade" })));
			Rpc.AddLocalRpcMethod("GetLocationAsync", new Func<Task<object>>(() => Task.FromResult<object>(new { Id = "location-1", Title = "Hall" })));
			Rpc.AddLocalRpcMethod("GetLegacyContentInfosAsync", new Func<Task<IReadOnlyCollection<object>>>(() => Task.FromResult(ContentInfos)));
			Rpc.AddLocalRpcMethod("GetSessionIdentifierAsync", new Func<string>(() => "booking-session-1"));
			Rpc.StartListening();
		}

		public JsonRpc Rpc { get; }

		public object Station { get; set; } = new { Id = "station-1", Title = "Station One" };

		public IReadOnlyCollection<object> ContentInfos { get; }

		/// <summary>
		/// The command line the service gives the companion: its writer is our reader and back.
		/// </summary>
		public string[] Arguments => new[]
		{
			"--rpc:writerPipeHandle", readerStream.GetClientHandleAsString(),
			"--rpc:readerPipeHandle", writerStream.GetClientHandleAsString(),
		};

		/// <summary>
		/// One content info as the service serializes it: the station content with its content under
		/// "game", and no distribution system info.
		/// </summary>
		public static object PathContentInfo(string id, string title, string filePath, string arguments) => new
		{
			CdsInfo = (object)null,
			StationContent = new
			{
				Id = id,
				Enabled = true,
				game = new { Id = "content-" + id, Title = title, LaunchMethod = 0, FilePath = filePath, Arguments = arguments, Uri = (string)null },
			},
		};

		public void Dispose()
		{
			Rpc.Dispose();
			readerStream.Dispose();
			writerStream.Dispose();
		}
	}
}
