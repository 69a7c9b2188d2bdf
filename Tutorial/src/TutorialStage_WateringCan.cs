/*
 * Runs the watering-can tutorial as a chain of steps: pick up the can, select water, pour until
 * the beanstalk grows small, pour fertilizer until it grows medium, pour fast-grow until it
 * rumbles, drop the can, then use the door. Each step plays a voice clip and timed animations and
 * toggles helper arrows. It then subscribes to one event from the can, beanstalk or door handle,
 * and that handler unsubscribes itself before starting the next step. Some steps instead pass the
 * next step to PlayClip as a method. The shared waitingForNextStage flag decides whether stopping
 * a pour replays the keep-going prompt.
 */
using UnityEngine;

public class TutorialStage_WateringCan : TutorialStageBase {

    public WateringCan wateringCan;

    public VRTK.VRTK_InteractableObject wateringCanInteractable;
    public VRTK.VRTK_InteractableObject doorHandleInteractable;

    public Beanstalk beanstalk;

    [Header("Audio Clips")]
    //Audio clips
    public AudioClip vPoppedSeed;
    public AudioClip vPickupCan;
    public AudioClip vPickedUpCan;
    public AudioClip vSelectWater;
    public AudioClip vStartFlow;
    public AudioClip vFertilizer;
    public AudioClip vFastGrow;
    public AudioClip vKeepGoing;
    public AudioClip vOverdoneIt;
    public AudioClip vThankYou;
    public AudioClip vDropCan;
    public AudioClip vThatsAllForNow;
    public AudioClip vLeavePrompt;
    public AudioClip vGoodbye;

    [Header("Helper Arrows")]
    public GameObject canArrow;
    public GameObject dirtArrow;
    public GameObject waterArrow;
    public GameObject fertilizerArrow;
    public GameObject fastGrowArrow;
    public GameObject doorArrow;

    /// <summary>
    /// Guards against repeated SelectedWater invocations so the water step runs its setup once.
    /// </summary>
    bool handledSelectedWater;
    /// <summary>
    /// True while the player should keep pouring the requested substance. Set when water is
    /// selected or a pour in the requested mode starts; cleared when the beanstalk reaches its next
    /// growth stage.
    /// </summary>
    bool waitingForNextStage;


    public override void StartStage() {
        base.StartStage();

        //for visual flare
        PlayAnimationAfter("BobRight", 1.5f);
        PlayAnimationAfter("Idle", 3.0f);

        //vPoppedSeed
        PlayClip(vPoppedSeed, WateringCan_Intro, -1);
    }

    void WateringCan_Intro() {
        //Points player to can
        canArrow.SetActive(true);

        //Re-enables can now
        wateringCanInteractable.isGrabbable = true;

        //Highlights can
        tutorialManager.canLight.gameObject.SetActive(true);

        //Anim: Points at can
        PlayAnimationAfter("BobForwards", 2.4f);
        // Animation delays are cumulative from now: forward at 2.4 s, backward at 2.4 + 2 + 3 =
        // 7.4 s, idle at 7.4 + 2.4 = 9.8 s.
        PlayAnimationAfter("BobBackwards", 2.4f + 2.0f + 3.0f);
        PlayAnimationAfter("Idle", 2.4f + 2.0f + 3.0f + 2.4f);

        //vPickupCan
        PlayClip(vPickupCan, null, 0);

        // Subscribed only after the can becomes grabbable, so this step starts on the first grab
        // after the intro.
        wateringCanInteractable.InteractableObjectGrabbed += WateringCan_PickedUp;
    }

    //Removes arrow, gives basic description of can
    void WateringCan_PickedUp(object sender, VRTK.InteractableObjectEventArgs e) {
        canArrow.SetActive(false);

        // Unsubscribing stops later grabs of the same can from replaying this step.
        wateringCanInteractable.InteractableObjectGrabbed -= WateringCan_PickedUp;

        tutorialManager.dirtLight.gameObject.SetActive(true);

        PlayClip(vPickedUpCan, WateringCan_SelectWater, -2);


        //Points player to dirt as a prompt
        dirtArrow.SetActive(true);
        
    }

    void WateringCan_SelectWater() {
        PlayClip(vSelectWater, null, 0);

        //Points player to can's water selection
        waterArrow.SetActive(true);

        //Subs case for picking water
        wateringCan.SelectedWater += WateringCan_SelectedWater;
    }

    void WateringCan_SelectedWater(object sender, System.EventArgs e) {
        if(handledSelectedWater)        //Ignore event triggers after FIRST selection
            return;

        //Hides helper arrow
        waterArrow.SetActive(false);

        // Set before unsubscribing, so an invocation already in progress for another subscriber
        // cannot re-enter this step.
        handledSelectedWater = true;

        wateringCan.SelectedWater -= WateringCan_SelectedWater;

        PlayClip(vStartFlow, null, 0);

        // Set immediately, so a pour stopped before the first growth stage already triggers the
        // keep-going prompt.
        waitingForNextStage = true;

        // StoppedPouring stays subscribed for the rest of the tutorial; its effect is gated only
        // by waitingForNextStage.
        wateringCan.StoppedPouring += WateringCan_StoppedPouring;
        beanstalk.GrewSmall += Beanstalk_GrewSmall;
    }

    void Beanstalk_GrewSmall(object sender, System.EventArgs e) {
        //Anims: Points at dirt
        PlayAnimationAfter("BobRight", 0f);
        PlayAnimationAfter("Idle", 5.0f - 1.7f);

        //Hide dirt arrow
        dirtArrow.SetActive(false);

        beanstalk.GrewSmall -= Beanstalk_GrewSmall;

        beanstalk.GrewMedium += Beanstalk_GrewMedium;
        // Cleared until a fertilizer pour starts, so stopping a water pour now no longer nags.
        waitingForNextStage = false;

        PlayClip(vFertilizer, null, 0);

        fertilizerArrow.SetActive(true);

        wateringCan.SelectedFertilizer += WateringCan_SelectedFertilizer;

        // Detects the start of a fertilizer pour; pours in other modes leave this handler
        // subscribed.
        wateringCan.StartedPouring += StartPouring_CheckForFertilizer;
    }

