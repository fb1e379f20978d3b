/*
 * Runs a shooting round in which arrow impacts on screen become hits on animals or on a medical
 * bag, with scoring, extra shots, weather, ambient audio and camera moves added on top.
 * OnGameLoaded finds scene objects by name and fixes the round's values. Each frame, Update then
 * drives countdowns, audio, weather and the end check, while OnArrowImpact changes the score, the
 * shot counters and the timers that Update reads. OnGameLoaded has to run before the first Update,
 * because Update uses the objects it finds and the moreShots value it computes.
 */
using DG.Tweening;
using Gaia;
using UnityEngine;
using UnityEngine.SceneManagement;

public class WolfAndPigs : GameController
{
    protected override int numArrows => 6;

    /// <summary>
    /// Set to false on the first Update so the extra scoreboard slots and the first camera move
    /// happen only once.
    /// </summary>
    private bool isFirst = true;

    [SerializeField]
    private int level;
    [SerializeField]
    private int bonusShot;
    [SerializeField]
    private int moreShots;
    [SerializeField]
    private int greenShots;
    [SerializeField]
    private int hour;
    [SerializeField]
    private int minHourRain;
    [SerializeField]
    private int minHourSnow;

    [SerializeField]
    private int audioBackgroundOn;
    [SerializeField]
    private float volumeChangeAmount = 0.05f;
    /// <summary>
    /// Small string state for ambient audio: "off" waits for the intro audio to end, "turn on"
    /// starts music and ambience on the next pass through Update, and "on" means they have already
    /// started.
    /// </summary>
    public string audioOn = "turn on";
    private bool isAudioPig = true;

    [SerializeField]
    private GameObject goArrowV1;

    private GameObject goArrowDetection;
    private ArrowDetectionController arrowDetectionController;

    private GameObject goMedicalBag;

    private AnimatedTarget at;

    private GameObject goCSSceneManager;
    private CSSceneManager csSceneManager;

    private bool audioBackgroundPauseOn = false;
    private GameObject goBackgroundMusic;
    private AudioSource acBackgroundMusic;
    private GameObject goHelp;
    private AudioSource acHelp;
    private GameObject goAudioMorning;
    private GameObject goAudioNight;
    private GameObject goAudioForest;
    private GameObject goAudioPig;

    private bool isFinishGame = false;

    private bool isMedicalTimer = false;
    private float medicalTimer = 0f;
    private float medicalValue = 0f;

    /// <summary>
    /// Seconds left in the inspect pause after a medical bag hit; a negative value means no pause.
    /// While it is positive, impacts are ignored and the round cannot end.
    /// </summary>
    private float inspectTimer = -1.0f;
    /// <summary>
    /// Counts down to the next weather step. Each time it reaches zero the weather moves one step
    /// through none, rain, snow and back to none, then stays idle until it is set again.
    /// </summary>
    private float weatherTimer = 0f;
    private bool isRain = false;
    private bool isSnow = false;
    private GameObject goPwVfxRain;
    private GameObject goPwVfxSnow;

    private GameObject goFlyCam;

