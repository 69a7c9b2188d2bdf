using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using VRTK;
using Valve.VR;
using DigitalRuby.Tween;


/// <summary>
/// Base for one tutorial stage. Each stage chains voice lines through PlayClip callbacks and, in
/// EndStage, asks the TutorialManager to start the next stage.
/// </summary>
public class TutorialStageBase : MonoBehaviour
{
    public static class TreeClips
    {
        public const string Excited = "Excited";
        public const string OhDear = "OhDear";

        public const string BobForwards = "BobForwards";
        public const string BobForwardsSmall = "BobForwardsSmall";
        public const string BobBackwards = "BobBackwards";
        public const string BobLeft = "BobLeft";
        public const string BobRight = "BobRight";

        public const string Dance = "Dance";
        public const string Idle = "Idle";
        public const string Bashful = "Bashful";
    }

    public VRTK_ControllerEvents leftControllerEvents;
    public VRTK_ControllerEvents rightControllerEvents;

    public List<MonoBehaviour> disableScriptsForStage = new List<MonoBehaviour>();
    public List<MonoBehaviour> enableScriptsForStage = new List<MonoBehaviour>();
    /// <summary>
    /// Disabled pickUp scripts and rigidbodies
    /// </summary>
    public List<GameObject> disableObjectsForStage = new List<GameObject>();
    /// <summary>
    /// Enabled pickUp scripts and rigidbodies
    /// </summary>
    public List<GameObject> enableObjectsForStage = new List<GameObject>();

    public AudioSource treeAudio;
    public AudioSource treeAmbient;
    public Animator treeAnimation;

    public TutorialManager tutorialManager;

    /// <summary>
    /// Override this method to start the tutorial stage,
    /// it will disable / enable all specified scripts
    /// </summary>
    public virtual void StartStage()
    {
        // The four lists run in this order, so a script or object listed in both the disable and
        // enable lists ends up enabled or active.
        foreach (MonoBehaviour comp in disableScriptsForStage)
        {
            comp.enabled = false;
        }

        foreach (MonoBehaviour comp in enableScriptsForStage)
        {
            comp.enabled = true;
        }

        foreach (GameObject go in disableObjectsForStage)
        {
            go.SetActive(false);
        }

        foreach (GameObject go in enableObjectsForStage)
        {
            go.SetActive(true);
        }
    }

    /// <summary>
    /// Override this method to run to clean up tasks when the stage has ended
    /// </summary>
    public virtual void EndStage()
    {

    }

    #region AnimationHelpers

    /// <summary>
    /// Plays a specified animation clip by it's triggers name after a specified delay
    /// </summary>
    /// <param name="clipTrigger">Clip trigger.</param>
    /// <param name="delay">Delay.</param>
    public void PlayAnimationAfter(string clipTrigger, float delay = 0f)
    {
        // Each call starts its own coroutine, so several triggers can be queued with different
        // delays and fire independently.
        StartCoroutine(PlayAnimationCallback(clipTrigger, delay));
    }

    #region Coroutines

    IEnumerator PlayAnimationCallback(string clipTrigger, float delay)
    {
        yield return new WaitForSeconds(delay);

        // This uses the manager's treeAnimator, not the treeAnimation field on this stage.
        tutorialManager.treeAnimator.SetTrigger(clipTrigger);
    }
    #endregion
    #endregion

    #region AudioHelpers

    /// <summary>
    /// Plays the specified clip. Use only callback or delat, do not use both
    /// </summary>
    /// <param name="clip">The AudioClip to be played. This will override what was already playin</param>
    /// <param name="callback">An optional callback to be invoked after the clip has ended</param>
    /// <param name="delay">Delay.</param>
    public void PlayClip(AudioClip clip, UnityAction callback = null, float delay = 0f)
    {
        // Stopping first cuts off any line still playing, so a new line always replaces the old
        // one.
        treeAudio.Stop();
        treeAudio.clip = clip;
        treeAudio.Play();

        // Without a callback the delay has no effect.
        if (callback != null)
        {
            // The wait is the clip length plus delay, so a negative delay starts the next step
            // before the line ends. For example, a 6 s clip with delay -1 fires the callback after
            // 5 s.
            StartCoroutine(InvokeCallback(callback, clip.length + delay));
        }
    }

    #region Coroutines
    /// <summary>
    /// Invoke a given callback after a given delay
    /// </summary>
    /// <param name="callback">Callback.</param>
    /// <param name="delay">Delay.</param>
    IEnumerator InvokeCallback(UnityAction callback, float delay)
    {
        yield return new WaitForSeconds(delay);

        callback.Invoke();
    }
    #endregion
    #endregion
}
