using UnityEngine;
using System.Collections.Generic;

// Turns this object to face the camera: yaw from the horizontal run, pitch from
// asin of the vertical scaled by `tilt`. Its renderer is also handed its anchor
// position and the rendering layer mask of the room under it.
[ExecuteAlways]
public class Billboard : MonoBehaviour
{
    public Camera cam;
    [Range(0f, 1f)] public float tilt = 1f; // 1: lean all the way; 0: upright

    static readonly int Anchor = Shader.PropertyToID("_SpriteAnchor");
    static readonly int RoomMask = Shader.PropertyToID("_SpriteRoomMask");

    Renderer rend;
    MaterialPropertyBlock mpb;

    static List<RingSegment> floors;
    /// <summary>
    /// In play mode the floor list is built once and kept until a scene load destroys its segments.
    /// In the editor it is rebuilt at most once per frame, so newly added segments are picked up.
    /// </summary>
    static int floorsFrame = -1; // editor without the cache: one lookup per frame is plenty

    public static Quaternion FacingRotation(Vector3 pos, Vector3 camPos, float tilt)
    {
        Vector3 d = pos - camPos;
        if (d.sqrMagnitude < 1e-6f) return Quaternion.identity;
        d.Normalize();
        float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        // Clamped because normalization can leave y a hair beyond ±1, which would make Asin return
        // NaN. Tilt scales only the pitch; the yaw stays full.
        float pitch = Mathf.Asin(Mathf.Clamp(-d.y, -1f, 1f)) * Mathf.Rad2Deg * tilt;
        return Quaternion.Euler(pitch, yaw, 0f);
    }

    // The rendering layer mask of the room whose floor holds p: the first work bay
    // or weight-accepting segment, walls left out, that contains it.
    public static uint RoomMaskAt(Vector3 p)
    {
        if (floors == null || floors.Exists(b => b == null) || (!Application.isPlaying && floorsFrame != Time.frameCount))
        {
            floors = new List<RingSegment>();
            foreach (RingSegment b in Object.FindObjectsByType<RingSegment>(FindObjectsSortMode.None))
                if ((b.isWorkBay || b.acceptsWeights) && b.GetComponent<SaucerWall>() == null)
                    floors.Add(b);
            floorsFrame = Time.frameCount;
        }
        foreach (RingSegment b in floors)
        {
            if (b == null) continue;
            Vector3 local = b.transform.InverseTransformPoint(p);
            // Only points from 1 below to 8 above a segment's local floor count as standing on it.
            if (local.y < -1f || local.y > 8f) continue;
            if (!b.ContainsLocal(local)) continue;
            Renderer r = b.GetComponent<Renderer>();
            // The first matching segment in list order wins, and that order is unspecified when
            // floors overlap.
            return r != null ? r.renderingLayerMask : 1u;
        }
        return 1u; // no room underneath: the default layer
    }

    void LateUpdate()
    {
        if (cam == null) cam = Camera.main;
        if (cam == null) return;
        transform.rotation = FacingRotation(transform.position, cam.transform.position, tilt);
        if (rend == null) rend = GetComponent<Renderer>();
        if (rend == null) return;
        if (mpb == null) mpb = new MaterialPropertyBlock();
        // The existing block is read first so other per-renderer properties survive the write.
        rend.GetPropertyBlock(mpb);
        Vector3 anchor = transform.position;
        mpb.SetVector(Anchor, new Vector4(anchor.x, anchor.y, anchor.z, 1f));
        // The mask is passed as a float, so masks above 2^24 lose precision.
        mpb.SetFloat(RoomMask, (float)RoomMaskAt(anchor));
        rend.SetPropertyBlock(mpb);
    }
}
