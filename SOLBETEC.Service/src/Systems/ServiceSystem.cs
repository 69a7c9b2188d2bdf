/*
 * Runs the service's top-level lifecycle. Start leads to a check that every directory the service
 * writes to is writable. Once the check passes, Running opens the communication connection in the
 * background and starts each other discovered system in turn. Stop leaves Running: it stops those
 * systems, cancels and awaits the connection, and disposes the per-run service created on entry.
 * SetUpConnectionsToOtherSystems has to run before start, because it fills the system list. Quit,
 * restart, app exit and OS suspend or resume all go through StartAsync or StopAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Stateless;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using NLog.Extensions.Logging;
using SOLBETEC.Service.Commands;
using SOLBETEC.Service.Data;
using static SOLBETEC.Service.Data.Paths;
using SOLBETEC.Service.Services;
using SOLBETEC.Service.Utilities;
using ValvaTec.Communication;
using ValvaTec.Communication.Data.Models;
using Squirrel;

namespace SOLBETEC.Service.Systems
{
    internal sealed partial class ServiceSystem : System<ServiceSystem.State, ServiceSystem.Trigger, ServiceSystem>
    {
        public enum State
        {
            Unstarted,
            WaitingForFileSystemPermissions,
            Running,
        }

        public enum Trigger
        {
            Start,
            FileSystemPermissionsSuccess,
            FileSystemPermissionsRetry,
            StationDataIssue,
            StationDataSuccess,
            Stop,
        }

        /// <summary>
        /// Shared by other systems, for example the overlay system reads the organization and
        /// station through it.
        /// </summary>
        public static readonly ICommunication Communication;

        /// <summary>
        /// Null until SetUpConnectionsToOtherSystems fills it, so Running must not be entered
        /// before then.
        /// </summary>
        private static IReadOnlyCollection<ISystem> _systems;
        /// <summary>
        /// The background connect task, awaited when Running exits so that its failure is logged.
        /// </summary>
        private Task _communicationStartTask;
        /// <summary>
        /// Set on entry to Running and cleared on exit, so it is non-null only while running.
        /// </summary>
        private MixCastService _mixCastService;
    
        /// <summary>
        /// The settings folder must exist before Data.db is opened inside it. The GraphQL endpoint
        /// is the ApiUrlPrefix argument, which a review argument moves to staging.
        /// </summary>
        static ServiceSystem()
        {
            Directory.CreateDirectory(Paths.Directories.Data.Settings);

            Communication = new Communication(new NLogLoggerFactory(),
                                              new Microsoft.Extensions.FileProviders.Physical.PhysicalFileInfo(new FileInfo(Path.Combine(Paths.Directories.Data.Settings, "Data.db"))))
                            {
                                // The appended slash makes relative paths resolve under the prefix
                                // instead of replacing its last path segment.
                                ApiConfiguration = new ApiConfiguration(new Uri(LaunchArguments.Strings[LaunchArguments.StringArgument.ApiUrlPrefix] + "/")),
                            };
        }

        private ServiceSystem() : base(new StateMachine<State, Trigger>(State.Unstarted), Trigger.Stop)
        {
            StateMachine.Configure(State.Unstarted)
                        .Ignore(Trigger.FileSystemPermissionsRetry)
                        .Ignore(Trigger.StationDataIssue)
                        .Ignore(Trigger.StationDataSuccess)
                        .Ignore(Trigger.Stop)
                        .Permit(Trigger.Start, State.WaitingForFileSystemPermissions);
            // Reentry exits and enters the state again, so each retry reruns the permission check.
            // Stop while waiting returns to Unstarted.
            StateMachine.Configure(State.WaitingForFileSystemPermissions)
                        .Ignore(Trigger.StationDataIssue)
                        .Ignore(Trigger.StationDataSuccess)
                        .PermitReentry(Trigger.FileSystemPermissionsRetry)
                        .Permit(Trigger.Stop, State.Unstarted)
                        .Permit(Trigger.FileSystemPermissionsSuccess, State.Running)
                        .OnEntryAsync(CheckFileSystemPermissionsAsync,
                                      "Checks whether the various used directories are accessible and asks the user to retry or cancel.");
            // One token source per run, captured by both the entry and the exit action of Running.
            CancellationTokenSource communicationCancellationTokenSource = null;
            StateMachine.Configure(State.Running)
                        .Ignore(Trigger.StationDataSuccess)
                        .Permit(Trigger.Stop, State.Unstarted)
                        .OnEntryAsync(async () =>
                                      {
                                          communicationCancellationTokenSource = new CancellationTokenSource();
                                          // Task.Run lets the connection proceed while the systems
                                          // start. Each system is awaited in list order, and a
                                          // system that fails to start logs the failure in its own
                                          // StartAsync without stopping the rest.
                                          _communicationStartTask = Task.Run(() => Communication.ConnectAsync(communicationCancellationTokenSource.Token));
                                          foreach (var system in _systems)
                                          {
                                              await system.StartAsync().ConfigureAwait(false);
                                          }
                                      },
                                      "Starts all other systems.")
                        .OnEntry(() => _mixCastService = new MixCastService(), "Creates the MixCast service.")
                        .OnExit(() =>
                                      {
                                          _mixCastService.Dispose();
                                          _mixCastService = null;
                                      },
                                      "Disposes the MixCast service.")
                        .OnExitAsync(async () =>
                                     {
                                         // Systems stop before the connection is cancelled, while
                                         // they can still use it.
                                         foreach (var system in _systems)
                                         {
                                             await system.StopAsync().ConfigureAwait(false);
                                         }
                                         communicationCancellationTokenSource?.Cancel();
                                         communicationCancellationTokenSource?.Dispose();
                                         communicationCancellationTokenSource = null;
                                         try
                                         {
                                             // When the connect task ends by cancellation, this
                                             // await throws and DisconnectAsync is skipped; any
                                             // other failure is logged.
                                             await _communicationStartTask.ConfigureAwait(false);
                                             await Communication.DisconnectAsync().ConfigureAwait(false);
                                         }
                                         catch (OperationCanceledException)
                                         {
                                         }
                                         catch (Exception e)
                                         {
                                             Logger.Error(e, "Tried stopping the Communication library.");
                                         }
                                     },
                                     "Stops all the other systems.");

            System.Windows.Forms.Application.ApplicationExit += OnApplicationExit;
            try
            {
                // If the subscription throws, the failure is logged and the service runs without
                // suspend and resume handling.
                SystemEvents.PowerModeChanged += OnPowerModeChanged;
            }
            catch (Exception e)
            {
                Logger.Error(e, "Tried to subscribe to the OS power mode change event.");
            }
        }

        public override void SetUpConnectionsToOtherSystems()
        {
            base.SetUpConnectionsToOtherSystems();

            // Every singleton exists before the list is built. The list excludes this system so
            // that Running does not start or stop itself.
            DiscoverTypes.CreateAllSingletons();
            _systems = DiscoverTypes.GetAllSystems().Except(new[]{ Singleton<ServiceSystem>.Instance }).ToArray();

            // Adds an entry action to OpenVR's Connected state. Hardware info is fetched only
            // while it is still null, so only once per process.
            Singleton<OpenVRSystem>.Instance.StateMachine.Configure(OpenVRSystem.State.Connected).OnEntryAsync(async () =>
            {
                var dataStore = Singleton<DataStore>.Instance;
                if (dataStore.HardwareInfo != null)
                {
                    return;
                }

                dataStore.HardwareInfo = await GetHardwareInfo.RunAsync().ConfigureAwait(false);
            }, "Gets, sets and sends hardware info.");

            // Booking changes reach the per-run service only while it exists; a non-null booking
            // marks the session active.
            Singleton<DataStore>.Instance.PropertyChanged += async (sender, args) =>
            {
                if (args.PropertyName == nameof(DataStore.BookingInfo) && _mixCastService != null)
                {
                    await _mixCastService.SetSessionActiveAsync(Singleton<DataStore>.Instance.BookingInfo != null)
                                         .ConfigureAwait(false);
                }
            };
        }

        public async Task QuitAsync()
        {
            var squirrelSystem = Singleton<SquirrelSystem>.Instance;

            // A declined shutdown request leaves everything running.
            if (!await squirrelSystem.RequestShutdownAsync().ConfigureAwait(false))
            {
                return;
            }

            // Unsubscribing first keeps the ApplicationExit handler from calling StopAsync a
            // second time.
            System.Windows.Forms.Application.ApplicationExit -= OnApplicationExit;
            await StopAsync().ConfigureAwait(false);
            // Mono ends only the calling thread's message loop, so the exit runs on the UI thread;
            // there Exit also gives up while the main form is not yet disposed, so the context's
            // loop is ended as well.
            UI.ApplicationContext.Instance.RunOnUiContext(() =>
            {
                System.Windows.Forms.Application.Exit();
                UI.ApplicationContext.Instance.ExitThread();
            });
        }

        /// <summary>
        /// Rebuilds the current command line, minus the first argument, and schedules the app to
        /// start again with it once this process exits, then quits.
        /// </summary>
        public async Task RestartAsync(string additionalCommandLineArguments = "")
        {
            var squirrelSystem = Singleton<SquirrelSystem>.Instance;

            if (!await squirrelSystem.RequestShutdownAsync().ConfigureAwait(false))
            {
                return;
            }

            var clearBrowserCacheArgument = "-" +LaunchArguments.ToggleArgument.ClearBrowserCache;
            var restartArguments = string.Join(" ",
                                               Environment.GetCommandLineArgs()
                                                          .Skip(1)
                                                          .Select(arg =>
                                                          {
                                                              // Removes the first case-insensitive occurrence of
                                                              // the toggle inside each argument. An argument that
                                                              // is exactly the toggle becomes an empty string that
                                                              // still gets joined.
                                                              var clearBrowserCacheIndex = arg.IndexOf(clearBrowserCacheArgument, StringComparison.OrdinalIgnoreCase);
                                                              return (clearBrowserCacheIndex != -1 ? arg.Remove(clearBrowserCacheIndex, clearBrowserCacheArgument.Length) : arg);
                                                          })
                                                          .Where(arg => arg.IndexOf("--squirrel", StringComparison.OrdinalIgnoreCase) == -1)
                                                          .Concat(new[]{ additionalCommandLineArguments }));

            Logger.Info("Restarting the app with arguments: {Arguments}", restartArguments);
            await UpdateManager.RestartAppWhenExited(null, restartArguments).ConfigureAwait(false);

            await QuitAsync().ConfigureAwait(false);
        }

        protected override Task DoStartAsync()
        {
            return StateMachine.FireAsync(Trigger.Start);
        }

        /// <summary>
        /// On app exit, stops reacting to power events and then stops the system.
        /// </summary>
        private async void OnApplicationExit(object sender, EventArgs args)
        {
            try
            {
                SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            }
            catch (Exception e)
            {
                Logger.Error(e, "Tried to unsubscribe from the OS power mode change event.");
            }
            await StopAsync().ConfigureAwait(false);
        }

        private async void OnPowerModeChanged(object sender, PowerModeChangedEventArgs args)
        {
            switch (args.Mode)
            {
                case PowerModes.Resume:
                    Logger.Info("The OS is resuming from a suspended state. Starting the system.");
                    // A no-op when the system is already running.
                    await StartAsync().ConfigureAwait(false);
                    break;
                case PowerModes.Suspend:
                    Logger.Info("The OS is suspending. Stopping the system.");
                    // Keeps the system awake until stopping finishes, then restores the previous
                    // execution state, even when stopping throws. The state belongs to the thread
                    // that sets it, so one thread of its own sets it, waits and restores it.
                    await Task.Factory.StartNew(() =>
                    {
                        var previousExecutionState = NativeMethods.SetThreadExecutionState(NativeMethods.ExecutionState.Continuous | NativeMethods.ExecutionState.SystemRequired);
                        try
                        {
                            // Blocks this dedicated thread until stopping completes, so the
                            // execution state is held for the whole stop.
                            StopAsync().GetAwaiter().GetResult();
                        }
                        finally
                        {
                            NativeMethods.SetThreadExecutionState(previousExecutionState);
                        }
                    }, TaskCreationOptions.LongRunning).ConfigureAwait(false);
                    break;
            }
        }

        /// <summary>
        /// Checks each written directory by deleting any leftover probe file, creating a new one,
        /// hiding it and deleting it; any exception marks the directory as unwritable.
        /// </summary>
        private async Task CheckFileSystemPermissionsAsync()
        {
            var unwriteableDirectories = new List<string>();

            foreach (var directory in Paths.Directories.AllWrittenTo)
            {
                try
                {
                    var tempFile = Path.Combine(directory, "writecheck");
                    // A leftover probe is hidden, and File.Create throws on an existing hidden
                    // file, so it is deleted first.
                    if (File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                    }
                    File.Create(tempFile).Dispose();
                    File.SetAttributes(tempFile, FileAttributes.Hidden);
                    File.Delete(tempFile);
                }
                catch
                {
                    unwriteableDirectories.Add(directory);
                }
            }

            // With no unwritable directory, including when the list is empty, the success trigger
            // moves the machine to Running from inside this entry action.
            if (unwriteableDirectories.Count == 0)
            {
                await StateMachine.FireAsync(Trigger.FileSystemPermissionsSuccess).ConfigureAwait(false);
                return;
            }

            var unwriteableDirectoriesString = string.Join("\n", unwriteableDirectories);
            Logger.Error("The following directories have file permission issues:\n{0}", unwriteableDirectoriesString);
            // Cancel quits the app; Retry reenters the state and reruns this check.
            if (System.Windows.Forms.MessageBox.Show("Can't write to the following folders. Is the current Windows user permitted to write to these folders without administrative elevation?\r\n\r\n" + unwriteableDirectoriesString,
                                        System.Windows.Forms.Application.CompanyName + " - " + System.Windows.Forms.Application.ProductName,
                                        System.Windows.Forms.MessageBoxButtons.RetryCancel,
                                        System.Windows.Forms.MessageBoxIcon.Hand) == System.Windows.Forms.DialogResult.Cancel)
            {
                await QuitAsync().ConfigureAwait(false);
            }
            else
            {
                await StateMachine.FireAsync(Trigger.FileSystemPermissionsRetry).ConfigureAwait(false);
            }
        }
    }
}
