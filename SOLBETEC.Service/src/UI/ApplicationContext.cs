/*
 * Acts as the Windows Forms application context. The constructor installs a Windows Forms
 * synchronization context on the creating thread, creates the tray icon, connects each discovered
 * system to the others and optionally shows the diagnostics form. It then decides how to start on
 * a pool thread: legacy migration first, then an existing station, then a one-off authentication
 * file, and finally the login form. RunOnUiContext is how other code sends work to the UI thread,
 * and the Show methods reuse an open form found by name or create a new one.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NLog;
using Newtonsoft.Json;
using SOLBETEC.Service.Commands;
using SOLBETEC.Service.Data;
using static SOLBETEC.Service.Data.Paths;
using SOLBETEC.Service.Systems;
using SOLBETEC.Service.Utilities;
using ISystem = SOLBETEC.Service.Systems.ISystem;

namespace SOLBETEC.Service.UI
{
    internal sealed class ApplicationContext : System.Windows.Forms.ApplicationContext
    {
        public static ApplicationContext Instance { get; private set; }

        private readonly SynchronizationContext _synchronizationContext;
        private readonly Container _trayIconContainer;

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public ApplicationContext()
        {
            // Instance is set before anything else so the background startup task and other
            // classes can reach RunOnUiContext through it.
            Instance = this;
            _synchronizationContext = new WindowsFormsSynchronizationContext();
            // Once installed as current, this context makes RunOnUiContext run actions inline when
            // it is called on this thread, and marshal them here with Send when it is called from
            // any other thread.
            SynchronizationContext.SetSynchronizationContext(_synchronizationContext);

            _trayIconContainer = new Container();
            // The icon is not stored. It only receives the container, which Dispose releases.
            new TrayIcon(_trayIconContainer);
            foreach (ISystem system in DiscoverTypes.GetAllSystems())
            {
                system.SetUpConnectionsToOtherSystems();
            }

            if (LaunchArguments.Toggles[LaunchArguments.ToggleArgument.ShowDiagnosticsFormAtStartup])
            {
                MainForm = new DiagnosticsForm();
                MainForm.Show();
            }

            // Startup runs on a pool thread so the constructor returns without waiting on the
            // network calls. Any UI work from inside it must go through RunOnUiContext.
            Task.Run(async () =>
            {
                //Try to migrate first. If not, try to pull a station. If not, initiate application.
                bool created = await ServiceSystem.Communication.MigrateAsync<Data.Legacy.ApiSettings, Data.Legacy.StationInfo>(cancellationToken: CancellationToken.None).ConfigureAwait(false);
                if (!created)
                {
                    // A station counts as present when the get returns a non-null result.
                    created = await ServiceSystem.Communication.GetAsync<ValvaTec.Communication.Data.Models.Station>(cancellationToken: CancellationToken.None).ConfigureAwait(false) != null;
                }
                    
                if (created)
                {
                    //We're fine. Start it.
                    await Singleton<ServiceSystem>.Instance.StartAsync().ConfigureAwait(false);
                }
                else
                {
                    // The authentication file is used once. A file such as {"token": "abc"} has
                    // its token read, is deleted, and the token is stored before a station is
                    // created.
                    if (File.Exists(Files.Settings.Authentication))
                    {
                        _logger.Info("No station data found, but auth file exists - using it.");
                        string encAuthToken;
                        try
                        {
                            var value = new { token = "" };
                            encAuthToken = JsonConvert.DeserializeAnonymousType(File.ReadAllText(Files.Settings.Authentication), value).token;
                        }
                        catch (Exception exception)
                        {
                            _logger.Fatal(exception, "Tried parsing authentication file.");
                            // Rethrowing ends the startup task, so the file is not deleted, the
                            // service does not start and no login form appears.
                            throw;
                        }

                        try
                        {
                            // A failed delete is only logged, because the token has already been
                            // read and startup can go on.
                            File.Delete(Files.Settings.Authentication);
                        }
                        catch (Exception exception)
                        {
                            _logger.Warn(exception, "Tried deleting authentication file.");
                        }

                        try
                        {
                            await ServiceSystem.Communication.AddOrUpdateAsync(new ValvaTec.Communication.Data.Models.AuthenticationToken(encAuthToken)).ConfigureAwait(false);
                            await ServiceSystem.Communication.CreateStationAsync(null);
                        }
                        catch (Exception exception)
                        {
                            _logger.Fatal(exception, "Tried using the authentication file contents.");
                            throw;
                        }

                        // StartAsync runs on its own task and is not awaited, so the startup task
                        // finishes at once.
                        Task.Run(() => Singleton<ServiceSystem>.Instance.StartAsync());
                        return;
                    }
                    
                    _logger.Info("No station data found, running first time setup.");
                    // The form has to be created on the UI thread, so it is built inside the
                    // callback and not on this pool thread.
                    RunOnUiContext(() => new LoginForm().Show());
                }
            });
        }

        public void ShowDiagnosticsForm()
        {
            RunOnUiContext(() =>
            {
                // The lookup uses the form's Name among open forms, so repeated calls bring the
                // existing window forward instead of opening a second one.
                if (!(Application.OpenForms["DiagnosticsForm"] is DiagnosticsForm diagnosticsForm))
                {
                    diagnosticsForm = new DiagnosticsForm();
                }

                if (!diagnosticsForm.Visible)
                {
                    diagnosticsForm.Show();
                }

                // Setting the state to Normal undoes a minimize before Activate brings the window
                // to the front.
                diagnosticsForm.WindowState = FormWindowState.Normal;
                diagnosticsForm.Activate();
            });
        }

        public void ShowSwitchGameBuildForm()
        {
            RunOnUiContext(() =>
            {
                if (!(Application.OpenForms["SwitchGameBuildForm"] is SwitchGameBuildForm switchGameBuildForm))
                {
                    switchGameBuildForm = new SwitchGameBuildForm();
                }

                if (!switchGameBuildForm.Visible)
                {
                    switchGameBuildForm.Show();
                }

                switchGameBuildForm.WindowState = FormWindowState.Normal;
                switchGameBuildForm.Activate();
            });
        }

        public void ShowUnpinGameForm()
        {
            RunOnUiContext(() =>
            {
                if (!(Application.OpenForms["UnpinGameForm"] is UnpinGameForm unpinGameForm))
                {
                    unpinGameForm = new UnpinGameForm();
                    // Unlike the other forms, a newly created unpin form becomes MainForm, so
                    // closing it reaches OnMainFormClosed.
                    MainForm = unpinGameForm;
                }

                if (!unpinGameForm.Visible)
                {
                    unpinGameForm.Show();
                }

                unpinGameForm.WindowState = FormWindowState.Normal;
                unpinGameForm.Activate();
            });
        }

        public void RunOnUiContext(Action action)
        {
            try
            {
                // The call is already on the UI thread, so the action runs directly.
                if (_synchronizationContext == SynchronizationContext.Current)
                {
                    action();
                    return;
                }

                // Send blocks the caller until the UI thread has run the action, so its effects
                // are visible once this returns.
                _synchronizationContext.Send(state => action(), null);
            }
            catch (Exception exception)
            {
                // Exceptions from the action, including those that Send brings back from the UI
                // thread, are logged and swallowed, so callers get no sign of failure.
                _logger.Error(exception, "Tried to run something on the UI context.");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Releases the container that was handed to the tray icon.
                _trayIconContainer.Dispose();
            }

            base.Dispose(disposing);
        }

        protected override void OnMainFormClosed(object sender, EventArgs eventArgs)
        {
            // Clearing MainForm without calling the base handler stops the message loop from
            // exiting when the main form closes.
            MainForm = null;
        }
    }
}
