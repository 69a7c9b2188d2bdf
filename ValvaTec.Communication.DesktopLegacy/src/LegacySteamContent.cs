namespace ValvaTec.Communication.DesktopLegacy
{
	/// <summary>
	/// A title the service starts through a Steam URI, with the app id and arguments taken from it.
	/// </summary>
	public sealed record LegacySteamContent(string BackendId, string BackendContentTitle, string SteamAppId, string Arguments);
}
