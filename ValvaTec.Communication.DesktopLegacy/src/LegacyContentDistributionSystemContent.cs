namespace ValvaTec.Communication.DesktopLegacy
{
	/// <summary>
	/// A title installed by the content distribution system, with its executable inside the
	/// installation folder.
	/// </summary>
	public sealed record LegacyContentDistributionSystemContent(string BackendContentId, string BackendContentTitle, string ExecutablePath, string Arguments);
}
