// Stand-in (device) for the OpenVR interop: the enums and structs of the OpenVR API that part 005
// uses, and those the stand-in runtime needs to answer it. Only these members; see StandInRuntime.cs
// for the state file that drives the runtime.
using System;

namespace SOLBETEC.FixedOpenVRInterop.Native
{
	public enum EVRInitError
	{
		VRInitError_None = 0,
		VRInitError_Init_InstallationNotFound = 100,
		VRInitError_Init_NoServerForBackgroundApp = 121
	}

	public enum EVRApplicationType
	{
		VRApplication_Other = 0,
		VRApplication_Scene = 1,
		VRApplication_Overlay = 2,
		VRApplication_Background = 3
	}

	public enum EVRApplicationError
	{
		EVRApplicationError_None = 0,
		EVRApplicationError_UnknownApplication = 105,
		EVRApplicationError_LaunchFailed = 110,
		EVRApplicationError_ApplicationAlreadyStarting = 111,
		EVRApplicationError_SteamVRIsExiting = 116,
		EVRApplicationError_BufferTooSmall = 200,
		EVRApplicationError_UnknownProperty = 202
	}

	public enum EVRApplicationProperty
	{
		EVRApplicationProperty_Name_String = 0,
		EVRApplicationProperty_BinaryPath_String = 2,
		EVRApplicationProperty_Arguments_String = 3
	}

	public enum EVRSceneApplicationState
	{
		None = 0,
		Starting = 1,
		Quitting = 2,
		Running = 3,
		Waiting = 4
	}

	public enum EVREventType
	{
		VREvent_None = 0,
		VREvent_TrackedDeviceActivated = 100,
		VREvent_TrackedDeviceDeactivated = 101,
		VREvent_TrackedDeviceUpdated = 102,
		VREvent_TrackedDeviceRoleChanged = 108,
		VREvent_MouseMove = 300,
		VREvent_MouseButtonDown = 301,
		VREvent_MouseButtonUp = 302,
		VREvent_SceneApplicationChanged = 404,
		VREvent_SceneApplicationStateChanged = 412,
		VREvent_DashboardActivated = 504,
		VREvent_DashboardDeactivated = 505,
		VREvent_Quit = 700
	}

	public enum ETrackedDeviceClass
	{
		Invalid = 0,
		HMD = 1,
		Controller = 2,
		GenericTracker = 3,
		TrackingReference = 4,
		DisplayRedirect = 5
	}

	public enum ETrackedControllerRole
	{
		Invalid = 0,
		LeftHand = 1,
		RightHand = 2,
		OptOut = 3,
		Treadmill = 4,
		Stylus = 5
	}

	public enum ETrackingUniverseOrigin
	{
		TrackingUniverseSeated = 0,
		TrackingUniverseStanding = 1,
		TrackingUniverseRawAndUncalibrated = 2
	}

	public enum ETrackingResult
	{
		Uninitialized = 1,
		Running_OK = 200
	}

	/// <summary>
	/// The suffix of each name gives the type of its value.
	/// </summary>
	public enum ETrackedDeviceProperty
	{
		Prop_Invalid = 0,
		Prop_TrackingSystemName_String = 1000,
		Prop_SerialNumber_String = 1002,
		Prop_RenderModelName_String = 1003,
		Prop_DeviceProvidesBatteryStatus_Bool = 1026,
		Prop_DeviceIsCharging_Bool = 1028,
		Prop_DeviceBatteryPercentage_Float = 1012,
		Prop_DisplayFrequency_Float = 2002
	}

	public enum ETrackedPropertyError
	{
		TrackedProp_Success = 0,
		TrackedProp_WrongDataType = 1,
		TrackedProp_InvalidDevice = 3,
		TrackedProp_CouldNotContactServer = 4,
		TrackedProp_ValueNotProvidedByDevice = 5,
		TrackedProp_BufferTooSmall = 8
	}

	public enum EVROverlayError
	{
		None = 0,
		UnknownOverlay = 10,
		InvalidHandle = 11,
		KeyInUse = 14,
		InvalidParameter = 23
	}

