/*
 * Every LateUpdate, edit mode included, publishes the picture and the globe pose as shader
 * globals, skipping frames where either reference is unset.
 */
using UnityEngine;

/// The globe's light picture: feeds the globe shaders' globals
/// _GlobeTex / _GlobeWorldToLocal.
[ExecuteAlways]
public class GlobeLight : MonoBehaviour
{
    static readonly int Tex = Shader.PropertyToID("_GlobeTex");
    static readonly int Mat = Shader.PropertyToID("_GlobeWorldToLocal");

    public Transform globe;
    public Texture2D picture;

    void LateUpdate()
    {
        if (globe == null || picture == null) return;
        Shader.SetGlobalTexture(Tex, picture);
        // Unit scale leaves the globe's own scaling out of the world-to-local matrix.
        Shader.SetGlobalMatrix(Mat, Matrix4x4.TRS(globe.position, globe.rotation, Vector3.one).inverse);
    }
}
