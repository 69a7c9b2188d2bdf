/*
 * Makes the application's base directory the current directory, so relative paths resolve there.
 */
using System;
using System.IO;

namespace SOLBETEC.Service.Commands
{
    internal static class SetWorkingDirectory
    {
        public static void Run() => Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
    }
}
