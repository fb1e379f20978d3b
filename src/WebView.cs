using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenCVForUnity.CoreModule;
using UnityEngine;
using UnityEngine.SceneManagement;
using Vuplex.WebView;

/// <summary>
/// Bridge between the browser page and the program. Each message the page posts is JSON with a
/// "type" (startSetup, startCameraCalibration, settings, confirmFlash, startGame) and becomes the
/// call it stands for; SendMessageToBrowser posts {"type": name, "data": payload} to the page.
/// The game runs in its own scene, loaded on startGame and unloaded when the page is shown again.
/// </summary>
public class WebView : MonoBehaviour
{
    public const string GameSceneName = "Game";

    public delegate void SettingsChanged(JToken settings);
    public event SettingsChanged OnSettingsChange;

    /// <summary>
    /// The last settings block the page sent; null until one arrives.
    /// </summary>
    public JToken LastSettingsArgs { get; private set; }

    private CanvasWebViewPrefab webViewPrefab;
    private bool gameSceneLoaded;

    private void Awake()
    {
        webViewPrefab = GetComponentInChildren<CanvasWebViewPrefab>(true);
        webViewPrefab.Initialized += (sender, args) => webViewPrefab.WebView.MessageEmitted += onMessageEmitted;
    }

    public void SendMessageToBrowser(string messageName, Dictionary<string, object> payload, bool forceShow)
    {
        if (forceShow)
        {
            // The page comes back to the front, so a finished game's scene is closed.
            webViewPrefab.gameObject.SetActive(true);
            if (gameSceneLoaded)
            {
                closeGameScene();
                gameSceneLoaded = false;
            }
        }
        webViewPrefab.WebView.PostMessage(JsonConvert.SerializeObject(new Dictionary<string, object> { { "type", messageName }, { "data", payload } }));
    }

    private void onMessageEmitted(object sender, EventArgs<string> eventArgs)
    {
        try
        {
            JObject message = JObject.Parse(eventArgs.Value);
            handleMessage((string)message["type"], message);
        }
        catch (Exception ex)
        {
            // A bad message must not stop the program: it is logged and dropped.
            Debug.LogWarning("WebView: page message not handled: " + eventArgs.Value + " (" + ex.Message + ")");
        }
    }

    private void handleMessage(string type, JObject message)
    {
        switch (type)
        {
            case "startSetup":
                FindObjectOfType<ArrowDetectionController>().StartSetup();
                break;
            case "startCameraCalibration":
                FindObjectOfType<ArrowDetectionController>().StartCameraCalibration(
                    (int)message["deviceId"],
                    (bool?)message["flipImage"] ?? false,
                    message["camParameters"]?.ToObject<List<int>>(),
                    toMat(message["camMatrixRaw"], 3),
                    toMat(message["camDistCoeffsRaw"], 1));
                break;
            case "settings":
                LastSettingsArgs = message["settings"];
                SettingsBus.Publish(LastSettingsArgs);
                OnSettingsChange?.Invoke(LastSettingsArgs);
                break;
            case "confirmFlash":
                ImpactSensor.Instance.OnUserConfirmedFlash();
                break;
            case "startGame":
                startGame(message.ToObject<StartGameMessageArgs>());
                break;
            default:
                Debug.LogWarning("WebView: unknown page message type: " + type);
                break;
        }
    }

    private void startGame(StartGameMessageArgs gameArgs)
    {
        if (gameSceneLoaded)
        {
            closeGameScene();
        }
        SceneManager.LoadScene(GameSceneName, LoadSceneMode.Additive);
        gameSceneLoaded = true;
        FindObjectsOfType<GameWrapper>().Last().ApplyGameInfo(gameArgs);
        webViewPrefab.gameObject.SetActive(false);
    }

    /// <summary>
    /// The wrapper instantiates its controller at the top level, outside the scene, so it is
    /// closed along with the scene.
    /// </summary>
    private static void closeGameScene()
    {
        SceneManager.UnloadSceneAsync(GameSceneName);
        foreach (var controller in FindObjectsOfType<GameController>()) Destroy(controller.gameObject);
    }

    /// <summary>
    /// A stored matrix from the page as a CV_64F Mat with the given rows; null when absent or empty.
    /// </summary>
    private static Mat toMat(JToken values, int rows)
    {
        double[] data = values?.ToObject<double[]>();
        if (data == null || data.Length == 0) return null;
        Mat mat = new Mat(rows, data.Length / rows, CvType.CV_64FC1);
        mat.put(0, 0, data);
        return mat;
    }
}
