namespace ValvaTec.Communication.DesktopLegacy.Rpc.Models
{
	/// <summary>
	/// Record: equality compares Id and Name by value.
	/// </summary>
	public sealed record RpcOrganization(string Id, string Name);
}
