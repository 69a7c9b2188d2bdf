// Stand-in (device) for the OpenVR interop's object wrappers of overlays: each property and method
// goes through OpenVR.Overlay of the stand-in runtime and throws OpenVRException when the
// interface is missing or answers with an error. Only the members part 005 calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SOLBETEC.FixedOpenVRInterop.Native;

namespace SOLBETEC.FixedOpenVRInterop.OOP
{
	public sealed class OpenVRException : Exception
	{
		/// <summary>
		/// The named OpenVR interface is null: OpenVR is not connected.
		/// </summary>
		public OpenVRException(string interfaceName) : base($"The OpenVR interface '{interfaceName}' is not available.")
		{
			WasInterfaceNull = true;
		}

		public OpenVRException(string message, Enum error) : base($"{message} ({error})")
		{
			Error = error;
		}

		public bool WasInterfaceNull { get; }

		public Enum Error { get; }

		public static void ThrowIfNecessary(ETrackedPropertyError error, string message)
		{
			if (error != ETrackedPropertyError.TrackedProp_Success)
			{
				throw new OpenVRException(message, error);
			}
		}

		/// <summary>
		/// Null is the answer of a missing interface.
		/// </summary>
		public static void ThrowIfNecessary(EVROverlayError? error, string message)
		{
			if (!error.HasValue)
			{
				throw new OpenVRException(nameof(OpenVR.Overlay));
			}
			if (error.Value != EVROverlayError.None)
			{
				throw new OpenVRException(message, error.Value);
			}
		}
	}

	public abstract class OverlayBase : IDisposable
	{
		public sealed class MouseEvent
		{
			public enum EventType
			{
				Move,
				LeftButtonPress,
				LeftButtonRelease
			}

			public EventType Type;
			/// <summary>
			/// Null for a move.
			/// </summary>
			public EVRMouseButton? Button;
			public float X;
			public float Y;
		}

		private OverlayBase _parent;
		private HmdMatrix34_t _transform;
		private uint? _relativeDeviceIndex;
		private float _widthInMeters = 1;
		private VRTextureBounds_t _textureBounds;
		private HmdVector2_t _mouseScale;

		protected OverlayBase(string key, string name)
		{
			Key = key;
			Name = name;
		}

		public string Key { get; }

		public string Name { get; }

		public ulong Handle { get; protected set; }

		public virtual bool IsVisible
		{
			get => Interface.IsOverlayVisible(Handle);
			set => Check(value ? Interface.ShowOverlay(Handle) : Interface.HideOverlay(Handle), "Tried setting the overlay visibility.");
		}

		public bool IsHoverTarget => Interface.IsHoverTargetOverlay(Handle);

		public OverlayBase Parent
		{
			get => _parent;
			set
			{
				_parent = value;
				Transform = _transform;
			}
		}

		public uint? RelativeDeviceIndex
		{
			get => _relativeDeviceIndex;
			set
			{
				_relativeDeviceIndex = value;
				Transform = _transform;
			}
		}

		/// <summary>
		/// Relative to the parent overlay, else to the relative device, else to the standing
		/// tracking space.
		/// </summary>
		public HmdMatrix34_t Transform
		{
			get => _transform;
			set
			{
				_transform = value;
				if (_parent != null)
				{
					Check(Interface.SetOverlayTransformOverlayRelative(Handle, _parent.Handle, ref value), "Tried setting the overlay transform relative to its parent.");
				}
				else if (_relativeDeviceIndex.HasValue)
				{
					Check(Interface.SetOverlayTransformTrackedDeviceRelative(Handle, _relativeDeviceIndex.Value, ref value), "Tried setting the overlay transform relative to a device.");
				}
				else
				{
					Check(Interface.SetOverlayTransformAbsolute(Handle, ETrackingUniverseOrigin.TrackingUniverseStanding, ref value), "Tried setting the overlay transform.");
				}
			}
		}

		public float WidthInMeters
		{
			get => _widthInMeters;
			set
			{
				Check(Interface.SetOverlayWidthInMeters(Handle, value), "Tried setting the overlay width.");
				_widthInMeters = value;
			}
		}

		public VROverlayInputMethod InputMethod
		{
			get
			{
				var inputMethod = VROverlayInputMethod.None;
				Check(Interface.GetOverlayInputMethod(Handle, ref inputMethod), "Tried getting the overlay input method.");
				return inputMethod;
			}
			set => Check(Interface.SetOverlayInputMethod(Handle, value), "Tried setting the overlay input method.");
		}

		public VRTextureBounds_t TextureBounds
		{
			get => _textureBounds;
			set
			{
				Check(Interface.SetOverlayTextureBounds(Handle, ref value), "Tried setting the overlay texture bounds.");
				_textureBounds = value;
			}
		}

