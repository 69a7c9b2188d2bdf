// Stand-in for the SteamVR plugin (host): the chaperone, the input focus event and the view fade.
// No headset: the chaperone keeps whether its bounds are forced visible, the fade keeps its colour.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace Valve.VR
{
    public static class OpenVR
    {
        public static CVRChaperone Chaperone { get; } = new CVRChaperone();
    }

    public class CVRChaperone
    {
        bool forced;

        public void ForceBoundsVisible(bool bForce) => forced = bForce;
        public bool AreBoundsVisible() => forced;
    }
}

public static class SteamVR_Events
{
    public class Event<T>
    {
        readonly List<UnityAction<T>> listeners = new List<UnityAction<T>>();

        public void Listen(UnityAction<T> action) => listeners.Add(action);
        public void RemoveListener(UnityAction<T> action) => listeners.Remove(action);

        public void Send(T arg0)
        {
            foreach (var listener in listeners.ToList())
                listener(arg0);
        }
    }

    /// <summary>Sent false when the system dashboard takes the input focus, true when it comes back.</summary>
    public static readonly Event<bool> InputFocus = new Event<bool>();
}

/// <summary>Fades the view to a colour over a duration.</summary>
public static class SteamVR_Fade
{
    static Color from = Color.clear, to = Color.clear;
    static float start, duration;

    public static void Start(Color newColor, float duration, bool fadeOverlay = false)
    {
        from = color;
        to = newColor;
        start = Time.time;
        SteamVR_Fade.duration = duration;
    }

    /// <summary>The colour laid over the view now.</summary>
    public static Color color => duration <= 0 ? to : Color.Lerp(from, to, (Time.time - start) / duration);
}
