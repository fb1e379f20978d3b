/*
 * Runs a forest shooting game on Gaia terrain and weather, Pegasus flythroughs and DOTween. It
 * works in one of three modes chosen by gameID: mode 1 spawns pumpkins and mode 2 spawns zombies,
 * and both add a fire bonus; mode 3 has animals, a medical bag and a rain-then-snow weather
 * sequence. OnGameLoaded reads the game arguments, finds the scene objects, builds a shuffled
 * order of spawn points and picks the music, and Update relies on all of these being set. Each
 * frame Update handles first-frame setup, audio, ambience and key toggles, then runs the logic for
 * the current mode. OnArrowImpact scores each shot, and SpawnRoutineHorror and
 * HandleDestroyedObject keep zombieCount in step. All of these share state through fields such as
 * isFinishGame, inspectTimer and fireShoots.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Gaia;
using Pegasus;
using DG.Tweening;
using TMPro;
using System;
using UnityEngine.Rendering.PostProcessing;


public class GaiaForest : GameController {

    ////GAME SETTINGS
    [SerializeField] int level;
    /// <summary>
    /// Extra shot for mode 3, set to 1 when the score reaches the threshold in OnArrowImpact. It is
    /// part of the shot limit numArrows + bonusShot + moreShots.
    /// </summary>
    [SerializeField] int bonusShot;
    /// <summary>
    /// Shots beyond numArrows, computed as shots minus 6, so the default of 9 shots gives 3. Update
    /// adds this many empty scoreboard slots on the first frame.
    /// </summary>
    [SerializeField] int moreShots;
    /// <summary>
    /// Counts bonus hits that score in green (BonusFire in modes 1 and 2, MedicalBag in mode 3).
    /// The mode 3 finish conditions and the medical bag visibility rules read it.
    /// </summary>
    [SerializeField] int greenShots;
    // Weather Settings
    [SerializeField] int hour;
    /// <summary>
    /// Earliest hour allowed when mode 3 starts rain, and minHourSnow likewise for snow. If the
    /// current hour is lower it is raised to this value. Both are capped at 16 in OnGameLoaded.
    /// </summary>
    [SerializeField] int minHourRain;
    [SerializeField] int minHourSnow;
    /// <summary>
    /// "Rain" or "Snow" starts that Gaia weather on the first frame of modes 1 and 2. Any other
    /// value, including the empty default, turns weather off.
    /// </summary>
    [SerializeField] public string weather;
    // Animal Settings
    [SerializeField] float animalSize;

    /// <summary>
    /// These speed values are not used here directly. They are copied onto each AnimatedTarget that
    /// SpawnRoutineHorror creates.
    /// </summary>
    [SerializeField] float speedAdjustment;
    [SerializeField] float initialSpeed;
    [SerializeField] float adjustmentInterval;
    [SerializeField] float minSpeed;
    [SerializeField] float maxSpeed;
    /// <summary>
    /// A nonzero value sets isSpeedDebug to true on spawned targets, and zero sets it to false.
    /// </summary>
    [SerializeField] int isSpeedDebug;
    // Horror Settings
    [SerializeField] int gameID;
    /// <summary>
    /// Cap on live spawned targets in modes 1 and 2. It also enlarges numberOfPoints.
    /// </summary>
    [SerializeField] int zombieMaxAtTime;
    /// <summary>
    /// SpawnRoutineHorror draws the pause after each spawn uniformly between minSpawnPause and
    /// maxSpawnPause seconds.
    /// </summary>
    [SerializeField] float minSpawnPause;
    [SerializeField] float maxSpawnPause;
    /// <summary>
    /// At 1 a hit only kills if it lands in the critical zone. At 0, the value while the fire aura
    /// is active, every body hit kills.
    /// </summary>
    [SerializeField] int hitZoneDeath;
    /// <summary>
    /// At 1 a BonusFire target may appear whenever no fire shots remain, up to three times per
    /// game.
    /// </summary>
    [SerializeField] int fireBonus;
    /// <summary>
    /// At 1 each spawn also places a yellow fire on the ground. The value saved in PlayerPrefs
    /// overrides the game argument, and holding F with plus or minus changes it at runtime.
    /// </summary>
    [SerializeField] int spawnFire;
    /// <summary>
    /// At 1, a target destroyed while still alive (an escape) costs 5 points in
    /// HandleDestroyedObject.
    /// </summary>
    [SerializeField] int handleDestroy;
    /// <summary>
    /// Fire arrows left. A BonusFire hit sets it to 3, and every arrow in modes 1 and 2 lowers it
    /// by one, so it goes below zero outside the bonus.
    /// </summary>
    [SerializeField] int fireShoots;
    /// <summary>
    /// Number of BonusFire targets spawned so far. No new one spawns once it reaches 3.
    /// </summary>
    [SerializeField] int bonusShoots;
    // Audio
    [SerializeField] int audioBackgroundOn;
    /// <summary>
    /// Step for the V plus/minus volume keys. Volume is stored as a rounded percent, so one step is
    /// 5.
    /// </summary>
    [SerializeField] float volumeChangeAmount = 0.05f;
    // Pause
    [SerializeField] bool isPausedSpawn;
    // FX
    [SerializeField] GameObject goArrowV1;
    /// <summary>
    /// Used both as the flame child on fire arrows and as the ground fire at spawn points.
    /// </summary>
    [SerializeField] GameObject goYellowFire;
    /// <summary>
    /// Attached as a child to live targets during the fire bonus. It is removed by finding the
    /// child named "AuraChargeRed Variant(Clone)", so the prefab's name has to produce that clone
    /// name.
    /// </summary>
    [SerializeField] GameObject goAuraChargeRed;
    /// <summary>
    /// Bonus target. A hit is recognised when the name starts with "BonusFire", and the end-of-game
    /// cleanup looks for the exact name "BonusFire(Clone)".
    /// </summary>
    [SerializeField] GameObject goBonusFire;
    // Audio
    [SerializeField] public AudioClip acBGForest;
    /// <summary>
    /// acBonus01 is the bonus sound for mode 1, acBonus02 for mode 2 and acBonus03 otherwise.
    /// </summary>
    [SerializeField] public AudioClip acBonus01;
    [SerializeField] public AudioClip acBonus02;
    [SerializeField] public AudioClip acBonus03;
    /// <summary>
    /// Pool that OnGameLoaded draws mode 2 background music from.
    /// </summary>
    [SerializeField] public AudioClip acBGZombie;
    [SerializeField] public AudioClip acBGZombie02;
    [SerializeField] public AudioClip acBGZombie03;
    [SerializeField] public AudioClip acBGZombie04;
    [SerializeField] public AudioClip acBGZombie05;
    [SerializeField] public AudioClip acBGZombie06;
    [SerializeField] public AudioClip acBGZombie07;
    [SerializeField] public AudioClip acBGZombie08;
    [SerializeField] public AudioClip acBGZombie09;
    /// <summary>
    /// Pool that OnGameLoaded draws mode 1 background music from.
    /// </summary>
    [SerializeField] public AudioClip acBGHalloween;
    [SerializeField] public AudioClip acBGHalloween02;
    [SerializeField] public AudioClip acBGHalloween03;
    [SerializeField] public AudioClip acBGHalloween04;
    [SerializeField] public AudioClip acBGHalloween05;
    [SerializeField] public AudioClip acBGHalloween06;
    [SerializeField] public AudioClip acBGHalloween07;
    // Animals
    [SerializeField] GameObject goWolf;
    [SerializeField] GameObject goPig;
    [SerializeField] GameObject goPig_v2;


    /// <summary>
    /// Makes the first-frame setup in Update run once.
    /// </summary>
    bool isFirst = true;
    /// <summary>
    /// "turn on" makes the next Update start the music and pig audio once, then it becomes "on".
    /// The end of the mode 3 weather sequence sets it back with audioBackgroundOn at 0, so only the
    /// pig audio part runs again.
    /// </summary>
    public string audioOn = "turn on";
    // Objekts
    public Transform topLeftSphere; public Transform bottomRightSphere; public Transform targetPosSphere; public GameObject spawnSphere;
    /// <summary>
    /// When EnableMouseClickImpacts is false, Update pauses the background music while the cursor
    /// is visible.
    /// </summary>
    GameObject goArrowDetection; ArrowDetectionController arrowDetectionController;
    /// <summary>
    /// Overwritten by both OnArrowImpact and HandleDestroyedObject. If a hit object has no
    /// AnimatedTarget parent, the earlier value stays in place.
    /// </summary>
    AnimatedTarget at;
    /// <summary>
    /// Records whether the cursor pause is active, so Pause and Play are called only when the
    /// cursor visibility changes.
    /// </summary>
    bool audioBackgroundPauseOn;
    GameObject goBackgroundMusic; AudioSource acBackgroundMusic;
    GameObject goBonus; AudioSource acBonus;
    GameObject goMedicalBag;
    /// <summary>
    /// timeHour holds the last Gaia hour seen. The ambience sources are switched only when the hour
    /// changes, and the weather sequence resets it to 0 to force a re-check.
    /// </summary>
    GameObject goAudioMorning; GameObject goAudioNight; GameObject goAudioForest; int timeHour;
    /// <summary>
    /// -1 means idle. A positive value counts down in seconds and shows on the scoreboard. While it
    /// is above 0, arrows and pause changes are ignored, and the finish checks wait until it is
    /// below 0.
    /// </summary>
    float inspectTimer = -1f;
    /// <summary>
    /// Latched true once the game ends. After that, spawning, arrow handling and escape penalties
    /// stop.
    /// </summary>
    bool isFinishGame;
    /// <summary>
    /// isBonusFire is true while a BonusFire target is in play. isAura is true from a BonusFire hit
    /// until the fire shots run out.
    /// </summary>
    bool isBonusFire; bool isAura;
    /// <summary>
    /// Overwritten in OnGameLoaded with shots + zombieMaxAtTime + 0 to 4.
    /// </summary>
    public int numberOfPoints = 20;  // Anzahl der Spawnpunkte
    //   Weather
    float weatherTimer; bool isRain; bool isSnow; GameObject goPwVfxRain; GameObject goPwVfxSnow;
    // PigAudio
    GameObject goAudioPig; bool isAudioPig = true;

    // MedicalBag
    bool isMedicalTimer; float medicalTimer; float medicalValue;

    //FlyCam
    GameObject goFlyCam;
    // FireBlast
    public Vector3 topLeftFire = new Vector3(408.25f, 0.00f, -374.12f); public Vector3 bottomRightFire = new Vector3(418.33f, 0.00f, -387.32f);

    // Spawnpunkt: Array mit eindeutigen zufälligen Primärzahlen
    int[] spawnPointIndices;

    // Message
    GameObject message; TMPro.TextMeshProUGUI textMessage;

    /// <summary>
    /// Seconds left until SpawnRoutineHorror may spawn again.
    /// </summary>
    public float waitTime;
    /// <summary>
    /// zombieCount is the number of live spawned targets. spornZombieCount only ever grows and
    /// steps through spawnPointIndices.
    /// </summary>
    public int zombieCount; public int spornZombieCount;
    // Spotlight pool for zombie maxAtTime
    GaiaForestZombieSpotlights zombieSpotlights;
    /// <summary>
    /// zombieCheck holds the previous zombie type so the same type is not spawned twice in a row.
    /// </summary>
    public int speedCount; int zombieCheck;

    // Zombie
    public GameObject zombie01; public GameObject zombie02; public GameObject zombie03;
    public GameObject zombie04; public GameObject zombie05; public GameObject zombie06;
    public GameObject zombie07;
    // Pumkin
    public GameObject pumpkin01; public GameObject pumpkin02; public GameObject pumpkin03;
    public GameObject pumpkin04; public GameObject pumpkin05; public GameObject pumpkin06;
    public GameObject pumpkin07;

    /// <summary>
    /// Base arrow count. The finish checks use numArrows + bonusShot + moreShots as the total shot
    /// limit.
    /// </summary>
    protected override int numArrows => 6;   
  
    /// <summary>
    /// The per-frame driver. The mode-specific sections at the end read state that the earlier
    /// sections and OnArrowImpact have already set.
    /// </summary>
    void Update() {
        // Muss zuerst aufgerufen werden! Macht einige wichtige Sachen.
        base.Update();
        //   FinishGameSpotlight
        if (isFinishGame && zombieSpotlights != null) zombieSpotlights.enabled = false;

        //   FirstStart
        if (isFirst) {
            // First-frame setup: mute the pig audio, add the extra scoreboard slots, start the
            // chosen weather and place the fly camera.
            Debug.Log("cs___ is_first");
            isFirst = false;
            goAudioPig.SetActive(false);
            // One empty slot per extra shot beyond the six base arrows.
            for (int i = 0; i < moreShots; i++) {
                scoreboard.AddEmptySlot(true);
            }
            //  Weather
            if (gameID == 1 || gameID == 2) {
                // Weather chosen at load time applies only to modes 1 and 2. Mode 3 runs its own
                // timed sequence further down.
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
            }
            //FlyCam
            if (level < 99) MoveFlyCam();
        }

        //   Inspect
        if (inspectTimer > 0) {
            // Math.Ceiling shows whole seconds, so 17.3 seconds left displays as "18". The text is
            // cleared once the timer reaches zero.
            scoreboard.SetMiscText("" + Math.Ceiling(inspectTimer)); inspectTimer -= Time.deltaTime;
            if (inspectTimer <= 0) {
                scoreboard.SetMiscText("");
            }
        }

        //   Audio
        if (audioOn == "turn on") {
            // Switched to "on" at once so the music is started only once per "turn on".
            audioOn = "on";
            // BackgroundMusic
            if (audioBackgroundOn == 1) {
                // Default volume of 25 percent. A stored value is an integer percent, so 40
                // becomes 0.4.
                float volume = 0.25f;
                // Überprüfen, ob der Schlüssel existiert
                if (PlayerPrefs.HasKey("GaiaForestsVolumeBackgroundMusic")) {
                    // Schlüssel existiert -> abrufen des Wertes
                    volume = PlayerPrefs.GetInt("GaiaForestsVolumeBackgroundMusic") / 100f;
                }
                // Keeps a stored value above 100 or below 0 inside the 0 to 1 range of AudioSource
                // volume.
                volume = Mathf.Clamp01(volume);
                acBackgroundMusic.volume = volume;
                acBackgroundMusic.Play();
            }
            // Mode 3 starts with the pig audio on. The pig count check later switches it off if no
            // live pig exists.
            if (gameID == 3) {
                goAudioPig.SetActive(true);
                isAudioPig = true;
            }
        }
        // ////   DayTime  //// /
        int currentTimeHour = Gaia.GaiaAPI.GetTimeOfDayHour();
        // Rain, snow, or an hour after 20 or before 6 selects night ambience, hours 6 to 9 select
        // morning, and 10 to 20 select forest. For example, 21 gives night, 8 gives morning and 15
        // gives forest.
        if (currentTimeHour != timeHour) {
            if (isRain || isSnow || currentTimeHour > 20 || currentTimeHour < 6) {
                goAudioNight.SetActive(true);
                goAudioMorning.SetActive(false);
                goAudioForest.SetActive(false);
            }
            else if (currentTimeHour < 10) {
                goAudioMorning.SetActive(true);
                goAudioNight.SetActive(false);
                goAudioForest.SetActive(false);
            }
            else {
                goAudioForest.SetActive(true);
                goAudioMorning.SetActive(false);
                goAudioNight.SetActive(false);
            }
            timeHour = currentTimeHour;
        }
        //   HandleAudio
        if (audioBackgroundOn == 1 && !arrowDetectionController.EnableMouseClickImpacts) {
            // Music pauses while the cursor is shown and resumes when it is hidden. The flag
            // prevents repeated Pause or Play calls.
            if (Cursor.visible && !audioBackgroundPauseOn) {
                acBackgroundMusic.Pause(); audioBackgroundPauseOn = true;
            }
            else if (!Cursor.visible && audioBackgroundPauseOn) {
                acBackgroundMusic.Play(); audioBackgroundPauseOn = false;
            }
        }
        // Volume Up
        if (Input.GetKey(KeyCode.V)) {
            // Holding V and pressing plus raises the volume by one step, for example from 0.25 to
            // 0.30, and stores 30.
            if (Input.GetKeyDown(KeyCode.Plus) || Input.GetKeyDown(KeyCode.KeypadPlus)) {
                float currentVolume = acBackgroundMusic.volume;
                currentVolume += volumeChangeAmount;
                currentVolume = Mathf.Clamp01(currentVolume);
                acBackgroundMusic.volume = currentVolume;
                PlayerPrefs.SetInt("GaiaForestsVolumeBackgroundMusic", Mathf.RoundToInt(currentVolume * 100));
            }
        }
        // Volume Down
        if (Input.GetKey(KeyCode.V)) {
            // Same as volume up, clamped at 0 and stored as a percent.
            if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus)) {
                float currentVolume = acBackgroundMusic.volume;
                currentVolume -= volumeChangeAmount;
                currentVolume = Mathf.Clamp01(currentVolume);
                acBackgroundMusic.volume = currentVolume;
                PlayerPrefs.SetInt("GaiaForestsVolumeBackgroundMusic", Mathf.RoundToInt(currentVolume * 100));
            }
        }
        //   FireOn
        if (Input.GetKey(KeyCode.F)) {
            // F with plus or minus only affects targets spawned afterwards. The value is saved so
            // the next load uses it.
            if (Input.GetKeyDown(KeyCode.Plus) || Input.GetKeyDown(KeyCode.KeypadPlus)) {
                spawnFire = 1;
                PlayerPrefs.SetInt("GaiaForestsSpawnFire", 1);                
            }
        }
        //   FireOff
        if (Input.GetKey(KeyCode.F)) {
            if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus)) {
                spawnFire = 0;
                PlayerPrefs.SetInt("GaiaForestsSpawnFire", 0);
            }
        }

        ////   Horror   ////   
        if (gameID == 1 || gameID == 2) {
            // Spawning runs every frame of modes 1 and 2. It stops by itself once isFinishGame is
            // set.
            SpawnRoutineHorror();
            //   FireBlastInstantiate
            if (fireBonus == 1 && fireShoots < 1 && bonusShoots < 3 && !isBonusFire && !isFinishGame) {
                // A BonusFire spawns only when the fire bonus is enabled, no fire shots remain,
                // fewer than three have spawned, none is active and the game is still running.
                bonusShoots++;
                isBonusFire = true;
                // The integer Random.Range excludes its upper bound, so with 20 points it yields 1
                // to 19. Dividing by 19 gives a fraction from 1/19 to 1 along the fire line.
                float skal = UnityEngine.Random.Range(1, numberOfPoints) / (float)(numberOfPoints - 1);
                Vector3 newPosition = Vector3.Lerp(topLeftFire, bottomRightFire, skal);
                // Places the bonus 1.01 above the terrain at that spot.
                newPosition.y = Terrain.activeTerrain.SampleHeight(newPosition) + 1.01f;

                GameObject go = Instantiate(goBonusFire, newPosition, Quaternion.identity);
                // Scales the bonus by the same animalSize factor as the targets.
                float scaleX = go.transform.localScale.x * animalSize;
                float scaleY = go.transform.localScale.y * animalSize;
                float scaleZ = go.transform.localScale.z * animalSize;
                go.transform.localScale = new Vector3(scaleX, scaleY, scaleZ);
            }
            //   AuraOff
            if (fireBonus == 1 && fireShoots < 1 && isBonusFire && isAura) {
                // Once the three fire shots are used up, the aura ends, hits need the critical
                // zone again, and every aura child is removed.
                isBonusFire = false;
                isAura = false;
                hitZoneDeath = 1;

                HittableObject[] goRemObj = FindObjectsOfType<HittableObject>();
                foreach (HittableObject go in goRemObj) {
                    if (go != null) {
                        // Unity names instances after their prefab with "(Clone)", so the aura is
                        // found by that child name.
                        Transform childToDestroy = go.transform.Find("AuraChargeRed Variant(Clone)");
                        if (childToDestroy != null) {
                            Destroy(childToDestroy.gameObject);
                        }
                    }
                }
            }

            //   FinishGame
            if (activePlayer.shotsTaken >= numArrows + bonusShot + moreShots && inspectTimer < 0 && !isFinishGame) {
                // Modes 1 and 2 finish when the shot limit is reached and no inspect countdown is
                // running.
                Debug.Log("cs___ FinishGame");
                isFinishGame = true;
                // Stops the running weather and hides its VFX object. Weather left at its default
                // needs no stop.
                switch (weather) {
                    case "Rain":
                        Gaia.GaiaAPI.StopWeatherRain();
                        goPwVfxRain.SetActive(false); Gaia.GaiaAPI.SetWeatherEnabled(false);
                        break;
                    case "Snow":
                        Gaia.GaiaAPI.StopWeatherSnow();
                        goPwVfxSnow.SetActive(false); Gaia.GaiaAPI.SetWeatherEnabled(false);
                        break;
                }
                scoreboard.SetMiscText("");
                // Resets the fire bonus state so no aura or bonus logic runs after the game ends.
                fireShoots = 0;
                isBonusFire = false;
                isAura = false;
                hitZoneDeath = 1;

                HittableObject[] goRemAur = FindObjectsOfType<HittableObject>();
                foreach (HittableObject go in goRemAur) {
                    // ÜBerprüfen, ob das GameObject die von dir gesuchte Componente enthält
                    if (go != null) {
                        Transform childToDestroy = go.transform.Find("AuraChargeRed Variant(Clone)");
                        if (childToDestroy != null) {
                            Destroy(childToDestroy.gameObject);  // go ist der GameObject, das zerstört werden soll
                        }
                    }
                }
                // A second scan removes any BonusFire that is still present, matched by its exact
                // clone name.
                HittableObject[] goRemBFire = FindObjectsOfType<HittableObject>();
                foreach (HittableObject go in goRemBFire)  {
                    if (go != null && go.gameObject.name == "BonusFire(Clone)") {
                        Destroy(go.gameObject);  // go ist der GameObject, das zerstört werden soll
                    }
                }

                // Silences the music and weather. EndGame then shows "Game Over" for 7 seconds
                // before calling FinishGame.
                goBackgroundMusic.SetActive(false);
                Gaia.GaiaAPI.SetWeatherEnabled(false);

                StartCoroutine(EndGame());
            }
        } // Horror END ###########################################################
        
        //   SnowTrain
        if (gameID == 3) {
            // ////   TimerWeather    / /
            if (weatherTimer > 0) {  weatherTimer -= Time.deltaTime;
                if (weatherTimer <= 0f) {
                    // weatherTimer is set to 15 by a MedicalBag hit and to 5 by the finish. Each
                    // time it runs out, the sequence moves one step: none to rain, rain to snow,
                    // snow to end.
                    Debug.Log("weather_timer");
                    // starte End Rain
                    if (!isRain && !isSnow) {
                        isRain = true;
                        // Überprufen der Mindestzeit
                        if (hour < minHourRain) {
                            // Raises the clock to the minimum rain hour, for example from 3 to 6
                            // with the defaults, so rain does not start earlier.
                            hour = minHourRain;  Gaia.GaiaAPI.SetTimeOfDayHour(hour);
                        }
                        Gaia.GaiaAPI.SetWeatherEnabled(true);  Gaia.GaiaAPI.StartWeatherRain();
                    }
                    // starte End Snow
                    else if (isRain) {
                        isRain = false; isSnow = true;
                        // Rain is stopped and its VFX hidden before snow starts, so only one
                        // weather effect is active.
                        Gaia.GaiaAPI.StopWeatherRain(); goPwVfxRain.SetActive(false);
                        // Überprufen der Mindestzeit
                        if (hour < minHourSnow) {
                            hour = minHourSnow; Gaia.GaiaAPI.SetTimeOfDayHour(hour);
                        }
                        Gaia.GaiaAPI.StartWeatherSnow();
                    }
                    // starte Ende
                    else {
                        // Ends the sequence. audioBackgroundOn at 0 with audioOn at "turn on"
                        // re-runs only the pig audio part of the audio block.
                        isSnow = false; Gaia.GaiaAPI.StopWeatherSnow(); goPwVfxSnow.SetActive(false);
                        audioBackgroundOn = 0; audioOn = "turn on";
                    }
                    // Forces the ambience block to run again next frame, which now picks night for
                    // rain or snow.
                    timeHour = 0;
                }
            }

            // Überprüfen, welchen AudioPig spielen soll
            int countLivigPigs = 0;
            // Counts live targets whose CountAnimalArt("pig") is true, to decide whether the pig
            // ambience should play.
            AnimatedTarget[] goAnimadTargets;
            goAnimadTargets = FindObjectsOfType<AnimatedTarget>();
            foreach (AnimatedTarget go in goAnimadTargets) {
                if (go.CountAnimalArt("pig") && !go.IsDie) {
                    countLivigPigs += 1;
                }
            }
            // The pig audio changes only on transitions, off at zero live pigs and on again when
            // any live pig exists.
            if (isAudioPig && countLivigPigs == 0) {
                goAudioPig.SetActive(false); isAudioPig = false;
            }
            if (!isAudioPig && countLivigPigs > 0) {
                goAudioPig.SetActive(true); isAudioPig = true;
            }

            // MedicalBag
            int pigsDead = 0;
            // Counts every AnimatedTarget in the scene that has IsDie set, not only pigs.
            AnimatedTarget[] goAnimals = FindObjectsOfType<AnimatedTarget>();
            foreach (AnimatedTarget go in goAnimals) {
                if (go.IsDie) pigsDead += 1;
            }
            // MedicalFlash
            if (isMedicalTimer) {
                // Once active, the bag's _Metallic value flips between 0 and 1 each second. It
                // stops and resets to 0 if fewer than three targets are dead.
                medicalTimer -= Time.deltaTime;
                if (medicalTimer <= 0f) {
                    if (medicalValue == 0) { medicalValue = 1; }
                    else { medicalValue = 0; }

                    if (pigsDead < 3) { isMedicalTimer = false; medicalValue = 0; }
                    goMedicalBag.GetComponent<Renderer>().material.SetFloat("_Metallic", medicalValue);
                    medicalTimer = 1;
                }
            } else {
                // MedicalBagOn
                if (pigsDead == 3) { isMedicalTimer = true; }
                // MedicalBagActive
                if ((moreShots == 3 && pigsDead < 3 && greenShots < 2) || (pigsDead < 3 && greenShots < 1)) {
                    // The bag shows while fewer than three are dead and green hits remain: two
                    // allowed with three extra shots, otherwise one. It is always hidden when none
                    // are dead.
                    goMedicalBag.SetActive(true);
                }
                if (pigsDead == 0) { goMedicalBag.SetActive(false); }
            }

            //   FinishGame
            if ((activePlayer.shotsTaken >= numArrows + bonusShot + moreShots && inspectTimer < 0) ||
            (moreShots == 3 && pigsDead == 3 && greenShots == 2 && bonusShot == 0 && inspectTimer < 0) ||
            (moreShots == 0 && pigsDead == 3 && greenShots == 1 && bonusShot == 0 && inspectTimer < 0)) {
                // Mode 3 finishes at the shot limit, or early when three are dead and all green
                // hits are used without a bonus shot: two green hits with three extra shots, or
                // one with none.
                if (!isFinishGame) {
                    Debug.Log("cs___ FinishGame"); 
                    isFinishGame = true;
                    goBackgroundMusic.SetActive(false);
                    // Starts the weather sequence 5 seconds after the finish.
                    weatherTimer = 5f;
                    isFinishGame = true;
                    // Mode 3 ends directly here, without the EndGame coroutine.
                    FinishGame();
                }
            }
        } // PigTrain END ############################################################
    }

    /// <summary>
    /// Must run before Update. It finds the scene objects by name, reads the settings, builds the
    /// spawn order and chooses the audio.
    /// </summary>
    public override void OnGameLoaded(StartGameMessageArgs gameArgs)
    {
        Debug.Log("cs___ OnGameLoaded");

        base.OnGameLoaded(gameArgs);

        //  Audio
        goBackgroundMusic = GameObject.Find("AudioBackground");
        // Every object looked up here is later used without a null check, so these names must
        // exist in the scene.
        acBackgroundMusic = goBackgroundMusic.GetComponent<AudioSource>(); 
        // The three ambience sources start inactive. Update turns one of them on once the hour
        // differs from timeHour.
        goAudioMorning = GameObject.Find("AudioMorning"); goAudioMorning.SetActive(false);
        goAudioNight = GameObject.Find("AudioNight"); goAudioNight.SetActive(false);
        goAudioForest = GameObject.Find("AudioForest"); goAudioForest.SetActive(false);
        goAudioPig = GameObject.Find("AudioPig");
        //   MedicalBag
        goMedicalBag = GameObject.Find("MedicalBag");

        //  Bonus
        goBonus = GameObject.Find("AudioBonus"); 
        acBonus = goBonus.GetComponent<AudioSource>();
        goArrowDetection = GameObject.Find("ArrowDetection");
        arrowDetectionController = goArrowDetection.GetComponent<ArrowDetectionController>();

        //   MessageText
        message = GameObject.Find("Message");

        //   PW_VFX_Rain
        goPwVfxRain = GameObject.Find("PW_VFX_Rain");
        goPwVfxSnow = GameObject.Find("PW_VFX_Snow");
        //   FlyCam
        goFlyCam = GameObject.Find("FlyCam");

        //   Target Positions
        topLeftSphere = GameObject.Find("TopLeftSphere").transform;
        bottomRightSphere = GameObject.Find("BottomRightSphere").transform;
        targetPosSphere = GameObject.Find("TargetPosSphere").transform;
        spawnSphere = GameObject.Find("SpawnSphere");

        // Nimmt Level (Min/Max - Speed)
        level = gameArgs.GetIntOrDefault("level", 3);

        //   Normal gameArgs:
        int shots = gameArgs.GetIntOrDefault("shots", 9);
        // Weather Settings
        hour = gameArgs.GetIntOrDefault("hour", 3);
        // Defaults of 6 and 8 apply when the arguments are absent. Both are capped at 16 below.
        minHourRain = gameArgs.GetIntOrDefault("minHourRain", 6);
        minHourSnow = gameArgs.GetIntOrDefault("minHourSnow", 8);
        weather = gameArgs.GetStringOrDefault("weather", "");
        // Audio
        audioBackgroundOn = gameArgs.GetIntOrDefault("audioBackgroundOn", 1);
        // Animal Settings
        animalSize = gameArgs.GetFloatOrDefault("animalSize", 1.7f);

        // Animation Speed Settings
        initialSpeed = gameArgs.GetFloatOrDefault("initialSpeed", 1.2f);
        speedAdjustment = gameArgs.GetFloatOrDefault("speedAdjustment", -0.003f);
        adjustmentInterval = gameArgs.GetFloatOrDefault("adjustmentInterval", 0.2f);
        minSpeed = gameArgs.GetFloatOrDefault("minSpeed", 0.4f);
        maxSpeed = gameArgs.GetFloatOrDefault("maxSpeed", 1.9f);
        isSpeedDebug = gameArgs.GetIntOrDefault("isSpeedDebug", 0);


        // Horror Gamelogik
        gameID = gameArgs.GetIntOrDefault("gameID", 3);
        // The spotlight pool is added for modes 1 to 3. Only mode 3 also registers the medical bag
        // with it.
        if (gameID >= 1 && gameID <= 3) {
            zombieSpotlights = gameObject.AddComponent<GaiaForestZombieSpotlights>();
            if (gameID == 3) {
                zombieSpotlights.RegisterMedicalBag(goMedicalBag);
            }
        }
        zombieMaxAtTime = gameArgs.GetIntOrDefault("zombieMaxAtTime", 5);
        minSpawnPause = gameArgs.GetFloatOrDefault("minSpawnPause", 6f);
        maxSpawnPause = gameArgs.GetFloatOrDefault("maxSpawnPause", 10f);
        // Horror Settings
        hitZoneDeath = gameArgs.GetIntOrDefault("hitZoneDeath", 1);
        fireBonus = gameArgs.GetIntOrDefault("fireBonus", 1);
        spawnFire = gameArgs.GetIntOrDefault("spawnFire", 0);
        handleDestroy = gameArgs.GetIntOrDefault("handleDestroy", 1);


        //   Settings Prüfung
        if (hour > 23) { hour = 23; }
        if (minHourRain > 16) { minHourRain = 16; }
        if (minHourSnow > 16) { minHourSnow = 16; }
        // animalSize is applied to every AnimatedTarget at the end of this method and to each
        // spawned target later.
        if (animalSize > 4) { animalSize = 1.1f; }



        // Overrride specific settings
        moreShots = shots - numArrows;

        // For example, 9 shots and a cap of 5 give 14 to 18 spawn points.
        numberOfPoints = shots + zombieMaxAtTime + UnityEngine.Random.Range(0, 5);

        // Initialisiere das Array
        spawnPointIndices = new int[numberOfPoints];
        // The array holds 1 to numberOfPoints, so every spawn fraction is above 0 and at most 1.
        for (int i = 0; i < numberOfPoints; i++) {
            spawnPointIndices[i] = i + 1;
        }
        // Fisher-Yates Schaffel Algorithmus
        for (int i = numberOfPoints - 1; i > 0; i--) {
            // Fisher–Yates: each position i swaps with a random index from 0 to i, giving a
            // uniform permutation.
            int j = UnityEngine.Random.Range(0, i + 1);
            // Tausche spawnPointIndices[i] und spawnPointIndices[j]
            int temp = spawnPointIndices[i];
            spawnPointIndices[i] = spawnPointIndices[j];
            spawnPointIndices[j] = temp;
        }
        // Two passes spread neighbours out. While two adjacent values differ by less than 4, for
        // example 5 then 7, the later one is swapped with a random slot, so consecutive spawns
        // tend to land apart.
        for (int i = 1; i < 3; i++) {
            // Benachbarte Punkte prüfen und auseinanderziehen
            for (int j = 1; j < spawnPointIndices.Length; j++) {
                while (Mathf.Abs(spawnPointIndices[j] - spawnPointIndices[j - 1]) < 4) {
                    int randomIndex = UnityEngine.Random.Range(0, spawnPointIndices.Length);
                    int temp = spawnPointIndices[j];
                    spawnPointIndices[j] = spawnPointIndices[randomIndex];
                    spawnPointIndices[randomIndex] = temp;
                }
            }
        }

        //   Horror Setup
        if (gameID == 1) {
            // The integer range gives 1 to 9. acBGHalloween and acBGHalloween07 each appear twice,
            // so they are twice as likely as the others.
            int rand = UnityEngine.Random.Range(1, 10);
            switch (rand) {
                case 1: acBackgroundMusic.clip = acBGHalloween; break;
                case 2: acBackgroundMusic.clip = acBGHalloween02; break;
                case 3: acBackgroundMusic.clip = acBGHalloween03; break;
                case 4: acBackgroundMusic.clip = acBGHalloween07; break;
                case 5: acBackgroundMusic.clip = acBGHalloween04; break;
                case 6: acBackgroundMusic.clip = acBGHalloween; break;
                case 7: acBackgroundMusic.clip = acBGHalloween05; break;
                case 8: acBackgroundMusic.clip = acBGHalloween06; break;
                case 9: acBackgroundMusic.clip = acBGHalloween07; break;
                default: acBackgroundMusic.clip = acBGHalloween07; break;
            }
            acBonus.clip = acBonus01;
        } else if (gameID == 2) {
            // The integer range gives 1 to 8.
            int rand = UnityEngine.Random.Range(1, 9);
            switch (rand) {
                case 1: acBackgroundMusic.clip = acBGZombie; break;
                case 2: acBackgroundMusic.clip = acBGZombie02; break;
                case 3: acBackgroundMusic.clip = acBGZombie03; break;
                case 4: acBackgroundMusic.clip = acBGZombie04; break;
                case 5: acBackgroundMusic.clip = acBGZombie05; break;
                case 6: acBackgroundMusic.clip = acBGZombie06; break;
                case 7: acBackgroundMusic.clip = acBGZombie07; break;
                case 8: acBackgroundMusic.clip = acBGZombie08; break;
                case 9: acBackgroundMusic.clip = acBGZombie09; break;
                default: acBackgroundMusic.clip = acBGZombie02; break;
            }
            acBonus.clip = acBonus02;
        } else {
            acBackgroundMusic.clip = acBGForest; acBonus.clip = acBonus03;
        }

        // A saved choice from the F keys wins over the game argument. On first run the value is
        // set to 1 and saved.
        if (PlayerPrefs.HasKey("GaiaForestsSpawnFire")) {
            spawnFire = PlayerPrefs.GetInt("GaiaForestsSpawnFire");
        } else {
            spawnFire = 1; PlayerPrefs.SetInt("GaiaForestsSpawnFire", 1);
        }
        // Applied after the hour has been capped at 23.
        Gaia.GaiaAPI.SetTimeOfDayHour(hour);

        // SnowTrain - Animals
        if (gameID == 3) {
            // Mode 3 creates its animals here rather than spawning them over time. Each
            // AnimatedTarget under them, including inactive ones, is registered with the spotlight
            // pool.
            GameObject[] createdAnimals = { Instantiate(goWolf), Instantiate(goPig), Instantiate(goPig_v2) };
            foreach (GameObject createdAnimal in createdAnimals) {
                AnimatedTarget[] animatedTargets = createdAnimal.GetComponentsInChildren<AnimatedTarget>(true);
                foreach (AnimatedTarget animatedTarget in animatedTargets) {
                    zombieSpotlights.Register(animatedTarget, true, false);
                }
            }
        }
        
        // Loop über alle AnimatedTargets und Setze Scale
        AnimatedTarget[] goAnimated = FindObjectsOfType<AnimatedTarget>();
        // Applies animalSize to every AnimatedTarget already in the scene, including the mode 3
        // animals created above.
        foreach (AnimatedTarget go in goAnimated) {
            go.AnimalSize(animalSize);
        }
    }

    /// <summary>
    /// Handles one shot: it spawns and pins an arrow, then scores by mode. Modes 1 and 2 have
    /// critical and body hits plus the fire bonus, and mode 3 has animal kills plus the medical
    /// bag.
    /// </summary>
    public override void OnArrowImpact(Vector2 hitPositionScreen) {

        // Shots during the end phase or an inspect countdown are ignored completely, and base
        // scoring is skipped too.
        if (isFinishGame || inspectTimer > 0) {
            return;
        }
        base.OnArrowImpact(hitPositionScreen);

        // The controller is moved to the camera and aimed at the hit point, so the arrow spawns
        // along the line of the shot.
        transform.position = Camera.main.transform.position;
        Vector3 hitPosition;
        RaycastHit hitInfo;
        HittableObject hittableObject;
        FindObjectAtImpact(hitPositionScreen, out hittableObject, out hitInfo);
        hitPosition = hitInfo.point;
        transform.LookAt(hitPosition);

        bool deathHit = false;

        GameObject goArrow = Instantiate(goArrowV1, transform.position, transform.rotation);
        Rigidbody goArrowRb = goArrow.GetComponent<Rigidbody>();
        // Arrows are removed after 20 seconds whether or not they hit.
        Destroy(goArrow, 20f);

        //AuraFire
        if (fireShoots > 0) {
            // A fire arrow strips the aura from the target it hits and carries a flame child at
            // its tip.
            if (hittableObject != null) {
                Transform childToDestroy = hittableObject.transform.Find("AuraChargeRed Variant(Clone)");
                if (childToDestroy != null) {
                    Destroy(childToDestroy.gameObject);
                }
            }
            GameObject goPfeilFire = Instantiate(goYellowFire, goArrow.transform);
            goPfeilFire.transform.localPosition = Vector3.zero;
        }


        // A second raycast from the same screen point pins the arrow at the hit and parents it to
        // the hit collider, so it moves with the target.
        if (Physics.Raycast(Camera.main.ScreenPointToRay(hitPositionScreen), out RaycastHit hit)) {
            goArrowRb.transform.position = hit.point;
            goArrowRb.transform.parent = hitInfo.collider.transform;
        }


        /////   Horror Game   /////
        deathHit = false;
        // DeathHit?
        if (hittableObject) {
            // An immortal target ends handling before any score. A target already dying counts as
            // deathHit, and no hit is scored for it.
            at = hittableObject.GetComponentInParent<AnimatedTarget>();
            if (at) {
                if (at.immortal) {
                    return;
                }
                deathHit = at.IsDie;
            }
        }

        if (gameID == 1 || gameID == 2) {
            bool isHitZoneCritical = false;
            // The hit is critical when the struck collider belongs to the target according to
            // IsChildOfTarget.
            if (at && hit.collider != null && at.IsChildOfTarget(hit.collider.gameObject)) {
                isHitZoneCritical = true;
            }
            // Every shot in modes 1 and 2 uses up one fire shot, hit or miss.
            fireShoots -= 1;

            if (hittableObject && !deathHit) {
                hittableObject.OnHit(hitInfo);
                GaltedorLog.Essential($"Gaia Forest hit: target=\"{hittableObject.gameObject.name}\"");

                // Bonus FireBlast
                if (hittableObject.gameObject.name.Substring(0, 9) == "BonusFire") {
                    // BonusFire hit: 5 green points, three fire shots and lethal body hits. The
                    // bonus object is destroyed and every living target except "Statist" ones gets
                    // an aura.
                    greenShots += 1;
                    AddScore(5, null, GaltedorColors.GALTEDOR_GREEN, true);
                    fireShoots = 3;
                    isAura = true;
                    hitZoneDeath = 0;//not Death
                    Destroy(hittableObject.gameObject);

                    //   EnemieAura
                    HittableObject[] hittableObjects = FindObjectsOfType<HittableObject>();
                    foreach (HittableObject hittable in hittableObjects) {
                        AnimatedTarget animatedTarget = hittable.GetComponentInParent<AnimatedTarget>();
                        if (animatedTarget && !animatedTarget.IsDie && animatedTarget.animalArt != "Statist") {
                            Debug.Log("ho / hittableObject -->" + hittable.gameObject.name);
                            Instantiate(goAuraChargeRed, hittable.transform);
                        }
                    }
                    acBonus.Play();
                }
                // Zombie
                else {
                    ////   Target - isPausePegasus
                    if (hitZoneDeath == 0) { isHitZoneCritical = true; }
                    // The flythrough of the matching target, matched by name, is paused so the hit
                    // reaction plays in place.
                    PegasusManager[] goPm = FindObjectsOfType<PegasusManager>();
                    foreach (PegasusManager go in goPm) {
                        if (go.m_target.name == hittableObject.gameObject.name) {
                            Debug.Log("pm / hittableObject -->" + go.m_target.name + " / " + hittableObject.gameObject.name);
                            go.PauseFlythrough();
                        }
                    }
                    ////   Animal Animator
                    Animator goAnimator = hittableObject.GetComponentInParent<Animator>();
                    // A kill triggers DoDie, plays the death sound if one is set, and scores 10 as
                    // "X". The body sinks 1.1 units over 35 seconds and is destroyed after 40.
                    if (isHitZoneCritical) {
                        goAnimator.SetTrigger("DoDie");
                        at.IsDie = true;
                        if (at.acDeath != null) {
                            AudioSource goAudioSource = hittableObject.GetComponentInParent<AudioSource>();
                            goAudioSource.clip = at.acDeath;
                            goAudioSource.Play();
                        }

                        AddScore(10, arrowScoreText: "X");

                        Vector3 moveToPosition = new Vector3(hittableObject.transform.position.x, hittableObject.transform.position.y - 1.1f, hittableObject.transform.position.z);
                        hittableObject.transform.DOMoveY(moveToPosition.y, 35f);

                        // OnDestoryNotifier unabhaning machen
                        DestroyNotifier destroNotific = hittableObject.GetComponent<DestroyNotifier>();
                        // Unsubscribing keeps the delayed Destroy from being counted as an escape.
                        // Without it the kill would be penalised and zombieCount lowered twice.
                        if (destroNotific != null) {
                            destroNotific.OnDestroyed -= HandleDestroyedObject;
                        }
                        Destroy(hittableObject.gameObject, 40f);
                        zombieCount -= 1;
                    }else{
                        // A non-lethal hit plays the body-hit reaction and sound and scores 5.
                        goAnimator.SetTrigger("BodyHit");
                        if (at.acHit != null) {
                            AudioSource goAudioSource = hittableObject.GetComponentInParent<AudioSource>();
                            goAudioSource.clip = at.acHit;
                            goAudioSource.Play();
                        }
                        AddScore(5, arrowScoreText: "5");
                    }

                    ////   Target - isStepper
                    PegasusManager[] goManager = FindObjectsOfType<PegasusManager>();
                    // Every hit zombie is stepped backward on its Pegasus path, killed or not.
                    foreach (PegasusManager go in goManager) {
                        if (go.m_target.name == hittableObject.gameObject.name) {
                            go.StepTargetBackward();
                        }
                    }
                }
            }else{
                // A miss scores 0 in red.
                GaltedorLog.Essential("Gaia Forest miss");
                AddScore(0, null, GaltedorColors.GALTEDOR_RED);
            }
            ////  MiscText
            if (fireShoots > 0)
                scoreboard.SetMiscText("aaa".Substring(0, fireShoots));
            else
                scoreboard.SetMiscText("");
        }

        /////   Horror Pig Game   /////
        if (gameID == 3) {
            // In mode 3 a hit on a target that is not already dying is either the medical bag or
            // an animal.
            if (hittableObject && !deathHit) {
                hittableObject.OnHit(hitInfo);
                GaltedorLog.Essential($"Gaia Forest hit: target=\"{hittableObject.gameObject.name}\"");
                // A bonus-shot bag hit scores 5 with a 6-second inspect. Otherwise it is a green
                // hit with an 18-second inspect, and the bag is hidden if total shots are under 7
                // or this was the second green hit.
                if (hittableObject.gameObject.name == "MedicalBag") {
                    if (bonusShot == 1) {
                        AddScore(5, arrowScoreText: "5");
                        inspectTimer = 6f;
                    } else {
                        greenShots += 1;
                        AddScore(5, null, GaltedorColors.GALTEDOR_GREEN, true);
                        inspectTimer = 18f;
                        if (numArrows + moreShots < 7 || greenShots == 2) {
                            goMedicalBag.SetActive(false);
                        }
                    }
                    // Every bag hit spawns the inspectors, starts the weather sequence in 15
                    // seconds and re-aims the fly camera.
                    HitPoint[] hitPoints = FindObjectsOfType<HitPoint>();
                    foreach(HitPoint hitPoint in hitPoints) hitPoint.SpawnInsptector();
                    acBonus.Play();
                    weatherTimer = 15f;
                    MoveFlyCam();
                }else{
                    // Any animal hit kills outright for 10 points. Its flythrough pauses and steps
                    // back by 3.
                    Animator goHtAnimator = hittableObject.GetComponentInParent<Animator>();
                    goHtAnimator.SetTrigger("DoDie"); at.IsDie = true;
                    ////   Target - isPausePegasus
                    PegasusManager[] goPm = FindObjectsOfType<PegasusManager>();
                    foreach (PegasusManager go in goPm) {
                        if (go.m_target.name == hittableObject.gameObject.name) {
                            Debug.Log("pm / hittableObject -->" + go.m_target.name + " / " + hittableObject.gameObject.name);
                            go.PauseFlythrough();
                            go.StepTargetBackward(3f);
                        }
                    }
                    AddScore(10, arrowScoreText: "X");
                }
                // The extra shot is granted when the score reaches 65 with six shots or 100 with
                // nine. It adds one slot and shows the bag again.
                if ((numArrows + moreShots == 6 && activePlayer.score == 65) ||
                (numArrows + moreShots == 9 && activePlayer.score == 100)) {
                    bonusShot = 1;
                    scoreboard.AddEmptySlot(true);
                    goMedicalBag.SetActive(true);
                }
            } else {
                GaltedorLog.Essential("Gaia Forest miss");
                AddScore(0, null, GaltedorColors.GALTEDOR_RED);
            }
        }
    }

    protected override void OnPauseChanged(bool isPaused) {
        base.OnPauseChanged(isPaused);
        // While the game is ending or inspecting, pause changes reach only the base class. Targets
        // keep moving and isPausedSpawn is left as it was.
        if (isFinishGame || inspectTimer > 0) {
            return;
        }
        // Pause PegasusTarget - Animation
        PegasusTarget[] goPegTarget = FindObjectsOfType<PegasusTarget>();
        foreach (PegasusTarget go in goPegTarget) {
            go.SetPaused(isPaused);
        }
        // SpawnRoutineHorror reads this flag and spawns nothing while paused.
        isPausedSpawn = isPaused;
    }


    // ZombieSpanwen
    void SpawnRoutineHorror() {
        //zombieCount
        if (!isFinishGame) {
            // With no live targets the wait is cut short and a spawn happens this frame. Otherwise
            // the routine returns until waitTime runs out.
            if (zombieCount == 0) {
                waitTime = 0.01f;
            }else if (waitTime > 0f) {
                waitTime -= Time.deltaTime;
                return;
            }
            //MaxSpawnCount
            if (zombieCount < zombieMaxAtTime && !isPausedSpawn) {
                // The live count rises here and falls on a critical kill or in
                // HandleDestroyedObject.
                zombieCount += 1; spornZombieCount += 1;
                // Spawn Points
                float skal = spawnPointIndices[spornZombieCount % numberOfPoints] / (float)numberOfPoints;
                Vector3 newPosition = Vector3.Lerp(topLeftSphere.position, bottomRightSphere.position, skal);
                // Spawns 0.722 below the terrain surface at that point.
                newPosition.y = Terrain.activeTerrain.SampleHeight(newPosition) - 0.722f;
                // getRandom
                int zomb = UnityEngine.Random.Range(1, 8);
                if (zomb == zombieCheck) {
                    zomb = zomb + 1;
                }
                zombieCheck = zomb;

                // inst
                GameObject inst = null;
                switch (zomb) {
                    case 1: if (gameID == 1) { inst = Instantiate(pumpkin01, newPosition, Quaternion.identity); }
                        else { inst = Instantiate(zombie01, newPosition, Quaternion.identity); } break;
                    case 2: if (gameID == 1) { inst = Instantiate(pumpkin02, newPosition, Quaternion.identity); }
                        else { inst = Instantiate(zombie02, newPosition, Quaternion.identity); } break;
                    case 3: if (gameID == 1) { inst = Instantiate(pumpkin03, newPosition, Quaternion.identity); }
                        else { inst = Instantiate(zombie03, newPosition, Quaternion.identity); } break;
                    case 4: if (gameID == 1) { inst = Instantiate(pumpkin04, newPosition, Quaternion.identity); }
                        else { inst = Instantiate(zombie04, newPosition, Quaternion.identity); } break;
                    case 5: if (gameID == 1) { inst = Instantiate(pumpkin05, newPosition, Quaternion.identity); }
                        else { inst = Instantiate(zombie05, newPosition, Quaternion.identity); } break;
                    case 6: if (gameID == 1) { inst = Instantiate(pumpkin06, newPosition, Quaternion.identity); }
                        else { inst = Instantiate(zombie06, newPosition, Quaternion.identity); } break;
                    case 7: if (gameID == 1) { inst = Instantiate(pumpkin07, newPosition, Quaternion.identity); }
                        else { inst = Instantiate(zombie07, newPosition, Quaternion.identity); } break;
                    default: if (gameID == 1) { inst = Instantiate(pumpkin03, newPosition, Quaternion.identity); }
                        else { inst = Instantiate(zombie03, newPosition, Quaternion.identity); } break;
                }

                // Angle
                Vector3 lookAtPosition = new Vector3(targetPosSphere.position.x, newPosition.y, targetPosSphere.position.z);
                // Faces the target point with its height levelled, so the spawned target does not
                // tilt.
                inst.transform.LookAt(lookAtPosition);

                // FireStarter 
                if (spawnFire == 1) {
                    // The ground fire sits just below the terrain surface at the spawn point.
                    newPosition.y = Terrain.activeTerrain.SampleHeight(newPosition) - 0.01f;
                    Instantiate(goYellowFire, newPosition, Quaternion.identity);
                }

                //   AuraChargeRedInst
                if (fireShoots > 0) {
                    // A target spawned during the fire bonus gets the aura straight away.
                    Instantiate(goAuraChargeRed, inst.transform);
                }



                //   LocalScale
                AnimatedTarget goAnimatedTarg = inst.GetComponent<AnimatedTarget>();
                // The spawned target gets the same size and speed settings as the rest, and is
                // registered with the spotlight pool when one exists.
                goAnimatedTarg.AnimalSize(animalSize);
                
                if (zombieSpotlights != null) {
                    zombieSpotlights.Register(goAnimatedTarg, false, gameID == 2);
                }

                // Animal Speed
                goAnimatedTarg.initialSpeed = initialSpeed;
                // Speed settings are copied from this controller's game arguments onto each
                // spawned target.
                goAnimatedTarg.speedAdjustment = speedAdjustment;
                goAnimatedTarg.adjustmentInterval = adjustmentInterval;
                goAnimatedTarg.minSpeed = minSpeed;
                goAnimatedTarg.maxSpeed = maxSpeed;
                if (isSpeedDebug != 0) {
                    goAnimatedTarg.isSpeedDebug = true; 
                }else {
                    goAnimatedTarg.isSpeedDebug = false;
                }


                DestroyNotifier destroyNotifier = inst.GetComponent<DestroyNotifier>();
                // A subscription lets HandleDestroyedObject count the target as escaped when it is
                // destroyed without having been killed.
                if (destroyNotifier != null) {
                    destroyNotifier.OnDestroyed += HandleDestroyedObject;
                }
                // The next spawn waits a random time between minSpawnPause and maxSpawnPause.
                waitTime = UnityEngine.Random.Range(minSpawnPause, maxSpawnPause);
            }
        }
    }
    /// <summary>
    /// Called when a subscribed target is destroyed. If it was not dying and the game is running,
    /// it costs 5 points when handleDestroy is 1, and the live count drops so another can spawn.
    /// </summary>
    void HandleDestroyedObject(GameObject destroyedObject) {
        // Reagiere auf das Zerstören des GameObjects
        Debug.Log("GameObject destroyed: " + destroyedObject.name);
        bool deathHit = false;
        at = destroyedObject.GetComponentInParent<AnimatedTarget>();
        if (at) {
            deathHit = at.IsDie;
        }
        if (!isFinishGame && !deathHit && scoreboard) {
            if (handleDestroy == 1)
                AddScore(-5, null, GaltedorColors.GALTEDOR_RED);
            zombieCount -= 1;
        }
    }

    // Move FlyCammera
    void MoveFlyCam() {
        // Mode 3 places the fly camera at a fixed spot and turns it to a random angle over 1
        // second. Other modes use a fixed position and rotation.
        float flyCamHeight = -1.0f;
        float horiRot;
        float vertRot;
        float rotateDuration = 1f;
        // Flycam - undres
        if (gameID == 3) {
            horiRot = UnityEngine.Random.Range(-18.949f, 16.801f);
            vertRot = UnityEngine.Random.Range(338.517f, 344.517f);
            goFlyCam.transform.position = new Vector3(327.8327f, 58.93432f + 0f, -323.2628f + flyCamHeight);
            Vector2 newValRot = new Vector2(horiRot, vertRot);
            goFlyCam.transform.DORotate(new Vector3(newValRot.x, newValRot.y, transform.rotation.z), rotateDuration);
        } else { //Flycam - über
            goFlyCam.transform.position = new Vector3(405.616f, 64.918f + 0f, -384.647f);
            goFlyCam.transform.rotation = Quaternion.Euler(18.481f, 57.868f, -0.977f);
        }
    }

    // Ende Setting
    IEnumerator EndGame() {
        // Shows "Game Over" for 7 seconds, removes dying targets except "Statist" ones, clears the
        // text and then calls FinishGame.
        message.transform.Find("TextMessage").GetComponent<TextMeshProUGUI>().SetText("Game Over");
        yield return new WaitForSeconds(7f);

        // Find-ObjectByType
        HittableObject[] goHitObj = FindObjectsOfType<HittableObject>();
        foreach (HittableObject hittable in goHitObj) {
            AnimatedTarget animatedTarget = hittable.GetComponentInParent<AnimatedTarget>();
            if (animatedTarget && animatedTarget.IsDie && animatedTarget.animalArt != "Statist") {
                Debug.Log("Destroy ho / hittableObject -->" + hittable.gameObject.name);
                Destroy(hittable.gameObject);
            }
        }
        message.transform.Find("TextMessage").GetComponent<TextMeshProUGUI>().SetText("");

        isFinishGame = true;
        FinishGame();
    }
    public override void OnGameCancelled() {
        // The spotlights are turned off before the base cancel.
        if (zombieSpotlights != null) zombieSpotlights.enabled = false;
        base.OnGameCancelled();
    }
    /// <summary>
    /// Stops any DOTween tweens on this transform when it is disabled or destroyed.
    /// </summary>
    void OnDisable() { transform.DOKill(); }
    void OnDestroy() { transform.DOKill(); }

}
