using UnityEngine;

/// <summary>
/// Keeps the ground plane snapped to a cell grid centered on the target, so the endless
/// heightfield is sampled at a fixed world phase and never jumps.
/// </summary>
public class InfiniteGround : MonoBehaviour
{
    public Transform target;
    public float cellSize = 15f;

    private void LateUpdate()
    {
        // Rounding to the nearest cell keeps the plane within half a cell of the target; with 15 m
        // cells, x = 22 gives 15 and x = 23 gives 30.
        if (target == null) return;
        var p = target.position;
        transform.position = new Vector3(
            Mathf.Round(p.x / cellSize) * cellSize, 0f,
            Mathf.Round(p.z / cellSize) * cellSize);
    }
}
