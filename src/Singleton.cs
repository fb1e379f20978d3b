/*
 * Supplies one shared component per type T on demand. Instance first looks for an existing
 * component in the scene, or else creates a GameObject for it that survives scene loads. Reset
 * destroys that component, so the next access finds or creates a new one.
 */
using UnityEngine;

public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
{
    private static readonly object instanceLock = new object();
    private static T instance;

    public static T Instance
    {
        get
        {
            lock (instanceLock)
            {
                if (instance == null)
                {
                    instance = (T)FindObjectOfType(typeof(T));
                    if (instance == null)
                    {
                        GameObject obj = new GameObject();
                        instance = obj.AddComponent<T>();
                        obj.name = typeof(T).ToString() + " (Singleton)";
                        DontDestroyOnLoad(obj);
                    }
                }
                return instance;
            }
        }
    }

    public static void Reset()
    {
        Debug.Log("Resetting instance");
        if (instance)
        {
            // Deactivating first hides the object from FindObjectOfType before the deferred
            // Destroy completes.
            instance.gameObject.SetActive(false);
            Destroy(instance.gameObject);
        }
        instance = default(T);
    }
}
