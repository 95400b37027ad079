// Stand-in for the Unity engine (no Unity on these machines): the perspective camera, ray casts
// against colliders, and the primitives GameObject.CreatePrimitive builds, written from the way
// src/ calls them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Looks along its transform's forward with a vertical fieldOfView over the whole screen; screen
    // pixels run from the bottom left, and a screen point's z is its distance along forward.
    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> cameras = new List<Camera>();

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        /// <summary>
        /// Read-only and taken from the whole screen here, while Unity's Camera.aspect can be set
        /// and otherwise follows the camera's own pixel rectangle.
        /// </summary>
        public float aspect => (float)Screen.width / Screen.height;

        // The first enabled camera on an active object tagged MainCamera, else the first enabled one.
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Camera c in cameras)
                {
                    if (!c.isActiveAndEnabled) continue;
                    if (c.tag == "MainCamera") return c;
                    if (first == null) first = c;
                }
                // Unity gives null when no enabled camera is tagged MainCamera, but this stub
                // falls back to the first enabled camera it finds.
                return first;
            }
        }

        internal override void Attached() => cameras.Add(this);
        internal override void OnDestroyed() => cameras.Remove(this);

        float TanHalf => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = TanHalf;
            return new Vector3((1f + v.x / (v.z * h * aspect)) * 0.5f * Screen.width, (1f + v.y / (v.z * h)) * 0.5f * Screen.height, v.z);
        }

        // The ray starts on the near clip plane.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float h = TanHalf;
            var d = new Vector3((pos.x / Screen.width * 2f - 1f) * h * aspect, (pos.y / Screen.height * 2f - 1f) * h, 1f);
            Quaternion r = transform.rotation;
            return new Ray(transform.position + r * (d * nearClipPlane), r * d);
        }
    }

    public struct RaycastHit
    {
        internal Collider hitCollider;
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider => hitCollider;
        /// <summary>
        /// Always the collider's own transform here, while Unity gives the transform of the
        /// Rigidbody when the hit collider is attached to one.
        /// </summary>
        public Transform transform => hitCollider != null ? hitCollider.transform : null;
    }

    // Casts test enabled colliders on active objects; a ray starting inside a solid (box, sphere,
    // capsule) does not hit it, and a mesh is hit only on the side its triangles face. RaycastAll
    // gives the hits in no particular order.
    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity)
        {
            hitInfo = default;
            bool found = false;
            foreach (RaycastHit h in Hits(ray, maxDistance))
                if (!found || h.distance < hitInfo.distance) { hitInfo = h; found = true; }
            return found;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity) => Hits(ray, maxDistance).ToArray();
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity) =>
            direction.sqrMagnitude > 0f ? RaycastAll(new Ray(origin, direction), maxDistance) : new RaycastHit[0];

        static List<RaycastHit> Hits(Ray ray, float maxDistance)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in Collider.all)
                if (c.enabled && !c.destroyed && c.gameObject.activeInHierarchy && c.Hit(ray, out float t, out Vector3 n) && t <= maxDistance)
                    hits.Add(new RaycastHit { hitCollider = c, point = ray.GetPoint(t), normal = n, distance = t });
            return hits;
        }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();

        public bool enabled { get; set; } = true;
        /// <summary>
        /// Computed even for a disabled collider or an inactive object, while Unity returns an
        /// empty bounding box in those cases.
        /// </summary>
        public Bounds bounds => Renderer.ToWorld(transform, LocalBounds);
        internal virtual Bounds LocalBounds => new Bounds();

        internal override void Attached()
        {
            all.Add(this);
            if (GetComponent<MeshFilter>() is MeshFilter f && f.sharedMesh != null) Fit(f.sharedMesh);
        }
        internal override void OnDestroyed() => all.Remove(this);

        // Added next to a mesh, a collider takes its shape from the mesh, as in the engine.
        internal virtual void Fit(Mesh mesh) { }

        // World distance along the ray to where it enters, and the surface normal there.
        internal virtual bool Hit(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            return false;
        }

        // The ray in the object's local space: with a unit world direction, a distance along the
        // local ray is the same world distance.
        internal void LocalRay(Ray ray, out Vector3 origin, out Vector3 direction, out Matrix4x4 worldToLocal)
        {
            worldToLocal = transform.worldToLocalMatrix;
            origin = Apply(worldToLocal, ray.origin, 1f);
            direction = Apply(worldToLocal, ray.direction, 0f);
        }
        static Vector3 Apply(Matrix4x4 m, Vector3 v, float w) => new Vector3(
            m.m00 * v.x + m.m01 * v.y + m.m02 * v.z + m.m03 * w,
            m.m10 * v.x + m.m11 * v.y + m.m12 * v.z + m.m13 * w,
            m.m20 * v.x + m.m21 * v.y + m.m22 * v.z + m.m23 * w);
        // A local surface normal in world space (the inverse transpose of the object's matrix).
        internal static Vector3 WorldNormal(Matrix4x4 worldToLocal, Vector3 n) => new Vector3(
            worldToLocal.m00 * n.x + worldToLocal.m10 * n.y + worldToLocal.m20 * n.z,
            worldToLocal.m01 * n.x + worldToLocal.m11 * n.y + worldToLocal.m21 * n.z,
            worldToLocal.m02 * n.x + worldToLocal.m12 * n.y + worldToLocal.m22 * n.z).normalized;

        internal static bool RaySphere(Ray ray, Vector3 center, float radius, out float t)
        {
            Vector3 oc = ray.origin - center;
            float b = Vector3.Dot(oc, ray.direction), c = oc.sqrMagnitude - radius * radius, disc = b * b - c;
            t = -b - Mathf.Sqrt(Math.Max(0f, disc));
            return c > 0f && disc >= 0f && t >= 0f;
        }

        internal static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds LocalBounds => new Bounds(center, size);
        internal override void Fit(Mesh mesh) { center = mesh.bounds.center; size = mesh.bounds.size; }

        // Slabs of the box in its own space, scale included.
        internal override bool Hit(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            LocalRay(ray, out Vector3 o, out Vector3 d, out Matrix4x4 w2l);
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                float ci = i == 0 ? center.x : i == 1 ? center.y : center.z, hi = Math.Abs(i == 0 ? size.x : i == 1 ? size.y : size.z) * 0.5f;
                if (Math.Abs(di) < 1e-12f)
                {
                    if (oi < ci - hi || oi > ci + hi) return false;
                    continue;
                }
                float t0 = (ci - hi - oi) / di, t1 = (ci + hi - oi) / di;
                if (t0 > t1) (t0, t1) = (t1, t0);
                if (t0 > enter) { enter = t0; axis = i; }
                exit = Math.Min(exit, t1);
            }
            if (axis < 0 || enter > exit || enter < 0f) return false;
            float s = -Math.Sign(axis == 0 ? d.x : axis == 1 ? d.y : d.z);
            distance = enter;
            normal = WorldNormal(w2l, new Vector3(axis == 0 ? s : 0f, axis == 1 ? s : 0f, axis == 2 ? s : 0f));
            return true;
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override Bounds LocalBounds
        {
            get
            {
                float h = Math.Max(height, radius * 2f);
                return new Bounds(center, new Vector3(direction == 0 ? h : radius * 2f, direction == 1 ? h : radius * 2f, direction == 2 ? h : radius * 2f));
            }
        }
        internal override void Fit(Mesh mesh)
        {
            Vector3 e = mesh.bounds.extents;
            center = mesh.bounds.center;
            direction = e.y >= e.x && e.y >= e.z ? 1 : e.x >= e.z ? 0 : 2;
            height = 2f * (direction == 0 ? e.x : direction == 1 ? e.y : e.z);
            radius = direction == 0 ? Math.Max(e.y, e.z) : direction == 1 ? Math.Max(e.x, e.z) : Math.Max(e.x, e.y);
        }

        // A segment along the axis with the radius around it; the height scales with the axis's
        // scale, the radius with the larger of the other two.
        internal override bool Hit(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            Vector3 s = transform.lossyScale, axis = direction == 0 ? Vector3.right : direction == 1 ? Vector3.up : Vector3.forward;
            float r = radius * (direction == 0 ? MaxAbs(s.y, s.z) : direction == 1 ? MaxAbs(s.x, s.z) : MaxAbs(s.x, s.y));
            float along = height * Math.Abs(direction == 0 ? s.x : direction == 1 ? s.y : s.z);
            float half = Math.Max(0f, along * 0.5f - r);
            Vector3 c = transform.TransformPoint(center), u = transform.rotation * axis;
            Vector3 a = c - u * half, b = c + u * half;

            Vector3 oa = ray.origin - a;
            float k = Mathf.Clamp(Vector3.Dot(oa, u), 0f, half * 2f);
            if ((ray.origin - (a + u * k)).sqrMagnitude <= r * r) return false;   // starts inside

            bool found = false;
            Vector3 dp = ray.direction - u * Vector3.Dot(ray.direction, u), op = oa - u * Vector3.Dot(oa, u);
            float qa = dp.sqrMagnitude, qb = 2f * Vector3.Dot(op, dp), qc = op.sqrMagnitude - r * r, disc = qb * qb - 4f * qa * qc;
            if (qa > 1e-12f && disc >= 0f)
            {
                float t = (-qb - Mathf.Sqrt(disc)) / (2f * qa);
                float at = Vector3.Dot(oa + ray.direction * t, u);
                if (t >= 0f && at >= 0f && at <= half * 2f)
                {
                    found = true; distance = t;
                    normal = (ray.GetPoint(t) - (a + u * at)).normalized;
                }
            }
            foreach (Vector3 end in new[] { a, b })
                if (RaySphere(ray, end, r, out float t) && (!found || t < distance))
                {
                    found = true; distance = t;
                    normal = (ray.GetPoint(t) - end).normalized;
                }
            return found;
        }
    }

    // Takes a copy of the mesh when sharedMesh is assigned; assigning the same mesh again changes
    // nothing.
    public sealed class MeshCollider : Collider
    {
        Mesh meshValue;
        Vector3[] verts = new Vector3[0];
        int[] tris = new int[0];
        Bounds meshBounds;

        public Mesh sharedMesh
        {
            get => meshValue;
            set
            {
                if (ReferenceEquals(value, meshValue)) return;
                meshValue = value;
                verts = value != null ? value.vertices : new Vector3[0];
                tris = value != null ? value.triangles : new int[0];
                meshBounds = value != null ? value.bounds : new Bounds();
            }
        }

        internal override Bounds LocalBounds => meshBounds;
        internal override void Fit(Mesh mesh) => sharedMesh = mesh;

        // Möller–Trumbore against every triangle, in the mesh's own space.
        internal override bool Hit(Ray ray, out float distance, out Vector3 normal)
        {
            distance = float.PositiveInfinity; normal = Vector3.zero;
            if (tris.Length < 3) return false;
            LocalRay(ray, out Vector3 o, out Vector3 d, out Matrix4x4 w2l);
            bool found = false;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = verts[tris[i]], e1 = verts[tris[i + 1]] - a, e2 = verts[tris[i + 2]] - a;
                Vector3 p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                if (det < 1e-12f) continue;   // parallel, or seen from behind
                float inv = 1f / det;
                Vector3 s = o - a;
                float u = Vector3.Dot(s, p) * inv;
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s, e1);
                float v = Vector3.Dot(d, q) * inv;
                if (v < 0f || u + v > 1f) continue;
                float t = Vector3.Dot(e2, q) * inv;
                if (t < 0f || t >= distance) continue;
                found = true; distance = t;
                normal = WorldNormal(w2l, Vector3.Cross(e1, e2));
            }
            return found;
        }
    }

    /// <summary>
    /// Only two kinds exist, numbered 0 and 1, whereas in Unity Cylinder is 2 and Plane is 4, so
    /// enum values stored as numbers (JsonUtility writes enums that way) differ from the engine's.
    /// </summary>
    public enum PrimitiveType { Cylinder, Plane }

    public partial class GameObject
    {
        // A mesh of the primitive (shared by all of that type), a renderer with the default
        // material and the matching collider.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Primitives.MeshOf(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Primitives.DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }
    }

    // Cylinder 2 high with radius 0.5, plane 10x10 in XZ facing up; both centred on the origin.
    static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();
        static Material material;

        internal static Material DefaultMaterial => material != null ? material : material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };

        internal static Mesh MeshOf(PrimitiveType type)
        {
            if (meshes.TryGetValue(type, out Mesh m) && m != null) return m;
            var b = new Builder();
            switch (type)
            {
                case PrimitiveType.Plane:
                    b.Grid(10, 10f);
                    break;
                case PrimitiveType.Cylinder:
                    b.Lathe(new List<(float, float, Vector2)>
                    {
                        (0f, 1f, Vector2.up), (0.5f, 1f, Vector2.up),
                        (0.5f, 1f, Vector2.right), (0.5f, -1f, Vector2.right),
                        (0.5f, -1f, -Vector2.up), (0f, -1f, -Vector2.up),
                    });
                    break;
            }
            return meshes[type] = b.ToMesh(type.ToString());
        }

        sealed class Builder
        {
            readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            readonly List<Vector2> uv = new List<Vector2>();
            readonly List<int> t = new List<int>();

            int Add(Vector3 p, Vector3 normal, Vector2 texcoord)
            {
                v.Add(p); n.Add(normal); uv.Add(texcoord);
                return v.Count - 1;
            }

            // Wound so the triangle faces along the given normal; slivers are left out.
            void Tri(int a, int b, int c, Vector3 facing)
            {
                Vector3 cross = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
                if (cross.sqrMagnitude < 1e-14f) return;
                if (Vector3.Dot(cross, facing) >= 0f) { t.Add(a); t.Add(b); t.Add(c); }
                else { t.Add(a); t.Add(c); t.Add(b); }
            }

            public void Grid(int cells, float size)
            {
                int row = cells + 1;
                for (int z = 0; z <= cells; z++)
                    for (int x = 0; x <= cells; x++)
                        Add(new Vector3((x / (float)cells - 0.5f) * size, 0f, (z / (float)cells - 0.5f) * size), Vector3.up, new Vector2(1f - x / (float)cells, 1f - z / (float)cells));
                for (int z = 0; z < cells; z++)
                    for (int x = 0; x < cells; x++)
                    {
                        int i = z * row + x;
                        Tri(i, i + row, i + row + 1, Vector3.up);
                        Tri(i, i + row + 1, i + 1, Vector3.up);
                    }
            }

            // A surface of revolution about Y: each profile point (radius, height, normal in the
            // radius-height plane) becomes a ring, and neighbouring rings are joined.
            public void Lathe(List<(float r, float y, Vector2 n)> profile, int segments = 24)
            {
                int start = v.Count, row = segments + 1;
                for (int i = 0; i < profile.Count; i++)
                    for (int j = 0; j <= segments; j++)
                    {
                        float a = j * 2f * Mathf.PI / segments, cs = Mathf.Cos(a), sn = Mathf.Sin(a);
                        var (r, y, pn) = profile[i];
                        Add(new Vector3(cs * r, y, sn * r), new Vector3(cs * pn.x, pn.y, sn * pn.x), new Vector2(j / (float)segments, 1f - i / (float)(profile.Count - 1)));
                    }
                for (int i = 0; i + 1 < profile.Count; i++)
                    for (int j = 0; j < segments; j++)
                    {
                        int a = start + i * row + j, b = a + 1, c = a + row + 1, d = a + row;
                        Vector3 facing = n[a] + n[b] + n[c] + n[d];
                        Tri(a, b, c, facing); Tri(a, c, d, facing);
                    }
            }

            public Mesh ToMesh(string name)
            {
                var m = new Mesh { name = name };
                m.SetVertices(v);
                m.SetNormals(n);
                m.SetUVs(0, uv);
                m.SetTriangles(t, 0);
                m.RecalculateBounds();
                return m;
            }
        }
    }
}
