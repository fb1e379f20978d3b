/*
 * Runs a six-stage hunt in which a fly camera overlooks a terrain scene and the player shoots
 * animals moving on Pegasus flythrough paths. A hit, or using up the allowed shots, starts a break
 * timer. When the break expires, Update destroys the previous animal scene after a delay and
 * instantiates the next one, and the sixth break ends the game through GameOver. The camera tweens
 * to a random view on the first frame and whenever a stage's flythrough finishes, and turns back
 * shortly after a break starts. The shared inspectTimer blocks arrow impacts and drives the
 * scoreboard text, while Update also handles weather, music volume and pausing.
 */
using DG.Tweening;
using Pegasus;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

public class LowPolySafari : GameController {
    protected override int numArrows {
        get { return 6; }
    }
    /// <summary>
    /// Makes the setup block in Update run on the first frame only, after Start has found the
    /// camera and weather objects.
    /// </summary>
    private bool isFirst = true;
    private GameObject goFlyCam;
    /// <summary>
    /// Scale factor from the launch arguments, applied to every AnimatedTarget and to each arrow.
    /// </summary>
    [SerializeField] private float animalSize;
    /// <summary>
    /// Together with animalSize sets the vertical offset of the boar flythrough: the path moves by
    /// changeAltitude minus animalSize, so the defaults 0.9 and 1 lower it by 0.1.
    /// </summary>
    [SerializeField] private float changeAltitude;
    /// <summary>
    /// Stage counter starting at 1: the wolf scene runs while it is 1, and each expired break
    /// spawns the scene for the current value (elk, fox, boar, raccoon, teratorn) and then
    /// increments it; at 6 the game ends.
    /// </summary>
    [SerializeField] private int target = 1;
    /// <summary>
    /// Shots allowed per stage and shots fired so far in the current stage; when targetShots
    /// reaches maxTargetShots a break starts, and a hit resets targetShots to 0.
    /// </summary>
    [SerializeField] private int maxTargetShots = 1;
    [SerializeField] private int targetShots;
    [SerializeField] public int testLevel;
    /// <summary>
    /// When above zero, a hit's points are integer-divided by the number of shots used in the
    /// stage.
    /// </summary>
    [SerializeField] private int divideScore = 1;
    /// <summary>
    /// Number of extra empty scoreboard slots added on the first frame.
    /// </summary>
    [SerializeField] private int moreShots;
    [SerializeField] public int greenShots;
    [SerializeField] private int audioBackgroundOn;
    /// <summary>
    /// inspectTimer is the lockout: while positive, arrow impacts are ignored and the scoreboard
    /// shows B or a countdown; waitTime is the length of each break.
    /// </summary>
    [SerializeField] private float inspectTimer = -1.0f, waitTime = 2.5f;
    private float xPos, yPos;
    /// <summary>
    /// Camera rotation saved by MakeRotate before each turn and restored by MakeRotateOldPos.
    /// </summary>
    private Quaternion oldPos;
    private float duration = 1.0f;
    [SerializeField] public string weather;
    [SerializeField] private GameObject goArrowV1;
    /// <summary>
    /// True while the between-stage break counts down.
    /// </summary>
    [SerializeField] private bool isBreakTimer;
    /// <summary>
    /// Guards GameOver so its cleanup and FinishGame run only once.
    /// </summary>
    [SerializeField] private bool isFinishGame;
    /// <summary>
    /// Set when the stage ended with a hit; if still false during the break, a single zero score is
    /// recorded, with isScore preventing repeats.
    /// </summary>
    [SerializeField] private bool isTargetHit;
    [SerializeField] private bool isScore;
    [SerializeField] private GameObject goWolfScene;
    [SerializeField] private GameObject goElkScene, goFoxScene, goBoarScene, goRaccoonScene, goTeratornScene;
    /// <summary>
    /// goFc0 to goFc5 hold each stage's instantiated scene so the next stage can destroy it; the
    /// goPmFlyCam and pmFlyCam pairs are that stage's camera flythrough manager, looked up by name
    /// after instantiation.
    /// </summary>
    private GameObject goFc0, goFc1, goPmFlyCam1;
    private PegasusManager pmFlyCam1;
    private GameObject goFc2, goPmFlyCam2;
    private PegasusManager pmFlyCam2;
    private GameObject goFc3, goPmFlyCam3;
    private PegasusManager pmFlyCam3;
    private GameObject goFc4, goPmFlyCam4;
    private PegasusManager pmFlyCam4;
    private GameObject goFc5, goPmFlyCam5;
    private PegasusManager pmFlyCam5;
    private GameObject goPmBoar;
    private PegasusManager pmBoar;
    private GameObject goElkLeft, goElkRight, goFox, goFoxBaby, goBoar, goBoarBaby, goTeratorn;
    private Animator elkLeftAnim, elkRightAnim, foxAnim, foxBabyAnim, boarAnim, boarBabyAnim;
    private GameObject goPwVfxRain, goPwVfxSnow;
    private GameObject goBackgroundMusic;
    private AudioSource acBackgroundMusic;
    /// <summary>
    /// isAudioBackgroundPause records whether this class paused the music; isPauseMenuMusicPaused
    /// marks a pause caused by the pause menu, so resuming waits for the global pause to end.
    /// </summary>
    private bool isAudioBackgroundPause;
    private bool isPauseMenuMusicPaused;
    [SerializeField] private float volumeChangeAmount = 0.05f;
    private GameObject goArrowDetection;
    private ArrowDetectionController arrowDetectionController;
    /// <summary>
    /// The AnimatedTarget found for the latest hit; its IsDie flag makes later hits on the same
    /// animal count as misses.
    /// </summary>
    AnimatedTarget ho;
    /// <summary>
    /// breakTimer counts down the break; oldPosTimer counts down the 1.5 s until the camera turns
    /// back.
    /// </summary>
    private float breakTimer, oldPosTimer;
    private bool isGameOver;

