// Stand-in (renderer) for CefSharp.WinForms' ChromiumWebBrowser (a plain Control that draws nothing) and
// CefSharp.WinForms.Internals' control extensions, only the members part 005 calls. The browser is
// created when the control's handle is.
using System;
using System.Windows.Forms;
using CefSharp.Internals;

namespace CefSharp.WinForms
{
	public class ChromiumWebBrowser : Control, IWebBrowserInternal, IHasBrowserCore, IBrowserEventSink
	{
		private readonly BrowserCore _core;

		public ChromiumWebBrowser(string address)
		{
			_core = new BrowserCore(this, this, address);
		}

		BrowserCore IHasBrowserCore.Core => _core;

		public event EventHandler<LoadErrorEventArgs> LoadError;
		public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
		public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
		public event EventHandler IsBrowserInitializedChanged;

		public string Address => _core.Address;
		public bool IsBrowserInitialized => _core.IsInitialized && !_core.IsDisposed;
		public bool IsLoading => _core.IsLoading;
		public IJavascriptObjectRepository JavascriptObjectRepository => _core.Repository;
		public IRequestHandler RequestHandler { get; set; }
		public IContextMenuHandler MenuHandler { get; set; }

		public void Load(string url) => _core.Load(url);

		/// <summary>
		/// Before the browser is initialized, this stub returns null, unlike CefSharp, which
		/// throws.
		/// </summary>
		public IBrowser GetBrowser() => _core.IsInitialized ? _core : null;

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			_core.Initialize();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				_core.Dispose();
			base.Dispose(disposing);
		}

		void IBrowserEventSink.OnInitialized() => IsBrowserInitializedChanged?.Invoke(this, EventArgs.Empty);
		void IBrowserEventSink.OnLoadingStateChanged(LoadingStateChangedEventArgs eventArgs) => LoadingStateChanged?.Invoke(this, eventArgs);
		void IBrowserEventSink.OnFrameLoadEnd(FrameLoadEndEventArgs eventArgs) => FrameLoadEnd?.Invoke(this, eventArgs);
		void IBrowserEventSink.OnLoadError(LoadErrorEventArgs eventArgs) => LoadError?.Invoke(this, eventArgs);
		void IBrowserEventSink.OnPaintRequested() { }
	}
}

namespace CefSharp.WinForms.Internals
{
	public static class ControlExtensions
	{
		/// <summary>Runs the action on the control's thread, right here when already on it.</summary>
		public static void InvokeOnUiThreadIfRequired(this Control control, Action action)
		{
			if (control.IsDisposed)
				return;
			if (control.InvokeRequired)
				control.BeginInvoke(action);
			else
				action();
		}
	}
}
