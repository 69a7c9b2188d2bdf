using System;

namespace ValvaTec.SteamInsight
{
	// The members the record generator made for SteamExecutableInfo, written by hand.
	public sealed partial class SteamExecutableInfo : IEquatable<SteamExecutableInfo>
	{
		public SteamExecutableInfo(int id, string executablePath, string workingDirectoryPath, string arguments)
		{
			Id = id;
			ExecutablePath = executablePath;
			WorkingDirectoryPath = workingDirectoryPath;
			Arguments = arguments;
		}

		/// <summary>
		/// Copies every member, so a changed copy can be built with ToImmutable while this instance
		/// stays as it is.
		/// </summary>
		public Builder ToBuilder() => new Builder
		{
			Id = Id,
			ExecutablePath = ExecutablePath,
			WorkingDirectoryPath = WorkingDirectoryPath,
			Arguments = Arguments,
		};

		/// <summary>
		/// Strings compare ordinally and case-sensitively. Keep this member list in step with
		/// GetHashCode.
		/// </summary>
		public bool Equals(SteamExecutableInfo other) =>
			other is not null
			&& Id == other.Id
			&& ExecutablePath == other.ExecutablePath
			&& WorkingDirectoryPath == other.WorkingDirectoryPath
			&& Arguments == other.Arguments;

		public override bool Equals(object obj) => Equals(obj as SteamExecutableInfo);

		public override int GetHashCode() => HashCode.Combine(Id, ExecutablePath, WorkingDirectoryPath, Arguments);

		/// <summary>
		/// Unset members stay at 0 or null, and ToImmutable passes them on unchecked.
		/// </summary>
		public sealed class Builder
		{
			public int Id { get; set; }

			public string ExecutablePath { get; set; }

			public string WorkingDirectoryPath { get; set; }

			public string Arguments { get; set; }

			public SteamExecutableInfo ToImmutable() => new SteamExecutableInfo(Id, ExecutablePath, WorkingDirectoryPath, Arguments);
		}
	}
}
