namespace ValvaTec.Communication.DesktopLegacy.Rpc.Models
{
	/// <summary>
	/// Record: equality compares Id and Title by value.
	/// </summary>
	public sealed record RpcStation(string Id, string Title);
}
