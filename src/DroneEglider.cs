using UnityEngine;
using UnityEngine.UI;

// The scout drone's two sphere wheels.
//
// On the ground the spheres are squashed flat; when the drone goes on a mission they inflate over
// `inflateSeconds` into full spheres and lift the box. Once fully inflated they roll with the
// drone's travel and turns.
//
// k is the inflation, 0..1, eased with a smoothstep.
//   height = lerp(flatHeight, radius*2, ease(k))     spheres squash : scale y = height / (radius*2)
//   spheres centre : y = height/2, x = ∓(boxHalf + radius)
//   box centre     : max(boxHalf, height/2)
//   clip circles   : follow the spheres, their height is the sphere height
//
// Obstacles: each sphere and the box have a circle in the RoomBounds, found by name and kept in
// step with the pose.
public class DroneEglider : MonoBehaviour
{
    public Transform squashLeft;
    public Transform squashRight;
    public Transform rollLeft;
    public Transform rollRight;
    [Tooltip("Box: rises with the spheres so its centre is level with theirs, never below the floor")]
    public Transform box;
    public float radius = 2f;
    [Tooltip("Half of the box width, m; sphere centre = boxHalf + radius from the drone centre")]
    public float boxHalf = 1.5f;
    public float flatHeight = 0.18f;
    public float inflateSeconds = 1.5f;

    public bool onMission;

    [Header("Obstacles (names of circles in the bay's RoomBounds)")]
    public RoomBounds room;
    public string circleLeftName = "Drone/Sphere_Left";
    public string circleRightName = "Drone/Sphere_Right";
    public string circleBoxName = "Drone/Box";

    [Header("Button")]
    public Text buttonText;
    public string launchText = "Дрон: запуск";
    public string landText = "Дрон: посадка";

    float k;
    float angL, angR;      // accumulated roll, degrees
    Vector3 prevPos;
    Quaternion prevRot;
    bool hasPrev;

    public float Inflation   { get { return k; } }
    public float RollLeft    { get { return angL; } }
    public float RollRight   { get { return angR; } }
    public float SideOffset  { get { return boxHalf + radius; } }

    RoomBounds.CircleBlock cL, cR, cB;

    void Start()
    {
        k = onMission ? 1f : 0f;
        SyncSpheres();
        Pose();
        ShowText();
    }

    // Forget the last position, so the next moving frame does not credit a long step.
    public void ResetMotion() { hasPrev = false; }

    // Switches between launch and landing; the spheres inflate or deflate in LateUpdate.
    public void Toggle() { onMission = !onMission; ShowText(); }

    void ShowText()
    {
        if (buttonText != null) buttonText.text = onMission ? landText : launchText;
    }

    void FindCircles()
    {
        cL = cR = cB = null;
        if (room == null || room.circles == null) return;
        foreach (RoomBounds.CircleBlock c in room.circles)
        {
            if (c == null) continue;
            if (c.name == circleLeftName)  cL = c;
            if (c.name == circleRightName) cR = c;
            if (c.name == circleBoxName)   cB = c;
        }
    }

    // A sphere mesh built for another radius is rebuilt.
    void SyncSpheres()
    {
        // Circles are looked up again here, so renamed or added circles are picked up only at
        // Start.
        FindCircles();
        foreach (Transform r in new Transform[] { rollLeft, rollRight })
        {
            WireSphere w = r != null ? r.GetComponent<WireSphere>() : null;
            if (w != null && !Mathf.Approximately(w.radius, radius))
            {
                w.radius = radius;
                w.Build();
            }
        }
        // Match the sphere circles to the sphere radius.
        if (cL != null) cL.radius = radius;
        if (cR != null) cR.radius = radius;
    }

    void LateUpdate()
    {
        // k moves at 1/inflateSeconds per second: with 1.5 s a full inflation takes 1.5 s whatever
        // the frame rate.
        k = Mathf.MoveTowards(k, onMission ? 1f : 0f, Time.deltaTime / Mathf.Max(0.01f, inflateSeconds));

        Vector3 pos = transform.localPosition;
        Quaternion rot = transform.localRotation;
        // Roll is credited only when fully inflated; the last pose is still stored on other
        // frames, so the first rolling frame starts from a recent position.
        if (hasPrev && k >= 1f)
        {
            // Displacement projected on the horizontal drone forward, so it is travel, not height:
            // it never spins the spheres while they are swelling or lifting. Plus the turn, which
            // moves a sphere at side offset s by dyaw*s for a heading change dyaw.
            Vector3 axis = rot * Vector3.forward;
            axis.y = 0f;
            axis.Normalize();
            float dot = Vector3.Dot(pos - prevPos, axis);
            // Mathf.DeltaAngle wraps the yaw change into -180..180, so crossing 0/360 degrees does
            // not count as a full turn.
            float dyaw = Mathf.DeltaAngle(prevRot.eulerAngles.y, rot.eulerAngles.y) * Mathf.Deg2Rad;
            float circ = Mathf.Max(0.01f, radius);
            // Roll in degrees is arc length over radius: 1 m of travel on radius 2 turns a sphere
            // about 28.6 degrees. A turn adds to one side and takes from the other.
            angL += (dot + dyaw * SideOffset) / circ * Mathf.Rad2Deg;
            angR += (dot - dyaw * SideOffset) / circ * Mathf.Rad2Deg;
        }
        prevPos = pos;
        prevRot = rot;
        hasPrev = true;
        Pose();
    }

    void Pose()
    {
        // Smoothstep: at k = 0.5 the ease is 0.5, and at both ends its slope is zero, so the swell
        // starts and stops gently.
        float p = k * k * (3f - 2f * k);
        float h = Mathf.Lerp(flatHeight, radius * 2f, p);

        PoseSphere(squashLeft,  rollLeft,  -SideOffset, h, angL, cL);
        PoseSphere(squashRight, rollRight,  SideOffset, h, angR, cR);

        // With radius 2 and boxHalf 1.5, the box sits at 1.5 until the spheres pass 3 m tall, then
        // rises to 2 at full height.
        float boxC = Mathf.Max(boxHalf, h * 0.5f);
        if (box != null) box.localPosition = new Vector3(0f, boxC, 0f);
        // The box circle's height reaches the box top, its centre plus half its width.
        if (cB != null)  cB.height = boxC + boxHalf;
    }

    // The squash scale is visual only, so a sphere's clip circle is moved with it and given the
    // squashed sphere's height.
    void PoseSphere(Transform squash, Transform roll, float x, float h, float ang, RoomBounds.CircleBlock circle)
    {
        if (squash != null)
        {
            squash.localPosition = new Vector3(x, h * 0.5f, 0f);
            squash.localRotation = Quaternion.identity;
            squash.localScale = new Vector3(1f, h / (radius * 2f), 1f);
        }
        if (roll != null) roll.localRotation = Quaternion.AngleAxis(ang, Vector3.right);
        if (circle != null)
        {
            // The circle centre is the sphere's foot point converted into RoomBounds space; only x
            // and z are used.
            Vector3 local = room.transform.InverseTransformPoint(transform.TransformPoint(new Vector3(x, 0f, 0f)));
            circle.center = new Vector2(local.x, local.z);
            circle.height = h;
        }
    }
}
