using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

/// Hold left mouse to pick a weight up and carry it over the disk; release to set
/// it down in the bay beneath it, in a bay within reach, or back where it came from.
public class WeightDragger : MonoBehaviour {
    public Camera cam;
    public Saucer saucer;
    [Tooltip("Height above the disk while carried, m")] public float liftHeight = 0.8f;
    [Tooltip("Most crew in one work bay")] public int maxPerBay = 3;
    [Tooltip("A drop this close to a bay (past its wall) still goes into it, m")] public float dropReach = 5f;
    [Tooltip("Set by the tutorial: which bays accept crew now")] public static Func<RingSegment, bool> dropFilter;
    public static Action<RingSegment> onDropRefused;
    /// Set by the tutorial while its camera is rigged: no picking crew up
    public static bool locked;
    /// Every drop fires this with the dropped weight
    public static Action<SaucerWeight> onDropped;

    SaucerWeight held;
    Collider heldCol;                 // disabled while carried
    SpriteRenderer heldSr;
    Material heldMat;                 // sprite material to restore on drop
    Transform prevParent; Vector3 prevLocalPos; Quaternion prevLocalRot;
    Transform prevSeat;               // seat to restore if the drop is refused

    void Update() {
        var m = Mouse.current;
        if (m == null || saucer == null || saucer.disk == null) return;
        if (cam == null) cam = Camera.main;
        if (cam == null) return;
        Ray ray = cam.ScreenPointToRay(m.position.ReadValue());
        Transform disk = saucer.disk;
        bool overUI = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();

        if (held == null && m.leftButton.wasPressedThisFrame && !overUI && !locked) {
            // nearest hit first; walls are looked through, anything else stops the pick
            var hits = Physics.RaycastAll(ray, 1000f);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var h in hits) {
                var wcol = h.collider.GetComponentInParent<SaucerWeight>();
                if (wcol != null) {
                    if (wcol.npc && !wcol.carryable) break;   // crew that can't be carried stay put
                    Pick(wcol, disk); break;
                }
                // Walls are skipped; any other collider stops the search, so nothing behind it is
                // picked.
                if (h.collider.GetComponentInParent<SaucerWall>() == null) break;
            }
        }

        if (held == null) return;

        // The carried weight follows where the cursor ray meets the disk plane; if the ray is
        // parallel it keeps its last spot.
        var plane = new Plane(disk.up, disk.position);
        if (plane.Raycast(ray, out float dist)) {
            Vector3 local = disk.InverseTransformPoint(ray.GetPoint(dist));
            // Held at half its size plus liftHeight above the disk, in disk space.
            local.y = held.size * 0.5f + liftHeight;
            held.transform.localPosition = local;
            held.transform.localRotation = Quaternion.identity;
        }

