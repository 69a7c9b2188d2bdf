using UnityEngine;
using Xunit;
using Mode = WateringCan.GaugeSelection;

public class WateringCanTests
{
    /// <summary>The example's scene with the can held in the right hand.</summary>
    static TutorialScene HoldCan()
    {
        var scene = TutorialScene.Build();
        // A frame runs between making the can grabbable and enabling the grab. The touch is forced
        // before AttemptGrab.
        scene.canInteractable.isGrabbable = true;
        EngineLoop.Step();
        scene.right.grab.enabled = true;
        scene.right.touch.ForceTouch(scene.can.gameObject);
        scene.right.grab.AttemptGrab();
        return scene;
    }

    /// <summary>
    /// The axis is held for exactly one frame, then lifted. The mode chosen while touching is kept
    /// after the lift.
    /// </summary>
    static void Thumb(TutorialScene scene, float x, float y)
    {
        scene.right.events.SetTouchpadAxis(new Vector2(x, y));
        EngineLoop.Step();
        scene.right.events.SetTouchpadAxis(Vector2.zero);
    }

    /// <summary>
    /// Each pass sends one particle hit to the beanstalk. The loop stops when the emitter stops,
    /// when the condition holds, or at 500 hits, so a condition that never holds cannot loop
    /// forever.
    /// </summary>
    static int PourUntil(TutorialScene scene, ParticleSystem emitter, System.Func<bool> done)
    {
        scene.canInteractable.StartUsing(scene.right.alias);
        var hits = 0;
        while (emitter.isPlaying && !done() && hits < 500)
        {
            emitter.gameObject.SendMessage("OnParticleCollision", scene.beanstalk.gameObject);
            hits++;
        }
        scene.canInteractable.StopUsing(scene.right.alias);
        return hits;
    }

    [Fact]
    public void PouringEachModeGrowsTheBeanstalkInThreePhasesWithAQuake()
    {
        var scene = HoldCan();
        var b = scene.beanstalk;
        bool small = false, medium = false, rumble = false, giant = false;
        b.GrewSmall += (o, e) => small = true;
        b.GrewMedium += (o, e) => medium = true;
        b.RumbleStart += (o, e) => rumble = true;
        b.GrewGiant += (o, e) => giant = true;

        Thumb(scene, 0, 1);
        PourUntil(scene, scene.can.waterEmitter, () => small);
        Assert.True(small);
        Assert.Equal(b.smallEndY, b.transform.position.y);
        Thumb(scene, -1, 0);
        PourUntil(scene, scene.can.fertilizerEmitter, () => medium);
        Assert.True(medium);
        Assert.Equal(b.mediumEndY, b.transform.position.y);
        Thumb(scene, 0.7f, -0.7f);
        // Fast-grow needs exactly 120 hits before the rumble starts.
        Assert.Equal(120, PourUntil(scene, scene.can.fastgrowEmitter, () => rumble));
        Assert.True(b.quakeSound.isPlaying);

        // Giant growth starts after beanstalkDelay. Halfway through, the height is at least 1 unit
        // inside its range and the dirt mound is hidden.
        EngineLoop.Run(b.beanstalkDelay + b.giantGrowthTime / 2);
        Assert.InRange(b.transform.position.y, b.mediumEndY + 1, b.giantEndY - 1);
        Assert.False(b.dirtMound.activeSelf);
        // The rest of the growth, then the audio fade, then 0.1 s spare, after which the quake is
        // silent.
        EngineLoop.Run(b.giantGrowthTime / 2 + b.fadeAudioDuration + 0.1f);
        Assert.True(giant);
        Assert.Equal(b.giantEndY, b.transform.position.y);
        Assert.Equal(0f, b.quakeSound.volume);
    }

    /// <summary>
    /// Angles run counter-clockwise from straight up, so x = −1 is 90°. Water spans both sides of
    /// 0°, and dead zones between the sectors select no mode.
    /// </summary>
    [Theory]
    [InlineData(0f, 1f, Mode.Water)]            // 0°
    [InlineData(-0.5f, 0.85f, Mode.Water)]      // about 30°, counter-clockwise
    [InlineData(0.6f, 0.8f, Mode.Water)]        // about 323°
    [InlineData(-0.9f, 0.3f, Mode.None)]        // about 72°, between water and fertilizer
    [InlineData(-1f, 0f, Mode.Fertilizer)]      // 90°
    [InlineData(0f, -1f, Mode.None)]            // 180°, between fertilizer and fast-grow
    [InlineData(0.7f, -0.7f, Mode.FastGrow)]    // 225°
    [InlineData(0.9f, 0.3f, Mode.None)]         // about 288°, between fast-grow and water
    public void TheTouchpadAnglePicksTheMode(float x, float y, Mode expected)
    {
        var scene = HoldCan();
        Thumb(scene, x, y);
        Assert.Equal(expected, scene.can.canMode);
    }

