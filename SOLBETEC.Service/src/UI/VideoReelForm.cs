/*
 * Hosts a borderless, maximized Chromium browser window for the video reel, kept as a single
 * static instance. StartAsync creates or restores that instance on the UI thread, hands it to
 * StationUiInteropSystem and only then shows it. StopAsync closes and disposes the form and clears
 * the interop system's reference. The browser opens a URL taken from launch arguments and uses
 * custom context-menu and request handlers.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using NLog;
using SOLBETEC.Service.Data;
using SOLBETEC.Service.Systems;
using SOLBETEC.Service.Systems.StationUI;
using SOLBETEC.Service.Utilities;

namespace SOLBETEC.Service.UI
{
    internal sealed class VideoReelForm : Form
    {
        public static VideoReelForm Instance { get; private set; }

        public readonly ChromiumWebBrowser Browser;

        private IContainer _components;
        private Panel _browserPanel;

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The constructor is private so forms are made only through StartAsync, which keeps
        /// Instance as the one live form.
        /// </summary>
        private VideoReelForm()
        {
            InitializeComponent();

            Browser = new ChromiumWebBrowser(LaunchArguments.Strings[LaunchArguments.StringArgument.VideoReelUrlPrefix])
            {
                Dock = DockStyle.Fill,
                MenuHandler = new VideoReelContextMenuHandler(),
                RequestHandler = new StationUiRequestHandler()
            };

            _browserPanel.Controls.Add(Browser);
            // Both handlers are static and are detached again in OnFormClosing.
            Browser.LoadingStateChanged += OnBrowserLoadingStateChanged;
            Browser.LoadError += OnLoadError;
        }

        public static async Task StartAsync()
        {
            ApplicationContext.Instance.RunOnUiContext(() =>
            {
                if (Instance != null)
                {
                    Instance.WindowState = FormWindowState.Normal;
                    Instance.Activate();
                    return;
                }

                Instance = new VideoReelForm();
                // CreateHandle makes the window handle exist before the interop system receives
                // the form, while the form stays hidden until the later Show.
                Instance.CreateHandle();
            });

            // This line also runs when an existing instance was only restored, so the interop
            // system receives the same form again.
            await Singleton<StationUiInteropSystem>.Instance.SetVideoReelFormAsync(Instance).ConfigureAwait(false);
            // The null check covers the case where StopAsync cleared Instance between the two UI
            // calls.
            ApplicationContext.Instance.RunOnUiContext(() => Instance?.Show());
        }

        public static Task StopAsync()
        {
            ApplicationContext.Instance.RunOnUiContext(() =>
            {
                Instance?.Close();
                Instance?.Dispose();
                Instance = null;
            });

            // Passing null clears the interop system's reference after the form has been disposed
            // on the UI thread.
            return Singleton<StationUiInteropSystem>.Instance.SetVideoReelFormAsync(null);
        }

        protected override void OnFormClosing(FormClosingEventArgs eventArgs)
        {
            // The handlers are removed before closing so the closing browser no longer logs errors
            // or opens dev tools.
            Browser.LoadError -= OnLoadError;
            Browser.LoadingStateChanged -= OnBrowserLoadingStateChanged;
            base.OnFormClosing(eventArgs);
        }

        private static void OnBrowserLoadingStateChanged(object sender, LoadingStateChangedEventArgs eventArgs)
        {
            // Dev tools open each time a load finishes, but only when the launch toggle is set.
            if (!eventArgs.IsLoading && LaunchArguments.Toggles[LaunchArguments.ToggleArgument.ShowCefDevTools])
            {
                eventArgs.Browser.ShowDevTools();
            }
        }

        private static void OnLoadError(object sender, LoadErrorEventArgs eventArgs)
        {
            _logger.Error($"{eventArgs.ErrorText} ({eventArgs.ErrorCode})\n{eventArgs.Frame.Name} at {eventArgs.FailedUrl}");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _components != null)
            {
                _components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(VideoReelForm));
            _browserPanel = new Panel();
            SuspendLayout();
            // 
            // browserPanel
            // 
            _browserPanel.Dock = DockStyle.Fill;
            _browserPanel.Location = new System.Drawing.Point(0, 0);
            _browserPanel.Name = "browserPanel";
            _browserPanel.Size = new System.Drawing.Size(1054, 564);
            _browserPanel.TabIndex = 0;
            // 
            // VideoReelForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1054, 564);
            ControlBox = false;
            Controls.Add(_browserPanel);
            FormBorderStyle = FormBorderStyle.None;
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "VideoReelForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Video Reel";
            WindowState = FormWindowState.Maximized;
            ResumeLayout(false);
        }
    }
}
