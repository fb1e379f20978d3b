using UnityEngine;

public class DestroyNotifier : MonoBehaviour
{
    public delegate void OnDestroyDelegate(GameObject destroyedObject);
    public event OnDestroyDelegate OnDestroyed;

    /// <summary>
    /// Unity also calls this on scene unload. The notifier passes its own GameObject.
    /// </summary>
    void OnDestroy()
    {
        // Wenn das Event subscribed ist, informiere alle Subscriber
        if (OnDestroyed != null)
        {
            OnDestroyed(gameObject);
        }
    }
}