    [Fact]
    public void ALiftedThumbKeepsTheModeAndSelectionFiresOnlyOnEntering()
    {
        var scene = HoldCan();
        var selected = 0;
        scene.can.SelectedWater += (o, e) => selected++;

        // The thumb stays in the water sector for 0.2 s, yet the selection event fires once.
        // Lifting the thumb keeps Water.
        scene.right.events.SetTouchpadAxis(new Vector2(0, 1));
        EngineLoop.Run(0.2f);
        scene.right.events.SetTouchpadAxis(Vector2.zero);
        EngineLoop.Run(0.2f);

        Assert.Equal(1, selected);
        Assert.Equal(Mode.Water, scene.can.canMode);
    }

    [Fact]
    public void TurningTheGaugeMidPourSwapsTheStream()
    {
        var scene = HoldCan();
        Thumb(scene, 0, 1);
        scene.canInteractable.StartUsing(scene.right.alias);
        Assert.True(scene.can.waterEmitter.isPlaying);

        // Changing the mode while pouring stops the old stream and starts the new one. StopUsing
        // then stops whichever stream is running.
        Thumb(scene, -1, 0);
        Assert.False(scene.can.waterEmitter.isPlaying);
        Assert.True(scene.can.fertilizerEmitter.isPlaying);

        scene.canInteractable.StopUsing(scene.right.alias);
        Assert.False(scene.can.fertilizerEmitter.isPlaying);
    }

    [Fact]
    public void PhasesOutOfOrderAreIgnored()
    {
        var scene = TutorialScene.Build();
        var b = scene.beanstalk;
        var start = b.transform.position.y;

        // Fertilizer before water, and 200 fast-grow calls (more than the 120 that start the
        // quake), change nothing.
        b.AddFertilizer();
        for (var i = 0; i < 200; i++)
            b.AddFastGrow();

        Assert.Equal(start, b.transform.position.y);
        Assert.False(b.quakeSound.isPlaying);
    }

    [Fact]
    public void TheTreeNagsWhenPouringStopsBeforeTheBeanstalkGrew()
    {
        var scene = HoldCan();
        var player = new Player(scene, _ => { });
        scene.wateringCanStage.Invoke("WateringCan_SelectWater", 0);
        player.Run(0.1f);
        Thumb(scene, 0, 1);
        player.Run(4);

        // The condition is already true, so no hit is sent. Pouring starts and stops at once,
        // which draws vKeepGoing.
        PourUntil(scene, scene.can.waterEmitter, () => true);
        player.Run(0.1f);

        Assert.Equal(new[] { "vSelectWater", "vStartFlow", "vKeepGoing" }, player.lines);
    }

    [Fact]
    public void DroppingTheCanAgainDoesNotReplayTheGoodbyeSteps()
    {
        var scene = HoldCan();
        var player = new Player(scene, _ => { });
        scene.wateringCanStage.Invoke("CanStuck", 0);
        player.Run(0.1f);
        scene.right.grab.ForceRelease();
        player.Run(6);

        // A regrab and a second drop must not repeat either goodbye line.
        scene.right.grab.AttemptGrab();
        scene.right.grab.ForceRelease();
        player.Run(6);

        Assert.Single(player.lines, "vThatsAllForNow");
        Assert.Single(player.lines, "vLeavePrompt");
    }

    [Fact]
    public void ReleasingTheMenuButtonDropsTheCan()
    {
        var scene = HoldCan();
        EngineLoop.Step();

        scene.right.events.OnAliasMenuOff(default);
        EngineLoop.Run(1);

        Assert.Null(scene.right.grab.GetGrabbedObject());
        // After the drop, the can's rigidbody is no longer kinematic.
        Assert.False(scene.can.GetComponent<Rigidbody>().isKinematic);
    }
}
