using System.Linq;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SetupTests : MainSceneTest
    {
        private const int Port = 45463;

        // Hooked before any scene is built, so the sensor's start line is not missed.
        private static readonly System.Threading.ManualResetEventSlim listening = new System.Threading.ManualResetEventSlim();

        static SetupTests()
        {
            Application.logMessageReceivedThreaded += (message, stackTrace, type) =>
            {
                if (message.Contains("UDP impact input listening on 0.0.0.0:" + Port)) listening.Set();
            };
        }

        public SetupTests() : base(udpPort: Port) { }

        public override void Dispose()
        {
            base.Dispose();
            // Reset after each test, so the next one waits for its own listening line.
            listening.Reset();
        }

        private static void SendImpactDatagram()
        {
            using var client = new UdpClient();
            byte[] data = Encoding.UTF8.GetBytes("impact");
            client.Send(data, data.Length, "127.0.0.1", Port);
        }

        private JObject StatusAfter(System.Func<JObject, bool> condition)
        {
            // Each try runs 3 frames and sleeps 10 ms, giving the UDP thread real time. On timeout
            // it returns the last status, so the assertion shows what was seen.
            for (int i = 0; i < 300; i++)
            {
                Frames(3);
                var last = Posted("setupStatus").LastOrDefault();
                if (last != null && condition((JObject)last["data"])) return (JObject)last["data"];
                System.Threading.Thread.Sleep(10);
            }
            return (JObject)Posted("setupStatus").Last()["data"];
        }

        [Fact]
        public void SetupSendsStatusEveryHalfSecondAndReportsTheReceiverAndItsFirstImpact()
        {
            Input("{\"type\": \"startSetup\"}");
            Frames(60);
            // One status every half second gives two or three in 60 frames, depending on where the
            // ticks fall.
            Assert.InRange(Posted("setupStatus").Count, 2, 3);
            var status = (JObject)Posted("setupStatus").Last()["data"];
            foreach (var key in new[] { "softwareVersion", "impactReceiverError", "impactReceiverPortWaitingToFlash", "impactReceiverArduinoCliOutput", "receiverConnected", "impactReceived", "cameraCalibrated", "cameras", "cameraError", "msmfHwTransforms", "camParameters" })
            {
                Assert.True(status.ContainsKey(key), key);
            }
            Assert.False((bool)status["receiverConnected"]);

            // The first datagram only tells that the receiver is there.
            Assert.True(listening.Wait(5000));
            SendImpactDatagram();
            status = StatusAfter(s => (bool)s["receiverConnected"]);
            Assert.True((bool)status["receiverConnected"]);
            Assert.False((bool)status["impactReceived"]);

            SendImpactDatagram();
            Assert.True((bool)StatusAfter(s => (bool)s["impactReceived"])["impactReceived"]);
        }

        [Fact]
        public void SettingsMessageReachesGlobalSettingsAndTheWebViewsSubscribers()
        {
            JToken heard = null;
            Object.FindObjectOfType<WebView>().OnSettingsChange += settings => heard = settings;
            Input("{\"type\": \"settings\", \"settings\": {\"countdownDuration\": 2, \"sensorSensitivity\": 5}}");
            // Checked with no frames run, so settings take effect inside Input itself.
            Assert.Equal(2, GlobalSettings.Instance.CountdownDuration);
            Assert.Equal(5, (int)heard["sensorSensitivity"]);
            Assert.Same(heard, Object.FindObjectOfType<WebView>().LastSettingsArgs);
        }

        [Fact]
        public void CalibrationOfAnUnknownCameraEndsWithTheCodesErrorInTheStatus()
        {
            Input("{\"type\": \"startSetup\"}");
            Input("{\"type\": \"startCameraCalibration\", \"deviceId\": 7, \"flipImage\": false}");
            Frames(5);
            var status = (JObject)Posted("setupStatus").Last()["data"];
            Assert.False((bool)status["cameraCalibrated"]);
            Assert.StartsWith("Camera 7 (unknown) is not one of the", (string)status["cameraError"]);
        }

        [Fact]
        public void MalformedOrUnknownPageMessagesAreLoggedAndTheProgramGoesOn()
        {
            var warnings = new System.Collections.Generic.List<string>();
            Application.logMessageReceived += (message, stack, type) => { if (type == LogType.Warning) warnings.Add(message); };
            Input("{bad json");
            Input("{\"type\": \"noSuchMessage\"}");
            Input("startSetup please");
            Frames(2);
            // Each of the three bad messages gives exactly one warning. Only warnings are counted.
            Assert.Equal(3, warnings.Count);

            // A valid message after the bad ones is still handled.
            Input("{\"type\": \"startSetup\"}");
            Frames(2);
            Assert.NotEmpty(Posted("setupStatus"));
        }
    }

    /// <summary>Started with the page unreachable: the retry dialog, a retry that fails again, then one that loads.</summary>
    public class PageLoadTests : MainSceneTest
    {
        public PageLoadTests() : base(udpPort: 45464, pageReachable: false) { }

        [Fact]
        public void AFailedLoadShowsTheRetryDialogUntilARetryReachesThePage()
        {
            Transform overlay = GameObject.Find("InitialConnection").transform.Find("WhiteBackground");
            GameObject dialog = overlay.Find("ErrorRetryDialog").gameObject;
            Assert.True(dialog.activeSelf);
            // A retry while the page is still unreachable keeps both the dialog and the overlay
            // up.
            Input("press OnRetryLoad");
            Frames(2);
            Assert.True(dialog.activeSelf);
            Assert.True(overlay.gameObject.activeSelf);

            Input("reachable");
            Input("press OnRetryLoad");
            Frames(2);
            Assert.False(overlay.gameObject.activeSelf);
        }
    }
}
