/*
 * Builds a box with its origin at the bottom centre: x spans ±thickness/2, y spans 0..height and z
 * spans ±length/2. OnEnable and any outside caller run Rebuild, which refills one reused mesh.
 * Each of the six faces gets its own four vertices, so normals and UVs stay flat per face.
 * OnDestroy frees the mesh.
 */
using UnityEngine;

/// Box mesh for a wall, rebuilt in edit mode too. UVs tile once every tileSize
/// metres; a BoxCollider on the same object, if any, is fitted to the box.
[ExecuteAlways]
[RequireComponent(typeof(MeshFilter))]
public class WallBox : MonoBehaviour {
    public float length = 10f;      // along z, m
    public float height = 4.5f;     // m
    public float thickness = 0.3f;  // along x, m
    public float tileSize = 4.5f;   // world length that fills UV 0..1, m
    /// <summary>
    /// This object owns the mesh; HideAndDontSave keeps it out of the saved scene, so OnDestroy
    /// must free it.
    /// </summary>
    Mesh mesh;

    void OnEnable() { Rebuild(); }
    void OnDestroy() {
        if (mesh == null) return;
        // Destroy is used in play mode and DestroyImmediate in edit mode, where deferred
        // destruction is unavailable.
        if (Application.isPlaying) Object.Destroy(mesh); else Object.DestroyImmediate(mesh);
    }

    public void Rebuild() {
        if (mesh == null) { mesh = new Mesh { name = "WallBox", hideFlags = HideFlags.HideAndDontSave }; }
        float hx = thickness * 0.5f, hz = length * 0.5f, h = height;
        // UVs are world metres times k. With tileSize 4.5, a 4.5 m span covers 0..1. The Max keeps
        // a zero or negative tileSize from dividing by zero, giving k = 100.
        float k = 1f / Mathf.Max(0.01f, tileSize);
        var v = new System.Collections.Generic.List<Vector3>();
        var n = new System.Collections.Generic.List<Vector3>();
        var uv = new System.Collections.Generic.List<Vector2>();
        var t = new System.Collections.Generic.List<int>();
        // Appends one quad with a shared normal and scaled UVs. The winding test lets the calls
        // below list corners in any order.
        void Face(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 nn, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud) {
            int i = v.Count;
            v.Add(p0); v.Add(p1); v.Add(p2); v.Add(p3);
            n.Add(nn); n.Add(nn); n.Add(nn); n.Add(nn);
            uv.Add(ua * k); uv.Add(ub * k); uv.Add(uc * k); uv.Add(ud * k);
            // wind so the triangles face along the given normal
            if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), nn) >= 0f) { t.Add(i); t.Add(i + 1); t.Add(i + 2); t.Add(i); t.Add(i + 2); t.Add(i + 3); }
            else { t.Add(i); t.Add(i + 2); t.Add(i + 1); t.Add(i); t.Add(i + 3); t.Add(i + 2); }
        }
        // The long sides run u from −hz to hz, so tiling is centred on the wall's middle. A 10 m
        // wall with 4.5 m tiles gives u from about −1.11 to 1.11.
        Face(new Vector3(hx, 0, -hz), new Vector3(hx, 0, hz), new Vector3(hx, h, hz), new Vector3(hx, h, -hz), Vector3.right, new Vector2(-hz, 0), new Vector2(hz, 0), new Vector2(hz, h), new Vector2(-hz, h));
        Face(new Vector3(-hx, 0, hz), new Vector3(-hx, 0, -hz), new Vector3(-hx, h, -hz), new Vector3(-hx, h, hz), Vector3.left, new Vector2(-hz, 0), new Vector2(hz, 0), new Vector2(hz, h), new Vector2(-hz, h));
        // The end caps use thickness for u, so a 0.3 m end shows only 0.3/4.5 of a tile across.
        Face(new Vector3(-hx, 0, hz), new Vector3(hx, 0, hz), new Vector3(hx, h, hz), new Vector3(-hx, h, hz), Vector3.forward, new Vector2(-hx, 0), new Vector2(hx, 0), new Vector2(hx, h), new Vector2(-hx, h));
        Face(new Vector3(hx, 0, -hz), new Vector3(-hx, 0, -hz), new Vector3(-hx, h, -hz), new Vector3(hx, h, -hz), Vector3.back, new Vector2(-hx, 0), new Vector2(hx, 0), new Vector2(hx, h), new Vector2(-hx, h));
        // The top and bottom map x and z to UV, so their tiling matches the sides at the same
        // scale.
        Face(new Vector3(-hx, h, -hz), new Vector3(hx, h, -hz), new Vector3(hx, h, hz), new Vector3(-hx, h, hz), Vector3.up, new Vector2(-hx, -hz), new Vector2(hx, -hz), new Vector2(hx, hz), new Vector2(-hx, hz));
        Face(new Vector3(-hx, 0, hz), new Vector3(hx, 0, hz), new Vector3(hx, 0, -hz), new Vector3(-hx, 0, -hz), Vector3.down, new Vector2(-hx, hz), new Vector2(hx, hz), new Vector2(hx, -hz), new Vector2(-hx, -hz));
        mesh.Clear();
        mesh.SetVertices(v); mesh.SetNormals(n); mesh.SetUVs(0, uv); mesh.SetTriangles(t, 0);
        mesh.RecalculateBounds();
        GetComponent<MeshFilter>().sharedMesh = mesh;
        var box = GetComponent<BoxCollider>();
        // The collider centre is raised half the height because the mesh starts at y = 0, not at
        // the pivot.
        if (box != null) { box.center = new Vector3(0f, h * 0.5f, 0f); box.size = new Vector3(thickness, h, length); }
    }
}
