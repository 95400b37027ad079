using UnityEngine;

// A desk chair drawn as a sprite. Which picture shows depends on where the camera
// stands relative to the way the chair faces; once someone sits in it, the seated
// figure's picture is chosen the same way.
[ExecuteAlways]
[RequireComponent(typeof(SpriteRenderer))]
public class CommsChair : MonoBehaviour
{
    // Whose chair pictures to use; a chair given no owner uses standardChair instead.
    public CrewCharacter owner;
    /// <summary>
    /// Used only when owner is null.
    /// </summary>
    public CrewCharacter.Views standardChair = new CrewCharacter.Views();

    [Tooltip("How much the chair picture leans toward the camera (0 = upright, 1 = fully)")]
    [Range(0f, 1f)] public float tilt = 0.30f;

    /// <summary>
    /// Not serialized: it is rediscovered each frame from the seats of the room's weights.
    /// </summary>
    [System.NonSerialized] public SaucerWeight occupant;

    SpriteRenderer sr;
    CommsRoom room;

    // The direction the chair faces, flat in its room: toward the middle of the
    // room's table at the chair's own angle, clamped to the table's span; its own
    // forward when there is no room to consult.
    public Vector3 Facing()
    {
        if (room == null) room = GetComponentInParent<CommsRoom>();
        if (room == null) return transform.forward;
        Vector3 local = room.transform.InverseTransformPoint(transform.position);
        float a = Mathf.Atan2(local.z, local.x) * Mathf.Rad2Deg;
        if (a < 0f) a += 360f;
        // Angles run 0 to 360 here, so a table span that wraps through 0 would clamp wrongly.
        a = Mathf.Clamp(a, room.tableStart, room.tableEnd) * Mathf.Deg2Rad;
        float mid = (room.tableInner + room.tableOuter) * 0.5f;
        Vector3 to = room.transform.TransformPoint(new Vector3(Mathf.Cos(a) * mid, local.y, Mathf.Sin(a) * mid))
                     - transform.position;
        to = Vector3.ProjectOnPlane(to, room.transform.up);
        return to.sqrMagnitude > 1e-6f ? to.normalized : transform.forward;
    }

    void LateUpdate()
    {
        if (sr == null) sr = GetComponent<SpriteRenderer>();
        if (room == null) room = GetComponentInParent<CommsRoom>();

        // This overwrites any Billboard's tilt every frame, so this chair's tilt is the only one
        // that counts.
        Billboard b = GetComponent<Billboard>();
        if (b != null) b.tilt = tilt;

        Camera cam = Camera.main;
        if (cam == null) return;
        Vector3 facing = Facing();
        Vector3 toCam = cam.transform.position - transform.position;
        Vector3 camRight = cam.transform.right;

        // Who is sitting in this chair right now, which need not be anyone. An
        // occupant from an earlier frame is let go of the moment the seat is vacated.
        if (occupant != null)
        {
            // A weight being dragged no longer counts as seated, even while its seat still points
            // here.
            if (occupant.seat != transform || occupant.dragging) occupant = null;
        }
        if (occupant == null && room != null)
            foreach (SaucerWeight w in room.GetComponentsInChildren<SaucerWeight>())
                if (w.seat == transform && !w.dragging) { occupant = w; break; }

        if (occupant != null && occupant.character != null)
        {
            // A character whose seated pictures already include the chair hides this one.
            sr.enabled = !occupant.character.seatedHasChair;
            if (sr.enabled)
            {
                CrewCharacter.Views cv = owner != null ? owner.chair : standardChair;
                bool flip;
                sr.sprite = cv.Pick(facing, toCam, camRight, out flip);
                sr.flipX = flip;
            }

            // The seated figure looks active while the room has a signal, passive otherwise.
            bool right;
            Sprite s = (room != null && room.signal ? occupant.character.seatedActive : occupant.character.seatedPassive)
                .Pick(facing, toCam, camRight, out right);
            occupant.ShowSprite(s, right);
            occupant.SetSpriteTilt(tilt);
            // Returns early so the empty-chair code below does not re-enable the renderer.
            return;
        }

        sr.enabled = true;
        CrewCharacter.Views cvEmpty = owner != null ? owner.chair : standardChair;
        bool f;
        sr.sprite = cvEmpty.Pick(facing, toCam, camRight, out f);
        sr.flipX = f;
    }
}
