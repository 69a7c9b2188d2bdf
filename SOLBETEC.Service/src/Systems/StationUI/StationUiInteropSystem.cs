/*
 * Bridges service state into the station UI's embedded Chromium page by calling functions under
 * window.interopToJS, and registers a .NET object named interopToCEF for the page to call back.
 * The video reel form's browser also gets this object, and it receives the station identity. A
 * Stateless machine moves from Unstarted through waiting for the UI browser and waiting for the JS
 * binding to Running. Entering Running builds the device-info throttle, pushes the full current
 * state and subscribes to OpenVR polling; leaving Running undoes those.
 * SetUpConnectionsToOtherSystems hooks browser binding events and other systems' state machines,
 * so their transitions are forwarded to the page. Device info for 64 tracked-device indices is
 * cached, refreshed on OpenVR device events or after five seconds of polling, and sent at most
 * once per thirty-second sample.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.Event;
using CefSharp.Internals;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLBETEC.FixedOpenVRInterop.Native;
using SOLBETEC.Service.Data;
using SOLBETEC.Service.Extensions;
using SOLBETEC.Service.UI;
using SOLBETEC.Service.Utilities;
using ValvaTec.Communication.Data.Models;
using Stateless;
using EVREventType = SOLBETEC.FixedOpenVRInterop.Native.EVREventType;

namespace SOLBETEC.Service.Systems.StationUI
{
    /// <summary>
    /// States advance in the order Unstarted, WaitingForStationUiBrowser, WaitingForBoundObject,
    /// Running. Stop from any later state returns to Unstarted, and StationUiBrowserStopped drops a
    /// bound or running machine back to waiting for the browser.
    /// </summary>
    internal sealed class StationUiInteropSystem : System<StationUiInteropSystem.State, StationUiInteropSystem.Trigger, StationUiInteropSystem>
    {
        public enum State
        {
            Unstarted,
            WaitingForStationUiBrowser,
            WaitingForBoundObject,
            Running
        }

        public enum Trigger
        {
            Start,
            StationUiBrowserStarted,
            StationUiBrowserStopped,
            ObjectBound,
            Stop
        }

        /// <summary>
        /// Each name becomes a JS function by lowering its first letter, so AppChanged calls
        /// window.interopToJS.appChanged. Renaming a member renames the function the page must
        /// expose.
        /// </summary>
        private enum InteropMethodName
        {
            StationIdentityChanged,
            AudioChanged,
            DevicesChanged,
            SteamVRChanged,
            DashboardChanged,
            IdleChanged,
            IdleModeChanged,
            AppChanged,
            GetBooking
        }

        /// <summary>
        /// Set only once both the authentication token and the station are available. Until then it
        /// is null, and NotifyAboutStationIdentityAsync sends nothing.
        /// </summary>
        public StationIdentity StationIdentity { get; private set; }

        /// <summary>
        /// Minimum gap between poll-driven device refreshes, enforced through
        /// _deviceInfoPollTargetTime.
        /// </summary>
        private static readonly TimeSpan _deviceInfoPollingInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Sample period of the device-info subject: only the newest list in each 30-second window
        /// reaches the page.
        /// </summary>
        private static readonly TimeSpan _deviceInfoSendingInterval = TimeSpan.FromSeconds(30);

        private AudioController _audioController;
        /// <summary>
        /// Each refresh, forced or not, moves this five seconds past the moment it ran. OnPolled
        /// compares against it.
        /// </summary>
        private DateTime _deviceInfoPollTargetTime = DateTime.UtcNow;
        /// <summary>
        /// One slot per OpenVR tracked-device index 0 to 63, matching the loop in
        /// UpdateDeviceInfosAndNotifyAsync. It holds the last read info for change detection, and
        /// each slot starts as default(DeviceInfo).
        /// </summary>
        private readonly DeviceInfo[] _deviceInfos = Enumerable.Repeat(default(DeviceInfo), 64).ToArray();
        private VideoReelForm _videoReelForm;
        /// <summary>
        /// Recreated on each non-reentrant entry into Running; its subscription is cancelled when
        /// Running is left.
        /// </summary>
        private Subject<IReadOnlyList<DeviceInfo>> _deviceInfoSendingSubject;

        private StationUiInteropSystem() : base(new StateMachine<State, Trigger>(State.Unstarted), Trigger.Stop)
        {
            {
                // Only Start moves on from here. The other triggers are ignored, so events
                // forwarded from other systems before start don't make Stateless throw for an
                // unhandled trigger.
                StateMachine.Configure(State.Unstarted)
                    .Ignore(Trigger.StationUiBrowserStarted)
                    .Ignore(Trigger.StationUiBrowserStopped)
                    .Ignore(Trigger.ObjectBound)
                    .Ignore(Trigger.Stop)
                    .Permit(Trigger.Start, State.WaitingForStationUiBrowser);
            }

            {
                StateMachine.Configure(State.WaitingForStationUiBrowser)
                    .Ignore(Trigger.StationUiBrowserStopped)
                    .Ignore(Trigger.ObjectBound)
                    .Permit(Trigger.StationUiBrowserStarted, State.WaitingForBoundObject)
                    .Permit(Trigger.Stop, State.Unstarted)
                    .OnEntryAsync(async () =>
                        {
                            // If the station UI system left Unstarted before this state was
                            // entered, its OnExit hook has already fired StationUiBrowserStarted
                            // while this machine ignored it. The trigger is therefore fired here
                            // instead.
                            if (!StationUiSystem.Instance.StateMachine.IsInState(StationUiSystem.State.Unstarted))
                            {
                                await StateMachine.FireAsync(Trigger.StationUiBrowserStarted).ConfigureAwait(false);
                            }
                        }, "Transitions the system if the StationUISystem is already started.");
            }

            {
                StateMachine.Configure(State.WaitingForBoundObject)
                    .Ignore(Trigger.StationUiBrowserStarted)
                    .Permit(Trigger.StationUiBrowserStopped, State.WaitingForStationUiBrowser)
                    .Permit(Trigger.ObjectBound, State.Running)
                    .Permit(Trigger.Stop, State.Unstarted)
                    .OnEntryAsync(async () =>
                        {
                            // With no browser the null-conditional gives null, not true. The
                            // machine then waits for OnObjectBoundInJavascript to fire
                            // ObjectBound.
                            if (StationUiSystem.Instance.Browser?.JavascriptObjectRepository.IsBound("interopToCEF") == true)
                            {
                                await StateMachine.FireAsync(Trigger.ObjectBound).ConfigureAwait(false);
                            }
                        }, "Transitions the system if the CefSharp interop object is already bound in JS.");
            }

            {
                // Captured by Running's entry and exit actions, so a token source exists only
                // while the machine is in that state.
                CancellationTokenSource deviceInfoSendingCancellationTokenSource = null;
                StateMachine.Configure(State.Running)
                    .Ignore(Trigger.StationUiBrowserStarted)
                    .Permit(Trigger.StationUiBrowserStopped, State.WaitingForStationUiBrowser)
                    .Permit(Trigger.Stop, State.Unstarted)
                    .PermitReentry(Trigger.ObjectBound)
                    .OnEntry(transition =>
                        {
                            if (transition.IsReentry)
                            {
                                return;
                            }

                            // This action is registered before the notify action, and Stateless
                            // runs entry actions in order. The subject therefore exists when
                            // NotifyAboutCurrentStateAsync pushes device info into it.
                            deviceInfoSendingCancellationTokenSource = new CancellationTokenSource();
                            CancellationToken deviceInfoSendingCancellationToken = deviceInfoSendingCancellationTokenSource.Token;
                            _deviceInfoSendingSubject = new Subject<IReadOnlyList<DeviceInfo>>();
                            // Sample emits the newest list once per 30-second window, and nothing
                            // if none arrived. Each list becomes a deferred script call, and
                            // Concat runs them one after another so the calls never overlap. The
                            // subscription ends when the token is cancelled.
                            _deviceInfoSendingSubject
                                .Sample(_deviceInfoSendingInterval)
                                .Select(infos => Observable.FromAsync(() => EvaluateScriptAsync(InteropMethodName.DevicesChanged, new { devices = infos })))
                                .Concat()
                                .Subscribe(deviceInfoSendingCancellationToken);
                        }, "Creates the throttling subject that sends device info.")
                    .OnEntryAsync(NotifyAboutCurrentStateAsync, "Notifies JS about the current state.")
                    .OnEntry(transition =>
                        {
                            if (transition.IsReentry)
                            {
                                return;
                            }

                            // Subscribed after the initial notification; from here on the handlers
                            // keep device info current.
                            OpenVRSystem.Instance.EventPolled += OnEventPolled;
                            OpenVRSystem.Instance.Polled += OnPolled;
                        }, "Subscribes to OpenVR polling.")
                    .OnExit(transition =>
                        {
                            // The audio controller is created lazily in OnResolveObject. Leaving
                            // Running disposes it, so a later bind creates a fresh one.
                            if (transition.IsReentry || _audioController == null)
                            {
                                return;
                            }

                            _audioController.VolumeChanged -= OnVolumeChanged;
                            _audioController.Dispose();
                            _audioController = null;
                        }, "Stops listening for audio volume changes and disposes the audio controller.")
                    .OnExit(transition =>
                        {
                            if (transition.IsReentry)
                            {
                                return;
                            }

                            OpenVRSystem.Instance.EventPolled -= OnEventPolled;
                            OpenVRSystem.Instance.Polled -= OnPolled;
                        }, "Unsubscribes from OpenVR polling.")
                    .OnExit(transition =>
                        {
                            if (transition.IsReentry)
                            {
                                return;
                            }

                            // Cancelling ends the Sample/Concat subscription; the subject itself
                            // is replaced on the next entry.
                            deviceInfoSendingCancellationTokenSource?.Cancel();
                            deviceInfoSendingCancellationTokenSource?.Dispose();
                            deviceInfoSendingCancellationTokenSource = null;
                        }, "Cancels and disposes the device info sending subject's subscription.");
            }
        }

        /// <summary>
        /// Wires this system into the station UI browser's binding events and into other systems'
        /// state machines. The hooks added elsewhere call EvaluateScriptAsync, which skips a
        /// browser until it has bound interopToCEF.
        /// </summary>
        public override void SetUpConnectionsToOtherSystems()
        {
            base.SetUpConnectionsToOtherSystems();

            StationUiSystem stationUiSystem = StationUiSystem.Instance;

            // Attaches the handlers that register interopToCEF and report when the page has bound
            // it.
            void OnStationUiCreatingBrowser(object sender, EventArgs args)
            {
                IJavascriptObjectRepository javascriptObjectRepository = stationUiSystem.Browser.JavascriptObjectRepository;

                javascriptObjectRepository.ResolveObject += OnResolveObject;
                javascriptObjectRepository.ObjectBoundInJavascript += OnObjectBoundInJavascript;
            }

            // Detaches in the reverse order of attaching, while the browser is still reachable
            // through stationUiSystem.
            void OnStationUiDisposingBrowser(object sender, EventArgs args)
            {
                IJavascriptObjectRepository javascriptObjectRepository = stationUiSystem.Browser.JavascriptObjectRepository;

                javascriptObjectRepository.ObjectBoundInJavascript -= OnObjectBoundInJavascript;
                javascriptObjectRepository.ResolveObject -= OnResolveObject;
            }

            stationUiSystem.CreatingBrowser += OnStationUiCreatingBrowser;
            stationUiSystem.DisposingBrowser += OnStationUiDisposingBrowser;

            // The station UI may have made its browser already, from its own station subscription;
            // its handlers are taken off first so that they are not attached twice.
            if (stationUiSystem.Browser is not null)
            {
                OnStationUiDisposingBrowser(stationUiSystem, EventArgs.Empty);
                OnStationUiCreatingBrowser(stationUiSystem, EventArgs.Empty);
            }

            // Adds to the station UI's own Unstarted state: entering it means the browser is gone,
            // and leaving it means the browser is starting. This machine ignores either forwarded
            // trigger in states where it doesn't apply.
            stationUiSystem.StateMachine.Configure(StationUiSystem.State.Unstarted)
                .OnEntryAsync(() => StateMachine.FireAsync(Trigger.StationUiBrowserStopped), "Tells the system that the StationUISystem stopped.")
                .OnExitAsync(() => StateMachine.FireAsync(Trigger.StationUiBrowserStarted), "Tells the system that the StationUISystem started.");

            // A new token re-derives the identity. No initial call is requested here, because the
            // station subscription below requests one.
            ServiceSystem.Communication.SubscribeAsync<AuthenticationToken>(notifyAboutCurrentState: false, onChange: _ => HandleStationIdentityTokenChange());
            // Passes station?.Id as the interest getter and asks for an initial call, which builds
            // the identity as soon as both the token and the station exist.
            ServiceSystem.Communication.SubscribeAsync(notifyAboutCurrentState: true, interestGetter: (Station station) => station?.Id, onChange: _ => HandleStationIdentityTokenChange());

            // Each of these pairs forwards another system's state change as a boolean.
            // NotifyAboutCurrentStateAsync sends the same values on entering Running, so the page
            // is right whichever happens first.
            OpenVRSystem.Instance.StateMachine.Configure(OpenVRSystem.State.Connected)
                .OnEntryAsync(() => EvaluateScriptAsync(InteropMethodName.SteamVRChanged, new { isRunning = true }), "Tells the web page that SteamVR is running now.")
                .OnExitAsync(() => EvaluateScriptAsync(InteropMethodName.SteamVRChanged, new { isRunning = false }), "Tells the web page that SteamVR isn't running anymore.");

            OverlaySystem.Instance.StateMachine.Configure(OverlaySystem.State.DashboardVisible)
                .OnEntryAsync(() => EvaluateScriptAsync(InteropMethodName.DashboardChanged, new { isVisible = true }), "Tells the web page that the dashboard is shown.")
                .OnExitAsync(() => EvaluateScriptAsync(InteropMethodName.DashboardChanged, new { isVisible = false }), "Tells the web page that the dashboard is hidden.");

            StationUiInteropIdleSystem.Instance.StateMachine.Configure(StationUiInteropIdleSystem.State.Idle)
                .OnEntryAsync(() => EvaluateScriptAsync(InteropMethodName.IdleChanged, new { isIdle = true }), "Tells the web page that the station is idle now.")
                .OnExitAsync(() => EvaluateScriptAsync(InteropMethodName.IdleChanged, new { isIdle = false }), "Tells the web page that the station isn't idle anymore.");

            // Hooks every transition rather than one state, because the app entry depends on the
            // destination state.
            OpenVRSceneAppSystem.Instance.StateMachine.OnTransitionedAsync(transition => NotifyAboutAppStateAsync(transition.Destination));

            IdleModeSystem.Instance.StateMachine.Configure(IdleModeSystem.State.Running)
                .OnEntryAsync(() => EvaluateScriptAsync(InteropMethodName.IdleModeChanged, new { isRunning = true }), "Tells the web page that the station is running the idle mode.")
                .OnExitAsync(() => EvaluateScriptAsync(InteropMethodName.IdleModeChanged, new { isRunning = false }), "Tells the web page that the station isn't running the idle mode anymore.");
        }
        /// <summary>
        /// Reads both values fresh instead of using the one the subscription passes, so either
        /// trigger builds the same identity. If either value is missing, the previous
        /// StationIdentity is kept and nothing is sent.
        /// </summary>
        public async Task HandleStationIdentityTokenChange()
        {
            AuthenticationToken token = await ServiceSystem.Communication.GetAsync<AuthenticationToken>().ConfigureAwait(false);
            Station station = await ServiceSystem.Communication.GetAsync<Station>().ConfigureAwait(false);

            if (token == null || station == null)
            {
                return;
            }

            StationIdentity = new StationIdentity
            {
                Id = station.Id,
                Token = token.Value
            };

            await NotifyAboutStationIdentityAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Moves the binding handlers from the old video reel form to the new one. Passing null
        /// detaches and tells the page the app state. Passing the form already set does nothing.
        /// </summary>
        public async Task SetVideoReelFormAsync(VideoReelForm videoReelForm)
        {
            if (ReferenceEquals(_videoReelForm, videoReelForm))
            {
                return;
            }

            if (_videoReelForm?.Browser?.IsBrowserInitialized == true)
            {
                IJavascriptObjectRepository javascriptObjectRepository = _videoReelForm.Browser.JavascriptObjectRepository;

                javascriptObjectRepository.ObjectBoundInJavascript -= OnObjectBoundInJavascript;
                javascriptObjectRepository.ResolveObject -= OnResolveObject;
            }

            _videoReelForm = videoReelForm;

            if (_videoReelForm == null)
            {
                // VideoReelForm.Instance may still be set here, in which case the page keeps
                // getting the video_reel entry. Otherwise it gets the scene app's current state.
                await NotifyAboutAppStateAsync(OpenVRSceneAppSystem.Instance.StateMachine.State).ConfigureAwait(false);
                return;
            }

            IJavascriptObjectRepository newJavascriptObjectRepository = _videoReelForm.Browser.JavascriptObjectRepository;

            newJavascriptObjectRepository.ResolveObject += OnResolveObject;
            newJavascriptObjectRepository.ObjectBoundInJavascript += OnObjectBoundInJavascript;

            // The new form's page needs the identity. This re-reads token and station and sends
            // StationIdentityChanged, which EvaluateScriptAsync delivers to the video reel browser
            // once it has bound interopToCEF.
            await HandleStationIdentityTokenChange().ConfigureAwait(false);
            await NotifyAboutAppStateAsync(OpenVRSceneAppSystem.Instance.StateMachine.State).ConfigureAwait(false);
        }

        /// <summary>
        /// Start only takes effect from Unstarted. The entry actions may then cascade straight to
        /// Running if the browser and the binding are already in place.
        /// </summary>
        protected override Task DoStartAsync()
        {
            return StateMachine.FireAsync(Trigger.Start);
        }
        /// <summary>
        /// Sends every value the page tracks, awaiting each call so they reach the page in this
        /// order. It runs on each entry into Running, including reentry.
        /// </summary>
        public async Task NotifyAboutCurrentStateAsync()
        {
            await NotifyAboutStationIdentityAsync().ConfigureAwait(false);
            await NotifyAboutAudioVolumeAsync().ConfigureAwait(false);

            // Forced, so the page gets a device list even when nothing changed. It still passes
            // through the 30-second Sample, so it arrives at the end of the current window.
            await UpdateDeviceInfosAndNotifyAsync(onlyNotifyIfChanged: false).ConfigureAwait(false);

            await EvaluateScriptAsync(InteropMethodName.SteamVRChanged, new { isRunning = OpenVRSystem.Instance.StateMachine.IsInState(OpenVRSystem.State.Connected) }).ConfigureAwait(false);
            await EvaluateScriptAsync(InteropMethodName.DashboardChanged, new { isVisible = OverlaySystem.Instance.StateMachine.IsInState(OverlaySystem.State.DashboardVisible) }).ConfigureAwait(false);
            await EvaluateScriptAsync(InteropMethodName.IdleChanged, new { isIdle = StationUiInteropIdleSystem.Instance.StateMachine.IsInState(StationUiInteropIdleSystem.State.Idle) }).ConfigureAwait(false);

            await NotifyAboutAppStateAsync(OpenVRSceneAppSystem.Instance.StateMachine.State).ConfigureAwait(false);
            await EvaluateScriptAsync(InteropMethodName.IdleModeChanged, new { isRunning = IdleModeSystem.Instance.StateMachine.IsInState(IdleModeSystem.State.Running) }).ConfigureAwait(false);

            // The booking is null when the UI browser isn't ready, the call fails, or the result
            // isn't an object; that null overwrites any booking stored earlier.
            var bookingInfo = await EvaluateScriptOnUiBrowserAsync<BookingInfo>(InteropMethodName.GetBooking).ConfigureAwait(false);
            DataStore.Instance.BookingInfo = bookingInfo;
        }

        private async Task NotifyAboutStationIdentityAsync()
        {
            if (StationIdentity != null)
            {
                await EvaluateScriptAsync(InteropMethodName.StationIdentityChanged, argument: StationIdentity).ConfigureAwait(false);
            }
        }
        private async Task NotifyAboutAudioVolumeAsync()
        {
            if (_audioController != null)
            {
                // A null volume from the controller is sent as 0.
                await EvaluateScriptAsync(InteropMethodName.AudioChanged, new { volume = _audioController.Volume.GetValueOrDefault() }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sends a one-element array describing the current app, or an empty array when there is
        /// none. The first four states count as no scene app, so app is null there.
        /// </summary>
        private Task NotifyAboutAppStateAsync(OpenVRSceneAppSystem.State state)
        {
            bool stateIsNoSceneApp = state == OpenVRSceneAppSystem.State.Unstarted ||
                state == OpenVRSceneAppSystem.State.WaitingForOpenVRConnection ||
                state == OpenVRSceneAppSystem.State.Polling ||
                state == OpenVRSceneAppSystem.State.NoSceneApp;

            Game app = stateIsNoSceneApp ? null : OpenVRSceneAppSystem.Instance.CurrentSceneApp;

            // The video reel takes precedence: an open form, or the video reel as the current app,
            // yields a fixed entry. That entry is reported as Rendering, with null id, preset,
            // ownership and license.
            if (VideoReelForm.Instance != null || app == Game.VideoReel)
            {
                return EvaluateScriptAsync(InteropMethodName.AppChanged, new[]
                {
                    new
                    {
                        id = (string)null,
                        type = "video_reel",
                        state = (OpenVRSceneAppSystem.State?)OpenVRSceneAppSystem.State.Rendering,
                        appType = "video_reel",
                        game = new
                        {
                            id = Game.VideoReel.Id,
                            title = Game.VideoReel.Title
                        },
                        preset = (object)null,
                        ownership = (object)null,
                        license = (object)null
                    }
                });
            }

            string appType;
            // The checks run in order, so a Game for which IsLauncher returns true is reported as
            // launcher before the tutorial or unknown checks.
            if (app.IsLauncher())
            {
                appType = "launcher";
            }
            else if (app == Game.Tutorial || app == Game.LegacyStandaloneTutorial)
            {
                appType = "tutorial";
            }
            else if (app?.IsUnknown == true)
            {
                appType = "unknown_game";
            }
            else if (app != null)
            {
                appType = "game";
            }
            else
            {
                // No app and no video reel: the page receives an empty array.
                return EvaluateScriptAsync(InteropMethodName.AppChanged, Array.Empty<object>());
            }

            return EvaluateScriptAsync(InteropMethodName.AppChanged, new[]
            {
                new
                {
                    // For unknown games the ids are withheld and the title comes from
                    // Game.Unknown. For example, a known game while Rendering gives type "game",
                    // state Rendering and its own id and title.
                    id = app?.IsUnknown == true ? null : app?.Id,
                    type = appType,
                    state = stateIsNoSceneApp ? null : (OpenVRSceneAppSystem.State?)state,
                    appType = appType,
                    game = new
                    {
                        id = app?.IsUnknown == true ? null : app?.Id,
                        title = app?.IsUnknown == true ? Game.Unknown.Title : app?.Title
                    },
                    preset = app?.Preset == null ? null : new
                    {
                        id = app.Preset.Id,
                        title = app.Preset.Title
                    },
                    ownership = app == null || app.OwnershipId == null ? null : new { id = app.OwnershipId },
                    license = app == null || app.LicenseId == null ? null : new { id = app.LicenseId }
                }
            });
        }
        /// <summary>
        /// Reads all 64 device slots from OpenVR, caches them, and pushes the connected devices
        /// that have a serial number to the throttle subject. If OpenVR.System is null, only the
        /// poll target moves.
        /// </summary>
        private async Task UpdateDeviceInfosAndNotifyAsync(bool onlyNotifyIfChanged)
        {
            // Set first, even when OpenVR isn't available, so OnPolled doesn't retry on every
            // poll.
            _deviceInfoPollTargetTime = DateTime.UtcNow + _deviceInfoPollingInterval;

            CVRSystem system = OpenVR.System;

            if (system != null)
            {
                bool atLeastOneInfoHasChanged = false;

                for (uint i = 0; i < 64; i++)
                {
                    // Class and role are kept only when they differ from their enum default;
                    // otherwise they become null.
                    var info = new DeviceInfo
                    {
                        IsConnected = system.IsTrackedDeviceConnected(i),
                        Class = system.GetTrackedDeviceClass(i) is var @class && @class != default(ETrackedDeviceClass) ? @class : default(ETrackedDeviceClass?),
                        ControllerRole = system.GetControllerRoleForTrackedDeviceIndex(i) is var controllerRole && controllerRole != default(ETrackedControllerRole) ? controllerRole : default(ETrackedControllerRole?)
                    };

                    var serialNumber = new StringBuilder((int)OpenVR.k_unMaxPropertyStringSize);
                    // Seeded with a failure value, so the serial counts as read only when the call
                    // reports success. The same variable is reused for each later property read.
                    var tempError = ETrackedPropertyError.TrackedProp_CouldNotContactServer;
                    system.GetStringTrackedDeviceProperty(i, ETrackedDeviceProperty.Prop_SerialNumber_String, serialNumber, OpenVR.k_unMaxPropertyStringSize, ref tempError);
                    // An empty serial keeps the device out of the list sent to the page.
                    info.SerialNumber = tempError == ETrackedPropertyError.TrackedProp_Success ? serialNumber.ToString() : string.Empty;

                    info.ProvidesBatteryStatus = system.GetBoolTrackedDeviceProperty(i, ETrackedDeviceProperty.Prop_DeviceProvidesBatteryStatus_Bool, ref tempError);
                    if (tempError != ETrackedPropertyError.TrackedProp_Success)
                    {
                        info.ProvidesBatteryStatus = false;
                    }

                    // The charging read decides whether battery is read. If it fails, IsCharging
                    // and Battery both become null; if only the percentage read fails, only
                    // Battery becomes null.
                    info.IsCharging = system.GetBoolTrackedDeviceProperty(i, ETrackedDeviceProperty.Prop_DeviceIsCharging_Bool, ref tempError);

                    if (tempError == ETrackedPropertyError.TrackedProp_Success)
                    {
                        info.Battery = system.GetFloatTrackedDeviceProperty(i, ETrackedDeviceProperty.Prop_DeviceBatteryPercentage_Float, ref tempError);
                        if (tempError != ETrackedPropertyError.TrackedProp_Success)
                        {
                            info.Battery = null;
                        }
                    }
                    else
                    {
                        info.IsCharging = null;
                        info.Battery = null;
                    }

                    // The comparison only sets the change flag. Every slot is overwritten
                    // regardless, so the baseline is always the last read.
                    if (_deviceInfos[i].IsDifferentEnoughComparedTo(info))
                    {
                        atLeastOneInfoHasChanged = true;
                    }

                    _deviceInfos[i] = info;
                }

                // A forced update (onlyNotifyIfChanged false) sends even when nothing changed; an
                // empty filtered list is sent too, so the page drops its devices once every device
                // disconnects.
                if (!atLeastOneInfoHasChanged && onlyNotifyIfChanged)
                {
                    return;
                }

                // Filtered from the whole array, so three connected devices with serials give a
                // list of three, whichever indices they occupy.
                var filteredInfos = _deviceInfos.Where(info => info.IsConnected && !string.IsNullOrWhiteSpace(info.SerialNumber)).ToList();

                try
                {
                    // The list enters the current Sample window, and the page gets the newest list
                    // at the next tick.
                    _deviceInfoSendingSubject.OnNext(filteredInfos);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Tried sending device infos to the throttling subject.");
                }
            }
        }

        /// <summary>
        /// Calls window.interopToJS.&lt;name&gt; on the station UI browser, and also on the video
        /// reel browser but only for StationIdentityChanged. A browser that isn't initialized or
        /// hasn't bound interopToCEF is skipped, so calls made before binding are dropped. A
        /// response without Success is logged, not thrown.
        /// </summary>
        private async Task EvaluateScriptAsync(InteropMethodName methodName, object argument = null)
        {
            string methodNameString = methodName.ToString();
            // For example, DevicesChanged becomes devicesChanged.
            methodNameString = char.ToLowerInvariant(methodNameString[0]).ToString() + methodNameString.Substring(1);
            methodNameString = $"window.interopToJS.{methodNameString}";

            // The argument goes over as one JSON string, so the page receives text to parse rather
            // than an object.
            object[] args = argument == null ? Array.Empty<object>() : new object[] { JsonConvert.SerializeObject(argument) };
            // The identity carries the token, so its value is never written to the log.
            string loggedArgument = methodName == InteropMethodName.StationIdentityChanged ? "(redacted)" : JsonConvert.SerializeObject(argument, Formatting.Indented);

            // A null video reel browser stays in the array but fails the browser?. check.
            foreach (IWebBrowserInternal browser in new IWebBrowserInternal[] { StationUiSystem.Instance.Browser, _videoReelForm?.Browser })
            {
                if (browser?.IsBrowserInitialized == true && browser.JavascriptObjectRepository.IsBound("interopToCEF") &&
                    (!ReferenceEquals(browser, _videoReelForm?.Browser) || methodName == InteropMethodName.StationIdentityChanged))
                {
                    JavascriptResponse response = await browser.EvaluateScriptAsync(methodNameString, args).ConfigureAwait(false);

                    if (response.Success)
                    {
                        // Successful calls are traced only when the LogCefInterop launch toggle is
                        // on, while failures are always logged.
                        if (LaunchArguments.Toggles[LaunchArguments.ToggleArgument.LogCefInterop])
                        {
                            if (argument == null)
                            {
                                Logger.Trace("Evaluated JS method '{0}' without any argument.", methodName);
                            }
                            else
                            {
                                Logger.Trace("Evaluated JS method '{0}' with arguments:\n{1}", methodName, loggedArgument);
                            }
                        }
                    }
                    else
                    {
                        if (argument == null)
                        {
                            Logger.Error("Evaluated JS method '{0}' without any argument. Response:\n{1}", methodName, JsonConvert.SerializeObject(response, Formatting.Indented));
                        }
                        else
                        {
                            Logger.Error("Evaluated JS method '{0}' with arguments:\n{1}\nResponse:\n{2}", methodName, loggedArgument, JsonConvert.SerializeObject(response, Formatting.Indented));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Like EvaluateScriptAsync, but only for the station UI browser, and it returns the JS
        /// function's result as T. It returns null when the browser isn't ready or the response
        /// reports failure.
        /// </summary>
        private async Task<T> EvaluateScriptOnUiBrowserAsync<T>(InteropMethodName methodName, object argument = null) where T : class
        {
            string methodNameString = methodName.ToString();
            methodNameString = char.ToLowerInvariant(methodNameString[0]).ToString() + methodNameString.Substring(1);
            methodNameString = $"window.interopToJS.{methodNameString}";

            object[] args = argument == null ? Array.Empty<object>() : new object[] { JsonConvert.SerializeObject(argument) };

            IWebBrowserInternal browser = StationUiSystem.Instance.Browser;
            if (browser?.IsBrowserInitialized != true || !browser.JavascriptObjectRepository.IsBound("interopToCEF"))
            {
                return null;
            }

            JavascriptResponse response = await browser.EvaluateScriptAsync(methodNameString, args).ConfigureAwait(false);

            if (response.Success)
            {
                if (LaunchArguments.Toggles[LaunchArguments.ToggleArgument.LogCefInterop])
                {
                    if (argument == null)
                    {
                        Logger.Trace("Evaluated JS method '{0}' without any argument.", methodName);
                    }
                    else
                    {
                        Logger.Trace("Evaluated JS method '{0}' with arguments:\n{1}", methodName, JsonConvert.SerializeObject(argument, Formatting.Indented));
                    }
                }

                // A JS object comes back as a dictionary and is converted through JSON; a JS value
                // of some other type yields null.
                return response.Result as T ?? (response.Result is IDictionary<string, object> result ? JObject.FromObject(result).ToObject<T>() : null);
            }
            else
            {
                if (argument == null)
                {
                    Logger.Error("Evaluated JS method '{0}' without any argument. Response:\n{1}", methodName, JsonConvert.SerializeObject(response, Formatting.Indented));
                }
                else
                {
                    Logger.Error("Evaluated JS method '{0}' with arguments:\n{1}\nResponse:\n{2}", methodName, JsonConvert.SerializeObject(argument, Formatting.Indented), JsonConvert.SerializeObject(response, Formatting.Indented));
                }

                return null;
            }
        }
        /// <summary>
        /// CefSharp raises this when page JS asks for an object, and only interopToCEF is served.
        /// The station UI and video reel repositories share this handler, so the sender decides
        /// which object is registered.
        /// </summary>
        private void OnResolveObject(object sender, JavascriptBindingEventArgs eventArgs)
        {
            if (eventArgs.ObjectName != "interopToCEF")
            {
                return;
            }

            // One audio controller is shared across binds until Running is left.
            if (_audioController == null)
            {
                _audioController = new AudioController();
                _audioController.VolumeChanged += OnVolumeChanged;
            }

            // The video reel repository gets VideoReelCefInterop, and any other sender gets
            // CefInterop over the shared audio controller. With isAsync true, CefSharp exposes the
            // methods to JS as promise-returning calls.
            eventArgs.ObjectRepository.Register("interopToCEF", ReferenceEquals(sender, _videoReelForm?.Browser.JavascriptObjectRepository) ? (object)new VideoReelCefInterop() : new CefInterop(_audioController), isAsync: true);
        }
        /// <summary>
        /// A bind on the video reel browser needs only the identity. A bind on the station UI fires
        /// ObjectBound, which moves WaitingForBoundObject to Running or re-enters Running to resend
        /// the full state.
        /// </summary>
        private async void OnObjectBoundInJavascript(object sender, JavascriptBindingEventArgs eventArgs)
        {
            if (eventArgs.ObjectName != "interopToCEF")
            {
                return;
            }

            if (ReferenceEquals(sender, _videoReelForm?.Browser.JavascriptObjectRepository))
            {
                await NotifyAboutStationIdentityAsync().ConfigureAwait(false);
                return;
            }

            await StateMachine.FireAsync(Trigger.ObjectBound).ConfigureAwait(false);
        }
        /// <summary>
        /// Runs on each OpenVR poll but refreshes only once the five-second target has passed; the
        /// refresh itself moves the target.
        /// </summary>
        private async void OnPolled(object sender, EventArgs eventArgs)
        {
            if (_deviceInfoPollTargetTime <= DateTime.UtcNow)
            {
                await UpdateDeviceInfosAndNotifyAsync(onlyNotifyIfChanged: true).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Device activation, deactivation, update and role change refresh at once instead of
        /// waiting for the poll interval. The results still reach the page only through the
        /// 30-second Sample.
        /// </summary>
        private async void OnEventPolled(object sender, VREvent_t vrEvent)
        {
            var eventType = (EVREventType)vrEvent.eventType;

            if (eventType == EVREventType.VREvent_TrackedDeviceActivated ||
                eventType == EVREventType.VREvent_TrackedDeviceDeactivated ||
                eventType == EVREventType.VREvent_TrackedDeviceUpdated ||
                eventType == EVREventType.VREvent_TrackedDeviceRoleChanged)
            {
                await UpdateDeviceInfosAndNotifyAsync(onlyNotifyIfChanged: true).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// The volume argument is unused; NotifyAboutAudioVolumeAsync reads the controller's
        /// current Volume.
        /// </summary>
        private async void OnVolumeChanged(object sender, float? volume)
        {
            await NotifyAboutAudioVolumeAsync().ConfigureAwait(false);
        }
    }
}
