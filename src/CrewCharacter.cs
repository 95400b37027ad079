using System.Collections.Generic;
using UnityEngine;

// Crew member definition. It holds:
//  - the name, the standing sprite, and the portrait / splash art for the selection window;
//  - outfits per room (BayOutfit, matched by BayCrewArea.outfitKey);
//  - the comms room views: chair, seated active, seated passive.
// Views pick front / 3/4 / back by the angle between facing and the camera.
// The 3/4 view is flipped when facing towards the camera's right.
[CreateAssetMenu(menuName = "Saucer/Crew Character")]
public class CrewCharacter : ScriptableObject
{
    [System.Serializable]
    public class Views
    {
        public Sprite front, threeQuarter, back;

        public Sprite Pick(Vector3 facing, Vector3 toCamera, Vector3 camRight, out bool flip)
        {
            // Height is ignored so the camera's pitch doesn't change which view is chosen.
            facing.y = 0f;
            toCamera.y = 0f;
            // 0.707 ≈ cos 45°, so front and back each cover a 90° cone and 3/4 covers the rest.
            float dot = Vector3.Dot(facing.normalized, toCamera.normalized);
            flip = false;
            if (dot > 0.707f) return front;
            if (dot < -0.707f) return back;
            // Uses the raw facing vector; only the sign matters here.
            flip = Vector3.Dot(facing, camRight) > 0f; // which side of the camera the character turned to
            return threeQuarter;
        }
    }

    public string displayName = "Кизе";
    public Sprite standing;
    [Tooltip("Portrait for the crew selection window (transparent background)")]
    public Sprite portrait;
    [Tooltip("Layered animated picture for the selection window (used instead of the portrait when set)")]
    public SplashArt splash;

    [Header("Looks per room (outfit key = BayCrewArea.outfitKey)")]
    public List<BayOutfit> outfits = new List<BayOutfit>();

    public BayOutfit Outfit(string key)
    {
        // An empty key matches no outfit; a missing match also returns null, and callers then show
        // no override sprite.
        return string.IsNullOrEmpty(key) ? null : outfits.Find(o => o != null && o.key == key);
    }

    [Header("Comms room")]
    [Tooltip("The seated pictures include the chair (it hides); off = the chair stays visible under the figure")]
    public bool seatedHasChair = true;
    public Views chair = new Views(), seatedActive = new Views(), seatedPassive = new Views();
}
