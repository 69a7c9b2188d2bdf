/*
 * Keeps locally stored station data in step with Pusher events. ConnectAsync connects, subscribes
 * to the station's private channel and binds handlers. Model events merge the pushed JSON into the
 * stored model and save it. Command events turn their payload into an object and pass it to a
 * callback. Several handlers refetch a model through the GraphQL service and store it with
 * FetchAndSetAsync. The bind helpers use _privateChannel directly, so they must run after it is
 * assigned.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValvaTec.Communication.Data;
using ValvaTec.Communication.Data.Models;
using ValvaTec.Communication.Exceptions;
using ValvaTec.Communication.Extensions;
using ValvaTec.Communication.GraphQl;
using ValvaTec.Communication.WebSocket.Pusher;

namespace ValvaTec.Communication.WebSocket
{
	internal sealed class WebSocketNotifier : IWebSocketNotifier
	{
		private readonly IDataRepository _dataRepository;
		private readonly IGraphQlService _graphQlService;
		private readonly IPusherClient _pusherClient;
		private readonly JsonSerializer _jsonSerializer;

		private IChannel _presenceChannel;
		private IChannel _privateChannel;

		internal WebSocketNotifier(IDataRepository dataRepository, IGraphQlService graphQlService, IPusherClient pusherClient, JsonSerializer jsonSerializer)
		{
			_dataRepository = dataRepository;
			_graphQlService = graphQlService;
			_pusherClient = pusherClient;
			_jsonSerializer = jsonSerializer;
		}

		public async Task ConnectAsync(PusherConfiguration pusherConfiguration, AuthenticationToken authenticationToken, string stationId, CancellationToken cancellationToken)
		{
			// On reconnect, handlers on the earlier channels are removed and the old connection is
			// closed before a new one opens.
			if (_presenceChannel != null || _privateChannel != null)
			{
				await DisconnectAsync().ConfigureAwait(false);
			}

			var state = await _pusherClient.ConnectAsync(pusherConfiguration, authenticationToken, cancellationToken).ConfigureAwait(false);
			// A state other than Connected or AlreadyConnected throws before any channel is
			// subscribed.
			if (!state.IsConnected())
			{
				throw new PusherConnectionException(state);
			}

			_privateChannel = await _pusherClient.SubscribeAsync($"private-App.Station.{stationId}", cancellationToken).ConfigureAwait(false);

			// Station and Experience events refetch the full model after the merge is stored.
			// Organization and Location events only merge and store.
			SubscribeToModelEvent<Station>(cancellationToken, callback: async (_, __) => await FetchAndSetAsync<Station>(cancellationToken));
			SubscribeToModelEvent<Experience>(cancellationToken, callback: async (_, __) => await FetchAndSetAsync<Experience>(cancellationToken));
			SubscribeToModelEvent<Organization>(cancellationToken);
			SubscribeToModelEvent<Location>(cancellationToken);

			// The ReloadStationGame payload is ignored; the event only triggers a full Station
			// refetch.
			SubscribeToCommandEvent<StationContent>(_ => FetchAndSetAsync<Station>(cancellationToken), eventName: "ReloadStationGame");
			// StationGame carries one content item. An item the station doesn't have forces a
			// refetch, an unchanged item is ignored, and otherwise the item's top-level values are
			// patched into the stored station.
			SubscribeToCommandEvent<StationContent>(async newContent =>
			{
				if (newContent == null)
				{
					return;
				}

				var station = await _dataRepository.GetAsync<Station>(cancellationToken).ConfigureAwait(false);
				if (station == null)
				{
					return;
				}

				var previousContent = station.Content.FirstOrDefault(content => content.Id == newContent.Id);
				if (previousContent == null)
				{
					// New content detected, just do a full refresh of the model and return
					await FetchAndSetAsync<Station>(cancellationToken).ConfigureAwait(false);
					return;
				}


				// An item is dropped when the stored UpdatedAt is the same as or later than the
				// incoming one and TargetStatus matches. A newer timestamp or a different status
				// goes on to the next checks.
				if (previousContent.UpdatedAt >= newContent.UpdatedAt && previousContent.TargetStatus == newContent.TargetStatus)
				{
					// There were no observable changes.
					// Ignore it and move on. 
					return;
				}

				// A status change that arrives without ownership data is not patched locally; the
				// station is refetched instead.
				if (newContent.Content?.Ownership == null && newContent.TargetStatus.HasValue)
				{
					await FetchAndSetAsync<Station>(cancellationToken).ConfigureAwait(false);
					return;
				}

				var previousContentJson  = JObject.FromObject(previousContent, _jsonSerializer);

				var newContentJson  = JObject.FromObject(newContent , _jsonSerializer);

				// Only top-level scalar properties are copied. A property whose value is an object
				// or array on either side is skipped, so nested data keeps the stored version.
				// value.Path is the property name, which locates the same property in the clone.
				var mergedContentJson = previousContentJson.DeepClone();
				foreach (var property in newContentJson.Properties())
				{
					var value = property.Value;
					var originalValue = mergedContentJson.SelectToken(value.Path);

				    if (value is JContainer || originalValue is JContainer)
					    continue;

				    originalValue.Replace(value);
				}

				// Nothing changed
				if (JToken.DeepEquals(previousContentJson, mergedContentJson))
				{
					// The merged JSON equals the stored item, so nothing is written.
					return;
				}

				var mergedContent = mergedContentJson.ToObject<StationContent>();

				var contentList = station.Content.ToList();
				// The item is found again by Id in a copied list, and a new Station is built
				// around that list, because the existing station's content is not edited in place.
				var index = contentList.FindIndex(content => content.Id == previousContent.Id);
				if (index == -1)
				{
					return;
				}

				contentList[index] = mergedContent;
				var newStation = new Station(station.Id, station.Title, contentList, station.ShouldQuitContentOnTimeUp, station.AreDefaultDashboardElementsEnabled, station.IsLauncherEnabled, station.IsTimerEnabled, station.IsThemeParkModeEnabled, station.IdleMode, station.IdleModeVolume, station.AreOverlayRestrictionsEnabled, station.IsLauncherContentPreviewEnabled, station.IsSafetyModeEnabled, station.IsMaintenanceModeEnabled, station.Organization, station.Experience, station.Location);
				await _dataRepository.AddOrUpdateAsync(newStation, cancellationToken).ConfigureAwait(false);
			}, "StationGame");
		}

        /// <summary>
        /// Nulls in the pushed JSON overwrite stored values, and pushed arrays replace stored
        /// arrays whole instead of being combined.
        /// </summary>
        private static readonly JsonMergeSettings _jsonMergeSettings = new JsonMergeSettings { MergeNullValueHandling = MergeNullValueHandling.Merge, MergeArrayHandling = MergeArrayHandling.Replace };

		/// <summary>
		/// The handler is synchronous, so it waits on each async step in turn: it reads the stored
		/// model, merges, stores, then runs the callback with the old and new models.
		/// </summary>
		private void SubscribeToModelEvent<T>(CancellationToken cancellationToken, [CanBeNull] Func<T, T, Task> callback = null, [CanBeNull] string eventName = null) where T : IWebSocketData, IPersistable
		{
			eventName = eventName ?? typeof(T).Name;
		    // The payload key is the camel-cased event name, which defaults to the model type's
		    // name.
		    var responseLookup = eventName.ToCamelCase();
            _privateChannel.Bind(eventName, data =>
			{
				try
				{
					var previousModel = _dataRepository.GetAsync<T>(cancellationToken).GetAwaiter().GetResult();

					// With no stored model, the merge starts from an empty object. A missing
					// payload key leaves the stored values as they are.
					var mergedModelJObject = previousModel == null ? new JObject() : JObject.FromObject(previousModel, _jsonSerializer);
					JObject response = data[responseLookup];
					if (response != null)
					{
					    mergedModelJObject.Merge(response, _jsonMergeSettings);
					}

					var mergedModel = mergedModelJObject.ToObject<T>(_jsonSerializer);
					_dataRepository.AddOrUpdateAsync(mergedModel, cancellationToken).GetAwaiter().GetResult();
					callback?.Invoke(previousModel, mergedModel).GetAwaiter().GetResult();
				}
				catch (OperationCanceledException)
				{
				}
			});
		}

		private void SubscribeToCommandEvent<T>([NotNull] Func<T, Task> callback, [CanBeNull] string eventName = null) where T : IWebSocketData
		{
			eventName = eventName ?? typeof(T).Name;
			var responseLookup = eventName.ToCamelCase();
			_privateChannel.Bind(eventName, data =>
			{
				try
				{
					// An array payload has no keyed object, so the callback gets default(T). The
					// StationGame handler treats that null as nothing to do.
					if (!(data is JArray))
					{
						var response = (JObject)data[responseLookup];
						callback(response != null ? response.ToObject<T>(_jsonSerializer) : default(T)).GetAwaiter().GetResult();
					}
					else
					{
						callback(default(T)).GetAwaiter().GetResult();
					}
				}
				catch (OperationCanceledException)
				{
				}
			});
		}

		public Task DisconnectAsync()
		{
			// Handlers are removed and the fields cleared before the client disconnects, so
			// ConnectAsync finds no channels afterward.
			_presenceChannel?.UnbindAll();
			_privateChannel?.UnbindAll();
			_presenceChannel = _privateChannel = null;
			return _pusherClient.DisconnectAsync();
		}

		/// <summary>
		/// TInterestModel is refetched only when the string chosen by interestGetter differs
		/// between the old and new models.
		/// </summary>
		private async Task FetchAndSetModelIfChangedAsync<TSourceModel, TInterestModel>([CanBeNull] TSourceModel previousModel, [CanBeNull] TSourceModel newModel, [NotNull]Func<TSourceModel, string> interestGetter, CancellationToken cancellationToken) where TSourceModel : IPersistable where TInterestModel : IGraphQlQueryable
		{
			if (DidModelMemberChange(previousModel, newModel, interestGetter))
			{
				await FetchAndSetAsync<TInterestModel>(cancellationToken).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Both models go to the getter even when they are null, and the strings are compared
		/// ordinally.
		/// </summary>
		private static bool DidModelMemberChange<T>([CanBeNull] T previousModel, [CanBeNull] T newModel, [NotNull]Func<T, string> interestGetter) where T : IPersistable => !string.Equals(interestGetter(previousModel), interestGetter(newModel), StringComparison.Ordinal);

		private async Task FetchAndSetAsync<T>(CancellationToken cancellationToken) where T : IGraphQlQueryable
		{
			var model = await _graphQlService.QueryAsync<T>(cancellationToken).ConfigureAwait(false);
			// A null query result leaves the stored model unchanged.
			if (model != null)
			{
				await _dataRepository.AddOrUpdateAsync(model, cancellationToken).ConfigureAwait(false);
			}
		}
	}
}
