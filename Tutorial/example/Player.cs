using System;
using System.Collections.Generic;
using UnityEngine;
using VRTK;

/// <summary>
/// Plays the tutorial through as a player would: waits for each prompt, then looks, presses,
/// teleports, grabs and pours. After every frame it reports each voice line as it starts, the
/// stage it belongs to, and what the sky, hands and beanstalk do.
/// </summary>
public class Player
{
    /// <summary>
    /// The limit given to each wait before the run counts as stalled.
    /// </summary>
    const float Timeout = 120f;

    readonly TutorialScene s;
    readonly Action<string> print;
    AudioClip lastClip;
    float lastTime;
    /// <summary>
    /// The position in lines after the last line waited for, so a line said again later needs a new
    /// occurrence.
    /// </summary>
    int heard;
    string stage, handPose, sky;

    public readonly List<string> lines = new List<string>();
    public readonly List<string> stages = new List<string>();

    public Player(TutorialScene scene, Action<string> print)
    {
        s = scene;
        this.print = print;
        s.beanstalk.GrewSmall += (o, e) => Say($"beanstalk grew small, top at y={s.beanstalk.transform.position.y:F2}");
        s.beanstalk.GrewMedium += (o, e) => Say($"beanstalk grew medium, top at y={s.beanstalk.transform.position.y:F2}");
        s.beanstalk.RumbleStart += (o, e) => Say("the ground rumbles");
        s.beanstalk.GrewGiant += (o, e) => Say($"beanstalk grew giant, top at y={s.beanstalk.transform.position.y:F2}");
        Application.quitting += () => Say($"application quits, view faded to {SteamVR_Fade.color}");
    }

    void Say(string text) => print($"[{Time.time,7:F2}s] {text}");

    /// <summary>Notes what changed in the frame just run.</summary>
    bool Watch()
    {
        var audio = s.treeAudio;
        // A line counts as started when a different clip plays or the same clip has jumped back in
        // time, so a replayed line is reported again.
        if (audio.isPlaying && (audio.clip != lastClip || audio.time < lastTime))
        {
            // Every clip played on treeAudio must be in lineStages, or the lookup throws.
            var lineStage = s.lineStages[audio.clip];
            if (lineStage != stage)
            {
                stage = lineStage;
                stages.Add(stage);
                Say($"=== stage: {stage} ===");
            }
            lines.Add(audio.clip.name);
            Say($"tree says {audio.clip.name}");
        }
        // Cleared while nothing plays, so the same clip started again after stopping counts as
        // new.
        lastClip = audio.isPlaying ? audio.clip : null;
        lastTime = audio.time;

        // Ambient light matching neither colour keeps the last sky, so a fade in progress is not
        // reported.
        var nowSky = RenderSettings.ambientLight == s.sky.nightAmbientColor ? "night"
            : RenderSettings.ambientLight == s.sky.dayAmbientColor ? "day" : sky;
        if (nowSky != sky)
            Say($"the sky is {sky = nowSky}, sun light {s.sky.sunLight.intensity:F2}");

        // The gloved hand is a clone of the GlovedHand prefab placed under the controller alias.
        var hand = s.right.alias.transform.Find("GlovedHand(Clone)");
        var pose = hand == null ? null : hand.GetComponent<handanimations>().Anim.lastTrigger;
        // A missing hand is not reported, but it is stored, so the pose is reported again once the
        // hand returns.
        if (pose != handPose && pose != null)
            Say($"right hand pose: {pose}");
        handPose = pose;
        // Never ends a wait by itself; Run just runs for the given time while watching.
        return false;
    }

    public void Run(float seconds) => EngineLoop.RunUntil(Watch, seconds);

    void RunUntil(Func<bool> done, string what)
    {
        // Watch comes first and always returns false, so every frame is noted and done is checked
        // on each one.
        if (!EngineLoop.RunUntil(() => Watch() || done(), Timeout))
            throw new TimeoutException($"the tutorial stalled waiting for {what} at {Time.time:F2}s");
    }

    /// <summary>Waits until the named line, said after the last one waited for, has been said to its end.</summary>
    void AfterLine(string clip)
    {
        // Searches only after the previous wait, so an earlier saying of the same line does not
        // count.
        RunUntil(() => lines.IndexOf(clip, heard) >= 0, clip);
        heard = lines.IndexOf(clip, heard) + 1;
        // Then waits for the clip to finish; the short run after it lets the stage react before
        // the player acts.
        RunUntil(() => !(s.treeAudio.isPlaying && s.treeAudio.clip.name == clip), clip + " to end");
        Run(0.1f);
    }

    void Do(string action) => Say($"> player {action}");

