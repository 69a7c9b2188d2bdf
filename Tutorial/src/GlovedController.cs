/*
 * Drives the glove's hand animations and grab behaviour from VRTK controller, touch and grab
 * events. Start fetches the VRTK components from the parent object, subscribes the handlers, and
 * passes modelContainer to the controller actions. A single handState field keeps the poses apart:
 * Fist, Pointing and Touching can only be entered from Idle. Each of these is left only by its
 * matching release event, which sets the Idle trigger. Grabbing is entered from any state and is
 * left by ungrab.
 */
using UnityEngine;
using VRTK;

public class GlovedController : MonoBehaviour {

    public VRTK_ControllerEvents controllerEvents;
    public VRTK_ControllerActions controllerActions;
    public VRTK_InteractTouch touch;
    public VRTK_InteractGrab grab;
    public handanimations HandAnimations;
    public Rigidbody attachPoint;
    public GameObject modelContainer;
    public Collider fistCollider;

    /// <summary>
    /// Defaults to Idle, the first enum value.
    /// </summary>
    private HandState handState;

    private enum HandState
    {
        Idle,
        Fist,
        Pointing,
        Touching,
        Grabbing
    }

    // Use this for initialization
    void Start () {
        
        // These lookups on the parent overwrite any references assigned in the Inspector.
        controllerEvents = transform.parent.GetComponent<VRTK_ControllerEvents>();
        controllerActions = transform.parent.GetComponent<VRTK_ControllerActions>();
        touch = transform.parent.GetComponent<VRTK_InteractTouch>();
        grab = transform.parent.GetComponent<VRTK_InteractGrab>();
        // Grab is enabled here because a fist disables it and only a grip release restores it.
        grab.enabled = true;
        SetupEvents();

        controllerActions.modelContainer = modelContainer;

        HandAnimations.Anim.SetTrigger(HandAnimations.Idle1);
	}
    //Assign up/down events of controller buttons to respective functions
    void SetupEvents()
    {
        // When controllerEvents is missing, the touch and grab handlers are not subscribed either,
        // and the attach point is not assigned.
        if (controllerEvents == null)
        {
            return;
        }


        controllerEvents.AliasPointerOn += ControllerEvents_AliasPointerOn;
        controllerEvents.AliasPointerOff += ControllerEvents_AliasPointerOff;
        controllerEvents.GripPressed += ControllerEvents_GripPressed;
        controllerEvents.GripReleased += ControllerEvents_GripReleased;
        touch.ControllerTouchInteractableObject += Touch_ControllerTouchInteractableObject;
        touch.ControllerUntouchInteractableObject += Touch_ControllerUntouchInteractableObject;
        grab.ControllerGrabInteractableObject += Grab_ControllerGrabInteractableObject;
        grab.ControllerUngrabInteractableObject += Grab_ControllerUngrabInteractableObject;
        grab.controllerAttachPoint = attachPoint;
        
    }

    private void Grab_ControllerUngrabInteractableObject(object sender, ObjectInteractEventArgs e)
    {
        // Ungrabbing resets the pose to Idle; the untouch that follows finds Idle and leaves it.
        handState = HandState.Idle;
        HandAnimations.Anim.SetTrigger(HandAnimations.Idle1);
    }
    private void Grab_ControllerGrabInteractableObject(object sender, ObjectInteractEventArgs e)
    {
        handState = HandState.Grabbing;
    }

    //Idle must be triggered when touch leaves object.  If it isn't in grab mode, node will remain grabby hand
    private void Touch_ControllerUntouchInteractableObject(object sender, ObjectInteractEventArgs e)
    {
        // An untouch during Grabbing leaves the pose alone; the ungrab handler resets it instead.
        if (handState == HandState.Touching)
        {
            handState = HandState.Idle;
            HandAnimations.Anim.SetTrigger(HandAnimations.Idle1);
        }
       
    }



    private void Touch_ControllerTouchInteractableObject(object sender, ObjectInteractEventArgs e)
    {
        // A touch in the Fist, Pointing or Grabbing state does not switch the hand to the grab
        // pose.
        if (handState != HandState.Idle)
        {
            return;
        } 

        handState = HandState.Touching;
        HandAnimations.Anim.SetTrigger(HandAnimations.GrabLarge1);
    }

    //Idle is triggered from grip releast to offset the grabLarge trigger from touch.
    //This is necessary to make the animator reset
    private void ControllerEvents_GripReleased(object sender, ControllerInteractionEventArgs e)
    {
        // Grab and the fist collider are reset on every grip release, whatever the current state.
        if (handState == HandState.Fist)
        {
            handState = HandState.Idle;
            HandAnimations.Anim.SetTrigger(HandAnimations.Idle1);
            
        }

        grab.enabled = true;
        fistCollider.enabled = false;
        
    }

    private void ControllerEvents_GripPressed(object sender, ControllerInteractionEventArgs e)
    {
        if (handState != HandState.Idle)
        {
            return;
        }

        // While in a fist, grab is turned off so the fist collider can push objects without
        // picking them up.
        HandAnimations.Anim.SetTrigger(HandAnimations.Fist1);
        fistCollider.enabled = true;
        grab.enabled = false;
        handState = HandState.Fist;
    }

    //Idle from pointer off to reset animator may break
    private void ControllerEvents_AliasPointerOff(object sender, ControllerInteractionEventArgs e)
    {
        if (handState == HandState.Pointing)
        {
            handState = HandState.Idle;
            HandAnimations.Anim.SetTrigger(HandAnimations.Idle1);
        }
        
    }

    private void ControllerEvents_AliasPointerOn(object sender, ControllerInteractionEventArgs e)
    {
        if (handState != HandState.Idle) 
        {
            return;
        }
        // Pointing also turns off the fist collider.
        fistCollider.enabled = false;
        HandAnimations.Anim.SetTrigger(HandAnimations.Point1);       
        handState = HandState.Pointing;
        
    }
}
