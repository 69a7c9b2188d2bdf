/*
 * Builds the SteamVR input tables for a single action set at "/actions/Default" and its twenty-one
 * actions, and publishes them into static fields of SteamVR_Input. PreInitialize runs the steps in
 * a fixed order: create the set, let SteamVR_Input build its set dictionaries, create every action
 * from its path, then group the actions into typed arrays before the action dictionaries and the
 * final set step run. Each action lives in a private static field, and callers read it through a
 * public getter that returns GetCopy of that field.
 */
namespace Valve.VR
{
	using UnityEngine;

	public class SteamVR_Actions
	{
		/// <summary>
		/// Null until StartPreInitActionSets runs, so the Default getter must not be read before
		/// then.
		/// </summary>
		private static SteamVR_Input_ActionSet_Default p_Default;
		/// <summary>
		/// Every read returns the result of GetCopy on the stored set, not the field itself.
		/// </summary>
		public static SteamVR_Input_ActionSet_Default Default{get{ return p_Default.GetCopy<SteamVR_Input_ActionSet_Default>(); } }

		/// <summary>
		/// Creates the one action set and publishes it as a one-element array; it must run before
		/// SteamVR_Input.PreinitializeActionSetDictionaries.
		/// </summary>
		private static void StartPreInitActionSets()
		{
			p_Default = SteamVR_ActionSet.Create<SteamVR_Input_ActionSet_Default>("/actions/Default");
			// Reads through the Default getter, which depends on p_Default being assigned on the
			// line above.
			SteamVR_Input.actionSets = new SteamVR_ActionSet[] {
				Default
			};
		}
		/// <summary>
		/// Each p_ field below stays null until PreInitActions assigns it; its getter returns
		/// GetCopy of the field, so no getter may be read before that step.
		/// </summary>
		private static SteamVR_Action_Boolean p_default_TouchpadButton;
		public static SteamVR_Action_Boolean default_TouchpadButton{ get { return p_default_TouchpadButton.GetCopy<SteamVR_Action_Boolean>(); } }

		private static SteamVR_Action_Boolean p_default_TriggerButton;
		public static SteamVR_Action_Boolean default_TriggerButton{ get { return p_default_TriggerButton.GetCopy<SteamVR_Action_Boolean>(); } }

		private static SteamVR_Action_Boolean p_default_GripButton;
		public static SteamVR_Action_Boolean default_GripButton{ get { return p_default_GripButton.GetCopy<SteamVR_Action_Boolean>(); } }

		private static SteamVR_Action_Pose p_default_Pose;
		public static SteamVR_Action_Pose default_Pose{ get { return p_default_Pose.GetCopy<SteamVR_Action_Pose>(); } }

		private static SteamVR_Action_Skeleton p_default_SkeletonLeftHand;
		public static SteamVR_Action_Skeleton default_SkeletonLeftHand{ get { return p_default_SkeletonLeftHand.GetCopy<SteamVR_Action_Skeleton>(); } }

		private static SteamVR_Action_Skeleton p_default_SkeletonRightHand;
		public static SteamVR_Action_Skeleton default_SkeletonRightHand{ get { return p_default_SkeletonRightHand.GetCopy<SteamVR_Action_Skeleton>(); } }

		private static SteamVR_Action_Single p_default_TriggerSqueeze;
		public static SteamVR_Action_Single default_TriggerSqueeze{ get { return p_default_TriggerSqueeze.GetCopy<SteamVR_Action_Single>(); } }

		private static SteamVR_Action_Boolean p_default_TouchpadTouch;
		public static SteamVR_Action_Boolean default_TouchpadTouch{ get { return p_default_TouchpadTouch.GetCopy<SteamVR_Action_Boolean>(); } }

		private static SteamVR_Action_Vector2 p_default_TouchpadPosition;
		public static SteamVR_Action_Vector2 default_TouchpadPosition{ get { return p_default_TouchpadPosition.GetCopy<SteamVR_Action_Vector2>(); } }

