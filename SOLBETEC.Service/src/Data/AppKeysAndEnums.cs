namespace SOLBETEC.Service.Data
{
    internal static class AppKeys
    {
        public const string DashboardHelper = "solbetec.DashboardHelper";
    }

    internal enum LaunchResult
    {
        /// <summary>
        /// The app was (most likely) launched by this background service.
        /// </summary>
        Started,

        /// <summary>
        /// The app was already considered running at the time of starting.
        /// </summary>
        AlreadyRunning,

        /// <summary>
        /// The app was not found in the cloud library database.
        /// </summary>
        IdUnknown,

        /// <summary>
        /// Starting SteamVR failed.
        /// </summary>
        StartingSteamVRFailed,

        /// <summary>
        /// All app launch methods failed.
        /// </summary>
        AllLaunchMethodsFailed,

        /// <summary>
        /// Another app was attempted to be launched during this app's launch.
        /// </summary>
        AnotherAppStartRequested,

        /// <summary>
        /// The app did not get detected as running before reaching app timeout.
        /// </summary>
        TimedOut,

        /// <summary>
        /// SceneAppSystem is not running to launch the app.
        /// </summary>
        SceneAppSystemStopped,

        /// <summary>
        /// The installed build of the app is not in the specified restriction.
        /// </summary>
        InstalledBranchNotInRestrictions,

        /// <summary>
        /// Launching cancelled externally.
        /// </summary>
        Canceled
    }

    internal enum PageConfiguration
    {
        /// <summary>
        /// Used for the default state.
        /// </summary>
        Regular,

        /// <summary>
        /// Used for on browsers in the FilterDropDownPanel and other panels to send web app info.
        /// </summary>
        Editing
    }

    internal enum PanelUsage
    {
        /// <summary>
        /// Redirect to the dashboard if the browser is closed.
        /// </summary>
        Global,

        /// <summary>
        /// Used for on the left and right dashboards.
        /// </summary>
        Dashboard,

        Launcher
    }
}
