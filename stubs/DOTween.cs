// Stand-in for DOTween: tweens that move a value to its end over a duration on the player's game
// clock and then call OnComplete. Only the shortcuts that the project's scripts call.
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public class Tweener
    {
        internal Action<Vector3> setter;
        internal Vector3 from, to;
        internal float duration, elapsed;
        internal TweenCallback onComplete;

        public Tweener OnComplete(TweenCallback action)
        {
            onComplete = action;
            return this;
        }
    }

    public static class DOTween
    {
        static readonly List<Tweener> tweens = new();

        /// <summary>Drops every tween without completing it.</summary>
        public static void KillAll() => tweens.Clear();

        internal static Tweener To(Vector3 from, Action<Vector3> setter, Vector3 to, float duration)
        {
            var tween = new Tweener { from = from, setter = setter, to = to, duration = duration };
            tweens.Add(tween);
            return tween;
        }

        internal static void Update(float deltaTime)
        {
            foreach (var tween in tweens.ToList().Where(tweens.Contains))
            {
                tween.elapsed += deltaTime;
                float progress = tween.duration > 0 ? tween.elapsed / tween.duration : 1;
                // Progress is a straight line. DOTween's default ease is OutQuad, so in-between
                // positions differ from the library's, though the end value is the same.
                tween.setter(progress >= 1 ? tween.to : Vector3.Lerp(tween.from, tween.to, progress));
                if (progress >= 1 && tweens.Remove(tween))
                    tween.onComplete?.Invoke();
            }
        }
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration) =>
            DOTween.To(target.position, v => target.position = v, endValue, duration);

        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration) =>
            DOTween.To(target.localPosition, v => target.localPosition = v, endValue, duration);

        public static Tweener DORotate(this Transform target, Vector3 endValue, float duration) =>
            DOTween.To(target.rotation.eulerAngles, v => target.rotation.eulerAngles = v, endValue, duration);

        public static Tweener DOSizeDelta(this RectTransform target, Vector2 endValue, float duration) =>
            DOTween.To(target.sizeDelta, v => target.sizeDelta = new Vector2(v.x, v.y), endValue, duration);
    }
}
