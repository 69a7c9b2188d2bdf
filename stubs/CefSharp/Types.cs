// Stand-in (renderer) for CefSharp's common interfaces, event arguments and value types, only the members
// part 005 calls (browser, frame, host, request handler, context menu handler, mouse input, paint).
using System;
using System.Collections.Specialized;
using System.IO;
using System.Threading.Tasks;

namespace CefSharp
{
	public interface IWebBrowser : IDisposable
	{
		string Address { get; }
		bool IsBrowserInitialized { get; }
		bool IsLoading { get; }
		IJavascriptObjectRepository JavascriptObjectRepository { get; }
		IRequestHandler RequestHandler { get; set; }
		event EventHandler<LoadErrorEventArgs> LoadError;
		event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
		event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
		void Load(string url);
		IBrowser GetBrowser();
	}

	public interface IBrowser
	{
		int Identifier { get; }
		bool IsLoading { get; }
		IFrame MainFrame { get; }
		IBrowserHost GetHost();
	}

	public interface IFrame
	{
		string Url { get; }
		string Name { get; }
		bool IsMain { get; }
	}

	public interface IBrowserHost
	{
		void Invalidate(PaintElementType type);
		void WasHidden(bool hidden);
		void SendMouseMoveEvent(MouseEvent mouseEvent, bool mouseLeave);
		void SendMouseClickEvent(MouseEvent mouseEvent, MouseButtonType mouseButtonType, bool mouseUp, int clickCount);
		void SetZoomLevel(double zoomLevel);
		void ShowDevTools();
	}

	public interface IRequest
	{
		string Url { get; }
		string Method { get; }
		ulong Identifier { get; }
	}

	public interface IResponse
	{
		int StatusCode { get; }
		string MimeType { get; }
		NameValueCollection ResponseHeaders { get; }
	}

	public interface IAuthCallback : IDisposable
	{
		void Continue(string username, string password);
		void Cancel();
	}

	public interface IRequestCallback : IDisposable
	{
		void Continue(bool allow);
		void Cancel();
	}

	public enum FilterStatus
	{
		NeedMoreData,
		Done,
		Error
	}

	public enum UrlRequestStatus
	{
		Unknown,
		Success,
		IoPending,
		Canceled,
		Failed
	}

	public interface IResponseFilter : IDisposable
	{
		bool InitFilter();
		FilterStatus Filter(Stream dataIn, out long dataInRead, Stream dataOut, out long dataOutWritten);
	}

	/// <summary>The stand-in asks the handler what a real browser would around a page request.</summary>
	public interface IRequestHandler
	{
		bool GetAuthCredentials(IWebBrowser browserControl, IBrowser browser, IFrame frame, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback);
		bool OnQuotaRequest(IWebBrowser browserControl, IBrowser browser, string originUrl, long newSize, IRequestCallback callback);
		IResponseFilter GetResourceResponseFilter(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response);
		void OnResourceLoadComplete(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, UrlRequestStatus status, long receivedContentLength);
	}

	public enum CefMenuCommand
	{
		NotFound = -1,
		Back = 100,
		Forward = 101,
		Reload = 102,
		StopLoad = 104,
		Copy = 111,
		Paste = 112,
		SelectAll = 115,
		ViewSource = 132
	}

	public interface IContextMenuParams
	{
		int XCoord { get; }
		int YCoord { get; }
	}

	public interface IMenuModel
	{
		int Count { get; }
		bool Clear();
	}

	public interface IRunContextMenuCallback : IDisposable
	{
		void Cancel();
	}