        // Release is checked after the move, so the drop uses this frame's position.
        if (m.leftButton.wasReleasedThisFrame) Drop(disk, ray);
    }

    /// Nearest bay that takes weights within dropReach of a probe point: first the
    /// point just past the wall under the cursor, then the carried weight itself.
    RingSegment BayNear(Transform disk, Ray ray) {
        var pts = new List<Vector3>();
        var hits = Physics.RaycastAll(ray, 1000f);     // the wall under the cursor, if any
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (var h in hits) if (h.collider.GetComponentInParent<SaucerWall>() != null) {
            // Nudged 0.4 m along the flat ray direction to land past the wall, inside the bay
            // behind it.
            Vector3 d = ray.direction; d.y = 0f;
            pts.Add(h.point + d.normalized * 0.4f); break;
        }
        pts.Add(held.transform.position);                                  // where it is carried
        // Starting score at dropReach means only bays closer than that count.
        RingSegment best = null; float score = dropReach;
        foreach (var p in pts) {
            foreach (var seg in disk.GetComponentsInChildren<RingSegment>())
                if (seg.acceptsWeights && seg.GetComponent<SaucerWall>() == null) {
                    var l = seg.transform.InverseTransformPoint(p);
                    l.y = 0f;
                    var c = seg.ClampLocal(l, 0.5f);
                    c.y = 0f;
                    // Distance from the probe to the nearest point inside the bay; 0 when the
                    // probe is already inside.
                    float d = (c - l).magnitude;
                    if (d < score) { score = d; best = seg; }
                }
            // an earlier probe point that found a bay wins
            if (best != null) return best;
        }
        return best;
    }

    void Pick(SaucerWeight w, Transform disk) {
        GameAudio.Play(GameAudio.Fx.Pick);
        held = w;
        heldCol = w.GetComponentInChildren<Collider>();
        heldSr = w.GetComponentInChildren<SpriteRenderer>();
        // while carried the sprite uses the carried material, drawn over walls
        if (heldSr != null && carriedMaterial != null) { heldMat = heldSr.sharedMaterial; heldSr.sharedMaterial = carriedMaterial; }
        prevParent = w.transform.parent;
        prevLocalPos = w.transform.localPosition;
        prevLocalRot = w.transform.localRotation;
        w.dragging = true;
        prevSeat = w.seat;
        w.seat = null;
        // Disabled so the pick and drop raycasts do not hit the carried weight.
        if (heldCol) heldCol.enabled = false;
        // Keeps the world position and re-parents to the disk so the weight moves with it while
        // carried.
        w.transform.SetParent(disk, true);
    }

    [Tooltip("Sprite material while carried (drawn over walls)")] public Material carriedMaterial;

    void Drop(Transform disk, Ray ray) {
        // the bay floor straight below the carried weight, walls skipped
        RingSegment floor = null;
        // Cast down from 10 m above the weight, 30 m long, so it reaches the floor below from any
        // lift height.
        var hits = Physics.RaycastAll(held.transform.position + disk.up * 10f, -disk.up, 30f);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (var h in hits) {
            if (h.collider.GetComponentInParent<SaucerWall>() != null) continue;   // a ring wall, not ground
            var seg = h.collider.GetComponent<RingSegment>();
            // Only segments under this disk count as the floor.
            if (seg != null && seg.transform.IsChildOf(disk)) { floor = seg; break; }
        }
        RingSegment target = floor != null ? floor : BayNear(disk, ray);
        Transform putSeat = null;
        bool ok = target != null && target.acceptsWeights;
        // The cast to object checks the delegate for null without calling it.
        if (ok && (object)dropFilter != null && !dropFilter(target)) { ok = false; onDropRefused?.Invoke(target); }   // tutorial lesson gates
        if (ok && held.npc && target.GetComponent<PrayerRoom>() == null) ok = false;  // crew only go into prayer rooms
        // work bays hold at most maxPerBay weights; over that the weight goes back
        if (ok && target.isWorkBay) {
            int count = 0;
            // Counts only settled non-crew weights; the held one and any other being dragged do
            // not count.
            foreach (var w in target.GetComponentsInChildren<SaucerWeight>()) if (w != held && !w.dragging && !w.npc) count++;
            if (count >= maxPerBay) ok = false;
            // comms: needs a free chair
            var ch = target.GetComponent<CommsRoom>();
            if (ok && ch != null) {
                putSeat = ch.ChooseChair(held);
                if (putSeat == null) ok = false;
            }
        }
        if (ok) {
            // Keeps the world position, so the bay clamp below acts on where it was released.
            held.transform.SetParent(target.transform, true);          // they follow their room now
            // Kept 0.75 times its size in from the bay edges.
            Vector3 local = target.ClampLocal(held.transform.localPosition, held.size * 0.75f);
            local.y = target.topY + held.size * 0.5f;                  // back down on the bay floor
            held.transform.localPosition = local;
            held.transform.localRotation = Quaternion.identity;
            held.seat = putSeat;
        } else {
            // Local values go back into the old parent, so the weight returns to its old spot even
            // if that parent has moved.
            held.transform.SetParent(prevParent, false);
            held.transform.localPosition = prevLocalPos;
            held.transform.localRotation = prevLocalRot;
            held.seat = prevSeat;
        }
        if (heldSr != null && heldMat != null) heldSr.sharedMaterial = heldMat;
        if (heldCol) heldCol.enabled = true;
        held.dragging = false;
        // Called on both paths, after dragging is cleared.
        held.KeepInRoom();
        var placed = held;
        GameAudio.Play(GameAudio.Fx.Pick);
        // Cleared before onDropped, so a handler that starts a new pick finds no weight held.
        held = null; heldCol = null; heldSr = null; heldMat = null;
        onDropped?.Invoke(placed);
    }
}
