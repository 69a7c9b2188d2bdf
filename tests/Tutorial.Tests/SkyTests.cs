using UnityEngine;
using Xunit;

public class SkyTests
{
    /// <summary>
    /// Positions and directions come out of float arithmetic, so they are compared by the length of
    /// their difference, within 0.001.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, $"{expected} != {actual}");

    [Fact]
    public void TheSceneOpensAtNightAndTurnsToDayOverTheTransition()
    {
        var scene = TutorialScene.Build();
        var sky = scene.sky;

        EngineLoop.Run(1);
        Assert.Equal(sky.nightAmbientColor, RenderSettings.ambientLight);
        Assert.Equal(sky.nightIntensity, sky.sunLight.intensity);
        Assert.Equal(1f, sky.stars.material.color.a);

        // At 3.1 s in, the moon has already reached its day position. The sun is still moving, and
        // its intensity sits at least 0.05 inside the night-to-day range.
        EngineLoop.Run(2.1f);
        Assert.InRange(sky.sunLight.intensity, sky.nightIntensity + 0.05f, sky.dayIntensity - 0.05f);
        Near(sky.dayPosMoon, sky.moon.localPosition);
        Assert.NotEqual(sky.dayPosSun, sky.sun.localPosition);

        // By 4.2 s in, every day value has been reached.
        EngineLoop.Run(1.1f);
        Assert.Equal(sky.dayAmbientColor, RenderSettings.ambientLight);
        Assert.Equal(sky.daySkyboxColor, RenderSettings.skybox.GetColor("_GroundColor"));
        Assert.Equal(sky.dayIntensity, sky.sunLight.intensity);
        Assert.Equal(sky.dayShadowStrength, sky.sunLight.shadowStrength);
        Near(sky.dayPosSun, sky.sun.localPosition);
        Assert.Equal(0f, sky.stars.material.color.a);
        Assert.Equal(sky.daySkyOffset, sky.skyDome.material.mainTextureOffset.x);
        // Forward vectors are compared instead of rotations, because one direction can be written
        // as several Euler or quaternion values.
        Near(Quaternion.Euler(sky.dayRotation) * Vector3.forward, sky.sunLight.transform.forward);
    }

    [Fact]
    public void AnInstantTransitionSetsEverythingAtOnce()
    {
        var scene = TutorialScene.Build();
        var sky = scene.sky;

        sky.TransitionToDay(true);

        Assert.Equal(sky.dayAmbientColor, RenderSettings.ambientLight);
        Near(sky.dayPosMoon, sky.moon.localPosition);
        Assert.Equal(sky.dayIntensity, sky.sunLight.intensity);
        Assert.Equal(0f, sky.stars.material.color.a);
        Near(Quaternion.Euler(sky.dayRotation) * Vector3.forward, sky.sunLight.transform.forward);
    }

    [Fact]
    public void NightFallsThroughTheSunDownAngle()
    {
        var scene = TutorialScene.Build();
        var sky = scene.sky;
        scene.manager.enabled = false;
        sky.TransitionToDay(true);

        sky.TransitionToNight();
        // Half the transition plus 0.03 s is where the sun points along sunDownRotation. The
        // second run, with 0.1 s to spare, completes the fall to night.
        EngineLoop.Run(sky.transitionLength / 2 + 0.03f);
        var half = sky.sunLight.transform.forward;
        EngineLoop.Run(sky.transitionLength / 2 + 0.1f);

        Near(Quaternion.Euler(sky.sunDownRotation) * Vector3.forward, half);
        Assert.Equal(sky.nightAmbientColor, RenderSettings.ambientLight);
        Near(sky.nightPosSun, sky.sun.localPosition);
        Assert.Equal(1f, sky.stars.material.color.a);
        Near(Quaternion.Euler(sky.nightRotation) * Vector3.forward, sky.sunLight.transform.forward);
    }
}
