/*
 * String helpers for display text, path comparison and file names. They split camel case into
 * words, normalize full paths, and reduce text to letters, digits, spaces and hyphens for use as a
 * file name.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SOLBETEC.Service.Utilities
{
    internal static class StringExtensions
    {
        public static string SplitCamelCase(this string text)
        {
            if (text == null)
                return null;

            // The first pass separates a run of capitals from a following capitalized word, so
            // "HTMLParser" becomes "HTML Parser". The second splits a lowercase letter from any
            // following non-lowercase character, so "getValue2" becomes "get Value 2".
            return Regex.Replace(Regex.Replace(text, "(\\P{Ll})(\\P{Ll}\\p{Ll})", "$1 $2"), "(\\p{Ll})(\\P{Ll})", "$1 $2");
        }

        public static string GetNormalizedPath(this string path)
        {
            // Trailing separators are trimmed, so "C:\Dir\" and "C:\Dir" normalize to the same
            // string; a root such as "C:\" is kept whole, so it stays absolute.
            var fullPath = Path.GetFullPath(path);
            // ':' and ';' are trimmed from the end as well. GetFullPath resolves a relative path
            // against the current directory.
            return fullPath == Path.GetPathRoot(fullPath) ? fullPath : fullPath.TrimEnd(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar, Path.VolumeSeparatorChar, Path.PathSeparator);
        }

        public static string GetValidFileName(this string text, char? replacement = '_')
        {
            // Keeps only ASCII letters, digits, spaces and hyphens, so "a/b:c.txt" becomes
            // "abctxt". A null text throws here.
            text = Regex.Replace(text, @"[^a-zA-Z0-9 -]", string.Empty);

            var stringBuilder = new StringBuilder(text.Length);

            // A null replacement becomes the null character, which drops invalid characters
            // instead of replacing them.
            var valueReplacement = replacement.GetValueOrDefault();
            char[] invalidFileNameCharacters = _invalidFileNameCharacters ?? (_invalidFileNameCharacters = Path.GetInvalidFileNameChars());
            bool anyInvalidCharacter = false;

            foreach (var @char in text)
            {
                if (invalidFileNameCharacters.Contains(@char))
                {
                    anyInvalidCharacter = true;

                    if (valueReplacement != 0)
                        stringBuilder.Append(valueReplacement);
                }
                else
                    stringBuilder.Append(@char);
            }

            // Text with nothing left, such as "???", yields "_" whatever the replacement is.
            if (stringBuilder.Length == 0)
                return "_";

            // When nothing was replaced, the filtered text is returned as is, not the builder's
            // copy.
            return anyInvalidCharacter ? stringBuilder.ToString() : text;
        }

        /// <summary>
        /// Cached result of Path.GetInvalidFileNameChars, filled on the first call.
        /// </summary>
        private static char[] _invalidFileNameCharacters;
    }
}
