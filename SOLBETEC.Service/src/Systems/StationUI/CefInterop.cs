/*
 * Turns JSON calls from the browser-hosted station UI into service actions: storing panel and
 * booking data in the shared `DataStore`, starting, cancelling and quitting apps through
 * `AppLifetimeHandler`, changing dashboard visibility, forcing idle state, setting volume and
 * restarting the browser or background service. Each handler logs the call, reads only the fields
 * it expects through a Newtonsoft anonymous-type template, and blocks on any asynchronous work
 * with `GetAwaiter().GetResult()`. Because of this, the browser side receives control back only
 * after the action has finished. The session methods do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CefSharp;
using Newtonsoft.Json;
using SOLBETEC.Service.Commands;
using SOLBETEC.Service.Data;
using SOLBETEC.Service.Utilities;

namespace SOLBETEC.Service.Systems.StationUI
{
    internal sealed class CefInterop : CefInteropBase
    {
        private readonly AudioController _audioController;

        /// <summary>
        /// Serializes `PanelsChanged`, so concurrent calls log and replace the panel list one after
        /// another; the list from the last caller to take the lock remains.
        /// </summary>
        private readonly object _panelsChangedLock = new object();

        public CefInterop(AudioController audioController)
        {
            _audioController = audioController;
        }

        public override void PanelsChanged(string json)
        {
            lock (_panelsChangedLock)
            {
                LogMethodCall(json);
                // Replaces the whole list rather than merging it; a JSON `null` stores null.
                Singleton<DataStore>.Instance.PanelInfos = JsonConvert.DeserializeObject<List<PanelInfo>>(json);
            }
        }

        public override void StationChanged(string json)
        {
            LogMethodCall(json);
        }

        public override void GamesChanged(string json)
        {
            LogMethodCall(json);
        }

        public override void BookingChanged(string json)
        {
            LogMethodCall(json);
            var bookingInfo = JsonConvert.DeserializeObject<BookingInfo>(json);
            // A booking whose Id is missing or empty, or a JSON `null`, clears the stored booking;
            // for example `{"id":""}` stores null.
            Singleton<DataStore>.Instance.BookingInfo = string.IsNullOrEmpty(bookingInfo?.Id) ? null : bookingInfo;
        }

        public override string StartGame(string json)
        {
            LogMethodCall(json);

            // Fields missing from the JSON keep the template defaults, so an absent
            // `restartIfRunning` stays null and is later treated as false.
            var deserializedJson = JsonConvert.DeserializeAnonymousType(json, new { id = string.Empty, restartIfRunning = (bool?)null });

            // Requests for the tutorial are redirected to the legacy standalone tutorial id, and
            // `restartIfRunning` is kept; the new anonymous object has the same property names and
            // order, so it can replace the old one.
            if (deserializedJson.id == Game.Tutorial.Id) deserializedJson = new { id = Game.LegacyStandaloneTutorial.Id, deserializedJson.restartIfRunning };

            Logger.Info("Starting {0}.", deserializedJson.id);
            var launchResult = Singleton<AppLifetimeHandler>.Instance.LaunchAsync(deserializedJson.id, deserializedJson.restartIfRunning ?? false).GetAwaiter().GetResult();
            string launchResultCefString;
            // Collapses every launch result into one of four strings; any result not listed here
            // throws.
            switch (launchResult)
            {
                case LaunchResult.Started:
                case LaunchResult.AlreadyRunning:
                    launchResultCefString = "Succeeded";
                    break;
                case LaunchResult.IdUnknown:
                case LaunchResult.StartingSteamVRFailed:
                case LaunchResult.AllLaunchMethodsFailed:
                case LaunchResult.SceneAppSystemStopped:
                case LaunchResult.InstalledBranchNotInRestrictions:
                    launchResultCefString = "Failed";
                    break;
                case LaunchResult.AnotherAppStartRequested:
                case LaunchResult.Canceled:
                    launchResultCefString = "Canceled";
                    break;
                case LaunchResult.TimedOut:
                    launchResultCefString = "TimedOut";
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // The browser receives an envelope such as `{"data":"TimedOut"}`.
            return JsonConvert.SerializeObject(new { data = launchResultCefString });
        }

        public override void CancelLaunch()
        {
            LogMethodCall();
            Logger.Info("Canceling current launch if there is one.");
            Singleton<AppLifetimeHandler>.Instance.CancelLaunchAsync().GetAwaiter().GetResult();
        }

        public override void QuitCurrentApp()
        {
            LogMethodCall();
            Logger.Info("Quitting current app.");
            AppLifetimeHandler.QuitCurrentAppAsync().GetAwaiter().GetResult();
        }

        public override void SetDashboard(string json)
        {
            LogMethodCall(json);

            // Both fields are optional, so a call can change visibility, the lock, or both.
            var deserializedJson = JsonConvert.DeserializeAnonymousType(json, new { visible = (bool?)null, locked = (bool?)null });
            var stationUiSystem = Singleton<StationUiSystem>.Instance;

            if (deserializedJson.visible.HasValue) stationUiSystem.IsUiVisibleInDashboard = deserializedJson.visible.Value;
            // Locking pins visibility to the requested `visible` value, which is null if `visible`
            // was omitted; `{"locked":false}` clears the lock and leaves visibility unchanged.
            if (deserializedJson.locked.HasValue) stationUiSystem.UiVisibilityLockTargetState = deserializedJson.locked.Value ? deserializedJson.visible : null;
        }

        public override void ForceSetIdle(string json)
        {
            LogMethodCall(json);
            // A missing `idle` field means false.
            var deserializedJson = JsonConvert.DeserializeAnonymousType(json, new { idle = false });
            // Starts the forced change on every discovered idle system at once and waits for all
            // of them; failures surface together as an `AggregateException`.
            Task.WaitAll(DiscoverTypes.GetIdleSystems().Select(system => system.ForceSetAsync(deserializedJson.idle)).ToArray());
        }

        public override void SetAudio(string json)
        {
            LogMethodCall(json);
            // A missing `volume` field sets the volume to 0.
            var deserializedJson = JsonConvert.DeserializeAnonymousType(json, new { volume = default(float) });
            _audioController.Volume = deserializedJson.volume;
        }

        public override void RestartBrowser()
        {
            LogMethodCall();
            var stationUiSystem = Singleton<StationUiSystem>.Instance;
            // Restarts only a UI system that is already running, and finishes stopping before it
            // starts again.
            if (!stationUiSystem.IsRunning) return;

            stationUiSystem.StopAsync().GetAwaiter().GetResult();
            stationUiSystem.StartAsync().GetAwaiter().GetResult();
        }

        public override void RestartBackgroundService()
        {
            LogMethodCall();
            Singleton<ServiceSystem>.Instance.RestartAsync("").GetAwaiter().GetResult();
        }

        /// <summary>
        /// Session storage is not kept here: inserts and deletes are ignored and the listing is
        /// always empty.
        /// </summary>
        public override void InsertSession(string json) { }

        public override string GetAllSessions()
        {
            return string.Empty;
        }

        public override void DeleteAllSessions() { }
    }
}
