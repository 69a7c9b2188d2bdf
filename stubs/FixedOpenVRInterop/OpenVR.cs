// Stand-in (device) for the OpenVR interop: the OpenVR entry point and its interfaces, answered
// from the stand-in runtime's state (StandInRuntime.cs). Only the members part 005 calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using Newtonsoft.Json.Linq;

namespace SOLBETEC.FixedOpenVRInterop.Native
{
	public static class OpenVR
	{
		public const uint k_unMaxPropertyStringSize = 32 * 1024;
		public const uint k_unTrackedDeviceIndex_Hmd = 0;
		public const uint k_unTrackedDeviceIndexInvalid = 0xFFFFFFFF;

		public static CVRSystem System { get; private set; }
		public static CVROverlay Overlay { get; private set; }
		public static CVRApplications Applications { get; private set; }
		public static CVRCompositor Compositor { get; private set; }
		public static CVRChaperone Chaperone { get; private set; }
		public static CVRRenderModels RenderModels { get; private set; }

		public static bool IsRuntimeInstalled() => StandInRuntime.State.Installed;

		public static string RuntimePath() => StandInRuntime.State.Installed ? StandInRuntime.State.RuntimePath ?? string.Empty : string.Empty;

		/// <summary>
		/// Connects to the runtime; the interfaces are set until Shutdown.
		/// </summary>
		public static CVRSystem Init(ref EVRInitError error, EVRApplicationType applicationType = EVRApplicationType.VRApplication_Scene)
		{
			var state = StandInRuntime.State;
			if (!state.Installed)
			{
				error = EVRInitError.VRInitError_Init_InstallationNotFound;
				return null;
			}
			// Any application type gets NoServerForBackgroundApp here when the runtime is not
			// running. OpenVR gives that error only to background applications and starts the
			// server for the others.
			if (!state.Running)
			{
				error = EVRInitError.VRInitError_Init_NoServerForBackgroundApp;
				return null;
			}

			error = EVRInitError.VRInitError_None;
			StandInRuntime.ClearEvents();
			StandInRuntime.IsConnected = true;
			Overlay = new CVROverlay();
			Applications = new CVRApplications();
			Compositor = new CVRCompositor();
			Chaperone = new CVRChaperone();
			RenderModels = new CVRRenderModels();
			return System = new CVRSystem();
		}

		public static void Shutdown()
		{
			StandInRuntime.IsConnected = false;
			Overlay?.DestroyAll();
			System = null;
			Overlay = null;
			Applications = null;
			Compositor = null;
			Chaperone = null;
			RenderModels = null;
		}
	}

	public sealed class CVRSystem
	{
		internal CVRSystem()
		{
		}

		/// <summary>
		/// The size argument is ignored in this stub. OpenVR checks it against the event struct it
		/// fills.
		/// </summary>
		public bool PollNextEvent(ref VREvent_t vrEvent, uint size) => StandInRuntime.TryDequeueSystemEvent(out vrEvent);

		/// <summary>
		/// This stub has an empty body. OpenVR tells the runtime here that the application is
		/// exiting.
		/// </summary>
		public void AcknowledgeQuit_Exiting()
		{
		}

		public void GetDXGIOutputInfo(ref int adapterIndex)
		{
			// This stub always gives adapter 0. OpenVR gives the adapter the headset is attached
			// to.
			adapterIndex = 0;
		}

		public bool IsTrackedDeviceConnected(uint deviceIndex) => StandInRuntime.GetDevice(deviceIndex)?.Connected == true;

		public ETrackedDeviceClass GetTrackedDeviceClass(uint deviceIndex) => StandInRuntime.GetDevice(deviceIndex)?.Class ?? ETrackedDeviceClass.Invalid;

		public ETrackedControllerRole GetControllerRoleForTrackedDeviceIndex(uint deviceIndex) => StandInRuntime.GetDevice(deviceIndex)?.Role ?? ETrackedControllerRole.Invalid;

		public uint GetTrackedDeviceIndexForControllerRole(ETrackedControllerRole role)
		{
			var devices = StandInRuntime.State.Devices ?? new List<StandInDevice>();
			var index = devices.FindIndex(device => device.Connected && device.Role == role);
			return index < 0 ? OpenVR.k_unTrackedDeviceIndexInvalid : (uint)index;
		}

		public void GetDeviceToAbsoluteTrackingPose(ETrackingUniverseOrigin origin, float predictedSecondsToPhotonsFromNow, TrackedDevicePose_t[] poses)
		{
			// Origin and prediction time are ignored here. OpenVR uses both to place and predict
			// each pose.
			for (uint index = 0; index < poses.Length; index++)
			{
				poses[index] = GetPose(index);
			}
		}

