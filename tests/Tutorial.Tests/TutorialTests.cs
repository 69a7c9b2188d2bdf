using System.Linq;
using UnityEngine;
using Xunit;

// The engine stand-in is one static scene, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class TutorialTests
{
    [Fact]
    public void StagesRunInOrderUntilTheDoorFadesAndQuits()
    {
        var scene = TutorialScene.Build();
        var player = new Player(scene, _ => { });

        player.PlayThrough();

        Assert.Equal(new[] { "Intro", "Teleport", "Gloves", "WateringCan" }, player.stages);
        Assert.Equal("vWelcome", player.lines.First());
        Assert.Equal("vGoodbye", player.lines.Last());
        Assert.True(EngineLoop.hasQuit);
        // The fade ends on black, and the loop has quit by the end of the play-through.
        Assert.Equal(Color.black, SteamVR_Fade.color);
    }

    [Fact]
    public void PlayClipReplacesTheLineAndCallsBackAtItsLengthPlusDelay()
    {
        var scene = TutorialScene.Build();
        var stage = scene.teleport;
        // 44100 × 3 samples at 44100 Hz gives each clip a length of 3 s.
        var first = AudioClip.Create("first", 44100 * 3, 1, 44100, false);
        var second = AudioClip.Create("second", 44100 * 3, 1, 44100, false);
        float early = -1, late = -1;

        // Both clips start at time 0. The callbacks fall at 3 − 1 = 2 s and 3 + 0.5 = 3.5 s. A
        // later PlayClip changes the line but cancels neither earlier callback, and a call without
        // a callback just replaces the clip.
        stage.PlayClip(first, () => early = Time.time, -1f);
        stage.PlayClip(second, () => late = Time.time, 0.5f);
        stage.PlayClip(first);
        EngineLoop.Run(4);

        // Checked to one decimal place, which allows for frame timing.
        Assert.Equal(2f, early, 1);
        Assert.Equal(3.5f, late, 1);
        Assert.Same(first, scene.treeAudio.clip);
    }

    [Fact]
    public void AnObjectInBothStageListsEndsEnabledAndActive()
    {
        var scene = TutorialScene.Build();
        var stage = scene.teleport;
        // The rake is in both lists and ends active, so enabling wins. The spade, listed only for
        // disabling, ends inactive. The teleporter still ends enabled.
        stage.disableObjectsForStage.Add(scene.rake.gameObject);
        stage.enableObjectsForStage.Add(scene.rake.gameObject);
        stage.disableObjectsForStage.Add(scene.spade.gameObject);
        stage.disableScriptsForStage.Add(scene.teleporter);

        stage.StartStage();

        Assert.True(scene.rake.gameObject.activeSelf);
        Assert.False(scene.spade.gameObject.activeSelf);
        Assert.True(scene.teleporter.enabled);
    }

    [Fact]
    public void APlayerFacingTheTreeIsNotAskedToTurnAround()
    {
        var scene = TutorialScene.Build();
        // A yaw of 180° counts as facing the tree, so the turn-around line is skipped.
        scene.playerCamera.transform.localEulerAngles = new Vector3(0, 180, 0);
        var player = new Player(scene, _ => { });

        player.Run(10);

        Assert.Equal(new[] { "vWelcome", "vImTree", "vImportantInformation" }, player.lines);
    }

    [Fact]
    public void TheSystemButtonStepWaitsForFocusToBeLostThenRegained()
    {
        var scene = TutorialScene.Build();
        var player = new Player(scene, _ => { });
        // Invoke with no delay jumps straight to this step.
        scene.intro.Invoke("SystemButton_Show", 0);
        player.Run(1);

        // Regaining focus without losing it first does not count.
        SteamVR_Events.InputFocus.Send(true);
        player.Run(4);
        Assert.DoesNotContain("vWelcomeBack", player.lines);

        // Two loss-and-regain cycles still give the welcome-back line only once.
        SteamVR_Events.InputFocus.Send(false);
        SteamVR_Events.InputFocus.Send(true);
        SteamVR_Events.InputFocus.Send(false);
        SteamVR_Events.InputFocus.Send(true);
        player.Run(1);
        Assert.Single(player.lines, "vWelcomeBack");
    }

    [Fact]
    public void TheTeleportStageNeedsTwoTeleportsAndTheGlovesStageBothGloves()
    {
        var scene = TutorialScene.Build();
        var player = new Player(scene, _ => { });
        scene.manager.StartStage_Teleport();
        player.Run(4);
        // The first teleport moves the play area but is not enough. vOverThere needs a second one.
        scene.teleporter.Teleport(new VRTK.DestinationMarkerEventArgs { destinationPosition = new Vector3(2, 0, 0) });
        player.Run(4);
        Assert.Equal(new Vector3(2, 0, 0), scene.playArea.transform.position);
        Assert.DoesNotContain("vOverThere", player.lines);

        scene.teleporter.Teleport(new VRTK.DestinationMarkerEventArgs());
        player.Run(4.5f);
        Assert.Contains("vOverThere", player.lines);

        // Using the right glove twice counts as one glove. The left one is still needed.
        scene.rightGlove.interactable.StartUsing(scene.right.alias);
        scene.rightGlove.interactable.StartUsing(scene.right.alias);
        player.Run(4);
        Assert.DoesNotContain("vGlovesSplendid", player.lines);
        scene.leftGlove.interactable.StartUsing(scene.left.alias);
        player.Run(1);
        Assert.Contains("vGlovesSplendid", player.lines);
    }
}