    private void Start() {
        goFlyCam = GameObject.Find("FlyCam");
        goPwVfxRain = GameObject.Find("PW_VFX_Rain");
        goPwVfxSnow = GameObject.Find("PW_VFX_Snow");
    }

    private void Update() {
        base.Update();
        // Runs once: extra scoreboard slots, weather, then a fixed start pose for the fly camera
        // and a turn to a random view.
        if (isFirst) {
            isFirst = false;
            for (int i = 0; i < moreShots; i++) {
                scoreboard.AddEmptySlot(true);
            }
            // Any weather value other than Rain or Snow, including the empty default, switches
            // Gaia weather off.
            switch (weather) {
                case "Rain":
                    Gaia.GaiaAPI.SetWeatherEnabled(true);
                    Gaia.GaiaAPI.StartWeatherRain();
                    break;
                case "Snow":
                    Gaia.GaiaAPI.SetWeatherEnabled(true);
                    Gaia.GaiaAPI.StartWeatherSnow();
                    break;
                default:
                    Gaia.GaiaAPI.SetWeatherEnabled(false);
                    break;
            }
            goFlyCam.transform.position = new Vector3(-71.06f, 50.637f, 1.072f);
            goFlyCam.transform.rotation = Quaternion.Euler(12f, 81f, 0f);
            // Random pitch and yaw for the first view; each finished flythrough below picks from
            // its own ranges before calling MakeRotate.
            xPos = Random.Range(4f, 31.75f);
            yPos = Random.Range(74f, 96.5f);
            MakeRotate();
        }

        // Each stage's flythrough is handled once: deactivating its manager object makes the
        // activeSelf check fail on later frames.
        if (goPmFlyCam1 && goPmFlyCam1.activeSelf && pmFlyCam1.m_currentState == PegasusConstants.FlythroughState.Finished) {
            goPmFlyCam1.SetActive(false);
            xPos = Random.Range(10.5f, 32.4f);
            yPos = Random.Range(48.8f, 91.8f);
            MakeRotate();
        }

        if (goPmFlyCam2 && goPmFlyCam2.activeSelf && pmFlyCam2.m_currentState == PegasusConstants.FlythroughState.Finished) {
            goPmFlyCam2.SetActive(false);
            xPos = Random.Range(2f, 37f);
            yPos = Random.Range(-71f, -99.5f);
            MakeRotate();
        }

        if (goPmFlyCam3 && goPmFlyCam3.activeSelf && pmFlyCam3.m_currentState == PegasusConstants.FlythroughState.Finished) {
            goPmFlyCam3.SetActive(false);
            xPos = Random.Range(5.4f, 26.5f);
            yPos = Random.Range(-48.15f, -56.5f);
            MakeRotate();
        }

        if (goPmFlyCam4 && goPmFlyCam4.activeSelf && pmFlyCam4.m_currentState == PegasusConstants.FlythroughState.Finished) {
            goPmFlyCam4.SetActive(false);
            xPos = Random.Range(-6.5f, 28.5f);
            yPos = Random.Range(42.5f, -17f);
            MakeRotate();
        }

        if (goPmFlyCam5 && goPmFlyCam5.activeSelf && pmFlyCam5.m_currentState == PegasusConstants.FlythroughState.Finished) {
            goPmFlyCam5.SetActive(false);
            xPos = Random.Range(-15.5f, 13.5f);
            yPos = Random.Range(90.5f, 103.5f);
            MakeRotate();
        }

        // Holding V with plus or equals raises the music volume by volumeChangeAmount, clamped to
        // 0..1, and stores it as a whole percent, e.g. 0.75 becomes 0.80 and is saved as 80.
        if (Input.GetKey(KeyCode.V)) {
            if (Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus)) {
                float volume = acBackgroundMusic.volume;
                volume += volumeChangeAmount;
                volume = Mathf.Clamp01(volume);
                acBackgroundMusic.volume = volume;
                PlayerPrefs.SetInt("LowPolySafariVolumeBackgroundMusic", Mathf.RoundToInt(volume * 100f));
            }
        }
        // Same with minus, lowering the volume and clamping it at 0.
        if (Input.GetKey(KeyCode.V)) {
            if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus)) {
                float volume = acBackgroundMusic.volume;
                volume -= volumeChangeAmount;
                volume = Mathf.Clamp01(volume);
                acBackgroundMusic.volume = volume;
                PlayerPrefs.SetInt("LowPolySafariVolumeBackgroundMusic", Mathf.RoundToInt(volume * 100f));
            }
        }

        // Music pause handling only runs while background audio is enabled; OnGameCancelled sets
        // it to 0 to stop this block.
        if (audioBackgroundOn == 1 && acBackgroundMusic != null && arrowDetectionController != null) {
            // The pause menu takes priority: music is paused once, and the flag keeps it paused
            // until the menu closes and PauseManager also reports unpaused.
            if (arrowDetectionController.IsPauseMenuOpen) {
                if (!isAudioBackgroundPause) {
                    acBackgroundMusic.Pause();
                    isAudioBackgroundPause = true;
                }
                isPauseMenuMusicPaused = true;
            } else if (isPauseMenuMusicPaused) {
                if (!PauseManager.Instance.IsPaused) {
                    if (isAudioBackgroundPause) {
                        acBackgroundMusic.UnPause();
                        isAudioBackgroundPause = false;
                    }
                    isPauseMenuMusicPaused = false;
                }
            } else if (!arrowDetectionController.EnableMouseClickImpacts && Cursor.visible && !isAudioBackgroundPause) {
                acBackgroundMusic.Pause();
                isAudioBackgroundPause = true;
            } else if (!arrowDetectionController.EnableMouseClickImpacts && !Cursor.visible && isAudioBackgroundPause) {
                acBackgroundMusic.Play();
                isAudioBackgroundPause = false;
            }
        }

        if (isBreakTimer) {
            // From the raccoon stage on, the long lockout set at the break start is cut to
            // waitTime + 2 (4.5 s with the default 2.5); in earlier stages it stays above 20 s
            // until a finished flythrough calls MakeRotate.
            if (target > 4 && inspectTimer > 20f) {
                inspectTimer = waitTime + 2f;
            }
            // A break started by running out of shots records one zero-point red tile.
            if (!isTargetHit && !isScore) {
                AddScore(0, null, GaltedorColors.GALTEDOR_RED, false);
                isScore = true;
            }
            breakTimer -= Time.deltaTime;
            // When the break expires, the flags reset for the next stage and the switch spawns the
            // scene for the current target value.
            if (breakTimer <= 0f) {
                isBreakTimer = false;
                isScore = false;
                isTargetHit = false;
                if (ho) {
                    Debug.Log("BreakTimer -->" + ho.name + " / " + target);
                }
                // isGameOver is only set by case 6, so a break after that goes straight to
                // GameOver and skips the stage switch.
                if (isGameOver) {
                    if (ho) {
                        Debug.Log("End Scene -->" + ho.name);
                    }
                    GameOver();
                    return;
                }
                switch (target) {
                    case 1:
                        // The previous scene is destroyed after 4 s; the new scene's flythrough
                        // manager and the companion animators used by OnArrowImpact are then found
                        // by name.
                        Destroy(goFc0, 4.0f);
                        goFc1 = Instantiate(goElkScene);
                        // Rescales every AnimatedTarget, including the ones just instantiated.
                        AnimalSize();
                        goPmFlyCam1 = GameObject.Find("Pegasus Manager - FlyCam1");
                        pmFlyCam1 = goPmFlyCam1.GetComponent<PegasusManager>();
                        goElkLeft = GameObject.Find("Elk_left");
                        elkLeftAnim = goElkLeft.GetComponent<Animator>();
                        goElkRight = GameObject.Find("Elk_right");
                        elkRightAnim = goElkRight.GetComponent<Animator>();
                        break;
                    case 2:
                        Destroy(goFc1, 4.0f);
                        goFc2 = Instantiate(goFoxScene);
                        AnimalSize();
                        goPmFlyCam2 = GameObject.Find("Pegasus Manager - FlyCam2");
                        pmFlyCam2 = goPmFlyCam2.GetComponent<PegasusManager>();
                        goFox = GameObject.Find("Fox Default");
                        foxAnim = goFox.GetComponent<Animator>();
                        goFoxBaby = GameObject.Find("Fox Fennec");
                        foxBabyAnim = goFoxBaby.GetComponent<Animator>();
                        break;
                    case 3:
                        Destroy(goFc2, 4.0f);
                        goFc3 = Instantiate(goBoarScene);
                        AnimalSize();
                        goPmFlyCam3 = GameObject.Find("Pegasus Manager - FlyCam3");
                        pmFlyCam3 = goPmFlyCam3.GetComponent<PegasusManager>();
                        goBoar = GameObject.Find("Boar");
                        boarAnim = goBoar.GetComponent<Animator>();
                        goBoarBaby = GameObject.Find("Boar Baby");
                        boarBabyAnim = goBoarBaby.GetComponent<Animator>();

                        goPmBoar = GameObject.Find("Pegasus Manager - Boar");
                        pmBoar = goPmBoar.GetComponent<PegasusManager>();
                        // These locals shadow the camera-angle fields; only the boar path's height
                        // changes, and it is shifted before the flythrough is initialised so the
                        // new height applies from the start.
                        float xPos = goPmBoar.transform.localPosition.x;
                        float yPos = goPmBoar.transform.localPosition.y + (changeAltitude - animalSize);
                        float zPos = goPmBoar.transform.localPosition.z;
                        goPmBoar.transform.localPosition = new Vector3(xPos, yPos, zPos);
                        pmBoar.InitialiseFlythrough();
                        pmBoar.StartFlythrough();
                        break;
                    case 4:
                        Destroy(goFc3, 4.0f);
                        goFc4 = Instantiate(goRaccoonScene);
                        AnimalSize();
                        goPmFlyCam4 = GameObject.Find("Pegasus Manager - FlyCam4");
                        pmFlyCam4 = goPmFlyCam4.GetComponent<PegasusManager>();
                        break;
                    case 5:
                        Destroy(goFc4, 4.0f);
                        goFc5 = Instantiate(goTeratornScene);
                        AnimalSize();
                        goPmFlyCam5 = GameObject.Find("Pegasus Manager - FlyCam5");
                        pmFlyCam5 = goPmFlyCam5.GetComponent<PegasusManager>();
                        break;
                    // Sixth break: ends the game, and target still increments to 7 afterwards.
                    case 6:
                        isGameOver = true;
                        GameOver();
                        break;
                }
                target++;
            }
        }

        // Fires MakeRotateOldPos once, 1.5 s after a break starts.
        if (oldPosTimer > 0f) {
            oldPosTimer -= Time.deltaTime;
            if (oldPosTimer <= 0f) {
                MakeRotateOldPos();
            }
        }

        // While locked out, the scoreboard shows B above 2 s and then a rounded-up countdown, e.g.
        // 1.3 s shows 2.
        if (inspectTimer > 0) {
            if (inspectTimer > 2f) {
                scoreboard.SetMiscText("B");
            } else {
                scoreboard.SetMiscText(System.Math.Ceiling(inspectTimer).ToString());
            }
            inspectTimer -= Time.deltaTime;
        } else if (isGameOver) {
            scoreboard.SetMiscText("");
        } else {
            // Otherwise it shows one character per remaining shot: with 3 allowed and 1 fired it
            // shows two; Substring needs the difference to be between 0 and 3.
            scoreboard.SetMiscText("aaa".Substring(0, maxTargetShots - targetShots));
        }

        // Running out of shots starts the same break as a hit, with isTargetHit still false so the
        // break records a zero score.
        if (targetShots >= maxTargetShots && !isBreakTimer && !isGameOver) {
            breakTimer = waitTime;
            isBreakTimer = true;
            inspectTimer = waitTime + 20f;
            oldPosTimer = 1.5f;
            targetShots = 0;
        }
    }

    /// <summary>
    /// Runs its body once because of isFinishGame: it stops any active weather effect, pauses the
    /// music while the cursor is visible, then calls FinishGame.
    /// </summary>
    public void GameOver() {
        if (!isFinishGame) {
            switch (weather) {
                case "Rain":
                    Gaia.GaiaAPI.StopWeatherRain();
                    goPwVfxRain.SetActive(false);
                    Gaia.GaiaAPI.SetWeatherEnabled(false);
                    break;
                case "Snow":
                    Gaia.GaiaAPI.StopWeatherSnow();
                    goPwVfxSnow.SetActive(false);
                    Gaia.GaiaAPI.SetWeatherEnabled(false);
                    break;
            }
            if (Cursor.visible && !isAudioBackgroundPause) {
                acBackgroundMusic.Pause();
                isAudioBackgroundPause = true;
            }
            isFinishGame = true;
            FinishGame();
        }
    }

    /// <summary>
    /// Stops the music and clears the audio flags before the base cancellation; audioBackgroundOn =
    /// 0 disables Update's pause handling.
    /// </summary>
    public override void OnGameCancelled() {
        if (acBackgroundMusic != null) {
            acBackgroundMusic.Stop();
        }
        audioBackgroundOn = 0;
        isAudioBackgroundPause = false;
        isPauseMenuMusicPaused = false;
        base.OnGameCancelled();
    }

    /// <summary>
    /// Reads the launch arguments, with defaults when absent, and looks up the music source and
    /// arrow detection controller that Update relies on.
    /// </summary>
    public override void OnGameLoaded(StartGameMessageArgs gameArgs) {
        base.OnGameLoaded(gameArgs);
        goBackgroundMusic = GameObject.Find("AudioBackground");
        acBackgroundMusic = goBackgroundMusic.GetComponent<AudioSource>();
        goArrowDetection = GameObject.Find("ArrowDetection");
        arrowDetectionController = goArrowDetection.GetComponent<ArrowDetectionController>();
        maxTargetShots = gameArgs.GetIntOrDefault("maxTargetShots", 1);
        divideScore = gameArgs.GetIntOrDefault("divideScore", 1);
        audioBackgroundOn = gameArgs.GetIntOrDefault("audioBackgroundOn", 1);
        int hour = gameArgs.GetIntOrDefault("hour", 11);
        weather = gameArgs.GetStringOrDefault("weather", "");
        animalSize = gameArgs.GetFloatOrDefault("animalSize", 1f);
        changeAltitude = gameArgs.GetFloatOrDefault("changeAltitude", 0.9f);
        Gaia.GaiaAPI.SetTimeOfDayHour(hour);
        // Restores the saved percent volume, falling back to 0.75 when none is saved; e.g. a
        // stored 60 gives 0.6.
        if (audioBackgroundOn == 1) {
            float volume = 0.75f;
            if (PlayerPrefs.HasKey("LowPolySafariVolumeBackgroundMusic")) {
                volume = PlayerPrefs.GetInt("LowPolySafariVolumeBackgroundMusic") / 100f;
            }
            volume = Mathf.Clamp01(volume);
            acBackgroundMusic.volume = volume;
            acBackgroundMusic.Play();
        }
        AnimalSize();
    }

    /// <summary>
    /// The wolf scene is stage one; it is stored in goFc0 so the first break can destroy it.
    /// </summary>
    public override void OnGameStart(StartGameMessageArgs gameArgs) {
        base.OnGameStart(gameArgs);
        goFc0 = Instantiate(goWolfScene);
        AnimalSize();
    }

    /// <summary>
    /// Handles one arrow: it is ignored during the lockout or when the screen position has a zero
    /// coordinate, otherwise it is counted as a shot, drawn as an arrow, and scored if it hits an
    /// animal not yet dying.
    /// </summary>
    public override void OnArrowImpact(Vector2 hitPositionScreen) {
        if (inspectTimer > 0) {
            return;
        }
        base.OnArrowImpact(hitPositionScreen);
        Debug.Log("hitPosScreen x/y --> " + hitPositionScreen.x + " / " + hitPositionScreen.y);
        // This return comes after the base call but before targetShots is incremented, so such an
        // impact uses no shot.
        if (hitPositionScreen.x == 0f || hitPositionScreen.y == 0f) {
            return;
        }
        targetShots++;
        Vector3 hitPos;
        // This controller's transform serves as the launch pose: placed at the camera and aimed at
        // the hit point so the arrow spawns facing it.
        transform.position = Camera.main.transform.position;

        HittableObject hittableObject;
        RaycastHit hit;
        FindObjectAtImpact(hitPositionScreen, out hittableObject, out hit);
        hitPos = hit.point;

        transform.LookAt(hitPos);
        var ArrowPrefabClone = Instantiate(goArrowV1, transform.position, transform.rotation);
        var rb = ArrowPrefabClone.GetComponent<Rigidbody>();
        // The arrow is scaled by animalSize like the animals and removed after 17.5 s.
        float NewScale1 = transform.localScale.x * animalSize;
        float NewScale2 = transform.localScale.y * animalSize;
        float NewScale3 = transform.localScale.z * animalSize;
        rb.transform.localScale = new Vector3(NewScale1, NewScale2, NewScale3);
        Destroy(ArrowPrefabClone, 17.5f);

        RaycastHit hitParentLP;
        // A second raycast from the same screen point places the arrow at the impact and parents
        // it to the collider from FindObjectAtImpact, so it moves with a walking animal.
        if (Physics.Raycast(Camera.main.ScreenPointToRay(hitPositionScreen), out hitParentLP)) {
            rb.transform.position = hitParentLP.point;
            rb.transform.parent = hit.collider.transform;
        }

        bool isPeace = false;
        // An animal already marked IsDie counts as a miss, so a second arrow into a dying animal
        // scores nothing but still uses a shot.
        if (hittableObject) {
            ho = hittableObject.GetComponentInParent<AnimatedTarget>();
            if (ho) {
                isPeace = ho.IsDie;
            }
        }
        if (hittableObject && !isPeace) {
            hittableObject.OnHit(hit);
            GaltedorLog.Essential("Low Poly Safari hit: target=\"" + hittableObject.gameObject.name + "\"");
            // Pauses every Pegasus flythrough whose target shares the hit object's name, stopping
            // the animal on its path.
            foreach (PegasusManager pm in FindObjectsOfType<PegasusManager>()) {
                if (pm.m_target.name == hittableObject.gameObject.name) {
                    Debug.Log("pm / hittableObject -->" + pm.m_target.name + " / " + hittableObject.gameObject.name);
                    pm.PauseFlythrough();
                }
            }
            // Starts the death animation and marks the animal so later hits are ignored.
            hittableObject.GetComponentInParent<Animator>().SetTrigger("DoDie");
            ho.IsDie = true;
            int pointsAwarded = 1;
            // Points by object name: the main animals give 10, the rabbits, fennec fox and boar
            // baby give -5, and any other name gives 1; shooting some animals sends a companion
            // running.
            switch (hittableObject.name) {
                case "Wolf LP":
                    pointsAwarded = 10;
                    break;
                case "Rabbit PA Black":
                    pointsAwarded = -5;
                    break;
                case "Rabbit PA Brown":
                    pointsAwarded = -5;
                    break;
                case "Rabbit PA":
                    pointsAwarded = -5;
                    break;
                case "Elk_left":
                    pointsAwarded = 10;
                    elkRightAnim.SetTrigger("DoRun");
                    break;
                case "Elk_right":
                    pointsAwarded = 10;
                    elkLeftAnim.SetTrigger("DoRun");
                    break;
                case "Fox Default":
                    pointsAwarded = 10;
                    foxBabyAnim.SetTrigger("DoRun");
                    break;
                case "Fox Fennec":
                    pointsAwarded = -5;
                    foxAnim.SetTrigger("DoRun");
                    break;
                case "Boar":
                    pointsAwarded = 10;
                    boarBabyAnim.SetTrigger("DoRun");
                    break;
                case "Boar Baby":
                    pointsAwarded = -5;
                    break;
                case "Raccoon Black PA":
                    pointsAwarded = 10;
                    break;
                case "My_Teratorn":
                    pointsAwarded = 10;
                    goTeratorn = GameObject.Find("My_Teratorn");
                    // Moves the teratorn to height 24.5 over 1 s with DOTween.
                    goTeratorn.transform.DOMoveY(24.5f, 1f);
                    break;
            }
            // Penalties are recorded as red tiles and never divided.
            if (pointsAwarded == -5) {
                AddScore(pointsAwarded, null, GaltedorColors.GALTEDOR_RED);
            } else {
                // Integer division by shots used: 10 points on the third shot becomes 3.
                if (divideScore > 0 && targetShots > 1) {
                    pointsAwarded = pointsAwarded / targetShots;
                }
                AddScore(pointsAwarded);
            }
            // Same break setup as running out of shots, but isTargetHit stops the zero-score
            // entry.
            ho.IsHitTarget = false;
            breakTimer = waitTime;
            isBreakTimer = true;
            inspectTimer = waitTime + 20f;
            targetShots = 0;
            oldPosTimer = 1.5f;
            isTargetHit = true;
        } else {
            GaltedorLog.Essential("Low Poly Safari miss");
            hitPos = Vector3.zero;
        }
    }

    /// <summary>
    /// Forwards the pause state to every PegasusTarget in the scene so moving animals stop and
    /// resume with the game.
    /// </summary>
    protected override void OnPauseChanged(bool isPaused) {
        base.OnPauseChanged(isPaused);
        Debug.Log(string.Format("{0:F3}s OnPauseChanged: {1}", Time.realtimeSinceStartupAsDouble, isPaused));
        Debug.Log("OnPauseChanged: " + isPaused);

        foreach (PegasusTarget pt in FindObjectsOfType<PegasusTarget>()) {
            pt.SetPaused(isPaused);
        }
    }

    /// <summary>
    /// Applies animalSize to every AnimatedTarget currently in the scene; it is called after each
    /// scene instantiation.
    /// </summary>
    private void AnimalSize() {
        foreach (AnimatedTarget animal in FindObjectsOfType<AnimatedTarget>()) {
            animal.AnimalSize(animalSize);
        }
    }

    /// <summary>
    /// Saves the current rotation and tweens the fly camera to pitch xPos and yaw yPos over
    /// duration; before the last stage it also cuts a lockout above 1 s to duration + 0.2 (1.2 s),
    /// so shooting opens just after the turn.
    /// </summary>
    private void MakeRotate() {
        oldPos = goFlyCam.transform.rotation;
        Vector2 endValue = new Vector2(xPos, yPos);
        goFlyCam.transform.DORotate(new Vector3(endValue.x, endValue.y, transform.rotation.z), duration);
        if (target < 6 && inspectTimer > 1f) {
            inspectTimer = duration + 0.2f;
        }
    }

    /// <summary>
    /// Turns the camera back to the rotation saved by MakeRotate; in the last stage it turns to a
    /// fixed view instead, and after game over it does nothing.
    /// </summary>
    private void MakeRotateOldPos() {
        if (target == 6) {
            Vector2 endValue = new Vector2(17.6f, 95.5f);
            goFlyCam.transform.DORotate(new Vector3(endValue.x, endValue.y, transform.rotation.z), duration);
            return;
        }
        if (!isGameOver) {
            goFlyCam.transform.DORotate(oldPos.eulerAngles, duration);
        }
    }
}
