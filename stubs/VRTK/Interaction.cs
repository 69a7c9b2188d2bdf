// Stand-in for VRTK (host): interactable objects, touching, grabbing, using and teleporting.
// A hand touches an object (ForceTouch), grabs what it touches (AttemptGrab) and lets go
// (ForceRelease); a disabled script or a non-grabbable object takes part in nothing.
using UnityEngine;

namespace VRTK
{
    public struct InteractableObjectEventArgs
    {
        public GameObject interactingObject;
    }

    public delegate void InteractableObjectEventHandler(object sender, InteractableObjectEventArgs e);

    public struct ObjectInteractEventArgs
    {
        public GameObject target;
    }

    public delegate void ObjectInteractEventHandler(object sender, ObjectInteractEventArgs e);

    public struct DestinationMarkerEventArgs
    {
        public Vector3 destinationPosition;
    }

    public delegate void TeleportEventHandler(object sender, DestinationMarkerEventArgs e);

    public class VRTK_InteractableObject : MonoBehaviour
    {
        public bool isGrabbable = true;

        public event InteractableObjectEventHandler InteractableObjectGrabbed;
        public event InteractableObjectEventHandler InteractableObjectUngrabbed;
        public event InteractableObjectEventHandler InteractableObjectUsed;
        public event InteractableObjectEventHandler InteractableObjectUnused;

        public virtual void OnInteractableObjectGrabbed(InteractableObjectEventArgs e) => InteractableObjectGrabbed?.Invoke(this, e);
        public virtual void OnInteractableObjectUngrabbed(InteractableObjectEventArgs e) => InteractableObjectUngrabbed?.Invoke(this, e);
        public virtual void OnInteractableObjectUsed(InteractableObjectEventArgs e) => InteractableObjectUsed?.Invoke(this, e);
        public virtual void OnInteractableObjectUnused(InteractableObjectEventArgs e) => InteractableObjectUnused?.Invoke(this, e);

        /// <summary>The controller presses its use button on this object.</summary>
        public void StartUsing(GameObject usingObject)
        {
            if (isActiveAndEnabled)
                OnInteractableObjectUsed(new InteractableObjectEventArgs { interactingObject = usingObject });
        }

        public void StopUsing(GameObject usingObject)
        {
            if (isActiveAndEnabled)
                OnInteractableObjectUnused(new InteractableObjectEventArgs { interactingObject = usingObject });
        }
    }

    public class VRTK_InteractTouch : MonoBehaviour
    {
        GameObject touchedObject;

        public event ObjectInteractEventHandler ControllerTouchInteractableObject;
        public event ObjectInteractEventHandler ControllerUntouchInteractableObject;

        public GameObject GetTouchedObject() => touchedObject;

        public void ForceTouch(GameObject obj)
        {
            ForceStopTouching();
            touchedObject = obj;
            ControllerTouchInteractableObject?.Invoke(this, new ObjectInteractEventArgs { target = obj });
        }

        public void ForceStopTouching()
        {
            if (touchedObject == null)
                return;
            var obj = touchedObject;
            touchedObject = null;
            ControllerUntouchInteractableObject?.Invoke(this, new ObjectInteractEventArgs { target = obj });
        }
    }

    public class VRTK_InteractGrab : MonoBehaviour
    {
        GameObject grabbedObject;

        public Rigidbody controllerAttachPoint;

        public event ObjectInteractEventHandler ControllerGrabInteractableObject;
        public event ObjectInteractEventHandler ControllerUngrabInteractableObject;

        public GameObject GetGrabbedObject() => grabbedObject;

        /// <summary>Grabs the touched object if this hand may grab and the object is grabbable.</summary>
        public bool AttemptGrab()
        {
            var target = GetComponent<VRTK_InteractTouch>()?.GetTouchedObject();
            var interactable = target == null ? null : target.GetComponent<VRTK_InteractableObject>();
            if (!isActiveAndEnabled || grabbedObject != null || interactable == null || !interactable.isActiveAndEnabled || !interactable.isGrabbable)
                return false;
            // The object is only recorded as held, not attached to controllerAttachPoint or moved,
            // as VRTK's grab would do.
            grabbedObject = target;
            ControllerGrabInteractableObject?.Invoke(this, new ObjectInteractEventArgs { target = target });
            interactable.OnInteractableObjectGrabbed(new InteractableObjectEventArgs { interactingObject = gameObject });
            return true;
        }

        public void ForceRelease(bool applyGrabbingObjectVelocity = false)
        {
            // applyGrabbingObjectVelocity is ignored, so a released object gets no throw velocity,
            // which VRTK gives when the flag is set.
            if (grabbedObject == null)
                return;
            var target = grabbedObject;
            grabbedObject = null;
            ControllerUngrabInteractableObject?.Invoke(this, new ObjectInteractEventArgs { target = target });
            target.GetComponent<VRTK_InteractableObject>()?.OnInteractableObjectUngrabbed(new InteractableObjectEventArgs { interactingObject = gameObject });
        }
    }

    /// <summary>Sits on the play area; while enabled, a teleport moves it to the destination.</summary>
    public class VRTK_HeightAdjustTeleport : MonoBehaviour
    {
        public event TeleportEventHandler Teleported;

        public void Teleport(DestinationMarkerEventArgs e)
        {
            if (!isActiveAndEnabled)
                return;
            transform.position = e.destinationPosition;
            Teleported?.Invoke(this, e);
        }
    }
}