		public bool GetControllerStateWithPose(ETrackingUniverseOrigin origin, uint deviceIndex, ref VRControllerState_t state, ref TrackedDevicePose_t pose)
		{
			// This stub ignores origin and writes only the trigger bit. OpenVR fills every button,
			// touch and axis.
			var device = StandInRuntime.GetDevice(deviceIndex);
			if (device?.Connected != true || device.Class != ETrackedDeviceClass.Controller)
			{
				return false;
			}

			// The trigger is button 33.
			state.ulButtonPressed = device.TriggerPressed ? 1UL << 33 : 0;
			pose = GetPose(deviceIndex);
			return true;
		}

		public float GetFloatTrackedDeviceProperty(uint deviceIndex, ETrackedDeviceProperty property, ref ETrackedPropertyError error)
		{
			var value = GetProperty(deviceIndex, property, "_Float", ref error);
			return value == null ? 0 : value.Value<float>();
		}

		public bool GetBoolTrackedDeviceProperty(uint deviceIndex, ETrackedDeviceProperty property, ref ETrackedPropertyError error)
		{
			var value = GetProperty(deviceIndex, property, "_Bool", ref error);
			return value != null && value.Value<bool>();
		}

		/// <summary>
		/// Returns the length the value needs, with its terminating zero.
		/// </summary>
		public uint GetStringTrackedDeviceProperty(uint deviceIndex, ETrackedDeviceProperty property, StringBuilder value, uint bufferSize, ref ETrackedPropertyError error)
		{
			var token = GetProperty(deviceIndex, property, "_String", ref error);
			if (token == null)
			{
				return 0;
			}

			var text = token.Value<string>() ?? string.Empty;
			if (text.Length + 1 > bufferSize)
			{
				error = ETrackedPropertyError.TrackedProp_BufferTooSmall;
				return (uint)text.Length + 1;
			}

			value.Clear();
			value.Append(text);
			return (uint)text.Length + 1;
		}

		private static TrackedDevicePose_t GetPose(uint deviceIndex)
		{
			var device = StandInRuntime.GetDevice(deviceIndex);
			var matrix = StandInRuntime.GetPose(device);
			return new TrackedDevicePose_t
			{
				mDeviceToAbsoluteTracking = matrix ?? default,
				bPoseIsValid = matrix.HasValue,
				bDeviceIsConnected = device?.Connected == true,
				eTrackingResult = matrix.HasValue ? ETrackingResult.Running_OK : ETrackingResult.Uninitialized
			};
		}

		private static JToken GetProperty(uint deviceIndex, ETrackedDeviceProperty property, string typeSuffix, ref ETrackedPropertyError error)
		{
			var device = StandInRuntime.GetDevice(deviceIndex);
			var name = property.ToString();
			if (device == null)
			{
				error = ETrackedPropertyError.TrackedProp_InvalidDevice;
				return null;
			}
			if (!name.EndsWith(typeSuffix, StringComparison.Ordinal))
			{
				error = ETrackedPropertyError.TrackedProp_WrongDataType;
				return null;
			}
			if (device.Properties == null || !device.Properties.TryGetValue(name, out var token) || token.Type == JTokenType.Null)
			{
				error = ETrackedPropertyError.TrackedProp_ValueNotProvidedByDevice;
				return null;
			}

			error = ETrackedPropertyError.TrackedProp_Success;
			return token;
		}
	}

	public sealed class CVRApplications
	{
		internal CVRApplications()
		{
		}

		public uint GetCurrentSceneProcessId() => StandInRuntime.State.SceneApplication?.ProcessId ?? 0;

		public EVRSceneApplicationState GetSceneApplicationState()
		{
			var scene = StandInRuntime.State.SceneApplication;
			return scene == null || scene.ProcessId == 0 ? EVRSceneApplicationState.None : scene.State;
		}

		public EVRApplicationError GetApplicationKeyByProcessId(uint processId, StringBuilder key, uint keyBufferSize)
		{
			var scene = StandInRuntime.State.SceneApplication;
			if (scene == null || scene.ProcessId != processId || string.IsNullOrEmpty(scene.Key))
			{
				return EVRApplicationError.EVRApplicationError_UnknownApplication;
			}
			if (scene.Key.Length + 1 > keyBufferSize)
			{
				return EVRApplicationError.EVRApplicationError_BufferTooSmall;
			}

			key.Clear();
			key.Append(scene.Key);
			return EVRApplicationError.EVRApplicationError_None;
		}

