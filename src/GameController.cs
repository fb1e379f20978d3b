/*
 * Holds the shared base for game modes plus a standalone launcher, GameStarter, which acts only
 * when the scene has no MainCanvas. GameWrapper drives GameController in order: OnGameLoaded
 * creates fresh player results and configures the scoreboard, OnGameStart starts the clock,
 * OnArrowImpact records each shot, and FinishGame reports both results through OnGameFinished.
 * Subclasses score through AddScore, which updates the chosen player, the scoreboard and the log,
 * and decide the end through HasMoreShots.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Bodyfly;
using TMPro;

public class GameStarter : MonoBehaviour
{
    [System.Serializable]
    public struct StringParameter
    {
        public string name;
        public string value;
    }

    [System.Serializable]
    public struct StringListParameter
    {
        public string name;
        public List<string> value;
    }

    [System.Serializable]
    public struct IntParameter
    {
        public string name;
        public int value;
    }

    [System.Serializable]
    public struct FloatParameter
    {
        public string name;
        public float value;
    }

    [SerializeField]
    public List<FloatParameter> FloatParams = new List<FloatParameter>();

    [SerializeField]
    public List<StringParameter> StringParameters = new List<StringParameter>();

    [SerializeField]
    public List<IntParameter> IntParams = new List<IntParameter>();

    [SerializeField]
    public List<StringListParameter> StringListParameters = new List<StringListParameter>();

    public bool ShowCountdown = true;
    public bool IsVersusGame;
    public bool IsSpecialMode;
    public string GamePrefab;

    /// <summary>
    /// Lets the scene run on its own: with no MainCanvas it shows the fake canvas and gives
    /// GameWrapper test names and the inspector parameters; a later entry with the same name
    /// overwrites an earlier one.
    /// </summary>
    private void Awake()
    {
        if (GameObject.Find("MainCanvas") == null)
        {
            transform.Find("FakeCanvas").gameObject.SetActive(true);
            var gameWrapper = FindObjectOfType<GameWrapper>();

            StartGameMessageArgs messageArgs = new StartGameMessageArgs();
            messageArgs.isVersusGame = IsVersusGame;
            messageArgs.isSpecialMode = IsSpecialMode;
            messageArgs.showCountdown = ShowCountdown;

            messageArgs.playerName = "Test One";
            messageArgs.playerNameTwo = "Test Two";

            foreach (var param in FloatParams)
            {
                messageArgs.floatParameters[param.name] = param.value;
            }

            foreach (var param in IntParams)
            {
                messageArgs.intParameters[param.name] = param.value;
            }

            foreach (var param in StringParameters)
            {
                messageArgs.stringParameters[param.name] = param.value;
            }

            foreach (var param in StringListParameters)
            {
                messageArgs.stringListParameters[param.name] = param.value;
            }

            messageArgs.gameControllerResource = GamePrefab;

            gameWrapper.ApplyGameInfo(messageArgs);
        }
    }
}
 
public abstract class GameController : MonoBehaviour
{
    /// <summary>
    /// resultTwo is null in single-player games, as OnGameLoaded sets it.
    /// </summary>
    public delegate void GameFinishedCallback(GameResult resultOne, GameResult resultTwo, float endScreenDelay);

    /// <summary>
    /// GameWrapper sets this right after instantiating the controller; FinishGame invokes it
    /// directly.
    /// </summary>
    public GameFinishedCallback OnGameFinished;

    protected System.Random random = new System.Random();

    protected GameObject spawnedObjects;
    protected HittablePowerUp[] powerUps;

    protected float endScreenDelay = 2.5f;

    protected GameResult playerOneResult;
    protected GameResult playerTwoResult;
    /// <summary>
    /// Always refers to one of the two result objects, so comparisons with playerOneResult are by
    /// reference and decide whose turn it is.
    /// </summary>
    protected GameResult activePlayer;

    protected virtual int numArrows => 6;

    /// <summary>
    /// With the default six arrows a player has shots left while shotsTaken is 0 to 5.
    /// </summary>
    protected virtual bool HasMoreShots => activePlayer.shotsTaken < numArrows;

    protected ScoreboardController scoreboard;
    /// <summary>
    /// Set in OnGameStart; every elapsed time and hit timestamp is measured from it.
    /// </summary>
    private System.DateTime gameStart;

    protected int initialScore;

    protected bool gameFinished;

    /// <summary>
    /// Creates the container that AddSpawnedObject fills and ClearSpawnedObjects empties, and
    /// subscribes to pause changes; OnDestroy removes the subscription so the singleton stops
    /// calling a destroyed controller.
    /// </summary>
    public void Awake()
    {
        if (spawnedObjects == null)
        {
            spawnedObjects = new GameObject("SpawnedObjects");
            spawnedObjects.transform.SetParent(transform);
        }

        scoreboard = FindAnyObjectByType<ScoreboardController>(FindObjectsInactive.Include);

        Singleton<PauseManager>.Instance.PauseChangedNotifier += OnPauseChanged;
    }

    public void OnDestroy()
    {
        Singleton<PauseManager>.Instance.PauseChangedNotifier -= OnPauseChanged;
    }

    public void Update()
    {
        updateScoreboard();
    }

    public virtual void OnArrowImpact(Vector2 hitPositionScreen)
    {
        // Only impacts with both coordinates non-negative are recorded, with pixel positions
        // truncated to int and milliseconds since game start.
        if (hitPositionScreen.x >= 0 && hitPositionScreen.y >= 0)
        {
            int elapsedMillis = (int)(System.DateTime.Now - gameStart).TotalMilliseconds;

            activePlayer.arrowHitInfos.Add(new ArrowHitInfo((int)hitPositionScreen.x, (int)hitPositionScreen.y, elapsedMillis));
        }
    }

    private void updateScoreboard()
    {
        var elapsedMillis = (int)(System.DateTime.Now - gameStart).TotalMilliseconds;

        // Stops updating once the game is finished, so FinishGame must push the final totals
        // before setting the flag.
        if (!gameFinished && elapsedMillis > 0)
        {
            if (playerTwoResult != null)
            {
                scoreboard.UpdateTotals(playerOneResult.score, playerTwoResult.score, elapsedMillis);
            }
            else
            {
                scoreboard.UpdateTotals(playerOneResult.score, elapsedMillis);
            }
        }
    }

    public virtual void OnGameLoaded(StartGameMessageArgs gameArgs)
    {
        gameFinished = false;

        // Removing first makes a repeated load register the handler only once; removing an absent
        // handler does nothing.
        Singleton<PauseManager>.Instance.PauseChangedNotifier -= OnPauseChanged;
        Singleton<PauseManager>.Instance.PauseChangedNotifier += OnPauseChanged;

        // wipe any residue after a cancelled game
        ClearSpawnedObjects();

        // Each load starts fresh results at initialScore, which subclasses may set; player one
        // always takes the first turn.
        playerOneResult = new GameResult(gameArgs.playerName, initialScore);
        if (gameArgs.isVersusGame)
        {
            playerTwoResult = new GameResult(gameArgs.playerNameTwo, initialScore);
        }
        else
        {
            playerTwoResult = null;
        }

        activePlayer = playerOneResult;

        if (scoreboard == null)
        {
            scoreboard = FindAnyObjectByType<ScoreboardController>(FindObjectsInactive.Include);
        }

        if (scoreboard != null)
        {
            scoreboard.Configure(gameArgs.isVersusGame, numArrows, initialScore);
        }
        else
        {
            Debug.LogWarning($"{name}: ScoreboardController ist nicht gesetzt – Configure übersprungen.");
        }
    }

    public virtual void OnGameStart(StartGameMessageArgs gameArgs)
    {
        // Power-ups are looked up at start, so only those present after the countdown are
        // notified.
        powerUps = FindObjectsOfType<HittablePowerUp>();
        foreach (var powerUp in powerUps)
        {
            powerUp.OnGameStart();
        }

        gameStart = System.DateTime.Now;
    }

    public virtual void OnGameCancelled()
    {
        Singleton<PauseManager>.Instance.PauseChangedNotifier -= OnPauseChanged;
    }

    protected void ClearSpawnedObjects()
    {
        if (spawnedObjects == null)
        {
            Debug.LogWarning($"{name}: spawnedObjects ist nicht gesetzt – ClearSpawnedObjects übersprungen.");
            return;
        }
        // Destroy takes effect at the end of the frame, so the children can be enumerated while
        // being destroyed.
        foreach (Transform obj in spawnedObjects.transform)
        {
            Destroy(obj.gameObject);
        }
    }

    protected void AddSpawnedObject(GameObject gameObject)
    {
        // Keeps the world position while re-parenting, so spawned objects don't jump.
        gameObject.transform.SetParent(spawnedObjects.transform, true);
    }

    public bool FindObjectAtImpact(Vector2 hitPositionScreen, out HittableObject hitObject, out RaycastHit hit, int layerMask = 0)
    {
        Ray ray = Camera.main.ScreenPointToRay(new Vector3(hitPositionScreen.x, hitPositionScreen.y, 0));

        Debug.DrawRay(ray.origin, ray.direction * 100.1f, Color.red, 2.0f);

        // A mask of 0 means every layer except Ignore Raycast.
        layerMask = layerMask != 0 ? layerMask : ~Physics.IgnoreRaycastLayer;

        // Only the nearest collider counts: if it has no enabled HittableObject on itself or a
        // parent the result is false, even if one lies behind it.
        if (Physics.Raycast(ray, out hit, Mathf.Infinity, layerMask))
        {
            var hitScript = hit.collider.GetComponentInParent<HittableObject>();
            if (hitScript && hitScript.IsEnabled)
            {
                hitObject = hitScript;
                return true;
            }
        }

        hitObject = null;
        return false;
    }

    protected void AddScore(int arrowScore, string arrowScoreText = null, Color? color = null, bool isBonusShot = false)
    {
        AddScore(activePlayer == playerOneResult, arrowScore, arrowScoreText, color, isBonusShot);
    }

    protected void AddScore(bool forPlayerOne, int arrowScore, string arrowScoreText = null, Color? color = null, bool isBonusShot = false)
    {
        if (forPlayerOne)
        {
            playerOneResult.score += arrowScore;
        }
        else
        {
            playerTwoResult.score += arrowScore;
        }

        // A bonus shot adds an empty scoreboard slot instead of counting a shot; otherwise the
        // shot is counted for the active player, whichever player received the points.
        if (isBonusShot)
        {
            scoreboard.AddEmptySlot(forPlayerOne);
        }
        else
        {
            activePlayer.shotsTaken++;
        }

        // Without explicit text the score itself is shown, e.g. 3 as "3".
        arrowScoreText = arrowScoreText != null ? arrowScoreText : arrowScore.ToString();

        scoreboard.AddArrow(forPlayerOne, arrowScore, arrowScoreText, color);

        var shotResult = forPlayerOne ? playerOneResult : playerTwoResult;
        GaltedorLog.Essential($"Shot taken by {shotResult.playerName}: #{shotResult.shotsTaken} score={arrowScore} ({arrowScoreText}) total={shotResult.score}");
    }

    protected void FinishGame()
    {
        Singleton<PauseManager>.Instance.PauseChangedNotifier -= OnPauseChanged;

        var elapsedMillis = (int)(System.DateTime.Now - gameStart).TotalMilliseconds;
        GaltedorLog.Essential($"Game finished: duration={elapsedMillis}ms player=\"{playerOneResult.playerName}\" score={playerOneResult.score} shots={playerOneResult.shotsTaken}");

        // The final scoreboard update has to run before gameFinished is set, because
        // updateScoreboard skips once it is true; both players get the same duration.
        updateScoreboard();
        gameFinished = true;

        playerOneResult.millis = elapsedMillis;

        if (playerTwoResult != null)
        {
            GaltedorLog.Essential($"Game result: player=\"{playerTwoResult.playerName}\" score={playerTwoResult.score} shots={playerTwoResult.shotsTaken}");
            playerTwoResult.millis = elapsedMillis;
        }

        OnGameFinished(playerOneResult, playerTwoResult, endScreenDelay);
    }

    protected virtual void OnPauseChanged(bool isPaused)
    {
        // Pauses or resumes every HittableObject in the scene, whether or not this controller
        // spawned it.
        foreach (var hittableObject in FindObjectsOfType<HittableObject>())
        {
            hittableObject.SetPaused(isPaused);
        }
    }

    protected virtual void activatePlayerOne()
    {
        activePlayer = playerOneResult;
        scoreboard.SetActiveLeft();

        // Ends the game as soon as the player taking over has no shots left.
        if (!HasMoreShots)
        {
            FinishGame();
        }
    }

    protected virtual void activatePlayerTwo()
    {
        activePlayer = playerTwoResult;
        scoreboard.SetActiveRight();

        if (!HasMoreShots)
        {
            FinishGame();
        }
    }

    /// <summary>
    /// With the default six arrows, once both players have taken six shots, switching to player one
    /// finds no shots left and finishes the game.
    /// </summary>
    protected void switchActivePlayer()
    {
        if (activePlayer == playerOneResult)
        {
            activatePlayerTwo();
        }
        else
        {
            activatePlayerOne();
        }
    }
}
