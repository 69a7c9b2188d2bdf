// Stand-in for the Unity engine (host): the built-in components the scripts use. Nothing is drawn or
// heard; each keeps what is set on it, audio plays for its clip's length and a non-kinematic
// rigidbody falls to the ground plane at y = 0.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        internal Material(string name) { this.name = name; }

        internal Material(Material source)
        {
            name = source.name;
            colors = new Dictionary<string, Color>(source.colors);
            mainTextureOffset = source.mainTextureOffset;
        }

        public Vector2 mainTextureOffset { get; set; }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public void SetColor(string propertyName, Color value) => colors[propertyName] = value;
        public Color GetColor(string propertyName) => colors.TryGetValue(propertyName, out var c) ? c : Color.white;
    }

    public class Renderer : Component
    {
        Material shared, instance;

        public Material sharedMaterial
        {
            get => shared ?? (shared = new Material(gameObject.name));
            set { shared = value; instance = null; }
        }

        /// <summary>The first read makes this renderer's own copy of the shared material.</summary>
        public Material material
        {
            get => instance ?? (instance = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" });
            set => instance = value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1;
        public float shadowStrength { get; set; } = 1;
    }

    public class Camera : Behaviour { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool freezeRotation { get; set; }
        Vector3 velocity;

        internal void Fall(float dt)
        {
            // Nothing but the plane at y = 0 stops a fall, and a body already at or below it never
            // moves; Unity has no ground plane and stops bodies only on colliders.
            if (isKinematic || !useGravity || transform.position.y <= 0)
                return;
            velocity += new Vector3(0, -9.81f * dt, 0);
            var p = transform.position + velocity * dt;
            if (p.y <= 0)
            {
                p.y = 0;
                velocity = Vector3.zero;
            }
            transform.position = p;
        }
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public sealed class AudioClip : Object
    {
        public float length { get; private set; }

        /// <summary>A silent clip; its length is lengthSamples / frequency seconds.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = (float)lengthSamples / frequency };
    }

    public class AudioSource : Behaviour
    {
        bool playing;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1;
        /// <summary>Playback position in seconds.</summary>
        public float time { get; private set; }
        public bool isPlaying => playing;

        public void Play()
        {
            playing = clip != null;
            // Play always restarts from 0 s; Unity's AudioSource.time can also be set to seek,
            // which this stub keeps private.
            time = 0;
        }

        public void Stop()
        {
            playing = false;
            time = 0;
        }

        internal void Advance(float dt)
        {
            if (!playing)
                return;
            time += dt;
            if (time >= clip.length)
                Stop();
        }
    }

    public class Animator : Behaviour
    {
        /// <summary>The trigger set last: the state the animator goes to.</summary>
        public string lastTrigger { get; private set; }

        public void SetTrigger(string name) => lastTrigger = name;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public readonly string header;
        public HeaderAttribute(string header) => this.header = header;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddComponentMenu : Attribute
    {
        public AddComponentMenu(string menuName) { }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
}

namespace UnityEngine.UI
{
    /// <summary>The scripts import this namespace but use none of its types.</summary>
    internal static class Namespace { }
}
