/*
 * Runs an archery game over video by playing each clip on two VideoPlayers at once: one shows the
 * normal clip on one quad, the other shows a matching red-point clip on a second quad that is
 * swapped in whenever play is held. Update drives the game frame by frame. When an impact arrives
 * through OnArrowImpact, it starts an inspection timer, and Update then pauses both players, shows
 * the red-point quad, reads a screenshot to decide whether the hit landed on a red dot, scores it
 * and resumes. Clips come from an .m3u playlist that LoadPlaylist reads, optionally shuffles and
 * hands to PlayCurrentVideo, which resolves each entry into a normal path and a red-point path.
 * Held key chords checked in Update change the playlist, shuffle, group size, delay, volume and a
 * manual hold, and these settings persist in PlayerPrefs.
 */
using UnityEngine;
using System.Collections;
using SimpleFileBrowser;
using System.IO;
using System.Collections.Generic;
using UnityEngine.Video;
using System.Linq;
using System;

public class PlayVideo : GameController
{
    /// <summary>
    /// Selects the per-level PlayerPrefs keys for the playlist path and shuffle mode;
    /// arrowsPerVideo, timeToNextVideo and background volume use keys shared by every level.
    /// </summary>
    [SerializeField]
    private int level;
    [SerializeField]
    private int audioBackgroundOn;
    /// <summary>
    /// Shots beyond the base numArrows: OnGameLoaded sets it to shots minus 6, Update adds this
    /// many empty scoreboard slots once, and the game ends after 6 plus this many shots.
    /// </summary>
    [SerializeField]
    private int moreShots;
    private bool isFirst = true;
    [SerializeField]
    private GameObject goArrowV1;

    /// <summary>
    /// Overwritten in the first-frame setup by the level's saved path when one exists, and later by
    /// a file chosen in the dialog.
    /// </summary>
    [SerializeField]
    private string m3uFilePath;
    /// <summary>
    /// Arrows counted against one clip before the playlist advances; 0 means arrows never advance
    /// the clip, so it plays to its end. Set by the P chords and saved.
    /// </summary>
    [SerializeField]
    private int arrowsPerVideo;
    /// <summary>
    /// Whole seconds between the last arrow of a group and the switch to the next clip. It is saved
    /// as seconds times 100 and read back with integer division, so 3 is saved as 300 and loads as
    /// 3.
    /// </summary>
    [SerializeField]
    private int timeToNextVideo;
    /// <summary>
    /// Index of the next playlist entry to start; PlayCurrentVideo increments it after starting a
    /// clip, so while a clip plays it points one past that clip.
    /// </summary>
    [SerializeField]
    private int currentVideoIndex;
    [SerializeField]
    private List<string> playlist;

    private bool _initDone;          // прапор щоб Awake не переінціалізував

    /// <summary>
    /// Arrows counted against the current clip since the last completed group; reset when it
    /// reaches arrowsPerVideo or when a P chord changes the group size.
    /// </summary>
    private int arrowsThisVideo;
    /// <summary>
    /// True while background music is held because the cursor is visible, so Update pauses and
    /// resumes it only once per change.
    /// </summary>
    private bool isAudioBackgroundPause = false;

    /// <summary>
    /// The two quads show the two players' output; enabling one and disabling the other picks which
    /// picture is on screen.
    /// </summary>
    private GameObject goQuadCinemaRedPoint;
    private GameObject goQuadCinema;
    private MeshRenderer mrQuadCinemaRedPoint;
    private MeshRenderer mrQuadCinema;

    private GameObject goPlayVideoRedPoint;
    private VideoPlayer playVideoRedPoint;

    private GameObject goPlayVideo;
    private VideoPlayer playVideo;

    private GameObject goArrowDetection;
    private ArrowDetectionController arrowDetectionController;

    private bool isFinishGame;

    private GameObject goScenesCamera;
    private GameObject goSpherePrefab;

    private GameObject goBackgroundMusic;
    private AudioSource acBackgroundMusic;

    private GameObject goAudioAnnouncer;
    private AudioSource asAudioAnnouncer;

    [SerializeField]
    private float volumeChangeAmount = 0.05f;

    public AudioClip acShuffleOn;
    public AudioClip acShuffleOff;
    public AudioClip acNoVideoChange;
    public AudioClip ac1PlayerVideoChange;
    public AudioClip ac2PlayersInAGroup;
    public AudioClip ac3PlayersInAGroup;
    public AudioClip ac4PlayersInAGroup;
    public AudioClip acEndOfGame;
    public AudioClip acPlayer1;
    public AudioClip acPlayer2;
    public AudioClip acPlayer3;
    public AudioClip acPlayer4;

    public AudioClip ac1SecondToTheNextVideo;
    public AudioClip ac2SecondsToTheNextVideo;
    public AudioClip ac3SecondsToTheNextVideo;
    public AudioClip ac4SecondsToTheNextVideo;
    public AudioClip ac5SecondsToTheNextVideo;
    public AudioClip ac6SecondsToTheNextVideo;
    [SerializeField]
    private string videoFolderPathRedPoint = "";

    /// <summary>
    /// LoadPlaylist recomputes both folders from the playlist location, so these serialized
    /// defaults only matter before the first load.
    /// </summary>
    [SerializeField]
    private string videoFolderPath = "C:/Videos/";
    [SerializeField]
    private string playlistFileName = "List_001.m3u";

    /// <summary>
    /// Countdown to the next PlayCurrentVideo after a completed group; values at or below 0 mean no
    /// switch is pending.
    /// </summary>
    private float timerToNextVideo = -1f;
    /// <summary>
    /// Seconds of inspection left after an impact. While positive, both players are held, the
    /// red-point quad is shown, Tab and Enter are ignored and new impacts are dropped. The game can
    /// only finish while it is below 0.
    /// </summary>
    private float inspectTimer = -1f;

