using System.Runtime.InteropServices;
using System.Text;

namespace SOLBETEC.Service.Systems.StationUI
{
    /// <summary>
    /// Win32 helpers for the browser's paths.
    /// </summary>
    internal static class NativeInterop
    {
        [DllImport("kernel32.dll", EntryPoint = "GetShortPathNameW", CharSet = CharSet.Unicode, SetLastError = true)]
        // ReSharper disable once IdentifierTypo
        // ReSharper disable once InconsistentNaming
        private static extern int GetShortPathName(string pathName, StringBuilder shortName, int cbShortName);

        /// <summary>
        ///     Reverts folders in path back to 8.3 format, if possible.
        /// </summary>
        /// <example>C:\Program Files (x86)\Example Folder\cef\ => C:\PROGRA~2\EXAMPL~1\cef\</example>
        public static string GetShortPathName(this string longPathName)
        {
            // A first call with a null buffer and zero length returns the size needed. A result of
            // 0 means failure, and the path is then returned unchanged.
            var shortPathNameLength = GetShortPathName(longPathName, null, 0);
            if (shortPathNameLength == 0)
                return longPathName;
            // One extra slot for the terminating null character.
            var buffer = new StringBuilder(shortPathNameLength + 1);
            shortPathNameLength = GetShortPathName(longPathName, buffer, buffer.Capacity);

            return shortPathNameLength != 0 ? buffer.ToString() : longPathName;
        }
    }
}
