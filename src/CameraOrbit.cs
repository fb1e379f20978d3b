using UnityEngine;

/// <summary>
/// Turns its object, and with it the camera placed below it, about the vertical axis through the
/// object at RotationSpeed degrees per second. 0 keeps the camera still.
/// </summary>
public class CameraOrbit : MonoBehaviour
{
    public float RotationSpeed;

    private void Update()
    {
        transform.Rotate(0, RotationSpeed * Time.deltaTime, 0);
    }
}
