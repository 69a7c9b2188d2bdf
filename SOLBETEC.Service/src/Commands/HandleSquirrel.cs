using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using NLog;
using Squirrel;
using static SOLBETEC.Service.Data.Paths;
using SOLBETEC.Service.Systems;
using SOLBETEC.Service.Utilities;

namespace SOLBETEC.Service.Commands
{
	internal static class HandleSquirrel
	{
		#region Private static fields

		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

		#endregion

		#region External methods

		[DllImport("shell32.dll", SetLastError = true)]
		private static extern void SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string appId);

		#endregion

		#region Public methods

		public static void SetUp()
		{
			// get executable name
			Assembly assembly = Assembly.GetExecutingAssembly();
			string executablePath = assembly.Location;
			string executableNameWithExtension = Path.GetFileName(executablePath);
			string executableNameWithoutExtension = Path.GetFileNameWithoutExtension(executablePath);

			// set explicit process user model app ID for correct Windows notification area and title bar behavior
			try
			{
				string buildNameAttribute = assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
				// Spaces are stripped from both the product name and the executable name, so "My
				// App" and "My Service" become "com.squirrel.MyApp.MyService". This must match the
				// ID used on the Squirrel-created shortcuts.
				string processUserModelAppID = "com.squirrel." + buildNameAttribute.Replace(" ", string.Empty) + "." + executableNameWithoutExtension.Replace(" ", string.Empty);
				SetCurrentProcessExplicitAppUserModelID(processUserModelAppID);
				_logger.Info("Set the explicit app user model ID for the current process to {0}.", processUserModelAppID);
			}
			catch (Exception exception)
			{
				_logger.Error(exception, "Tried setting the explicit app user model ID for the current process.");
			}

			// rename default resources (necessary for standalone content to work within our shortcut context)
			try
			{
				// A second run throws because the source file is already gone. If the first move
				// throws, the second move is skipped too.
				File.Move(Path.Combine(Directories.Included.SkylineLauncher, "LauncherSkyline_Data", "Resources", "unity_default_resources"), Path.Combine(Directories.Included.SkylineLauncher, "LauncherSkyline_Data", "Resources", "unity default resources"));
				File.Move(Path.Combine(Directories.Included.StandaloneTutorial, "Tutorial_Data", "Resources", "unity_default_resources"), Path.Combine(Directories.Included.StandaloneTutorial, "Tutorial_Data", "Resources", "unity default resources"));
			}
			catch
			{
				// no need to log, since this will happen whenever it gets applied a second time
			}

			// handle individual Squirrel events
			try
			{
				// Disposed only after HandleEvents returns, so every callback below can use
				// updateManager.
				using (var updateManager = new UpdateManager(String.Empty))
				{
					// create or update executable shortcuts
					void onCreate(bool isUpdating)
					{
						try
						{
							// With isUpdating true, shortcuts are refreshed in place rather than
							// created again.
							updateManager.CreateShortcutsForExecutable(executableNameWithExtension, ShortcutLocation.StartMenu | ShortcutLocation.Desktop | ShortcutLocation.Startup, isUpdating);
							_logger.Info("{0} all shortcuts.", isUpdating ? "Updated" : "Created");
						}
						catch (Exception exception)
						{
							_logger.Error(exception, "Tried {0} all shortcuts..", isUpdating ? "updating" : "creating");
						}
					}

					// Each callback runs only when Squirrel launched the process with the matching
					// event argument. On a normal launch none of them fire.
					SquirrelAwareApp.HandleEvents(
						onFirstRun: () =>
						{
							_logger.Info("The app is running for the first time after this version was installed.");
						},
						onInitialInstall: version =>
						{
							_logger.Info("The app was installed for the first time.");
							onCreate(false);
						},
						onAppUpdate: version =>
						{
							_logger.Info("The app updated to a new version.");
							onCreate(true);

							// in version 4.1.0 we changed source of truth for content information to server & disabled CEF caching by default
							var browserCacheResetVersion = new Version(4, 1, 0, 0);
							// Only updates to 4.1.0 or older clear the browser cache. A newer
							// target version returns early and keeps the cache.
							if (version > browserCacheResetVersion)
							{
								return;
							}
							// delete browser cache folder to clean up potentially invalid cached content information
							try
							{
								Directory.Delete(Directories.Data.Caches.Browser, true);
								_logger.Info(string.Format("Deleted the browse cache as part of the update to {0}.", browserCacheResetVersion));
							}
							catch (Exception exception)
							{
								_logger.Error(exception, String.Format("Tried to delete the browser cache as part of the update to {0}.", browserCacheResetVersion));
							}
						},
						onAppObsoleted: version =>
						{
							_logger.Info("The app is no longer running the latest version after a newer version was installed.");
						},
						onAppUninstall: version =>
						{
							_logger.Info("The app is uninstalling.");

							// Holds the single-instance guard for the whole uninstall, so a
							// running service can't write data while it is being removed.
							using (EnsureSingleServiceInstance.RunAsync().GetAwaiter().GetResult())
							{
								// remove executable shortcuts
								try
								{
									// AppRoot is removed here but was never created in onCreate.
									// Listing it only makes sure a shortcut in that location is
									// cleaned up too.
									updateManager.RemoveShortcutsForExecutable(executableNameWithExtension, ShortcutLocation.StartMenu | ShortcutLocation.Desktop | ShortcutLocation.Startup | ShortcutLocation.AppRoot);
									_logger.Info("Removed all executable shortcuts.");
								}
								catch (Exception exception)
								{
									_logger.Error(exception, "Tried removing all executable shortcuts.");
								}

								// remove content shortcuts
								try
								{
									if (Directory.Exists(ShortcutSystem.ShortcutFolderPath))
									{
										Directory.Delete(ShortcutSystem.ShortcutFolderPath, true);
										_logger.Info("Removed all content shortcuts.");
									}
								}
								catch (Exception exception)
								{
									_logger.Error(exception, "Tried removing all content shortcuts.");
								}

								// remove all Content Distribution System content
								try
								{
									Singleton<Systems.ContentDistribution.ContentDistributionSystem>.Instance.ForceUninstallAllContentAndInstallLocationsAsync().GetAwaiter().GetResult();
								}
								catch (Exception exception)
								{
									_logger.Error(exception, "Tried removing all CDS content.");
								}

								// try to delete station for content-only station, if pairing code was provided
								var organization = ServiceSystem.Communication.GetAsync<ValvaTec.Communication.Data.Models.Organization>().GetAwaiter().GetResult();
								// The null check is needed because organization may be null. In
								// that case the station is not deleted.
								if (organization?.HasAccessToContentOnly == true)
								{
									try
									{
										ServiceSystem.Communication.DeleteStationAsync().GetAwaiter().GetResult();
									}
									catch (Exception exception)
									{
										_logger.Error(exception, "Tried deleting the station.");
									}
								}

								// remove Communication System data (do this before _logger.Shutdown, since this will try to log the deletion to the player log file!)
								try
								{
									// This step must run before LogManager.Shutdown, because the
									// deletion logs to the player log file.
									ServiceSystem.Communication.DeleteAllDataAsync().GetAwaiter().GetResult();
								}
								catch (Exception exception)
								{
									_logger.Error(exception, "Tried removing all Communication content.");
								}

								// to allow for cleanup of log files below, shutdown logger
								LogManager.Shutdown();

								// remove data path folder (do this last for it to contain all right-most data we saved)
								try
								{
									// This step must stay last. It also removes the log files,
									// which are only unlocked once the logger is shut down.
									Directory.Delete(Directories.Data.Root, recursive: true);
								}
								catch
								{
									// no need to log, since we can't log that we couldn't log to the file!
								}
							}
						}
					);
				}
			}
			catch (Exception exception)
			{
				// Exceptions thrown inside the callbacks and not caught there end up here. Any
				// callback steps after the failure are skipped.
				_logger.Error(exception, "Tried handling the Squirrel events.");
			}
		}

		#endregion
	}
}
