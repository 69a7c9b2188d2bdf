/*
 * Authorizes Pusher channels by posting the channel name and socket id as a form to EndPoint
 * through one shared HttpClient. Token and Broadcaster can only be set, and setting them rewrites
 * that client's default headers, so the new values apply to every later Authorize call. EndPoint
 * must be set before Authorize runs. A success status returns the response body, and any other
 * status logs a warning and returns null.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using PusherClient;

namespace ValvaTec.Communication.WebSocket.Pusher
{
	internal sealed class HttpAuthorizer : IAuthorizer
	{
		private const string BroadcasterHeaderName = "xBroadcaster";
		private const string DefaultBroadcasterHeaderValue = "pusher";
		private readonly ILogger _logger;
		private readonly HttpClient _httpClient;

		public Uri EndPoint { private get; set; }

		public string Token
		{
			set
			{
				// The old header is cleared first, so a null or blank token removes an earlier
				// bearer header instead of leaving it in place.
				_httpClient.DefaultRequestHeaders.Authorization = null;
				if (!String.IsNullOrWhiteSpace(value))
				{
					_httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", value);
				}
			}
		}

		public string Broadcaster
		{
			set
			{
				// Removing before adding keeps a single broadcaster header, since Add alone would
				// append a second value. A blank value falls back to the default.
				_httpClient.DefaultRequestHeaders.Remove(BroadcasterHeaderName);
				_httpClient.DefaultRequestHeaders.Add(BroadcasterHeaderName, String.IsNullOrWhiteSpace(value) ? DefaultBroadcasterHeaderValue : value);
			}
		}

		public HttpAuthorizer(ILogger logger)
		{
			_logger = logger;
			_httpClient = new HttpClient();
			// The header is set at construction, so Authorize sends it even if Broadcaster is
			// never assigned.
			_httpClient.DefaultRequestHeaders.Add(BroadcasterHeaderName, DefaultBroadcasterHeaderValue);
		}

		public string Authorize(string channelName, string socketId)
		{
			var data = new List<KeyValuePair<string, string>>();
			data.Add(new KeyValuePair<string, string>("channel_name", channelName));
			data.Add(new KeyValuePair<string, string>("socket_id", socketId));

			using var content = new FormUrlEncodedContent(data);
			// Authorize returns a plain string, so the post and the body read are waited on
			// synchronously.
			using var response = _httpClient.PostAsync(EndPoint, content).GetAwaiter().GetResult();
			if (response.IsSuccessStatusCode)
			{
				return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
			}

			_logger.LogWarning($"Unable to authorize. HttpStatusCode: {response.StatusCode}.", new { response });
			return null;
		}

		public void Dispose()
		{
			_httpClient.Dispose();
		}
	}
}
