// Stand-in for the Unity engine (host): the frame loop that a scene's player would run. Each frame
// calls Start once, then FixedUpdate, moves falling rigidbodies and playing audio, calls Update,
// runs due Invoke calls and coroutines, and destroys what was destroyed during the frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        /// <summary>One frame, also the physics step.</summary>
        public const float FrameTime = 0.02f;
        const float Epsilon = 0.0001f;

        internal sealed class Invocation
        {
            internal MonoBehaviour owner;
            internal MethodInfo method;
            internal float due;
        }

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> toDestroy = new List<Object>();
        static readonly HashSet<Component> started = new HashSet<Component>();
        static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();
        static int frameCount;

        public static bool hasQuit { get; internal set; }

        /// <summary>Unloads the scene: every object is destroyed and the clock starts again.</summary>
        public static void Reset()
        {
            foreach (var go in objects)
                MarkDestroyed(go);
            objects.Clear();
            invokes.Clear();
            coroutines.Clear();
            toDestroy.Clear();
            started.Clear();
            frameCount = 0;
            Time.time = 0;
            hasQuit = false;
            Input.axes.Clear();
        }

        /// <summary>Runs frames until done() holds, the application quits or maxSeconds pass; returns done().</summary>
        public static bool RunUntil(Func<bool> done, float maxSeconds)
        {
            var end = Time.time + maxSeconds;
            while (!done() && !hasQuit && Time.time < end - Epsilon)
                Step();
            return done();
        }

        public static void Run(float seconds) => RunUntil(() => false, seconds);

        public static void Step()
        {
            frameCount++;
            // Every frame lasts exactly one physics step, so FixedUpdate runs once per frame; in
            // Unity frame time varies and FixedUpdate may run zero or several times.
            Time.time = frameCount * FrameTime;
            Time.deltaTime = FrameTime;

            var behaviours = objects.Where(o => o.activeInHierarchy && !o.destroyed)
                .SelectMany(o => o.components).ToList();
            var running = behaviours.OfType<Behaviour>().Where(b => b.enabled).ToList();

            // Only Start, FixedUpdate and Update are sent; unlike Unity, Awake, OnEnable,
            // LateUpdate and OnDestroy never are.
            foreach (var b in running.Where(b => started.Add(b)))
                Call(b, "Start");
            foreach (var b in running)
                Call(b, "FixedUpdate");
            foreach (var body in behaviours.OfType<Rigidbody>())
                body.Fall(FrameTime);
            foreach (var audio in running.OfType<AudioSource>())
                audio.Advance(FrameTime);
            foreach (var b in running)
                Call(b, "Update");

            foreach (var invocation in invokes.Where(i => i.due <= Time.time + Epsilon).ToList())
            {
                invokes.Remove(invocation);
                if (invocation.owner)
                    invocation.method.Invoke(invocation.owner, null);
            }
            foreach (var coroutine in coroutines.ToList())
            {
                if (!coroutine.owner || !coroutine.owner.gameObject.activeInHierarchy)
                    coroutines.Remove(coroutine);
                else if (coroutine.resumeAt <= Time.time + Epsilon)
                    Resume(coroutine);
                if (coroutine.done)
                    coroutines.Remove(coroutine);
            }

            foreach (var obj in toDestroy.ToList())
            {
                MarkDestroyed(obj);
                if (obj is GameObject go)
                {
                    go.transform.parent = null;
                    objects.Remove(go);
                }
                else if (obj is Component c)
                    c.gameObject.components.Remove(c);
            }
            toDestroy.Clear();
        }

        internal static void Resume(Coroutine coroutine)
        {
            if (!coroutine.routine.MoveNext())
            {
                coroutine.done = true;
                return;
            }
            // Anything else yielded, even another IEnumerator, waits one frame; Unity waits for a
            // yielded nested routine to finish.
            coroutine.resumeAt = coroutine.routine.Current is WaitForSeconds wait
                ? Time.time + wait.seconds
                : Time.time + FrameTime;
        }

        internal static void DestroyAtEndOfFrame(Object obj) => toDestroy.Add(obj);

        static void MarkDestroyed(Object obj)
        {
            obj.destroyed = true;
            if (obj is GameObject go)
            {
                foreach (var c in go.components)
                    c.destroyed = true;
                foreach (var child in go.transform.children.ToList())
                    MarkDestroyed(child.gameObject);
            }
        }

        static void Call(Component target, string message) => FindMethod(target.GetType(), message, 0)?.Invoke(target, null);

        /// <summary>An instance method of the type or its bases, of any visibility, by name and parameter count.</summary>
        internal static MethodInfo FindMethod(Type type, string name, int parameters)
        {
            if (methods.TryGetValue((type, name, parameters), out var found))
                return found;
            for (var t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == parameters);
            return methods[(type, name, parameters)] = found;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = EngineLoop.FrameTime;
    }

    public static class Input
    {
        internal static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out var value) ? value : 0f;

        /// <summary>Stand-in for the input device: sets the value GetAxis reads until set again.</summary>
        public static void SetAxis(string axisName, float value) => axes[axisName] = value;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine($"[log] {message}");
    }

    public static class Application
    {
        /// <summary>The stand-in always runs the scene in play mode.</summary>
        public static bool isPlaying => true;

        public static event Action quitting;

        /// <summary>Ends the frame loop.</summary>
        public static void Quit()
        {
            EngineLoop.hasQuit = true;
            quitting?.Invoke();
        }
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; }
        public static Material skybox { get; set; } = new Material("Skybox");
    }
}
