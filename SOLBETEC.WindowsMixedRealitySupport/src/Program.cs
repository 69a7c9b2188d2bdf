/*
 * Toggles two registry DWORD values that together form a Windows Mixed Reality workaround, and
 * reports through the exit code whether it was on before any change. Main reads the current state
 * with IsWorkaroundEnabled and compares it to the request given as the first argument. Only when
 * they differ does it stop mixedrealityportal and write both values. If that process had been
 * running, it also kills dwm and launches the ms-holographicfirstrun: URI.
 */
using Microsoft.Win32;
using System.Diagnostics;

namespace SOLBETEC.WindowsMixedRealitySupport
{
    internal static class Program
    {
        internal enum ExitCode
        {
            WorkaroundEnabled = 0,
            WorkaroundDisabled = 1,
            Error = 10,
        }

        private const string DisableButtonKeyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\Dwm";
        private const string DisableButtonValueName = "DisableBloomFor6dof";
        private const string EnableScreenSaverKeyName = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Holographic";
        private const string EnableScreenSaverValueName = "ScreensaverModeEnabled";

        internal static bool IsWorkaroundEnabled()
        {
            int disableButton;
            int enableScreenSaver;

            try
            {
                // A missing value yields the default 0, and a missing key yields null, which
                // becomes 0. A non-DWORD value makes the cast throw, and the catch then treats
                // both values as 0.
                disableButton = ((int?)Registry.GetValue(DisableButtonKeyName, DisableButtonValueName, 0)).GetValueOrDefault();
                enableScreenSaver = ((int?)Registry.GetValue(EnableScreenSaverKeyName, EnableScreenSaverValueName, 0)).GetValueOrDefault();
            }
            catch
            {
                disableButton = 0;
                enableScreenSaver = 0;
            }

            // Both values must be nonzero, so a half-applied state reads as disabled.
            return disableButton != 0 && enableScreenSaver != 0;
        }

        private static int Main(string[] args)
        {
            var isWorkaroundEnabled = IsWorkaroundEnabled();
            // Only a first argument of exactly "1" requests enabling; no argument or any other
            // text requests disabling.
            var enableWorkaround = args.Length > 0 && args[0] == "1";
            // This code is fixed before any write, so a toggle returns the prior state.
            var returnCode = isWorkaroundEnabled ? (int)ExitCode.WorkaroundEnabled : (int)ExitCode.WorkaroundDisabled;

            if (isWorkaroundEnabled == enableWorkaround)
            {
                return returnCode;
            }

            try
            {
                var killedPortal = SafeKillAll("mixedrealityportal");
                Registry.SetValue(DisableButtonKeyName, DisableButtonValueName, enableWorkaround ? 1 : 0, RegistryValueKind.DWord);
                Registry.SetValue(EnableScreenSaverKeyName, EnableScreenSaverValueName, enableWorkaround ? 1 : 0, RegistryValueKind.DWord);
                // Without a running portal, the values are written but dwm is not restarted.
                if (killedPortal == false)
                {
                    return returnCode;
                }

                SafeKillAll("dwm");
                Process.Start($"ms-holographicfirstrun:///")?.Dispose();
            }
            catch
            {
                return (int)ExitCode.Error;
            }

            return returnCode;
        }

        private static bool SafeKillAll(string processName)
        {
            Process[] processes;

            try
            {
                processes = Process.GetProcessesByName(processName);
                foreach (var proc in processes)
                {
                    proc.Kill();
                    proc.Dispose();
                }
            }
            catch
            {
                return false;
            }

            // Returns true only if at least one process was found and every kill succeeded; no
            // matches gives false.
            return processes.Length > 0;
        }
    }
}
