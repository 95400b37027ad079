/*
 * Supplies a per-frame time step that drops to zero whenever Paused is set.
 */
using UnityEngine;
public static class GameClock
{
    public static bool Paused;
    public static bool Hold;
    public static float Time;
    public static bool Menu;
    public static float Delta
    {
        get
        {
            // Zero makes anything scaled by Delta stand still.
            if (Paused)
                return 0;
            else
                return UnityEngine.Time.deltaTime;
        }

    }
}
