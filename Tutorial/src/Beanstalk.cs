/*
 * Grows the beanstalk in three stages by moving its transform upward. Water calls raise it until
 * it reaches smallEndY, then fertilizer calls raise it until mediumEndY, and then fast-grow calls
 * fill a counter. When the counter is full, a rumble event fires, the quake sound plays, and after
 * a delay the stalk is tweened up to giantEndY. Each stage is gated by the flag that the previous
 * stage sets, so calls made out of order return without effect. Each growth event can fire at most
 * once, because its stage flag is set in the same step.
 */
using UnityEngine;
using System;
using DigitalRuby.Tween;

public class Beanstalk : MonoBehaviour
{
    public float smallEndY;

    private bool noMoreWater;
    public float smallSpeed = 0.05f;

    public float mediumEndY;

    private bool noMoreFertilizer;
    public float mediumSpeed = 0.1f;

    private float fastGrowGoal = 120f;
    private float fastGrowCurrent;
    private float fastGrowSpeed = 1f;

    public float giantEndY;
    public float giantGrowthTime = 5f;

    public float fadeAudioDuration = 1f;

    private bool noMoreFastGrow;
    private bool doGrowGiant = false;

    public GameObject dirtMound;
    public AudioSource quakeSound;

    /// <summary>
    /// Added to giantGrowthTime to schedule the sound fade; a negative value starts the fade before
    /// the growth tween ends.
    /// </summary>
    public float quakeSoundEndOffset = -.5f;

    public float beanstalkDelay = .5f;

    public event EventHandler GrewSmall;
    public event EventHandler GrewMedium;
    public event EventHandler RumbleStart;
    public event EventHandler GrewGiant;

    private void FixedUpdate()
    {
    }

    public void AddWater()
    {
        if(noMoreWater)
        {
            return;
        }

        // The clamp happens on the call after the stalk passes the limit. For example, from y 0.9
        // with smallEndY 1.0 and speed 0.05, the calls give 0.95, 1.0 (not greater than the
        // limit), then 1.05; the next call snaps it back to 1.0 and raises GrewSmall.
        if (transform.position.y > smallEndY)
        {
            noMoreWater = true;
            transform.position = new Vector3(transform.position.x, smallEndY, transform.position.z);
            if(GrewSmall != null)
            {
                GrewSmall(this, null);
            }
        }
        else
        {
            transform.position = new Vector3(transform.position.x, transform.position.y + smallSpeed, transform.position.z);
        }
    }

    public void AddFastGrow()
    {
        // Fast growth only counts once the fertilizer stage has finished.
        if (noMoreFastGrow || !noMoreFertilizer)
        {
            return;
        }

        // With the defaults, it takes 120 calls of 1 each to reach the goal of 120.
        fastGrowCurrent += fastGrowSpeed;

        if(fastGrowCurrent >= fastGrowGoal)
        {

            if (RumbleStart != null)
            {
                RumbleStart(this, null);
            }

            // The growth tween starts beanstalkDelay seconds after the rumble begins.
            Invoke("PerformGiantTween",beanstalkDelay);

            // Setting this flag makes later calls return, so the giant tween is scheduled only
            // once.
            noMoreFastGrow = true;
            quakeSound.Play();

            
        }
    }

    void PerformGiantTween()
    {
        HideDirtMound();

        // With the defaults, the fade starts at 5 + (-0.5) = 4.5 seconds, just before the tween
        // ends. The completion callback calls FadeOutSound again, this time starting from the
        // volume already reduced.
        Invoke("FadeOutSound",giantGrowthTime + quakeSoundEndOffset);

        gameObject.Tween("giant_growth", transform.position, new Vector3(transform.position.x, giantEndY, transform.position.z), giantGrowthTime, TweenScaleFunctions.QuadraticEaseOut, (t) =>
        {
            transform.position = t.CurrentValue;

        }, (c) =>
        {
            if (GrewGiant != null)
            {
                GrewGiant(this, null);
            }

            FadeOutSound();
        });
    }

    public void AddFertilizer()
    {
        // Fertilizer is ignored until the water stage has set noMoreWater.
        if (noMoreFertilizer || !noMoreWater)
        {
            return;
        }

        if (transform.position.y > mediumEndY)
        {
            noMoreFertilizer = true;
            transform.position = new Vector3(transform.position.x, mediumEndY, transform.position.z);

            if(GrewMedium != null)
            {
                GrewMedium(this, null);
            }
        }
        else
        {
            transform.position = new Vector3(transform.position.x, transform.position.y + mediumSpeed, transform.position.z);
        }
    }

    void HideDirtMound()
    {
        dirtMound.SetActive(false);
    }

    private void FadeOutSound()
    {        
        // Lowers the volume linearly from its current value to 0 over fadeAudioDuration.
        gameObject.Tween("beanstalk_fade", quakeSound.volume, 0f, fadeAudioDuration, TweenScaleFunctions.Linear, (t) =>
        {
            quakeSound.volume = t.CurrentValue;

        }, null);
    }


}
