using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Layered splash picture: each layer is a sprite with its own motion
/// (or none), phase, amount, speed and motion anchor.
/// </summary>
[CreateAssetMenu(menuName = "Saucer/Splash Art")]
public class SplashArt : ScriptableObject
{
    /// <summary>
    /// Every layer picks one motion; None keeps it still.
    /// </summary>
    public enum Motion { None, Spin, Float, Sway, Breathe, Blink, Ripple }

    [System.Serializable]
    public class Layer
    {
        public Sprite sprite;
        public Motion motion;
        public float phase;
        public float amount = 1f;
        public float speed = 1f;
        /// <summary>
        /// Example: (0.5, 0) anchors the motion at the bottom centre, the point a sway swings from.
        /// </summary>
        public Vector2 pivot = new Vector2(0.5f, 0.5f);   // motion anchor, normalized from the bottom-left
    }

    /// <summary>Width / height of the canvas</summary>
    [Tooltip("Width / height of the canvas")]
    public float aspect = 2f / 3f;
    public List<Layer> layers = new List<Layer>();
}
