/*
 * Crew brains ask this area for a free spot in a group and for an activity to run. PickActivity
 * keeps only activities whose first step can start now, checking through FreeSpot, then draws one
 * by weight.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A room where crew work: the spots CrewBrain walks to, and the weighted activity scripts - each a list of
/// steps (go to a spot group, wait a random time in a pose, optionally swap a station).
/// </summary>
public class BayCrewArea : MonoBehaviour
{
    public enum Swap { None, MakeEmpty, MakeFull }

    [Tooltip("Outfit key of CrewCharacter outfits for this room (empty = everyday look)")]
    public string outfitKey;

    [System.Serializable]
    public class Spot
    {
        public string group;
        public Transform target;
        public Vector3 standLocal;
        public StationSwap swap;
        [System.NonSerialized] public CrewBrain user;
    }

    [System.Serializable]
    public class Step
    {
        public string goTo;
        public string pose;
        public Vector2 seconds = new Vector2(2f, 4f);
        public Swap swap;
    }

    [System.Serializable]
    public class Activity
    {
        public string name;
        public float weight = 1f;
        public List<Step> steps = new List<Step>();
    }

    public List<Spot> spots = new List<Spot>();
    public List<Activity> activities = new List<Activity>();

    public Spot FreeSpot(string group, CrewBrain who)
    {
        // A spot counts as free when nobody holds it, the asking brain already holds it, or its
        // holder's object is gone.
        var free = spots.FindAll(s => s.group == group && (s.user == null || s.user == who || s.user.gameObject == null));
        return free.Count > 0 ? free[Random.Range(0, free.Count)] : null;
    }

    public Activity PickActivity(CrewBrain who)
    {
        var ok = new List<Activity>();
        float total = 0f;
        foreach (var a in activities)
        {
            if (a.steps.Count == 0) continue;
            string g = a.steps[0].goTo;
            // An empty first goTo, or one starting with '@', skips the free-spot check.
            if (!string.IsNullOrEmpty(g) && g[0] != '@' && FreeSpot(g, who) == null) continue;
            ok.Add(a);
            total += a.weight;
        }
        // Weighted draw: with weights 1 and 3, total is 4; r = 2.5 gives 1.5 after the first, then
        // -1.5, so the second wins.
        float r = Random.value * total;
        foreach (var a in ok)
        {
            r -= a.weight;
            if (r <= 0) return a;
        }
        // Covers r staying just above zero from float rounding; returns null when no activity
        // qualifies.
        return ok.Count > 0 ? ok[ok.Count - 1] : null;
    }
}
