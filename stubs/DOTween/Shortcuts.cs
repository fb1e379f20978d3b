// Stand-in for DOTween's shortcut extensions on Transform, Light and Image: each starts a tween
// of one property from its value when the tween starts.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration)
        {
            Vector3 start = default;
            return Start(target, duration, () => start = target.position, t => target.position = Vector3.Lerp(start, endValue, t));
        }

        public static Tweener DOMoveY(this Transform target, float endValue, float duration)
        {
            float start = 0f;
            return Start(target, duration, () => start = target.position.y, t =>
            {
                Vector3 p = target.position;
                target.position = new Vector3(p.x, start + (endValue - start) * t, p.z);
            });
        }

        /// <summary>Turns to the given world euler angles, each by the shorter way round.</summary>
        public static Tweener DORotate(this Transform target, Vector3 endValue, float duration)
        {
            Vector3 start = default, change = default;
            return Start(target, duration, () =>
            {
                start = target.eulerAngles;
                change = new Vector3(Turn(start.x, endValue.x), Turn(start.y, endValue.y), Turn(start.z, endValue.z));
            }, t => target.rotation = Quaternion.Euler(start + change * t));
        }

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
        {
            Vector3 start = default;
            return Start(target, duration, () => start = target.localScale, t => target.localScale = Vector3.Lerp(start, endValue, t));
        }

        public static Tweener DOColor(this Image target, Color endValue, float duration)
        {
            Color start = default;
            return Start(target, duration, () => start = target.color, t => target.color = Mix(start, endValue, t));
        }

        /// <summary>Kills this component's tweens; with complete, they jump to their end first.</summary>
        public static void DOKill(this Component target, bool complete = false) => DOTween.KillTarget(target, complete);

        private static Tweener Start(object target, float duration, Action begin, Action<float> apply)
        {
            return DOTween.Add(new Tweener(target, duration, begin, apply));
        }

        private static float Turn(float from, float to)
        {
            float d = (to - from) % 360f;
            if (d > 180f) d -= 360f;
            if (d < -180f) d += 360f;
            return d;
        }

        private static Color Mix(Color a, Color b, float t)
        {
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }
}
