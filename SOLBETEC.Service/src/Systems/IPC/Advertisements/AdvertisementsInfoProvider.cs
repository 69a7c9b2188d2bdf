/*
 * Serves advertisement state to an IPC client and forwards the client's ad impressions to an HTTP
 * tracking endpoint. The constructor hooks three communication feeds. A new authentication token
 * replaces the bearer header. A station change rebuilds the organization and station ids. An
 * experience change sets the advertising flag, starts a new session id and pushes the info to the
 * client's callback. Impressions get ids read fresh from the same communication store, are tagged
 * with the current session id and are posted in the background.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Newtonsoft.Json;
using NLog;
using SOLBETEC.IPC.Advertisements;
using SOLBETEC.Service.Data;
using SOLBETEC.Service.Utilities;
using ValvaTec.Communication.Data.Models;
using AuthenticationHeaderValue = System.Net.Http.Headers.AuthenticationHeaderValue;
using Models = ValvaTec.Communication.Data.Models;

namespace SOLBETEC.Service.Systems.IPC.Advertisements
{
    internal sealed class AdvertisementsInfoProvider : IpcInfoProviderBase, IAdvertisementsInfoProvider
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Impressions are posted to this base address itself, because SendImpressionAsync passes
        /// an empty relative URI.
        /// </summary>
        private readonly HttpClient _client = new HttpClient {BaseAddress = new Uri(LaunchArguments.Strings[LaunchArguments.StringArgument.AdTrackingFunctionName])};
        /// <summary>
        /// Groups impressions. It is replaced on every experience notification that gets past the
        /// null checks, so impressions sent after an experience change carry a new session.
        /// </summary>
        private Guid _sessionId = Guid.NewGuid();
        private AdvertisementsInfo _advertisementInfo;
        /// <summary>
        /// Together with the status code below, remembers the last failure that was logged so that
        /// repeats within the same session are not logged again.
        /// </summary>
        private Guid? _lastErrorSessionId;
        private HttpStatusCode? _lastErrorHttpStatusCode;
        private Func<AdvertisementsInfo, bool> _advertisementInfoChangeSubscription;

        [UsedImplicitly]
        public AdvertisementsInfoProvider()
        {
            // Each subscription is waited on synchronously, so all three feeds are hooked before
            // the constructor returns.
            ServiceSystem.Communication.SubscribeAsync<AuthenticationToken>(true, _ => StationIdentityTokenChangedAsync()).GetAwaiter().GetResult();
            ServiceSystem.Communication.SubscribeAsync<Models.Station>(true, _ => UpdateAdvertisementInfoAsync()).GetAwaiter().GetResult();
            ServiceSystem.Communication.SubscribeAsync<Models.Experience>(true, _ => NotifyAboutAdvertisementInfoChangedAsync()).GetAwaiter().GetResult();
        }

        public override void ResetAllSubscriptions()
        {
            _advertisementInfoChangeSubscription = null;
        }

        public void SubscribeToAdvertisementChanges(Func<AdvertisementsInfo, bool> subscription)
        {
            _advertisementInfoChangeSubscription = subscription;
            // The info must be built first, because the notify step returns early while no info
            // exists. Notifying also issues a new session id.
            UpdateAdvertisementInfoAsync().GetAwaiter().GetResult();
            NotifyAboutAdvertisementInfoChangedAsync().GetAwaiter().GetResult();
        }

        public void TrackImpression(TrackedImpression trackedImpression)
        {
            // Fire-and-forget: the client call returns at once, and HTTP failures only reach the
            // log inside SendImpressionAsync.
            Task.Run(() => SendImpressionAsync(trackedImpression));
        }

        private async Task StationIdentityTokenChangedAsync()
        {
            AuthenticationToken token = await ServiceSystem.Communication.GetAsync<AuthenticationToken>().ConfigureAwait(false);
            // Clears all default headers before setting Authorization. A null token gives a Bearer
            // header with no parameter.
            _client.DefaultRequestHeaders.Clear();
            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token?.Value);
        }

        private async Task SendImpressionAsync(TrackedImpression trackedImpression)
        {
            if (trackedImpression == null)
            {
                return;
            }

            Models.Organization organization = await ServiceSystem.Communication.GetAsync<Models.Organization>().ConfigureAwait(false);
            Models.Station station = await ServiceSystem.Communication.GetAsync<Models.Station>().ConfigureAwait(false);
            Models.Experience experience = await ServiceSystem.Communication.GetAsync<Models.Experience>().ConfigureAwait(false);
            Models.Location location = await ServiceSystem.Communication.GetAsync<Models.Location>().ConfigureAwait(false);

            // Ids missing from the communication store stay null. The booking id comes from the
            // local data store rather than from the communication feed.
            RecordedImpression impression = new RecordedImpression(trackedImpression)
            {
                Session = new Session(_sessionId.ToString()),
                OrganizationId = organization?.Id,
                StationId = station?.Id,
                LauncherId = experience?.Launcher.Id,
                ExperienceId = experience?.Id,
                BookingId = Singleton<DataStore>.Instance.BookingInfo?.Id,
                LocationId = location?.Id
            };

            try
            {
                using (var content = new StringContent(JsonConvert.SerializeObject(impression), Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = await _client.PostAsync(string.Empty, content).ConfigureAwait(false))
                {
                    // Logs a failure only when the session or the status differs from the last
                    // logged one. For example, three 500 responses in one session give one
                    // warning, a following 503 gives another, and a 500 after a new session logs
                    // again.
                    if (!response.IsSuccessStatusCode && (_sessionId != _lastErrorSessionId || _lastErrorHttpStatusCode != response.StatusCode))
                    {
                        _logger.Warn("Unable to send {impression}: {reason}.", trackedImpression, response.ReasonPhrase);
                        _lastErrorSessionId = _sessionId;
                        _lastErrorHttpStatusCode = response.StatusCode;
                    }
                }
            }
            catch (Exception exception)
            {
                // Exceptions during serialization or sending are always logged, without the
                // deduplication above.
                _logger.Warn(exception, "Tried to send {impression}.", trackedImpression);
            }
        }

        private async Task UpdateAdvertisementInfoAsync()
        {
            Models.Station station = await ServiceSystem.Communication.GetAsync<Models.Station>().ConfigureAwait(false);
            if (station == null)
            {
                return;
            }

            // A station change replaces the whole info object, so the advertising flag is not
            // carried over until the next experience notification sets it. The client is not
            // notified here.
            _advertisementInfo = new AdvertisementsInfo
            {
                OrganizationId = station.Organization?.Id,
                StationId = station.Id
            };
        }

        private async Task NotifyAboutAdvertisementInfoChangedAsync()
        {
            if (_advertisementInfo == null)
            {
                return;
            }

            Models.Experience experience = await ServiceSystem.Communication.GetAsync<Models.Experience>().ConfigureAwait(false);
            if (experience == null)
            {
                return;
            }

            _advertisementInfo.IsAdmixEnabled = experience.IsAdvertisingEnabled;
            // Every notification that reaches the subscriber starts a new impression session.
            _sessionId = Guid.NewGuid();

            Notify(_advertisementInfoChangeSubscription, _advertisementInfo);
        }
    }

    /// <summary>
    /// Serializable copy of the IPC headset data. FieldOfView is written to JSON as field_of_view.
    /// </summary>
    [Serializable]
    public sealed class Headset
    {
        [field: JsonProperty("field_of_view")]
        public readonly float FieldOfView;

        public readonly SOLBETEC.IPC.Vector3 Position;
        public readonly SOLBETEC.IPC.Vector3 Rotation;

        public Headset(SOLBETEC.IPC.Advertisements.Headset headset)
        {
            FieldOfView = headset.FieldOfView;
            Position = headset.Position;
            Rotation = headset.Rotation;
        }
    }
}
