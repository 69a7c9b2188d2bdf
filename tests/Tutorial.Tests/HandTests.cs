using UnityEngine;
using VRTK;
using Xunit;

public class HandTests
{
    /// <summary>The example's scene at the gloves stage with the right glove put on.</summary>
    static (TutorialScene scene, Animator pose, GlovedController hand) GloveOn()
    {
        var scene = TutorialScene.Build();
        scene.manager.StartStage_Gloves();
        // A step after each change lets the scene react before the next one.
        EngineLoop.Step();
        scene.rightGlove.interactable.StartUsing(scene.right.alias);
        EngineLoop.Step();
        // Unity names an instantiated copy with "(Clone)", so this finds the hand spawned on the
        // controller.
        var hand = scene.right.alias.transform.Find("GlovedHand(Clone)").GetComponent<GlovedController>();
        return (scene, hand.HandAnimations.Anim, hand);
    }

    [Fact]
    public void AGloveReplacesTheControllerModelWithAHandWhosePoseFollowsTheButtons()
    {
        var (scene, pose, hand) = GloveOn();
        var events = scene.right.events;

        Assert.False(scene.right.model.activeSelf);
        Assert.False(scene.right.alias.transform.Find("VRTK_ControllerCollidersContainer").gameObject.activeSelf);
        // The glove is destroyed once worn; Unity's bool test is false for a destroyed object, yet
        // its fields still read.
        Assert.False(scene.rightGlove);
        Assert.Equal(scene.rightGlove.renderModelPosition, hand.transform.localPosition);
        Assert.Same(hand.modelContainer, scene.right.actions.modelContainer);
        Assert.Equal("Idle1", pose.lastTrigger);

        events.OnGripPressed(default);
        Assert.Equal("Fist1", pose.lastTrigger);
        Assert.True(hand.fistCollider.enabled);
        // A fist turns grabbing off until the grip is released.
        Assert.False(scene.right.grab.enabled);
        events.OnGripReleased(default);
        Assert.Equal("Idle1", pose.lastTrigger);
        Assert.True(scene.right.grab.enabled);

        events.OnAliasPointerOn(default);
        Assert.Equal("Point1", pose.lastTrigger);
        events.OnAliasPointerOff(default);
        Assert.Equal("Idle1", pose.lastTrigger);

        scene.right.touch.ForceTouch(scene.ball.gameObject);
        Assert.Equal("GrabLarge1", pose.lastTrigger);
        scene.right.touch.ForceStopTouching();
        Assert.Equal("Idle1", pose.lastTrigger);
    }

    [Fact]
    public void APoseIsOnlyEnteredFromIdleAndAGrabHoldsThroughUntouch()
    {
        var (scene, pose, _) = GloveOn();
        var events = scene.right.events;

        events.OnAliasPointerOn(default);
        events.OnGripPressed(default);
        // A pose is only entered from idle: the grip pressed while pointing keeps the point.
        Assert.Equal("Point1", pose.lastTrigger);
        events.OnAliasPointerOff(default);

        scene.right.touch.ForceTouch(scene.ball.gameObject);
        scene.right.grab.AttemptGrab();
        scene.right.touch.ForceStopTouching();
        events.OnGripPressed(default);
        // A grab holds its pose after the touch ends, even with the grip pressed.
        Assert.Equal("GrabLarge1", pose.lastTrigger);

        scene.right.grab.ForceRelease();
        events.OnGripReleased(default);
        events.OnGripPressed(default);
        // Once released, the hand is back at idle, so the grip makes a fist again.
        Assert.Equal("Fist1", pose.lastTrigger);
    }

    [Fact]
    public void ReleasingAGrabThenLeavingTheObjectReturnsTheHandToIdle()
    {
        var (scene, pose, _) = GloveOn();

        scene.right.touch.ForceTouch(scene.ball.gameObject);
        scene.right.grab.AttemptGrab();
        scene.right.grab.ForceRelease();
        scene.right.touch.ForceStopTouching();

        Assert.Equal("Idle1", pose.lastTrigger);
    }

    [Fact]
    public void ADroppedObjectFalls()
    {
        var scene = TutorialScene.Build();
        EngineLoop.Step();
        // Grabbing is turned on by hand, since this scene is built without the gloves stage.
        scene.right.grab.enabled = true;
        scene.right.touch.ForceTouch(scene.ball.gameObject);
        scene.right.grab.AttemptGrab();
        EngineLoop.Run(0.5f);
        // While held, the ball stays at a height of 1.
        Assert.Equal(1f, scene.ball.transform.position.y);

        scene.right.grab.ForceRelease();
        EngineLoop.Run(0.2f);

        Assert.False(scene.ball.GetComponent<Rigidbody>().isKinematic);
        // Falling from 1 for 0.2 s at 9.81 m/s² drops about 0.5 × 9.81 × 0.04 ≈ 0.2, so it ends
        // near 0.8.
        Assert.InRange(scene.ball.transform.position.y, 0.5f, 0.9f);
    }

    [Fact]
    public void MouseLookTurnsTheCameraAndClampsThePitch()
    {
        var scene = TutorialScene.Build();
        var look = scene.playerCamera.GetComponent<MouseLook>();
        Input.SetAxis("Mouse X", 1);
        Input.SetAxis("Mouse Y", 1);

        EngineLoop.Run(0.1f);

        var angles = scene.playerCamera.transform.localEulerAngles;
        // 0.1 s makes five updates, each turning sensitivityX degrees per unit of Mouse X.
        Assert.Equal(5 * look.sensitivityX, angles.y, 2);
        // Upward pitch is clamped at maximumY; Euler angles run from 0 to 360, so it reads as 360
        // - maximumY.
        Assert.Equal(360 - look.maximumY, angles.x, 2);
    }
}
