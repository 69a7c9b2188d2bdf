using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using SOLBETEC.FixedOpenVRInterop.Native;
using SOLBETEC.Service.Systems;
using SOLBETEC.Service.Utilities;

namespace SOLBETEC.Service.Commands
{
	internal static partial class HandleSteamVR
	{
		#region Public statics

		/// <summary>
		/// Unresponsive means at least one vrserver instance is not responding.
		/// </summary>
		internal enum SteamVRState
		{
			NotInstalled,
			NotRunning,
			Running,
			Unresponsive
		}

		#endregion

		#region Private statics

		private const string ProcessNameToObserve = "vrserver";

		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
		private static readonly TimeSpan _connectTimeout = TimeSpan.FromSeconds(15);
		private static readonly TimeSpan _killTimeout = TimeSpan.FromSeconds(10);
		/// <summary>
		/// Replaced on every wait, before its connection check. The transition handler and the
		/// timeout complete whichever source is current.
		/// </summary>
		private static TaskCompletionSource<bool> _openVRConnectionCompletionSource;
		private static Process _observedProcess;

		#endregion

		#region Public events

		public static event Action ObservedProcessExited;

		#endregion

		#region Lifetime

		/// <summary>
		/// Registered once per process, on first use of this class. TrySetResult ignores a source
		/// that has already timed out.
		/// </summary>
		static HandleSteamVR()
		{
			// complete pending connection wait once connected
			Singleton<OpenVRSystem>.Instance.StateMachine.OnTransitioned(transition =>
			{
				if (transition.Destination == OpenVRSystem.State.Connected)
				{
					_openVRConnectionCompletionSource?.TrySetResult(true);
				}
			});
		}

		#endregion

		#region Public methods

		public static SteamVRState GetState()
		{
			// check if installed
			if (!OpenVR.IsRuntimeInstalled())
			{
				return SteamVRState.NotInstalled;
			}

			try
			{
				// get currently running instances
				var instances = Process.GetProcessesByName(ProcessNameToObserve);
				if (instances.Length == 0)
				{
					return SteamVRState.NotRunning;
				}

				// check if running, and dispose of process
				var running = instances.All(process => process.Responding);
				foreach (var instance in instances)
				{
					instance.Dispose();
				}

				// return translated running state
				return running ? SteamVRState.Running : SteamVRState.Unresponsive;
			}
			catch (Exception exception)
			{
				_logger.Error(exception, "Tried getting the SteamVR state.");
				// Any failure while querying is reported as NotRunning rather than thrown.
				return SteamVRState.NotRunning;
			}
		}

		public static async Task<bool> StartAsync()
		{
			// check if installed
			if (!OpenVR.IsRuntimeInstalled())
			{
				_logger.Error("Can't start SteamVR because it isn't installed.");
				return false;
			}

			// first try to start SteamVR via the expected Steam URL
			await new ProcessStartInfo("steam://run/250820/").SafeStartAndDisposeAsync().ConfigureAwait(continueOnCapturedContext: false);

			// wait for connection to Valve's API
			if (await WaitForOpenVRConnectionAsync().ConfigureAwait(continueOnCapturedContext: false))
			{
				_logger.Info("Successfully started SteamVR via the Steam URL.");
				return true;
			}

			// if not connected at this point, then fallback to trying to start via the startup executable
			_logger.Warn("Failed to connect to SteamVR after starting it via the Steam URL. Falling back to start via the startup executable.");
			var steamVrRootPath = OpenVR.RuntimePath();

			// check if file exists
			var executablePath = Path.Combine(steamVrRootPath, "bin/win64/vrstartup.exe");
			if (!File.Exists(executablePath))
			{
				_logger.Error("Can't start SteamVR because the startup executable wasn't found at '{0}'.", executablePath);
				return false;
			}

			// start!
			var processId = await new ProcessStartInfo(executablePath)
			{
				WorkingDirectory = steamVrRootPath
			}.SafeStartAndDisposeAsync().ConfigureAwait(continueOnCapturedContext: false);
			// Zero or a negative ID means the process could not be started.
			if (processId <= 0)
			{
				_logger.Error("Can't start SteamVR because starting the process failed.");
				return false;
			}

			// wait for connection to Valve's API
			if (await WaitForOpenVRConnectionAsync().ConfigureAwait(continueOnCapturedContext: false))
			{
				_logger.Info("Successfully started SteamVR via the startup executable.");
				return true;
			}
			_logger.Error("Failed to connect to SteamVR after starting it via the startup executable.");
			return false;
		}

