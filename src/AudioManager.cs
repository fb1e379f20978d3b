using UnityEngine;

/// <summary>
/// Plays the tower-defence sounds: a unit's own sounds on its AudioSource, weapon sounds on the
/// manager's shared source.
/// </summary>
public class AudioManager : Singleton<AudioManager>
{
    private AudioSource weaponSource;

    public void PlaySound(AudioSource source, AudioClip clip)
    {
        source.PlayOneShot(clip);
    }

    public void PlayWeaponSound(AudioClip clip)
    {
        if (weaponSource == null)
        {
            weaponSource = gameObject.AddComponent<AudioSource>();
        }
        weaponSource.PlayOneShot(clip);
    }
}
