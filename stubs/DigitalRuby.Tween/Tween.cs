// Working replacement of DigitalRuby.Tween: a tween moves a value from start to end over a duration,
// shaped by a scale function, calls progress each frame and completion at the end. A tween belongs
// to a game object and a key: a new tween with the same key on the same object stops the old one,
// and a tween dies with its object. A hidden runner object advances the tweens each frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DigitalRuby.Tween
{
    public static class TweenScaleFunctions
    {
        public static readonly Func<float, float> Linear = t => t;
        public static readonly Func<float, float> QuadraticEaseOut = t => t * (2 - t);
        public static readonly Func<float, float> CubicEaseOut = t => (t - 1) * (t - 1) * (t - 1) + 1;
        public static readonly Func<float, float> CubicEaseInOut = t => t < 0.5f ? 4 * t * t * t : 1 + 4 * (t - 1) * (t - 1) * (t - 1);
    }

    public interface ITween
    {
        object Key { get; }
        GameObject GameObject { get; }
        float CurrentProgress { get; }
        bool Update(float elapsed);
        void Stop();
    }

    public interface ITween<T> : ITween where T : struct
    {
        T StartValue { get; }
        T EndValue { get; }
        T CurrentValue { get; }
    }

    public class Tween<T> : ITween<T> where T : struct
    {
        readonly Func<T, T, float, T> lerp;
        Func<float, float> scaleFunc;
        Action<ITween<T>> progress, completion;
        float duration, currentTime;
        bool stopped;

        public Tween(Func<T, T, float, T> lerp) => this.lerp = lerp;

        public object Key { get; private set; }
        public GameObject GameObject { get; private set; }
        public T StartValue { get; private set; }
        public T EndValue { get; private set; }
        public T CurrentValue { get; private set; }
        public float CurrentProgress { get; private set; }

        public void Start(GameObject gameObject, object key, T start, T end, float duration, Func<float, float> scaleFunc,
            Action<ITween<T>> progress, Action<ITween<T>> completion)
        {
            GameObject = gameObject;
            Key = key;
            StartValue = CurrentValue = start;
            EndValue = end;
            this.duration = duration;
            this.scaleFunc = scaleFunc ?? TweenScaleFunctions.Linear;
            this.progress = progress;
            this.completion = completion;
        }

        /// <summary>Advances the tween; returns false once it has ended.</summary>
        public bool Update(float elapsed)
        {
            if (stopped)
                return false;
            currentTime += elapsed;
            CurrentProgress = duration <= 0 ? 1 : Mathf.Clamp01(currentTime / duration);
            // The last step lands on the end value itself.
            CurrentValue = CurrentProgress < 1 ? lerp(StartValue, EndValue, scaleFunc(CurrentProgress)) : EndValue;
            progress?.Invoke(this);
            if (CurrentProgress < 1)
                return true;
            stopped = true;
            completion?.Invoke(this);
            return false;
        }

        public void Stop() => stopped = true;
    }

    public static class TweenFactory
    {
        static readonly List<ITween> tweens = new List<ITween>();
        static TweenRunner runner;

        public static Tween<T> Tween<T>(GameObject gameObject, object key, T start, T end, float duration, Func<float, float> scaleFunc,
            Action<ITween<T>> progress, Action<ITween<T>> completion, Func<T, T, float, T> lerp) where T : struct
        {
            if (!runner)
            {
                tweens.Clear();
                runner = new GameObject("DigitalRuby.Tween").AddComponent<TweenRunner>();
            }
            foreach (var old in tweens.Where(t => t.GameObject == gameObject && Equals(t.Key, key)).ToList())
            {
                old.Stop();
                tweens.Remove(old);
            }
            var tween = new Tween<T>(lerp);
            tween.Start(gameObject, key, start, end, duration, scaleFunc, progress, completion);
            tweens.Add(tween);
            return tween;
        }

        internal static void Update(float elapsed)
        {
            foreach (var tween in tweens.ToList())
                if (!tween.GameObject || !tween.Update(elapsed))
                    tweens.Remove(tween);
        }
    }

    internal class TweenRunner : MonoBehaviour
    {
        void Update() => TweenFactory.Update(Time.deltaTime);
    }

    public static class GameObjectTweenExtensions
    {
        public static Tween<float> Tween(this GameObject obj, object key, float start, float end, float duration, Func<float, float> scaleFunc,
            Action<ITween<float>> progress, Action<ITween<float>> completion = null) =>
            TweenFactory.Tween(obj, key, start, end, duration, scaleFunc, progress, completion, (a, b, t) => a + (b - a) * t);

        public static Tween<Vector3> Tween(this GameObject obj, object key, Vector3 start, Vector3 end, float duration, Func<float, float> scaleFunc,
            Action<ITween<Vector3>> progress, Action<ITween<Vector3>> completion = null) =>
            TweenFactory.Tween(obj, key, start, end, duration, scaleFunc, progress, completion, Vector3.Lerp);

        public static Tween<Color> Tween(this GameObject obj, object key, Color start, Color end, float duration, Func<float, float> scaleFunc,
            Action<ITween<Color>> progress, Action<ITween<Color>> completion = null) =>
            TweenFactory.Tween(obj, key, start, end, duration, scaleFunc, progress, completion, Color.Lerp);

        public static Tween<Quaternion> Tween(this GameObject obj, object key, Quaternion start, Quaternion end, float duration, Func<float, float> scaleFunc,
            Action<ITween<Quaternion>> progress, Action<ITween<Quaternion>> completion = null) =>
            TweenFactory.Tween(obj, key, start, end, duration, scaleFunc, progress, completion, Quaternion.Lerp);
    }
}
