/*
 * Lets the player choose water, fertilizer or fast-grow by touching the grabbing controller's
 * touchpad, and pours the matching particles while the can is used. A grab stores that
 * controller's events, and FixedUpdate then maps each non-zero touchpad angle to canMode and
 * tweens the gauge needle toward it. Use and unuse start or stop the emitter for canMode and raise
 * StartedPouring or StoppedPouring. The Selected events fire only on a change into their mode.
 * DoWater applies canMode to the beanstalk and is driven by particle collisions.
 */
using System;
using UnityEngine;
using VRTK;
using DigitalRuby.Tween;

public class WateringCan : MonoBehaviour {
	public enum GaugeSelection { None, Water, Fertilizer, FastGrow }

	public Beanstalk beanstalk;

	public VRTK_InteractableObject interactable;

	public GameObject gaugeNeedle;

	public ParticleSystem waterEmitter;
	public ParticleSystem fertilizerEmitter;
	public ParticleSystem fastgrowEmitter;

	public VRTK_ControllerEvents controllerEvents;
	//number in degrees counted COUNTER-CLOCKWISE
	public float waterMin = 308;
	/// <summary>
	/// The water range wraps through 0 (308 up to 56), so UpdateCanMode tests it with OR: both 330
	/// and 20 count as water.
	/// </summary>
	public float waterMax = 56;
	public float fertilizerMin = 78;
	public float fertilizerMax = 170;
	public float fastgrowMin = 190;
	public float fastgrowMax = 280;

	/// <summary>
	/// Mode from the last non-zero touchpad reading; None when the angle falls between ranges.
	/// </summary>
	public GaugeSelection canMode;

	public event EventHandler SelectedWater;
	public event EventHandler SelectedFertilizer;
	public event EventHandler SelectedFastGrow;

	//for tutorial
	public event EventHandler StartedPouring;
	public event EventHandler StoppedPouring;


	public float rotSpeed = 5f;

	// Use this for initialization
	void Start () {
		interactable.InteractableObjectUsed += Interactable_InteractableObjectUsed;
		interactable.InteractableObjectUnused += Interactable_InteractableObjectUnused;
		interactable.InteractableObjectGrabbed += Interactable_InteractableObjectGrabbed;
		interactable.InteractableObjectUngrabbed += Interactable_InteractableObjectUngrabbed;
	}

	private void Interactable_InteractableObjectUngrabbed(object sender, InteractableObjectEventArgs e) {
		if(controllerEvents != null) {
			controllerEvents.TouchpadAxisChanged -= ControllerEvents_TouchpadAxisChanged;
			controllerEvents.AliasMenuOff -= ControllerEvents_AliasMenuOff;
		}
		// Cleared even without a controller, so FixedUpdate stops reading the touchpad once the
		// can is dropped.
		controllerEvents = null;

	}

	private void ControllerEvents_AliasMenuOff(object sender, ControllerInteractionEventArgs e) {
		// Releasing the menu alias forces the holding hand to drop the can.
		controllerEvents.GetComponent<VRTK_InteractGrab>().ForceRelease(true);
	}

	private void ControllerEvents_TouchpadAxisChanged(object sender, ControllerInteractionEventArgs e) {
		if (e.touchpadAxis == Vector2.zero)
			return;
	}

	private void Interactable_InteractableObjectGrabbed(object sender, InteractableObjectEventArgs e) {
		controllerEvents = e.interactingObject.GetComponent<VRTK_ControllerEvents>();
		if (controllerEvents != null) {
			controllerEvents.TouchpadAxisChanged += ControllerEvents_TouchpadAxisChanged;
			controllerEvents.AliasMenuOff += ControllerEvents_AliasMenuOff;
		}
	}

	/// <summary>
	/// Lets UpdateCanMode switch emitters mid-pour when the selection changes.
	/// </summary>
	bool isUsing;
		 