	[Flags]
	public enum VROverlayFlags
	{
		NoDashboardTab = 1 << 3,
		SendVRDiscreteScrollEvents = 1 << 6,
		VisibleInDashboard = 1 << 15,
		MakeOverlaysInteractiveIfVisible = 1 << 16
	}

	public enum VROverlayInputMethod
	{
		None = 0,
		Mouse = 1
	}

	public enum EVRMouseButton
	{
		Left = 1,
		Right = 2,
		Middle = 4
	}

	public enum ETextureType
	{
		Invalid = -1,
		DirectX = 0,
		DXGISharedHandle = 5
	}

	public enum EColorSpace
	{
		Auto = 0,
		Gamma = 1,
		Linear = 2
	}

	public enum EVROverlayIntersectionMaskPrimitiveType
	{
		OverlayIntersectionPrimitiveType_Rectangle = 0,
		OverlayIntersectionPrimitiveType_Circle = 1
	}

	/// <summary>
	/// A 3x4 row-major transform: rows m0-m3, m4-m7, m8-m11, the translation in m3, m7 and m11.
	/// </summary>
	public struct HmdMatrix34_t
	{
		public float m0, m1, m2, m3, m4, m5, m6, m7, m8, m9, m10, m11;
	}

	public struct HmdVector3_t
	{
		public float v0, v1, v2;
	}

	public struct HmdVector2_t
	{
		public float v0, v1;
	}

	public struct TrackedDevicePose_t
	{
		public HmdMatrix34_t mDeviceToAbsoluteTracking;
		public ETrackingResult eTrackingResult;
		public bool bPoseIsValid;
		public bool bDeviceIsConnected;
	}

	public struct VRControllerState_t
	{
		public ulong ulButtonPressed;
	}

	public struct RenderModel_ControllerMode_State_t
	{
		public bool bScrollWheelVisible;
	}

	public struct RenderModel_ComponentState_t
	{
		public HmdMatrix34_t mTrackingToComponentRenderModel;
		public HmdMatrix34_t mTrackingToComponentLocal;
		public uint uProperties;
	}

	public struct VREvent_Mouse_t
	{
		public float x, y;
		public uint button;
	}

	public struct VREvent_Process_t
	{
		public uint pid;
		public uint oldPid;
	}

	/// <summary>
	/// In this stub, mouse and process are separate fields. In OpenVR the event data is a union
	/// whose members overlap, so here writing one leaves the other unchanged.
	/// </summary>
	public struct VREvent_Data_t
	{
		public VREvent_Mouse_t mouse;
		public VREvent_Process_t process;
	}

	public struct VREvent_t
	{
		public uint eventType;
		public uint trackedDeviceIndex;
		public float eventAgeSeconds;
		public VREvent_Data_t data;
	}

	public struct Texture_t
	{
		public IntPtr handle;
		public ETextureType eType;
		public EColorSpace eColorSpace;
	}

	public struct VRTextureBounds_t
	{
		public float uMin, vMin, uMax, vMax;
	}

	public struct IntersectionMaskRectangle_t
	{
		public float m_flTopLeftX, m_flTopLeftY, m_flWidth, m_flHeight;
	}

	/// <summary>
	/// This stub holds only the rectangle. In OpenVR this is a union that also holds the circle, so
	/// here a circle primitive has no data.
	/// </summary>
	public struct VROverlayIntersectionMaskPrimitive_Data_t
	{
		public IntersectionMaskRectangle_t m_Rectangle;
	}

	public struct VROverlayIntersectionMaskPrimitive_t
	{
		public EVROverlayIntersectionMaskPrimitiveType m_nPrimitiveType;
		public VROverlayIntersectionMaskPrimitive_Data_t m_Primitive;
	}

	public struct VROverlayIntersectionParams_t
	{
		public HmdVector3_t vSource;
		public HmdVector3_t vDirection;
		public ETrackingUniverseOrigin eOrigin;
	}

	public struct VROverlayIntersectionResults_t
	{
		public HmdVector3_t vPoint;
		public HmdVector3_t vNormal;
		public HmdVector2_t vUVs;
		public float fDistance;
	}
}
