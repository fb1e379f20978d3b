using UnityEngine;

/// <summary>
/// Scene state of the wolf-and-pigs scene: the level that runs and whether the intro plays.
/// Turning the intro on (isNoIntro = false) plays the intro audio; isIntroAudio stays true while it
/// plays, so the game holds its music back until it has finished.
/// </summary>
public class CSSceneManager : MonoBehaviour
{
    public int level;

    [SerializeField] private AudioSource introAudio;
    [SerializeField] private float introAudioDuration = 8f;
    private bool noIntro = true;
    private float introEndTime;

    public bool isNoIntro
    {
        get { return noIntro; }
        set
        {
            noIntro = value;
            if (!noIntro)
            {
                introEndTime = Time.time + introAudioDuration;
                if (introAudio != null) introAudio.Play();
            }
        }
    }

    public bool isIntroAudio => !noIntro && Time.time < introEndTime;
}
