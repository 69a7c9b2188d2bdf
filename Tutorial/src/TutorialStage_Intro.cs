/*
 * Walks the player through an introduction voiced by the tree: facing the trunk, the play-area
 * boundary, then the menu button, touchpad touch and press, system button, trigger and grips. Each
 * step plays a clip with PlayClip and then moves on in one of two ways. It either chains to the
 * next step through the clip's callback, usually fired a little before the clip ends, or it
 * subscribes to a controller event and unsubscribes once that event has run. Buttons are
 * highlighted both on a reference controller model, by fading its emission colour, and on the
 * tracked controllers through VRTK. The system-button step waits for SteamVR input focus to be
 * lost and then regained, and EndStage hands over to the teleport stage.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using VRTK;
using Valve.VR;
using DigitalRuby.Tween;

public class TutorialStage_Intro : TutorialStageBase
{
    public Camera playerCamera;
    public SkinnedMeshRenderer treeTrunkMesh;

    #region ControllerVisualisation
    [Header("Controller Visualisation")]
    public GameObject controllerReference;
    public MeshRenderer touchpad;
    public MeshRenderer menuButton;
    public List<MeshRenderer> gripButtons = new List<MeshRenderer>();
    public MeshRenderer triggerButton;
    public MeshRenderer systemButton;

    public VRTK_ControllerActions controllerActionsLeft;
    public VRTK_ControllerActions controllerActionsRight;

    public Color highlightColor;
    public Vector3 rotShowTrigger;
    public Vector3 rotShowGrips;
    public Vector3 rotDefault;
    #endregion
    #region AudioClips
    [Header("Audio Clips")]
    public AudioClip vWelcome;
    public AudioClip vTurnAround;
    public AudioClip vTurnedAround;
    public AudioClip vImTree;
    public AudioClip vLaserGrid;
    public AudioClip vOnlyInVr;
    public AudioClip vImportantInformation;
    public AudioClip vControllers;
    public AudioClip vTeeming;
    public AudioClip vMakeThingsSimple;
    public AudioClip vMenuButton;
    public AudioClip vTryPressingIt;
    public AudioClip vDontWorry;
    public AudioClip vBrilliant;
    public AudioClip vTrackpad;
    public AudioClip vNicelyDoneTrackpadPress;
    public AudioClip vGreat;
    public AudioClip vMoreInteresting;
    public AudioClip vSystemButtonIntro;
    public AudioClip vSystemButtonPresent;
    public AudioClip vWelcomeBack;
    public AudioClip vTurnThingsAround;
    public AudioClip vGreatJob;
    public AudioClip vGrips;
    public AudioClip vDoneThisBefore;
    public AudioClip vAllTheButtons;
    #endregion

    /// <summary>
    /// hasSaidTurnAround and playerHasTurnedAround gate the FixedUpdate poll; pressedMenuButton,
    /// trackpadTouched, triggerPressed and gripsPressed stop a handler subscribed on both
    /// controllers from running its step twice.
    /// </summary>
    private bool hasSaidTurnAround;
    private bool playerHasTurnedAround;
    private bool pressedMenuButton;
    private bool trackpadTouched;
    private bool trackpadPressed;
    private bool handledOutOfFocus;
    private bool handledInFocus;
    private bool triggerPressed;
    private bool gripsPressed;
    private float originalBounds = 0.7f;

    public override void StartStage()
    {
        base.StartStage();

        // Welcome is called by name through Invoke five seconds after the stage starts, so
        // renaming that method breaks the start of the stage.
        Invoke("Welcome", 5f);
    }

    #region ControllerHelperMethods
    /// <summary>
    /// Called by name through Invoke from ThisIsYourController.
    /// </summary>
    void ShowController()
    {
        controllerReference.SetActive(true);
    }
    #endregion
    #region BoundsHelperMethods
    /// <summary>
    /// Forces the SteamVR chaperone boundary to be drawn while the laser-grid clip talks about it;
    /// HideBounds turns it off again in ThisIsYourController.
    /// </summary>
    void ShowBounds()
    {
        OpenVR.Chaperone.ForceBoundsVisible(true);
    }
    void HideBounds()
    {
        OpenVR.Chaperone.ForceBoundsVisible(false);
    }
    #endregion
    #region WorldHelperMethods
    /// <summary>
    /// Checkif a looker is looking at a specific position
    /// </summary>
    /// <param name="looker">Looker.</param>
    /// <param name="targetPos">Target position.</param>
    bool IsLookingAtObject(Transform looker, Vector3 targetPos)
    {
        // targetDir points from the target back to the looker, so a looker facing the target gets
        // a dot product near -1; a camera looking straight at the trunk gives exactly -1.
        Vector3 targetDir = (looker.position - targetPos).normalized;

        // The test dot < -0.7 accepts a forward direction within roughly 45 degrees of the line to
        // the target, since cos 45° ≈ 0.707; at 90 degrees dot is 0 and the test fails.
        float dot = Vector3.Dot(targetDir, looker.forward);

        // This is how close we want the player to be looking at the object,
        // mostly because our player can sometimes not exactly
        // be looking at the trunk, but not completely facing
        // away from it
        return dot < -0.7;
    }
    #endregion

    #region MeshHelpers
    void HighlightMesh(MeshRenderer mesh)
    {
        // A mesh reference left empty is skipped, so steps still run without a reference model.
        if (mesh == null)
            return;


        // Fades the emission colour from black to highlightColor over half a second; the key is
        // built from the object's instance ID, so each mesh gets its own tween and the highlight
        // key differs from the unhighlight one.
        mesh.gameObject.Tween(mesh.gameObject.GetInstanceID() + "_highlight", Color.black, highlightColor, 0.5f,
            TweenScaleFunctions.CubicEaseInOut, (t) =>
            {
                mesh.material.SetColor("_EmissionColor", t.CurrentValue);
            });
    }

    void UnHighlightMesh(MeshRenderer mesh)
    {
        if (mesh == null)
            return;

        // Runs the reverse fade from highlightColor to black, starting from highlightColor
        // wherever a running highlight tween has reached.
        mesh.gameObject.Tween(mesh.gameObject.GetInstanceID() + "_unhighlight", highlightColor, Color.black, 0.5f,
            TweenScaleFunctions.CubicEaseInOut, (t) =>
            {
                mesh.material.SetColor("_EmissionColor", t.CurrentValue);
            });
    }

    void RotateController(Vector3 rotation)
    {
        // All rotations share the key "rotateController" and start from the current local angles,
        // so each call begins from wherever the model is at that moment.
        controllerReference.Tween("rotateController", Quaternion.Euler(controllerReference.transform.localEulerAngles), Quaternion.Euler(rotation), 0.5f,
            TweenScaleFunctions.CubicEaseInOut, (t) =>
            {
                controllerReference.transform.localRotation = t.CurrentValue;
            });
    }
    #endregion

    #region Stages
    void Welcome()
    {
        PlayAnimationAfter(TreeClips.BobForwards, 4.2f);
        // BobForwards is timed 4.2 s into the welcome line; CheckPlayerFacing runs one second
        // before the clip ends.
        PlayClip(vWelcome, CheckPlayerFacing, -1f);


    }

    /// <summary>
    /// Polls each physics step, but only between CheckPlayerFacing asking the player to turn and
    /// the first step on which they face the trunk; setting playerHasTurnedAround first keeps later
    /// steps from replaying the clip.
    /// </summary>
    void FixedUpdate()
    {
        if (hasSaidTurnAround && !playerHasTurnedAround)
        {
            if (IsLookingAtObject(playerCamera.transform, treeTrunkMesh.transform.position))
            {
                playerHasTurnedAround = true;
                PlayClip(vTurnedAround, ImportantInformation, -1f);
            }
        }
    }

    /// <summary>
    /// Branches once: a player already facing the trunk goes straight to Hello, otherwise the
    /// turn-around line plays and FixedUpdate takes over; both paths end at ImportantInformation.
    /// </summary>
    void CheckPlayerFacing()
    {
        if (IsLookingAtObject(playerCamera.transform, treeTrunkMesh.transform.position))
            Hello();
        else
        {
            PlayAnimationAfter(TreeClips.Idle);

            hasSaidTurnAround = true;
            PlayClip(vTurnAround);
        }
    }

    void Hello()
    {
        PlayAnimationAfter(TreeClips.Idle);

        // Animation triggers are scheduled by delay from now: Bashful at 3 s and back to Idle at 5
        // s, while the clip callback fires 1.5 s before the clip ends.
        PlayAnimationAfter(TreeClips.Bashful, 3f);
        PlayAnimationAfter(TreeClips.Idle, 5f);

        PlayClip(vImTree, ImportantInformation, -1.5f);


    }

    void ImportantInformation()
    {
        PlayClip(vImportantInformation, LaserGrid, -1f);
    }

    void LaserGrid()
    {
        ShowBounds();

        // OhDear fires 9 s into the laser-grid clip.
        PlayAnimationAfter(TreeClips.OhDear, 9f);

        PlayClip(vLaserGrid, ByTheWay, -1f);

    }

    void ByTheWay()
    {
        PlayAnimationAfter(TreeClips.BobForwardsSmall);
        PlayClip(vOnlyInVr, ThisIsYourController, -0.8f);
    }

    void ThisIsYourController()
    {
        PlayAnimationAfter(TreeClips.Idle);

        HideBounds();

        // ShowController is invoked by name 8.3 s in, partway through the controllers clip.
        Invoke("ShowController", 8.3f);

        PlayClip(vControllers, Teeming, -1f);


    }

    void Teeming()
    {
        PlayAnimationAfter(TreeClips.Excited, 1.5f);
        // A positive delay leaves a gap: MakeThingsSimple starts 0.2 s after this clip finishes,
        // and MenuButton starts 0.4 s after the next one.
        PlayClip(vTeeming, MakeThingsSimple, 0.2f);
    }

    void MakeThingsSimple()
    {
        PlayClip(vMakeThingsSimple, MenuButton, 0.4f);
    }

    void MenuButton()
    {
        HighlightMesh(menuButton);

        // The VRTK highlight on the tracked controllers runs alongside the emission fade on the
        // reference model, both over 0.5 s.
        controllerActionsLeft.ToggleHighlightButtonOne(true, highlightColor, 0.5f);
        controllerActionsRight.ToggleHighlightButtonOne(true, highlightColor, 0.5f);

        PlayAnimationAfter(TreeClips.BobBackwards, 5f);
        PlayAnimationAfter(TreeClips.Idle, 7f);

        PlayClip(vMenuButton, MenuButton_YouTry, -1.5f);
    }

    void MenuButton_YouTry()
    {
        PlayClip(vTryPressingIt);

        // Subscribed when the prompt starts, so presses earlier in the explanation do nothing.
        leftControllerEvents.ButtonOnePressed += MenuButton_Brilliant;
        rightControllerEvents.ButtonOnePressed += MenuButton_Brilliant;
    }

    void MenuButton_Brilliant(object sender, ControllerInteractionEventArgs args)
    {
        // Both controllers feed this handler; pressedMenuButton and the unsubscription below make
        // the first press the only one that counts.
        if (pressedMenuButton)
            return;

        UnHighlightMesh(menuButton);

        controllerActionsLeft.ToggleHighlightButtonOne(false, highlightColor, 0.5f);
        controllerActionsRight.ToggleHighlightButtonOne(false, highlightColor, 0.5f);

        pressedMenuButton = true;

        leftControllerEvents.ButtonOnePressed -= MenuButton_Brilliant;
        rightControllerEvents.ButtonOnePressed -= MenuButton_Brilliant;

        PlayAnimationAfter(TreeClips.Excited);
        PlayClip(vBrilliant, TrackpadTouch_Intro, -0.8f);
    }

    void TrackpadTouch_Intro()
    {
        // RegisterTouchpadEvent waits until the trackpad clip has finished before listening.
        PlayClip(vTrackpad, RegisterTouchpadEvent);

        HighlightMesh(touchpad);
        controllerActionsLeft.ToggleHighlightTouchpad(true, highlightColor, 0.5f);
        controllerActionsRight.ToggleHighlightTouchpad(true, highlightColor, 0.5f);
    }

    void RegisterTouchpadEvent()
    {
        // Check if the touchpad has been used,
        // and distinguish between pressing and just touching it
        leftControllerEvents.TouchpadAxisChanged += TrackpadTouch_Done;
        rightControllerEvents.TouchpadAxisChanged += TrackpadTouch_Done;

    }

    void TrackpadTouch_Done(object sender, ControllerInteractionEventArgs args)
    {
        // Any axis change on either touchpad counts as a touch; after the first one the handler
        // unsubscribes and moves straight on to the press step.
        if (trackpadTouched)
            return;

        trackpadTouched = true;

        rightControllerEvents.TouchpadAxisChanged -= TrackpadTouch_Done;
        leftControllerEvents.TouchpadAxisChanged -= TrackpadTouch_Done;

        TrackpadPress_Intro();

    }

    void TrackpadPress_Intro()
    {
        PlayClip(vNicelyDoneTrackpadPress, RegisterTouchpadPressEvent);
    }

    void RegisterTouchpadPressEvent()
    {
        // Press events are listened for only after the touch step's clip has finished.
        leftControllerEvents.TouchpadPressed += TrackpadPress_Done;
        rightControllerEvents.TouchpadPressed += TrackpadPress_Done;
    }

    void TrackpadPress_Done(object sender, ControllerInteractionEventArgs args)
    {
        if (trackpadPressed)
            return;

        trackpadPressed = false;

        UnHighlightMesh(touchpad);

        controllerActionsLeft.ToggleHighlightTouchpad(false, highlightColor, 0.5f);
        controllerActionsRight.ToggleHighlightTouchpad(false, highlightColor, 0.5f);

        // Unsubscribing from both controllers here is what limits this step to a single press.
        leftControllerEvents.TouchpadPressed -= TrackpadPress_Done;
        rightControllerEvents.TouchpadPressed -= TrackpadPress_Done;

        PlayAnimationAfter(TreeClips.Dance);
        PlayAnimationAfter(TreeClips.Idle, 2.3f);
        PlayClip(vGreat, BitMoreInteresting, -0.5f);
    }

    void BitMoreInteresting()
    {
        PlayClip(vMoreInteresting, SystemButton_Intro, -1f);
    }

    void SystemButton_Intro()
    {
        PlayClip(vSystemButtonIntro, SystemButton_Show, -1.3f);
    }

    void SystemButton_Show()
    {
        HighlightMesh(systemButton);

        controllerActionsLeft.ToggleHighlightSystem(true, highlightColor, 0.5f);
        controllerActionsRight.ToggleHighlightSystem(true, highlightColor, 0.5f);

        // The stage does not advance from a clip callback here; it waits on the SteamVR
        // input-focus event instead.
        PlayClip(vSystemButtonPresent);

        // Wait for the user to press the system button,
        // then we'll start again when they come back into focus from pressing it
        SteamVR_Events.InputFocus.Listen(OnInputFocus);
    }

    /// <summary>
    /// Called automatically by binding when focus changed, true when not interacting with the computer at all, false otherwise.
    /// </summary>
    /// <param name="focus">If set to <c>true</c> focus.</param>
    void OnInputFocus(bool focus)
    {
        // the input focus has been taken away from this app, AKA we're out of focus now
        if (!focus && !handledOutOfFocus)
        {
            // First phase: record that focus was lost, which a later focus=true needs before it
            // ends the step; a focus=true that arrives before any loss is ignored.
            handledOutOfFocus = true;
        }

        // and we're back because we've been here before and have now come into focus in our game
        if (focus && handledOutOfFocus && !handledInFocus)

        {
            SystemButtonEnd();

            // Removing the listener after SystemButtonEnd keeps later focus changes from replaying
            // it.
            SteamVR_Events.InputFocus.RemoveListener(OnInputFocus);
        }
    }


    void SystemButtonEnd()
    {
        UnHighlightMesh(systemButton);
        controllerActionsLeft.ToggleHighlightSystem(false, highlightColor, 0.5f);
        controllerActionsRight.ToggleHighlightSystem(false, highlightColor, 0.5f);

        PlayAnimationAfter(TreeClips.BobBackwards);
        PlayAnimationAfter(TreeClips.Idle, 1.5f);

        // They've come back, let's start the next stage
        PlayClip(vWelcomeBack, Trigger_Show, -1.5f);
    }

    void Trigger_Show()
    {
        PlayClip(vTurnThingsAround);
        // Turns the reference model to rotShowTrigger while the trigger is highlighted.
        RotateController(rotShowTrigger);

        // show the highlights
        HighlightMesh(triggerButton);
        controllerActionsLeft.ToggleHighlightTrigger(true, highlightColor, 0.5f);
        controllerActionsRight.ToggleHighlightTrigger(true, highlightColor, 0.5f);

        // Listening starts together with the clip, so a trigger press during the clip already
        // counts.
        leftControllerEvents.TriggerPressed += Trigger_Done;
        rightControllerEvents.TriggerPressed += Trigger_Done;
    }

    void Trigger_Done(object sender, ControllerInteractionEventArgs args)
    {
        if (triggerPressed)
            return;

        triggerPressed = true;

        // hide the highlights
        UnHighlightMesh(triggerButton);
        controllerActionsLeft.ToggleHighlightTrigger(false, highlightColor, 0.5f);
        controllerActionsRight.ToggleHighlightTrigger(false, highlightColor, 0.5f);

        leftControllerEvents.TriggerPressed -= Trigger_Done;
        rightControllerEvents.TriggerPressed -= Trigger_Done;

        PlayClip(vGreatJob, Grips_Intro, -1.6f);
    }

    void Grips_Intro()
    {
        RotateController(rotShowGrips);

        PlayClip(vGrips);

        // show the highlights
        foreach (MeshRenderer grip in gripButtons)
        {
            // Every mesh in gripButtons is faded; an empty list leaves only the VRTK highlight on
            // the tracked controllers.
            HighlightMesh(grip);
        }
        controllerActionsLeft.ToggleHighlightGrip(true, highlightColor, 0.5f);
        controllerActionsRight.ToggleHighlightGrip(true, highlightColor, 0.5f);

        leftControllerEvents.GripPressed += Grips_Done;
        rightControllerEvents.GripPressed += Grips_Done;
    }

    void Grips_Done(object sender, ControllerInteractionEventArgs args)
    {
        if (gripsPressed)
            return;

        gripsPressed = true;

        // hide the highlights
        foreach (MeshRenderer grip in gripButtons)
        {
            UnHighlightMesh(grip);
        }
        controllerActionsLeft.ToggleHighlightGrip(false, highlightColor, 0.5f);
        controllerActionsRight.ToggleHighlightGrip(false, highlightColor, 0.5f);

        leftControllerEvents.GripPressed -= Grips_Done;
        rightControllerEvents.GripPressed -= Grips_Done;

        PlayAnimationAfter(TreeClips.BobForwardsSmall);
        PlayAnimationAfter(TreeClips.Idle, 2.3f);

        // EndOfIntro starts 1.8 s before the clip would end.
        PlayClip(vDoneThisBefore, EndOfIntro, -1.8f);
    }

    void EndOfIntro()
    {
        RotateController(rotDefault);
        controllerReference.SetActive(false);

        // EndStage follows two seconds after the closing clip ends.
        PlayClip(vAllTheButtons, EndStage, 2f);
    }

    #endregion

    public override void EndStage()
    {
        base.EndStage();

        // Hands control to the manager's teleport stage.
        tutorialManager.StartStage_Teleport();
    }
}
