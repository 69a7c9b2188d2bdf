/*
 * Central table of the directories and files the service reads from and writes to, all built once
 * as static readonly strings. Included paths sit beside the executing assembly under "Assets";
 * data paths sit under the user's roaming application data folder in a folder named after the
 * application's company name. Each nested class initializes its fields on first use, in the order
 * they are written.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace SOLBETEC.Service.Data
{
    internal static class Paths
    {
        public static class Directories
        {
            /// <summary>
            /// Inside Directories, "Data" resolves to the nested Data class, so this holds the
            /// per-user data root.
            /// </summary>
            public static readonly string[] AllWrittenTo =
                new[]
                {
                    Data.Root
                };

            public static class Included
            {
                /// <summary>
                /// Root and the paths after it depend on this field, so it must stay first; with
                /// reversed order Path.Combine would receive null and throw.
                /// </summary>
                public static readonly string Service = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                public static readonly string Root = Path.Combine(Service, "Assets");

                public static readonly string Launcher = Path.Combine(Root, "Launcher");
                public static readonly string SkylineLauncher = Path.Combine(Root, "LauncherSkyline");
                public static readonly string StandaloneTutorial = Path.Combine(Root, "StandaloneTutorial");
            }

            public static class Data
            {
                /// <summary>
                /// With roaming folder R and company name C this is R\C, so Logs becomes R\C\Logs.
                /// </summary>
                public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                                                  Application.CompanyName);

                public static readonly string Content = Path.Combine(Root, "Content");

                public static readonly string Settings = Path.Combine(Root, "Settings");

                public static readonly string Logs = Path.Combine(Root, "Logs");

                public static class Caches
                {
                    /// <summary>
                    /// "Data" here again resolves to the enclosing Directories.Data class, so
                    /// caches live under its root in a "Caches" folder.
                    /// </summary>
                    private static readonly string _root = Path.Combine(Data.Root, "Caches");

                    public static readonly string Browser = Path.Combine(_root, "Browser");
                    public static readonly string Banners = Path.Combine(_root, "Banners");
                    public static readonly string Files = Path.Combine(_root, "Files");
                    public static readonly string Content = Path.Combine(_root, "Content");
                }
            }
        }

        public static class Files
        {
            /// <summary>
            /// The files under Files are resolved against the included assets root, so they only
            /// exist where those assets ship beside the service.
            /// </summary>
            public static readonly string DashboardHelper =
                Path.Combine(Paths.Directories.Included.Root, "DashboardHelper", "DashboardHelper.exe");

            public static readonly string WindowsMixedRealitySupportExecutable =
                Path.Combine(Paths.Directories.Included.Root, "WindowsMixedRealitySupport",
                             "WindowsMixedRealitySupport.exe");

            public static readonly string ContentDistributionCli =
                Path.Combine(Paths.Directories.Included.Root, "valvatec-cli.exe");

            public static readonly string DashboardFadeBackgroundImage =
                Path.Combine(Paths.Directories.Included.Root, "Images", "dashboard_fade_background.png");

            public static readonly string ModernServiceExecutable =
                Path.Combine(Paths.Directories.Included.Root, "ValvaTec.Windows.exe");

            public static class Settings
            {
                public static readonly string Panel = Path.Combine(Paths.Directories.Data.Settings, "PanelSettings.json");
                public static readonly string Manifest = Path.Combine(Paths.Directories.Data.Settings, "Manifest.vrmanifest");
                /// <summary>
                /// Unlike the other two settings files, this one sits directly in the data root
                /// rather than the Settings folder.
                /// </summary>
                public static readonly string Authentication = Path.Combine(Paths.Directories.Data.Root, "auth.json");
            }

            public static class Logs
            {
                /// <summary>
                /// The current session log; the logging setup archives it into the same Logs
                /// folder.
                /// </summary>
                public static readonly string CurrentSession = Path.Combine(Paths.Directories.Data.Logs, "CurrentSession.log");
                public static readonly string CefSharp = Path.Combine(Paths.Directories.Data.Logs, "CefSharp.log");
            }
        }
    }
}
