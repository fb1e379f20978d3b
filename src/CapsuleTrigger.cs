using UnityEngine;

public class CapsuleTrigger : MonoBehaviour
{
    /// <summary>
    /// Any collider entering removes its root object if that root has an AnimatedTarget. Walking up
    /// to the root lets child colliders trigger it.
    /// </summary>
    private void OnTriggerEnter(Collider other)
    {
        // Get the root object
        GameObject animal = other.gameObject;
        while (animal.transform.parent != null)
        {
            animal = animal.transform.parent.gameObject;
        }

        AnimatedTarget animatedTarget = animal.GetComponent<AnimatedTarget>();

        if (animatedTarget != null)
        {
            Destroy(animal); // Remove the animal from the scene
        }
    }
}
