using UnityEngine;
using UnityEngine.InputSystem;

// Overview camera: follows only the target's position, so the target's rotation has no effect on
// what the camera shows.
//
// Q/E turn the view 90 degrees at a time around the vertical. The turn is smoothed, so the world
// swings rather than jumps.
//
// The mouse wheel zooms by scaling the offset, and Alt + wheel changes the tilt. Tilt is one angle
// for every view: while the angle is not chosen yet (pitch < 0) it is taken from the offset, and
// once chosen it is kept across Q/E.
public class FollowCamera : MonoBehaviour
{
    public Transform target;
    public Vector3 offset = new Vector3(0f, 55f, -50f);
    public float smooth = 5f;

    [Header("Zoom (mouse wheel)")]
    [Tooltip("Offset multiplier: smaller = closer")]
    public float zoom = 1f;
    public float minZoom = 0.25f;
    public float maxZoom = 1.6f;
    [Tooltip("Zoom change per wheel notch")]
    public float zoomStep = 0.1f;
    public float zoomSmooth = 10f;

    [Header("Tilt (Alt + mouse wheel)")]
    [Tooltip("Degrees above the horizon; < 0 = from the offset")]
    public float pitch = -1f;
    public float minPitch = 25f;
    public float maxPitch = 85f;
    [Tooltip("Degrees per wheel notch")]
    public float pitchStep = 5f;

    [Header("Orbit (Q / E)")]
    [Tooltip("Current view: 0..3, each step 90°")]
    public int view;
    [Tooltip("Degrees per second while turning")]
    public float orbitSpeed = 180f;

    float yawCurrent;
    float zoomCurrent = 1f;
    float pitchCurrent = -1f;
    Vector3 focus;
    bool init;

    float BasePitch
    {
        // The elevation angle of the offset: (0, 55, -50) gives about 47.7 degrees.
        get { return Mathf.Atan2(offset.y, new Vector2(offset.x, offset.z).magnitude) * Mathf.Rad2Deg; }
    }

    void LateUpdate()
    {
        if (target == null) return;
        float dt = Time.deltaTime;

        if (Application.isPlaying)
        {
            if (GameClock.Menu) return;     // nothing moves behind the menus
            Mouse m = Mouse.current;
            if (m != null)
            {
                float wheel = m.scroll.ReadValue().y;
                Keyboard kb = Keyboard.current;
                bool alt = kb != null && (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed);
                if (wheel != 0f)
                {
                    if (alt)
                    {
                        // The first Alt+wheel starts from the offset's angle, so the tilt does not
                        // jump to a clamp bound.
                        if (pitch < 0f) pitch = BasePitch;
                        pitch = Mathf.Clamp(pitch + Mathf.Sign(wheel) * pitchStep, minPitch, maxPitch);
                    }
                    else zoom *= 1f - Mathf.Sign(wheel) * zoomStep;
                }
            }

            Keyboard k = Keyboard.current;
            if (k != null)
            {
                if (k.qKey.wasPressedThisFrame) view = (view + 3) % 4;      // one step back
                if (k.eKey.wasPressedThisFrame) view = (view + 1) % 4;
            }

            zoom = Mathf.Clamp(zoom, minZoom, maxZoom);
            // Exponential smoothing with 1 - exp(-rate*dt) gives the same approach per second at
            // any frame rate.
            zoomCurrent = Mathf.Lerp(zoomCurrent, zoom, 1f - Mathf.Exp(-zoomSmooth * dt));
            // MoveTowardsAngle takes the short way, so going from view 3 to view 0 turns 90
            // degrees, not 270.
            yawCurrent = Mathf.MoveTowardsAngle(yawCurrent, view * 90f, orbitSpeed * dt);

            float p = pitch < 0f ? BasePitch : pitch;       // offset-derived until a wheel picks one
            // A negative pitchCurrent means it has never been set, so the first frame takes the
            // target angle without easing in from -1.
            pitchCurrent = pitchCurrent < 0f ? p : Mathf.Lerp(pitchCurrent, p, 1f - Mathf.Exp(-zoomSmooth * dt));

            // The first frame snaps to the target, so the camera does not sweep in from the world
            // origin.
            if (!init) { focus = target.position; init = true; }
            focus = Vector3.Lerp(focus, target.position, 1f - Mathf.Exp(-smooth * dt));
        }
        else
        {
            zoomCurrent = zoom;     // edit mode: show the saved framing at once
            yawCurrent = view * 90f;
            focus = target.position;
            pitchCurrent = pitch < 0f ? BasePitch : pitch;
        }

        Vector3 flat = new Vector3(offset.x, 0f, offset.z);
        // A straight-down offset has no horizontal direction, so back is used to keep the look
        // rotation defined.
        if (flat.sqrMagnitude < 0.0001f) flat = Vector3.back;
        float a = pitchCurrent * Mathf.Deg2Rad;
        // The offset keeps its length but is rebuilt at the chosen tilt; only its horizontal
        // heading and length come from the offset.
        Vector3 baseOff = (flat.normalized * Mathf.Cos(a) + Vector3.up * Mathf.Sin(a)) * offset.magnitude;
        Vector3 off = Quaternion.Euler(0f, yawCurrent, 0f) * baseOff * zoomCurrent;

        transform.position = focus + off;
        transform.rotation = Quaternion.LookRotation(-off, Vector3.up);
    }
}
