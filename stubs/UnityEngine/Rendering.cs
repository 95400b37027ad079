// Stand-in for the Unity engine (no Unity on these machines): meshes, renderers, materials, shaders,
// textures, sprites and lights, written from the way src/ calls them. Nothing is drawn: renderers,
// materials, lights and the shader globals keep the values the scripts give them; mesh data,
// bounds and texture pixels are real.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] vertexData = new Vector3[0], normalData = new Vector3[0];
        readonly Vector2[][] uvData = { new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0] };
        Color[] colorData = new Color[0];
        readonly List<int[]> subMeshes = new List<int[]> { new int[0] };

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => vertexData.Length;

        // The first vertices a mesh gets set its bounds; later ones leave them, as documented.
        public Vector3[] vertices { get => Copy(vertexData); set => SetVertexData(Copy(value)); }
        public Vector3[] normals { get => Copy(normalData); set => normalData = Copy(value); }
        public Vector2[] uv { get => Copy(uvData[0]); set => uvData[0] = Copy(value); }
        public Color[] colors { get => Copy(colorData); set => colorData = Copy(value); }

        // Assigning triangles leaves one submesh and recalculates the bounds, as the engine documents.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] s in subMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                subMeshes.Clear();
                subMeshes.Add(Copy(value));
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count > Math.Max(0, value)) subMeshes.RemoveAt(subMeshes.Count - 1);
                while (subMeshes.Count < value) subMeshes.Add(new int[0]);
            }
        }

        public void SetVertices(List<Vector3> inVertices) => SetVertexData(inVertices.ToArray());
        void SetVertexData(Vector3[] data)
        {
            bool first = vertexData.Length == 0;
            vertexData = data;
            if (first) RecalculateBounds();
        }
        public void SetNormals(List<Vector3> inNormals) => normalData = inNormals.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => uvData[channel] = uvs.ToArray();
        public void SetColors(List<Color32> inColors) => colorData = inColors.ConvertAll(Texture2D.ToColor).ToArray();
        public void SetTriangles(List<int> inTriangles, int submesh)
        {
            if (submesh < 0 || submesh >= subMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            subMeshes[submesh] = inTriangles.ToArray();
            RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) => Copy(subMeshes[submesh]);

        public void Clear()
        {
            vertexData = new Vector3[0];
            normalData = new Vector3[0];
            for (int i = 0; i < uvData.Length; i++) uvData[i] = new Vector2[0];
            colorData = new Color[0];
            for (int i = 0; i < subMeshes.Count; i++) subMeshes[i] = new int[0];
            bounds = new Bounds();
        }

        // Each vertex gets the sum of the cross products of the triangles using it (so larger faces
        // weigh more), normalised.
        public void RecalculateNormals()
        {
            var n = new Vector3[vertexData.Length];
            foreach (int[] tris in subMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = vertexData[tris[i]], b = vertexData[tris[i + 1]], c = vertexData[tris[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    n[tris[i]] += face; n[tris[i + 1]] += face; n[tris[i + 2]] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normalData = n;
        }

        public void RecalculateBounds()
        {
            if (vertexData.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = vertexData[0], max = vertexData[0];
            foreach (Vector3 v in vertexData)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Tangents only feed the renderer's normal mapping.
        public void RecalculateTangents() { }

        internal Mesh Duplicate()
        {
            var m = new Mesh { name = name + " Instance", indexFormat = indexFormat, vertexData = vertexData, normalData = normalData, colorData = colorData };
            Array.Copy(uvData, m.uvData, uvData.Length);
            m.subMeshes.Clear();
            m.subMeshes.AddRange(subMeshes);
            m.bounds = bounds;
            return m;
        }

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
    }

    public sealed class MeshFilter : Component
    {
        Mesh own;
        public Mesh sharedMesh { get; set; }
        // The first read gives this filter its own copy of the shared mesh (a new mesh if none).
        public Mesh mesh
        {
            get
            {
                if (sharedMesh == null || !ReferenceEquals(sharedMesh, own)) own = sharedMesh = sharedMesh == null ? new Mesh() : sharedMesh.Duplicate();
                return own;
            }
            set => own = sharedMesh = value;
        }
    }

    public class Renderer : Component
    {
        Material[] slots = new Material[0];
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1u;
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => slots.Length > 0 ? slots[0] : null;
            set
            {
                if (slots.Length == 0) slots = new Material[1];
                slots[0] = value;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block.Clear();
            if (properties != null) block.values.CopyFrom(properties.values);
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            dest.values.CopyFrom(block.values);
        }

        // World-space box around what is drawn: the local bounds carried through the transform.
        public Bounds bounds => ToWorld(transform, LocalBounds);
        internal virtual Bounds LocalBounds => new Bounds();

        internal static Bounds ToWorld(Transform t, Bounds local)
        {
            Vector3 min = local.min, max = local.max, lo = Vector3.zero, hi = Vector3.zero;
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = t.TransformPoint(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z));
                lo = i == 0 ? p : new Vector3(Math.Min(lo.x, p.x), Math.Min(lo.y, p.y), Math.Min(lo.z, p.z));
                hi = i == 0 ? p : new Vector3(Math.Max(hi.x, p.x), Math.Max(hi.y, p.y), Math.Max(hi.z, p.z));
            }
            return new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds => GetComponent<MeshFilter>() is MeshFilter f && f.sharedMesh != null ? f.sharedMesh.bounds : new Bounds();
    }

    public sealed class SpriteRenderer : Renderer
    {
        static Material spritesDefault;

        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }

        internal override void Attached()
        {
            if (spritesDefault == null) spritesDefault = new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" };
            sharedMaterial = spritesDefault;
        }
        internal override Bounds LocalBounds => sprite != null ? sprite.bounds : new Bounds();
    }

    // Property values by id, shared by materials, property blocks and the shader globals.
    internal sealed class PropertyStore
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public int Count => values.Count;
        public bool Has(int id) => values.ContainsKey(id);
        public void Set(int id, object value) => values[id] = value;
        public void Clear() => values.Clear();
        public void CopyFrom(PropertyStore other)
        {
            foreach (KeyValuePair<int, object> kv in other.values) values[kv.Key] = kv.Value;
        }

        public float FloatOf(int id) => values.TryGetValue(id, out object v) && v is float f ? f : 0f;
        public Vector4 VectorOf(int id) => values.TryGetValue(id, out object v) ? v switch
        {
            Vector4 x => x,
            Color c => new Vector4(c.r, c.g, c.b, c.a),
            _ => Vector4.zero,
        } : Vector4.zero;
        public Color ColorOf(int id) => values.TryGetValue(id, out object v) ? v switch
        {
            Color c => c,
            Vector4 x => new Color(x.x, x.y, x.z, x.w),
            _ => default,
        } : default;
        public Texture TextureOf(int id) => values.TryGetValue(id, out object v) ? v as Texture : null;
        public Matrix4x4 MatrixOf(int id) => values.TryGetValue(id, out object v) && v is Matrix4x4 m ? m : default;
        public Vector4[] VectorArrayOf(int id) => values.TryGetValue(id, out object v) && v is Vector4[] a ? (Vector4[])a.Clone() : null;
    }

    public class Material : Object
    {
        static readonly int ColorId = Shader.PropertyToID("_Color");
        internal readonly PropertyStore values = new PropertyStore();

        public Material(Shader shader) => this.shader = shader;
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values.CopyFrom(source.values);
        }

        public Shader shader { get; set; }
        public Color color { get => values.ColorOf(ColorId); set => values.Set(ColorId, value); }

        // A placeholder shader declares no properties, so a material has those it was given.
        public bool HasProperty(string name) => values.Has(Shader.PropertyToID(name));
        public float GetFloat(string name) => values.FloatOf(Shader.PropertyToID(name));
        public void SetFloat(string name, float value) => values.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => values.Set(nameID, value);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyStore values = new PropertyStore();

        public void Clear() => values.Clear();

        public void SetFloat(string name, float value) => values.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => values.Set(nameID, value);
        public void SetVector(int nameID, Vector4 value) => values.Set(nameID, value);
        public void SetVectorArray(string name, Vector4[] values) => SetVectorArray(Shader.PropertyToID(name), values);
        public void SetVectorArray(int nameID, Vector4[] values) => this.values.Set(nameID, values.Clone());
        public void SetTexture(string name, Texture value) => values.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => values.Set(nameID, value);
        public float GetFloat(string name) => values.FloatOf(Shader.PropertyToID(name));
        public Vector4 GetVector(string name) => values.VectorOf(Shader.PropertyToID(name));
        public Vector4[] GetVectorArray(string name) => values.VectorArrayOf(Shader.PropertyToID(name));
        public Texture GetTexture(string name) => values.TextureOf(Shader.PropertyToID(name));
    }

    // A named placeholder; the global values the scripts set are kept so they can be read back.
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly PropertyStore globals = new PropertyStore();

        Shader() { }

        /// <summary>
        /// A name not seen before makes a new placeholder shader here, so this never returns null.
        /// Unity's Shader.Find returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!shaders.TryGetValue(name, out Shader s) || s == null) shaders[name] = s = new Shader { name = name };
            return s;
        }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }

        public static void SetGlobalFloat(string name, float value) => globals.Set(PropertyToID(name), value);
        public static void SetGlobalFloat(int nameID, float value) => globals.Set(nameID, value);
        public static void SetGlobalVector(string name, Vector4 value) => globals.Set(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) => globals.Set(nameID, value);
        public static void SetGlobalColor(string name, Color value) => globals.Set(PropertyToID(name), value);
        public static void SetGlobalTexture(string name, Texture value) => globals.Set(PropertyToID(name), value);
        public static void SetGlobalTexture(int nameID, Texture value) => globals.Set(nameID, value);
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) => globals.Set(nameID, value);

        public static float GetGlobalFloat(string name) => globals.FloatOf(PropertyToID(name));
        public static Vector4 GetGlobalVector(string name) => globals.VectorOf(PropertyToID(name));
        public static Texture GetGlobalTexture(string name) => globals.TextureOf(PropertyToID(name));
        public static Matrix4x4 GetGlobalMatrix(string name) => globals.MatrixOf(PropertyToID(name));
    }

    public enum TextureFormat { RGBA32 = 4, RFloat = 18 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    // Keeps its pixels; a one-channel format reads back as (value, 0, 0, 1).
    public sealed class Texture2D : Texture
    {
        Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// The mipChain and linear arguments are ignored here, and only one level of pixels is
        /// kept. Unity allocates a mip chain when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color[width * height];
        }

        public TextureFormat format { get; }
        int Channels => format == TextureFormat.RFloat ? 1 : 4;

        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % width) + width) % width;
                y = ((y % height) + height) % height;
            }
            else
            {
                x = Mathf.Clamp(x, 0, width - 1);
                y = Mathf.Clamp(y, 0, height - 1);
            }
            return y * width + x;
        }
        Color Stored(Color c) => Channels == 1 ? new Color(c.r, 0f, 0f, 1f) : c;

        public Color GetPixel(int x, int y) => pixels[Index(x, y)];

        // Raw data in the texture's format: floats as they are, bytes as 0..255.
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            // Data for any mip level other than 0 is dropped silently here, whereas Unity writes
            // it to that level.
            if (mipLevel != 0) return;
            // Only float and byte arrays are read here, and any other element type throws. Unity
            // accepts any struct array whose bytes fit the texture format.
            Func<int, float> at = data switch
            {
                float[] f => i => f[i],
                byte[] b => i => b[i] / 255f,
                _ => throw new NotSupportedException("SetPixelData of " + typeof(T).Name),
            };
            int n = Channels;
            for (int i = 0; i < pixels.Length; i++)
            {
                int k = sourceDataStartIndex + i * n;
                pixels[i] = n == 1 ? new Color(at(k), 0f, 0f, 1f) : new Color(at(k), at(k + 1), at(k + 2), at(k + 3));
            }
        }

        /// <summary>
        /// The body is empty here because SetPixelData already wrote the readable pixels. In Unity,
        /// Apply uploads pending pixel changes to the GPU and can rebuild mipmaps or drop the CPU
        /// copy.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        internal static Color ToColor(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    // pivot is in pixels of the sprite's rect; bounds are in world units (pixelsPerUnit pixels each),
    // around the pivot. The texture may be null for a blank placeholder.
    public sealed class Sprite : Object
    {
        Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Bounds bounds => new Bounds(
            new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0f),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite
        {
            texture = texture,
            rect = rect,
            pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            pixelsPerUnit = pixelsPerUnit,
        };
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public struct RenderingLayerMask
    {
        public uint value;
        public static implicit operator RenderingLayerMask(uint mask) => new RenderingLayerMask { value = mask };
        public static implicit operator uint(RenderingLayerMask mask) => mask.value;
    }

    public struct RenderParams
    {
        public RenderParams(Material mat) : this() => material = mat;
        public Material material { get; set; }
        public MaterialPropertyBlock matProps { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public Bounds worldBounds { get; set; }
    }

    public static class Graphics
    {
        /// <summary>
        /// The body is empty here, so nothing is drawn and no argument is checked. Unity renders
        /// instanceCount instances of the mesh with the given matrices.
        /// </summary>
        public static void RenderMeshInstanced(RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4[] instanceData, int instanceCount = -1, int startInstance = 0) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class UniversalAdditionalLightData : MonoBehaviour
    {
        public RenderingLayerMask renderingLayers { get; set; } = 1u;
    }
}

namespace UnityEngine.UIElements
{
    public sealed class StyleSheet : ScriptableObject { }
}
