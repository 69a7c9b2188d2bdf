using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using SOLBETEC.Service.Utilities;
using ValvaTec.Communication;

namespace SOLBETEC.Service.Commands
{
	internal static class EnsureSingleServiceInstance
	{
		/// <summary>
		/// Returns a handle whose disposal releases and disposes the mutex; it is returned both
		/// when this copy took the mutex and after other copies were killed.
		/// </summary>
		public static async Task<IDisposable> RunAsync()
		{
			Mutex singleInstanceMutex = new Mutex(false, System.Windows.Forms.Application.CompanyName);
			IDisposable mutexDisposable = Disposable.Create(() =>
			{
				try
				{
					// ReleaseMutex throws if this thread does not own the mutex, which the catch
					// absorbs; Dispose runs either way.
					singleInstanceMutex.ReleaseMutex();
				}
				catch { }
				singleInstanceMutex.Dispose();
			});

			bool otherInstanceHasMutex = false;
			try
			{
				// A zero timeout makes this a non-blocking probe; false means another process
				// holds the mutex.
				otherInstanceHasMutex = !singleInstanceMutex.WaitOne(0, false);
			}
			catch (AbandonedMutexException)
			{
				// Previous instance closed or crashed without releasing the mutex. Ignore this exception
			}

			// Mono's named mutexes are local to one process, so there another copy is found by its
			// process name.
			if (IsMono)
			{
				using (Process currentProcess = Process.GetCurrentProcess())
				{
					Process[] processes = GetProcessesByName(currentProcess.ProcessName);
					otherInstanceHasMutex = processes.Any(process => process.Id != currentProcess.Id);
					Array.ForEach(processes, process => process.Dispose());
				}
			}

			if (!otherInstanceHasMutex)
			{
				return mutexDisposable;
			}

			using (Process currentProcess = Process.GetCurrentProcess())
			{
				// Kill all background and tray processes
				Task[] killTasks = GetProcessesByName(currentProcess.ProcessName)
					.Concat(GetProcessesByName(Path.GetFileNameWithoutExtension(Data.Paths.Files.ModernServiceExecutable)))
					.Select(process =>
					{
						// GetProcessesByName also returns this process, so it is only disposed
						// here and never killed.
						if (process.Id == currentProcess.Id)
						{
							process.Dispose();
							return null;
						}

						return process.SafeKillAndDisposeAsync();
					})
					.Where(task => task != null)
					.ToArray();

				// Waits until every other copy is gone before returning, so the caller starts with
				// no competing instance.
				await Task.WhenAll(killTasks).ConfigureAwait(false);
			}

			// The killed copies no longer hold the mutex, so this copy takes it now.
			try
			{
				singleInstanceMutex.WaitOne(0, false);
			}
			catch (AbandonedMutexException)
			{
				// A killed copy left the mutex abandoned; this copy owns it now.
			}

			return mutexDisposable;
		}

		private static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;

		/// <summary>
		/// Mono names the processes it runs after itself, so there a process is found by the program
		/// that the first arguments of its command line name.
		/// </summary>
		private static Process[] GetProcessesByName(string name)
		{
			if (!IsMono)
			{
				return Process.GetProcessesByName(name);
			}

			return Directory.GetDirectories("/proc")
				.Select(Path.GetFileName)
				.Where(id => id.All(char.IsDigit))
				.Select(id =>
				{
					try
					{
						bool isMatch = File.ReadAllText(Path.Combine("/proc", id, "cmdline")).Split('\0').Take(3)
							.Any(argument => string.Equals(Path.GetFileNameWithoutExtension(argument), name, StringComparison.OrdinalIgnoreCase));
						return isMatch ? Process.GetProcessById(int.Parse(id)) : null;
					}
					catch
					{
						return null;
					}
				})
				.Where(process => process != null)
				.ToArray();
		}
	}
}
