using System.Collections;
using UnityEngine;

/// <summary>
/// Scene state of the wolf-and-pigs scene: the level that runs and whether the intro plays.
/// Once a game turns the intro on (isNoIntro = false), isIntroAudio stays true while the intro
/// audio plays, so the game holds its music back until it has finished.
/// </summary>
public class CSSceneManager : MonoBehaviour
{
    public bool isNoIntro = true;
    public int level;
    public bool isIntroAudio;

    [SerializeField] private float introAudioDuration = 8f;
    private bool introStarted;

    private void Update()
    {
        if (!isNoIntro && !introStarted)
        {
            introStarted = true;
            StartCoroutine(PlayIntroAudio());
        }
    }

    private IEnumerator PlayIntroAudio()
    {
        isIntroAudio = true;
        yield return new WaitForSeconds(introAudioDuration);
        isIntroAudio = false;
    }
}
