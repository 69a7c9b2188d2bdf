// Working replacement of the hand model's animation script: it holds the hand's animator and the
// names of the pose triggers (idle, large grab, fist, point) that GlovedController sets on it.
using UnityEngine;

public class handanimations : MonoBehaviour
{
    public Animator Anim;

    public string Idle1 = "Idle1";
    public string GrabLarge1 = "GrabLarge1";
    public string Fist1 = "Fist1";
    public string Point1 = "Point1";
}
