using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ValvaTec.SteamInsight
{
	internal static class PathExtensions
	{
		/// <summary>
		/// Tries the longest sub-path first, then shorter ones. With additions [a, b], end index 0
		/// gives a/b then b, end index 1 gives a, and end index 2 an empty array, which is the
		/// base path itself. Throws if none of the candidates exists.
		/// </summary>
		public static string GetLongestExistingPath(
			this string baseDirectoryPath,
			params string[] pathAdditions) =>
			Enumerable.Range(0, pathAdditions.Length + 1)
				.SelectMany(endIndex => Enumerable.Range(0, Math.Max(pathAdditions.Length - endIndex, 1))
					.Select(startIndex => RuntimeHelpers.GetSubArray(pathAdditions, startIndex..^endIndex)))
				.Select(additions => additions.Aggregate(baseDirectoryPath, Path.Combine))
				.First(Directory.Exists);
	}
}
