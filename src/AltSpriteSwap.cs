using UnityEngine;

/// <summary>
/// While Alt is held the sprite shows the alternate sprite (if one is set), otherwise the normal one.
/// </summary>
[RequireComponent(typeof(SpriteRenderer))]
public class AltSpriteSwap : MonoBehaviour
{
    public Sprite normalSprite;
    public Sprite altSprite;

    SpriteRenderer sr;

    void Awake()
    {
        sr = GetComponent<SpriteRenderer>();
    }

    void Update()
    {
        var kb = UnityEngine.InputSystem.Keyboard.current;
        // With no keyboard present, or no alternate sprite set, the normal sprite is shown.
        Sprite want = (kb != null && kb.altKey.isPressed && altSprite != null) ? altSprite : normalSprite;
        // Assigns only on change, and a null normal sprite leaves whatever sprite is already set.
        if (want != null && sr.sprite != want) sr.sprite = want;
    }
}
