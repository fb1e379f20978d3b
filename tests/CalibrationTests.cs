using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Camera calibration against the camera-and-wall stand-in, driven as the page and the user
    /// drive it: messages, then the step buttons. A full calibration takes about half a minute.
    /// </summary>
    public class CalibrationTests : MainSceneTest
    {
        /// <summary>
        /// The scene listens on this port and the shot test sends to it, so both must use this one
        /// value.
        /// </summary>
        private const int Port = 45462;

        public CalibrationTests() : base(udpPort: Port) { }

        /// <summary>Setup, a full calibration of the wall camera and its confirmation; the last setupStatus.</summary>
        private JObject Calibrate()
        {
            Input("{\"type\": \"startSetup\"}");
            Input("{\"type\": \"startCameraCalibration\", \"deviceId\": " + CameraWall.Wall.DeviceIndex + ", \"flipImage\": false}");
            Frames(2);
            Input("press StartParametersConfiguration");
            Input("press StartIntrinsicMatrixCalibration");
            Transform calibration = Object.FindObjectOfType<CameraCalibration>().transform;
            // Steps until calibration closes or shows its confirmation. Each step is one frame
            // passed 0.1. The 20000-step cap only keeps a failed run from hanging.
            for (int i = 0; i < 20000 && calibration.gameObject.activeSelf && !calibration.Find("StepConfirmation").gameObject.activeSelf; i++) Frames(1, 0.1f);
            // A failed calibration can close by itself, so it is confirmed only if it is still
            // open.
            if (calibration.gameObject.activeSelf) Input("press OnConfirmationOk");
            Frames(1);
            return (JObject)Posted("setupStatus").Last()["data"];
        }

        [Fact]
        public void FullCalibrationEndsCalibratedWithTheCameraMatrix()
        {
            JObject status = Calibrate();
            Assert.True((bool)status["cameraCalibrated"]);
            Assert.Equal("", (string)status["cameraError"]);
            // A 3 by 3 camera matrix flattened into 9 numbers.
            Assert.Equal(9, status["camMatrixRaw"].Count());
            Assert.NotEmpty(status["camDistCoeffsRaw"]);
        }

        [Fact]
        public void ASlideLineInTheParametersStepSetsTheCamerasExposureAndBrightensItsFrames()
        {
            Input("{\"type\": \"startSetup\"}");
            Input("{\"type\": \"startCameraCalibration\", \"deviceId\": " + CameraWall.Wall.DeviceIndex + ", \"flipImage\": false}");
            Frames(2);
            Input("press StartParametersConfiguration");
            Frames(2);
            var preview = Object.FindObjectOfType<CameraTexture>();
            // Sum of r, g and b per pixel, averaged, on a 0 to 765 scale.
            double Mean() => ((Texture2D)preview.GetComponent<UnityEngine.UI.RawImage>().texture).GetPixels32().Average(p => p.r + p.g + p.b);
            double before = Mean();
            Input("slide ExposureSlider -4");
            Frames(2);
            preview.imageProvider.GetCurrentParameters(out int exposure, out _, out _);
            Assert.Equal(-4, exposure);
            // An increase of more than 10 on that scale counts as brighter.
            Assert.True(Mean() > before + 10, $"mean {before} then {Mean()}");
        }

        [Fact]
        public void ShotsAfterCalibrationComeBackNearWhereTheyHit()
        {
            Assert.True((bool)Calibrate()["cameraCalibrated"]);
            var detection = Object.FindObjectOfType<ArrowDetectionController>();
            var hits = new List<Vector2>();
            detection.ArrowImpactCallback = points => hits.Add(points[0]);
            // The receiver's first datagram only says it is there.
            using (var udp = new UdpClient()) udp.Send(new byte[] { 105, 109, 112, 97, 99, 116 }, 6, "127.0.0.1", Port);
            // As a game starts: a background, then detection on.
            bool? background = null;
            detection.CreateBackgroundImage(success => background = success);
            // The background image and the serial port are waited on together. Up to 100 frames
            // with 10 ms sleeps lets about a second of wall time pass.
            for (int i = 0; i < 100 && (background == null || !ImpactSensor.Instance.SerialPortFound); i++)
            {
                Frames(1);
                System.Threading.Thread.Sleep(10);
            }
            Assert.True(background);
            ImpactSensor.Instance.EndImpactLockAndClear();
            detection.EnableImpactDetection = true;

            // The second arrow is found while the first still stands.
            foreach (var (x, y) in new[] { (600, 400), (1300, 700) })
            {
                int before = hits.Count;
                Input($"shoot {x} {y}");
                // Up to 500 frames with 2 ms sleeps before the missing hit fails the assertion
                // below.
                for (int i = 0; i < 500 && hits.Count == before; i++)
                {
                    Frames(1);
                    System.Threading.Thread.Sleep(2);
                }
                // The reported point must be within 4 pixels of the shot.
                Assert.True(Vector2.Distance(new Vector2(x, y), hits.Last()) < 4, $"shot at {x},{y} came back at {hits.LastOrDefault()}");
            }
        }

        [Fact]
        [Trait("Category", "Slow")]
        public void CoveredProjectionFailsWithTheCodesError()
        {
            // About four minutes: every camera setting of the search is tried before it gives up.
            Input("cover");
            JObject status = Calibrate();
            Assert.False((bool)status["cameraCalibrated"]);
            Assert.Equal("Shooting area not detected. Check camera alignment and corner-marker visibility.", (string)status["cameraError"]);
        }
    }
}
