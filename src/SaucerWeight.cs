using UnityEngine;

/// <summary>
/// A person as a weight in the saucer rack: drag it into a bay quadrant to
/// raise that quadrant's weight (Saucer), drag it out to remove.
/// </summary>
public class SaucerWeight : MonoBehaviour
{
    /// <summary>Weight of the person</summary>
    public float mass = 1f;

    /// <summary>Footprint size on the floor, m</summary>
    [Tooltip("Footprint size on the floor, m")]
    public float size = 1.2f;

    /// <summary>Not crew: cannot be carried, no fatigue, not counted in bays</summary>
    [Tooltip("Not crew: cannot be carried, no fatigue, not counted in bays")]
    public bool npc = false;
    [System.NonSerialized] public float fatigue = 100f;

    [System.NonSerialized] public bool dragging;
    [System.NonSerialized] public bool carryable;
    /// <summary>Who this is: sprites per room, own comms chair</summary>
    [Tooltip("Who this is: sprites per room, own comms chair")] public CrewCharacter character;
    /// <summary>Chair this figure sits on (comms room), or none</summary>
    [Tooltip("Chair this figure sits on (comms room), or none")] public Transform seat;
    [System.NonSerialized] public bool autoMoving;
    [System.NonSerialized] public bool spriteOverride;
    SpriteRenderer sr;
    Billboard bb;
    float standingTilt = -1f;

    /// <summary>Sprite tilt for the active part; the standing tilt is kept to restore later</summary>
    public void SetSpriteTilt(float t)
    {
        if (bb == null) bb = GetComponentInChildren<Billboard>();
        if (bb == null) return;
        // The first override saves the original tilt; a value below zero means nothing is saved.
        if (standingTilt < 0f) standingTilt = bb.tilt;
        bb.tilt = t;
    }

    /// <summary>Sitting figure follows its chair; others stay inside their room</summary>
    void LateUpdate()
    {
        // standing sprite unless the figure sits
        if (seat == null) ShowStanding();
        // A dragged figure follows the pointer, so neither the seat nor the room bounds may move
        // it.
        if (dragging) return;
        if (seat != null && transform.parent != null)
        {
            var p = transform.parent.InverseTransformPoint(seat.position);
            // The figure is lifted by half its size so its footprint rests on the floor instead of
            // sinking into it.
            p.y = size * 0.5f;
            transform.localPosition = p;   // seat height above the bay floor
            return;
        }
        KeepInRoom();
    }

    /// <summary>Shows a sprite of the active part (bay sprite or carried/walking)</summary>
    public void ShowSprite(Sprite s, bool flip)
    {
        if (sr == null) sr = GetComponentInChildren<SpriteRenderer>();
        if (sr == null || s == null) return;
        sr.sprite = s;
        sr.flipX = flip;
    }

    /// <summary>Standing on the floor: back to the character's standing sprite and tilt</summary>
    void ShowStanding()
    {
        // An override or a character with no standing sprite leaves the current sprite alone.
        if (spriteOverride || character == null || character.standing == null) return;
        if (sr == null) sr = GetComponentInChildren<SpriteRenderer>();
        // The sprite is assigned only when it differs, to avoid reassigning it every frame.
        if (sr != null && (sr.sprite != character.standing || sr.flipX)) { sr.sprite = character.standing; sr.flipX = false; }
        // The saved tilt is restored once and then cleared, so a later override saves afresh.
        if (standingTilt >= 0f && bb != null) { bb.tilt = standingTilt; standingTilt = -1f; }
    }

    /// <summary>Keeps this figure inside the room bounds of its parent</summary>
    public void KeepInRoom()
    {
        // Seated or auto-moving figures are placed by other logic, so room bounds would fight
        // them.
        if (seat != null || autoMoving) return;
        var room = transform.parent != null ? transform.parent.GetComponent<RoomBounds>() : null;
        if (room == null) return;
        if (sr == null) sr = GetComponentInChildren<SpriteRenderer>();
        room.Keep(this, sr, Camera.main);
    }
}
