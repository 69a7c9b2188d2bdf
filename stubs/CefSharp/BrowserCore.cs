// Stand-in (renderer) for the browser behind CefSharp's ChromiumWebBrowser controls: no page is fetched or
// drawn. It keeps the address, raises the events a page load raises (initialised, loading state, frame load
// end, load error for an address that can't load), evaluates no script but logs each one (Cef.Log and
// Cef.ScriptEvaluated), and keeps the objects bound for JavaScript. A run does what the page would through
// the folder named by CEFSHARP_PAGE_DIR: each "*.json" file dropped there holds one of
//   {"bind": ["interopToCEF"]}
//   {"call": {"object": "interopToCEF", "method": "startGame", "args": ["{...}"]}}
//   {"request": {"url": "file-cache://a.png"}} or {"request": {"url": "https://host/graphql", "body": "..."}}
// with an optional "browser": part of the address that picks the browser; a bind or call is left to a browser
// whose page can bind (or has bound) the object. The answer is written beside it as "<name>.result".
// CEFSHARP_BIND_ON_LOAD lists the object names that "the page" binds after each load.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CefSharp.Internals
{
	public interface IWebBrowserInternal : IWebBrowser
	{
	}

	internal interface IHasBrowserCore
	{
		BrowserCore Core { get; }
	}

	/// <summary>The events a browser control raises for its core.</summary>
	internal interface IBrowserEventSink
	{
		void OnInitialized();
		void OnLoadingStateChanged(LoadingStateChangedEventArgs eventArgs);
		void OnFrameLoadEnd(FrameLoadEndEventArgs eventArgs);
		void OnLoadError(LoadErrorEventArgs eventArgs);
		void OnPaintRequested();
	}

	internal sealed class BrowserCore : IBrowser, IFrame, IBrowserHost, IDisposable
	{
		public const string PageDirectoryVariable = "CEFSHARP_PAGE_DIR";
		public const string BindOnLoadVariable = "CEFSHARP_BIND_ON_LOAD";

		private static int _lastIdentifier;
		private static readonly string[] _schemesWithoutHandler = { "http", "https", "file", "about", "data", "chrome", "blob" };

		private readonly IWebBrowser _owner;
		private readonly IBrowserEventSink _sink;
		private readonly object _navigationLock = new object();
		private Timer _pageDirectoryTimer;
		private int _isProcessingPageDirectory;

		public BrowserCore(IWebBrowser owner, IBrowserEventSink sink, string address)
		{
			_owner = owner;
			_sink = sink;
			Address = address ?? string.Empty;
			Identifier = Interlocked.Increment(ref _lastIdentifier);
			Repository = new JavascriptObjectRepository(owner);
		}

		public string Address { get; private set; }
		public bool IsInitialized { get; private set; }
		public bool IsLoading { get; private set; }
		public bool IsHidden { get; private set; }
		public bool IsDisposed { get; private set; }
		public double ZoomLevel { get; private set; }
		public JavascriptObjectRepository Repository { get; }

		public static BrowserCore Of(IWebBrowser browser)
			=> (browser as IHasBrowserCore)?.Core ?? throw new ArgumentException("Not a stand-in browser.", nameof(browser));

		public static string GetScriptForMethod(string methodName, object[] args)
			=> methodName + "(" + string.Join(", ", (args ?? new object[0]).Select(arg => JsonConvert.SerializeObject(arg))) + ");";

		/// <summary>Creates the browser: initialised, then the address loads.</summary>
		public void Initialize()
		{
			if (IsInitialized || IsDisposed)
				return;
			var pageDirectory = Environment.GetEnvironmentVariable(PageDirectoryVariable);
			if (!string.IsNullOrWhiteSpace(pageDirectory))
				_pageDirectoryTimer = new Timer(_ => ProcessPageDirectory(pageDirectory), null, 300, 300);
			Task.Run(() =>
			{
				lock (_navigationLock)
				{
					IsInitialized = true;
					Cef.Log(_owner, "browser initialized");
					_sink.OnInitialized();
					Navigate();
				}
			});
		}

		public void Load(string url)
		{
			Address = url ?? string.Empty;
			if (IsInitialized)
				Task.Run(() =>
				{
					lock (_navigationLock)
						Navigate();
				});
		}

		/// <summary>A handler's exception is logged, as the page's would be in the browser's console.</summary>
		private void Navigate()
		{
			try
			{
				NavigateCore();
			}
			catch (Exception exception)
			{
				Cef.Log(_owner, "error: " + exception);
			}
		}

		private void NavigateCore()
		{
			if (IsDisposed)
				return;
			var address = Address;
			IsLoading = true;
			_sink.OnLoadingStateChanged(new LoadingStateChangedEventArgs(this, true));

			string error = null;
			var errorCode = CefErrorCode.None;
			if (!Uri.TryCreate(address, UriKind.Absolute, out var uri))
			{
				error = "ERR_INVALID_URL";
				errorCode = CefErrorCode.InvalidUrl;
			}
			else if (!_schemesWithoutHandler.Contains(uri.Scheme.ToLowerInvariant()) && Cef.GetSchemeHandlerFactory(uri.Scheme) == null)
			{
				error = "ERR_UNKNOWN_URL_SCHEME";
				errorCode = CefErrorCode.UnknownUrlScheme;
			}
			else if (uri.IsFile && !File.Exists(uri.LocalPath))
			{
				error = "ERR_FILE_NOT_FOUND";
				errorCode = CefErrorCode.Failed;
			}

			if (error != null)
			{
				Cef.Log(_owner, "load error: " + error);
				_sink.OnLoadError(new LoadErrorEventArgs(this, this, errorCode, error, address));
			}
			else
			{
				Cef.Log(_owner, "loaded");
				// Frame load end always reports HTTP status 200 here, whereas CefSharp passes the
				// status code that the main frame's response actually had.
				_sink.OnFrameLoadEnd(new FrameLoadEndEventArgs(this, this, 200));
			}

			IsLoading = false;
			_sink.OnLoadingStateChanged(new LoadingStateChangedEventArgs(this, false));

			if (error == null)
			{
				var names = (Environment.GetEnvironmentVariable(BindOnLoadVariable) ?? string.Empty)
					.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (names.Length > 0)
					Repository.Bind(names);
				_sink.OnPaintRequested();
			}
		}

		public Task<JavascriptResponse> EvaluateScriptAsync(string script)
		{
			if (!IsInitialized || IsDisposed)
				throw new InvalidOperationException("The browser has not finished initializing or is disposed.");
			Cef.OnScriptEvaluated(_owner, script);
			// No script runs: every evaluation succeeds with no result value, whereas CefSharp
			// runs the script in the page and gives back its value or its JavaScript error.
			return Task.FromResult(new JavascriptResponse { Success = true });
		}

		/// <summary>
		/// Does what the page's request for the URL does: a registered scheme is answered by its
		/// handler factory; any other URL gets the given body as the server's answer, passed through
		/// the request handler's response filter, and then reported complete.
		/// </summary>
		public (int StatusCode, string MimeType, string Body, NameValueCollection Headers) Request(string url, string body)
		{
			var request = new RequestInfo(url);
			var uri = new Uri(url);
			var factory = Cef.GetSchemeHandlerFactory(uri.Scheme);
			if (factory != null)
			{
				var handler = factory.Create(this, this, uri.Scheme, request);
				using (handler)
				using (var reader = new StreamReader(handler.Stream, Encoding.UTF8, true, 4096, true))
					return (handler.StatusCode, handler.MimeType, reader.ReadToEnd(), handler.Headers);
			}

			// Any URL without a registered scheme handler is answered with status 200 and a JSON
			// type from the given body, with nothing fetched; CefSharp reports what the server
			// actually sent.
			var response = new ResponseInfo(200, "application/json");
			var input = Encoding.UTF8.GetBytes(body ?? string.Empty);
			var output = new MemoryStream();
			var requestHandler = _owner.RequestHandler;
			var filter = requestHandler?.GetResourceResponseFilter(_owner, this, this, request, response);
			if (filter == null || !filter.InitFilter())
				output.Write(input, 0, input.Length);
			else
				using (filter)
				{
					var offset = 0;
					var buffer = new byte[64 * 1024];
					var status = FilterStatus.NeedMoreData;
					while (status == FilterStatus.NeedMoreData)
					{
						var dataIn = offset < input.Length ? new MemoryStream(input, offset, input.Length - offset, false) : null;
						var dataOut = new MemoryStream(buffer, true);
						status = filter.Filter(dataIn, out var read, dataOut, out var written);
						output.Write(buffer, 0, (int)written);
						offset += (int)read;
						if (read == 0 && written == 0 && dataIn != null)
							break;
					}
				}
			// Load completion is always reported as Success, whereas CefSharp reports the
			// request's real outcome.
			requestHandler?.OnResourceLoadComplete(_owner, this, this, request, response, UrlRequestStatus.Success, input.Length);
			return (response.StatusCode, response.MimeType, Encoding.UTF8.GetString(output.ToArray()), response.ResponseHeaders);
		}

		private void ProcessPageDirectory(string directory)
		{
			if (!IsInitialized || IsDisposed || !Directory.Exists(directory) || Interlocked.Exchange(ref _isProcessingPageDirectory, 1) == 1)
				return;
			try
			{
				ProcessPageFiles(directory);
			}
			finally
			{
				_isProcessingPageDirectory = 0;
			}
		}

		private void ProcessPageFiles(string directory)
		{
			foreach (var file in Directory.GetFiles(directory, "*.json").OrderBy(path => path, StringComparer.Ordinal))
			{
				JObject command;
				try
				{
					command = JObject.Parse(File.ReadAllText(file));
				}
				catch (Exception)
				{
					continue;
				}
				var browserFilter = (string)command["browser"];
				if (!string.IsNullOrEmpty(browserFilter) && Address.IndexOf(browserFilter, StringComparison.OrdinalIgnoreCase) < 0)
					continue;
				if (command["bind"] is JArray names && !Repository.CanBind(names.Select(name => (string)name))
				    || command["call"] is JObject call && !Repository.IsBound((string)call["object"]))
					continue;
				var taken = file + ".taken" + Identifier;
				try
				{
					File.Move(file, taken);
				}
				catch (IOException)
				{
					continue;
				}

				object answer;
				try
				{
					answer = new { result = RunPageCommand(command) };
				}
				catch (Exception exception)
				{
					answer = new { error = (exception.InnerException ?? exception).ToString() };
				}
				File.WriteAllText(Path.ChangeExtension(file, ".result"), JsonConvert.SerializeObject(answer, Formatting.Indented));
				File.Delete(taken);
			}
		}

		private object RunPageCommand(JObject command)
		{
			if (command["bind"] is JArray names)
				return Repository.Bind(names.Select(name => (string)name).ToArray());
			if (command["call"] is JObject call)
				return Repository.Invoke((string)call["object"], (string)call["method"], ((call["args"] as JArray) ?? new JArray()).Cast<object>().ToArray());
			if (command["request"] is JObject request)
			{
				var (statusCode, mimeType, body, _) = Request((string)request["url"], (string)request["body"]);
				return new { statusCode, mimeType, body };
			}
			throw new ArgumentException("Expected 'bind', 'call' or 'request'.");
		}

		public void Dispose()
		{
			IsDisposed = true;
			_pageDirectoryTimer?.Dispose();
			_pageDirectoryTimer = null;
		}

		#region IBrowser, IFrame (the main frame), IBrowserHost

		public int Identifier { get; }
		IFrame IBrowser.MainFrame => this;
		public IBrowserHost GetHost() => this;

		string IFrame.Url => Address;
		string IFrame.Name => string.Empty;
		bool IFrame.IsMain => true;

		public void Invalidate(PaintElementType type)
		{
			if (type == PaintElementType.View)
				_sink.OnPaintRequested();
		}

		public void WasHidden(bool hidden)
		{
			IsHidden = hidden;
			if (!hidden)
				_sink.OnPaintRequested();
		}

		/// <summary>
		/// Mouse moves are dropped here, whereas CefSharp passes them on to the page.
		/// </summary>
		public void SendMouseMoveEvent(MouseEvent mouseEvent, bool mouseLeave) { }

		public void SendMouseClickEvent(MouseEvent mouseEvent, MouseButtonType mouseButtonType, bool mouseUp, int clickCount)
			=> Cef.Log(_owner, $"mouse {mouseButtonType} {(mouseUp ? "up" : "down")} at {mouseEvent}");

		/// <summary>
		/// The zoom level is only stored, whereas CefSharp changes the page's zoom.
		/// </summary>
		public void SetZoomLevel(double zoomLevel) => ZoomLevel = zoomLevel;

		/// <summary>
		/// This is only logged, whereas CefSharp opens a DevTools window.
		/// </summary>
		public void ShowDevTools() => Cef.Log(_owner, "dev tools requested");

		#endregion

		private sealed class RequestInfo : IRequest
		{
			private static long _lastIdentifier;
			public RequestInfo(string url) => Url = url;
			public string Url { get; }
			/// <summary>
			/// Method is always GET, even when Request is given a body, whereas a CefSharp request
			/// reports its real method, such as POST.
			/// </summary>
			public string Method => "GET";
			public ulong Identifier { get; } = (ulong)Interlocked.Increment(ref _lastIdentifier);
		}

		private sealed class ResponseInfo : IResponse
		{
			public ResponseInfo(int statusCode, string mimeType)
			{
				StatusCode = statusCode;
				MimeType = mimeType;
			}

			public int StatusCode { get; }
			public string MimeType { get; }
			public NameValueCollection ResponseHeaders { get; } = new NameValueCollection();
		}
	}
}
