using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Service.Tests.Communication;
using SOLBETEC.Service.Commands;
using SOLBETEC.Service.Data;
using SOLBETEC.Service.Systems;
using SOLBETEC.Service.UI;
using SOLBETEC.Service.Utilities;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;
using ApplicationContext = SOLBETEC.Service.UI.ApplicationContext;

[assembly: TestCollectionOrderer("Service.Tests.Service.InProcessServiceOrderer", "Service.Tests")]

namespace Service.Tests.Service
{
	/// <summary>
	/// Runs the service's application context in this process, as Main runs it after its start-up
	/// commands, on a UI thread of its own, with HOME in a temporary folder and every address the
	/// launch arguments hold pointing at the backend stand-in.
	/// </summary>
	public sealed class ServiceUiFixture : IDisposable
	{
		internal readonly BackendProcess Backend = new BackendProcess();
		public readonly Thread UiThread;
		private SynchronizationContext? _uiContext;

		public ServiceUiFixture()
		{
			var home = Directory.CreateDirectory(Path.Combine(Backend.Folder, "home")).FullName;
			Environment.SetEnvironmentVariable("HOME", home);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
			Environment.SetEnvironmentVariable("STACKDRIVER_LOG_FILE", Path.Combine(Backend.Folder, "cloud.log"));

			// The test host's command line holds none of the service's arguments.
			var strings = (Dictionary<LaunchArguments.StringArgument, string>)LaunchArguments.Strings;
			foreach (var argument in strings.Keys.Except(new[] { LaunchArguments.StringArgument.Update, LaunchArguments.StringArgument.Review }).ToArray())
			{
				strings[argument] = Backend.Url + "/" + argument;
			}

			strings[LaunchArguments.StringArgument.ApiUrlPrefix] = Backend.Url + "/graphql";
			((Dictionary<LaunchArguments.ToggleArgument, bool>)LaunchArguments.Toggles)[LaunchArguments.ToggleArgument.ShowSystemDiagnostics] = true;

			var started = new ManualResetEventSlim();
			UiThread = new Thread(() =>
			{
				SetUpLogging.Run();
				SetDefaultJsonSettings.Run();
				HandleCef.SetUp();
				var context = new ApplicationContext();
				_uiContext = SynchronizationContext.Current;
				started.Set();
				Application.Run(context);
				context.Dispose();
				HandleCef.TearDown();
			});
			UiThread.SetApartmentState(ApartmentState.STA);
			UiThread.Start();
			Assert.True(started.Wait(TimeSpan.FromSeconds(60)), "The application context did not start.");
		}

		/// <summary>
		/// Runs the function on the UI thread; fails instead of waiting for ever.
		/// </summary>
		public T OnUi<T>(Func<T> function)
		{
			T result = default!;
			Exception? exception = null;
			using var done = new ManualResetEventSlim();
			_uiContext!.Post(_ =>
			{
				try
				{
					result = function();
				}
				catch (Exception e)
				{
					exception = e;
				}

				done.Set();
			}, null);
			if (!done.Wait(TimeSpan.FromSeconds(30)))
			{
				throw new TimeoutException("The UI thread did not answer.");
			}

			return exception is null ? result : throw exception;
		}

		public TForm WaitForForm<TForm>() where TForm : Form
		{
			TForm? form = null;
			Assert.True(BackendProcess.WaitUntil(() => (form = OnUi(() => Application.OpenForms.OfType<TForm>().FirstOrDefault())) != null, TimeSpan.FromSeconds(60)), typeof(TForm).Name + " did not open.");
			return form!;
		}

		public void Dispose()
		{
			if (UiThread.IsAlive)
			{
				Singleton<ServiceSystem>.Instance.QuitAsync().Wait(TimeSpan.FromSeconds(60));
				UiThread.Join(TimeSpan.FromSeconds(30));
			}

			Backend.Dispose();
		}
	}

	public sealed class ByNameOrderer : ITestCaseOrderer
	{
		public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase =>
			testCases.OrderBy(testCase => testCase.TestMethod.Method.Name, StringComparer.Ordinal);
	}

