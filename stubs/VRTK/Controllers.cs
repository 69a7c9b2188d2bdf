// Stand-in for VRTK (host): a controller's button events and highlights. The device is the caller:
// it raises each event through its On... method and sets the touchpad axis.
using System;
using UnityEngine;

namespace VRTK
{
    /// <summary>
    /// Carries only the touchpad axis, unlike VRTK's event arguments, which also hold the button
    /// pressure and the touchpad angle.
    /// </summary>
    public struct ControllerInteractionEventArgs
    {
        public Vector2 touchpadAxis;
    }

    public delegate void ControllerInteractionEventHandler(object sender, ControllerInteractionEventArgs e);

    public class VRTK_ControllerEvents : MonoBehaviour
    {
        Vector2 touchpadAxis;

        public event ControllerInteractionEventHandler TriggerPressed;
        public event ControllerInteractionEventHandler GripPressed;
        public event ControllerInteractionEventHandler GripReleased;
        public event ControllerInteractionEventHandler TouchpadPressed;
        public event ControllerInteractionEventHandler TouchpadAxisChanged;
        public event ControllerInteractionEventHandler ButtonOnePressed;
        public event ControllerInteractionEventHandler AliasPointerOn;
        public event ControllerInteractionEventHandler AliasPointerOff;
        public event ControllerInteractionEventHandler AliasMenuOff;

        public Vector2 GetTouchpadAxis() => touchpadAxis;

        /// <summary>The thumb's angle on the touchpad in degrees, 0 at the top, counted counter-clockwise.</summary>
        public float GetTouchpadAxisAngle()
        {
            var angle = (float)Math.Atan2(0 - touchpadAxis.x, touchpadAxis.y) * Mathf.Rad2Deg;
            return angle < 0 ? angle + 360 : angle;
        }

        /// <summary>The thumb moves on the touchpad; Vector2.zero is the thumb lifted off.</summary>
        public void SetTouchpadAxis(Vector2 axis)
        {
            touchpadAxis = axis;
            OnTouchpadAxisChanged(Args());
        }

        ControllerInteractionEventArgs Args() =>
            new ControllerInteractionEventArgs { touchpadAxis = touchpadAxis };

        public virtual void OnTriggerPressed(ControllerInteractionEventArgs e) => TriggerPressed?.Invoke(this, e);
        public virtual void OnGripPressed(ControllerInteractionEventArgs e) => GripPressed?.Invoke(this, e);
        public virtual void OnGripReleased(ControllerInteractionEventArgs e) => GripReleased?.Invoke(this, e);
        public virtual void OnTouchpadPressed(ControllerInteractionEventArgs e) => TouchpadPressed?.Invoke(this, e);
        public virtual void OnTouchpadAxisChanged(ControllerInteractionEventArgs e) => TouchpadAxisChanged?.Invoke(this, e);
        public virtual void OnButtonOnePressed(ControllerInteractionEventArgs e) => ButtonOnePressed?.Invoke(this, e);
        public virtual void OnAliasPointerOn(ControllerInteractionEventArgs e) => AliasPointerOn?.Invoke(this, e);
        public virtual void OnAliasPointerOff(ControllerInteractionEventArgs e) => AliasPointerOff?.Invoke(this, e);
        public virtual void OnAliasMenuOff(ControllerInteractionEventArgs e) => AliasMenuOff?.Invoke(this, e);
    }

    /// <summary>Highlights are drawn on the controller model, which the stand-in does not render.</summary>
    public class VRTK_ControllerActions : MonoBehaviour
    {
        public GameObject modelContainer;

        /// <summary>
        /// Each toggle ignores all its arguments and changes nothing, whereas in VRTK it highlights
        /// or clears that button on the controller model with the given colour and fade.
        /// </summary>
        public void ToggleHighlightButtonOne(bool toggle, Color? highlight = null, float fadeDuration = 0f) { }
        public void ToggleHighlightTouchpad(bool toggle, Color? highlight = null, float fadeDuration = 0f) { }
        public void ToggleHighlightSystem(bool toggle, Color? highlight = null, float fadeDuration = 0f) { }
        public void ToggleHighlightTrigger(bool toggle, Color? highlight = null, float fadeDuration = 0f) { }
        public void ToggleHighlightGrip(bool toggle, Color? highlight = null, float fadeDuration = 0f) { }
    }
}