		private static SteamVR_Action_Boolean p_default_ButtonStartMenu;
		public static SteamVR_Action_Boolean default_ButtonStartMenu{ get { return p_default_ButtonStartMenu.GetCopy<SteamVR_Action_Boolean>(); } }

		private static SteamVR_Action_Boolean p_default_TriggerTouch;
		public static SteamVR_Action_Boolean default_TriggerTouch{ get { return p_default_TriggerTouch.GetCopy<SteamVR_Action_Boolean>(); } }

		private static SteamVR_Action_Boolean p_default_TouchpadTwoTouch;
		public static SteamVR_Action_Boolean default_TouchpadTwoTouch{ get { return p_default_TouchpadTwoTouch.GetCopy<SteamVR_Action_Boolean>(); } }

		private static SteamVR_Action_Vector2 p_default_TouchpadTwoPosition;
		public static SteamVR_Action_Vector2 default_TouchpadTwoPosition{ get { return p_default_TouchpadTwoPosition.GetCopy<SteamVR_Action_Vector2>(); } }

		private static SteamVR_Action_Boolean p_default_TouchpadTwoButton;
		public static SteamVR_Action_Boolean default_TouchpadTwoButton{ get { return p_default_TouchpadTwoButton.GetCopy<SteamVR_Action_Boolean>(); } }

		private static SteamVR_Action_Boolean p_default_GripTouch;
		public static SteamVR_Action_Boolean default_GripTouch{ get { return p_default_GripTouch.GetCopy<SteamVR_Action_Boolean>(); } }

		private static SteamVR_Action_Single p_default_GripSqueeze;
		public static SteamVR_Action_Single default_GripSqueeze{ get { return p_default_GripSqueeze.GetCopy<SteamVR_Action_Single>(); } }

		private static SteamVR_Action_Boolean p_default_ButtonOneTouch;
		public static SteamVR_Action_Boolean default_ButtonOneTouch{ get { return p_default_ButtonOneTouch.GetCopy<SteamVR_Action_Boolean>(); } }

		private static SteamVR_Action_Boolean p_default_ButtonOneClick;
		public static SteamVR_Action_Boolean default_ButtonOneClick{ get { return p_default_ButtonOneClick.GetCopy<SteamVR_Action_Boolean>(); } }

		private static SteamVR_Action_Boolean p_default_ButtonTwoTouch;
		public static SteamVR_Action_Boolean default_ButtonTwoTouch{ get { return p_default_ButtonTwoTouch.GetCopy<SteamVR_Action_Boolean>(); } }

		private static SteamVR_Action_Boolean p_default_ButtonTwoClick;
		public static SteamVR_Action_Boolean default_ButtonTwoClick{ get { return p_default_ButtonTwoClick.GetCopy<SteamVR_Action_Boolean>(); } }

		/// <summary>
		/// The only output action in the set; every other action is an input.
		/// </summary>
		private static SteamVR_Action_Vibration p_default_Haptic;
		public static SteamVR_Action_Vibration default_Haptic{ get { return p_default_Haptic.GetCopy<SteamVR_Action_Vibration>(); } }

