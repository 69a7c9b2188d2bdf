using Newtonsoft.Json;

namespace ValvaTec.Communication.DesktopLegacy.Rpc.Models
{
	/// <summary>
	/// A title of the station; the service sends its content under the JSON name game.
	/// </summary>
	public sealed record RpcStationContent(string Id, [JsonProperty("game")] RpcContent Content);
}
