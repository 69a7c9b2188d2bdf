// Working replacement of the PusherClient library (Pusher websocket protocol client), only the members part 001 calls.
namespace PusherClient
{
	public class PusherOptions
	{
		/// <summary>wss on port 443 when true, ws on port 80 when false (a port in Host wins).</summary>
		public bool Encrypted { get; set; }

		/// <summary>Host name, optionally with a port; a host given with a ws:// or wss:// scheme is used as given.</summary>
		public string Host { get; set; } = "ws.pusherapp.com";

		public IAuthorizer Authorizer { get; set; }

		/// <summary>Seconds without a message before the client pings the server.</summary>
		public int DefaultActivityTimeout { get; set; } = 120;
	}
}
