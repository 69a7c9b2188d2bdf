// Stand-in (device) for the OpenVR overlay interface: overlays keep what is set on them, so a run
// or a test reads it back (FindOverlay, then the getters); the dashboard and the controller pointer
// come from the stand-in runtime's state (StandInRuntime.cs). Only the members part 005 calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;

namespace SOLBETEC.FixedOpenVRInterop.Native
{
	public sealed class CVROverlay
	{
		private sealed class OverlayState
		{
			public string Key;
			public string Name;
			public bool IsDashboard;
			public bool IsVisible;
			public float Alpha = 1;
			public float WidthInMeters = 1;
			public VROverlayFlags Flags;
			public VROverlayInputMethod InputMethod;
			public HmdMatrix34_t Transform = StandInRuntime.ToHmd(Matrix4x4.Identity);
			public ulong ParentHandle;
			public uint? DeviceIndex;
			public Texture_t? Texture;
			public string ImagePath;
			public VRTextureBounds_t TextureBounds = new VRTextureBounds_t { uMax = 1, vMax = 1 };
			public HmdVector2_t MouseScale = new HmdVector2_t { v0 = 1, v1 = 1 };
			public VROverlayIntersectionMaskPrimitive_t[] IntersectionMask = new VROverlayIntersectionMaskPrimitive_t[0];
			public readonly Queue<VREvent_t> Events = new Queue<VREvent_t>();
		}

		private readonly object _lock = new object();
		private readonly Dictionary<ulong, OverlayState> _overlays = new Dictionary<ulong, OverlayState>();
		private ulong _lastHandle;

		internal CVROverlay()
		{
			StandInRuntime.OverlayEvent += OnOverlayEvent;
		}

		public EVROverlayError CreateOverlay(string key, string name, ref ulong handle)
		{
			return Create(key, name, false, ref handle);
		}

		public EVROverlayError CreateDashboardOverlay(string key, string name, ref ulong handle, ref ulong thumbnailHandle)
		{
			var error = Create(key, name, true, ref handle);
			// In OpenVR a dashboard overlay also gets a thumbnail overlay, whose handle is
			// returned here. This stub creates no thumbnail and always returns 0.
			thumbnailHandle = 0;
			return error;
		}

		public EVROverlayError FindOverlay(string key, ref ulong handle)
		{
			lock (_lock)
			{
				handle = _overlays.FirstOrDefault(pair => pair.Value.Key == key).Key;
				return handle == 0 ? EVROverlayError.UnknownOverlay : EVROverlayError.None;
			}
		}

		public EVROverlayError DestroyOverlay(ulong handle)
		{
			lock (_lock)
			{
				return _overlays.Remove(handle) ? EVROverlayError.None : EVROverlayError.InvalidHandle;
			}
		}

		public bool IsDashboardVisible() => StandInRuntime.State.DashboardVisible;

		public bool IsActiveDashboardOverlay(ulong handle)
		{
			var state = StandInRuntime.State;
			return state.DashboardVisible && Get(handle, overlay => overlay.IsDashboard && overlay.Key == state.ActiveDashboardOverlay);
		}

		public void ShowDashboard(string overlayToShow)
		{
			StandInRuntime.Change(state =>
			{
				state.DashboardVisible = true;
				state.ActiveDashboardOverlay = overlayToShow;
			});
		}

		public void HideDashboard()
		{
			StandInRuntime.Change(state => state.DashboardVisible = false);
		}

		public EVROverlayError ShowOverlay(ulong handle) => Set(handle, overlay => overlay.IsVisible = true);

		public EVROverlayError HideOverlay(ulong handle) => Set(handle, overlay => overlay.IsVisible = false);

		public bool IsOverlayVisible(ulong handle) => Get(handle, overlay => overlay.IsVisible);

		public bool IsHoverTargetOverlay(ulong handle)
		{
			var pointer = StandInRuntime.State.Pointer;
			return pointer != null && Get(handle, overlay => overlay.Key == pointer.Overlay && overlay.InputMethod != VROverlayInputMethod.None);
		}

		public EVROverlayError SetOverlayFlag(ulong handle, VROverlayFlags flag, bool enabled)
		{
			return Set(handle, overlay => overlay.Flags = enabled ? overlay.Flags | flag : overlay.Flags & ~flag);
		}

		public EVROverlayError GetOverlayFlag(ulong handle, VROverlayFlags flag, ref bool enabled)
		{
			enabled = Get(handle, overlay => overlay.Flags.HasFlag(flag));
			return Exists(handle);
		}

		public EVROverlayError SetOverlayAlpha(ulong handle, float alpha) => Set(handle, overlay => overlay.Alpha = alpha);

		public EVROverlayError GetOverlayAlpha(ulong handle, ref float alpha)
		{
			alpha = Get(handle, overlay => overlay.Alpha);
			return Exists(handle);
		}

