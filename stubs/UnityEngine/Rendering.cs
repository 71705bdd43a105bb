/*
 * Stand-in for Unity's rendering objects, written for the add-ons here: nothing is drawn. Shaders,
 * materials, meshes, renderers, lines, text meshes, lights, fonts, textures, LOD groups and the
 * camera hold their settings as plain data; a renderer's bounds are the world box of its mesh.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        public bool isSupported { get { return true; } }
        /// <summary>
        /// Any name gives a shader, created on first request and reused afterwards. Unity returns
        /// null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!found.TryGetValue(name, out var s)) found[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader;
        public int renderQueue = 2000;

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; colors["_Color"] = Color.white; }
        public Material(Material source) : this(source.shader)
        {
            foreach (var kv in source.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in source.colors) colors[kv.Key] = kv.Value;
            keywords.UnionWith(source.keywords);
            renderQueue = source.renderQueue;
        }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        /// <summary>
        /// Only a fixed list of names counts, and only for "Standard". Every other name, and every
        /// other shader, gives false except "_Color". Unity answers from the shader's real
        /// properties.
        /// </summary>
        public bool HasProperty(string n)
        {
            if (n == "_Color") return true;
            return shader != null && shader.name == "Standard"
                && (n == "_Glossiness" || n == "_Metallic" || n == "_Mode" || n == "_SrcBlend" || n == "_DstBlend" || n == "_ZWrite" || n == "_EmissionColor");
        }
        public void SetFloat(string n, float v) { floats[n] = v; }
        public void SetInt(string n, int v) { floats[n] = v; }
        public void SetColor(string n, Color c) { colors[n] = c; }
        public Color GetColor(string n) { return colors.TryGetValue(n, out var c) ? c : Color.clear; }
        public void EnableKeyword(string k) { keywords.Add(k); }
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void SetColor(string n, Color c) { colors[n] = c; }
        public Color GetColor(string n) { return colors.TryGetValue(n, out var c) ? c : Color.clear; }
        public void Clear() { colors.Clear(); }
    }

    public class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        private Vector2[] uvs = new Vector2[0];
        private List<int[]> subs = new List<int[]> { new int[0] };
        public Bounds bounds;
        public Rendering.IndexFormat indexFormat;
        public bool isReadable { get { return true; } }

        public Vector3[] vertices { get { return (Vector3[])verts.Clone(); } set { verts = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get { return (Vector3[])norms.Clone(); } set { norms = (Vector3[])value.Clone(); } }
        public Vector2[] uv { get { return (Vector2[])uvs.Clone(); } set { uvs = (Vector2[])value.Clone(); } }
        public int[] triangles
        {
            get { var l = new List<int>(); foreach (var s in subs) l.AddRange(s); return l.ToArray(); }
            set { subs = new List<int[]> { (int[])value.Clone() }; }
        }
        public int subMeshCount
        {
            get { return subs.Count; }
            set { while (subs.Count < value) subs.Add(new int[0]); if (subs.Count > value) subs.RemoveRange(value, subs.Count - value); }
        }
        public int[] GetTriangles(int sub) { return (int[])subs[sub].Clone(); }
        public void SetTriangles(int[] t, int sub) { subs[sub] = (int[])t.Clone(); }
        public void SetTriangles(List<int> t, int sub) { subs[sub] = t.ToArray(); }
        public void SetVertices(List<Vector3> v) { verts = v.ToArray(); }
        public void SetNormals(List<Vector3> n) { norms = n.ToArray(); }
        public void SetUVs(int channel, List<Vector2> u) { if (channel == 0) uvs = u.ToArray(); }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    var f = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        // A box mesh with the primitive's bounds (Unity's cylinder and capsule are 2 high).
        internal static Mesh Primitive(PrimitiveType t)
        {
            Vector3 size = t == PrimitiveType.Capsule || t == PrimitiveType.Cylinder ? new Vector3(1, 2, 1)
                : t == PrimitiveType.Plane ? new Vector3(10, 0, 10) : t == PrimitiveType.Quad ? new Vector3(1, 1, 0) : Vector3.one;
            var h = size * 0.5f;
            var m = new Mesh { name = t.ToString() };
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
            m.vertices = v;
            m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            m.RecalculateNormals();
            m.bounds = new Bounds(Vector3.zero, size);
            return m;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh { get { return sharedMesh; } set { sharedMesh = value; } }
    }

    public class Renderer : Component
    {
        private Material[] mats = new Material[0];
        private MaterialPropertyBlock block;
        public bool enabled = true;
        public bool isPartOfStaticBatch;

        public Material sharedMaterial { get { return mats.Length > 0 ? mats[0] : null; } set { mats = new[] { value }; } }
        public Material[] sharedMaterials { get { return (Material[])mats.Clone(); } set { mats = (Material[])value.Clone(); } }
        public Material material
        {
            get { if (mats.Length > 0 && mats[0] != null && !mats[0].name.EndsWith(" (Instance)")) mats[0] = new Material(mats[0]) { name = mats[0].name + " (Instance)" }; return sharedMaterial; }
            set { sharedMaterial = value; }
        }
        /// <summary>
        /// This returns copies of the shared materials without making instances. In Unity, reading
        /// materials instantiates each one for this renderer.
        /// </summary>
        public Material[] materials { get { return sharedMaterials; } set { sharedMaterials = value; } }
        public void GetPropertyBlock(MaterialPropertyBlock p)
        {
            p.Clear();
            if (block != null) foreach (var kv in block.colors) p.colors[kv.Key] = kv.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock p)
        {
            block = new MaterialPropertyBlock();
            foreach (var kv in p.colors) block.colors[kv.Key] = kv.Value;
        }
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }

        internal static Bounds WorldBox(Transform t, Bounds local) { return Physics.Around(t, local.center, local.size, Vector3.zero, Quaternion.identity); }
    }

    public class MeshRenderer : Renderer
    {
        public int subMeshStartIndex { get { return 0; } }
        public override Bounds bounds
        {
            get { var m = GetComponent<MeshFilter>()?.sharedMesh; return m == null ? base.bounds : WorldBox(transform, m.bounds); }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public override Bounds bounds { get { return sharedMesh == null ? base.bounds : WorldBox(transform, sharedMesh.bounds); } }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];
        public Color startColor = Color.white, endColor = Color.white;
        public float widthMultiplier = 1f, startWidth = 1f, endWidth = 1f;
        public bool useWorldSpace = true;
        public int positionCount { get { return points.Length; } set { System.Array.Resize(ref points, value); } }
        public void SetPosition(int i, Vector3 p) { points[i] = p; }
        public override Bounds bounds
        {
            get
            {
                if (points.Length == 0) return base.bounds;
                var b = new Bounds(useWorldSpace ? points[0] : transform.TransformPoint(points[0]), Vector3.zero);
                foreach (var p in points) b.Encapsulate(useWorldSpace ? p : transform.TransformPoint(p));
                return b;
            }
        }
    }

    public class TextMesh : Component
    {
        public string text = "";
        public Font font;
        public int fontSize;
        public float characterSize = 1f;
        public TextAnchor anchor;
        public TextAlignment alignment;
        public Color color = Color.white;
        internal override void OnAdded() { if (GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>(); }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float range = 10f, intensity = 1f, spotAngle = 30f;
        public Color color = Color.white;
        public LightShadows shadows;
    }

    public class Font : Object
    {
        public Material material;
    }

    public static class Resources
    {
        private static Font font;
        // A blank placeholder font: the built-in fonts are not here.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Font)) return null;
            if (font == null) font = new Font { name = path, material = new Material(Shader.Find("GUI/Text Shader")) };
            return (T)(Object)font;
        }
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        public static Texture2D whiteTexture { get { return white ?? (white = new Texture2D { name = "UnityWhite" }); } }
    }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        private LOD[] lods = new LOD[0];
        public LOD[] GetLODs() { return (LOD[])lods.Clone(); }
    }

    public class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                foreach (var o in Object.FindObjectsOfType<Camera>()) if (o.enabled && o.CompareTag("MainCamera")) return o;
                return null;
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum IndexFormat { UInt16, UInt32 }
}