    /// <summary>
    /// Inspection length after a plain impact and after a red-dot hit; OnGameLoaded can replace
    /// both from game arguments.
    /// </summary>
    private float redPointTime = 2f;
    private float redPointByHitTime = 0.3f;

    /// <summary>
    /// Frames elapsed in the current inspection; Update uses it to schedule the marker reset and
    /// the hit evaluation on later frames.
    /// </summary>
    private int counter = 0;
    private Vector2 positionScreen;
    /// <summary>
    /// isVideoPausedKey marks a Tab hold, which outlasts inspections and PauseManager pauses;
    /// isVideoPaused tracks whether both players are paused for any reason; resumeAfterPausePending
    /// asks the next Update to resume after PauseManager unpauses.
    /// </summary>
    private bool isVideoPausedKey = false;
    private bool isVideoPaused = false;
    private bool resumeAfterPausePending = false;

    /// <summary>
    /// isListFinish stops playback for good and makes Update finish the game; isRedDotVideo tells
    /// whether the current clip has its own red-point file; playedSinceReload records that a clip
    /// started since the last LoadPlaylist; beginnTimerRP keeps the red-point quad up for a clip's
    /// first second.
    /// </summary>
    private bool isListFinish;
    private bool isRedDotVideo;
    private bool playedSinceReload;
    private float beginnTimerRP;

    protected override int numArrows { get { return 6; } }

    /// <summary>
    /// Screen-pixel search area for GetRedCircleCenter and the red channel (0..1) a pixel must
    /// reach, with green and blue below the same value, to count as red.
    /// </summary>
    private int circleRadius = 100;
    private int circleDiameter = 200;
    private float redThreshold = 0.9f;

    private void Start()
    {
        Debug.Log("cs_________________________________ Start");
    }

    /// <summary>
    /// GameController setup runs first, then scene objects are resolved; EnsureInit's guard makes a
    /// repeated call do nothing.
    /// </summary>
    private void Awake()
    {
        Debug.Log("cs_________________________________ Awake");

        base.Awake();               // ← ваш існуючий код GameController
        EnsureInit();               // уникаємо повторної ініціалізації
    }

    /// <summary>
    /// Finds scene objects by name and caches their components; a missing object leaves its fields
    /// null. Only the red-point player gets the loop-end and error handlers, so clip switching at a
    /// clip's end and error skipping both follow that player. Saved arrowsPerVideo and
    /// timeToNextVideo replace the serialized values.
    /// </summary>
    private void EnsureInit()
    {
        if (_initDone) return;

        goScenesCamera = GameObject.Find("ScenesCamera");
        if (goScenesCamera != null)
        {
            goScenesCamera.transform.position = new Vector3(-2f, 1.98f, -5f);
            goScenesCamera.transform.rotation = Quaternion.Euler(0, 0, 0);
        }

        goPlayVideoRedPoint = GameObject.Find("PlayVideoRedPoint");
        playVideoRedPoint = goPlayVideoRedPoint
                            ? goPlayVideoRedPoint.GetComponentInChildren<VideoPlayer>(true)
                            : null;

        goPlayVideo = GameObject.Find("PlayVideo");
        playVideo = goPlayVideo
                            ? goPlayVideo.GetComponentInChildren<VideoPlayer>(true)
                            : null;

        goSpherePrefab = GameObject.Find("Sphere");

        goQuadCinemaRedPoint = GameObject.Find("QuadCinemaRedPoint");
        goQuadCinema = GameObject.Find("QuadCinema");

        mrQuadCinemaRedPoint = goQuadCinemaRedPoint
                            ? goQuadCinemaRedPoint.GetComponent<MeshRenderer>()
                            : null;
        mrQuadCinema = goQuadCinema
                            ? goQuadCinema.GetComponent<MeshRenderer>()
                            : null;

        if (playVideoRedPoint != null)
        {
            playVideoRedPoint.loopPointReached += OnLoopPointReached;  // ваш обробник
            playVideoRedPoint.errorReceived += onVideoPlayerError;
        }

        goBackgroundMusic = GameObject.Find("AudioBackground");
        acBackgroundMusic = goBackgroundMusic
                            ? goBackgroundMusic.GetComponent<AudioSource>()
                            : null;

        goAudioAnnouncer = GameObject.Find("AudioAnnouncer");
        asAudioAnnouncer = goAudioAnnouncer
                            ? goAudioAnnouncer.GetComponent<AudioSource>()
                            : null;

        if (PlayerPrefs.HasKey("PlayVideoArrowsPerVideo"))
        {
            arrowsPerVideo = PlayerPrefs.GetInt("PlayVideoArrowsPerVideo");
        }
        if (PlayerPrefs.HasKey("PlayVideoTimeToNextVideo"))
        {
            // Integer division drops any fraction of the saved value, so a saved 250 loads as 2.
            timeToNextVideo = PlayerPrefs.GetInt("PlayVideoTimeToNextVideo")/100;
        }

        _initDone = true;
    }

