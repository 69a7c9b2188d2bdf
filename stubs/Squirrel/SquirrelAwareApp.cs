// Working replacement of Squirrel's SquirrelAwareApp, only the members part 005 calls: the install events
// that Squirrel passes as the first command line arguments ("--squirrel-install 1.2.0",
// "--squirrel-updated", "--squirrel-obsolete", "--squirrel-uninstall", "--squirrel-firstrun").
using System;
using System.Collections.Generic;
using System.Linq;

namespace Squirrel
{
	public static class SquirrelAwareApp
	{
		/// <summary>
		/// Runs the callback of the event named by the arguments (the process's own by default). After
		/// install, update, obsolete and uninstall the process exits, with 0, or -1 when the callback threw;
		/// after first run, and without an event, it goes on.
		/// </summary>
		public static void HandleEvents(
			Action<Version> onInitialInstall = null,
			Action<Version> onAppUpdate = null,
			Action<Version> onAppObsoleted = null,
			Action<Version> onAppUninstall = null,
			Action onFirstRun = null,
			string[] arguments = null)
		{
			var args = arguments ?? Environment.GetCommandLineArgs().Skip(1).ToArray();
			if (args.Length == 0)
				return;

			if (string.Equals(args[0], "--squirrel-firstrun", StringComparison.OrdinalIgnoreCase))
			{
				onFirstRun?.Invoke();
				return;
			}

			var callbacks = new Dictionary<string, Action<Version>>(StringComparer.OrdinalIgnoreCase)
			{
				["--squirrel-install"] = onInitialInstall,
				["--squirrel-updated"] = onAppUpdate,
				["--squirrel-obsolete"] = onAppObsoleted,
				["--squirrel-uninstall"] = onAppUninstall
			};
			// Launch arguments may follow the version (-ApiUrlPrefix and the like).
			if (args.Length < 2 || !callbacks.TryGetValue(args[0], out var callback))
				return;

			var exitCode = 0;
			try
			{
				callback?.Invoke(ReleaseEntry.Normalize(Version.Parse(args[1])));
			}
			catch (Exception exception)
			{
				Console.Error.WriteLine("Failed to handle the Squirrel event " + args[0] + ": " + exception);
				exitCode = -1;
			}
			Environment.Exit(exitCode);
		}
	}
}
