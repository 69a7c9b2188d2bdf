/*
 * At startup the sky is snapped to night, a day transition is scheduled two seconds later, and the
 * first tutorial stage starts. The stage methods start tutorials at fixed indices, so the list
 * needs at least four entries in this order.
 */
using System.Collections.Generic;
using UnityEngine;

public class TutorialManager : MonoBehaviour {

    public Light gloveLight, dirtLight, canLight;

    public SkyManager skyManager;
    public List<TutorialStageBase> tutorials;
    public Animator treeAnimator;

	// Use this for initialization
	void Start () {
        skyManager.TransitionToNight(true);
        // Invoke calls the parameterless overload by name, so the change to day is animated, not
        // instant.
        skyManager.Invoke("TransitionToDay", 2);
        StartTutorial();
    }

    public void StartTutorial()
    {
        tutorials[0].StartStage();
    }

    public void StartStage_Teleport()
    {
        tutorials[1].StartStage();
    }
    public void StartStage_Gloves()
    {
        tutorials[2].StartStage();
    }
    public void StartStage_WateringCan()
    {
        tutorials[3].StartStage();
    }
}
