/*
 * Holds the game's timing and arrow-size settings with built-in defaults, and keeps them in step
 * with settings published on SettingsBus while the object is enabled.
 */
using Newtonsoft.Json.Linq;

public class GlobalSettings : Singleton<GlobalSettings>
{
    private int countdownDuration = 4;
    public int CountdownDuration => countdownDuration;

    private float pauseAfterHit = 1.5f;
    public float PauseAfterHit => pauseAfterHit;

    private float delaySpawnAfterKeyPress = 0f;
    public float DelaySpawnAfterKeyPress => delaySpawnAfterKeyPress;

    private bool smallArrowMode = false;
    public bool SmallArrowMode => smallArrowMode;

    private void OnEnable()
    {
        SettingsBus.Changed += OnSettingsChange;

        // Applying the last published settings right away covers values that were sent before this
        // object was enabled.
        if (SettingsBus.Last != null)
        {
            OnSettingsChange(SettingsBus.Last);
        }
    }

    private void OnDisable()
    {
        SettingsBus.Changed -= OnSettingsChange;
    }

    private void OnSettingsChange(JToken args)
    {
        // A missing key leaves the current value unchanged, so a payload containing only
        // pauseAfterHit 2 updates that field and keeps the countdown at 4.
        countdownDuration = args["countdownDuration"]?.ToObject<int>() ?? countdownDuration;
        pauseAfterHit = args["pauseAfterHit"]?.ToObject<float>() ?? pauseAfterHit;
        delaySpawnAfterKeyPress = args["delaySpawnAfterKeyPress"]?.ToObject<float>() ?? delaySpawnAfterKeyPress;
        smallArrowMode = args["smallArrowMode"]?.ToObject<bool>() ?? smallArrowMode;
    }

}
