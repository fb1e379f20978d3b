/*
 * Runs one game session from camera setup to end screen. Start wires the arrow-detection callbacks
 * and begins background capture. OnCameraReady then instantiates the controller prefab named in
 * the start arguments, and a coroutine calls OnGameLoaded, shows the countdown, calls OnGameStart
 * and only then unlocks impacts. Startup errors go through HandleStartFailure, which destroys the
 * controller and offers startGame as a retry, while OnGameCancelled ends the session for good; the
 * four flags decide what Escape does and which steps still run.
 */
using System.Collections;
using System.Collections.Generic;
using Bodyfly;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;

using TMPro;

public class GameWrapper : MonoBehaviour
{
	private StartGameMessageArgs gameArgs;

	private GameController gameController;

	private ArrowDetectionController arrowDetection;

    private GameObject gameOverlayCanvas;
	private GameObject countdownPanel;

    private GameObject specialModeOverlayCanvas;

    private bool gameRunning;
    private bool gameCancelled;
    private bool startingGame;
    private bool startFailed;

    public void Start()
	{
        gameOverlayCanvas = transform.Find("GameOverlayCanvas").gameObject;
		countdownPanel = transform.Find("Countdown").gameObject;
        specialModeOverlayCanvas = transform.Find("SpecialModeOverlayCanvas").gameObject;

        arrowDetection = FindObjectOfType<ArrowDetectionController>();
        arrowDetection.ArrowImpactCallback = OnArrowImpact;
        arrowDetection.GameCancelledCallback = OnGameCancelled;

        // Resets gravity to a standard 9.81 downward for every session.
        Physics.gravity = Vector3.down.normalized * 9.81f;

        startGame();
    }

    public void Update()
    {
        // During startup or after a failed start Escape cancels the game; only while running does
        // it toggle pause.
        if (startingGame && Input.GetKeyDown(KeyCode.Escape))
        {
            OnGameCancelled();
            return;
        }

        if (startFailed && Input.GetKeyDown(KeyCode.Escape))
        {
            OnGameCancelled();
            return;
        }

        if (gameRunning && Input.GetKeyDown(KeyCode.Escape))
        {
            arrowDetection.TogglePause();
        }
    }

    public void ApplyGameInfo(StartGameMessageArgs gameArgs)
	{
		// Must be called before the camera becomes ready, since startGameController reads
		// gameArgs; GameStarter does this in Awake when the scene runs on its own.
		this.gameArgs = gameArgs;
	}

	private void startGame()
	{
        // A cancelled session never restarts, and a start already in progress is not begun twice;
        // the retry from HandleStartFailure re-enters here after startingGame was cleared.
        if (gameCancelled || startingGame)
        {
            return;
        }

        arrowDetection.ResetImpactProcessingForGameChange();
        // Impacts stay locked through the whole startup and are only released in
        // startGameCountdownCore once the game has started.
        ImpactSensor.Instance.BeginImpactLock();

        startingGame = true;
        startFailed = false;

        if (!arrowDetection.EnableMouseClickImpacts)
		{
        	Cursor.visible = false;
        }
        
        try
        {
            // The capture finishes asynchronously through OnCameraReady; this catch only covers
            // errors thrown while starting it.
            arrowDetection.CreateBackgroundImage(OnCameraReady);
        }
        catch (System.Exception ex)
        {
            Debug.LogException(ex);
            HandleStartFailure("background capture could not start");
        }
    }

	private void OnCameraReady(bool success)
	{
        // Unity's overloaded equality makes this == null true once the wrapper is destroyed, so a
        // late capture callback is ignored.
        if (this == null || gameCancelled)
        {
            return;
        }

        if (!success)
        {
            HandleStartFailure("white-background capture failed");
            return;
        }

        try
        {
            startGameController();
        }
        catch (System.Exception ex)
        {
            Debug.LogException(ex);
            HandleStartFailure("game controller initialization failed");
        }
    }

    private void HandleStartFailure(string reason)
    {
        startingGame = false;
        startFailed = true;
        gameRunning = false;
        GaltedorLog.Essential("Game start failed: " + reason + "; waiting for retry or cancel");

        // The controller's own cancel runs first and its errors are only logged, so the instance
        // is still destroyed and a retry starts from a fresh prefab.
        if (gameController != null)
        {
            try
            {
                gameController.OnGameCancelled();
            }
            catch (System.Exception ex)
            {
                Debug.LogException(ex);
            }

            Destroy(gameController.gameObject);
            gameController = null;
        }

        countdownPanel.SetActive(false);

        arrowDetection.ShowBackgroundStartFailure(startGame);
    }

