using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Vuplex.WebView;
using Xunit;

namespace Tests
{
    public class AssetTests : SceneTest
    {
        private static (ArrowMarker marker, Image background) Marker()
        {
            var marker = new GameObject("ArrowMarker").AddComponent<ArrowMarker>();
            var background = new GameObject("Background", typeof(RectTransform), typeof(Image));
            background.transform.SetParent(marker.transform, false);
            return (marker, background.GetComponent<Image>());
        }

        [Fact]
        public void MarkerFadesToWhiteAfterItsDelayAndReportsCompletionOnce()
        {
            var (marker, background) = Marker();
            int completed = 0;
            marker.SetAnimationCompletedCallback(() => completed++);
            Frames(120);
            Assert.Equal(0f, background.color.a);
            Frames(90);
            Assert.InRange(background.color.r, 0.4f, 0.6f);
            Frames(120);
            Assert.Equal(Color.white, background.color);
            Assert.Equal(1, completed);
        }

        [Fact]
        public void DisabledMarkerBackgroundStopsTheFadeWithoutCompletion()
        {
            var (marker, background) = Marker();
            int completed = 0;
            marker.SetAnimationCompletedCallback(() => completed++);
            Frames(180);
            background.gameObject.SetActive(false);
            Frames(240);
            Assert.Equal(0, completed);
            Assert.True(background.color.r < 1f);
        }

        [Fact]
        public void TweenRunsOnScaledTimeAndCallsOnlyTheLastOnComplete()
        {
            var target = new GameObject("Target").transform;
            string called = "";
            var tween = target.DOMove(new Vector3(10, 0, 0), 1f).SetEase(Ease.Linear).OnComplete(() => called += "first");
            tween.timeScale *= 2f;
            tween.OnComplete(() => called += "last");
            Frames(15);
            Assert.Equal(5f, target.position.x, 2);
            Frames(16);
            Assert.Equal(new Vector3(10, 0, 0), target.position);
            Assert.Equal("last", called);

            var killed = target.DOScale(Vector3.zero, 0.5f).OnComplete(() => called += "killed");
            Frames(10);
            killed.Kill();
            Frames(60);
            Assert.Equal("last", called);
            Assert.True(target.localScale.x > 0f);
        }

        [Fact]
        public void ConnectionOverlayHidesOnceThePageHasLoaded()
        {
            new GameObject("WebView", typeof(CanvasWebViewPrefab));
            var watcher = new GameObject("Watcher").AddComponent<InitialConnectionWatcher>();
            var overlay = new GameObject("WhiteBackground");
            overlay.transform.SetParent(watcher.transform);
            Frames(2);
            Assert.False(overlay.activeSelf);
        }
    }
}
