// The objects the engine's main scene would hold, built in code: the host and the tests build
// the same scene. Names are those the scripts look up; art is left out.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Vuplex.WebView;

namespace Host
{
    public static class MainScene
    {
        /// <summary>
        /// Builds the main scene. With mouseImpacts, mouse clicks stand in for impacts (the
        /// detection controller's EnableMouseClickImpacts).
        /// </summary>
        public static void Build(bool mouseImpacts = false)
        {
            new GameObject("LogToFile", typeof(LogToFile));
            GameScene.Register();
            WorldGamePrefabs.Register();
            CameraWall.Wall.Install();

            var sensor = new GameObject("ImpactSensor").AddComponent<ImpactSensor>();
            sensor.InputMode = ImpactSensor.ImpactInputMode.Udp;

            var canvas = new GameObject("MainCanvas", typeof(RectTransform), typeof(CanvasScaler)).transform;
            // An overlay canvas sits at the screen centre, so world positions of its UI are screen pixels.
            canvas.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);

            var webView = Ui("WebView", canvas);
            Ui("CanvasWebViewPrefab", webView, typeof(CanvasWebViewPrefab));
            webView.gameObject.AddComponent<WebView>();

            var detection = Ui("ArrowDetection", canvas);
            Ui("WhiteBackground", detection, typeof(Image));
            var pauseMenu = Ui("PauseMenu", detection);
            Ui("TextPull", pauseMenu, typeof(TextMeshProUGUI));
            Ui("ArrowMarkers", detection);
            BuildCameraCalibration(Ui("CameraCalibration", detection));
            Ui("NoArrowsDetectedMessage", detection);
            var controller = detection.gameObject.AddComponent<ArrowDetectionController>();
            controller.EnableMouseClickImpacts = mouseImpacts;
            controller.ArrowMarker = ArrowMarkerPrefab();
            Button(pauseMenu, "OnPauseMenuContinue", controller.OnPauseMenuContinue);
            Button(pauseMenu, "OnPauseMenuCancel", controller.OnPauseMenuCancel);

            var connection = Ui("InitialConnection", canvas);
            var overlay = Ui("WhiteBackground", connection, typeof(Image));
            Ui("TextConnecting", overlay, typeof(TextMeshProUGUI));
            var dialog = Ui("ErrorRetryDialog", overlay);
            dialog.gameObject.SetActive(false);
            var watcher = connection.gameObject.AddComponent<InitialConnectionWatcher>();
            Button(dialog, "OnRetryLoad", watcher.OnRetryLoad);
            Button(dialog, "OnExit", watcher.OnExit);
        }

        private static void BuildCameraCalibration(Transform calibration)
        {
            // Saved inactive: its Awake runs when a calibration starts.
            calibration.gameObject.SetActive(false);
            var parameters = Ui("StepParameters", calibration);
            foreach (var slider in new[] { "BrightnessSlider", "ExposureSlider", "GainSlider" }) Ui(slider, parameters, typeof(Slider));
            foreach (var text in new[] { "Text (TMP)", "TextExposure", "TextGain", "TextBrightness" }) Ui(text, parameters, typeof(TextMeshProUGUI));
            var position = Ui("StepPosition", calibration);
            Ui("Text (TMP)", position, typeof(TextMeshProUGUI));
            Ui("Chessboard", Ui("StepIntrinsicMatrix", calibration), typeof(RawImage));
            Ui("CalibrationImage", Ui("StepAruco", calibration), typeof(RawImage));
            var confirmation = Ui("StepConfirmation", calibration);
            Ui("CalibrationPreview", confirmation, typeof(RawImage));
            Ui("Text (TMP)", confirmation, typeof(TextMeshProUGUI));
            Ui("CameraTexture", calibration, typeof(RawImage), typeof(CameraTexture));
            var steps = calibration.gameObject.AddComponent<CameraCalibration>();
            // As in the engine's scene, moving a slider applies the three to the camera.
            foreach (var slider in parameters.GetComponentsInChildren<Slider>(true)) slider.onValueChanged.AddListener(_ => steps.UpdateCameraParameters());
            // The steps' buttons, each named after the method it calls (the host line "press NAME").
            Button(position, "StartParametersConfiguration", steps.StartParametersConfiguration);
            Button(position, "CancelCalibration", steps.CancelCalibration);
            Button(parameters, "StartIntrinsicMatrixCalibration", steps.StartIntrinsicMatrixCalibration);
            Button(parameters, "CancelCalibration", steps.CancelCalibration);
            Button(confirmation, "OnConfirmationOk", steps.OnConfirmationOk);
            Button(confirmation, "OnConfirmationRestart", steps.OnConfirmationRestart);
        }

        private static void Button(Transform parent, string name, UnityEngine.Events.UnityAction onClick)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            rect.gameObject.AddComponent<Button>().onClick.AddListener(onClick);
        }

        private static GameObject ArrowMarkerPrefab()
        {
            var prefab = EngineLoop.RegisterPrefab(new GameObject("ArrowMarker", typeof(RectTransform)));
            Ui("Background", prefab.transform, typeof(Image));
            Ui("Marker", prefab.transform, typeof(Image));
            prefab.AddComponent<ArrowMarker>();
            return prefab;
        }

        /// <summary>
        /// A UI object stretched over its parent, so over the whole screen when its parents are.
        /// </summary>
        private static Transform Ui(string name, Transform parent, params Type[] components)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            foreach (var type in components) go.AddComponent(type);
            return go.transform;
        }
    }
}