    /// <summary>
    /// Order within a frame matters: list end is handled first and returns, one-time setup waits
    /// for the scoreboard, then come the pending resume, the inspection, the next-video countdown,
    /// key chords, the red-point intro timer and last the shot-limit check.
    /// </summary>
    void Update()
    {
        base.Update();

        // isFinishGame ensures FinishGame runs once, even though both this branch and the
        // shot-limit check at the end can reach it.
        if (isListFinish && !isFinishGame)
        {
            isFinishGame = true;
            FinishGame();
            return;
        }
        // isFirst is cleared only on a frame where scoreboard is set, so earlier frames simply
        // retry.
        if (isFirst)
        {
            Debug.Log("cs_________________________________ is_first");
            if (scoreboard)
            {
                isFirst = false;
                for (int i = 0; i < moreShots; i++)
                {
                    scoreboard.AddEmptySlot(true);
                }

                if (audioBackgroundOn == 1)
                {
                    float volume = 0.75f; // базове значення
                    if (PlayerPrefs.HasKey("PlayVideoVolumeBackgroundMusic"))
                    {
                        // Volume is saved as an integer percent, so 75 becomes 0.75; the clamp
                        // limits saved values outside 0..100.
                        volume = PlayerPrefs.GetInt("PlayVideoVolumeBackgroundMusic") / 100f;
                    }
                    volume = Mathf.Clamp01(volume); // обмеження 0..1

                    if (acBackgroundMusic != null)
                    {
                        acBackgroundMusic.volume = volume;
                        acBackgroundMusic.Play();
                    }
                }

                if (PlayerPrefs.HasKey("PlayVideoM3uFilePath" + level.ToString()))
                {
                    m3uFilePath = PlayerPrefs.GetString("PlayVideoM3uFilePath" + level.ToString());
                }
                // With no path, the dialog coroutine loads the playlist on a later frame, so the
                // pause below happens before that first clip starts. With a path, LoadPlaylist
                // starts a clip at once and the pause below holds it.
                if (string.IsNullOrEmpty(m3uFilePath))
                {
                    m3uFilePathInput();
                }
                else
                {
                    LoadPlaylist();
                }

                playVideoRedPoint.Pause();
                playVideo.Pause();
                isVideoPaused = true;
            }
        }

        // While mouse-click impacts are off, background music follows the cursor: a visible cursor
        // pauses it and hiding the cursor resumes it. The flag keeps Pause and Play from repeating
        // every frame.
        if (audioBackgroundOn == 1 && arrowDetectionController != null && !arrowDetectionController.EnableMouseClickImpacts)
        {
            if (Cursor.visible && !isAudioBackgroundPause)
            {
                acBackgroundMusic.Pause();
                isAudioBackgroundPause = true;
            }
            else if (!Cursor.visible && isAudioBackgroundPause)
            {
                acBackgroundMusic.Play();
                isAudioBackgroundPause = false;
            }
        }

        // A PauseManager unpause resumes play one frame later, and only when no inspection runs
        // and Tab is not holding; otherwise the inspection end or Tab resumes it.
        if (resumeAfterPausePending)
        {
            resumeAfterPausePending = false;
            // пауза завершилась – перевіряємо умови й стартуємо "нормальне" відео
            if (!Singleton<PauseManager>.Instance.IsPaused &&
                 inspectTimer <= 0 && !isVideoPausedKey)
            {
                playVideoRedPoint.Play();
                playVideo.Play();
                isVideoPaused = false;
                mrQuadCinema.enabled = true;
                mrQuadCinemaRedPoint.enabled = false;
            }
        }


        // The first inspection frame pauses both players and shows the red-point quad. Frames are
        // then counted: arrow markers reset on the second frame and the hit is evaluated on the
        // fifth, several rendered frames after the red-point quad was enabled.
        if (inspectTimer > 0)
        {
            if (!isVideoPaused)
            {
                mrQuadCinema.enabled = false;
                mrQuadCinemaRedPoint.enabled = true;
                playVideo.Pause();
                playVideoRedPoint.Pause();
                isVideoPaused = true;
            }
            if (counter == 1)
            {
                arrowDetectionController.ResetArrowMarkers();
            }

            if (counter == 4)
            {

                // A red-dot hit scores 10 labelled X and shortens the inspection to
                // redPointByHitTime. A miss scores 0 only when the clip has its own red-point
                // file; clips without one record nothing for a miss.
                if (IsRedCircle(positionScreen))
                {
                    Debug.Log("hit on red circle!");
                    AddScore(10, "X");
                    inspectTimer = redPointByHitTime;
                }
                else if(isRedDotVideo)
                {
                    Debug.Log("no hit!");
                    AddScore(0, null, GaltedorColors.GALTEDOR_RED);
                }

                // The spawned arrow is removed after the current inspectTimer, either redPointTime
                // or redPointByHitTime after a hit; a group-end change to inspectTimer below does
                // not alter that lifetime.
                GameObject arrowInstance = Instantiate(goArrowV1, transform.position, transform.rotation);

                // Get the rigidbody from the newly instantiated arrow
                Rigidbody rb = arrowInstance.GetComponent<Rigidbody>();

                // Error checking
                if (rb == null)
                {
                    Debug.Log("No ArrowV1 Prefab assigned!");
                }

                // Destroy this template object.
                Destroy(arrowInstance, inspectTimer);

                // Standard Position Calcs;
                Ray ray = Camera.main.ScreenPointToRay(positionScreen);
                RaycastHit hit;
                if (Physics.Raycast(ray, out hit))
                {
                    rb.transform.position = hit.point;
                }

                // Example with arrowsPerVideo 3 and timeToNextVideo 2: the third arrow resets
                // arrowsThisVideo to 0 and sets both timers to 2, so the red-point frame stays up
                // for 2 seconds and the next clip starts as the countdown runs out.
                if (arrowsPerVideo > 0)
                {
                    arrowsThisVideo++;
                    if (arrowsThisVideo == arrowsPerVideo)
                    {
                        timerToNextVideo = timeToNextVideo;
                        inspectTimer = timeToNextVideo;
                        arrowsThisVideo = 0;
                    }
                    // At the shot limit the end-of-game clip plays. Otherwise, for groups of two
                    // or more, the announcer calls the number arrowsThisVideo plus 1; after the
                    // third arrow of a group of 3 the count is 0, so it calls 1. Only numbers 1 to
                    // 4 have clips.
                    if (activePlayer.shotsTaken >= numArrows + moreShots)
                    {
                        asAudioAnnouncer.clip = acEndOfGame;
                        asAudioAnnouncer.Play();
                    }
                    else
                    {
                        if (arrowsPerVideo > 1)
                        {
                            switch (arrowsThisVideo + 1)
                            {
                                case 1:
                                    asAudioAnnouncer.clip = acPlayer1;
                                    asAudioAnnouncer.Play();
                                    break;
                                case 2:
                                    asAudioAnnouncer.clip = acPlayer2;
                                    asAudioAnnouncer.Play();
                                    break;
                                case 3:
                                    asAudioAnnouncer.clip = acPlayer3;
                                    asAudioAnnouncer.Play();
                                    break;
                                case 4:
                                    asAudioAnnouncer.clip = acPlayer4;
                                    asAudioAnnouncer.Play();
                                    break;
                                default:

                                    break;
                            }
                        }
                    }
                }
            }
            counter++;

            // Shows the remaining seconds rounded up: 1.4 shows 2 and 0.2 shows 1.
            scoreboard.SetMiscText(Math.Ceiling(inspectTimer).ToString());
            inspectTimer -= Time.deltaTime;
            // When inspection ends, the counter and text clear. Play resumes only if neither
            // PauseManager nor Tab holds it; otherwise the red-point quad stays up until one of
            // those resumes.
            if (inspectTimer <= 0)
            {
                counter = 0;
                scoreboard.SetMiscText("");
                if (!Singleton<PauseManager>.Instance.IsPaused && !isVideoPausedKey)
                {
                    playVideoRedPoint.Play();
                    playVideo.Play();
                    isVideoPaused = false;
                    mrQuadCinema.enabled = true;
                    mrQuadCinemaRedPoint.enabled = false;
                }
            }
        }
        // The countdown fires PlayCurrentVideo once it crosses 0. A T chord sets it to 0, which
        // cancels a pending switch because only positive values count down.
        if (timerToNextVideo > 0)
        {
            timerToNextVideo -= Time.deltaTime;
            if (timerToNextVideo <= 0)
            {
                PlayCurrentVideo();
            }
        }

        // Tab toggles a manual hold and is ignored during inspection; while held, impacts are
        // dropped and PauseManager unpauses do not resume play.
        if (Input.GetKeyDown(KeyCode.Tab) && inspectTimer <= 0)
        {
            if (isVideoPaused)
            {
                playVideoRedPoint.Play();
                playVideo.Play();
                isVideoPaused = false;
                isVideoPausedKey = false;
                mrQuadCinema.enabled = true;
                mrQuadCinemaRedPoint.enabled = false;
            }
            else
            {
                playVideoRedPoint.Pause();
                playVideo.Pause();
                isVideoPaused = true;
                isVideoPausedKey = true;
                mrQuadCinema.enabled = false;
                mrQuadCinemaRedPoint.enabled = true;
            }
        }
        //"enter" choose next video
        if (Input.GetKeyDown(KeyCode.Return) && inspectTimer <= 0)
        {
            // While a group is in progress, PlayCurrentVideo steps the index back, so Enter
            // replays the current clip instead of advancing.
            PlayCurrentVideo();
        }
        //"file + target"
        if (Input.GetKey(KeyCode.F))
        {
            // F with plus opens the playlist file dialog.
            if (Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus))
            {
                m3uFilePathInput();
            }
        }
        //"shuffle + target"
        if (Input.GetKey(KeyCode.S))
        {
            // S with plus or minus stores mode 3 or 2 and reloads; LoadPlaylist reads 3 as forced
            // shuffle and 2 as forced playlist order, then stores 1 or 0.
            if (Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus))
            {
                PlayerPrefs.SetInt("PlayVideoShuffle" + level.ToString(), 3);
                LoadPlaylist();
            }
        }
        //"shuffle - target"
        if (Input.GetKey(KeyCode.S))
        {
            if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus))
            {
                PlayerPrefs.SetInt("PlayVideoShuffle" + level.ToString(), 2);
                LoadPlaylist();
            }
        }
        //"p0" 
        if (Input.GetKey(KeyCode.P))
        {
            // P with a digit sets the group size and restarts counting; 0 turns off clip changes
            // driven by arrows. The setting applies to every level.
            if (Input.GetKeyDown(KeyCode.Alpha0) || Input.GetKeyDown(KeyCode.Keypad0))
            {
                arrowsThisVideo = 0;
                arrowsPerVideo = 0;
                PlayerPrefs.SetInt("PlayVideoArrowsPerVideo", arrowsPerVideo);
                asAudioAnnouncer.clip = acNoVideoChange;
                asAudioAnnouncer.Play();
            }
        }
        //"p1"
        if (Input.GetKey(KeyCode.P))
        {
            if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1))
            {
                arrowsThisVideo = 0;
                arrowsPerVideo = 1;
                PlayerPrefs.SetInt("PlayVideoArrowsPerVideo", arrowsPerVideo);
                asAudioAnnouncer.clip = ac1PlayerVideoChange;
                asAudioAnnouncer.Play();
            }
        }
        //"p2"
        if (Input.GetKey(KeyCode.P))
        {
            if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2))
            {
                arrowsThisVideo = 0;
                arrowsPerVideo = 2;
                PlayerPrefs.SetInt("PlayVideoArrowsPerVideo", arrowsPerVideo);
                asAudioAnnouncer.clip = ac2PlayersInAGroup;
                asAudioAnnouncer.Play();
            }
        }
        //"p3"
        if (Input.GetKey(KeyCode.P))
        {
            if (Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Keypad3))
            {
                arrowsThisVideo = 0;
                arrowsPerVideo = 3;
                PlayerPrefs.SetInt("PlayVideoArrowsPerVideo", arrowsPerVideo);
                asAudioAnnouncer.clip = ac3PlayersInAGroup;
                asAudioAnnouncer.Play();
            }
        }
        //"p4"
        if (Input.GetKey(KeyCode.P))
        {
            if (Input.GetKeyDown(KeyCode.Alpha4) || Input.GetKeyDown(KeyCode.Keypad4))
            {
                arrowsThisVideo = 0;
                arrowsPerVideo = 4;
                PlayerPrefs.SetInt("PlayVideoArrowsPerVideo", arrowsPerVideo);
                asAudioAnnouncer.clip = ac4PlayersInAGroup;
                asAudioAnnouncer.Play();
            }
        }
        //"t1"
        if (Input.GetKey(KeyCode.T))
        {
            if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1))
            {
                // T with a digit sets the delay in seconds, saves it times 100 (3 becomes 300) and
                // cancels any pending countdown by setting it to 0.
                timerToNextVideo = 0;
                timeToNextVideo = 1;
                PlayerPrefs.SetInt("PlayVideoTimeToNextVideo", Mathf.RoundToInt(timeToNextVideo * 100.0f));
                asAudioAnnouncer.clip = ac1SecondToTheNextVideo;
                asAudioAnnouncer.Play();
            }
        }
        //"t2"
        if (Input.GetKey(KeyCode.T))
        {
            if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2))
            {
                timerToNextVideo = 0;
                timeToNextVideo = 2;
                PlayerPrefs.SetInt("PlayVideoTimeToNextVideo", Mathf.RoundToInt(timeToNextVideo * 100.0f));
                asAudioAnnouncer.clip = ac2SecondsToTheNextVideo;
                asAudioAnnouncer.Play();
            }
        }
        //"t3"
        if (Input.GetKey(KeyCode.T))
        {
            if (Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Keypad3))
            {
                timerToNextVideo = 0;
                timeToNextVideo = 3;
                PlayerPrefs.SetInt("PlayVideoTimeToNextVideo", Mathf.RoundToInt(timeToNextVideo * 100.0f));
                asAudioAnnouncer.clip = ac3SecondsToTheNextVideo;
                asAudioAnnouncer.Play();
            }
        }
        //"t4"
        if (Input.GetKey(KeyCode.T))
        {
            if (Input.GetKeyDown(KeyCode.Alpha4) || Input.GetKeyDown(KeyCode.Keypad4))
            {
                timerToNextVideo = 0;
                timeToNextVideo = 4;
                PlayerPrefs.SetInt("PlayVideoTimeToNextVideo", Mathf.RoundToInt(timeToNextVideo * 100.0f));
                asAudioAnnouncer.clip = ac4SecondsToTheNextVideo;
                asAudioAnnouncer.Play();
            }
        }
        //"t5"
        if (Input.GetKey(KeyCode.T))
        {
            if (Input.GetKeyDown(KeyCode.Alpha5) || Input.GetKeyDown(KeyCode.Keypad5))
            {
                timerToNextVideo = 0;
                timeToNextVideo = 5;
                PlayerPrefs.SetInt("PlayVideoTimeToNextVideo", Mathf.RoundToInt(timeToNextVideo * 100.0f));
                asAudioAnnouncer.clip = ac5SecondsToTheNextVideo;
                asAudioAnnouncer.Play();
            }
        }
        //"t6"
        if (Input.GetKey(KeyCode.T))
        {
            if (Input.GetKeyDown(KeyCode.Alpha6) || Input.GetKeyDown(KeyCode.Keypad6))
            {
                timerToNextVideo = 0;
                timeToNextVideo = 6;
                PlayerPrefs.SetInt("PlayVideoTimeToNextVideo", Mathf.RoundToInt(timeToNextVideo * 100.0f));
                asAudioAnnouncer.clip = ac6SecondsToTheNextVideo;
                asAudioAnnouncer.Play();
            }
        }


        // "background music volume up"
        if (Input.GetKey(KeyCode.V))
        {
            // V with plus or minus moves background volume by volumeChangeAmount within 0..1 and
            // saves it as an integer percent: 0.75 plus 0.05 saves 80.
            if (Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus))
            {
                float vol = acBackgroundMusic.volume;
                vol += volumeChangeAmount;
                vol = Mathf.Clamp01(vol);
                acBackgroundMusic.volume = vol;
                PlayerPrefs.SetInt("PlayVideoVolumeBackgroundMusic", Mathf.RoundToInt(vol * 100f));
            }
        }

        // ------- "background music volume down" -------
        if (Input.GetKey(KeyCode.V))
        {
            if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus))
            {
                float vol = acBackgroundMusic.volume;
                vol -= volumeChangeAmount;
                vol = Mathf.Clamp01(vol);
                acBackgroundMusic.volume = vol;
                PlayerPrefs.SetInt("PlayVideoVolumeBackgroundMusic", Mathf.RoundToInt(vol * 100f));
            }
        }

        // The red-point intro of a new clip counts down only while video plays, so any hold
        // lengthens it.
        if (beginnTimerRP > 0f && !isVideoPaused)
        {
            beginnTimerRP -= Time.deltaTime;
            // Таймер закінчився – повертаємо «живе» відео і прибираємо червоний cinema-quad
            if (beginnTimerRP <= 0f)
            {
                mrQuadCinema.enabled = true;       // показуємо основне quad-cinema
                mrQuadCinemaRedPoint.enabled = false;     // ховаємо версію з «червоною точкою»
            }
        }

        // The game ends once the active player has taken numArrows plus moreShots shots and
        // inspectTimer is below 0, so the last arrow's inspection runs out first; the music object
        // is deactivated before FinishGame.
        if (activePlayer.shotsTaken >= numArrows + moreShots && inspectTimer < 0 && !isFinishGame)
        {
            Debug.Log("cs_________________________________ FinishGame");
            goBackgroundMusic.SetActive(false);
            isFinishGame = true;
            FinishGame();
        }
    }

    /// <summary>
    /// Reads game arguments with defaults of level 2, 12 shots, music on and 2 s and 0.3 s
    /// inspections; 12 shots gives moreShots 12 - 6 = 6. arrowDetectionController is set only here,
    /// so the music-following check in Update stays off until this runs.
    /// </summary>
    public override void OnGameLoaded(StartGameMessageArgs gameArgs)
    {
        Debug.Log("cs_________________________________ OnGameLoaded");

        base.OnGameLoaded(gameArgs);

        goArrowDetection = GameObject.Find("ArrowDetection");
        arrowDetectionController = goArrowDetection.GetComponent<ArrowDetectionController>();

        level = gameArgs.GetIntOrDefault("level", 2);
        int shots = gameArgs.GetIntOrDefault("shots", 12);
        audioBackgroundOn = gameArgs.GetIntOrDefault("audioBackgroundOn", 1);

        redPointTime = gameArgs.GetFloatOrDefault("redPointTime", 2f);
        redPointByHitTime = gameArgs.GetFloatOrDefault("redPointByHitTime", 0.3f);

        moreShots = shots - numArrows;
    }

    /// <summary>
    /// Starts both players; the first-frame setup in Update can pause them again after it loads the
    /// playlist.
    /// </summary>
    public override void OnGameStart(StartGameMessageArgs gameArgs)
    {
        base.OnGameStart(gameArgs);
        Debug.Log("cs_________________________________ OnGameStart");
        playVideoRedPoint.Play();
        playVideo.Play();
        isVideoPaused = false;
    }


    /// <summary>
    /// Handles an arrow impact: stores the hit position and starts the inspect timer.
    /// </summary>
    /// <param name="hitPositionScreen">Screen position of the hit</param>
    public override void OnArrowImpact(Vector2 hitPositionScreen)
    {
        // Impacts during an inspection, under a Tab hold or after the list has ended return before
        // base handling, so the base class never sees them either.
        if (inspectTimer > 0 || isVideoPausedKey || isListFinish) return;

        base.OnArrowImpact(hitPositionScreen);

        positionScreen = hitPositionScreen;
        inspectTimer = redPointTime;
    }

    /// <summary>
    /// Pausing shows the red-point quad and pauses both players unless Tab already holds them.
    /// Unpausing only raises resumeAfterPausePending, so Update decides on the next frame whether
    /// play may resume.
    /// </summary>
    protected override void OnPauseChanged(bool isPaused)
    {
        base.OnPauseChanged(isPaused);
        // Pause events that arrive before EnsureInit has run are ignored, since the fields are not
        // resolved yet.
        if (!_initDone) return;

        if (mrQuadCinema == null ||
            mrQuadCinemaRedPoint == null ||
            playVideoRedPoint == null ||
            playVideo == null)
        {
            // Видео может не быть – в таком случае бросать NullReference не нужно
            return;
        }

        if (isPaused)
        {
            resumeAfterPausePending = false;
            if (!isVideoPausedKey)
            {
                mrQuadCinema.enabled = false;
                mrQuadCinemaRedPoint.enabled = true;

                playVideoRedPoint.Pause();
                playVideo.Pause();
                isVideoPaused = true;
            }
        }
        else
        {
            resumeAfterPausePending = true;
        }
    }

    // -----------------------------------------------------------------------
    //  Системные события UnityEngine.Video.VideoPlayer
    // -----------------------------------------------------------------------
    private void OnLoopPointReached(VideoPlayer vp)
    {
        // відео закінчилося – запустити наступне
        PlayCurrentVideo();
    }

    /// <summary>
    /// Returns true when GetRedCircleCenter finds a red dot under the impact, and marks the dot's
    /// center with a small sphere for redPointByHitTime. A center of exactly Vector3.zero counts as
    /// a miss.
    /// </summary>
    private bool IsRedCircle(Vector2 m_Position)
    {
        Vector3 center = GetRedCircleCenter(m_Position);
        if (center != Vector3.zero)
        {
            Debug.Log("Clicked on red circle!");
            GameObject spherePrefabInstance = Instantiate(goSpherePrefab, center, Quaternion.identity);
            spherePrefabInstance.transform.localScale = new Vector3(0.04f, 0.04f, 0.04f);
            Destroy(spherePrefabInstance, redPointByHitTime);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Captures the screen, checks that the impact pixel is red, then averages the coordinates of
    /// all red pixels within circleRadius of it to find the dot's centroid. The centroid is
    /// accepted only if a ray through it hits the red-point quad; every other outcome returns
    /// Vector3.zero.
    /// </summary>
    private Vector3 GetRedCircleCenter(Vector2 m_position)
    {
        Texture2D screenTexture = ScreenCapture.CaptureScreenshotAsTexture();
        Color pixelColor = screenTexture.GetPixel((int)m_position.x, (int)m_position.y);

        if (pixelColor.r >= redThreshold && pixelColor.g < redThreshold && pixelColor.b < redThreshold)
        {
            int startX = (int)m_position.x - circleRadius;
            int startY = (int)m_position.y - circleRadius;

            int redPixelCount = 0;
            int sumX = 0;
            int sumY = 0;


            for (int x = 0; x < circleDiameter; x++)
            {
                for (int y = 0; y < circleDiameter; y++)
                {
                    // The distance is truncated to an int before the test, so a pixel 70 across
                    // and 72 up (about 100.4 away) still counts as inside radius 100.
                    if ((int)Mathf.Sqrt((x - circleRadius) * (x - circleRadius) + (y - circleRadius) * (y - circleRadius)) <= circleRadius)
                    {
                        pixelColor = screenTexture.GetPixel(startX + x, startY + y);
                        if (pixelColor.r >= redThreshold && pixelColor.g < redThreshold && pixelColor.b < redThreshold)
                        {
                            redPixelCount++;
                            sumX += (startX + x);
                            sumY += (startY + y);
                        }
                    }
                }
            }
            if (redPixelCount > 0)
            {
                // Example: red pixels at x 500 and 502 give centerX 501. The centroid is the dot's
                // center only when the red pixels in the search circle belong to that dot alone.
                float centerX = (float)sumX / redPixelCount;
                float centerY = (float)sumY / redPixelCount;

                Vector2 centroid = new Vector2(centerX, centerY);
                Ray ray = Camera.main.ScreenPointToRay(centroid);
                RaycastHit hit;
                if (Physics.Raycast(ray, out hit))
                {
                    if (hit.collider.gameObject == goQuadCinemaRedPoint)
                    {
                        return hit.point;
                    }
                }

            }

        }
        return Vector3.zero;
    }

    /// <summary>
    /// The dialog runs as a coroutine, so the playlist loads on a later frame, after the user
    /// confirms.
    /// </summary>
    private void m3uFilePathInput()
    {
        StartCoroutine(ShowLoadDialogCoroutine());
    }
    /// <summary>
    /// Shows the cursor while the dialog is open and starts it at the level's saved path. On
    /// success it hides the cursor unless the game has finished, saves the first selected file for
    /// the level and loads it. Cancelling leaves the cursor visible and the current playlist
    /// unchanged.
    /// </summary>
    private IEnumerator ShowLoadDialogCoroutine()
    {
        // Cursor
        Cursor.visible = true;
        if (PlayerPrefs.HasKey("PlayVideoM3uFilePath"+level.ToString()))
        {
            m3uFilePath = PlayerPrefs.GetString("PlayVideoM3uFilePath" + level.ToString());
        }
        string initialPath = m3uFilePath;
        FileBrowser.SetFilters(false, new FileBrowser.Filter("M3U Files", ".m3u", ".m3u8"));
        yield return FileBrowser.WaitForLoadDialog(FileBrowser.PickMode.Files, false, initialPath, null, "Select .m3u or .m3u8 File", "Select");

        if (FileBrowser.Success)
        {
            if (!isFinishGame)
            {
                Cursor.visible = false;
            }
            // берём первый элемент
            m3uFilePath = FileBrowser.Result[0];

            if (!string.IsNullOrEmpty(m3uFilePath))
            {
                Debug.Log("Selected path to the .m3u or .m3u8 file: " + m3uFilePath);
                PlayerPrefs.SetString("PlayVideoM3uFilePath"+level.ToString(), m3uFilePath);
                LoadPlaylist();
            }
            else
            {
                Debug.Log("No .m3u file selected.");
            }
        }
    }
    
    /// <summary>
    /// Derives folders from the playlist path, reads optional header lines, picks order or shuffle,
    /// drops comment lines and starts at index 0. A missing file ends the list, which makes Update
    /// finish the game.
    /// </summary>
    private void LoadPlaylist()
    {
        if (!File.Exists(m3uFilePath))
        {
            Debug.Log("m3u File not found: " + m3uFilePath);
            isListFinish = true;
            return;
        }
        
        // The video folder is everything up to and including the last backslash. For
        // ...\Clips\List.m3u it is ...\Clips\, and the red-point candidates are ...\Clips_rp\,
        // ...\Clips_RedPoint\ and, without an existence check, ...\Clips Red Point\.
        int index = m3uFilePath.LastIndexOf("\\");

        videoFolderPath = m3uFilePath.Substring(0, index + 1);

        videoFolderPathRedPoint = m3uFilePath.Substring(0, index) + "_rp\\";
        if (!Directory.Exists(videoFolderPathRedPoint))
        {
            videoFolderPathRedPoint = m3uFilePath.Substring(0, index) + "_RedPoint\\";
        }
        if (!Directory.Exists(videoFolderPathRedPoint))
        {
            videoFolderPathRedPoint = m3uFilePath.Substring(0, index) + " Red Point\\";
        }

        // A '#PathRedPoint=' line as first or second line overrides the red-point folder, and the
        // second line wins if both have one. The length check (over 14) needs a non-empty value
        // after the prefix.
        string[] lines = File.ReadAllLines(m3uFilePath);
        string secondLine = lines.Length > 1 ? lines[1] : "";
        if (lines[0].Length > 14)
        {
            if (lines[0].Substring(0, 14) == "#PathRedPoint=")
            {
                videoFolderPathRedPoint = lines[0].Replace("#PathRedPoint=", "").Trim();
            }
        }
        if (secondLine.Length > 14)
        {
            if (secondLine.Substring(0, 14) == "#PathRedPoint=")
            {
                videoFolderPathRedPoint = secondLine.Replace("#PathRedPoint=", "").Trim();
            }
        }

        // Saved mode 2 forces playlist order, 1 or 3 force shuffle, and 0 or no key follows a
        // '#random' or '#shuffle' header. Order then stores 0 and shuffle stores 1, so a shuffle
        // chosen by the header is remembered for later loads.
        int shuffle = 0;
        if (PlayerPrefs.HasKey("PlayVideoShuffle" + level.ToString()))
        {
            shuffle = PlayerPrefs.GetInt("PlayVideoShuffle" + level.ToString());
        }
        //     0 - Rand OFF   1 - Rand ON    2 - Rand OFF     3 - Rand ON
        //m3u  0 or 1         0 or 1        2                2
        //key  2              3             2                3
        if (shuffle == 2 || (shuffle != 3 && shuffle != 1 && lines[0].ToLower().Trim() != "#random" &&
            secondLine.ToLower().Trim() != "#random" &&
            lines[0].ToLower().Trim() != "#shuffle" &&
            secondLine.ToLower().Trim() != "#shuffle"))
        {
            playlist = lines.ToList();
            PlayerPrefs.SetInt("PlayVideoShuffle" + level.ToString(), 0);
            asAudioAnnouncer.clip = acShuffleOff;
        }
        else
        {
            List<string> listString = lines.ToList();
            System.Random random = new System.Random();
            // Sorting by a random key per line gives a new permutation on each load.
            listString = listString.OrderBy(x => random.Next()).ToList();

            playlist = listString;
            PlayerPrefs.SetInt("PlayVideoShuffle" + level.ToString(), 1);
            asAudioAnnouncer.clip = acShuffleOn;
        }
        asAudioAnnouncer.Play();
        // Header and other '#' lines are removed after shuffling, so where a header sits does not
        // affect clip order.
        playlist = playlist.Where(line => !line.TrimStart().StartsWith("#")).ToList();

        currentVideoIndex = 0;
        PlayCurrentVideo();
    }
    /// <summary>
    /// On a red-point player error, moves the index forward one step and calls PlayCurrentVideo
    /// again.
    /// </summary>
    private void onVideoPlayerError(VideoPlayer source, string message)
    {
        Debug.Log("Video Player Error:");
        Debug.Log(message);
        currentVideoIndex++;
        PlayCurrentVideo();
    }

    // ---------------------------------------------------------
    //  Основной вход: взять следующий ролик из плей-листа
    // ---------------------------------------------------------
    private void PlayCurrentVideo()
    {
        if (isListFinish == true) return;

        playVideoRedPoint.Stop();
        playVideo.Stop();

        //arrowsPerVideo = 0 – автовоспроизведение
        if (arrowsPerVideo > 0 && arrowsThisVideo != 0 && currentVideoIndex > 0)
        {
            currentVideoIndex--;
        }

        if (currentVideoIndex >= playlist.Count)
        {
            // A full pass with no playable clip ends the list instead of reloading it again.
            if (!playedSinceReload)
            {
                isListFinish = true;
                return;
            }
            playedSinceReload = false;
            //перетасовать
            PlayerPrefs.SetInt("PlayVideoShuffle" + level.ToString(), PlayerPrefs.GetInt("PlayVideoShuffle" + level.ToString()) + 2);
            LoadPlaylist();   // заново формирует playlist (и сбрасывает индекс)
            return;
        }

        //-------- 1. Имя ролика
        string videoFilename = playlist[currentVideoIndex];

        // Skipped entries recurse once each, so a run of bad entries adds one call per entry.
        if (videoFilename == null)
        {
            Debug.Log("No Filename!");
            currentVideoIndex++;
            PlayCurrentVideo();
            return;
        }
        if (videoFilename.Trim().Length == 0)
        {
            Debug.Log("Filename empty!");
            currentVideoIndex++;
            PlayCurrentVideo();
            return;
        }

        //-------- 2. Полный путь
        string videoPath = Path.Combine(videoFolderPath, videoFilename);

        // По умолчанию live-сцена = обычное видео
        playVideo.url = videoPath;

        // Полный «красный» путь заранее посчитаем — он может ещё пригодиться
        string videoPathRedPoint = Path.Combine(videoFolderPathRedPoint, videoFilename);
        isRedDotVideo = true;

        // Search order, shown for clip.mp4: clip.mp4 in the red-point folder, then clip_rp.mp4,
        // clip_RedPoint.mp4 and clip Red Point.mp4 there, then the same three names beside the
        // normal clip. Each '.' anywhere in the combined path gets the suffix.
        if (!File.Exists(videoPathRedPoint))
        {
            videoPathRedPoint = videoPathRedPoint.Replace(".", "_rp.");
            if (!File.Exists(videoPathRedPoint))
            {
                videoPathRedPoint = videoPathRedPoint.Replace("_rp.", "_RedPoint.");
                if (!File.Exists(videoPathRedPoint))
                {
                    videoPathRedPoint = videoPathRedPoint.Replace("_RedPoint.", " Red Point.");
                    if (!File.Exists(videoPathRedPoint))
                    {
                        videoPathRedPoint = videoPath.Replace(".", "_rp.");
                        if (!File.Exists(videoPathRedPoint))
                        {
                            videoPathRedPoint = videoPathRedPoint.Replace("_rp.", "_RedPoint.");
                            if (!File.Exists(videoPathRedPoint))
                            {
                                videoPathRedPoint = videoPathRedPoint.Replace("_RedPoint.", " Red Point.");
                                if(!File.Exists(videoPathRedPoint))
                                {
                                    isRedDotVideo = false;
                                }
                            }
                        }
                    }
                }
            }
        }
        if (isRedDotVideo)
        {
            playVideoRedPoint.url = videoPathRedPoint;

            if (!File.Exists(videoPath))
            {
                playVideo.url = videoPathRedPoint;
                Debug.Log("File not found: " + videoPath);
            }
        }
        else
        {
            // Without a red-point file, the red-point player shows the normal clip, so the held
            // frame shows the same picture and misses score nothing.
            playVideoRedPoint.url = videoPath;
        }

        // A missing normal file skips the entry even when a red-point file was found.
        if (!File.Exists(videoPath))
        {
            Debug.Log("File not found: " + videoPath + " / " + videoPathRedPoint);
            currentVideoIndex++;
            PlayCurrentVideo();
            return;
        }

        // A new clip opens on the red-point quad for one second of playback before Update swaps
        // back to the normal quad.
        mrQuadCinemaRedPoint.enabled = true;
        mrQuadCinema.enabled = false;
        beginnTimerRP = 1f;
        playVideoRedPoint.Play();
        playVideo.Play();
        isVideoPaused = false;
        playedSinceReload = true;

        // The index moves past the started clip, so the next call without an open group advances.
        currentVideoIndex++;
    }


    /// <summary>
    /// Removes the handlers added to the red-point player in EnsureInit.
    /// </summary>
    private void OnDestroy()
    {
        base.OnDestroy();

        if (playVideoRedPoint != null)               // скрипт могли запустить без видео  
        {
            playVideoRedPoint.loopPointReached -= OnLoopPointReached;
            playVideoRedPoint.errorReceived -= onVideoPlayerError;
        }
    }
}
