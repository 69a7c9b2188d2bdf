// Working replacement of the PusherClient library (Pusher websocket protocol client), only the members part 001 calls.
namespace PusherClient
{
	/// <summary>
	/// Gives the auth reply for a private channel: a JSON object with an "auth" member ("key:signature").
	/// A null reply fails the subscription.
	/// </summary>
	public interface IAuthorizer
	{
		string Authorize(string channelName, string socketId);
	}
}