		/// <summary>
		/// Sorts the actions into the typed arrays on SteamVR_Input, and reads each one through its
		/// getter, so PreInitActions must run first. A new action must be added to every array
		/// whose type it matches, or that list will not hold it.
		/// </summary>
		private static void InitializeActionArrays()
		{
			// All 21 actions, inputs and the one output, in declaration order.
			SteamVR_Input.actions = new SteamVR_Action[] {
				default_TouchpadButton,
				default_TriggerButton,
				default_GripButton,
				default_Pose,
				default_SkeletonLeftHand,
				default_SkeletonRightHand,
				default_TriggerSqueeze,
				default_TouchpadTouch,
				default_TouchpadPosition,
				default_ButtonStartMenu,
				default_TriggerTouch,
				default_TouchpadTwoTouch,
				default_TouchpadTwoPosition,
				default_TouchpadTwoButton,
				default_GripTouch,
				default_GripSqueeze,
				default_ButtonOneTouch,
				default_ButtonOneClick,
				default_ButtonTwoTouch,
				default_ButtonTwoClick,
				default_Haptic,
			};

			// The 20 inputs: every action except Haptic.
			SteamVR_Input.actionsIn = new ISteamVR_Action_In[] {
				default_TouchpadButton,
				default_TriggerButton,
				default_GripButton,
				default_Pose,
				default_SkeletonLeftHand,
				default_SkeletonRightHand,
				default_TriggerSqueeze,
				default_TouchpadTouch,
				default_TouchpadPosition,
				default_ButtonStartMenu,
				default_TriggerTouch,
				default_TouchpadTwoTouch,
				default_TouchpadTwoPosition,
				default_TouchpadTwoButton,
				default_GripTouch,
				default_GripSqueeze,
				default_ButtonOneTouch,
				default_ButtonOneClick,
				default_ButtonTwoTouch,
				default_ButtonTwoClick,
			};

			// Only Haptic, the single "/out/" action.
			SteamVR_Input.actionsOut = new ISteamVR_Action_Out[] {
				default_Haptic,
			};

			SteamVR_Input.actionsVibration = new SteamVR_Action_Vibration[] {
				default_Haptic,
			};

			SteamVR_Input.actionsPose = new SteamVR_Action_Pose[] {
				default_Pose,
			};

			// The 13 boolean actions, kept in the same relative order as in actions.
			SteamVR_Input.actionsBoolean = new SteamVR_Action_Boolean[] {
				default_TouchpadButton,
				default_TriggerButton,
				default_GripButton,
				default_TouchpadTouch,
				default_ButtonStartMenu,
				default_TriggerTouch,
				default_TouchpadTwoTouch,
				default_TouchpadTwoButton,
				default_GripTouch,
				default_ButtonOneTouch,
				default_ButtonOneClick,
				default_ButtonTwoTouch,
				default_ButtonTwoClick,
			};

			// Two analog values, one per squeeze action.
			SteamVR_Input.actionsSingle = new SteamVR_Action_Single[] {
				default_TriggerSqueeze,
				default_GripSqueeze,
			};

			SteamVR_Input.actionsVector2 = new SteamVR_Action_Vector2[] {
				default_TouchpadPosition,
				default_TouchpadTwoPosition,
			};

			// No Vector3 actions exist, so this is an empty array rather than null, and a loop
			// over it runs zero times.
			SteamVR_Input.actionsVector3 = new SteamVR_Action_Vector3[] {
			};

			// One skeleton action per hand.
			SteamVR_Input.actionsSkeleton = new SteamVR_Action_Skeleton[] {
				default_SkeletonLeftHand,
				default_SkeletonRightHand,
			};

			// The 17 inputs left after removing Pose and both skeleton actions from actionsIn: 20
			// - 1 - 2 = 17.
			SteamVR_Input.actionsNonPoseNonSkeletonIn = new ISteamVR_Action_In[] {
				default_TouchpadButton,
				default_TriggerButton,
				default_GripButton,
				default_TriggerSqueeze,
				default_TouchpadTouch,
				default_TouchpadPosition,
				default_ButtonStartMenu,
				default_TriggerTouch,
				default_TouchpadTwoTouch,
				default_TouchpadTwoPosition,
				default_TouchpadTwoButton,
				default_GripTouch,
				default_GripSqueeze,
				default_ButtonOneTouch,
				default_ButtonOneClick,
				default_ButtonTwoTouch,
				default_ButtonTwoClick,
			};
		}

