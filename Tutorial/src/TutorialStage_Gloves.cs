/*
 * Runs the glove and pick-up part of the tutorial as a chain of voice lines. Each step subscribes
 * to the controller or object event that starts the next step, and unsubscribes once that event
 * has fired. The order is: put on both gloves, squeeze a grip, grab the ball, grab a rake or
 * spade, then let it go. After that, EndStage passes control to the manager's watering-can stage.
 * Arrows are shown while a step waits and hidden when it completes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using VRTK;
using DigitalRuby.Tween;

public class TutorialStage_Gloves : TutorialStageBase
{
    public Gloves leftGlove;
    public Gloves rightGlove;
    public VRTK_InteractableObject ballInteractable;
    public List<VRTK_InteractableObject> rakesAndSpades = new List<VRTK_InteractableObject>();

    public VRTK_InteractGrab leftGrab;
    public VRTK_InteractGrab rightGrab;

    [Header("Audio Clips")]
    public AudioClip vOverThere;
    public AudioClip vGlovesExcellent;
    public AudioClip vGlovesSplendid;
    public AudioClip vGlovesFist;
    public AudioClip vRedBall;
    public AudioClip vRakeSpade;
    public AudioClip vDropit;
    public AudioClip vDuckBucket;

    [Header("Helper Arrows")]
    public GameObject gloveArrow;
    public GameObject ballArrow;
    public GameObject rakeArrow;

    /// <summary>
    /// otherGloveOn records that one GloveOn event has already arrived; the rake and spade flags
    /// stop handlers subscribed on every tool from repeating their step.
    /// </summary>
    bool otherGloveOn;
    bool didMakeFist;
    bool didPickUpRakeOrSpade;
    bool didDropRakeOrSpade;

    public override void StartStage()
    {
        base.StartStage();

        Gloves_Intro();
    }

    #region Stages
    #region Gloves
    void Gloves_Intro()
    {
        PlayAnimationAfter("BobLeft", 1f);
        PlayClip(vOverThere);

        tutorialManager.gloveLight.gameObject.SetActive(true);

        gloveArrow.SetActive(true);

        leftGlove.GloveOn += GloveOn;
        rightGlove.GloveOn += GloveOn;
    }

    /// <summary>
    /// Handles GloveOn from either glove: the first event plays the praise clip and sets
    /// otherGloveOn, the second calls Gloves_Done.
    /// </summary>
    void GloveOn(object sender, EventArgs e)
    {
        PlayAnimationAfter("Idle", 0f);

        gloveArrow.SetActive(false);

        if (otherGloveOn)
            Gloves_Done();
        else
        {
            otherGloveOn = true;

            PlayClip(vGlovesExcellent);
        }
    }

    void Gloves_Done()
    {
        // RegisterFistEvent is passed as the callback, so grip presses only count once the clip
        // has finished.
        PlayClip(vGlovesSplendid, RegisterFistEvent);
    }

    void RegisterFistEvent()
    {
        // Trigger a clip if we make a fist
        leftControllerEvents.GripPressed += Gloves_Fist;
        rightControllerEvents.GripPressed += Gloves_Fist;
    }

    void Gloves_Fist(object sender, ControllerInteractionEventArgs e)
    {
        if (didMakeFist)
            return;

        // Both controllers are unsubscribed so a later grip on either hand does not replay the
        // clip.
        leftControllerEvents.GripPressed -= Gloves_Fist;
        rightControllerEvents.GripPressed -= Gloves_Fist;

        PlayClip(vGlovesFist);

        // Re-enable the grab scripts
        leftGrab.enabled = true;
        rightGrab.enabled = true;

        ballArrow.SetActive(true);

        // Listen for ball grab
        ballInteractable.InteractableObjectGrabbed += Ball_PickedUp;
    }
    #endregion
    #region PickUp
    #region Ball
    void Ball_PickedUp(object sender, InteractableObjectEventArgs e)
    {
        ballArrow.SetActive(false);

        ballInteractable.InteractableObjectGrabbed -= Ball_PickedUp;

        // With a delay of -1 the rake-and-spade intro starts one second before this clip's length
        // runs out; its PlayClip stops the audio source, cutting that last second.
        PlayClip(vRedBall, RakeSpade_Intro, -1f);
    }
    #endregion

    #region Rakes & spades
    void RakeSpade_Intro()
    {
        PlayClip(vRakeSpade);
        rakeArrow.SetActive(true);

        foreach (VRTK_InteractableObject interactable in rakesAndSpades)
        {
            interactable.InteractableObjectGrabbed += RakeSpade_PickedUp;
        }
    }

    void RakeSpade_PickedUp(object sender, InteractableObjectEventArgs e)
    {
        if (didPickUpRakeOrSpade)
            return;

        didPickUpRakeOrSpade = true;
        rakeArrow.SetActive(false);

        // Swaps every tool from the grab event to the ungrab event, so the next release of any
        // rake or spade moves the stage on.
        foreach (VRTK_InteractableObject interactable in rakesAndSpades)
        {
            interactable.InteractableObjectGrabbed -= RakeSpade_PickedUp;

            // Also listen for when it drops to the floor
            interactable.InteractableObjectUngrabbed += RakeSpade_Dropped;
        }

        PlayClip(vDropit);
    }

    void RakeSpade_Dropped(object sender, InteractableObjectEventArgs e)
    {
        if (didDropRakeOrSpade)
            return;
        didDropRakeOrSpade = true;

        foreach (VRTK_InteractableObject interactable in rakesAndSpades)
        {
            interactable.InteractableObjectUngrabbed -= RakeSpade_Dropped;
        }

        // EndStage runs one second before the clip's full length, as in Ball_PickedUp.
        PlayClip(vDuckBucket, EndStage, -1f);
    }

    #endregion
    #endregion
    #endregion

    public override void EndStage()
    {
        base.EndStage();

        tutorialManager.StartStage_WateringCan();
    }
}
