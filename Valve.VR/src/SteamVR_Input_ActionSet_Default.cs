/*
 * Exposes the Default set's actions as named properties on a SteamVR_ActionSet subclass. No
 * property keeps state of its own: each one forwards to the matching static getter on
 * SteamVR_Actions, so every read goes through GetCopy of the field that PreInitActions filled.
 * Reading a property before SteamVR_Actions.PreInitialize has created the actions therefore
 * reaches an unset field.
 */
namespace Valve.VR
{
	using UnityEngine;


	public class SteamVR_Input_ActionSet_Default : SteamVR_ActionSet
	{
		/// <summary>
		/// Each property here is virtual, so a subclass can return a different action, and each
		/// read fetches the value anew from SteamVR_Actions instead of caching it.
		/// </summary>
		public virtual SteamVR_Action_Boolean TouchpadButton{ get { return SteamVR_Actions.default_TouchpadButton; } }

		public virtual SteamVR_Action_Boolean TriggerButton{ get { return SteamVR_Actions.default_TriggerButton; } }

		public virtual SteamVR_Action_Boolean GripButton{ get { return SteamVR_Actions.default_GripButton; } }

		/// <summary>
		/// Pose and the two skeleton properties are the inputs left out of
		/// actionsNonPoseNonSkeletonIn.
		/// </summary>
		public virtual SteamVR_Action_Pose Pose{ get { return SteamVR_Actions.default_Pose; } }

		public virtual SteamVR_Action_Skeleton SkeletonLeftHand{ get { return SteamVR_Actions.default_SkeletonLeftHand; } }

		public virtual SteamVR_Action_Skeleton SkeletonRightHand{ get { return SteamVR_Actions.default_SkeletonRightHand; } }

		public virtual SteamVR_Action_Single TriggerSqueeze{ get { return SteamVR_Actions.default_TriggerSqueeze; } }

		public virtual SteamVR_Action_Boolean TouchpadTouch{ get { return SteamVR_Actions.default_TouchpadTouch; } }

		public virtual SteamVR_Action_Vector2 TouchpadPosition{ get { return SteamVR_Actions.default_TouchpadPosition; } }

		public virtual SteamVR_Action_Boolean ButtonStartMenu{ get { return SteamVR_Actions.default_ButtonStartMenu; } }

		public virtual SteamVR_Action_Boolean TriggerTouch{ get { return SteamVR_Actions.default_TriggerTouch; } }

		public virtual SteamVR_Action_Boolean TouchpadTwoTouch{ get { return SteamVR_Actions.default_TouchpadTwoTouch; } }

		public virtual SteamVR_Action_Vector2 TouchpadTwoPosition{ get { return SteamVR_Actions.default_TouchpadTwoPosition; } }

		public virtual SteamVR_Action_Boolean TouchpadTwoButton{ get { return SteamVR_Actions.default_TouchpadTwoButton; } }

		public virtual SteamVR_Action_Boolean GripTouch{ get { return SteamVR_Actions.default_GripTouch; } }

		public virtual SteamVR_Action_Single GripSqueeze{ get { return SteamVR_Actions.default_GripSqueeze; } }

		public virtual SteamVR_Action_Boolean ButtonOneTouch{ get { return SteamVR_Actions.default_ButtonOneTouch; } }

		public virtual SteamVR_Action_Boolean ButtonOneClick{ get { return SteamVR_Actions.default_ButtonOneClick; } }

		public virtual SteamVR_Action_Boolean ButtonTwoTouch{ get { return SteamVR_Actions.default_ButtonTwoTouch; } }

		public virtual SteamVR_Action_Boolean ButtonTwoClick{ get { return SteamVR_Actions.default_ButtonTwoClick; } }

		/// <summary>
		/// The set's only output action; the others here are all inputs.
		/// </summary>
		public virtual SteamVR_Action_Vibration Haptic{ get { return SteamVR_Actions.default_Haptic; } }
	}
}
