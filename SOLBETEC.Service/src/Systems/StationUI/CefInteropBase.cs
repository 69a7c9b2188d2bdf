/*
 * Defines the members exposed to the page's JavaScript under BoundObjectName. Subclasses implement
 * the commands, which take JSON strings, while the base answers station identity and cached-file
 * lookups and forwards state notifications. Each synchronous member here blocks on async
 * Communication, file-cache or singleton calls so it can return a plain value to the page. Method
 * calls are traced only when the LogCefInterop toggle is set.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CefSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using SOLBETEC.Service.Data;
using SOLBETEC.Service.Services;
using SOLBETEC.Service.Services.Interfaces;
using SOLBETEC.Service.Utilities;

// Ignoring naming conventions cause we need to match the JavaScript methodology.
// ReSharper disable InconsistentNaming
// ReSharper disable IdentifierTypo
namespace SOLBETEC.Service.Systems.StationUI
{
    internal abstract class CefInteropBase
    {
        public const string BoundObjectName = "interopToCEF";

        protected readonly IFileCache FileCache = new FileCache();

        public abstract void PanelsChanged(string json);
        public abstract void StationChanged(string json);
        public abstract void GamesChanged(string json);
        public abstract void BookingChanged(string json);
        public abstract string StartGame(string json);
        public abstract void CancelLaunch();
        public abstract void QuitCurrentApp();
        public abstract void SetDashboard(string json);
        public abstract void ForceSetIdle(string json);
        public abstract void SetAudio(string json);
        public abstract void RestartBrowser();
        public abstract void RestartBackgroundService();
        public abstract void InsertSession(string json);
        public abstract string GetAllSessions();
        public abstract void DeleteAllSessions();

        /// <summary>
        /// CallerMemberName fills methodName with the caller's name. With the toggle on, json must
        /// be valid JSON, since it is parsed and re-indented for the trace.
        /// </summary>
        protected static void LogMethodCall(string json = null, [CallerMemberName] string methodName = "")
        {
            if (!LaunchArguments.Toggles[LaunchArguments.ToggleArgument.LogCefInterop])
                return;

            if (json == null)
            {
                Logger.Trace("Method '{0}' was called without any argument.", methodName);
                return;
            }

            Logger.Trace("Method '{0}' was called with arguments:\n{1}", methodName, JToken.Parse(json).ToString(Formatting.Indented));
        }

        /// <summary>
        /// Blocks on both Communication lookups. If either is missing, it logs a fatal entry with
        /// the interop system's state yet still returns JSON, with null in the missing fields.
        /// </summary>
        public string GetStationIdentity()
        {
            LogMethodCall();

            var authenticationToken = ServiceSystem.Communication.GetAsync<ValvaTec.Communication.Data.Models.AuthenticationToken>()
                .GetAwaiter()
                .GetResult();
            var station = ServiceSystem.Communication.GetAsync<ValvaTec.Communication.Data.Models.Station>()
                .GetAwaiter()
                .GetResult();
            if (authenticationToken == null || station == null)
            {
                Logger.Fatal("GetStationIdentity failed: '{authenticationToken}' - '{stationId}'. InteropSystem was in state '{state}'.", authenticationToken?.Value, station?.Id, Utilities.Singleton<StationUiInteropSystem>.Instance.StateMachine.State);
            }

            return JsonConvert.SerializeObject(new StationIdentity {Id = station?.Id, Token = authenticationToken?.Value});
        }

        public string GetCachedFilePath(string json)
        {
            LogMethodCall(json);

            var urlObject = JsonConvert.DeserializeAnonymousType(json, new {url = string.Empty});
            var url = urlObject.url;
            var filePath = FileCache.GetLocalFilePathAsync(url)
                .GetAwaiter()
                .GetResult();
            if (filePath == null)
            {
                // Not awaited, so the download's outcome and any exception are not seen here.
                Task.Run(() => FileCache.DownloadAndCacheFileAsync(url));
                return null;
            }

            return $"file-cache://{Path.GetFileName(filePath)}";
        }

        /// <summary>
        /// Runs the interop system's notification synchronously on the calling thread.
        /// </summary>
        public void NotifyAboutCurrentState() => Utilities.Singleton<StationUiInteropSystem>.Instance.NotifyAboutCurrentStateAsync()
            .GetAwaiter()
            .GetResult();

        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
// ReSharper restore IdentifierTypo
// ReSharper restore InconsistentNaming
