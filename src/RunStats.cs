/*
 * Holds the totals for one run as static fields; Reset zeroes all nine, and RunSave reads and
 * writes them by name.
 */
using UnityEngine;

public static class RunStats
{
    public static float distance;
    public static float maxSpeed;
    public static int bases, towers, recruited, lost, crashes, storms, waves;

    public static void Reset()
    {
        distance = maxSpeed = 0f;
        bases = towers = recruited = lost = crashes = storms = waves = 0;
    }
}