    #region START
    public override void OnGameLoaded(StartGameMessageArgs gameArgs)
    {
        Debug.Log("cs___ OnGameLoaded");
        base.OnGameLoaded(gameArgs);

        // Hintergrundmusik
        this.goBackgroundMusic = GameObject.Find("AudioBackground");
        this.acBackgroundMusic = this.goBackgroundMusic.GetComponent<AudioSource>();

        // AudioMorning
        this.goAudioMorning = GameObject.Find("AudioMorning");
        // The ambience objects start inactive; Update switches on the one that matches the hour
        // once audioOn becomes "turn on".
        this.goAudioMorning.SetActive(false);

        // AudioNight
        this.goAudioNight = GameObject.Find("AudioNight");
        this.goAudioNight.SetActive(false);

        // AudioForest
        this.goAudioForest = GameObject.Find("AudioForest");
        this.goAudioForest.SetActive(false);

        // AudioPig
        this.goAudioPig = GameObject.Find("AudioPig");
        this.goAudioPig.SetActive(false);

        // help
        this.goHelp = GameObject.Find("AudioHelp");
        this.acHelp = this.goHelp.GetComponent<AudioSource>();

        // arrow detection
        this.goArrowDetection = GameObject.Find("ArrowDetection");
        this.arrowDetectionController = this.goArrowDetection.GetComponent<ArrowDetectionController>();

        // weather
        this.goPwVfxRain = GameObject.Find("PW_VFX_Rain");
        this.goPwVfxSnow = GameObject.Find("PW_VFX_Snow");

        // medical bag
        this.goMedicalBag = GameObject.Find("MedicalBag");

        // fly cam
        this.goFlyCam = GameObject.Find("FlyCam");


        // vars from reference
        this.level = 99;
        // These fixed values replace the serialized fields, so inspector values for level, hour
        // and the minimum weather hours are overwritten here.
        int zeroShot = 9;
        this.hour = 3;
        this.minHourRain = 5;
        this.minHourSnow = 7;
        this.audioBackgroundOn = 1;

        // The default of 5 is above the threshold of 4 used below, so without a supplied size the
        // templates and the later fallback apply.
        var animalSizeX = gameArgs.GetFloatOrDefault("animalSize", 5.0f);

        // Only upper caps are applied: zeroShot at most 9, hour at most 23, minimum rain and snow
        // hours at most 12; negative values pass through.
        if (zeroShot > 9) zeroShot = 9;

        if (this.hour > 23) this.hour = 23;

        if (this.minHourRain > 12) this.minHourRain = 12;

        if (this.minHourSnow > 12) this.minHourSnow = 12;

        // templates
        if (animalSizeX > 4.0f)
        {
            // A size above 4 counts as not set, and levels 1 to 5 then pick a preset shot count,
            // hour and animal size; any other level leaves the values as they are.
            switch (level)
            {
                case 1: zeroShot = 9; this.hour = 12; animalSizeX = 1.5f; break;
                case 2: zeroShot = 6; this.hour = 16; animalSizeX = 1.3f; break;
                case 3: zeroShot = 9; this.hour = 3; animalSizeX = 1.1f; break;
                case 4: zeroShot = 6; this.hour = 9; animalSizeX = 1.0f; break;
                case 5: zeroShot = 9; this.hour = 11; animalSizeX = 0.9f; break;
            }
        }

        this.goCSSceneManager = GameObject.Find("CSSceneManager");
        this.csSceneManager = goCSSceneManager.GetComponent<CSSceneManager>();

        // Level 99 overrides the presets: audio waits for the intro, the scene manager receives
        // the level and the intro flag, and the round runs at hour 17 with 9 shots and size 1.2.
        if (this.level == 99)
        {
            this.audioOn = "off";
            this.csSceneManager.isNoIntro = false;
            this.csSceneManager.level = this.level;
            this.hour = 17;
            zeroShot = 9;
            animalSizeX = 1.2f;
        }

        // Any size still above 4 falls back to 1.1.
        if (animalSizeX > 4.0f) animalSizeX = 1.1f;

        // Gives the extra scoreboard slots beyond the base 6 arrows: a zeroShot of 9 gives 9 - 6 =
        // 3, and a zeroShot of 6 gives 0.
        moreShots = zeroShot - numArrows;

        // Update uses this hour again to choose the ambience and to compare it against the minimum
        // weather hours.
        GaiaAPI.SetTimeOfDayHour(this.hour);

        // Applied to every AnimatedTarget present at load time; targets spawned later are not
        // covered by this loop.
        foreach (AnimatedTarget tgt in GameObject.FindObjectsOfType<AnimatedTarget>())
        {
            tgt.AnimalSize(animalSizeX);
        }
    }
    #endregion



