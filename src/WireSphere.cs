/*
 * Build refills one reused hidden mesh with hoops great circles, each swept as a tube. A hoop is
 * ringSteps+1 cross-sections of tubeSteps vertices, and neighbouring sections are joined by quads.
 * OnEnable builds the mesh and OnDestroy frees it.
 */
using UnityEngine;

/// Wireframe sphere made of tube hoops, rebuilt in edit mode too.
[ExecuteAlways]
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class WireSphere : MonoBehaviour {
    public float radius = 4f;
    public int hoops = 10;          // great circles around axes spread over half a turn
    public float tubeDiameter = 0.1f;
    public int ringSteps = 48;
    public int tubeSteps = 6;
    Mesh mesh;

    void OnEnable() { Build(); }
    void OnDestroy() {
        if (mesh == null) return;
        if (Application.isPlaying) Destroy(mesh); else DestroyImmediate(mesh);
    }

    public void Build() {
        if (mesh == null) { mesh = new Mesh { name = "WireSphere", hideFlags = HideFlags.HideAndDontSave }; }
        int ring = ringSteps + 1;      // one extra step closes the seam
        // With the defaults, 49 sections × 6 = 294 vertices per hoop and 2940 in all.
        int perHoop = ring * tubeSteps;
        var verts = new Vector3[hoops * perHoop];
        var normals = new Vector3[hoops * perHoop];
        // The seam section adds no faces, so the defaults need 10·48·6·6 = 17280 indices.
        var idx = new int[hoops * ringSteps * tubeSteps * 6];
        float tr = tubeDiameter * 0.5f;
        int c = 0;
        for (int g = 0; g < hoops; g++) {
            // hoop axis: forward tilted 180*g/hoops about x
            Vector3 pole = Quaternion.AngleAxis(180f * g / hoops, Vector3.right) * Vector3.forward;
            for (int i = 0; i <= ringSteps; i++) {
                // Every pole lies in the y–z plane, so every hoop passes through ±x. When i equals
                // ringSteps, the angle reaches 360° and repeats the first section.
                Vector3 dir = Quaternion.AngleAxis(360f * i / ringSteps, pole) * Vector3.right;
                for (int j = 0; j < tubeSteps; j++) {
                    float a = 2f * Mathf.PI * j / tubeSteps;
                    // n lies in the plane of dir and pole, perpendicular to the circle's tangent,
                    // so it sweeps the tube's round cross-section.
                    Vector3 n = dir * Mathf.Cos(a) + pole * Mathf.Sin(a);
                    int v = g * perHoop + i * tubeSteps + j;
                    verts[v] = dir * radius + n * tr;
                    normals[v] = n;
                }
            }
            for (int i = 0; i < ringSteps; i++) {
                for (int j = 0; j < tubeSteps; j++) {
                    // Wrapping j back to 0 closes each tube around its own axis.
                    int j2 = (j + 1) % tubeSteps;
                    int v00 = g * perHoop + i * tubeSteps + j;
                    int v10 = g * perHoop + i * tubeSteps + j2;
                    // Adding tubeSteps moves to the same tube position on the next section along
                    // the hoop.
                    int v01 = v00 + tubeSteps;
                    int v11 = v10 + tubeSteps;
                    // wind so the face normal agrees with the vertex normal
                    bool outward = Vector3.Dot(Vector3.Cross(verts[v01] - verts[v00], verts[v10] - verts[v00]), normals[v00]) >= 0f;
                    if (outward) {
                        idx[c++] = v00; idx[c++] = v01; idx[c++] = v10;
                        idx[c++] = v10; idx[c++] = v01; idx[c++] = v11;
                    } else {
                        idx[c++] = v00; idx[c++] = v10; idx[c++] = v01;
                        idx[c++] = v10; idx[c++] = v11; idx[c++] = v01;
                    }
                }
            }
        }
        mesh.Clear();
        // 16-bit indices address at most 65535 vertices. The defaults' 2940 stay 16-bit, but
        // larger settings switch to 32-bit first.
        mesh.indexFormat = verts.Length > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
        mesh.vertices = verts;
        mesh.normals = normals;
        // Vertices are assigned before triangles because Unity checks the indices against the
        // current vertex count.
        mesh.triangles = idx;
        mesh.RecalculateBounds();
        GetComponent<MeshFilter>().sharedMesh = mesh;
    }
}
