/*
 * Drives an offscreen Chromium browser whose frames are copied into a shared Direct3D texture and
 * shown through OpenVR overlay panels, and forwards overlay mouse input back into that browser. A
 * Stateless state machine owns the lifecycle. Start creates the browser. An OpenVR connection
 * creates the D3D resources and panels. The Rendering substate lets paints reach the texture and
 * polls overlay input. Transitions in the OpenVR, overlay and scene app systems, plus DataStore
 * changes, feed triggers and panel updates into it. The panel collection is guarded by one lock
 * and the device context by another, because paint callbacks and polling run alongside state
 * changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.OffScreen;
using SOLBETEC.FixedOpenVRInterop.Native;
using SOLBETEC.FixedOpenVRInterop.OOP;
using NLog;
using SOLBETEC.Service.Data;
using SOLBETEC.Service.Extensions;
using SOLBETEC.Service.Systems.IPC;
using SOLBETEC.Service.Utilities;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using ValvaTec.Communication.Data.Models;
using Stateless;
using Stateless.Reflection;
using Application = System.Windows.Forms.Application;
using OpenVR = SOLBETEC.FixedOpenVRInterop.Native.OpenVR;
using Resource = SharpDX.DXGI.Resource;
using Device = SharpDX.Direct3D11.Device;
using Vector3 = System.Numerics.Vector3;

namespace SOLBETEC.Service.Systems.StationUI {
	internal sealed partial class StationUiSystem : System<StationUiSystem.State, StationUiSystem.Trigger, StationUiSystem>
	{
		/// <summary>
		/// PausedRendering and Rendering are configured as substates of ConnectedToOpenVR. Moving
		/// between them keeps the panels and D3D resources, while leaving ConnectedToOpenVR
		/// disposes the panels.
		/// </summary>
		public enum State
		{
			Unstarted,
			WaitingForOpenVRConnection,
			ConnectedToOpenVR,
			PausedRendering,
			Rendering
		}

		public enum Trigger
		{
			Start,
			OpenVRConnected,
			OpenVRDisconnected,
			PauseRendering,
			ResumeRendering,
			Stop
		}

		/// <summary>
		/// Size of every newly created browser; ResizeBrowserAndTextureIfNeeded only ever grows it
		/// to cover the panels' render rectangles.
		/// </summary>
		private static readonly Size _defaultBrowserSize = new Size(1, 1);
		private static readonly Logger _browserLogger = LogManager.GetLogger("UiBrowser");

		/// <summary>
		/// Panels built from DataStore panel infos, keyed by panel id. It is read and written under
		/// _overlayPanelsLock because polling, state actions and DataStore events all touch it.
		/// </summary>
		private readonly Dictionary<string, OverlayPanel> _overlayPanelsByIdentifier = new Dictionary<string, OverlayPanel>();
		private readonly object _overlayPanelsLock = new object();
		/// <summary>
		/// Serializes use of _deviceContext between OnPaint copies and the context teardown after
		/// an OpenVR disconnect.
		/// </summary>
		private readonly object _deviceContextLock = new object();

		/// <summary>
		/// Null means no lock is held; otherwise it is the value last pushed into
		/// IsUiVisibleInDashboard through UiVisibilityLockTargetState.
		/// </summary>
		private bool? _uiVisibilityLockTargetState = null;
		public bool IsUiVisibleInDashboard
		{
			// Reports false when the invisible dashboard overlay does not exist or when reading
			// its visibility throws.
			get
			{
				try {
					return _invisibleDashboardOverlay?.IsVisible ?? false;
				} catch {
					return false;
				}
			}
			// True shows the invisible dashboard overlay and the root overlay, and does nothing
			// while that overlay is null. False hides the whole OpenVR dashboard rather than a
			// single overlay. OpenVR exceptions are swallowed, so callers never see them.
			set
			{
				try {
					if (_invisibleDashboardOverlay != null && value) {
						_invisibleDashboardOverlay.IsVisible = true;
						ShowAndPositionRootOverlay();
					}
					else if (!value) {
						OpenVR.Overlay?.HideDashboard();
					}
				} catch (OpenVRException) { }
			}
		}

		public bool? UiVisibilityLockTargetState {
			get => _uiVisibilityLockTargetState;
			set {
				// Setting the same value again is a no-op, so visibility is pushed only once per
				// change. Setting null releases the lock without changing visibility.
				if (_uiVisibilityLockTargetState == value) {
					return;
				}

				_uiVisibilityLockTargetState = value;

				if (_uiVisibilityLockTargetState.HasValue) {
					IsUiVisibleInDashboard = _uiVisibilityLockTargetState.Value;
				}
			}
		}

		public event EventHandler CreatingBrowser;
		public event EventHandler DisposingBrowser;

		public ChromiumWebBrowser Browser { get; private set; }

		private PageConfiguration _pageConfiguration;
		public PageConfiguration PageConfiguration {
			get => _pageConfiguration;
			set {
				// Reloads only when the computed address differs. For example, switching to
				// Editing adds debug=1 and triggers a load. While no browser exists nothing loads,
				// and the next browser is created from the new configuration.
				if (_pageConfiguration == value) {
					return;
				}

				_pageConfiguration = value;

				string newAddress = GetBrowserAddress();
				if (newAddress != Browser?.Address) {
					Browser?.Load(newAddress);
				}
			}
		}

		/// <summary>
		/// Invisible overlays used as parents or markers: the global one for Global panels, the
		/// root positioning one for Dashboard panels, the dashboard marker read by
		/// IsUiVisibleInDashboard, and the fade backdrop. All four are null outside
		/// ConnectedToOpenVR.
		/// </summary>
		private OverlayPanel _globalOverlay;
		private OverlayPanel _invisibleDashboardOverlay;
		private OverlayPanel _rootPositioningOverlay;
		private OverlayPanel _dashboardFadeOverlay;

		/// <summary>
		/// The device and context are released on an OpenVR disconnect. The texture and its shared
		/// resource are replaced whenever the browser size changes while a texture exists.
		/// </summary>
		private Device _device;
		private DeviceContext _deviceContext;
		private Texture2D _texture;
		private Resource _sharedTextureResource;

		/// <summary>
		/// True while any panel info asks for rendering to be frozen; OnPaint drops frames during
		/// that time.
		/// </summary>
		private bool _isRenderingPaused;
		/// <summary>
		/// Whether the dashboard was already showing. ShowAndPositionRootOverlay recomputes the
		/// root placement only when this is false, so panels stay put while the dashboard remains
		/// open.
		/// </summary>
		private bool _wasDashboardVisible;

		private StationUiSystem() : base(new StateMachine<State, Trigger>(State.Unstarted), Trigger.Stop)
		{
			// Stop and the connection and rendering triggers are ignored here, so the entry action
			// below runs only on a real transition back from a running state, when a browser
			// exists. Leaving through Start runs the station token handling, then builds a new
			// browser with its handlers attached before CreateBrowser.
			StateMachine
				.Configure(State.Unstarted)
				.Ignore(Trigger.Stop)
				.Ignore(Trigger.OpenVRConnected)
				.Ignore(Trigger.OpenVRDisconnected)
				.Ignore(Trigger.PauseRendering)
				.Ignore(Trigger.ResumeRendering)
				.Permit(Trigger.Start, State.WaitingForOpenVRConnection)
				.OnEntry(() =>
				{
					// Handlers are detached before disposal so no paint, error or initialization
					// callback reaches a browser that is being torn down.
					Browser.OnPaint -= OnPaint;
					Browser.LoadError -= OnLoadError;
					Browser.BrowserInitialized -= OnBrowserInitialized;

					DisposingBrowser?.Invoke(this, EventArgs.Empty);
					Browser.Dispose();
					Browser = null;
				}, "Disposes the browser.")
				.OnExitAsync(() => StationUiInteropSystem.Instance.HandleStationIdentityTokenChange())
				.OnExit(() =>
				{
					Browser = new ChromiumWebBrowser(GetBrowserAddress())
					{
						Size = _defaultBrowserSize,
						RequestHandler = new StationUiRequestHandler()
					};

					// The browser starts at the default 1x1 size and is grown later by
					// ResizeBrowserAndTextureIfNeeded.
					Browser.BitmapFactory = new DirtyRectBitmapFactory(Browser.BitmapLock);
					Browser.BrowserInitialized += OnBrowserInitialized;
					Browser.LoadError += OnLoadError;
					Browser.OnPaint += OnPaint;

					CreatingBrowser?.Invoke(this, EventArgs.Empty);
					Browser.CreateBrowser(IntPtr.Zero);
				}, "Creates the browser.");

			// The dynamic permit evaluates ShouldBrowserRender at the moment OpenVRConnected
			// fires, so the initial substate matches the current dashboard and Launcher state.
			StateMachine
				.Configure(State.WaitingForOpenVRConnection)
				.Ignore(Trigger.OpenVRDisconnected)
				.Ignore(Trigger.PauseRendering)
				.Ignore(Trigger.ResumeRendering)
				.Permit(Trigger.Stop, State.Unstarted)
				.PermitDynamic(
					Trigger.OpenVRConnected,
					() =>
						ShouldBrowserRender() ? State.Rendering : State.PausedRendering,
					"Checks whether the dashboard is visible or the Launcher is rendering and transitions the system to the appropriate state.",
					new DynamicStateInfos
					{
						{ State.Rendering, "If the dashboard is visible or the Launcher is rendering." },
						{ State.PausedRendering, "If the dashboard is hidden and the Launcher isn't rendering." }
					}
				)
				.OnEntryAsync(
					async transition =>
					{
						// Entering from a disconnect must not re-check OpenVR, or a
						// still-disconnected system would fire the trigger again. On entry through
						// Start, the current OpenVR state is replayed because its transition may
						// have happened before this system started.
						if (transition.Trigger == Trigger.OpenVRDisconnected) {
							return;
						}

						Stateless.StateMachine<OpenVRSystem.State, OpenVRSystem.Trigger> openVrStateMachine =
							OpenVRSystem.Instance.StateMachine;
						if (openVrStateMachine.IsInState(OpenVRSystem.State.Connected)) {
							await StateMachine.FireAsync(Trigger.OpenVRConnected).ConfigureAwait(false);
						} else if (openVrStateMachine.IsInState(OpenVRSystem.State.Disconnected)) {
							await StateMachine.FireAsync(Trigger.OpenVRDisconnected).ConfigureAwait(false);
						}
					},
					"Transitions the system if the OpenVR connection info already exists."
				);

			StateMachine
				.Configure(State.ConnectedToOpenVR)
				.Ignore(Trigger.OpenVRConnected)
				.Permit(Trigger.OpenVRDisconnected, State.WaitingForOpenVRConnection)
				.Permit(Trigger.Stop, State.Unstarted)
				.OnEntry(() =>
				{
					// Caps the CEF frame rate at the headset refresh rate, rounded up: 89.5 Hz
					// gives 90 fps and 119.9 Hz gives 120. A missing system interface or a
					// property error falls back to 90.
					try {
						CVRSystem system = OpenVR.System;

						if (system == null) {
							throw new OpenVRException(nameof(system));
						}

						ETrackedPropertyError error = default;
						float displayFrequency = system.GetFloatTrackedDeviceProperty(
							OpenVR.k_unTrackedDeviceIndex_Hmd,
							ETrackedDeviceProperty.Prop_DisplayFrequency_Float,
							ref error
						);

						OpenVRException.ThrowIfNecessary(error, "Tried getting the headset display frequency.");

						Browser.BrowserSettings.WindowlessFrameRate = (int) Math.Ceiling(displayFrequency);
					} catch (OpenVRException exception) {
						Logger.Warn(exception, "Falling back to 90fps for the browser refresh rate.");
						Browser.BrowserSettings.WindowlessFrameRate = 90;
					}

					Logger.Info("Set the browser refresh rate to {0}fps.", Browser.BrowserSettings.WindowlessFrameRate);
				}, "Sets the maximum browser refresh rate based on the headset display frequency.")
				.OnEntryAsync(
					async () =>
					{
						// If the device and texture cannot be created, OpenVRDisconnected is fired
						// to send the system back to waiting.
						if (!await CreateD3DResourcesAsync().ConfigureAwait(true)) {
							await StateMachine.FireAsync(Trigger.OpenVRDisconnected).ConfigureAwait(false);
						}
					},
					"Creates a new D3D device and texture using the D3D adapter retrieved from OpenVR."
				)
				.OnEntry(() =>
				{
					try {
						// The global overlay sits 2 m along Z and parents Global panels. The
						// invisible dashboard overlay's visibility is what IsUiVisibleInDashboard
						// reads and writes.
						_globalOverlay = new OverlayPanel("invisibleGlobalOverlay", "Arcade", true) {
							InputMethod = VROverlayInputMethod.None
						};

						_globalOverlay.Transform = new SOLBETEC.IPC.Transform {
							Position = new SOLBETEC.IPC.Vector3 {
								X = 0,
								Y = 0,
								Z = 2
							},

							Rotation = new SOLBETEC.IPC.Vector3 {
								X = 0,
								Y = 0,
								Z = 0
							},

							Scale = new SOLBETEC.IPC.Vector3 {
								X = 1,
								Y = 1,
								Z = 1
							}
						};

						_globalOverlay.Usage = PanelUsage.Global;

						_invisibleDashboardOverlay = new OverlayPanel("invisibleDashboardOverlay", "Arcade", true) {
							InputMethod = VROverlayInputMethod.None
						};

						// Parent of the Dashboard panels; ShowAndPositionRootOverlay moves it in
						// front of the user when the dashboard opens.
						_rootPositioningOverlay = new OverlayPanel("rootPositioningOverlay") {
							InputMethod = VROverlayInputMethod.None
						};

						_rootPositioningOverlay.Transform = new SOLBETEC.IPC.Transform {
							Position = new SOLBETEC.IPC.Vector3 {
								X = 0,
								Y = 0,
								Z = 0
							},

							Rotation = new SOLBETEC.IPC.Vector3 {
								X = 0,
								Y = 0,
								Z = 0
							},

							Scale = new SOLBETEC.IPC.Vector3 {
								X = 1,
								Y = 1,
								Z = 1
							}
						};

						_rootPositioningOverlay.Usage = PanelUsage.Dashboard;
						_rootPositioningOverlay.Overlay.WidthInMeters = 5;

						// Backdrop attached to the headset, 10 m ahead and 100 m wide, filled from
						// an image file at full opacity. It is shown with the dashboard only when
						// the station does not enable default dashboard elements. Image failures
						// are only logged, so the other overlays are kept.
						_dashboardFadeOverlay = new OverlayPanel("dashboardFadeOverlay") {
							InputMethod = VROverlayInputMethod.None
						};

						_dashboardFadeOverlay.Transform = new SOLBETEC.IPC.Transform {
							Position = new SOLBETEC.IPC.Vector3 {
								X = 0,
								Y = 0,
								Z = -10
							},

							Scale = new SOLBETEC.IPC.Vector3 {
								X = 100,
								Y = 100,
								Z = 100
							}
						};

						_dashboardFadeOverlay.Usage = PanelUsage.Global;
						_dashboardFadeOverlay.Overlay.RelativeDeviceIndex = OpenVR.k_unTrackedDeviceIndex_Hmd;
						_dashboardFadeOverlay.Overlay.WidthInMeters = 100;

						try {
							OpenVRException.ThrowIfNecessary(
								OpenVR.Overlay?.SetOverlayFromFile(
									_dashboardFadeOverlay.Overlay.Handle,
									NativeInterop.GetShortPathName(Paths.Files.DashboardFadeBackgroundImage)
								),
								"Tried setting fade overlay image from file."
							);

							OpenVRException.ThrowIfNecessary(
								OpenVR.Overlay?.SetOverlayAlpha(_dashboardFadeOverlay.Overlay.Handle, 1),
								"Tried setting the overlay alpha."
							);
						} catch (Exception exception) {
							Logger.Error(exception);
						}
					} catch (OpenVRException exception) when (exception.WasInterfaceNull) {
						_globalOverlay = null;
						_invisibleDashboardOverlay = null;
						_rootPositioningOverlay = null;
						_dashboardFadeOverlay = null;
					}

					// Builds panels from the current DataStore infos; the state already counts as
					// ConnectedToOpenVR here, so UpdatePanels does not bail out.
					UpdatePanels();
				}, "Creates the panels.")
				.OnExit(() =>
				{
					// Disposes every panel and special overlay. The dictionary and fields are
					// cleared even when disposal stopped on a null interface, so the next
					// connection starts from an empty set.
					try {
						lock (_overlayPanelsLock) {
							foreach (OverlayPanel panel in _overlayPanelsByIdentifier.Values) {
								panel.Dispose();
							}
						}

						_globalOverlay?.Dispose();
						_invisibleDashboardOverlay?.Dispose();
						_rootPositioningOverlay?.Dispose();
						_dashboardFadeOverlay?.Dispose();
					} catch (OpenVRException exception) when (exception.WasInterfaceNull) { }

					lock (_overlayPanelsLock) {
						_overlayPanelsByIdentifier.Clear();
					}

					_globalOverlay = null;
					_invisibleDashboardOverlay = null;
					_rootPositioningOverlay = null;
					_dashboardFadeOverlay = null;
				}, "Disposes the panels.");

			// Paused and Rendering differ only in paint handling and input polling; both inherit
			// panel creation and disposal from ConnectedToOpenVR.
			StateMachine
				.Configure(State.PausedRendering)
				.SubstateOf(State.ConnectedToOpenVR)
				.Ignore(Trigger.PauseRendering)
				.Permit(Trigger.ResumeRendering, State.Rendering);

			StateMachine
				.Configure(State.Rendering)
				.SubstateOf(State.ConnectedToOpenVR)
				.Ignore(Trigger.ResumeRendering)
				.Permit(Trigger.PauseRendering, State.PausedRendering)
				.OnEntry(() =>
				{
					// Forces a full repaint, because paints that arrived while paused were dropped
					// by OnPaint.
					if (Browser?.IsBrowserInitialized ?? false) {
						Browser.GetBrowserHost().Invalidate(PaintElementType.View);
					}
				}, "Invalidates the browser content to redraw it completely.")
				.OnEntry(() =>
				{
					// Input is polled only while rendering; the exit actions below update browser
					// visibility and remove this handler again.
					OpenVRSystem.Instance.Polled += PollOverlayEvents;
				}, "Subscribes to OpenVR polling to poll for overlay events.")
				.OnEntry(UpdateBrowserVisibility, "Resumes the browser rendering.")
				.OnExit(UpdateBrowserVisibility, "Pauses the browser rendering.")
				.OnExit(() =>
				{
					OpenVRSystem.Instance.Polled -= PollOverlayEvents;
				}, "Unsubscribes from OpenVR polling to stop polling for overlay events.");
		}

		/// <summary>
		/// Wires this system's triggers to the OpenVR, overlay and scene app state machines, to
		/// DataStore property changes and to backend organization and station data.
		/// </summary>
		public override void SetUpConnectionsToOtherSystems()
		{
			base.SetUpConnectionsToOtherSystems();

			OpenVRSystem.Instance.StateMachine.OnTransitionedAsync(
				async transition =>
				{
					// A connection while Unstarted is ignored here, and the Waiting state's entry
					// action picks it up after Start. Otherwise, D3D resources are created first,
					// and the trigger depends on whether that worked.
					if (transition.Destination == OpenVRSystem.State.Connected && !StateMachine.IsInState(State.Unstarted)) {
						await StateMachine.FireAsync(
							await CreateD3DResourcesAsync().ConfigureAwait(true) ? Trigger.OpenVRConnected : Trigger.OpenVRDisconnected
						).ConfigureAwait(false);
					} else if (transition.Destination != OpenVRSystem.State.Connected) {
						// Any other OpenVR state counts as a disconnect. The state change is
						// awaited first so the panels are disposed, and then the texture, the
						// context and finally the device are released.
						await StateMachine.FireAsync(Trigger.OpenVRDisconnected).ConfigureAwait(false);

						if (_device == null) {
							return;
						}

						DisposeTextureResources();

						// Taken with the paint lock so OnPaint cannot copy into a context that is
						// being cleared and disposed.
						lock (_deviceContextLock) {
							_deviceContext.ClearState();
							_deviceContext.Flush();
							SharpDX.Utilities.Dispose(ref _deviceContext);
						}

						// Optional diagnostic that logs the D3D objects still alive just before
						// the device itself is released.
						if (LaunchArguments.Toggles[LaunchArguments.ToggleArgument.GpuDeviceDebug]) {
							using (DeviceDebug deviceDebug = new DeviceDebug(_device)) {
								using (InfoQueue infoQueue = deviceDebug.QueryInterface<InfoQueue>()) {
									deviceDebug.ReportLiveDeviceObjects(ReportingLevel.Detail);

									System.Text.StringBuilder log = new System.Text.StringBuilder();
									for (long i = 0; i < infoQueue.NumStoredMessagesAllowedByRetrievalFilter; i++) {
										Message message = infoQueue.GetMessage(i);
										log.AppendLine(message.Description.Replace("\0", string.Empty));
									}

									infoQueue.ClearStoredMessages();
									// Drops the line break left by the last AppendLine.
									log.Length -= 2;

									Logger.Debug(
										"Remaining live D3D device objects after disposing them all except for the device:\n{0}",
										log
									);
								}
							}
						}

						SharpDX.Utilities.Dispose(ref _device);
					}
				}
			);

			OverlaySystem.Instance.StateMachine
				.Configure(OverlaySystem.State.DashboardVisible)
				.OnEntryAsync(async () =>
				{
					if (_dashboardFadeOverlay != null) {
						// The fade is shown unless the station enables default dashboard elements;
						// a missing station or flag also counts as showing it.
						bool dashboardFade = !(
							(await ServiceSystem.Communication.GetAsync<Station>().ConfigureAwait(false))
							?.AreDefaultDashboardElementsEnabled ?? false
						);

						if (dashboardFade) {
							try {
								_dashboardFadeOverlay.IsVisible = true;
							} catch (OpenVRException) { }
						}
					}

					ShowAndPositionRootOverlay();

					// After the root overlay has moved, each Dashboard panel gets its stored
					// transform, or its current one assigned again. ToArray copies the filtered
					// panels before the assignments.
					lock (_overlayPanelsLock) {
						foreach (OverlayPanel panel in _overlayPanelsByIdentifier.Values
							.Where(panel => panel.Usage == PanelUsage.Dashboard).ToArray()) {
							if (DataStore.Instance.PanelTransformsById.TryGetValue(panel.Id, out SOLBETEC.IPC.Transform transform)) {
								panel.Transform = transform;
							} else {
								panel.Transform = panel.Transform;
							}
						}
					}
				}, "Repositions all dashboard panels relative to the dashboard.")
				.OnExit(() =>
				{
					// Hides the fade and root overlays and records whether OpenVR still shows the
					// dashboard. When it has really closed, the next ShowAndPositionRootOverlay
					// places the root in front of the user again.
					try {
						if (_dashboardFadeOverlay != null) {
							_dashboardFadeOverlay.IsVisible = false;
						}

						if (_rootPositioningOverlay != null) {
							_rootPositioningOverlay.IsVisible = false;
						}


						// ReSharper disable once ConstantConditionalAccessQualifier
						// ReSharper disable once ConstantNullCoalescingCondition
						_wasDashboardVisible = OpenVR.Overlay?.IsDashboardVisible() ?? false;
					} catch (OpenVRException) { }
				});
			// Dashboard visibility also drives rendering: opening resumes it, and closing pauses
			// it unless the Launcher scene app is rendering, since that also needs the browser.
			OverlaySystem.Instance.StateMachine
				.Configure(OverlaySystem.State.DashboardVisible)
				.OnEntryAsync(() => StateMachine.FireAsync(Trigger.ResumeRendering), "Resumes the rendering.")
				.OnEntry(UpdatePanelVisibility, "Updates the panels' visibility.")
				.OnExit(UpdatePanelVisibility, "Updates the panels' visibility.")
				.OnExitAsync(async () =>
				{
					OpenVRSceneAppSystem system = OpenVRSceneAppSystem.Instance;
					Game currentApp = system.CurrentSceneApp;
					if (!system.StateMachine.IsInState(OpenVRSceneAppSystem.State.Rendering)
					    || !currentApp.IsLauncher()) {
						await StateMachine.FireAsync(Trigger.PauseRendering).ConfigureAwait(false);
					}
				}, "Pauses the rendering if needed.");

			// Applies the same rules to the scene app. The Launcher rendering resumes the browser,
			// and when scene rendering stops, the browser pauses only if the dashboard is not
			// showing.
			OpenVRSceneAppSystem.Instance.StateMachine
				.Configure(OpenVRSceneAppSystem.State.Rendering)
				.OnEntryAsync(async () =>
				{
					OpenVRSceneAppSystem system = OpenVRSceneAppSystem.Instance;
					Game currentApp = system.CurrentSceneApp;
					if (currentApp.IsLauncher()) {
						await StateMachine.FireAsync(Trigger.ResumeRendering).ConfigureAwait(false);
					}
				}, "Resumes the rendering if the Launcher is running.")
				.OnExitAsync(async () =>
				{
					if (!OverlaySystem.Instance.StateMachine.IsInState(OverlaySystem.State.DashboardVisible)) {
						await StateMachine.FireAsync(Trigger.PauseRendering).ConfigureAwait(false);
					}
				}, "Pauses the rendering if needed.");

			// Panel list changes rebuild the panels, transform changes move them, and sharpness
			// changes resize the browser and texture.
			DataStore.Instance.PropertyChanged += (sender, args) =>
			{
				switch (args.PropertyName) {
					case nameof(DataStore.PanelInfos):
						UpdatePanels();
						break;
					case nameof(DataStore.PanelTransformsById):
						UpdatePanelTransforms();
						break;
					case nameof(DataStore.PanelSharpnessMultiplier):
						ResizeBrowserAndTextureIfNeeded();
						break;
				}
			};

			// Each subscription selects one backend property and hands changes to
			// UpdateRunningStateAsync, which decides between Start and Stop.
			ServiceSystem.Communication
				.SubscribeAsync<Organization, bool?>(false, organization => organization?.HasAccessToContentOnly, _ => UpdateRunningStateAsync());

			ServiceSystem.Communication
				.SubscribeAsync<Station, bool?>(true, station => station?.IsLauncherEnabled, _ => UpdateRunningStateAsync());
		}

		protected override async Task DoStartAsync()
		{
			// Stops only when the organization explicitly has content-only access and the station
			// explicitly disables the Launcher; a null object or flag leads to Start.
			if ((await ServiceSystem.Communication.GetAsync<Organization>().ConfigureAwait(false))?.HasAccessToContentOnly == true &&
			    (await ServiceSystem.Communication.GetAsync<Station>().ConfigureAwait(false))?.IsLauncherEnabled == false) {
				await StateMachine.FireAsync(Trigger.Stop).ConfigureAwait(false);
			} else {
				await StateMachine.FireAsync(Trigger.Start).ConfigureAwait(false);
			}
		}

		private async Task UpdateRunningStateAsync()
		{
			Organization organization = await ServiceSystem.Communication.GetAsync<Organization>().ConfigureAwait(false);
			Station station = await ServiceSystem.Communication.GetAsync<Station>().ConfigureAwait(false);

			// Runs unless the organization is content-only without the Launcher enabled. For
			// example, content-only with the Launcher enabled runs, content-only with no station
			// stops, and a missing organization runs.
			bool shouldRun = !(organization?.HasAccessToContentOnly ?? false) || (station?.IsLauncherEnabled ?? false);

			// Fires only when the running state would change, so repeated notifications do not
			// fire the same trigger again.
			if (shouldRun && !IsRunning) {
				await StateMachine.FireAsync(Trigger.Start).ConfigureAwait(false);
			} else if (!shouldRun && IsRunning) {
				await StateMachine.FireAsync(Trigger.Stop).ConfigureAwait(false);
			}
		}

		private string GetBrowserAddress()
		{
			List<string> parameters = new List<string> { "interopVersion=1" };
			if (_pageConfiguration == PageConfiguration.Editing) {
				parameters.Add("debug=1");
			}

			// On reload, the scheme, host, port and path of the current address are kept and all
			// query parameters are replaced.
			string urlWithoutParameters = Browser == null
				? LaunchArguments.Strings[LaunchArguments.StringArgument.UiUrlPrefix]
				: $"{new Uri(Browser.Address).Scheme}://{new Uri(Browser.Address).Authority}{new Uri(Browser.Address).AbsolutePath}";

			// A base that already contains a question mark is used as it is, and the parameters
			// follow it directly.
			if (!urlWithoutParameters.Contains("?")) {
				urlWithoutParameters += "?";
			}

			return urlWithoutParameters + string.Join("&", parameters);
		}

		/// <summary>
		/// True while the dashboard is visible, or while the current scene app is the Launcher and
		/// is rendering. It chooses the initial substate and whether the browser host is hidden.
		/// </summary>
		private static bool ShouldBrowserRender()
		{
			OpenVRSceneAppSystem sceneAppSystem = OpenVRSceneAppSystem.Instance;
			Game currentApp = sceneAppSystem.CurrentSceneApp;
			return OverlaySystem.Instance.StateMachine.IsInState(OverlaySystem.State.DashboardVisible)
			       || currentApp.IsLauncher() && sceneAppSystem.StateMachine.IsInState(OpenVRSceneAppSystem.State.Rendering);
		}

		/// <summary>
		/// Places the root overlay from the headset pose once per dashboard opening. Without a root
		/// overlay it only marks the dashboard as visible.
		/// </summary>
		private void ShowAndPositionRootOverlay()
		{
			if (_rootPositioningOverlay == null) {
				_wasDashboardVisible = true;
				return;
			}

			if (!_wasDashboardVisible) {
				// Only one pose is requested, and index 0 is the headset.
				TrackedDevicePose_t[] poses = new TrackedDevicePose_t[1];
				OpenVR.System?.GetDeviceToAbsoluteTrackingPose(ETrackingUniverseOrigin.TrackingUniverseStanding, 0, poses);

				Matrix4x4 transformMatrix = poses[0].mDeviceToAbsoluteTracking.ToMatrix4x4();
				Matrix4x4.Decompose(transformMatrix, out _, out Quaternion rotation, out Vector3 translation);

				// Headset forward is its rotated -Z. The reference plane is at floor height (Y 0)
				// when looking level or down, and at twice head height when looking up, so for a
				// head above the floor the ray meets it in front of the headset.
				Vector3 forward = Vector3.Normalize(Vector3.Transform(-Vector3.UnitZ, rotation));
				float sign = forward.Y <= 0 ? -1 : 1;
				Vector3 pointBelowWaist = new Vector3(
					translation.X,
					translation.Y + sign * translation.Y,
					translation.Z
				);

				Vector3 groundPlaneNormal = Vector3.UnitY; // + y is up
				// Worked example: head at (0, 1.6, 0) looking along (0, -0.6, -0.8). The plane is
				// Y 0 and t = -1.6 / -0.6 ≈ 2.67, giving a hit at (0, 0, -2.13). Its direction
				// scaled to 1.65 is (0, 0, -1.65), and Y is then forced to -1.
				float t = Vector3.Dot(pointBelowWaist - translation, groundPlaneNormal) /
				          Vector3.Dot(forward, groundPlaneNormal);

				Vector3 intersection = Vector3.Normalize(translation + forward * t - pointBelowWaist) * 1.65f;
				intersection.Y = -1;

				// The billboard turns the overlay only about the vertical axis, derived from the
				// forward direction, and carries the head position as its translation. The offset
				// is added on top, so the example ends at (0, 0.6, -1.65).
				transformMatrix = Matrix4x4.CreateConstrainedBillboard(
					translation,
					translation,
					Vector3.UnitY,
					forward,
					-forward
				) * Matrix4x4.CreateTranslation(intersection);

				_rootPositioningOverlay.Overlay.Transform = transformMatrix.ToHmdMatrix34();
			}

			_wasDashboardVisible = true;

			_rootPositioningOverlay.IsVisible = true;
		}

		/// <summary>
		/// Does nothing outside ConnectedToOpenVR and its substates, where no overlays exist.
		/// Launcher panels are skipped, stale panels are disposed and removed, and new ones get the
		/// current texture and sharpness. Every remaining panel then receives its usage, rectangles
		/// and input method.
		/// </summary>
		private void UpdatePanels()
		{
			if (!StateMachine.IsInState(State.ConnectedToOpenVR)) {
				return;
			}

			IReadOnlyCollection<PanelInfo> panelInfos = DataStore.Instance.PanelInfos;
			panelInfos = panelInfos.Where(info => info.Usage != PanelUsage.Launcher).ToArray();

			lock (_overlayPanelsLock) {
				foreach (string panelId in _overlayPanelsByIdentifier.Keys.Except(panelInfos.Select(info => info.Id)).ToArray()) {
					try {
						_overlayPanelsByIdentifier[panelId].Dispose();
					} catch (OpenVRException exception) when (exception.WasInterfaceNull) { }

					_overlayPanelsByIdentifier.Remove(panelId);
				}

				try {
					foreach (PanelInfo info in panelInfos) {
						if (!_overlayPanelsByIdentifier.TryGetValue(info.Id, out OverlayPanel panel)) {
							panel = new OverlayPanel(info.Id) {
								Texture = _texture,
								SharpnessMultiplier = DataStore.Instance.PanelSharpnessMultiplier
							};

							_overlayPanelsByIdentifier[info.Id] = panel;
						}

						panel.Usage = info.Usage;
						panel.RenderRectangle = info.RenderRectangle;
						panel.CollisionRectangles = info.CollisionRectangles;
						// Only panels with collision rectangles receive mouse input.
						panel.InputMethod = info.CollisionRectangles.Count == 0
							? VROverlayInputMethod.None
							: VROverlayInputMethod.Mouse;
					}
				} catch (OpenVRException exception) when (exception.WasInterfaceNull) { }
			}

			ResizeBrowserAndTextureIfNeeded();
			UpdatePanelTransforms();
			UpdatePanelVisibility();

			// Any frozen panel pauses paint copies for all panels. When the last freeze lifts, a
			// full invalidate repaints what OnPaint dropped in the meantime.
			bool wasPausingNeeded = _isRenderingPaused;
			_isRenderingPaused = panelInfos.Any(info => info.IsRenderingFrozen);

			if (wasPausingNeeded && !_isRenderingPaused) {
				if (Browser?.IsBrowserInitialized ?? false) {
					Browser.GetBrowserHost().Invalidate(PaintElementType.View);
				}
			}
		}

		private void UpdateBrowserVisibility()
		{
			// Hiding the CEF host when ShouldBrowserRender is false stops its painting. Before
			// initialization there is no host, so OnBrowserInitialized calls this again.
			if (Browser.IsBrowserInitialized) {
				Browser.GetBrowserHost().WasHidden(!ShouldBrowserRender());
			}
		}

		/// <summary>
		/// Parents each panel by usage: Global under the global overlay, Dashboard under the root
		/// overlay, and any other panel under its modal parent when that exists, otherwise under
		/// nothing. A modal panel takes its parent's stored transform, so both share one placement.
		/// Panels without a stored transform keep their current one.
		/// </summary>
		private void UpdatePanelTransforms()
		{
			lock (_overlayPanelsLock) {
				try {
					foreach (PanelInfo info in DataStore.Instance.PanelInfos) {
						if (_overlayPanelsByIdentifier.TryGetValue(info.Id, out OverlayPanel panel)) {
							switch (info.Usage) {
								case PanelUsage.Global:
									panel.Parent = _globalOverlay;
									break;
								case PanelUsage.Dashboard:
									panel.Parent = _rootPositioningOverlay;
									break;
								default:
									if (!string.IsNullOrWhiteSpace(info.ModalParentId) &&
									    _overlayPanelsByIdentifier.TryGetValue(info.ModalParentId, out OverlayPanel parent)) {
										panel.Parent = parent;
									} else {
										panel.Parent = null;
									}

									break;
							}

							if (DataStore.Instance.PanelTransformsById.TryGetValue(
								string.IsNullOrWhiteSpace(info.ModalParentId) ? info.Id : info.ModalParentId,
								out SOLBETEC.IPC.Transform transform))
							{
								panel.Transform = transform;
							}
						}
					}
				} catch (OpenVRException exception) when (exception.WasInterfaceNull) { }
			}
		}

		/// <summary>
		/// Dashboard panels follow IsUiVisibleInDashboard; other panels are left as they are.
		/// </summary>
		private void UpdatePanelVisibility ()
		{
			lock (_overlayPanelsLock) {
				try {
					foreach (OverlayPanel panel in
						_overlayPanelsByIdentifier.Values.Where(panel => panel.Usage == PanelUsage.Dashboard)
					) {
						panel.IsVisible = IsUiVisibleInDashboard;
					}
				} catch (OpenVRException exception) when (exception.WasInterfaceNull) { }
			}
		}

		/// <summary>
		/// Uses BGRA to match the CEF paint buffer. The texture is created shared so its handle,
		/// size and non-linear flag can be published through the IPC panel info provider.
		/// </summary>
		private void CreateTextureAndResourceView(Size size)
		{
			_texture = new Texture2D(_device, new Texture2DDescription {
				Width = size.Width,
				Height = size.Height,
				ArraySize = 1,
				MipLevels = 1,
				Format = Format.B8G8R8A8_UNorm,
				SampleDescription = new SampleDescription(1, 0),
				Usage = ResourceUsage.Default,
				BindFlags = BindFlags.ShaderResource,
				CpuAccessFlags = CpuAccessFlags.Write,
				OptionFlags = ResourceOptionFlags.Shared
			}) { DebugName = Application.CompanyName + " Texture" };

			_sharedTextureResource = _texture.QueryInterface<Resource>();

			IpcSystem.Instance.PanelInfoProvider.SetTextureInfo(
				new SOLBETEC.IPC.TextureInfo {
					SharedResourceViewHandle = _sharedTextureResource.SharedHandle,
					IsLinear = false,
					Width = size.Width,
					Height = size.Height
				}
			);
		}

		/// <summary>
		/// Detaches the texture from every panel and clears the published info before releasing the
		/// resource and texture.
		/// </summary>
		private void DisposeTextureResources()
		{
			lock (_overlayPanelsLock) {
				foreach (OverlayPanel panel in _overlayPanelsByIdentifier.Values) {
					panel.Texture = null;
				}
			}

			IpcSystem.Instance.PanelInfoProvider.SetTextureInfo(null);

			SharpDX.Utilities.Dispose(ref _sharedTextureResource);
			SharpDX.Utilities.Dispose(ref _texture);
		}

		private void ResizeBrowserAndTextureIfNeeded()
		{
			// A stopped system has no browser; it is sized again once the system reconnects.
			if (Browser == null) {
				return;
			}

			SizeF browserSize = new SizeF(1, 1);
			foreach (PanelInfo info in DataStore.Instance.PanelInfos.ToArray()) {
				browserSize.Width = Math.Max(browserSize.Width, info.RenderRectangle.Right);
				browserSize.Height = Math.Max(browserSize.Height, info.RenderRectangle.Bottom);
			}

			float multiplier = DataStore.Instance.PanelSharpnessMultiplier;
			Size airspaceBrowserSize = new Size(
				Math.Max((int) Math.Round(browserSize.Width * multiplier), Browser.Size.Width),
				Math.Max((int) Math.Round(browserSize.Height * multiplier), Browser.Size.Height)
			);

			if (Browser.Size == airspaceBrowserSize) {
				return;
			}

			// Paint handling is detached while the texture is swapped so no copy targets the old
			// texture. Without a texture, meaning no D3D resources yet, only the browser is
			// resized.
			Browser.OnPaint -= OnPaint;

			if (_texture != null) {
				DisposeTextureResources();
				CreateTextureAndResourceView(airspaceBrowserSize);

				lock (_overlayPanelsLock) {
					foreach (OverlayPanel panel in _overlayPanelsByIdentifier.Values) {
						panel.Texture = _texture;
						panel.SharpnessMultiplier = multiplier;
					}
				}
			}

			Browser.Size = airspaceBrowserSize;
			if (Browser.IsBrowserInitialized) {
				// CEF zoom levels scale by 1.2 per step, so multiplier 1.44 gives level 2 and 1
				// gives level 0, keeping the page layout at its unscaled size.
				Browser.SetZoomLevel(Math.Log(multiplier, 1.2));
			}

			Browser.OnPaint += OnPaint;

			// Repaints everything so the new texture is filled completely.
			if (Browser.IsBrowserInitialized) {
				Browser.GetBrowserHost().Invalidate(PaintElementType.View);
			}
		}

		/// <summary>
		/// Runs on each OpenVR poll while Rendering and forwards every panel's mouse events to the
		/// single browser host. A panel whose polling throws is skipped for that round.
		/// </summary>
		private void PollOverlayEvents(object sender, EventArgs args)
		{
			if (Browser?.IsBrowserInitialized != true) {
				return;
			}

			IBrowserHost host = Browser.GetBrowserHost();
			lock (_overlayPanelsLock) {
				foreach (OverlayPanel panel in _overlayPanelsByIdentifier.Values) {
					IEnumerable<OverlayBase.MouseEvent> events;
					try {
						events = panel.PollMouseEvents();
					} catch (OpenVRException) {
						continue;
					}

					foreach (OverlayBase.MouseEvent mouseEvent in events) {
						CefEventFlags modifiers;
						MouseButtonType? cefButton;
						// Only the left button and button-less moves are forwarded; middle and
						// right clicks are dropped.
						switch (mouseEvent.Button) {
							case EVRMouseButton.Middle:
							case EVRMouseButton.Right:
								continue;
							case EVRMouseButton.Left:
								modifiers = CefEventFlags.LeftMouseButton;
								cefButton = MouseButtonType.Left;
								break;
							case null:
								modifiers = CefEventFlags.None;
								cefButton = null;
								break;
							default:
								throw new ArgumentOutOfRangeException(nameof(mouseEvent.Button));
						}

						// Overlay coordinates are rounded to whole browser pixels; for example,
						// 10.6 becomes 11.
						MouseEvent cefEvent = new MouseEvent((int) Math.Round(mouseEvent.X), (int) Math.Round(mouseEvent.Y), modifiers);

						switch (mouseEvent.Type) {
							case OverlayBase.MouseEvent.EventType.Move:
								host.SendMouseMoveEvent(cefEvent, false);
								break;
							case OverlayBase.MouseEvent.EventType.LeftButtonPress:
								if (cefButton.HasValue) {
									host.SendMouseClickEvent(cefEvent, cefButton.Value, false, 1);
								}

								break;
							case OverlayBase.MouseEvent.EventType.LeftButtonRelease:
								if (cefButton.HasValue) {
									host.SendMouseClickEvent(cefEvent, cefButton.Value, true, 1);
								}

								break;
							default:
								throw new ArgumentOutOfRangeException(nameof(mouseEvent.Type));
						}
					}
				}

				// With the dashboard open and no panel being interacted with, a mouse-leave at the
				// origin tells the page the pointer has gone.
				if (OverlaySystem.Instance.StateMachine.IsInState(OverlaySystem.State.DashboardVisible)) {
					if (_overlayPanelsByIdentifier.Values.All(panel => !panel.IsCurrentlyInteractedWith)) {
						host.SendMouseMoveEvent(0, 0, true, CefEventFlags.None);
					}
				}
			}
		}

		private void OnBrowserInitialized(object sender, EventArgs eventArgs)
		{
			// Applies the visibility the state machine may have chosen before the browser was
			// ready. Dev tools open only when the launch toggle is set.
			UpdateBrowserVisibility();

			if (LaunchArguments.Toggles[LaunchArguments.ToggleArgument.ShowCefDevTools]) {
				Browser.ShowDevTools();
			}
		}

		private static void OnLoadError(object sender, LoadErrorEventArgs eventArgs)
		{
			// Load failures go to the separate UiBrowser logger with message, code, frame name and
			// URL.
			_browserLogger.Error("{0} ({1})\n{2} at {3}", new object[]
			{
				eventArgs.ErrorText,
				eventArgs.ErrorCode,
				eventArgs.Frame.Name,
				eventArgs.FailedUrl
			});
		}

		private void OnPaint(object sender, OnPaintEventArgs eventArgs)
		{
			// Marks the paint handled so CefSharp's default bitmap handling is skipped, then
			// copies only the dirty rectangle. Popups, non-Rendering states, a missing context and
			// frozen panels all drop the frame.
			eventArgs.Handled = true;

			if (eventArgs.IsPopup
			    || !StateMachine.IsInState(State.Rendering)
				|| _deviceContext == null
			    || _isRenderingPaused) {
				return;
			}

			Rect dirtyRect = eventArgs.DirtyRect;
			// Region bounds are exclusive on the right and bottom, so a 100 x 50 rect at (10, 20)
			// covers x 10 to 109 and y 20 to 69.
			ResourceRegion sourceRegion = new ResourceRegion(
				dirtyRect.X,
				dirtyRect.Y,
				0,
				dirtyRect.X + dirtyRect.Width,
				dirtyRect.Y + dirtyRect.Height,
				1
			);

			try {
				lock (_deviceContextLock) {
					// The source pointer is advanced to the rect's first pixel. With width 1920
					// and 4 bytes per pixel, (10, 20) starts 20*1920*4 + 10*4 = 153640 bytes in,
					// and the row pitch stays the full buffer width.
					_deviceContext.UpdateSubresource(
						_texture,
						0,
						sourceRegion,
						eventArgs.BufferHandle + dirtyRect.Y * eventArgs.Width * eventArgs.BytesPerPixel
						                       + dirtyRect.X * eventArgs.BytesPerPixel,
						eventArgs.Width * eventArgs.BytesPerPixel,
						0
					);

					// Submits the copy at once while still holding the lock, so teardown cannot
					// interleave. Failures are logged and the frame is dropped instead of
					// propagating into the paint callback.
					_deviceContext.Flush();
				}
			} catch (Exception exception) {
				Logger.Error(exception, "Tried updating the overlay texture.");
			}
		}
	}
}
