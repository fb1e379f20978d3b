using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Vuplex.WebView;
using Xunit;

namespace Tests
{
    public class AssetTests : SceneTest
    {
        /// <summary>
        /// The background is a child of the marker, and passing false keeps its local placement
        /// rather than its world one.
        /// </summary>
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
            // Frames 0 to 120 are the delay, during which the background stays fully transparent.
            // By frame 210 it is about halfway to white. By frame 330 it is white and the callback
            // has run exactly once.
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
            // At frame 180 the fade is under way, so turning the background off cuts it short. The
            // colour then stays short of white and completion is never reported.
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
        public void FlythroughPausedByItsTargetHoldsThenFinishesAtTheLastPoint()
        {
            var manager = new GameObject("Pegasus Manager").AddComponent<Pegasus.PegasusManager>();
            new GameObject("P0").transform.SetParent(manager.transform);
            // The position is set before parenting, and SetParent keeps world positions, so P1
            // stays at z = 10 under the manager.
            new GameObject("P1") { transform = { position = new Vector3(0, 0, 10) } }.transform.SetParent(manager.transform);
            var target = new GameObject("Boar", typeof(PegasusTarget)).GetComponent<PegasusTarget>();
            target.transform.SetParent(manager.transform);
            manager.m_target = target.gameObject;
            Frames(60);
            target.SetPaused(true);
            // While the target is paused its z must not move at all, so this is compared exactly.
            float z = manager.m_target.transform.position.z;
            Frames(60);
            Assert.Equal(z, manager.m_target.transform.position.z);
            target.SetPaused(false);
            Frames(90);
            Assert.Equal(Pegasus.PegasusConstants.FlythroughState.Finished, manager.m_currentState);
            // The final z must be within 3 decimal places of P1's z of 10.
            Assert.Equal(10f, manager.m_target.transform.position.z, 3);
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
