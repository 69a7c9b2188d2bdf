/*
 * Switches the scene between day and night presets. It covers the skydome texture offset, star
 * alpha, sun and moon positions, sun light intensity, rotation and shadow strength, ambient light,
 * and the skybox ground color. Instant mode sets every value directly. Otherwise each property is
 * tweened with a cubic ease in-out over transitionLength. The parameterless overloads can be
 * called by name through Invoke, as TutorialManager does.
 */
using System;
using DigitalRuby.Tween;
using UnityEngine;

public class SkyManager : MonoBehaviour
{
    public MeshRenderer skyDome;
    public MeshRenderer stars;

    public Transform moon;
    public Transform sun;

    public Vector3 dayPosMoon;
    public Vector3 nightPosMoon;

    public Vector3 dayPosSun;
    public Vector3 nightPosSun;

    public Light sunLight;
    public float dayIntensity;
    public float nightIntensity;
    public Vector3 dayRotation;
    public Vector3 sunDownRotation;
    public Vector3 nightRotation;
    public float dayShadowStrength;
    public float nightShadowStrength;

    public Color dayAmbientColor;
    public Color nightAmbientColor;


    public float daySkyOffset;
    public float nightSkyOffset = 0.5f;

    public Color daySkyboxColor;
    public Color nightSkyboxColor;

    public float transitionLength = 2.0f;
    private Func<float, float> easingFunction = TweenScaleFunctions.CubicEaseInOut;

    public void TransitionToDay()
    {
        TransitionToDay(false);
    }

    public void TransitionToNight()
    {
        TransitionToNight(false);
    }

    public void TransitionToDay(bool instant)
    {
        if (instant)
        {
            // Reading material outside play mode creates an instance, so in edit mode
            // sharedMaterial is changed instead, which alters the asset itself.
            if (Application.isPlaying)
            {
                skyDome.material.mainTextureOffset = new Vector2(daySkyOffset, skyDome.material.mainTextureOffset.y);
                // Star alpha 0 hides the stars by day.
                stars.material.color = new Color(stars.material.color.r, stars.material.color.g, stars.material.color.b, 0);
            }
            else
            {
                skyDome.sharedMaterial.mainTextureOffset = new Vector2(daySkyOffset, skyDome.sharedMaterial.mainTextureOffset.y);
                stars.sharedMaterial.color = new Color(stars.sharedMaterial.color.r, stars.sharedMaterial.color.g, stars.sharedMaterial.color.b, 0);
            }

            moon.localPosition = dayPosMoon;
            sun.localPosition = dayPosSun;
            sunLight.intensity = dayIntensity;
            sunLight.transform.localEulerAngles = dayRotation;
            sunLight.shadowStrength = dayShadowStrength;
            RenderSettings.ambientLight = dayAmbientColor;
            RenderSettings.skybox.SetColor("_GroundColor", daySkyboxColor);


        }
        else
        {
            // Each tween starts from the night preset, not from the current value. Calling this
            // while the scene is already day therefore jumps to night values first.
            skyDome.gameObject.Tween("domeToDay", nightSkyOffset, daySkyOffset, transitionLength, easingFunction, (t) =>
            {
                skyDome.material.mainTextureOffset = new Vector2(t.CurrentValue, skyDome.material.mainTextureOffset.y);

            });

            stars.gameObject.Tween("starsToDay", 1, 0, transitionLength, easingFunction, (t) =>
            {
                stars.material.color = new Color(stars.material.color.r, stars.material.color.g, stars.material.color.b, t.CurrentValue);

            });

            // The moon moves first for half the length, and the sun starts only when the moon
            // finishes. With transitionLength 2, each takes 1 second.
            moon.gameObject.Tween("moonToDay", nightPosMoon, dayPosMoon, transitionLength/2, easingFunction, (t) =>
            {
                moon.localPosition = t.CurrentValue;
            }, (t) => {
                sun.gameObject.Tween("sunToDay", nightPosSun, dayPosSun, transitionLength/2, easingFunction, (f) =>
                {
                    sun.localPosition = f.CurrentValue;
                }, null);
                });

            sunLight.gameObject.Tween("sunLightToDay", nightIntensity, dayIntensity, transitionLength, easingFunction, (t) =>
            {
                sunLight.intensity = t.CurrentValue;

            });

            // The light turns through sunDownRotation in two halves. Its rotation is tweened as
            // quaternions, so each half follows the shortest path between poses.
            sunLight.gameObject.Tween("sunLightAngleToDown", Quaternion.Euler(nightRotation), Quaternion.Euler(sunDownRotation), transitionLength/2, easingFunction, (t) =>
            {
                sunLight.transform.localRotation = t.CurrentValue;
            }, (t) =>
            {
                sunLight.gameObject.Tween("sunLightAngleToDay", Quaternion.Euler(sunDownRotation), Quaternion.Euler(dayRotation), transitionLength/2, easingFunction, (f) =>
                {
                    sunLight.transform.localRotation = f.CurrentValue;
                }, null);
            });

            sunLight.gameObject.Tween("shadowStrengthToDay", nightShadowStrength, dayShadowStrength, transitionLength, easingFunction, (t) =>
            {
                sunLight.shadowStrength = t.CurrentValue;
            });

            gameObject.Tween("ambientLightToDay", nightAmbientColor, dayAmbientColor, transitionLength, easingFunction, (t) =>
            {
                RenderSettings.ambientLight = t.CurrentValue;
            });

            gameObject.Tween("groundColorToDay", nightSkyboxColor, daySkyboxColor, transitionLength, easingFunction, (t) =>
            {
                RenderSettings.skybox.SetColor("_GroundColor", t.CurrentValue);
            }); 

        }
    }

