namespace ValvaTec.Communication.DesktopLegacy.Rpc.Models
{
	/// <summary>
	/// How the service starts a title; the values are the service's.
	/// </summary>
	public enum LaunchMethod
	{
		Path,
		Uri,
	}
}