    private void startGameController()
    {
        Debug.Log("Game Controller: " + gameArgs.gameControllerResource);

        // Loads the prefab by resource path and places it at the origin; its root must carry the
        // GameController.
        var loadedGamePrefab = UnityEngine.Object.Instantiate (Resources.Load (gameArgs.gameControllerResource, typeof(GameObject)), Vector3.zero, Quaternion.identity) as GameObject;
        gameController = loadedGamePrefab.GetComponent<GameController>();
        gameController.OnGameFinished = OnGameFinished;

        Singleton<PauseManager>.Instance.IsPaused = false;

        StartCoroutine(startGameCountdown());
    }

    /// <summary>
    /// C# cannot yield inside a try that has a catch, so this advances the real routine inside try
    /// and yields its values outside; an exception at any step becomes a start failure.
    /// </summary>
    private IEnumerator startGameCountdown()
	{
        var startMethod = startGameCountdownCore();

        while (true)
        {
            try
            {
                if (!startMethod.MoveNext())
                {
                    yield break;
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogException(ex);
                HandleStartFailure("game startup failed");
                yield break;
            }

            yield return startMethod.Current;
        }
    }

    private IEnumerator startGameCountdownCore()
    {
        // Loading happens before the countdown, so the scene and scoreboard are set up while it is
        // shown.
        gameController.OnGameLoaded(gameArgs);

        countdownPanel.SetActive(gameArgs.showCountdown);

        if (gameArgs.isVersusGame)
        {
            countdownPanel.transform.Find("TextUsername").GetComponent<TextMeshProUGUI>().SetText("vs");
            countdownPanel.transform.Find("TextPlayerOne").GetComponent<TextMeshProUGUI>().SetText(gameArgs.playerName);
            countdownPanel.transform.Find("TextPlayerTwo").GetComponent<TextMeshProUGUI>().SetText(gameArgs.playerNameTwo);
        }
        else
        {
            countdownPanel.transform.Find("TextUsername").GetComponent<TextMeshProUGUI>().SetText(gameArgs.playerName + "!");
            countdownPanel.transform.Find("TextPlayerOne").GetComponent<TextMeshProUGUI>().SetText(string.Empty);
            countdownPanel.transform.Find("TextPlayerTwo").GetComponent<TextMeshProUGUI>().SetText(string.Empty);
        }

        if (gameArgs.isSpecialMode)
        {
            gameOverlayCanvas.SetActive(false);
            specialModeOverlayCanvas.SetActive(true);
        }
        else
        {
            gameOverlayCanvas.SetActive(true);
            specialModeOverlayCanvas.SetActive(false);
        }

        if (gameArgs.showCountdown)
        {
            var startLabel = countdownPanel.transform.Find("Number").GetComponent<TextMeshProUGUI>();

            int seconds = Singleton<GlobalSettings>.Instance.CountdownDuration;

            // Uses unscaled time, so a duration of 3 shows 3, 2, 1 for one real second each
            // regardless of time scale.
            while (seconds > 0)
            {
                startLabel.SetText(seconds.ToString());
                yield return new WaitForSecondsRealtime(1.0f);
                seconds--;
            }
        }

        countdownPanel.SetActive(false);

        arrowDetection.SafeMode = gameArgs.isSpecialMode;

        bool gameStarted = false;
        try
        {
            // Wrapped separately so a failing OnGameStart reports a start failure and stops the
            // routine before impacts are unlocked.
            gameController.OnGameStart(gameArgs);
            gameStarted = true;
        }
        catch (System.Exception ex)
        {
            Debug.LogException(ex);
            HandleStartFailure("game startup failed");
        }

        if (!gameStarted)
        {
            yield break;
        }

        Browser browser = gameController as Browser;
        // A Browser controller gets up to 10 real seconds to report IsReadyForImpacts, checked
        // once per frame; cancellation ends the wait early.
        float readyDeadline = Time.realtimeSinceStartup + 10.0f;
        while (browser != null && !browser.IsReadyForImpacts)
        {
            if (gameCancelled)
            {
                yield break;
            }

            if (Time.realtimeSinceStartup >= readyDeadline)
            {
                HandleStartFailure("browser initialization timeout");
                yield break;
            }

            yield return null;
        }

        if (gameCancelled)
        {
            yield break;
        }

        // Clearing the sensor here drops anything registered during the countdown, so only impacts
        // after detection is enabled are counted.
        ImpactSensor.Instance.EndImpactLockAndClear();
        arrowDetection.EnableImpactDetection = true;

        // From here Escape toggles pause instead of cancelling.
        gameRunning = true;
        startingGame = false;

        GaltedorLog.Essential($"Game started: name=\"{gameArgs.gameName}\" category=\"{gameArgs.categoryName}\" parameters=\"{gameArgs.parametersName}\" playerOne=\"{gameArgs.playerName}\" playerTwo=\"{(gameArgs.isVersusGame ? gameArgs.playerNameTwo : "")}\" versus={gameArgs.isVersusGame} specialMode={gameArgs.isSpecialMode}");
    }
        
    private void OnArrowImpact(List<Vector2> hitPositionsScreen)
    {
        if (gameController)
        {
            // A zero in either coordinate of the first position is logged as no projectile; only
            // the first position is ever forwarded.
            if (hitPositionsScreen[0].x == 0 || hitPositionsScreen[0].y == 0)
            {
                GaltedorLog.Essential($"No projectile detected: forwarded=({hitPositionsScreen[0].x},{hitPositionsScreen[0].y})");
                return;
            }
            gameController.OnArrowImpact(hitPositionsScreen[0]);
        }
    }

	private void OnGameFinished(GameResult resultOne, GameResult resultTwo, float endScreenDelay = 2)
	{
        // Impact detection stops at once; the payload carries player one's score, duration, screen
        // size and hits, plus player two's score, hits and name in versus games.
        arrowDetection.EnableImpactDetection = false;

        var payload = new Dictionary<string, object>()
        {
            { "score", resultOne.score },
            { "milliseconds", resultOne.millis },
            { "resolution_x", Screen.width },
            { "resolution_y", Screen.height },
            { "arrow_hits", resultOne.arrowHitInfos },
        };

        if (gameArgs.isVersusGame)
        {
            payload["score_two"] = resultTwo.score;
            payload["arrow_hits_two"] = resultTwo.arrowHitInfos;
            payload["username_two"] = gameArgs.playerNameTwo;
        }

        gameRunning = false;
        StartCoroutine(delayedEndScreen(endScreenDelay, "gameFinished", payload));
    }

    private IEnumerator delayedEndScreen(float waitTime, string messageName, Dictionary<string, object> payload)
    {
        // This wait uses scaled time, unlike the countdown.
        yield return new WaitForSeconds(waitTime);
        Cursor.visible = true;

        // The result goes to the first WebView found, after the cursor hidden in startGame is
        // shown again.
        FindObjectOfType<WebView>().SendMessageToBrowser(messageName, payload, true);

        arrowDetection.EnableImpactDetection = false;
    }

    private void OnGameCancelled()
    {
        // Runs at most once per wrapper; gameCancelled is never cleared, so startGame refuses
        // afterwards.
        if (gameCancelled) return;

        gameCancelled = true;
        startingGame = false;
        startFailed = false;
        gameRunning = false;

        // Stops the countdown, any pending end screen and the browser wait before the cancel
        // message is scheduled.
        StopAllCoroutines();

        try
        {
            if (gameController != null)
            {
                gameController.OnGameCancelled();
            }
        }
        catch (System.Exception ex)
        {
            Debug.LogException(ex);
        }

        arrowDetection.ResetImpactProcessingForGameChange();

        GaltedorLog.Essential($"Game cancelled: name=\"{gameArgs.gameName}\"");

        // A cancel reports an empty payload through the same end-screen path, with no delay.
        Dictionary<string, object> payload = new Dictionary<string, object>();
        
        StartCoroutine(delayedEndScreen(0, "gameCancelled", payload));
    }

    private void OnDestroy()
    {
        // Callbacks are cleared only while they still point at this wrapper, so a newer wrapper's
        // handlers stay in place.
        if (arrowDetection != null && arrowDetection.GameCancelledCallback == OnGameCancelled)
        {
            arrowDetection.ResetImpactProcessingForGameChange();
            arrowDetection.ArrowImpactCallback = null;
            arrowDetection.GameCancelledCallback = null;
        }
    }
}
