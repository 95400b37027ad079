using UnityEngine;

/// <summary>
/// A horizontal ring of the electrical bay: free spin (spinSpeed) plus step
/// turns added by RotateBy.
/// </summary>
public class SaucerRing : MonoBehaviour
{
    /// <summary>Degrees per second; 0 = still</summary>
    [Tooltip("Degrees per second; 0 = still")]
    public float spinSpeed = 0f;

    /// <summary>Speed of step turns from RotateBy, degrees per second</summary>
    [Tooltip("Speed of step turns from RotateBy, degrees per second")]
    public float stepSpeed = 90f;

    float pending;

    /// <summary>Adds degrees to a pending turn; the ring rotates at stepSpeed</summary>
    public void RotateBy(float degrees) { pending += degrees; }

    void Update()
    {
        if (!Application.isPlaying) return;
        float add = spinSpeed * Time.deltaTime;
        if (pending != 0f)
        {
            // Each frame turns by at most stepSpeed × dt toward the pending angle, so the turn
            // ends exactly on the requested angle without overshoot.
            float step = Mathf.Min(Mathf.Abs(pending), stepSpeed * Time.deltaTime) * Mathf.Sign(pending);
            pending -= step;
            add += step;
        }
        // Step turns are added on top of the free spin, so both can run in the same frame.
        if (add != 0f) transform.Rotate(0f, add, 0f);
    }
}
