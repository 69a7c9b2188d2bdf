// Stand-in (renderer) for CefSharp.OffScreen's ChromiumWebBrowser and the bitmap types of CefSharp.Internals,
// only the members part 005 calls. Each paint hands out a buffer of the browser's size (4 bytes a pixel,
// blank white page) through OnPaint; a paint follows the load, every resize, Invalidate and WasHidden(false).
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CefSharp.Internals;

namespace CefSharp.Internals
{
	public interface IBitmapFactory
	{
		BitmapInfo CreateBitmap(bool isPopup, double dpiScale);
	}

	public abstract class BitmapInfo
	{
		public object BitmapLock { get; set; }
		public bool IsPopup { get; set; }
		public int BytesPerPixel { get; protected set; } = 4;
		public bool DirtyRectSupport { get; protected set; }
		public int Width { get; set; }
		public int Height { get; set; }
		public IntPtr BackBufferHandle { get; set; }
		public abstract bool CreateNewBitmap { get; }
		public abstract void ClearBitmap();
	}

	public class GdiBitmapInfo : BitmapInfo
	{
		private bool _isCleared = true;

		public override bool CreateNewBitmap => _isCleared;

		public override void ClearBitmap() => _isCleared = true;

		internal void MarkCreated() => _isCleared = false;
	}

	internal sealed class DefaultBitmapFactory : IBitmapFactory
	{
		private readonly object _bitmapLock;

		public DefaultBitmapFactory(object bitmapLock) => _bitmapLock = bitmapLock;

		public BitmapInfo CreateBitmap(bool isPopup, double dpiScale) => new GdiBitmapInfo { IsPopup = isPopup, BitmapLock = _bitmapLock };
	}
}

namespace CefSharp.OffScreen
{
	public class OnPaintEventArgs : EventArgs
	{
		public OnPaintEventArgs(bool isPopup, Rect dirtyRect, IntPtr bufferHandle, int width, int height, int bytesPerPixel)
		{
			IsPopup = isPopup;
			DirtyRect = dirtyRect;
			BufferHandle = bufferHandle;
			Width = width;
			Height = height;
			BytesPerPixel = bytesPerPixel;
		}

		public bool IsPopup { get; }
		public Rect DirtyRect { get; }
		public IntPtr BufferHandle { get; }
		public int Width { get; }
		public int Height { get; }
		public int BytesPerPixel { get; }
		public bool Handled { get; set; }
	}

	public class ChromiumWebBrowser : IWebBrowserInternal, IHasBrowserCore, IBrowserEventSink
	{
		private readonly BrowserCore _core;
		private Size _size = new Size(1366, 768);
		private BitmapInfo _bitmapInfo;
		private IntPtr _buffer;
		private int _bufferLength;

		public ChromiumWebBrowser(string address = "", BrowserSettings browserSettings = null)
		{
			_core = new BrowserCore(this, this, address);
			BrowserSettings = browserSettings ?? new BrowserSettings();
			BitmapFactory = new DefaultBitmapFactory(BitmapLock);
		}

		BrowserCore IHasBrowserCore.Core => _core;

		public event EventHandler BrowserInitialized;
		public event EventHandler<LoadErrorEventArgs> LoadError;
		public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
		public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
		public event EventHandler<OnPaintEventArgs> OnPaint;

		public string Address => _core.Address;
		public bool IsBrowserInitialized => _core.IsInitialized && !_core.IsDisposed;
		public bool IsLoading => _core.IsLoading;
		public IJavascriptObjectRepository JavascriptObjectRepository => _core.Repository;
		public IRequestHandler RequestHandler { get; set; }
		public BrowserSettings BrowserSettings { get; }
		public IBitmapFactory BitmapFactory { get; set; }
		public object BitmapLock { get; } = new object();

		public Size Size
		{
			get => _size;
			set
			{
				if (_size == value)
					return;
				_size = value;
				((IBrowserEventSink)this).OnPaintRequested();
			}
		}

		public void CreateBrowser(IntPtr windowHandle) => _core.Initialize();

		public void Load(string url) => _core.Load(url);

		public IBrowser GetBrowser() => _core.IsInitialized ? _core : null;

		public void Dispose()
		{
			_core.Dispose();
			lock (BitmapLock)
			{
				if (_buffer != IntPtr.Zero)
					Marshal.FreeHGlobal(_buffer);
				_buffer = IntPtr.Zero;
			}
		}

		void IBrowserEventSink.OnInitialized() => BrowserInitialized?.Invoke(this, EventArgs.Empty);
		void IBrowserEventSink.OnLoadingStateChanged(LoadingStateChangedEventArgs eventArgs) => LoadingStateChanged?.Invoke(this, eventArgs);
		void IBrowserEventSink.OnFrameLoadEnd(FrameLoadEndEventArgs eventArgs) => FrameLoadEnd?.Invoke(this, eventArgs);
		void IBrowserEventSink.OnLoadError(LoadErrorEventArgs eventArgs) => LoadError?.Invoke(this, eventArgs);

		void IBrowserEventSink.OnPaintRequested()
		{
			if (_core.IsInitialized && !_core.IsHidden && !_core.IsDisposed)
				Task.Run(Paint);
		}

		private void Paint()
		{
			lock (BitmapLock)
			{
				if (_core.IsDisposed || _core.IsHidden)
					return;
				var width = _size.Width;
				var height = _size.Height;
				if (width <= 0 || height <= 0)
					return;

				if (_bitmapInfo == null)
					_bitmapInfo = BitmapFactory?.CreateBitmap(false, 1.0) ?? new GdiBitmapInfo();
				var bytesPerPixel = _bitmapInfo.BytesPerPixel > 0 ? _bitmapInfo.BytesPerPixel : 4;
				var length = width * height * bytesPerPixel;
				if (_buffer == IntPtr.Zero || _bufferLength != length || _bitmapInfo.CreateNewBitmap)
				{
					if (_buffer != IntPtr.Zero)
						Marshal.FreeHGlobal(_buffer);
					_buffer = Marshal.AllocHGlobal(length);
					_bufferLength = length;
					var white = new byte[length];
					for (var i = 0; i < length; i++)
						white[i] = 0xFF;
					Marshal.Copy(white, 0, _buffer, length);
					(_bitmapInfo as GdiBitmapInfo)?.MarkCreated();
				}

				var eventArgs = new OnPaintEventArgs(false, new Rect(0, 0, width, height), _buffer, width, height, bytesPerPixel);
				OnPaint?.Invoke(this, eventArgs);
				if (!eventArgs.Handled)
				{
					_bitmapInfo.Width = width;
					_bitmapInfo.Height = height;
					_bitmapInfo.BackBufferHandle = _buffer;
				}
			}
		}
	}
}
