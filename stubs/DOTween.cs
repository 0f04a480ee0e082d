// Stand-in for DOTween, written for this project: tweens over a value, a position or a rotation,
// sequences of them, and delayed calls. Each advances once a frame in the Update phase, before the
// coroutines, on scaled time unless SetUpdate(true) asks for unscaled time (a delayed call ignores
// the time scale unless told otherwise), follows its ease curve, and completes exactly once; a
// tween linked to an object dies with it. A tween given no ease runs on OutQuad, a sequence
// linearly.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public delegate T DOGetter<out T>();

    public delegate void DOSetter<in T>(T pNewValue);

    /// <summary>
    /// Only six eases exist here, while DOTween's Ease has many more, so any other curve cannot be
    /// chosen in this stub.
    /// </summary>
    public enum Ease
    {
        Linear,
        InQuad,
        OutQuad,
        InOutSine,
        OutBack,
        InBack,
    }

    public enum LinkBehaviour
    {
        KillOnDestroy,
    }

    public abstract class Tween
    {
        private const float BackOvershoot = 1.70158f;

        internal float duration;
        internal float elapsed;
        internal Ease ease = Ease.Linear;
        internal bool unscaled;
        internal bool active = true;
        internal bool complete;
        internal bool linked;
        internal GameObject link;
        internal object owner;
        internal TweenCallback onComplete;
        internal TweenCallback delayedCall;
        private bool started;

        public void Kill(bool complete = false)
        {
            if (!active)
                return;
            if (complete)
                Goto(duration);
            active = false;
        }

        internal void Goto(float time)
        {
            elapsed = Math.Clamp(time, 0f, duration);
            if (!started)
            {
                started = true;
                Begin();
            }

            Render(duration > 0f ? Eased(elapsed / duration) : 1f);
            if (elapsed < duration || complete)
                return;

            complete = true;
            active = false;
            World.Safely(() => delayedCall?.Invoke());
            World.Safely(() => onComplete?.Invoke());
        }

        internal virtual void Begin()
        {
        }

        internal abstract void Render(float progress);

        private float Eased(float t)
        {
            switch (ease)
            {
                case Ease.InQuad:
                    return t * t;
                case Ease.OutQuad:
                    return t * (2f - t);
                case Ease.InOutSine:
                    return (1f - (float)Math.Cos(Math.PI * t)) / 2f;
                case Ease.OutBack:
                    float u = t - 1f;
                    return 1f + (BackOvershoot + 1f) * u * u * u + BackOvershoot * u * u;
                case Ease.InBack:
                    return (BackOvershoot + 1f) * t * t * t - BackOvershoot * t * t;
                default:
                    return t;
            }
        }
    }

    public class Tweener : Tween
    {
        private readonly Action begin;
        private readonly Action<float> render;

        internal Tweener(float duration, Action begin, Action<float> render)
        {
            this.duration = duration;
            ease = Ease.OutQuad;
            this.begin = begin;
            this.render = render;
        }

        internal override void Begin() => begin?.Invoke();

        internal override void Render(float progress) => render?.Invoke(progress);
    }

    /// <summary>
    /// Plays its tweens on one timeline: Append places a tween after everything so far, Join
    /// beside the last appended one, AppendInterval leaves a gap.
    /// </summary>
    public sealed class Sequence : Tween
    {
        private readonly List<(float start, Tween tween)> steps = new List<(float start, Tween tween)>();
        private float lastStart;

        public Sequence Append(Tween tween)
        {
            lastStart = duration;
            return Join(tween);
        }

        public Sequence Join(Tween tween)
        {
            DOTween.running.Remove(tween);
            steps.Add((lastStart, tween));
            duration = Math.Max(duration, lastStart + tween.duration);
            return this;
        }

        public Sequence AppendInterval(float interval)
        {
            duration += interval;
            return this;
        }

        internal override void Render(float progress)
        {
            float time = progress * duration;
            foreach ((float start, Tween tween) in steps)
            {
                if (time >= start && !tween.complete)
                    tween.Goto(time - start);
            }
        }
    }

    public static class DOTween
    {
        internal static readonly List<Tween> running = new List<Tween>();

        public static Sequence Sequence() => Track(new Sequence());

        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
        {
            float from = 0f;
            return Track(new Tweener(duration, () => from = getter(), progress => setter(from + (endValue - from) * progress)));
        }

        internal static T Track<T>(T tween) where T : Tween
        {
            running.Add(tween);
            return tween;
        }

        internal static void Advance()
        {
            foreach (Tween tween in running.ToArray())
            {
                if (tween.linked && tween.link == null)
                    tween.Kill();
                if (tween.active)
                    tween.Goto(tween.elapsed + (tween.unscaled ? Time.unscaledDeltaTime : Time.deltaTime));
            }
            running.RemoveAll(tween => !tween.active);
        }

        internal static void Forget() => running.Clear();
    }

    public static class DOVirtual
    {
        public static Tween DelayedCall(float delay, TweenCallback callback, bool ignoreTimeScale = true) =>
            DOTween.Track(new Tweener(delay, null, null) { delayedCall = callback, unscaled = ignoreTimeScale });
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            t.ease = ease;
            return t;
        }

        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween
        {
            t.unscaled = isIndependentUpdate;
            return t;
        }

        /// <summary>
        /// The behaviour argument is ignored, so a linked tween is always killed when its object is
        /// destroyed. Real DOTween honours the other LinkBehaviour values, such as pausing or
        /// completing on disable.
        /// </summary>
        public static T SetLink<T>(this T t, GameObject gameObject, LinkBehaviour behaviour) where T : Tween
        {
            t.linked = true;
            t.link = gameObject;
            return t;
        }

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            t.onComplete = action;
            return t;
        }
    }

    public static class TweenExtensions
    {
        public static YieldInstruction WaitForCompletion(this Tween t) => new Until(() => !t.active || t.complete);
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration)
        {
            Vector3 from = default;
            return DOTween.Track(new Tweener(duration, () => from = target.position, progress => target.position = from * (1f - progress) + endValue * progress) { owner = target });
        }

        /// <summary>
        /// The Euler angles are interpolated straight, so a turn from 350 to 10 degrees goes the
        /// long way round. DOTween's default RotateMode.Fast takes the shortest path.
        /// </summary>
        public static Tweener DOLocalRotate(this Transform target, Vector3 endValue, float duration)
        {
            Vector3 from = default;
            return DOTween.Track(new Tweener(duration, () => from = target.localEulerAngles, progress => target.localEulerAngles = from * (1f - progress) + endValue * progress) { owner = target });
        }

        /// <summary>
        /// Kills the running tweens made on this target (DOMove, DOLocalRotate); returns how many.
        /// </summary>
        public static int DOKill(this Component target, bool complete = false)
        {
            Tween[] killed = DOTween.running.Where(tween => tween.active && ReferenceEquals(tween.owner, target)).ToArray();
            foreach (Tween tween in killed)
                tween.Kill(complete);
            return killed.Length;
        }
    }
}