    private void Update()
    {
        base.Update();

        if (this.isFirst)
        {
            Debug.Log("cs___ is_first");
            this.isFirst = false;

            // Adds the moreShots slots computed at load, for example 3 slots in a 9-shot round.
            for (int i = 0; i < this.moreShots; i++)
            {
                this.scoreboard.AddEmptySlot(true);
            }

            // move fly camera
            if (this.level < 99)
            {
                // Only levels below 99 move the fly camera at the start; on level 99 it moves only
                // after a medical bag hit.
                this.MoveFlyCam();
            }
        }

        if (this.inspectTimer > 0)
        {
            // Shows whole seconds rounded up, so 17.3 seconds remaining displays as 18; the text
            // is cleared once the countdown crosses zero.
            this.scoreboard.SetMiscText(System.Math.Ceiling(this.inspectTimer).ToString());
            this.inspectTimer -= Time.deltaTime;
            if (this.inspectTimer <= 0)
            {
                this.scoreboard.SetMiscText("");
            }
        }

        // weather
        if (this.weatherTimer > 0)
        {
            this.weatherTimer -= Time.deltaTime;
            if (this.weatherTimer <= 0)
            {
                Debug.Log("weather_timer");
                // First expiry starts rain. It pulls the hour forward to at least minHourRain
                // (hour 3 becomes 5) and switches the ambience to the night loop.
                if (!this.isRain && !this.isSnow)
                {
                    this.isRain = true;
                    if (this.hour < this.minHourRain)
                    {
                        this.hour = this.minHourRain;
                        GaiaAPI.SetTimeOfDayHour(this.hour);
                    }

                    GaiaAPI.SetWeatherEnabled(true);
                    GaiaAPI.StartWeatherRain();

                    this.goAudioMorning.SetActive(false);
                    this.goAudioForest.SetActive(false);
                    this.goAudioNight.SetActive(true);
                }
                else
                {
                    // Second expiry turns rain into snow and raises the hour to at least
                    // minHourSnow. A third expiry stops snow and weather, silences the ambience
                    // and sets audioOn to "turn on" with background music off, so the same pass
                    // restarts only the hour's ambience and the pig sound.
                    if (this.isRain)
                    {
                        this.isRain = false;
                        this.isSnow = true;
                        GaiaAPI.StopWeatherRain();
                        this.goPwVfxRain.SetActive(false);

                        if (this.hour < this.minHourSnow)
                        {
                            this.hour = this.minHourSnow;
                            GaiaAPI.SetTimeOfDayHour(this.hour);
                        }

                        GaiaAPI.StartWeatherSnow();
                    }
                    else
                    {
                        this.isSnow = false;
                        GaiaAPI.StopWeatherSnow();
                        this.goPwVfxSnow.SetActive(false);

                        GaiaAPI.SetWeatherEnabled(false);

                        this.goAudioMorning.SetActive(false);
                        this.goAudioForest.SetActive(false);
                        this.goAudioNight.SetActive(false);
                        this.audioBackgroundOn = 0;
                        this.audioOn = "turn on";
                    }
                }
            }
        }

        // audio
        if (!this.csSceneManager.isIntroAudio && this.audioOn == "off")
        {
            // Leaving "off" once the intro audio has ended lets the block below start the audio in
            // this same frame.
            this.audioOn = "turn on";
        }

        if (this.audioOn == "turn on")
        {
            // Set to "on" first so music and ambience start only once for each "turn on".
            this.audioOn = "on";

            if (this.audioBackgroundOn == 1)
            {
                var volume = 0.25f;
                if (PlayerPrefs.HasKey("WolfAndPigsVolumeBackgroundMusic"))
                {
                    // The stored preference is a percentage, so 40 becomes 0.4; without a stored
                    // value the volume is 0.25.
                    volume = PlayerPrefs.GetInt("WolfAndPigsVolumeBackgroundMusic") / 100f;
                }
                volume = Mathf.Clamp01(volume);
                this.acBackgroundMusic.volume = volume;

                this.acBackgroundMusic.Play();
            }

            // Ambience by hour: after 20 or before 6 is night, 6 to 9 is morning, and anything
            // else is forest, so hour 17 gives forest.
            if (this.hour > 20 || this.hour < 6)
            {
                this.goAudioNight.SetActive(true);
            }
            else if (this.hour < 10)
            {
                this.goAudioMorning.SetActive(true);
            }
            else
            {
                this.goAudioForest.SetActive(true);
            }

            this.goAudioPig.SetActive(true);
            this.isAudioPig = true;
        }

        // With mouse-click impacts off, a visible cursor pauses the background music and hiding
        // the cursor resumes it; the pause flag makes each change happen once per transition.
        if (this.audioBackgroundOn == 1 && this.arrowDetectionController.EnableMouseClickImpacts == false)
        {
            if (Cursor.visible && !this.audioBackgroundPauseOn)
            {
                this.acBackgroundMusic.Pause();
                this.audioBackgroundPauseOn = true;
            }
            else
            {
                if (!Cursor.visible && this.audioBackgroundPauseOn)
                {
                    this.acBackgroundMusic.Play();
                    this.audioBackgroundPauseOn = false;
                }
            }
        }

        // up
        if (Input.GetKey(KeyCode.V))
        {
            // Holding V and pressing plus or minus changes the volume by volumeChangeAmount,
            // clamped to 0 to 1, and stores it as a rounded percentage, so 0.40 + 0.05 is saved as
            // 45.
            if (Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus))
            {
                var volume = this.acBackgroundMusic.volume;
                volume += this.volumeChangeAmount;
                volume = Mathf.Clamp01(volume);
                this.acBackgroundMusic.volume = volume;
                PlayerPrefs.SetInt("WolfAndPigsVolumeBackgroundMusic", Mathf.RoundToInt(volume * 100));
            }
        }
        // down
        if (Input.GetKey(KeyCode.V))
        {
            if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus))
            {
                var volume = this.acBackgroundMusic.volume;
                volume -= this.volumeChangeAmount;
                volume = Mathf.Clamp01(volume);
                this.acBackgroundMusic.volume = volume;
                PlayerPrefs.SetInt("WolfAndPigsVolumeBackgroundMusic", Mathf.RoundToInt(volume * 100));
            }
        }

        // audio animal
        int live = 0;
        // Counts living pigs every frame. The pig ambience is switched off when the count reaches
        // zero and back on when a living pig is found, and isAudioPig limits SetActive calls to
        // those changes.
        foreach (AnimatedTarget tgt in GameObject.FindObjectsOfType<AnimatedTarget>())
        {
            if (tgt.CountAnimalArt("pig") && !tgt.IsDie)
            {
                live++;
            }
        }

        if (this.isAudioPig && live == 0)
        {
            this.goAudioPig.SetActive(false);
            this.isAudioPig = false;
        }
        if (!this.isAudioPig && live > 0)
        {
            this.goAudioPig.SetActive(true);
            this.isAudioPig = true;
        }

        // medical bag
        int dead = 0;
        // Dead animals of every kind are counted, and the bag logic below compares this count
        // against 3.
        foreach (AnimatedTarget tgt in GameObject.FindObjectsOfType<AnimatedTarget>())
        {
            if (tgt.IsDie)
            {
                dead++;
            }
        }

        // While blinking, each expiry of the one-second timer flips the bag's _Metallic between 0
        // and 1; the first flip comes on the next frame because the timer starts at 0. If fewer
        // than 3 animals are dead at an expiry, blinking stops and _Metallic is reset to 0.
        if (this.isMedicalTimer)
        {
            this.medicalTimer -= Time.deltaTime;

            if (this.medicalTimer <= 0f)
            {
                if (this.medicalValue == 0f) this.medicalValue = 1f;
                else this.medicalValue = 0f;

                if (dead < 3)
                {
                    this.isMedicalTimer = false;
                    this.medicalValue = 0f;
                }

                this.goMedicalBag.GetComponent<Renderer>().material.SetFloat("_Metallic", this.medicalValue);

                this.medicalTimer = 1f;
            }
        }
        else
        {
            // Three dead animals start the blinking from the next frame.
            if (dead == 3) this.isMedicalTimer = true;
            // The bag is shown while fewer than 3 animals are dead and green shots remain: up to 2
            // when moreShots is 3, otherwise up to 1. The dead == 0 check runs afterward, so the
            // bag stays hidden while no animal is down.
            if ((this.moreShots == 3 && dead < 3 && this.greenShots < 2)
                || (dead < 3 && this.greenShots < 1)
            )
            {
                this.goMedicalBag.SetActive(true);
            }

            if (dead == 0)
            {
                this.goMedicalBag.SetActive(false);
            }
        }

        // stop game
        if (
            (activePlayer.shotsTaken >= (numArrows + this.bonusShot + this.moreShots) && inspectTimer < 0)
            || (this.moreShots == 3 && dead == 3 && this.greenShots == 2 && this.bonusShot == 0 && inspectTimer < 0)
            || (this.moreShots == 0 && dead == 3 && this.greenShots == 1 && this.bonusShot == 0 && inspectTimer < 0)
        )
        {
            // The round ends when all shots, including bonus and extra shots, are used (for
            // example 6 + 0 + 3 = 9), or early when 3 animals are dead, the green-shot quota is
            // used and no bonus is pending. Every case also waits for the inspect countdown to
            // finish, and isFinishGame makes the ending run once.
            if (!isFinishGame)
            {
                Debug.Log("cs___ FinishGame");

                this.isFinishGame = true;

                this.goBackgroundMusic.SetActive(false);

                // Moves the weather one step 5 seconds after the round ends.
                this.weatherTimer = 5;

                this.FinishGame();
            }
        }
    }

    #region OnArrowImpact
    public override void OnArrowImpact(Vector2 hitPositionScreen)
    {
        // Impacts during the inspect pause are dropped before the base class sees them.
        if (this.inspectTimer > 0) return;

        base.OnArrowImpact(hitPositionScreen);
        // The controller moves to the camera and faces the hit point, so the spawned arrow starts
        // at the camera and points along the shot.
        this.transform.position = Camera.main.transform.position;

        FindObjectAtImpact(hitPositionScreen, out HittableObject hittableObject, out RaycastHit raycastHit, layerMask: 0);
        Vector3 hitPositionWorld = raycastHit.point;

        this.transform.LookAt(hitPositionWorld);


        GameObject arrow = Object.Instantiate(this.goArrowV1, this.transform.position, this.transform.rotation);
        Rigidbody rb = arrow.GetComponent<Rigidbody>();
        // The arrow object is removed 5 seconds after it is spawned.
        Object.Destroy(arrow, 5.0f);

        RaycastHit raycastHit2;
        // A second raycast from the same screen point, with no layer mask, places the arrow on the
        // hit surface and parents it to the collider found by the first raycast, so the arrow
        // moves with that object.
        if (Physics.Raycast(Camera.main.ScreenPointToRay(hitPositionScreen), out raycastHit2))
        {
            rb.transform.position = raycastHit2.point;
            rb.transform.parent = raycastHit.collider.transform;
        }

        // Hitting an animal that is already dead takes the miss branch and scores 0.
        bool isDie = false;
        if (hittableObject)
        {
            this.at = hittableObject.GetComponentInParent<AnimatedTarget>();
            if (this.at)
            {
                isDie = this.at.IsDie;
            }            
        }

        if (hittableObject && !isDie)
        {
            hittableObject.OnHit(raycastHit);
            Debug.Log("Treffer");
            Debug.Log(hittableObject.gameObject.name);

            // medical bag, bonus shot
            if (hittableObject.gameObject.name == "MedicalBag")
            {
                // With a bonus pending, the bag is worth 5 labelled points and a 6-second pause.
                // Otherwise it counts as a green shot worth 5 with an 18-second pause, and the bag
                // hides in a 6-shot round or after the second green shot.
                if (this.bonusShot == 1)
                {
                    this.AddScore(5, "5");
                    this.inspectTimer = 6;
                }
                else
                {
                    this.greenShots++;
                    this.AddScore(5, null, GaltedorColors.GALTEDOR_GREEN, true);
                    this.inspectTimer = 18;

                    if (this.numArrows + this.moreShots < 7 || this.greenShots == 2)
                    {
                        this.goMedicalBag.SetActive(false);
                    }
                }

                // During the pause each HitPoint spawns its inspector, the help audio plays, the
                // weather countdown starts at 15 seconds and the fly camera moves.
                HitPoint[] hitPoints = Object.FindObjectsOfType<HitPoint>();
                foreach (HitPoint hitPoint in hitPoints)
                {
                    hitPoint.SpawnInsptector();
                }

                this.acHelp.Play();

                // weather
                this.weatherTimer = 15;

                // fly cam
                this.MoveFlyCam();
            }
            else
            {
                // Every Pegasus flythrough whose target has the same name as the hit object is
                // paused before the die animation and then stepped back by 3; targets are matched
                // by name, not by reference.
                foreach (Pegasus.PegasusManager pm in GameObject.FindObjectsOfType<Pegasus.PegasusManager>())
                {
                    if (pm.m_target.name == hittableObject.gameObject.name)
                    {
                        Debug.Log("pm / hittableObject -->" + pm.m_target.name + " / " + hittableObject.gameObject.name);
                        pm.PauseFlythrough();
                    }
                }
                // Marking the animal dead makes later hits on it count as misses and adds it to
                // the dead count in Update.
                hittableObject.GetComponentInParent<Animator>().SetTrigger("DoDie");
                this.at.IsDie = true;
                foreach (Pegasus.PegasusManager pm in GameObject.FindObjectsOfType<Pegasus.PegasusManager>())
                {
                    if (pm.m_target.name == hittableObject.gameObject.name)
                    {
                        pm.StepTargetBackward(3.0f);
                    }
                }

                // normal score
                this.AddScore(10, "X");
            }

            // A bonus shot is granted at a score of exactly 65 in a 6-shot round or exactly 100 in
            // a 9-shot round. bonusShot raises the shot limit in Update by one, a scoreboard slot
            // is added and the bag appears again.
            if (this.numArrows + this.moreShots == 6 && activePlayer.score == 65 ||
                this.numArrows + this.moreShots == 9 && activePlayer.score == 100)
            {
                this.bonusShot = 1;
                this.scoreboard.AddEmptySlot(true);
                this.goMedicalBag.SetActive(true);
            }
        }
        else
        {
            Debug.Log("Daneben");
            // A miss still calls AddScore, with 0 points shown in red.
            this.AddScore(0, null, GaltedorColors.GALTEDOR_RED);
        }
    }
    #endregion

    #region PAUSE
    protected override void OnPauseChanged(bool isPaused)
    {
        base.OnPauseChanged(isPaused);
        // Pauses or resumes every PegasusTarget together with the base pause state.
        foreach (PegasusTarget pegasusTarget in GameObject.FindObjectsOfType<PegasusTarget>())
        {
            pegasusTarget.SetPaused(isPaused);
        }
    }
    #endregion

    #region TARGET MOVE
    private void MoveFlyCam()
    {
        // Places the fly camera at a fixed point shifted 1 unit along z, then uses DOTween to turn
        // it over one second to a random pitch and yaw within the given ranges.
        var zOffset = -1f;

        var pitch = Random.Range(-18.949f, 16.801f);
        var yaw = Random.Range(338.517f, 344.517f);

        this.goFlyCam.transform.position = new Vector3(327.8327f, 58.93432f, -323.2628f + zOffset);
        this.goFlyCam.transform.DORotate(new Vector3(pitch, yaw, this.transform.rotation.z), 1);
    }
    #endregion
}