	/// <summary>
	/// The service run in this process (ServiceUiTests) reads its folders from HOME once, so it runs
	/// before the other tests that touch them; after its run its tray still waits on model changes
	/// for its ended UI thread, so the tests that change models here (CommunicationTests) run first.
	/// </summary>
	public sealed class InProcessServiceOrderer : ITestCollectionOrderer
	{
		public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections) =>
			testCollections.OrderBy(collection => collection.DisplayName.Contains(nameof(Communication.CommunicationTests)) ? 0 : collection.DisplayName.Contains(nameof(ServiceUiTests)) ? 1 : 2);
	}

	/// <summary>
	/// Jobs S24, S2, S4 and S6, in that order, on one running service.
	/// </summary>
	[TestCaseOrderer("Service.Tests.Service.ByNameOrderer", "Service.Tests")]
	public sealed class ServiceUiTests : IClassFixture<ServiceUiFixture>
	{
		private readonly ServiceUiFixture _fixture;

		public ServiceUiTests(ServiceUiFixture fixture)
		{
			_fixture = fixture;
		}

		[Fact]
		public void S2_TheLoginFormShowsAWrongPasswordThenSelectsAStationAndTheServiceRuns()
		{
			var form = _fixture.WaitForForm<LoginForm>();
			_fixture.OnUi(() =>
			{
				form.emailTextBox.Text = "operator@example.com";
				form.passwordTextBox.Text = "wrong";
				form.logInButton.PerformClick();
				return 0;
			});
			Assert.True(BackendProcess.WaitUntil(() => _fixture.OnUi(() => form.errorLabel.Text) == "The e-mail or password is wrong.", TimeSpan.FromSeconds(30)));

			_fixture.OnUi(() =>
			{
				form.passwordTextBox.Text = "operator-password";
				form.logInButton.PerformClick();
				return 0;
			});
			Assert.True(BackendProcess.WaitUntil(() => _fixture.OnUi(() => form.stationComboBox.Items.Count) > 1, TimeSpan.FromSeconds(30)));
			_fixture.OnUi(() =>
			{
				form.stationComboBox.SelectedIndex = form.stationComboBox.Items.Cast<object>().Select(item => item.ToString()).ToList().IndexOf("Bay 1");
				form.confirmButton.PerformClick();
				return 0;
			});

			Assert.True(BackendProcess.WaitUntil(() => Singleton<ServiceSystem>.Instance.StateMachine.IsInState(ServiceSystem.State.Running), TimeSpan.FromSeconds(60)));
			Assert.Equal("Bay 1", ServiceSystem.Communication.GetAsync<ValvaTec.Communication.Data.Models.Station>().Result?.Title);
			Assert.False(_fixture.OnUi(() => form.Visible));
		}

		/// <summary>
		/// Job S24: the hot-key window is made on the service's UI thread, and Ctrl+Shift+F1 arrives
		/// from its WM_HOTKEY message as the registered key. The operating system's RegisterHotKey
		/// (user32) is not on this machine, so only its registration fails.
		/// </summary>
		[Fact]
		public void S24_CtrlShiftF1ArrivesFromTheHotKeyWindowMessageOnTheUiThread()
		{
			HotKeyEventArgs? pressed = null;
			EventHandler<HotKeyEventArgs> handler = (_, eventArgs) => pressed = eventArgs;
			Assert.ThrowsAny<Exception>(() => HotKeyManager.RegisterHotKey(Keys.F1, KeyModifiers.Control | KeyModifiers.Shift));
			var window = (Form)typeof(HotKeyManager).GetField("_window", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
			HotKeyManager.HotKeyPressed += handler;
			try
			{
				_fixture.OnUi(() => window.GetType().GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(window,
					new object[] { Message.Create(window.Handle, 0x312, (IntPtr)1, (IntPtr)(((int)Keys.F1 << 16) | (int)(KeyModifiers.Control | KeyModifiers.Shift))) }));
			}
			finally
			{
				HotKeyManager.HotKeyPressed -= handler;
			}

			Assert.False(_fixture.OnUi(() => window.InvokeRequired));
			Assert.Equal(Keys.F1, pressed!.Key);
			Assert.Equal(KeyModifiers.Control | KeyModifiers.Shift, pressed.Modifiers);
		}

		[Fact]
		public void S4_TheDiagnosticsFormHasARowWithTheStateOfEachSystemAndTheLog()
		{
			ApplicationContext.Instance.ShowDiagnosticsForm();
			var form = _fixture.WaitForForm<DiagnosticsForm>();

			foreach (var system in DiscoverTypes.GetAllSystems())
			{
				var stateMachine = system.GetType().GetField("StateMachine")!.GetValue(system)!;
				string StatusText()
				{
					var labels = _fixture.OnUi(() => Descendants(form).OfType<Label>().Select(label => label.Text).ToList());
					return labels[labels.IndexOf(system.Name) + 1];
				}

				Assert.True(BackendProcess.WaitUntil(() => StatusText().StartsWith(stateMachine.GetType().GetProperty("State")!.GetValue(stateMachine)!.ToString()), TimeSpan.FromSeconds(10)), $"{system.Name}: '{StatusText()}' is not '{stateMachine.GetType().GetProperty("State")!.GetValue(stateMachine)}'.");
			}

			// The row's button stops the system, and the log box shows the transition.
			var steamAppBranchSystem = Singleton<SteamAppBranchSystem>.Instance;
			Assert.True(BackendProcess.WaitUntil(() => steamAppBranchSystem.IsRunning, TimeSpan.FromSeconds(60)), "The service did not start the system.");
			Button? button = null;
			Label? statusLabel = null;
			_fixture.OnUi(() =>
			{
				var nameLabel = Descendants(form).OfType<Label>().Single(label => label.Text == steamAppBranchSystem.Name);
				var table = (TableLayoutPanel)nameLabel.Parent;
				statusLabel = (Label)table.GetControlFromPosition(1, table.GetRow(nameLabel));
				button = (Button)table.GetControlFromPosition(2, table.GetRow(nameLabel));
				button.PerformClick();
				return 0;
			});
			Assert.True(BackendProcess.WaitUntil(() => !steamAppBranchSystem.IsRunning, TimeSpan.FromSeconds(10)), "The button did not stop the system.");
			Assert.True(BackendProcess.WaitUntil(() => _fixture.OnUi(() => statusLabel!.Text == "Unstarted" && button!.Text == "Start"), TimeSpan.FromSeconds(10)));
			Assert.Contains("|Transitioned: ", _fixture.OnUi(() => Descendants(form).OfType<RichTextBox>().Single().Text));
		}

		/// <summary>
		/// The tray's Quit item runs QuitAsync; Mono's NotifyIcon does not join the tray container,
		/// so the item cannot be reached here.
		/// </summary>
		[Fact]
		public void S6_QuitStopsTheServiceAndEndsTheRun()
		{
			Assert.True(Singleton<ServiceSystem>.Instance.IsRunning);
			Assert.True(_fixture.UiThread.IsAlive);

			Singleton<ServiceSystem>.Instance.QuitAsync().Wait(TimeSpan.FromSeconds(60));

			Assert.True(_fixture.UiThread.Join(TimeSpan.FromSeconds(60)), "The service's run did not end.");
			Assert.False(Singleton<ServiceSystem>.Instance.IsRunning);
		}

		private static IEnumerable<Control> Descendants(Control control) =>
			control.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));
	}
}