		/// <summary>
		/// Creates each action from its full path, which is the set path plus "/in/" or "/out/"
		/// plus the action name; for example "/actions/Default" + "/in/" + "TriggerButton" gives
		/// "/actions/Default/in/TriggerButton".
		/// </summary>
		private static void PreInitActions()
		{
			p_default_TouchpadButton = SteamVR_Action.Create<SteamVR_Action_Boolean>("/actions/Default/in/TouchpadButton");

			p_default_TriggerButton = SteamVR_Action.Create<SteamVR_Action_Boolean>("/actions/Default/in/TriggerButton");

			p_default_GripButton = SteamVR_Action.Create<SteamVR_Action_Boolean>("/actions/Default/in/GripButton");

			p_default_Pose = SteamVR_Action.Create<SteamVR_Action_Pose>("/actions/Default/in/Pose");

			p_default_SkeletonLeftHand = SteamVR_Action.Create<SteamVR_Action_Skeleton>("/actions/Default/in/SkeletonLeftHand");

			p_default_SkeletonRightHand = SteamVR_Action.Create<SteamVR_Action_Skeleton>("/actions/Default/in/SkeletonRightHand");

			p_default_TriggerSqueeze = SteamVR_Action.Create<SteamVR_Action_Single>("/actions/Default/in/TriggerSqueeze");

			p_default_TouchpadTouch = SteamVR_Action.Create<SteamVR_Action_Boolean>("/actions/Default/in/TouchpadTouch");

			p_default_TouchpadPosition = SteamVR_Action.Create<SteamVR_Action_Vector2>("/actions/Default/in/TouchpadPosition");

			p_default_ButtonStartMenu = SteamVR_Action.Create<SteamVR_Action_Boolean>("/actions/Default/in/ButtonStartMenu");

			p_default_TriggerTouch = SteamVR_Action.Create<SteamVR_Action_Boolean>("/actions/Default/in/TriggerTouch");

			p_default_TouchpadTwoTouch = SteamVR_Action.Create<SteamVR_Action_Boolean>("/actions/Default/in/TouchpadTwoTouch");

			p_default_TouchpadTwoPosition = SteamVR_Action.Create<SteamVR_Action_Vector2>("/actions/Default/in/TouchpadTwoPosition");

			p_default_TouchpadTwoButton = SteamVR_Action.Create<SteamVR_Action_Boolean>("/actions/Default/in/TouchpadTwoButton");

			p_default_GripTouch = SteamVR_Action.Create<SteamVR_Action_Boolean>("/actions/Default/in/GripTouch");

			p_default_GripSqueeze = SteamVR_Action.Create<SteamVR_Action_Single>("/actions/Default/in/GripSqueeze");

			p_default_ButtonOneTouch = SteamVR_Action.Create<SteamVR_Action_Boolean>("/actions/Default/in/ButtonOneTouch");

			p_default_ButtonOneClick = SteamVR_Action.Create<SteamVR_Action_Boolean>("/actions/Default/in/ButtonOneClick");

			p_default_ButtonTwoTouch = SteamVR_Action.Create<SteamVR_Action_Boolean>("/actions/Default/in/ButtonTwoTouch");

			p_default_ButtonTwoClick = SteamVR_Action.Create<SteamVR_Action_Boolean>("/actions/Default/in/ButtonTwoClick");

			// Uses "/out/" where all other actions use "/in/", matching its place in actionsOut.
			p_default_Haptic = SteamVR_Action.Create<SteamVR_Action_Vibration>("/actions/Default/out/Haptic");
		}

		/// <summary>
		/// Order matters: the set must exist before its dictionaries are built, and actions must
		/// exist before InitializeActionArrays reads them through their getters.
		/// </summary>
		public static void PreInitialize()
		{
			StartPreInitActionSets();

			// Runs after actionSets is assigned and before any action is created.
			SteamVR_Input.PreinitializeActionSetDictionaries();

			PreInitActions();

			// Fills the typed arrays that the dictionary step below works from.
			InitializeActionArrays();


			SteamVR_Input.PreinitializeActionDictionaries();
			// Runs last, once both set and action dictionaries are in place.
			SteamVR_Input.PreinitializeFinishActionSets();
		}
	}
}
