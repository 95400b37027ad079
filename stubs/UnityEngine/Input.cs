// Stand-in for the Unity engine's input package (no Unity on these machines): Keyboard.current and
// Mouse.current, set by the start program from the player's commands. A press or release made
// between frames counts as "this frame" for the next frame.
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        int pressedFrame = -1, releasedFrame = -1;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        public bool wasReleasedThisFrame => releasedFrame == Time.frameCount;
        public void Press() { if (!isPressed) { isPressed = true; pressedFrame = Time.frameCount + 1; } }
        public void Release() { if (isPressed) { isPressed = false; releasedFrame = Time.frameCount + 1; } }
    }

    // Either of two keys (altKey: left or right Alt).
    public sealed class EitherButtonControl : ButtonControl
    {
        readonly ButtonControl a, b;
        public EitherButtonControl(ButtonControl a, ButtonControl b) { this.a = a; this.b = b; }
        public new bool isPressed => a.isPressed || b.isPressed;
        /// <summary>
        /// Only isPressed and wasPressedThisFrame combine the two keys. wasReleasedThisFrame is the
        /// base control's, which is never pressed, so altKey never reports a release, unlike
        /// Unity's altKey. Code that holds altKey as a ButtonControl sees only those base members.
        /// </summary>
        public new bool wasPressedThisFrame => a.wasPressedThisFrame || b.wasPressedThisFrame;
    }

    public sealed class Vector2Control
    {
        public Vector2 value;
        public Vector2 ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public sealed class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        readonly Dictionary<string, ButtonControl> keys = new Dictionary<string, ButtonControl>();
        public ButtonControl this[string name] => keys.TryGetValue(name, out ButtonControl b) ? b : keys[name] = new ButtonControl();
        public ButtonControl escapeKey => this["escape"];
        public ButtonControl qKey => this["q"];
        public ButtonControl eKey => this["e"];
        public ButtonControl leftAltKey => this["alt"];
        public ButtonControl rightAltKey => this["rightalt"];
        public EitherButtonControl altKey => new EitherButtonControl(leftAltKey, rightAltKey);
        public void Reset() => keys.Clear();
    }

    public sealed class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; private set; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public void Reset() { leftButton = new ButtonControl(); position.value = scroll.value = Vector2.zero; }
    }
}
