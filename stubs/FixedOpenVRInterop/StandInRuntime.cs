// Stand-in (device) for the SteamVR runtime, its headset, controllers and dashboard: there is no
// VR hardware on this machine. The runtime's state is the JSON file that the environment variable
// OPENVR_STANDIN_STATE names; it is read again whenever the file changes, so a run drives SteamVR
// (installed, running), the headset and controller poses, the dashboard and the scene application
// from outside. Events come from the changes between two states. What the runtime itself changes
// (a launched application, the dashboard shown or hidden by the program, a scene application whose
// process ended) is written back to the file. Without the variable or the file, SteamVR is not
// installed.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using SOLBETEC.FixedOpenVRInterop.Native;

namespace SOLBETEC.FixedOpenVRInterop
{
	public sealed class StandInState
	{
		public bool Installed { get; set; }
		public string RuntimePath { get; set; }
		/// <summary>
		/// Whether the runtime answers: a program can connect only while it runs.
		/// </summary>
		public bool Running { get; set; }
		public bool DashboardVisible { get; set; }
		/// <summary>
		/// The overlay key shown in the dashboard; null while SteamVR's own page is shown.
		/// </summary>
		public string ActiveDashboardOverlay { get; set; }
		public StandInSceneApplication SceneApplication { get; set; }
		/// <summary>
		/// Index 0 is the headset.
		/// </summary>
		public List<StandInDevice> Devices { get; set; } = new List<StandInDevice>();
		public List<StandInApplication> Applications { get; set; } = new List<StandInApplication>();
		/// <summary>
		/// Width and depth in metres.
		/// </summary>
		public float[] PlayArea { get; set; }
		public StandInPointer Pointer { get; set; }
		[JsonExtensionData] public IDictionary<string, JToken> Other { get; set; }
	}

	public sealed class StandInSceneApplication
	{
		public uint ProcessId { get; set; }
		public string Key { get; set; }
		public EVRSceneApplicationState State { get; set; } = EVRSceneApplicationState.Running;
		public bool Rendering { get; set; }
	}

	public sealed class StandInDevice
	{
		public ETrackedDeviceClass Class { get; set; }
		public ETrackedControllerRole Role { get; set; }
		public bool Connected { get; set; } = true;
		/// <summary>
		/// x, y, z in metres; y is up.
		/// </summary>
		public float[] Position { get; set; }
		/// <summary>
		/// A quaternion x, y, z, w; none is no rotation.
		/// </summary>
		public float[] Rotation { get; set; }
		public bool TriggerPressed { get; set; }
		/// <summary>
		/// Tracked device properties by their ETrackedDeviceProperty name, for example
		/// "Prop_SerialNumber_String": "LHR-1".
		/// </summary>
		public Dictionary<string, JToken> Properties { get; set; } = new Dictionary<string, JToken>();
	}

	public sealed class StandInApplication
	{
		public string Key { get; set; }
		public string Name { get; set; }
		public string BinaryPath { get; set; }
		public string Arguments { get; set; }
	}

	/// <summary>
	/// Where the controller's laser points: an overlay key and the mouse position on it (in the
	/// overlay's mouse scale, y counted from the bottom), and whether the trigger is held.
	/// </summary>
	public sealed class StandInPointer
	{
		public string Overlay { get; set; }
		public float X { get; set; }
		public float Y { get; set; }
		public bool Pressed { get; set; }
	}

	/// <summary>
	/// Keeps the current state, reads the file again when it changed and queues the events.
	/// </summary>
	public static class StandInRuntime
	{
		public const string StateFileVariable = "OPENVR_STANDIN_STATE";

		private static readonly object _lock = new object();
		private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings
		{
			// Property names in camel case; the keys of the device properties stay as written.
			ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
			Converters = { new StringEnumConverter() },
			NullValueHandling = NullValueHandling.Ignore
		};
		private static readonly Queue<VREvent_t> _systemEvents = new Queue<VREvent_t>();
		private static readonly Stopwatch _clock = Stopwatch.StartNew();
		private static StandInState _state = new StandInState();
		private static DateTime _fileTime;
		private static long _fileLength = -1;
		private static TimeSpan _lastProcessCheck;
		private static TimeSpan _lastFileCheck = TimeSpan.FromSeconds(-1);

		/// <summary>
		/// Raised with the overlay key and event for each pointer change.
		/// </summary>
		internal static event Action<string, VREvent_t> OverlayEvent;

