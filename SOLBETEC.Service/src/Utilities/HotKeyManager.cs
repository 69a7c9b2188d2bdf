using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace SOLBETEC.Service.Utilities
{
	/// <summary>
	/// Registers system-wide hot keys on a hidden message window of the service's UI thread and
	/// raises HotKeyPressed when one is pressed.
	/// </summary>
	internal static class HotKeyManager
	{
		private const int WM_HOTKEY = 0x312;

		private static volatile MessageWindow _window;
		private static volatile IntPtr _windowHandle;
		private static int _id;

		public static event EventHandler<HotKeyEventArgs> HotKeyPressed;

		/// <summary>
		/// Returns the id to unregister the hot key with. The first call makes the window on the UI
		/// thread, whose message loop serves it; a second loop would compete with it for the display
		/// under Mono.
		/// </summary>
		public static int RegisterHotKey(Keys key, KeyModifiers modifiers)
		{
			if (_window == null)
			{
				UI.ApplicationContext.Instance.RunOnUiContext(() => new MessageWindow());
			}

			int id = Interlocked.Increment(ref _id);
			_window.Invoke(new Action(() => RegisterHotKey(_windowHandle, id, (uint)modifiers, (uint)key)));
			return id;
		}

		public static void UnregisterHotKey(int id)
		{
			_window.Invoke(new Action(() => UnregisterHotKey(_windowHandle, id)));
		}

		private static void OnHotKeyPressed(HotKeyEventArgs eventArgs) => HotKeyPressed?.Invoke(null, eventArgs);

		[DllImport("user32", SetLastError = true)]
		private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

		[DllImport("user32", SetLastError = true)]
		private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

		private sealed class MessageWindow : Form
		{
			public MessageWindow()
			{
				_window = this;
				_windowHandle = Handle;
			}

			protected override void WndProc(ref Message m)
			{
				if (m.Msg == WM_HOTKEY)
				{
					OnHotKeyPressed(new HotKeyEventArgs(m.LParam));
				}

				base.WndProc(ref m);
			}

			/// <summary>
			/// The window only receives messages and is never shown.
			/// </summary>
			protected override void SetVisibleCore(bool value) => base.SetVisibleCore(false);
		}
	}
}
