// Stand-in (renderer) for SharpDX.Direct3D11: Direct3D is not on this machine. Only the members
// part 005 calls. A texture keeps its pixels in memory; UpdateSubresource copies a region of a
// caller's buffer into them, as the GPU copy would.
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using SharpDX.Direct3D;
using SharpDX.DXGI;

namespace SharpDX.Direct3D11
{
	[Flags]
	public enum DeviceCreationFlags
	{
		None = 0,
		SingleThreaded = 1,
		Debug = 2,
		BgraSupport = 32
	}

	public enum ResourceUsage
	{
		Default,
		Immutable,
		Dynamic,
		Staging
	}

	[Flags]
	public enum BindFlags
	{
		None = 0,
		ShaderResource = 8,
		RenderTarget = 32
	}

	[Flags]
	public enum CpuAccessFlags
	{
		None = 0,
		Write = 0x10000,
		Read = 0x20000
	}

	[Flags]
	public enum ResourceOptionFlags
	{
		None = 0,
		Shared = 2,
		SharedKeyedmutex = 256,
		SharedNthandle = 2048
	}

	public enum ReportingLevel
	{
		None = 0,
		Summary = 1,
		Detail = 2
	}

	public struct Texture2DDescription
	{
		public int Width;
		public int Height;
		public int MipLevels;
		public int ArraySize;
		public Format Format;
		public SampleDescription SampleDescription;
		public ResourceUsage Usage;
		public BindFlags BindFlags;
		public CpuAccessFlags CpuAccessFlags;
		public ResourceOptionFlags OptionFlags;
	}

	public struct ResourceRegion
	{
		public int Left;
		public int Top;
		public int Front;
		public int Right;
		public int Bottom;
		public int Back;

		public ResourceRegion(int left, int top, int front, int right, int bottom, int back)
		{
			Left = left;
			Top = top;
			Front = front;
			Right = right;
			Bottom = bottom;
			Back = back;
		}
	}

	public class Device : ComObject
	{
		public Device(DriverType driverType) : this(driverType, DeviceCreationFlags.None)
		{
		}

		public Device(DriverType driverType, DeviceCreationFlags flags)
		{
			CreationFlags = flags;
			ImmediateContext = new DeviceContext(this);
		}

		public Device(Adapter adapter, DeviceCreationFlags flags = DeviceCreationFlags.None)
		{
			AdapterIndex = adapter?.Index ?? 0;
			CreationFlags = flags;
			ImmediateContext = new DeviceContext(this);
		}

		internal int AdapterIndex { get; }

		public DeviceCreationFlags CreationFlags { get; }

		public DeviceContext ImmediateContext { get; }

		internal int LiveObjectCount;
	}

	public abstract class DeviceChild : ComObject
	{
		protected DeviceChild(Device device)
		{
			Device = device;
		}

		public Device Device { get; }

		public string DebugName { get; set; }
	}

	public abstract class Resource : DeviceChild
	{
		protected Resource(Device device) : base(device)
		{
		}
	}

	public class Texture2D : Resource
	{
		private static long _lastSharedHandle;
		private static readonly ConcurrentDictionary<IntPtr, Texture2D> _sharedTextures = new ConcurrentDictionary<IntPtr, Texture2D>();

		public Texture2D(Device device, Texture2DDescription description) : base(device)
		{
			Description = description;
			// Fixed at 4 bytes whatever the Format, and one level and slice only (MipLevels and
			// ArraySize are ignored); Direct3D sizes a texel by its format and keeps every
			// subresource.
			BytesPerPixel = 4;
			Pixels = new byte[description.Width * description.Height * BytesPerPixel];

			if ((description.OptionFlags & (ResourceOptionFlags.Shared | ResourceOptionFlags.SharedNthandle)) != 0)
			{
				SharedHandle = new IntPtr(Interlocked.Increment(ref _lastSharedHandle));
				_sharedTextures[SharedHandle] = this;
			}

			Interlocked.Increment(ref device.LiveObjectCount);
		}

		public Texture2DDescription Description { get; }

		/// <summary>
		/// The texture's pixels, row after row, in its format (4 bytes a pixel).
		/// </summary>
		public byte[] Pixels { get; }

		internal int BytesPerPixel { get; }

		internal IntPtr SharedHandle { get; }

		/// <summary>
		/// The texture that a shared handle names, as another process would open it; null when
		/// the texture is gone.
		/// </summary>
		public static Texture2D FromSharedHandle(IntPtr handle)
		{
			return _sharedTextures.TryGetValue(handle, out var texture) ? texture : null;
		}

		public override void Dispose()
		{
			if (!IsDisposed)
			{
				_sharedTextures.TryRemove(SharedHandle, out _);
				Interlocked.Decrement(ref Device.LiveObjectCount);
			}

			base.Dispose();
		}
	}

	public class DeviceContext : DeviceChild
	{
		internal DeviceContext(Device device) : base(device)
		{
		}

		/// <summary>
		/// Copies the region from the source buffer, whose rows are rowPitch bytes apart and start
		/// at the region's top-left pixel, into the texture's pixels.
		/// </summary>
		public void UpdateSubresource(Resource resource, int subresource, ResourceRegion? region, IntPtr source, int rowPitch, int depthPitch)
		{
			// The subresource and depthPitch arguments are ignored, and every write goes to the
			// single level.
			var texture = (Texture2D)resource;
			if (texture.IsDisposed)
			{
				throw new ObjectDisposedException(nameof(Texture2D));
			}

			var box = region ?? new ResourceRegion(0, 0, 0, texture.Description.Width, texture.Description.Height, 1);
			int left = Math.Max(box.Left, 0);
			int right = Math.Min(box.Right, texture.Description.Width);
			int bottom = Math.Min(box.Bottom, texture.Description.Height);
			int rowLength = (right - left) * texture.BytesPerPixel;
			if (rowLength <= 0)
			{
				return;
			}

			for (int row = Math.Max(box.Top, 0); row < bottom; row++)
			{
				int targetOffset = (row * texture.Description.Width + left) * texture.BytesPerPixel;
				Marshal.Copy(source + (row - box.Top) * rowPitch + (left - box.Left) * texture.BytesPerPixel, texture.Pixels, targetOffset, rowLength);
			}
		}

		public void ClearState()
		{
		}

		public void Flush()
		{
		}
	}

	public struct Message
	{
		public string Description;
	}

	public class DeviceDebug : ComObject
	{
		public DeviceDebug(Device device)
		{
			Device = device;
		}

		internal Device Device { get; }

		internal string LastReport { get; private set; }

		public void ReportLiveDeviceObjects(ReportingLevel level)
		{
			LastReport = $"Live objects: {Device.LiveObjectCount} texture(s).";
		}
	}

	public class InfoQueue : ComObject
	{
		private readonly DeviceDebug _deviceDebug;
		private bool _isCleared;

		internal InfoQueue(ComObject deviceDebug)
		{
			_deviceDebug = (DeviceDebug)deviceDebug;
		}

		public long NumStoredMessagesAllowedByRetrievalFilter => _isCleared || _deviceDebug.LastReport == null ? 0 : 1;

		public Message GetMessage(long index)
		{
			return new Message { Description = _deviceDebug.LastReport };
		}

		public void ClearStoredMessages()
		{
			_isCleared = true;
		}
	}
}
