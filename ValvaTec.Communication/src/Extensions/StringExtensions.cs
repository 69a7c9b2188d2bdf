using System;
using System.Linq;
using JetBrains.Annotations;

namespace ValvaTec.Communication.Extensions
{
    internal static class StringExtensions
    {
        /// <summary>
        /// Converts the first character of a string to camel case (e.g. "AbcDef" => "abcDef").
        /// </summary>
        /// <param name="string">The string.</param>
        /// <returns>The camel cased string.</returns>
        [NotNull]
        public static string ToCamelCase([NotNull] this string @string)
        {
            // Throws on an empty string because index 0 is read.
            return char.ToLowerInvariant(@string[0]) + @string.Substring(1);
        }
        
        /// <summary>
        /// Converts a camel case string to snake case (e.g. "AbcDef" => "abc_def").
        /// </summary>
        /// <param name="string">The string.</param>
        /// <returns>The snake cased string.</returns>
        [NotNull]
        public static string ToSnakeCase([NotNull] this string @string)
        {
            // An underscore goes before every upper-case letter after the first, so "ABC" becomes
            // "a_b_c".
            return string.Concat(@string.Select((@char, index) => index > 0 && char.IsUpper(@char) ? "_" + @char : @char.ToString())).ToLower();
        }
    }
}