    public void TransitionToNight(bool instant)
    {
        if (instant)
        {
            if (Application.isPlaying)
            {
                skyDome.material.mainTextureOffset = new Vector2(nightSkyOffset, skyDome.material.mainTextureOffset.y);
                // Star alpha 1 shows the stars fully at night.
                stars.material.color = new Color(stars.material.color.r, stars.material.color.g, stars.material.color.b, 1);
            }
            else
            {
                skyDome.sharedMaterial.mainTextureOffset = new Vector2(nightSkyOffset, skyDome.sharedMaterial.mainTextureOffset.y);
                stars.sharedMaterial.color = new Color(stars.sharedMaterial.color.r, stars.sharedMaterial.color.g, stars.sharedMaterial.color.b, 1);
            }

            moon.localPosition = nightPosMoon;
            sun.localPosition = nightPosSun;
            sunLight.intensity = nightIntensity;
            sunLight.transform.localEulerAngles = nightRotation;
            sunLight.shadowStrength = nightShadowStrength;
            RenderSettings.ambientLight = nightAmbientColor;
            RenderSettings.skybox.SetColor("_GroundColor", nightSkyboxColor);

        }
        else
        {
            // This mirrors the day transition, with every tween starting from the day preset.
            skyDome.gameObject.Tween("domeToNight", daySkyOffset, nightSkyOffset, transitionLength, easingFunction, (t) =>
            {
                skyDome.material.mainTextureOffset = new Vector2(t.CurrentValue, skyDome.material.mainTextureOffset.y);

            });

            stars.gameObject.Tween("starsToNight", 0, 1, transitionLength, easingFunction, (t) =>
            {
                stars.material.color = new Color(stars.material.color.r, stars.material.color.g, stars.material.color.b, t.CurrentValue);

            });

            // The moon again goes first and the sun follows on completion, for a total of
            // transitionLength.
            moon.gameObject.Tween("moonToNight", dayPosMoon, nightPosMoon, transitionLength/2, easingFunction, (t) =>
            {
                moon.localPosition = t.CurrentValue;
            }, (t) => {
                sun.gameObject.Tween("sunToNight", dayPosSun, nightPosSun, transitionLength/2, easingFunction, (f) =>
                {
                    sun.localPosition = f.CurrentValue;
                }, null);
            });

            sunLight.gameObject.Tween("sunLightToNight", dayIntensity, nightIntensity, transitionLength, easingFunction, (t) =>
            {
                sunLight.intensity = t.CurrentValue;

            });

            // The light passes through sunDownRotation on its way to the night angle.
            sunLight.gameObject.Tween("sunLightAngleToDown", Quaternion.Euler(dayRotation), Quaternion.Euler(sunDownRotation), transitionLength/2, easingFunction, (t) =>
            {
                sunLight.transform.localRotation = t.CurrentValue;
            }, (t) =>
            {
                sunLight.gameObject.Tween("sunLightAngleToNight", Quaternion.Euler(sunDownRotation), Quaternion.Euler(nightRotation), transitionLength/2, easingFunction, (f) =>
                {
                    sunLight.transform.localRotation = f.CurrentValue;
                }, null);
            });

            sunLight.gameObject.Tween("shadowStrengthToNight", dayShadowStrength, nightShadowStrength, transitionLength, easingFunction, (t) =>
            {
                sunLight.shadowStrength = t.CurrentValue;
            });

            gameObject.Tween("ambientLightToNight", dayAmbientColor, nightAmbientColor, transitionLength, easingFunction, (t) =>
            {
                RenderSettings.ambientLight = t.CurrentValue;
            });

            gameObject.Tween("groundColorToNight", daySkyboxColor, nightSkyboxColor, transitionLength, easingFunction, (t) =>
            {
                RenderSettings.skybox.SetColor("_GroundColor", t.CurrentValue);
            }); 

        }
    }
}
