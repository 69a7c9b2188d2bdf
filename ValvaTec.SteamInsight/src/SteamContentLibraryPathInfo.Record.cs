using System;

namespace ValvaTec.SteamInsight
{
	// The members the record generator made for SteamContentLibraryPathInfo, written by hand.
	public sealed partial class SteamContentLibraryPathInfo : IEquatable<SteamContentLibraryPathInfo>
	{
		public SteamContentLibraryPathInfo(int id, string libraryPath)
		{
			Id = id;
			LibraryPath = libraryPath;
		}

		/// <summary>
		/// Equal when Id and LibraryPath match. The path compares ordinally, so paths differing
		/// only in letter case count as unequal.
		/// </summary>
		public bool Equals(SteamContentLibraryPathInfo other) =>
			other is not null && Id == other.Id && LibraryPath == other.LibraryPath;

		public override bool Equals(object obj) => Equals(obj as SteamContentLibraryPathInfo);

		public override int GetHashCode() => HashCode.Combine(Id, LibraryPath);
	}
}