		public static async Task<bool> StopAsync()
		{
			// check if installed
			if (!OpenVR.IsRuntimeInstalled())
			{
				_logger.Error("Can't stop any SteamVR processes because SteamVR isn't installed.");
				return false;
			}

			// try sending quit commands, and wait for 10s before killing
			try
			{
				// first send the quit command through the monitor (might not be running)
				await new ProcessStartInfo("vrmonitor://quit").SafeStartAndDisposeAsync().ConfigureAwait(continueOnCapturedContext: false);

				// then kill all SteamVR processes
				await Task.WhenAll(
					Directory.GetFiles(Path.Combine(OpenVR.RuntimePath(), "bin/"), "*.exe", SearchOption.AllDirectories)
						.SelectMany(filePath => Process.GetProcessesByName(Path.GetFileNameWithoutExtension(filePath)))
						.Select(process => process.SafeKillAndDisposeAsync(_killTimeout))
				).ConfigureAwait(continueOnCapturedContext: false);

				// done!
				_logger.Info("Successfully stopped all SteamVR processes.");
				return true;
			}
			catch (Exception exception)
			{
				_logger.Error(exception, "Tried stopping all SteamVR processes.");
				return false;
			}
		}

		public static void StartListening()
		{
			// Drops any previous process and its handler, so the event is never raised twice.
			StopListening();
			try
			{
				_observedProcess = ProcessExtensions.GetFirstProcessByNameAndDisposeOthers(ProcessNameToObserve);
				if (_observedProcess == null)
				{
					return;
				}
				_observedProcess.Exited += OnProcessToObserveExited;
				// Exited is only raised after EnableRaisingEvents is set to true.
				_observedProcess.EnableRaisingEvents = true;

				// depending on timing, the observed process might send onExit before we are able to add the event handler (see https://docs.microsoft.com/en-us/dotnet/api/system.diagnostics.process.hasexited?view=netframework-4.7.2#System_Diagnostics_Process_HasExited)
				if (_observedProcess.HasExited)
				{
					// Covers a process that exited before the handler was attached. StopListening
					// can then run twice, which is harmless because it returns early on null.
					OnProcessToObserveExited(_observedProcess, EventArgs.Empty);
				}
			}
			catch
			{
				// do nothing, most likely no such process currently exists
			}
		}
		public static void StopListening()
		{
			if (_observedProcess == null)
			{
				return;
			}
			_observedProcess.Exited -= OnProcessToObserveExited;
			_observedProcess.Dispose();
			_observedProcess = null;
		}

		#endregion

		#region Private static methods

		private static Task<bool> WaitForOpenVRConnectionAsync()
		{
			// attach listener for connection before the check, so a connection made in between is not missed
			_openVRConnectionCompletionSource = new TaskCompletionSource<bool>();

			// quickly return if connected
			if (Singleton<OpenVRSystem>.Instance.StateMachine.IsInState(OpenVRSystem.State.Connected))
			{
				return Task.FromResult(true);
			}

			// wait for connection to Valve's API
			var cancellationTokenSource = new CancellationTokenSource(_connectTimeout);
			var cancellationToken = cancellationTokenSource.Token;

			// if the timeout is reached before Valve acknowledges our request, then that probably means that it's just not going to happen.
			cancellationToken.Register(() =>
			{
				// On timeout the result is false rather than cancelled, so callers get false and
				// no exception.
				_openVRConnectionCompletionSource?.TrySetResult(false);
			});

			// using ContinueWith here instead of just awaiting for .Task, b/c if an exception is thrown we want to clean-up first
			_logger.Info("Waiting to connect to SteamVR...");
			// Disposing here stops the timer from firing after completion. task.Result rethrows
			// any fault, wrapped in AggregateException.
			return _openVRConnectionCompletionSource.Task.ContinueWith(task =>
			{
				cancellationTokenSource.Dispose();
				return task.Result;
			});
		}

		private static void OnProcessToObserveExited(object sender, EventArgs eventArgs)
		{
			ObservedProcessExited?.Invoke();
			StopListening();
		}

		#endregion
	}
}