	/// <summary>The stand-in shows no menu; it asks the handler before it would.</summary>
	public interface IContextMenuHandler
	{
		void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
		bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);
		void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame);
		bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
	}

	public enum PaintElementType
	{
		View,
		Popup
	}

	[Flags]
	public enum CefEventFlags : uint
	{
		None = 0,
		CapsLockOn = 1 << 0,
		ShiftDown = 1 << 1,
		ControlDown = 1 << 2,
		AltDown = 1 << 3,
		LeftMouseButton = 1 << 4,
		MiddleMouseButton = 1 << 5,
		RightMouseButton = 1 << 6
	}

	public enum MouseButtonType
	{
		Left,
		Middle,
		Right
	}

	public struct MouseEvent
	{
		public MouseEvent(int x, int y, CefEventFlags modifiers)
		{
			X = x;
			Y = y;
			Modifiers = modifiers;
		}

		public int X { get; }
		public int Y { get; }
		public CefEventFlags Modifiers { get; }

		public override string ToString() => $"({X}, {Y}) {Modifiers}";
	}

	public struct Rect
	{
		public Rect(int x, int y, int width, int height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}

		public int X { get; }
		public int Y { get; }
		public int Width { get; }
		public int Height { get; }
	}

	public enum CefErrorCode
	{
		None = 0,
		Failed = -2,
		Aborted = -3,
		InvalidUrl = -300,
		UnknownUrlScheme = -302
	}

	public class LoadErrorEventArgs : EventArgs
	{
		public LoadErrorEventArgs(IBrowser browser, IFrame frame, CefErrorCode errorCode, string errorText, string failedUrl)
		{
			Browser = browser;
			Frame = frame;
			ErrorCode = errorCode;
			ErrorText = errorText;
			FailedUrl = failedUrl;
		}

		public IBrowser Browser { get; }
		public IFrame Frame { get; }
		public CefErrorCode ErrorCode { get; }
		public string ErrorText { get; }
		public string FailedUrl { get; }
	}

	public class LoadingStateChangedEventArgs : EventArgs
	{
		public LoadingStateChangedEventArgs(IBrowser browser, bool isLoading)
		{
			Browser = browser;
			IsLoading = isLoading;
		}

		public IBrowser Browser { get; }
		public bool IsLoading { get; }
	}

	public class FrameLoadEndEventArgs : EventArgs
	{
		public FrameLoadEndEventArgs(IBrowser browser, IFrame frame, int httpStatusCode)
		{
			Browser = browser;
			Frame = frame;
			Url = frame.Url;
			HttpStatusCode = httpStatusCode;
		}

		public IBrowser Browser { get; }
		public IFrame Frame { get; }
		public string Url { get; }
		public int HttpStatusCode { get; }
	}

	public class JavascriptResponse
	{
		public bool Success { get; set; }
		public string Message { get; set; }
		public object Result { get; set; }
	}

	public class BrowserSettings
	{
		public int WindowlessFrameRate { get; set; } = 30;
	}

	public static class WebBrowserExtensions
	{
		public static IBrowserHost GetBrowserHost(this IWebBrowser browser) => browser.GetBrowser()?.GetHost();

		/// <summary>
		/// Without a browser or host, this method and SetZoomLevel do nothing in this stub, unlike
		/// CefSharp, which throws.
		/// </summary>
		public static void ShowDevTools(this IWebBrowser browser) => browser.GetBrowserHost()?.ShowDevTools();

		public static void ShowDevTools(this IBrowser browser) => browser.GetHost()?.ShowDevTools();

		public static void SetZoomLevel(this IWebBrowser browser, double zoomLevel) => browser.GetBrowserHost()?.SetZoomLevel(zoomLevel);

		public static void SendMouseMoveEvent(this IBrowserHost host, int x, int y, bool mouseLeave, CefEventFlags modifiers)
			=> host.SendMouseMoveEvent(new MouseEvent(x, y, modifiers), mouseLeave);

		/// <summary>Evaluates "methodName(arg, ...)" with the arguments written as JavaScript literals.</summary>
		public static Task<JavascriptResponse> EvaluateScriptAsync(this IWebBrowser browser, string methodName, params object[] args)
			=> browser.EvaluateScriptAsync(Internals.BrowserCore.GetScriptForMethod(methodName, args));

		/// <summary>
		/// The timeout is ignored in this stub, so the task waits for as long as the script runs;
		/// CefSharp aborts the evaluation and fails the task once the timeout passes.
		/// </summary>
		public static Task<JavascriptResponse> EvaluateScriptAsync(this IWebBrowser browser, string script, TimeSpan? timeout = null)
			=> Internals.BrowserCore.Of(browser).EvaluateScriptAsync(script);

		public static void ExecuteScriptAsync(this IWebBrowser browser, string methodName, params object[] args)
			=> browser.ExecuteScriptAsync(Internals.BrowserCore.GetScriptForMethod(methodName, args));

		public static void ExecuteScriptAsync(this IWebBrowser browser, string script)
			=> Internals.BrowserCore.Of(browser).EvaluateScriptAsync(script);
	}
}
