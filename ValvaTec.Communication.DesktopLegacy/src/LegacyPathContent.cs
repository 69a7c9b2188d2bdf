namespace ValvaTec.Communication.DesktopLegacy
{
	/// <summary>
	/// A title the service starts by its executable path.
	/// </summary>
	public sealed record LegacyPathContent(string BackendId, string BackendContentTitle, string ExecutablePath, string Arguments);
}
