// Working replacement of Squirrel (self-update), only the members part 005 calls: a release feed's
// entries and what a check found.
// A feed is a folder or URL holding a RELEASES file, one line per package: "<SHA1> <file name> <size>",
// with file names "<app>-<version>-full.nupkg" (a zip of the whole app folder) or
// "<app>-<version>-delta.nupkg" (a zip of the files changed or added since the version before, plus an
// empty "<path>.same" for each file kept unchanged; a file of the older release named in neither is deleted).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Squirrel
{
	public class ReleaseEntry
	{
		private static readonly Regex _fileNamePattern = new Regex(@"^(?<name>.+?)-(?<version>\d+(\.\d+){1,3})(-(?<kind>full|delta))?\.nupkg$", RegexOptions.IgnoreCase);

		public ReleaseEntry(string sha1, string filename, long filesize)
		{
			var match = _fileNamePattern.Match(filename);
			if (!match.Success)
				throw new FormatException($"'{filename}' is not a package file name (<app>-<version>-full|delta.nupkg).");
			SHA1 = sha1;
			Filename = filename;
			Filesize = filesize;
			PackageName = match.Groups["name"].Value;
			Version = Normalize(Version.Parse(match.Groups["version"].Value));
			IsDelta = string.Equals(match.Groups["kind"].Value, "delta", StringComparison.OrdinalIgnoreCase);
		}

		public string SHA1 { get; }
		public string Filename { get; }
		public long Filesize { get; }
		public string PackageName { get; }
		public Version Version { get; }
		public bool IsDelta { get; }

		public string EntryAsString => $"{SHA1} {Filename} {Filesize}";

		public override string ToString() => Filename;

		public static IEnumerable<ReleaseEntry> ParseReleaseFile(string fileContents)
			=> (fileContents ?? string.Empty)
				.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(line => line.Trim())
				.Where(line => line.Length > 0 && !line.StartsWith("#"))
				.Select(line =>
				{
					var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
					if (parts.Length != 3 || !long.TryParse(parts[2], out var size))
						throw new FormatException($"'{line}' is not a release entry (<SHA1> <file name> <size>).");
					return new ReleaseEntry(parts[0], parts[1], size);
				})
				.ToList();

		public static ReleaseEntry GenerateFromFile(string path)
		{
			using (var stream = File.OpenRead(path))
				return new ReleaseEntry(ComputeSha1(stream), Path.GetFileName(path), stream.Length);
		}

		internal static string ComputeSha1(Stream stream)
		{
			using (var sha1 = System.Security.Cryptography.SHA1.Create())
				return BitConverter.ToString(sha1.ComputeHash(stream)).Replace("-", string.Empty);
		}

		/// <summary>Four parts, so 4.1 and 4.1.0.0 compare equal.</summary>
		internal static Version Normalize(Version version)
			=> new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
	}

	public class UpdateInfo
	{
		public UpdateInfo(ReleaseEntry currentlyInstalledVersion, IEnumerable<ReleaseEntry> releasesToApply, string packageDirectory)
		{
			CurrentlyInstalledVersion = currentlyInstalledVersion;
			ReleasesToApply = releasesToApply.ToList();
			FutureReleaseEntry = ReleasesToApply.LastOrDefault() ?? currentlyInstalledVersion;
			PackageDirectory = packageDirectory;
		}

		public ReleaseEntry CurrentlyInstalledVersion { get; }
		public ReleaseEntry FutureReleaseEntry { get; }
		public List<ReleaseEntry> ReleasesToApply { get; }
		public string PackageDirectory { get; }
	}

	[Flags]
	public enum ShortcutLocation
	{
		StartMenu = 1 << 0,
		Desktop = 1 << 1,
		Startup = 1 << 2,
		AppRoot = 1 << 3
	}
}
