// Stand-in (renderer) for SharpDX, SharpDX.Direct3D11, SharpDX.DXGI and SharpDX.Win32: Direct3D is
// not on this machine. Only the members part 005 calls. There is no GPU: a device is a plain object
// with one software adapter, and a texture keeps its pixels in memory, so the overlay path (copy the
// browser's frame into the texture, hand its shared handle to the overlays) runs as it would.
using System;
using System.Reflection;
using System.Threading;

namespace SharpDX
{
	public abstract class ComObject : IDisposable
	{
		private static long _lastPointer = 0x1000;

		protected ComObject()
		{
			NativePointer = new IntPtr(Interlocked.Add(ref _lastPointer, 0x10));
		}

		public IntPtr NativePointer { get; protected set; }

		public bool IsDisposed { get; private set; }

		/// <summary>
		/// The interface views of an object share its state: each queried type has a non-public
		/// constructor that takes the object it views.
		/// </summary>
		public T QueryInterface<T>() where T : ComObject
		{
			return (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new object[] { this }, null);
		}

		public virtual void Dispose()
		{
			IsDisposed = true;
		}
	}

	public class SharpDXException : Exception
	{
		public SharpDXException(string message) : base(message)
		{
		}
	}

	public static class Utilities
	{
		public static void Dispose<T>(ref T comObject) where T : class, IDisposable
		{
			comObject?.Dispose();
			comObject = null;
		}
	}
}

namespace SharpDX.Direct3D
{
	public enum DriverType
	{
		Unknown,
		Hardware,
		Reference,
		Null,
		Software,
		Warp
	}
}

namespace SharpDX.Win32
{
	/// <summary>
	/// Security attributes of a shared handle; the stand-in has no access control.
	/// </summary>
	public class SecurityAttributes
	{
	}
}

namespace SharpDX.DXGI
{
	public enum Format
	{
		Unknown = 0,
		R8G8B8A8_UNorm = 28,
		B8G8R8A8_UNorm = 87
	}

	public enum SharedResourceFlags
	{
		Read = unchecked((int)0x80000000),
		Write = 1
	}

	public struct SampleDescription
	{
		public int Count;
		public int Quality;

		public SampleDescription(int count, int quality)
		{
			Count = count;
			Quality = quality;
		}
	}

	public struct AdapterDescription
	{
		public string Description;
		public long DedicatedVideoMemory;
		public long SharedSystemMemory;
	}

	public class Adapter : ComObject
	{
		internal Adapter(int index)
		{
			Index = index;
		}

		public int Index { get; }

		/// <summary>
		/// The one adapter of the stand-in renders in software and has no video memory of its own.
		/// </summary>
		public AdapterDescription Description => new AdapterDescription { Description = "Software renderer (stand-in)" };
	}

	public class Adapter1 : Adapter
	{
		internal Adapter1(int index) : base(index)
		{
		}
	}

	public class Factory1 : ComObject
	{
		public Adapter1 GetAdapter1(int index)
		{
			if (index != 0)
			{
				throw new SharpDXException($"There is no adapter {index}.");
			}

			return new Adapter1(index);
		}
	}

	/// <summary>
	/// The DXGI view of a Direct3D device.
	/// </summary>
	public class Device : ComObject
	{
		private readonly Direct3D11.Device _device;

		internal Device(ComObject device)
		{
			_device = (Direct3D11.Device)device;
		}

		public Adapter Adapter => new Adapter(_device.AdapterIndex);
	}

	/// <summary>
	/// The DXGI view of a texture: its shared handle, which stays valid while the texture lives.
	/// </summary>
	public class Resource : ComObject
	{
		internal Resource(ComObject resource)
		{
			Texture = (Direct3D11.Texture2D)resource;
			NativePointer = resource.NativePointer;
		}

		internal Direct3D11.Texture2D Texture { get; }

		public IntPtr SharedHandle => Texture.SharedHandle;
	}

	public class Resource1 : Resource
	{
		internal Resource1(ComObject resource) : base(resource)
		{
		}

		public IntPtr CreateSharedHandle(string name, SharedResourceFlags access)
		{
			return Texture.SharedHandle;
		}
	}
}
