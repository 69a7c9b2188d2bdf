/*
 * Handles the station UI browser's requests. It answers Basic auth challenges from matching hosts
 * with the configured credentials, grants every storage quota request, and watches responses whose
 * URL contains "graphql". For those, a response filter passes each body through unchanged while
 * copying it into a buffer keyed by the request identifier. When the load completes, the buffer is
 * removed, decoded as UTF-8 and searched for data.newSession.id, which becomes the static
 * CurrentSessionIdentifier.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.Text;
using CefSharp;
using CefSharp.Handler;
using NLog;
using Newtonsoft.Json;
using SOLBETEC.Service.Data;

namespace SOLBETEC.Service.Systems.StationUI
{
    internal sealed class StationUiRequestHandler : DefaultRequestHandler 
    {
        /// <summary>
        /// The site's Basic auth user name, which is also its password; set in App.config.
        /// </summary>
        private static readonly string LoginCredentials = ConfigurationManager.AppSettings["StationUiLoginCredentials"];
        /// <summary>
        /// Static and shared by all handlers. It changes only when a graphql response carries a new
        /// session id and is never cleared here.
        /// </summary>
        public static string CurrentSessionIdentifier = null;
        /// <summary>
        /// One buffer per graphql request, by its identifier, so responses that overlap in time
        /// keep their bytes apart.
        /// </summary>
        private readonly ConcurrentDictionary<ulong, MemoryStream> _memoryStreams = new ConcurrentDictionary<ulong, MemoryStream>();
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public override bool GetAuthCredentials(IWebBrowser browserControl, IBrowser browser, IFrame frame, bool isProxy, string host, int port, string realm, string scheme,
            IAuthCallback callback)
        {
            // The scheme match is case-sensitive, so only a lowercase "basic" takes this path.
            if (IsLoginHost(host) && scheme == "basic")
            {
                // The callback is disposed right after Continue. Returning true reports that the
                // challenge is being answered.
                using (callback)
                {
                    callback.Continue(LoginCredentials, LoginCredentials);
                }

                return true;
            }

            return base.GetAuthCredentials(browserControl, browser, frame, isProxy, host, port, realm, scheme, callback);
        }

        private static bool IsLoginHost(string host)
        {
            if (string.IsNullOrEmpty(host))
                return false;

            const string domain = "valvatec.com";
            // The dot prefix stops a host such as "evilvalvatec.com" from matching.
            return string.Equals(host, domain, StringComparison.OrdinalIgnoreCase)
                   || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every quota request is approved, whatever newSize is.
        /// </summary>
        public override bool OnQuotaRequest(IWebBrowser browserControl, IBrowser browser, string originUrl, long newSize, IRequestCallback callback)
        {
            using (callback)
            {
                callback.Continue(true);
            }

            return true;
        }

        public override IResponseFilter GetResourceResponseFilter(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response)
        {
            // A plain substring test, so a URL with "graphql" anywhere in it, including its query,
            // is filtered.
            if (!request.Url.Contains("graphql"))
                return base.GetResourceResponseFilter(browserControl, browser, frame, request, response);

            // GetOrAdd makes a repeat call for the same identifier reuse its existing buffer.
            return new StreamResponseFilter(_memoryStreams.GetOrAdd(request.Identifier, _ => new MemoryStream()));
        }

        public override void OnResourceLoadComplete(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, UrlRequestStatus status, long receivedContentLength)
        {
            try
            {
                // TryRemove takes the buffer out as it is read, so each response is parsed at most
                // once and finished requests don't stay in the dictionary.
                if (!request.Url.Contains("graphql") || !_memoryStreams.TryRemove(request.Identifier, out var memoryStream))
                    return;

                // The filter left the position at the end, so reading must start again from the
                // first byte.
                memoryStream.Seek(0, SeekOrigin.Begin);

                string rawGraphQlResponse;
                using (var textWriter = new StringWriter())
                {
                    // The request's buffer is closed with the reader.
                    using (var reader = new StreamReader(memoryStream, Encoding.UTF8, true, 4096, false))
                    {
                        var read = new char[4096];
                        int n;
                        // ReadBlock returns 0 only at the end, so the loop stops after one empty
                        // read.
                        do
                        {
                            n = reader.ReadBlock(read, 0, 4096);
                            textWriter.Write(read, 0, n);
                        } while (n > 0);

                        rawGraphQlResponse = textWriter.ToString();
                    }
                }

                // The anonymous type acts as a template and missing properties stay null. A
                // response from another query therefore leaves newSessionId null and keeps the
                // previous id.
                var graphQlResponse = JsonConvert.DeserializeAnonymousType(rawGraphQlResponse, new {data = new {newSession = new {id = string.Empty}}});
                var newSessionId = graphQlResponse?.data?.newSession?.id;
                if (newSessionId == null)
                    return;

                CurrentSessionIdentifier = newSessionId;
            }
            catch (Exception exception)
            {
                // Errors such as a body that isn't JSON are logged as warnings and swallowed.
                _logger.Warn(exception, "Tried reading the session id from a graphql response.");
            }
        }

        private sealed class StreamResponseFilter : IResponseFilter
        {
            private readonly Stream _responseStream;

            public StreamResponseFilter(Stream responseStream)
            {
                _responseStream = responseStream;
            }

            public bool InitFilter()
            {
                return true;
            }

            FilterStatus IResponseFilter.Filter(Stream dataIn, out long dataInRead, Stream dataOut, out long dataOutWritten)
            {
                // With no input, nothing is read or written and the filter finishes.
                if (dataIn == null)
                {
                    dataInRead = 0;
                    dataOutWritten = 0;
                    return FilterStatus.Done;
                }

                // Copies no more than dataOut can take. With 10,000 bytes in and room for 8,192
                // out, 8,192 bytes pass and NeedMoreData is returned for the rest.
                dataInRead = Math.Min(dataIn.Length, dataOut.Length);
                dataOutWritten = dataInRead;
                var buffer = new byte[dataInRead];
                dataIn.Read(buffer, 0, buffer.Length);
                dataOut.Write(buffer, 0, buffer.Length);
                // The captured copy gets exactly the bytes passed to dataOut, in the same order.
                _responseStream.Write(buffer, 0, buffer.Length);

                if (dataInRead < dataIn.Length)
                    return FilterStatus.NeedMoreData;

                return FilterStatus.Done;
            }

            /// <summary>
            /// Empty, because the buffer belongs to the handler's dictionary and is closed when it
            /// is read.
            /// </summary>
            public void Dispose()
            {
            }
        }
    }
}
