using UnityEngine;

// Picks between two textures with a per-object property block (no new material copies).
// The game calls SetFull()/Toggle() to switch between the full and the empty look.
[ExecuteAlways]
[RequireComponent(typeof(Renderer))]
public class StationSwap : MonoBehaviour
{
    public Texture2D fullTexture;
    public Texture2D emptyTexture;
    public bool full = true;

    private static readonly int BaseMap = Shader.PropertyToID("_BaseMap");
    private MaterialPropertyBlock block;

    private void OnEnable() { Apply(); }

    public void SetFull(bool value)
    {
        full = value;
        Apply();
    }

    public void Toggle() { SetFull(!full); }

    private void Apply()
    {
        var r = GetComponent<Renderer>();
        var t = full ? fullTexture : emptyTexture;
        // With no renderer or no texture for the chosen state, the previous look stays as it was.
        if (r == null || t == null) return;
        if (block == null) block = new MaterialPropertyBlock();
        // Reads the renderer's current block first so other properties already set on it survive;
        // only the base map is overwritten.
        r.GetPropertyBlock(block);
        block.SetTexture(BaseMap, t);
        r.SetPropertyBlock(block);
    }
}