		public EVROverlayError SetOverlayWidthInMeters(ulong handle, float widthInMeters) => Set(handle, overlay => overlay.WidthInMeters = widthInMeters);

		public EVROverlayError GetOverlayWidthInMeters(ulong handle, ref float widthInMeters)
		{
			widthInMeters = Get(handle, overlay => overlay.WidthInMeters);
			return Exists(handle);
		}

		public EVROverlayError SetOverlayInputMethod(ulong handle, VROverlayInputMethod inputMethod) => Set(handle, overlay => overlay.InputMethod = inputMethod);

		public EVROverlayError GetOverlayInputMethod(ulong handle, ref VROverlayInputMethod inputMethod)
		{
			inputMethod = Get(handle, overlay => overlay.InputMethod);
			return Exists(handle);
		}

		/// <summary>
		/// This stub only checks that the file exists and stores its path. OpenVR loads the image
		/// itself.
		/// </summary>
		public EVROverlayError SetOverlayFromFile(ulong handle, string path)
		{
			if (string.IsNullOrEmpty(path) || !File.Exists(path))
			{
				return EVROverlayError.InvalidParameter;
			}

			return Set(handle, overlay =>
			{
				overlay.ImagePath = path;
				overlay.Texture = null;
			});
		}

		public EVROverlayError SetOverlayTexture(ulong handle, ref Texture_t texture)
		{
			var value = texture;
			return Set(handle, overlay =>
			{
				overlay.Texture = value;
				overlay.ImagePath = null;
			});
		}

		public EVROverlayError ClearOverlayTexture(ulong handle) => Set(handle, overlay => overlay.Texture = null);

		/// <summary>
		/// The texture last set, null when there is none.
		/// </summary>
		public Texture_t? GetOverlayTexture(ulong handle) => Get(handle, overlay => overlay.Texture);

		public EVROverlayError SetOverlayTextureBounds(ulong handle, ref VRTextureBounds_t bounds)
		{
			var value = bounds;
			return Set(handle, overlay => overlay.TextureBounds = value);
		}

		public EVROverlayError SetOverlayMouseScale(ulong handle, ref HmdVector2_t mouseScale)
		{
			var value = mouseScale;
			return Set(handle, overlay => overlay.MouseScale = value);
		}

		public EVROverlayError SetOverlayIntersectionMask(ulong handle, VROverlayIntersectionMaskPrimitive_t[] primitives, uint count, uint primitiveSize)
		{
			var value = (primitives ?? new VROverlayIntersectionMaskPrimitive_t[0]).Take((int)count).ToArray();
			return Set(handle, overlay => overlay.IntersectionMask = value);
		}

		/// <summary>
		/// This stub ignores the origin argument. OpenVR keeps the origin and reports it back from
		/// GetOverlayTransformAbsolute; here that getter always reports the standing universe.
		/// </summary>
		public EVROverlayError SetOverlayTransformAbsolute(ulong handle, ETrackingUniverseOrigin origin, ref HmdMatrix34_t transform)
		{
			var value = transform;
			return Set(handle, overlay =>
			{
				overlay.Transform = value;
				overlay.ParentHandle = 0;
				overlay.DeviceIndex = null;
			});
		}

		public EVROverlayError SetOverlayTransformOverlayRelative(ulong handle, ulong parentHandle, ref HmdMatrix34_t transform)
		{
			var value = transform;
			if (Exists(parentHandle) != EVROverlayError.None)
			{
				return EVROverlayError.InvalidHandle;
			}

			return Set(handle, overlay =>
			{
				overlay.Transform = value;
				overlay.ParentHandle = parentHandle;
				overlay.DeviceIndex = null;
			});
		}

		public EVROverlayError SetOverlayTransformTrackedDeviceRelative(ulong handle, uint deviceIndex, ref HmdMatrix34_t transform)
		{
			var value = transform;
			return Set(handle, overlay =>
			{
				overlay.Transform = value;
				overlay.ParentHandle = 0;
				overlay.DeviceIndex = deviceIndex;
			});
		}

		public EVROverlayError GetOverlayTransformAbsolute(ulong handle, ref ETrackingUniverseOrigin origin, ref HmdMatrix34_t transform)
		{
			transform = StandInRuntime.ToHmd(GetWorldTransform(handle));
			origin = ETrackingUniverseOrigin.TrackingUniverseStanding;
			return Exists(handle);
		}

		public bool PollNextOverlayEvent(ulong handle, ref VREvent_t vrEvent, uint size)
		{
			// Reading the state first queues the pointer's events if the file changed.
			GC.KeepAlive(StandInRuntime.State);
			lock (_lock)
			{
				if (!_overlays.TryGetValue(handle, out var overlay) || overlay.Events.Count == 0)
				{
					return false;
				}

				vrEvent = overlay.Events.Dequeue();
				return true;
			}
		}

