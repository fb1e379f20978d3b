// Stand-in for DOTween (DG.Tweening): tweens that advance every frame on the engine's scaled
// time, each multiplied by its own timeScale. A tween takes its start value when it starts (after
// its delay). Without SetEase it eases out (quadratically). OnComplete replaces the earlier
// callback; Kill stops a tween without calling it.
using System;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public enum Ease { Linear }

    public enum LinkBehaviour { KillOnDisable }

    public abstract class Tween
    {
        public float timeScale = 1f;

        internal object target;
        internal float duration;
        internal float delay;
        internal float elapsed;
        internal bool linear;
        internal bool paused;
        internal bool killed;
        internal bool started;
        internal TweenCallback onComplete;
        internal UnityEngine.GameObject link;

        public void Kill() => killed = true;

        public void Pause() => paused = true;

        public void Play() => paused = false;

        // Advances by dt seconds of scaled time; true once the tween has reached its end.
        internal bool Step(float dt)
        {
            dt *= timeScale;
            if (delay > 0f)
            {
                delay -= dt;
                if (delay > 0f) return false;
                dt = -delay;
                delay = 0f;
            }
            if (!started)
            {
                started = true;
                Begin();
            }
            return Advance(dt);
        }

        internal abstract void Begin();

        internal abstract bool Advance(float dt);

        // The tween lives only while its target and linked object do.
        internal bool Orphaned()
        {
            if (target is UnityEngine.Object o && o == null) return true;
            return !ReferenceEquals(link, null) && (link == null || !link.activeInHierarchy);
        }
    }

    /// <summary>A tween of one value from where it is when it starts to an end value.</summary>
    public class Tweener : Tween
    {
        private readonly Action begin;
        private readonly Action<float> apply;

        internal Tweener(object target, float duration, Action begin, Action<float> apply)
        {
            this.target = target;
            this.duration = duration;
            this.begin = begin;
            this.apply = apply;
        }

        internal override void Begin() => begin();

        internal override bool Advance(float dt)
        {
            elapsed += dt;
            float t = duration <= 0f ? 1f : Math.Min(1f, elapsed / duration);
            apply(linear ? t : 1f - (1f - t) * (1f - t));
            return t >= 1f;
        }

        internal void Finish()
        {
            if (!started) Begin();
            apply(1f);
        }
    }

    /// <summary>Tweens played one after the other.</summary>
    public sealed class Sequence : Tween
    {
        private readonly System.Collections.Generic.List<Tween> items = new System.Collections.Generic.List<Tween>();
        private int current;

        internal void Add(Tween tween) => items.Add(tween);

        internal override void Begin() { }

        internal override bool Advance(float dt)
        {
            while (current < items.Count)
            {
                var item = items[current];
                if (item.killed || item.Orphaned()) return Abandon();
                if (!item.Step(dt)) return false;
                item.onComplete?.Invoke();
                current++;
                dt = 0f;
            }
            return true;
        }

        private bool Abandon()
        {
            killed = true;
            return false;
        }
    }
}
