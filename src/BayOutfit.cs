using UnityEngine;
using System.Collections.Generic;

// Several pictures of one seated pose, each drawn from its own yaw around the figure.
[System.Serializable]
public class CrewPose
{
    public string name;
    public List<View> views = new List<View>();

    [System.Serializable]
    public class View { public Sprite sprite; public float yaw; }

    // The signed yaw, in degrees, between the direction to the camera and the
    // direction the figure faces, both flattened onto the horizontal.
    public static float YawToCamera(Vector3 facing, Transform figure, Camera cam)
    {
        Vector3 to = cam.transform.position - figure.position;
        to.y = 0f; facing.y = 0f;
        // A camera directly above or below the figure, or a vertical facing, leaves no horizontal
        // direction, so the yaw is taken as 0.
        if (to.sqrMagnitude < 1e-6f || facing.sqrMagnitude < 1e-6f) return 0f;
        return -Vector3.SignedAngle(to, facing, Vector3.up);
    }

    // The view whose yaw is nearest. A view may also stand in for its mirror
    // image at the opposite yaw, in which case `flip` says to mirror it.
    public Sprite Pick(float yaw, out bool flip)
    {
        Sprite best = null; float bestDiff = float.MaxValue; flip = false;
        foreach (View v in views)
        {
            if (v.sprite == null) continue;
            float d = Mathf.Abs(Mathf.DeltaAngle(yaw, v.yaw));
            if (d < bestDiff) { bestDiff = d; best = v.sprite; flip = false; }
            float dm = Mathf.Abs(Mathf.DeltaAngle(yaw, -v.yaw));
            // A mirror match must beat the best so far by 0.01 degrees, so a view at yaw 0 or 180
            // is used unmirrored rather than flipped onto itself.
            if (dm < bestDiff - 0.01f) { bestDiff = dm; best = v.sprite; flip = true; }
        }
        return best;
    }
}

// The looks of one bay, gathered into one asset; `key` names it.
[CreateAssetMenu(menuName = "Saucer/Bay Outfit")]
public class BayOutfit : ScriptableObject
{
    public string key;
    /// <summary>
    /// Returns the first pose whose name matches, or null if none does.
    /// </summary>
    public CrewPose Pose(string name) { return poses.Find(p => p.name == name); }
    public Sprite[] walkLeft = new Sprite[0];
    public Sprite[] walkRight = new Sprite[0];
    public List<CrewPose> poses = new List<CrewPose>();
}
