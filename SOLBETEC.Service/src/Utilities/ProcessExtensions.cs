/*
 * Helpers for starting, stopping and inspecting Windows processes, most of which report failure
 * through return values rather than exceptions. SafeKillAsync asks a process to close, polls until
 * a timeout and then kills it. The AndDispose variants wrap it, or a taskkill run, and dispose the
 * Process afterwards. The start helpers run Process.Start on the thread pool and return null or 0
 * on failure. GetCommandLine queries WMI, and GetParentProcessId reads the process's basic
 * information through ntdll.
 */
namespace SOLBETEC.Service.Utilities
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Management;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;
    using Microsoft.VisualStudio.Threading;
    using NLog;

    internal static class ProcessExtensions
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Used whenever a caller passes no timeout: up to 20 checks 100 ms apart in SafeKillAsync,
        /// or the wait for taskkill.
        /// </summary>
        private static readonly TimeSpan _defaultKillTimeout = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Mirrors the process basic information block that NtQueryInformationProcess fills for
        /// information class 0. The fields must stay pointer-sized and in this order for the layout
        /// to match, and InheritedFromUniqueProcessId holds the parent's ID.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ParentProcessUtilities
        {
            internal IntPtr Reserved1;
            internal IntPtr PebBaseAddress;
            internal IntPtr Reserved2_0;
            internal IntPtr Reserved2_1;
            internal IntPtr UniqueProcessId;
            internal IntPtr InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll", EntryPoint = "NtQueryInformationProcess")]
        private static extern int NtQueryInformationProcess(
          IntPtr processHandle,
          int processInformationClass,
          ref ProcessExtensions.ParentProcessUtilities processInformation,
          int processInformationLength,
          out int returnLength);

        /// <summary>
        /// Returns true when the process has exited or was killed. It returns false only for a null
        /// process or an unexpected exception, while an InvalidOperationException counts as true.
        /// </summary>
        public static async Task<bool> SafeKillAsync(this Process process, TimeSpan? timeout = null)
        {
            if (process == null)
                return false;

            timeout = timeout ?? _defaultKillTimeout;

            try
            {
                if (process.HasExited)
                    return true;
                else if (process.CloseMainWindow() && process.HasExited)
                    return true;
                else
                {
                    // Polling in 100 ms steps overshoots when the timeout isn't a multiple of 100:
                    // 250 ms gives three waits (250, 150 and 50 left), so about 300 ms.
                    var remainingTimeout = timeout.Value;

                    while (!process.HasExited && remainingTimeout > TimeSpan.Zero)
                    {
                        await Task.Delay(100).ConfigureAwait(false);
                        remainingTimeout -= TimeSpan.FromMilliseconds(100);
                    }

                    if (process.HasExited)
                        return true;

                    // Kill does not wait for the exit; true is returned as soon as termination is
                    // requested.
                    process.Kill();
                    _logger.Info("Had to kill the process because it didn't exit after {0}.", timeout.Value);

                    return true;
                }
            }
            catch (InvalidOperationException)
            {
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static async Task<bool> SafeKillAndDisposeAsync(this Process process, TimeSpan? timeout = null)
        {
            // The Process object is disposed even when killing fails or throws. Disposing releases
            // the object and does not end the process.
            using (process)
            {
                return await process.SafeKillAsync(timeout).ConfigureAwait(false);
            }
        }

        public static async Task<bool> SafeKillWithChildrenAndDisposeAsync(this Process process, TimeSpan? timeout = null)
        {
            using (process)
            {
                // taskkill /f /t force-ends the process together with its child tree, and only its
                // exit code decides the result, 0 meaning success.
                using (var taskKillProcess = await SafeStartAsync(
                    new ProcessStartInfo("taskkill", $"/pid {process.Id} /f /t")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    }
                ).ConfigureAwait(false))
                {
                    // If taskkill itself couldn't be started, nothing was killed.
                    if (taskKillProcess == null)
                        return false;

                    timeout = timeout ?? _defaultKillTimeout;
                    // If taskkill outlasts the timeout, the token cancels the wait, so the await
                    // ends with a cancellation exception rather than returning false.
                    using var timeoutCancellationToken = new System.Threading.CancellationTokenSource(timeout.Value);

                    return await taskKillProcess.WaitForExitAsync(timeoutCancellationToken.Token).ConfigureAwait(false) == 0;
                }
            }
        }

        public static async Task<Process> SafeStartAsync(this ProcessStartInfo startInfo)
        {
            try
            {
                // Process.Start can block, so it runs on the thread pool. Any exception gives
                // null, and the caller owns and must dispose the returned Process.
                return await Task.Run(() => Process.Start(startInfo)).ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
        }

        public static async Task<int> SafeStartAndDisposeAsync(this ProcessStartInfo startInfo)
        {
            try
            {
                // Only the ID is kept: disposing releases the Process object while the started
                // process keeps running. A result of 0 means nothing was started or starting
                // failed.
                return await Task.Run(() =>
                {
                    using (var process = Process.Start(startInfo))
                    {
                        return process?.Id ?? 0;
                    }
                }
                ).ConfigureAwait(false);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the first process of that name matching the predicate, or the first at all, and
        /// the caller must dispose it; every other one is disposed here. When none match, the
        /// result is null and all of them are disposed.
        /// </summary>
        public static Process GetFirstProcessByNameAndDisposeOthers(string processName, Func<Process, bool> predicate = null)
        {
            var processesByName = Process.GetProcessesByName(processName);
            var result = predicate == null ? processesByName.FirstOrDefault() : processesByName.FirstOrDefault(predicate);

            foreach (var process in processesByName.Except(new[] { result }))
                process.Dispose();

            return result;
        }

        public static string GetCommandLine(this Process process)
        {
            string result;

            using (var searcher = new ManagementObjectSearcher(
                $"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {process.Id}"))
            {
                // SingleOrDefault yields null when no WMI row matches the ID.
                result = (string)searcher.Get().Cast<ManagementBaseObject>().SingleOrDefault()?["CommandLine"];
            }

            // MainModule is read only for its side effect: if the process can't be inspected, that
            // access throws, so the caller gets an exception instead of null.
            if (result == null)
                _ = process.MainModule;

            return result;
        }

        public static int? GetParentProcessId(this Process process)
        {
            var processInformation = default(ProcessExtensions.ParentProcessUtilities);
            // A nonzero NTSTATUS is rethrown as Win32Exception.
            int result = ProcessExtensions.NtQueryInformationProcess(process.Handle, 0, ref processInformation, Marshal.SizeOf<ProcessExtensions.ParentProcessUtilities>(processInformation), out _);
            if (result != 0)
                throw new System.ComponentModel.Win32Exception(result);

            try
            {
                // The parent's ID, or null if converting it throws ArgumentException.
                return processInformation.InheritedFromUniqueProcessId.ToInt32();
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