    public void PlayThrough()
    {
        Valve.VR.SteamVR_Actions.PreInitialize();
        // Assumes at least one action set exists.
        Say($"SteamVR input: {Valve.VR.SteamVR_Input.actions.Length} actions in {Valve.VR.SteamVR_Input.actionSets[0].fullPath}");

        // Intro: the player starts with the tree behind them.
        RunUntil(() => lines.Contains("vTurnAround"), "vTurnAround");
        Do("turns around with the mouse");
        Input.SetAxis("Mouse X", 1);
        RunUntil(() => lines.Contains("vTurnedAround"), "the player to face the tree");
        // Reset once the tree is faced, so the view stops turning.
        Input.SetAxis("Mouse X", 0);
        RunUntil(() => OpenVRBoundsVisible, "the bounds");
        Say("the play area bounds are shown");
        RunUntil(() => !OpenVRBoundsVisible, "the bounds to hide");
        Say("the play area bounds are hidden");

        AfterLine("vTryPressingIt");
        Do("presses the menu button");
        s.right.events.OnButtonOnePressed(default);
        AfterLine("vTrackpad");
        Do("touches the touchpad");
        // Touched off centre, then released.
        s.right.events.SetTouchpadAxis(new Vector2(0.3f, 0.3f));
        s.right.events.SetTouchpadAxis(Vector2.zero);
        AfterLine("vNicelyDoneTrackpadPress");
        Do("presses the touchpad");
        s.right.events.OnTouchpadPressed(default);
        AfterLine("vSystemButtonPresent");
        Do("presses the system button and comes back");
        // Focus is lost for a second and then regained, as when leaving for the system menu.
        SteamVR_Events.InputFocus.Send(false);
        Run(1f);
        SteamVR_Events.InputFocus.Send(true);
        AfterLine("vTurnThingsAround");
        Do("pulls the trigger");
        s.right.events.OnTriggerPressed(default);
        AfterLine("vGrips");
        Do("squeezes the grips");
        s.left.events.OnGripPressed(default);
        s.left.events.OnGripReleased(default);

        // Teleport.
        AfterLine("vTeleportIntro");
        Do("teleports");
        // Teleports one metre along x, then back to the origin.
        s.teleporter.Teleport(new DestinationMarkerEventArgs { destinationPosition = new Vector3(1, 0, 0) });
        AfterLine("vTeleportExcellent");
        Do("teleports again");
        s.teleporter.Teleport(new DestinationMarkerEventArgs { destinationPosition = new Vector3(0, 0, 0) });

        // Gloves.
        AfterLine("vOverThere");
        Do("puts on the right glove");
        s.rightGlove.interactable.StartUsing(s.right.alias);
        // One short run lets the glove swap the controller model before it is checked.
        Run(0.1f);
        Say($"right controller model shown: {s.right.model.activeSelf}");
        AfterLine("vGlovesExcellent");
        Do("puts on the left glove");
        s.leftGlove.interactable.StartUsing(s.left.alias);
        AfterLine("vGlovesSplendid");
        Do("makes a fist");
        s.right.events.OnGripPressed(default);
        // The fist is held for half a second.
        Run(0.5f);
        s.right.events.OnGripReleased(default);
        AfterLine("vGlovesFist");
        Do("grabs the ball");
        Grab(s.ball);
        AfterLine("vRakeSpade");
        Do("drops the ball and grabs the rake");
        Release();
        Grab(s.rake);
        AfterLine("vDropit");
        Do("drops the rake");
        Release();
        Run(1f);
        Say($"the rake fell to y={s.rake.transform.position.y:F2}");

        // Watering can.
        AfterLine("vPickupCan");
        Do("picks up the watering can");
        Grab(s.canInteractable);
        AfterLine("vSelectWater");
        // The thumb positions pick the gauge setting: up for water, left for fertilizer, down
        // right for fast-grow.
        Pour(new Vector2(0, 1), () => lines.Contains("vFertilizer"), "water");
        AfterLine("vFertilizer");
        Pour(new Vector2(-1, 0), () => lines.Contains("vFastGrow"), "fertilizer");
        AfterLine("vFastGrow");
        // Fast-grow is done once the beanstalk's quake sound plays.
        Pour(new Vector2(0.7f, -0.7f), () => s.beanstalk.quakeSound.isPlaying, "fast-grow");
        AfterLine("vDropCan");
        Do("lets go of the menu button and the can drops");
        // Letting go of the menu button drops the can.
        s.right.events.OnAliasMenuOff(default);
        AfterLine("vLeavePrompt");
        Do("opens the door");
        s.doorHandle.StartUsing(s.right.alias);
        RunUntil(() => EngineLoop.hasQuit, "the application to quit");
    }

    static bool OpenVRBoundsVisible => Valve.VR.OpenVR.Chaperone.AreBoundsVisible();

    void Grab(VRTK_InteractableObject target)
    {
        // The touch is forced first so the grab has a target.
        s.right.touch.ForceTouch(target.gameObject);
        s.right.grab.AttemptGrab();
        Run(0.1f);
    }

    void Release()
    {
        s.right.grab.ForceRelease();
        s.right.touch.ForceStopTouching();
        Run(0.1f);
    }

    /// <summary>Turns the gauge with the thumb, then pours onto the beanstalk until done.</summary>
    void Pour(Vector2 thumb, Func<bool> done, string what)
    {
        Do($"turns the gauge to {what} and pours");
        s.right.events.SetTouchpadAxis(thumb);
        Run(0.1f);
        s.right.events.SetTouchpadAxis(Vector2.zero);
        s.canInteractable.StartUsing(s.right.alias);
        // The emitter is chosen from the gauge mode after the thumb turn; any mode other than
        // water or fertilizer uses fast-grow.
        var emitter = s.can.canMode == WateringCan.GaugeSelection.Water ? s.can.waterEmitter
            : s.can.canMode == WateringCan.GaugeSelection.Fertilizer ? s.can.fertilizerEmitter : s.can.fastgrowEmitter;
        var hits = 0;
        RunUntil(() =>
        {
            if (emitter.isPlaying)
            {
                // While the emitter plays, each frame sends one particle hit to the beanstalk.
                emitter.gameObject.SendMessage("OnParticleCollision", s.beanstalk.gameObject);
                hits++;
            }
            return done();
        }, $"the {what} to work");
        s.canInteractable.StopUsing(s.right.alias);
        Say($"{hits} drops of {what} hit the beanstalk");
    }
}