    void WateringCan_SelectedFertilizer(object sender, System.EventArgs e) {
        fertilizerArrow.SetActive(false);
        wateringCan.SelectedFertilizer -= WateringCan_SelectedFertilizer;
    }

    void Beanstalk_GrewMedium(object sender, System.EventArgs e) {
        //Anims: Gestures at dirt
        PlayAnimationAfter("BobRight", 0f);
        PlayAnimationAfter("Idle", 6f - 2f);


        beanstalk.GrewMedium -= Beanstalk_GrewMedium;

        beanstalk.RumbleStart += Beanstalk_RumbleStart;

        // Cleared until StartPouring_CheckForFastGrow sees a fast-grow pour begin.
        waitingForNextStage = false;

        PlayClip(vFastGrow, null, 0);
        fastGrowArrow.SetActive(true);

        // Subscribed alongside SelectedFastGrow; the arrow hides on selection, but the keep-going
        // flag waits for an actual pour.
        wateringCan.StartedPouring += StartPouring_CheckForFastGrow;

        wateringCan.SelectedFastGrow += WateringCan_SelectedFastGrow;
    }

    void WateringCan_SelectedFastGrow(object sender, System.EventArgs e) {
        wateringCan.SelectedFastGrow -= WateringCan_SelectedFastGrow;
        fastGrowArrow.SetActive(false);
    }

    void Beanstalk_RumbleStart(object sender, System.EventArgs e) {
        beanstalk.RumbleStart -= Beanstalk_RumbleStart;

        // Cleared so stopping the fast-grow pour after the rumble begins no longer replays
        // vKeepGoing.
        waitingForNextStage = false;

        //Anim: Gestures at tree
        PlayAnimationAfter("BobBackwards", beanstalk.beanstalkDelay);


        // Invoke finds the method by its string name, so renaming OverdoneIt breaks this call
        // without a compile error. The delay waits out the beanstalk's start delay plus its giant
        // growth time.
        Invoke("OverdoneIt", beanstalk.beanstalkDelay + beanstalk.giantGrowthTime);
    }

    void OverdoneIt() {
        PlayAnimationAfter("Idle", 0);
        PlayClip(vOverdoneIt, ThankYou, -0.5f);
    }

    void StartPouring_CheckForFastGrow(object sender, System.EventArgs e) {
        // The handler only unsubscribes once a pour starts in FastGrow mode; pours in other modes
        // keep it listening.
        if (wateringCan.canMode == WateringCan.GaugeSelection.FastGrow) {
            waitingForNextStage = true;
            wateringCan.StartedPouring -= StartPouring_CheckForFastGrow;
        }

    }

    void StartPouring_CheckForFertilizer(object sender, System.EventArgs e) {
        if(wateringCan.canMode == WateringCan.GaugeSelection.Fertilizer) {
            waitingForNextStage = true;
            wateringCan.StartedPouring -= StartPouring_CheckForFertilizer;
        }
    }

    void WateringCan_StoppedPouring(object sender, System.EventArgs e) {
        if(waitingForNextStage) {
            // Skips only when vKeepGoing itself is already playing, so repeated pour stops do not
            // restart the same line.
            if (!treeAudio.isPlaying || treeAudio.clip != vKeepGoing) {
                PlayClip(vKeepGoing, null, 0);
            }
        }
    }

    void ThankYou() {
        //Anim: Point to can
        PlayAnimationAfter("BobForwards", 0);
        PlayAnimationAfter("Idle", 0.6f);

        PlayClip(vThankYou, CanStuck, -1.5f);
    }

    void CanStuck() {
        PlayAnimationAfter("BobForwardsSmall", 0);
        PlayAnimationAfter("Idle", 2.6f);

        PlayClip(vDropCan, null, 0);
        wateringCanInteractable.InteractableObjectUngrabbed += WateringCan_Dropped;
    }

    void WateringCan_Dropped(object sender, VRTK.InteractableObjectEventArgs e) {
        wateringCanInteractable.InteractableObjectUngrabbed -= WateringCan_Dropped;
        PlayClip(vThatsAllForNow, WishToLeave, -1.6f);
    }

    void WishToLeave() {
        //Anim: Point at me
        PlayAnimationAfter("BobLeft", 3.7f);
        PlayAnimationAfter("Idle", 3.7f + 1.6f);

        //Anim: Point at door
        PlayAnimationAfter("BobForwardsSmall", 10.5f);
        PlayAnimationAfter("Idle", 10.5f + 2.0f);

        // The door handle is enabled only at this step, so it cannot be used earlier in the
        // tutorial.
        doorHandleInteractable.enabled = true;
        PlayClip(vLeavePrompt, null, 0);
        doorArrow.SetActive(true);

        doorHandleInteractable.InteractableObjectUsed += DoorHandle_Used;
    }

    void DoorHandle_Used(object sender, VRTK.InteractableObjectEventArgs e) {
        doorArrow.SetActive(false);

        PlayClip(vGoodbye, null, 0);

        // Fades to black over 3 seconds. EndGame runs 2 seconds after the fade ends, leaving time
        // for the goodbye clip. Application.Quit has no effect in the editor.
        SteamVR_Fade.Start(Color.black, 3, false);

        Invoke("EndGame", 5);
    }

    void EndGame() {
        Application.Quit();
    }
}
