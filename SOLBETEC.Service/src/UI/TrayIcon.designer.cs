using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using NLog;
using SOLBETEC.Service.Commands;
using SOLBETEC.Service.Data;
using SOLBETEC.Service.Extensions;
using SOLBETEC.Service.Properties;
using SOLBETEC.Service.Systems;
using SOLBETEC.Service.Utilities;
using ValvaTec.Communication.Data.Models;
using Stateless;

namespace SOLBETEC.Service.UI
{
    internal sealed class TrayIcon
    {
        private PanelEditorForm? _panelEditorForm;

        // ReSharper disable once RedundantTypeArgumentsOfMethod
        public TrayIcon(IContainer container)
        {
            ToolStripMenuItem startHomeAppMenuItem = null!;
            ToolStripMenuItem openOperatorPanelMenuItem = null!;


            void OnTransitionedHandleStartHomeApp(StateMachine<OpenVRSceneAppSystem.State, OpenVRSceneAppSystem.Trigger>.Transition _) => HandleStartHomeApp();
            Task OnChangedHandleStartHomeApp(Station _)
            {
                HandleStartHomeApp();
                return Task.CompletedTask;
            }
            Task OnChangedHandleStartHomeAppFromExperience(Experience _)
            {
                HandleStartHomeApp();
                return Task.CompletedTask;
            }
            async void HandleStartHomeApp()
            {
                var station = await ServiceSystem.Communication.GetAsync<Station>().ConfigureAwait(false);
                var organization = await ServiceSystem.Communication.GetAsync<Organization?>().ConfigureAwait(false);
                var homeApp = station.GetHomeApp();
                var isRunning = Singleton<OpenVRSceneAppSystem>.Instance.CurrentSceneApp == homeApp || (homeApp == Game.VideoReel && VideoReelForm.Instance is not null);
                ApplicationContext.Instance.RunOnUiContext(() =>
                {
                    startHomeAppMenuItem.Visible = !(organization?.HasAccessToContentOnly ?? false) || StationExtensions.GetHomeApp(station) is not null;
                    startHomeAppMenuItem.Enabled = homeApp is not null;
                    startHomeAppMenuItem.Text = homeApp is null ? $"Start Launcher (Disabled)" : $"{(isRunning ? "Restart" : "Start")} {homeApp.Title}";
                });
            }

            startHomeAppMenuItem = new ToolStripMenuItem($"Start {StationExtensions.GetHomeApp(ServiceSystem.Communication.GetAsync<Station>().GetAwaiter().GetResult())?.Title ?? Game.LauncherRooftop.Title}", null, async (_, _) =>
            {
                var game = StationExtensions.GetHomeApp(await ServiceSystem.Communication.GetAsync<Station>().ConfigureAwait(false));
                _logger.Trace("Starting {0}.", game);
                await Singleton<AppLifetimeHandler>.Instance.LaunchAsync(game!, true).ConfigureAwait(false);
            })
            {
                Enabled = false
            };

            Singleton<OpenVRSceneAppSystem>.Instance.StateMachine.OnTransitioned(OnTransitionedHandleStartHomeApp);
            ServiceSystem.Communication.SubscribeAsync<Station>(false, OnChangedHandleStartHomeApp);
            ServiceSystem.Communication.SubscribeAsync<Experience>(false, OnChangedHandleStartHomeAppFromExperience);

            openOperatorPanelMenuItem = new ToolStripMenuItem("Open Operator Panel", null, async (_, _) =>
            {
                _logger.Trace("Opening Operator Panel.");
                await OperatorPanelForm.StartAsync(false).ConfigureAwait(false);
            })
            {
                Visible = false
            };

            Task OnChangedSetOpenOperatorPanelMenuItemVisibility(Organization? organization)
            {
                HandleStartHomeApp();
                ApplicationContext.Instance.RunOnUiContext(() => openOperatorPanelMenuItem.Visible = organization?.HasAccessToContentOnly == true);
                return Task.CompletedTask;
            }

            ServiceSystem.Communication.SubscribeAsync<Organization>(true, OnChangedSetOpenOperatorPanelMenuItemVisibility);

            var switchGameBuildsMenuItem = new ToolStripMenuItem("Switch Game Builds", null, (_, _) => ApplicationContext.Instance.ShowSwitchGameBuildForm())
            {
                Enabled = LaunchArguments.Toggles[LaunchArguments.ToggleArgument.TechSupport],
                Visible = LaunchArguments.Toggles[LaunchArguments.ToggleArgument.TechSupport]
            };

            var unpinGameMenuItem = new ToolStripMenuItem("Unpin Game", null, (_, _) => ApplicationContext.Instance.ShowUnpinGameForm())
            {
                Enabled = LaunchArguments.Toggles[LaunchArguments.ToggleArgument.TechSupport],
                Visible = LaunchArguments.Toggles[LaunchArguments.ToggleArgument.TechSupport]
            };

            var showDiagnosticsMenuItem = new ToolStripMenuItem("Show Diagnostics", null, (_, _) => ApplicationContext.Instance.ShowDiagnosticsForm());

            var clearCacheAndRestartMenuItem = new ToolStripMenuItem("Clear Cache && Restart", null, async (_, _) =>
            {
                await Singleton<ServiceSystem>.Instance.RestartAsync($"-{LaunchArguments.ToggleArgument.ClearBrowserCache}").ConfigureAwait(false);
            });

            var restartMenuItem = new ToolStripMenuItem("Restart", null, async (_, _) => await Singleton<ServiceSystem>.Instance.RestartAsync("").ConfigureAwait(false));

            var quitMenuItem = new ToolStripMenuItem("Quit", null, async (_, _) => await Singleton<ServiceSystem>.Instance.QuitAsync().ConfigureAwait(false));

            var contextMenuStrip = new ContextMenuStrip(container)
            {
                Items =
                {
                    new ToolStripLabel($"Version {Application.ProductVersion}")
                    {
                        Enabled = false
                    },
                    new ToolStripSeparator(),
                    openOperatorPanelMenuItem,
                    startHomeAppMenuItem,
                    showDiagnosticsMenuItem,
                    clearCacheAndRestartMenuItem,
                    switchGameBuildsMenuItem,
                    unpinGameMenuItem,
                    new ToolStripSeparator(),
                    restartMenuItem,
                    quitMenuItem
                },
                AutoClose = true
            };
            contextMenuStrip.Opening += (sender, _) => ((ContextMenuStrip) sender).BringToFront();

            if (LaunchArguments.Toggles[LaunchArguments.ToggleArgument.AllowPanelEditor])
            {
                var editPanelsMenuItem = new ToolStripMenuItem("Edit Panels", null, (_, _) =>
                {
                    if (this._panelEditorForm is not null) // focus on existing instance instead
                    {
                        this._panelEditorForm.WindowState = FormWindowState.Normal;
                        this._panelEditorForm.Activate();
                        return;
                    }

                    this._panelEditorForm = new PanelEditorForm();
                    this._panelEditorForm.FormClosed += this.OnPanelEditorFormClosed;
                    this._panelEditorForm.Show();
                });
                contextMenuStrip.Items.Insert(6, editPanelsMenuItem);
            }

            if (HandleSteamVR.GetInstalledDriverPaths().Any(path => path.IndexOf("MixedReality", StringComparison.InvariantCultureIgnoreCase) != -1)) // Mixed Reality Support Driver exists
            {
                var windowsMixedRealitySupportMenuItem = new ToolStripMenuItem();
                contextMenuStrip.Items.Insert(6, windowsMixedRealitySupportMenuItem);

                // ReSharper disable once LocalFunctionHidesMethod
                void SetWindowsMixedRealitySupportText()
                {
                    windowsMixedRealitySupportMenuItem.Text = $"{(WindowsMixedRealitySupport.Program.IsWorkaroundEnabled() ? "Disable" : "Enable")} Windows Mixed Reality Support";
                }

                SetWindowsMixedRealitySupportText();
                windowsMixedRealitySupportMenuItem.Click += async (_, _) =>
                {
                    var steamVRState = HandleSteamVR.GetState();
                    var isSteamVRRunning = steamVRState == HandleSteamVR.SteamVRState.Running || steamVRState == HandleSteamVR.SteamVRState.Unresponsive;
                    if (isSteamVRRunning) await HandleSteamVR.StopAsync().ConfigureAwait(true);

                    var processStartInfo = new ProcessStartInfo(Paths.Files.WindowsMixedRealitySupportExecutable, $"{(WindowsMixedRealitySupport.Program.IsWorkaroundEnabled() ? '0' : '1')}")
                    {
                        Verb = "runas", // prompt for admin privileges
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    try
                    {
                        using (var process = await ProcessExtensions.SafeStartAsync(processStartInfo).ConfigureAwait(true))
                        {
                            // Without a started helper or without admin privileges (exit code 10)
                            // nothing changed, but a runtime stopped above is still started again.
                            process?.WaitForExit();
                        }

                        if (isSteamVRRunning) await HandleSteamVR.StartAsync().ConfigureAwait(true);
                        SetWindowsMixedRealitySupportText();
                    }
                    catch (Exception exception)
                    {
                        _logger.Error(exception, "Tried to toggle the Windows Mixed Reality Support.");
                    }
                };
            }

            var notifyIcon = new NotifyIcon(container)
            {
                Text = Application.ProductName,
                Icon = Resources.Icon,
                ContextMenuStrip = contextMenuStrip,
                Visible = true
            };
            // Mono's NotifyIcon(IContainer) does not add itself to the container.
            container.Add(notifyIcon);

            notifyIcon.Click += (_, _) => ApplicationContext.Instance.RunOnUiContext(() =>
            {
                typeof(NotifyIcon).GetMethod("ShowContextMenu", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.Invoke(notifyIcon, null);
            });

            notifyIcon.DoubleClick += (_, _) => ApplicationContext.Instance.ShowDiagnosticsForm();

            notifyIcon.ShowBalloonTip(0, Application.ProductName, $"Application version {Application.ProductVersion} started.", ToolTipIcon.None);
        }

        static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        void OnPanelEditorFormClosed(object _, FormClosedEventArgs eventArgs)
        {
            this._panelEditorForm!.FormClosed -= OnPanelEditorFormClosed;
            this._panelEditorForm = null;
        }
    }
}
