// Stand-in for DOTween's static class (DG.Tweening.DOTween) and its settings and shortcut
// extensions. The running tweens are stepped by a hidden "[DOTween]" object's Update, as the
// package does it; destroying that object (EngineLoop.Reset) drops them.
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public static class DOTween
    {
        private static readonly List<Tween> running = new List<Tween>();
        private static Runner runner;

        public static Sequence Sequence() => Add(new Sequence());

        /// <summary>Kills the running tweens of this target without calling OnComplete.</summary>
        public static void Kill(object target) => KillTarget(target, false);

        internal static void KillTarget(object target, bool complete)
        {
            foreach (var tween in running.ToArray())
            {
                if (tween.killed || !Equals(tween.target, target)) continue;
                if (complete && tween is Tweener tweener)
                {
                    tweener.Finish();
                    tween.onComplete?.Invoke();
                }
                tween.Kill();
            }
        }

        internal static T Add<T>(T tween) where T : Tween
        {
            if (runner == null) runner = new GameObject("[DOTween]").AddComponent<Runner>();
            running.Add(tween);
            return tween;
        }

        // A tween appended to a sequence is run by the sequence.
        internal static void Adopt(Sequence sequence, Tween tween)
        {
            running.Remove(tween);
            sequence.Add(tween);
        }

        private static void StepAll(float dt)
        {
            foreach (var tween in running.ToArray())
            {
                if (!tween.killed && tween.Orphaned()) tween.Kill();
                if (tween.killed)
                {
                    running.Remove(tween);
                    continue;
                }
                if (tween.paused || !tween.Step(dt) || tween.killed) continue;
                tween.killed = true;
                running.Remove(tween);
                tween.onComplete?.Invoke();
            }
        }

        private sealed class Runner : MonoBehaviour
        {
            private void Update() => StepAll(Time.deltaTime);

            private void OnDestroy() => running.Clear();
        }
    }

    public static class TweenSettingsExtensions
    {
        /// <summary>Sets the callback for the end of the tween, replacing any earlier one.</summary>
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            t.onComplete = action;
            return t;
        }

        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            t.linear = ease == Ease.Linear;
            return t;
        }

        public static T SetDelay<T>(this T t, float delay) where T : Tween
        {
            t.delay = delay;
            return t;
        }

        /// <summary>Kills the tween when the object is disabled or destroyed.</summary>
        public static T SetLink<T>(this T t, GameObject gameObject, LinkBehaviour behaviour) where T : Tween
        {
            t.link = gameObject;
            return t;
        }

        public static Sequence Append(this Sequence s, Tween t)
        {
            DOTween.Adopt(s, t);
            return s;
        }
    }
}