		public HmdVector2_t MouseScale
		{
			get => _mouseScale;
			set
			{
				Check(Interface.SetOverlayMouseScale(Handle, ref value), "Tried setting the overlay mouse scale.");
				_mouseScale = value;
			}
		}

		protected static CVROverlay Interface => OpenVR.Overlay ?? throw new OpenVRException(nameof(OpenVR.Overlay));

		public void SetFlagEnabled(VROverlayFlags flag, bool enabled)
		{
			Check(Interface.SetOverlayFlag(Handle, flag, enabled), $"Tried setting the overlay flag {flag}.");
		}

		/// <summary>
		/// Null clears the texture.
		/// </summary>
		public void UpdateTexture(Texture_t? texture)
		{
			if (texture.HasValue)
			{
				var value = texture.Value;
				Check(Interface.SetOverlayTexture(Handle, ref value), "Tried setting the overlay texture.");
			}
			else
			{
				Check(Interface.ClearOverlayTexture(Handle), "Tried clearing the overlay texture.");
			}
		}

		/// <summary>
		/// Null or no primitives make the whole overlay hit-testable.
		/// </summary>
		public void UpdateIntersectionMask(IEnumerable<VROverlayIntersectionMaskPrimitive_t> primitives)
		{
			var array = primitives?.ToArray() ?? new VROverlayIntersectionMaskPrimitive_t[0];
			Check(Interface.SetOverlayIntersectionMask(Handle, array, (uint)array.Length, (uint)Marshal.SizeOf(typeof(VROverlayIntersectionMaskPrimitive_t))), "Tried setting the overlay intersection mask.");
		}

		public IEnumerable<MouseEvent> PollMouseEvents()
		{
			var events = new List<MouseEvent>();
			var overlay = Interface;
			var vrEvent = new VREvent_t();
			while (overlay.PollNextOverlayEvent(Handle, ref vrEvent, (uint)Marshal.SizeOf(typeof(VREvent_t))))
			{
				MouseEvent.EventType type;
				switch ((EVREventType)vrEvent.eventType)
				{
					case EVREventType.VREvent_MouseMove:
						type = MouseEvent.EventType.Move;
						break;
					case EVREventType.VREvent_MouseButtonDown:
						type = MouseEvent.EventType.LeftButtonPress;
						break;
					case EVREventType.VREvent_MouseButtonUp:
						type = MouseEvent.EventType.LeftButtonRelease;
						break;
					default:
						continue;
				}

				events.Add(new MouseEvent
				{
					Type = type,
					Button = type == MouseEvent.EventType.Move ? (EVRMouseButton?)null : (EVRMouseButton)vrEvent.data.mouse.button,
					X = vrEvent.data.mouse.x,
					Y = vrEvent.data.mouse.y
				});
			}

			return events;
		}

		/// <summary>
		/// Null when the ray misses the overlay.
		/// </summary>
		public VROverlayIntersectionResults_t? GetIntersection(VROverlayIntersectionParams_t parameters)
		{
			var results = new VROverlayIntersectionResults_t();
			return Interface.ComputeOverlayIntersection(Handle, ref parameters, ref results) ? results : (VROverlayIntersectionResults_t?)null;
		}

		public void Dispose()
		{
			Check(Interface.DestroyOverlay(Handle), "Tried destroying the overlay.");
		}

		protected static void Check(EVROverlayError error, string message)
		{
			OpenVRException.ThrowIfNecessary(error, message);
		}
	}

	public sealed class Overlay : OverlayBase
	{
		public Overlay(string key, string name) : base(key, name)
		{
			ulong handle = 0;
			Check(Interface.CreateOverlay(key, name, ref handle), $"Tried creating the overlay '{key}'.");
			Handle = handle;
		}
	}

	/// <summary>
	/// An overlay with its own dashboard tab; it is visible while the dashboard shows it.
	/// </summary>
	public sealed class DashboardOverlay : OverlayBase
	{
		public DashboardOverlay(string key, string name) : base(key, name)
		{
			ulong handle = 0, thumbnailHandle = 0;
			Check(Interface.CreateDashboardOverlay(key, name, ref handle, ref thumbnailHandle), $"Tried creating the dashboard overlay '{key}'.");
			Handle = handle;
		}

		public override bool IsVisible
		{
			get => Interface.IsActiveDashboardOverlay(Handle);
			set
			{
				if (value)
				{
					Interface.ShowDashboard(Key);
				}
				else if (Interface.IsActiveDashboardOverlay(Handle))
				{
					Interface.HideDashboard();
				}
			}
		}
	}
}
