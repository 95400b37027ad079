using UnityEngine;

/// <summary>
/// Spins the object around an axis at a constant angular speed (no damping).
/// </summary>
public class Spin : MonoBehaviour
{
    public Vector3 axis = Vector3.up;
    [Tooltip("Degrees per second")]
    public float speed = 10f;

    void Update()
    {
        if (!Application.isPlaying) return;
        // Rotates about the local axis, so the axis turns with the object's own rotation.
        transform.Rotate(axis, speed * Time.deltaTime, Space.Self);
    }
}