		public uint GetApplicationPropertyString(string applicationKey, EVRApplicationProperty property, StringBuilder value, uint bufferSize, ref EVRApplicationError error)
		{
			var application = FindApplication(applicationKey);
			if (application == null)
			{
				error = EVRApplicationError.EVRApplicationError_UnknownApplication;
				return 0;
			}

			string text;
			switch (property)
			{
				case EVRApplicationProperty.EVRApplicationProperty_Name_String:
					text = application.Name;
					break;
				case EVRApplicationProperty.EVRApplicationProperty_BinaryPath_String:
					text = application.BinaryPath;
					break;
				case EVRApplicationProperty.EVRApplicationProperty_Arguments_String:
					text = application.Arguments;
					break;
				default:
					error = EVRApplicationError.EVRApplicationError_UnknownProperty;
					return 0;
			}

			text = text ?? string.Empty;
			if (text.Length + 1 > bufferSize)
			{
				error = EVRApplicationError.EVRApplicationError_BufferTooSmall;
				return (uint)text.Length + 1;
			}

			value.Clear();
			value.Append(text);
			error = EVRApplicationError.EVRApplicationError_None;
			return (uint)text.Length + 1;
		}

		/// <summary>
		/// Starts the application's binary, which becomes the scene application.
		/// </summary>
		public EVRApplicationError LaunchApplication(string applicationKey)
		{
			var application = FindApplication(applicationKey);
			if (application == null)
			{
				return EVRApplicationError.EVRApplicationError_UnknownApplication;
			}

			var scene = StandInRuntime.State.SceneApplication;
			if (scene != null && scene.ProcessId != 0 && scene.Key == applicationKey && scene.State == EVRSceneApplicationState.Starting)
			{
				return EVRApplicationError.EVRApplicationError_ApplicationAlreadyStarting;
			}

			try
			{
				using (var process = Process.Start(new ProcessStartInfo(application.BinaryPath, application.Arguments ?? string.Empty)
				{
					UseShellExecute = false,
					WorkingDirectory = Path.GetDirectoryName(application.BinaryPath) ?? string.Empty
				}))
				{
					var processId = (uint)process.Id;
					StandInRuntime.Change(state => state.SceneApplication = new StandInSceneApplication
					{
						ProcessId = processId,
						Key = applicationKey,
						State = EVRSceneApplicationState.Running,
						Rendering = true
					});
				}
			}
			catch (Exception)
			{
				return EVRApplicationError.EVRApplicationError_LaunchFailed;
			}

			return EVRApplicationError.EVRApplicationError_None;
		}

		private static StandInApplication FindApplication(string applicationKey)
		{
			return StandInRuntime.State.Applications?.FirstOrDefault(application => string.Equals(application.Key, applicationKey, StringComparison.OrdinalIgnoreCase));
		}
	}

	public sealed class CVRCompositor
	{
		internal CVRCompositor()
		{
		}

		/// <summary>
		/// The process that submitted the last frame, 0 for none.
		/// </summary>
		public uint GetLastFrameRenderer()
		{
			var scene = StandInRuntime.State.SceneApplication;
			return scene != null && scene.Rendering ? scene.ProcessId : 0;
		}
	}

	public sealed class CVRChaperone
	{
		internal CVRChaperone()
		{
		}

		public bool GetPlayAreaSize(ref float sizeX, ref float sizeZ)
		{
			var playArea = StandInRuntime.State.PlayArea;
			if (playArea == null || playArea.Length < 2)
			{
				return false;
			}

			sizeX = playArea[0];
			sizeZ = playArea[1];
			return true;
		}
	}

	public sealed class CVRRenderModels
	{
		internal CVRRenderModels()
		{
		}

		/// <summary>
		/// Every render model of the stand-in has its components at the device's origin.
		/// </summary>
		public bool GetComponentState(string renderModelName, string componentName, ref VRControllerState_t controllerState, ref RenderModel_ControllerMode_State_t state, ref RenderModel_ComponentState_t componentState)
		{
			if (string.IsNullOrEmpty(renderModelName))
			{
				return false;
			}

			componentState.mTrackingToComponentLocal = StandInRuntime.ToHmd(Matrix4x4.Identity);
			componentState.mTrackingToComponentRenderModel = componentState.mTrackingToComponentLocal;
			componentState.uProperties = 2;
			return true;
		}
	}
}
