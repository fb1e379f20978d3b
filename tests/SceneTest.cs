using System;
using UnityEngine;
using Xunit;

// The engine stand-in holds one scene for the process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts each test on a fresh, empty scene and clears it afterwards.
    /// </summary>
    public abstract class SceneTest : IDisposable
    {
        protected SceneTest()
        {
            EngineLoop.Reset();
        }

        protected static void Frames(int count, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++) EngineLoop.Step(deltaTime);
        }

        public virtual void Dispose()
        {
            EngineLoop.Reset();
        }
    }
}

namespace Tests
{
    /// <summary>
    /// Starts each test on the host's main scene, with the messages the program posts to the page
    /// captured.
    /// </summary>
    public abstract class MainSceneTest : SceneTest
    {
        private readonly System.IO.StringWriter posted = new System.IO.StringWriter();

        protected MainSceneTest(bool mouseImpacts = false, int udpPort = 45454, bool pageReachable = true)
        {
            Vuplex.WebView.BrowserPage.Output = posted;
            // As the host's start option sets it, before the page first loads.
            Vuplex.WebView.BrowserPage.Reachable = pageReachable;
            Host.MainScene.Build(mouseImpacts);
            // Before its Start, so that the sensor listens there.
            UnityEngine.Object.FindObjectOfType<ImpactSensor>().UdpTriggerPort = udpPort;
            Frames(2);
        }

        /// <summary>A line of standard input, as the host hands it on.</summary>
        protected static void Input(string line) => Host.InputLines.Handle(line);

        /// <summary>The messages posted to the page so far with the given type, oldest first.</summary>
        protected System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject> Posted(string type)
        {
            var result = new System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject>();
            foreach (string line in posted.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var message = Newtonsoft.Json.Linq.JObject.Parse(line);
                if ((string)message["type"] == type) result.Add(message);
            }
            return result;
        }

        public override void Dispose()
        {
            EngineLoop.Shutdown();
            base.Dispose();
            // The wall outlives the scene: the next test finds it bare and uncovered.
            CameraWall.Wall.Pull();
            CameraWall.Wall.Covered = false;
            Vuplex.WebView.BrowserPage.Output = Console.Out;
            Vuplex.WebView.BrowserPage.Reachable = true;
        }
    }
}
