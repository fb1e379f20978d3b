/*
 * Holds the global pause flag. Setting it to a new value raises PauseChangedNotifier with that
 * value; setting the current value again does nothing.
 */
using UnityEngine;

public class PauseManager : Singleton<PauseManager>
{
    public delegate void PauseChanged(bool isPaused);
    public event PauseChanged PauseChangedNotifier;

    private bool isPaused;
    public bool IsPaused {
        get { return isPaused; }
        set {
            if (isPaused == value) {
                return;
            }
            isPaused = value;

            if ( PauseChangedNotifier != null ) {
                PauseChangedNotifier(isPaused);
            }
        }
    }
}