		public static string StateFilePath => Environment.GetEnvironmentVariable(StateFileVariable);

		public static StandInState State
		{
			get
			{
				lock (_lock)
				{
					Reload();
					return _state;
				}
			}
		}

		internal static bool IsConnected { get; set; }

		/// <summary>
		/// Applies a change the runtime makes itself, queues its events and writes it to the file.
		/// </summary>
		internal static void Change(Action<StandInState> change)
		{
			lock (_lock)
			{
				Reload(true);
				var current = JsonConvert.SerializeObject(_state, Formatting.Indented, _settings);
				var next = JsonConvert.DeserializeObject<StandInState>(current, _settings);
				change(next);
				var text = JsonConvert.SerializeObject(next, Formatting.Indented, _settings);
				if (text == current)
				{
					return;
				}

				Apply(next);

				var path = StateFilePath;
				if (string.IsNullOrEmpty(path))
				{
					return;
				}

				try
				{
					File.WriteAllText(path, text);
					var info = new FileInfo(path);
					_fileTime = info.LastWriteTimeUtc;
					_fileLength = info.Length;
				}
				catch (IOException)
				{
					// The next change from outside wins.
				}
			}
		}

		internal static bool TryDequeueSystemEvent(out VREvent_t vrEvent)
		{
			lock (_lock)
			{
				Reload();
				CheckSceneProcess();
				if (_systemEvents.Count == 0)
				{
					vrEvent = default;
					return false;
				}
				vrEvent = _systemEvents.Dequeue();
				return true;
			}
		}

		internal static void ClearEvents()
		{
			lock (_lock)
			{
				_systemEvents.Clear();
			}
		}

		internal static StandInDevice GetDevice(uint index)
		{
			var devices = State.Devices;
			return devices != null && index < devices.Count ? devices[(int)index] : null;
		}

		/// <summary>
		/// The device's pose as a 3x4 transform, when it is connected and has a position.
		/// </summary>
		internal static HmdMatrix34_t? GetPose(StandInDevice device)
		{
			if (device?.Connected != true || device.Position == null || device.Position.Length < 3)
			{
				return null;
			}

			var rotation = device.Rotation?.Length == 4
				? new Quaternion(device.Rotation[0], device.Rotation[1], device.Rotation[2], device.Rotation[3])
				: Quaternion.Identity;
			return ToHmd(Matrix4x4.CreateFromQuaternion(rotation) * Matrix4x4.CreateTranslation(device.Position[0], device.Position[1], device.Position[2]));
		}

		internal static HmdMatrix34_t ToHmd(Matrix4x4 m)
		{
			return new HmdMatrix34_t
			{
				m0 = m.M11, m1 = m.M21, m2 = m.M31, m3 = m.M41,
				m4 = m.M12, m5 = m.M22, m6 = m.M32, m7 = m.M42,
				m8 = m.M13, m9 = m.M23, m10 = m.M33, m11 = m.M43
			};
		}

		internal static Matrix4x4 ToMatrix(HmdMatrix34_t m)
		{
			return new Matrix4x4(m.m0, m.m4, m.m8, 0, m.m1, m.m5, m.m9, 0, m.m2, m.m6, m.m10, 0, m.m3, m.m7, m.m11, 1);
		}

		private static void Reload(bool force = false)
		{
			// The file is looked at once every 20 ms at most, unless the runtime changes it.
			if (!force && _clock.Elapsed - _lastFileCheck < TimeSpan.FromMilliseconds(20))
			{
				return;
			}
			_lastFileCheck = _clock.Elapsed;

			var path = StateFilePath;
			if (string.IsNullOrEmpty(path) || !File.Exists(path))
			{
				if (_fileLength != -1)
				{
					_fileLength = -1;
					Apply(new StandInState());
				}
				return;
			}

			var info = new FileInfo(path);
			if (info.LastWriteTimeUtc == _fileTime && info.Length == _fileLength)
			{
				return;
			}

			try
			{
				var text = File.ReadAllText(path);
				if (string.IsNullOrWhiteSpace(text))
				{
					// A file being written is read again on the next call.
					return;
				}

				var next = JsonConvert.DeserializeObject<StandInState>(text, _settings);
				_fileTime = info.LastWriteTimeUtc;
				_fileLength = info.Length;
				Apply(next);
			}
			catch (Exception exception) when (exception is IOException || exception is JsonException)
			{
				// A file being written is read again on the next call.
			}
		}

