using UnityEngine;

/// <summary>
/// Forwards trigger enters to one delegate. Assigning with = replaces earlier listeners, += adds
/// one.
/// </summary>
public class PongTarget : MonoBehaviour
{
    // Define an event signature (delegate type)
    public delegate void onPongTrigger(PongTarget target, Collider other);

    // Define the event that will be triggered when a collision happens
    public onPongTrigger OnPongTrigger;

    // This function is called when a collider enters this trigger
    public void OnTriggerEnter(Collider other)
    {
        // Check if there are event listeners registered
        OnPongTrigger?.Invoke(this, other);
    }
}
