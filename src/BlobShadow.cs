using UnityEngine;

// A soft dark patch dropped straight onto a floor plane under its target, so a
// flat figure reads as standing rather than floating.
public class BlobShadow : MonoBehaviour
{
    public Transform target;        // the figure whose shadow this is
    public Transform floor;         // the floor plane the shadow lies on
    public float lift = 0.03f;      // dropped just above the plane so it cannot z-fight it

    void LateUpdate()
    {
        if (target == null || floor == null) return;
        Vector3 n = floor.up;
        Vector3 p = target.position;
        // The height of the target above the floor plane, measured along its normal; negative when
        // the target is below it.
        float h = Vector3.Dot(p - floor.position, n);
        // Straight down along the floor's own normal, not world -Y — a slanted
        // floor keeps its shadow beneath the figure.
        transform.position = p - n * h + n * lift;
        // The extra 90 degree turn lays the patch flat on the plane, which assumes a quad that
        // faces -Z.
        transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(floor.forward, n), n)
                             * Quaternion.Euler(90f, 0f, 0f);
    }
}
