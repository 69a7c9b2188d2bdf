using System.Collections.Generic;

namespace ValvaTec.SteamInsight
{
	public interface ISteamAppInfoReader
	{
		/// <summary>
		/// The launch details of every app in the given appinfo.vdf, with paths relative to the
		/// library's common folder.
		/// </summary>
		IEnumerable<SteamExecutableInfo> Read(string appInfoFilePath);
	}
}