		/// <summary>
		/// A scene application whose process has ended is gone, as SteamVR notices when its
		/// client disconnects.
		/// </summary>
		private static void CheckSceneProcess()
		{
			var processId = _state.SceneApplication?.ProcessId ?? 0;
			if (processId == 0 || _clock.Elapsed - _lastProcessCheck < TimeSpan.FromMilliseconds(500))
			{
				return;
			}

			_lastProcessCheck = _clock.Elapsed;
			try
			{
				using (var process = Process.GetProcessById((int)processId))
				{
					if (!process.HasExited)
					{
						return;
					}
				}
			}
			catch (ArgumentException)
			{
			}
			catch (InvalidOperationException)
			{
			}

			Change(state => state.SceneApplication = null);
		}

		private static void Apply(StandInState next)
		{
			var previous = _state;
			_state = next;
			if (!IsConnected)
			{
				return;
			}

			void Queue(EVREventType type, uint deviceIndex = uint.MaxValue, VREvent_Data_t data = default)
			{
				_systemEvents.Enqueue(new VREvent_t { eventType = (uint)type, trackedDeviceIndex = deviceIndex, data = data });
			}

			if (previous.DashboardVisible != next.DashboardVisible)
			{
				Queue(next.DashboardVisible ? EVREventType.VREvent_DashboardActivated : EVREventType.VREvent_DashboardDeactivated);
			}

			uint previousProcessId = previous.SceneApplication?.ProcessId ?? 0, nextProcessId = next.SceneApplication?.ProcessId ?? 0;
			if (previousProcessId != nextProcessId)
			{
				Queue(EVREventType.VREvent_SceneApplicationChanged, data: new VREvent_Data_t { process = new VREvent_Process_t { pid = nextProcessId, oldPid = previousProcessId } });
			}
			if (previous.SceneApplication?.State != next.SceneApplication?.State)
			{
				Queue(EVREventType.VREvent_SceneApplicationStateChanged);
			}

			var previousDevices = previous.Devices ?? new List<StandInDevice>();
			var nextDevices = next.Devices ?? new List<StandInDevice>();
			for (int index = 0; index < Math.Max(previousDevices.Count, nextDevices.Count); index++)
			{
				var before = index < previousDevices.Count ? previousDevices[index] : null;
				var after = index < nextDevices.Count ? nextDevices[index] : null;
				bool wasConnected = before?.Connected == true, isConnected = after?.Connected == true;
				if (wasConnected != isConnected)
				{
					Queue(isConnected ? EVREventType.VREvent_TrackedDeviceActivated : EVREventType.VREvent_TrackedDeviceDeactivated, (uint)index);
				}
				else if (isConnected && before.Role != after.Role)
				{
					Queue(EVREventType.VREvent_TrackedDeviceRoleChanged, (uint)index);
				}
				else if (isConnected && !JToken.DeepEquals(JObject.FromObject(before.Properties), JObject.FromObject(after.Properties)))
				{
					Queue(EVREventType.VREvent_TrackedDeviceUpdated, (uint)index);
				}
			}

			RaisePointerEvents(previous.Pointer, next.Pointer);

			if (previous.Running && !next.Running)
			{
				Queue(EVREventType.VREvent_Quit);
			}
		}

		private static void RaisePointerEvents(StandInPointer previous, StandInPointer next)
		{
			if (next?.Overlay == null)
			{
				return;
			}

			var mouse = new VREvent_Mouse_t { x = next.X, y = next.Y, button = (uint)EVRMouseButton.Left };
			bool samePlace = previous?.Overlay == next.Overlay && previous.X == next.X && previous.Y == next.Y;
			if (!samePlace)
			{
				OverlayEvent?.Invoke(next.Overlay, new VREvent_t { eventType = (uint)EVREventType.VREvent_MouseMove, data = new VREvent_Data_t { mouse = mouse } });
			}

			bool wasPressed = previous?.Overlay == next.Overlay && previous.Pressed;
			if (wasPressed != next.Pressed)
			{
				OverlayEvent?.Invoke(next.Overlay, new VREvent_t
				{
					eventType = (uint)(next.Pressed ? EVREventType.VREvent_MouseButtonDown : EVREventType.VREvent_MouseButtonUp),
					data = new VREvent_Data_t { mouse = mouse }
				});
			}
		}
	}
}