	private void Interactable_InteractableObjectUsed(object sender, InteractableObjectEventArgs e) {
		isUsing = true;
		EnableEmitter(canMode);
		// Passes null as the EventArgs; handlers must not dereference it.
		if (StartedPouring != null)
			StartedPouring.Invoke(this, null);
	}
	private void Interactable_InteractableObjectUnused(object sender, InteractableObjectEventArgs e) {
		isUsing = false;
		EnableEmitter(GaugeSelection.None);
		if (StoppedPouring != null)
			StoppedPouring.Invoke(this, null);
	}
	// Update is called once per frame
	void Update() {

	}

	private void EnableEmitter(GaugeSelection gauge) {
		switch(gauge) {
			case GaugeSelection.Water:
				waterEmitter.Play();
				fertilizerEmitter.Stop();
				fastgrowEmitter.Stop();
				break;
			case GaugeSelection.Fertilizer:
				waterEmitter.Stop();
				fertilizerEmitter.Play();
				fastgrowEmitter.Stop();
				break;
			case GaugeSelection.FastGrow:
				waterEmitter.Stop();
				fertilizerEmitter.Stop();
				fastgrowEmitter.Play();
				break;
			case GaugeSelection.None:
				waterEmitter.Stop();
				fertilizerEmitter.Stop();
				fastgrowEmitter.Stop();
				break;
		}
	}

	/// <summary>
	/// Ranges are exclusive and checked in order: fertilizer, then wrapped water, then fast-grow.
	/// For example, 100 gives Fertilizer, 300 gives None and exactly 78 gives None. Leaving a mode
	/// through None and coming back fires its Selected event again.
	/// </summary>
	private void UpdateCanMode(float rot) {
		Debug.Log(rot);
		if (rot > fertilizerMin && rot < fertilizerMax) {
			if (canMode != GaugeSelection.Fertilizer && SelectedFertilizer != null)
				SelectedFertilizer.Invoke(this, null);
			canMode = GaugeSelection.Fertilizer;
		}
		else if (rot > waterMin || rot < waterMax) {
			if (canMode != GaugeSelection.Water && SelectedWater != null)
				SelectedWater.Invoke(this, null);
			canMode = GaugeSelection.Water;
		}
		else if (rot > fastgrowMin && rot < fastgrowMax) {
			if (canMode != GaugeSelection.FastGrow && SelectedFastGrow != null)
				SelectedFastGrow.Invoke(this, null);
			canMode = GaugeSelection.FastGrow;
		}
		else {
			canMode = GaugeSelection.None;
		}

		if (isUsing)
			EnableEmitter(canMode);
	}

	public void DoWater() {
		// None deliberately adds nothing to the beanstalk.
		switch (canMode) {
			case GaugeSelection.Water:
				beanstalk.AddWater();
				break;
			case GaugeSelection.Fertilizer:
				beanstalk.AddFertilizer();
				break;
			case GaugeSelection.FastGrow:
				beanstalk.AddFastGrow();
				break;
		}
	}

	private void FixedUpdate() {

		// A zero axis means the touchpad is not touched, so the last mode and needle angle stay as
		// they were.
		if(controllerEvents != null && controllerEvents.GetTouchpadAxis() != Vector2.zero) {
			var rot = controllerEvents.GetTouchpadAxisAngle();
			var oldRot = gaugeNeedle.transform.localEulerAngles.z;

			UpdateCanMode(rot);

			// The needle rotates from its current Z angle to the touchpad angle over 0.1 s with a
			// cubic ease-out, writing each step to localRotation.
			gaugeNeedle.Tween("needleTween", Quaternion.Euler(0, 0, oldRot), Quaternion.Euler(0, 0, rot), 0.1f, TweenScaleFunctions.CubicEaseOut, (t) => {
				gaugeNeedle.transform.localRotation = t.CurrentValue;
			}, (t) => {
			});
		}
	}

}
