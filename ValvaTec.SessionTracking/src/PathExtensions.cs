using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;

namespace ValvaTec.SessionTracking
{
    internal static class PathExtensions
    {
        /// <summary>
        /// Returns the path spelled as stored on disk, or null when neither a file nor a directory
        /// exists there.
        /// </summary>
        internal static string TryGetExistingPath(this string path)
        {
            var directoryInfo = new DirectoryInfo(path);
            if (!File.Exists(path) && !directoryInfo.Exists)
            {
                return null;
            }

            var parts = new List<string>();
            // Walks upward, asking each parent for the entry by name so the stored casing is read
            // back.
            for (var parent = directoryInfo.Parent; parent != null; parent = directoryInfo.Parent)
            {
                try
                {
                    var info = parent.EnumerateFileSystemInfos(directoryInfo.Name)
                                     .First();
                    parts.Add(info.Name);
                }
                catch (Exception exception) when (exception is DirectoryNotFoundException || exception is SecurityException || exception is UnauthorizedAccessException)
                {
                    // A parent that cannot be listed keeps the name as given.
                    parts.Add(directoryInfo.Name);
                }

                directoryInfo = parent;
            }

            parts.Add(GetRoot(directoryInfo));
            parts.Reverse();

            return Path.Combine(parts.ToArray());
        }


        /// <summary>
        /// A root with a drive colon is fully upper-cased; otherwise each backslash segment is
        /// title-cased with the current culture.
        /// </summary>
        private static string GetRoot(FileSystemInfo info)
        {
            var fullName = info.FullName;
            if (fullName.Contains(':', StringComparison.Ordinal))
                return fullName.ToUpper(CultureInfo.InvariantCulture);

            var parts = fullName.Split('\\');
            return string.Join("\\", parts.Select(part => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(part)));
        }
    }
}