		/// <summary>
		/// Intersects the ray with the overlay's rectangle: the overlay faces +Z, is
		/// WidthInMeters wide and as high as its texture bounds' aspect gives.
		/// </summary>
		public bool ComputeOverlayIntersection(ulong handle, ref VROverlayIntersectionParams_t parameters, ref VROverlayIntersectionResults_t results)
		{
			var world = GetWorldTransform(handle);
			if (!Matrix4x4.Invert(world, out var toLocal))
			{
				return false;
			}

			var source = new Vector3(parameters.vSource.v0, parameters.vSource.v1, parameters.vSource.v2);
			var direction = new Vector3(parameters.vDirection.v0, parameters.vDirection.v1, parameters.vDirection.v2);
			var localSource = Vector3.Transform(source, toLocal);
			var localDirection = Vector3.TransformNormal(direction, toLocal);
			if (Math.Abs(localDirection.Z) < 1e-6f)
			{
				return false;
			}

			var distance = -localSource.Z / localDirection.Z;
			if (distance < 0)
			{
				return false;
			}

			var hit = localSource + localDirection * distance;
			float width = 0, height = 0;
			lock (_lock)
			{
				if (_overlays.TryGetValue(handle, out var overlay))
				{
					width = overlay.WidthInMeters;
					var bounds = overlay.TextureBounds;
					var aspect = overlay.MouseScale.v1 * (bounds.vMax - bounds.vMin) / (overlay.MouseScale.v0 * (bounds.uMax - bounds.uMin));
					height = width * (float.IsNaN(aspect) || float.IsInfinity(aspect) ? 1 : Math.Abs(aspect));
				}
			}

			if (Math.Abs(hit.X) > width / 2 || Math.Abs(hit.Y) > height / 2)
			{
				return false;
			}

			var point = Vector3.Transform(hit, world);
			var normal = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitZ, world));
			results.vPoint = new HmdVector3_t { v0 = point.X, v1 = point.Y, v2 = point.Z };
			results.vNormal = new HmdVector3_t { v0 = normal.X, v1 = normal.Y, v2 = normal.Z };
			results.vUVs = new HmdVector2_t { v0 = hit.X / width + 0.5f, v1 = hit.Y / height + 0.5f };
			results.fDistance = Vector3.Distance(source, point);
			return true;
		}

		internal void DestroyAll()
		{
			StandInRuntime.OverlayEvent -= OnOverlayEvent;
			lock (_lock)
			{
				_overlays.Clear();
			}
		}

		private Matrix4x4 GetWorldTransform(ulong handle)
		{
			OverlayState overlay;
			lock (_lock)
			{
				if (!_overlays.TryGetValue(handle, out overlay))
				{
					return Matrix4x4.Identity;
				}
			}

			var local = StandInRuntime.ToMatrix(overlay.Transform);
			if (overlay.ParentHandle != 0)
			{
				return local * GetWorldTransform(overlay.ParentHandle);
			}
			if (overlay.DeviceIndex.HasValue)
			{
				var pose = StandInRuntime.GetPose(StandInRuntime.GetDevice(overlay.DeviceIndex.Value));
				return pose.HasValue ? local * StandInRuntime.ToMatrix(pose.Value) : local;
			}
			return local;
		}

		private void OnOverlayEvent(string key, VREvent_t vrEvent)
		{
			lock (_lock)
			{
				foreach (var overlay in _overlays.Values.Where(overlay => overlay.Key == key && overlay.InputMethod == VROverlayInputMethod.Mouse))
				{
					overlay.Events.Enqueue(vrEvent);
				}
			}
		}

		private EVROverlayError Create(string key, string name, bool isDashboard, ref ulong handle)
		{
			lock (_lock)
			{
				if (_overlays.Values.Any(overlay => overlay.Key == key))
				{
					return EVROverlayError.KeyInUse;
				}

				handle = ++_lastHandle;
				_overlays[handle] = new OverlayState { Key = key, Name = name, IsDashboard = isDashboard };
				return EVROverlayError.None;
			}
		}

		private EVROverlayError Exists(ulong handle)
		{
			lock (_lock)
			{
				return _overlays.ContainsKey(handle) ? EVROverlayError.None : EVROverlayError.InvalidHandle;
			}
		}

		private EVROverlayError Set(ulong handle, Action<OverlayState> change)
		{
			lock (_lock)
			{
				if (!_overlays.TryGetValue(handle, out var overlay))
				{
					return EVROverlayError.InvalidHandle;
				}

				change(overlay);
				return EVROverlayError.None;
			}
		}

		private T Get<T>(ulong handle, Func<OverlayState, T> read)
		{
			lock (_lock)
			{
				return _overlays.TryGetValue(handle, out var overlay) ? read(overlay) : default;
			}
		}
	}
}
