// Stand-in for Unity's meshes, materials and shaders (UnityEngine.Mesh, MeshTopology, Material, MaterialPropertyBlock, Shader): values are stored, geometry sums are real.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public partial class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        Vector2[] _uv = new Vector2[0];
        int[][] _submeshes = { new int[0] };

        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals => (Vector3[])_normals.Clone();

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        /// <summary>
        /// Only channel 0 is kept and UVs for any other channel are dropped, whereas Unity stores
        /// channels 0 to 7.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) _uv = uvs.ToArray(); }
        /// <summary>
        /// Unity reports an error for a submesh index at or beyond subMeshCount and for indices
        /// that point outside the vertex array, but this stub grows the submesh list to fit and
        /// stores any indices unchecked.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh)
        {
            if (submesh >= _submeshes.Length) Array.Resize(ref _submeshes, submesh + 1);
            for (int i = 0; i < _submeshes.Length; i++) _submeshes[i] ??= new int[0];
            _submeshes = (int[][])_submeshes.Clone();
            _submeshes[submesh] = triangles.ToArray();
            RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Area-weighted vertex normals from the triangles.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var tris in _submeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    var face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        public void Clear() { _vertices = new Vector3[0]; _normals = new Vector3[0]; _uv = new Vector2[0]; _submeshes = new[] { new int[0] }; bounds = default; }
    }

    /// <summary>Shader property values by id, shared by materials and property blocks.</summary>
    internal sealed class PropertyValues
    {
        public readonly Dictionary<int, object> Map = new Dictionary<int, object>();
        public readonly Dictionary<int, Vector4> TextureST = new Dictionary<int, Vector4>();

        public PropertyValues Copy()
        {
            var c = new PropertyValues();
            c.CopyFrom(this);
            return c;
        }
        public void CopyFrom(PropertyValues other)
        {
            foreach (var kv in other.Map) Map[kv.Key] = kv.Value;
            foreach (var kv in other.TextureST) TextureST[kv.Key] = kv.Value;
        }
        public void Clear() { Map.Clear(); TextureST.Clear(); }
        public T Get<T>(int id) => Map.TryGetValue(id, out var v) && v is T t ? t : default;
        public bool Has<T>(int id) => Map.TryGetValue(id, out var v) && v is T;
    }

    public partial class Material : Object
    {
        PropertyValues _values = new PropertyValues();
        int _valuesOwner;
        int _renderQueue = -1;

        public Material(Shader shader) { this.shader = shader; _valuesOwner = GetInstanceID(); }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _values = source.Values.Copy();
            _valuesOwner = GetInstanceID();
            _renderQueue = source._renderQueue;
        }

        /// <summary>The values, copied first in a shallow clone (Object.Instantiate) so the source keeps its own.</summary>
        PropertyValues Values
        {
            get
            {
                if (_valuesOwner != GetInstanceID()) { _values = _values.Copy(); _valuesOwner = GetInstanceID(); }
                return _values;
            }
        }

        public Shader shader { get; set; }
        public int renderQueue { get => _renderQueue >= 0 ? _renderQueue : shader != null ? shader.renderQueue : 2000; set => _renderQueue = value; }
        public Color color { get => GetColor(Id("_Color")); set => SetColor(Id("_Color"), value); }
        public Texture mainTexture { get => GetTexture(Id("_MainTex")); set => SetTexture(Id("_MainTex"), value); }

        /// <summary>The index of the shader's pass of that name, or -1.</summary>
        public int FindPass(string passName) => shader != null ? shader.FindPass(passName) : -1;

        static int Id(string name) => Shader.PropertyToID(name);
        bool Declared(int id, string kind) => shader != null && shader.Declares(id, kind);

        public bool HasProperty(string name) => HasProperty(Id(name));
        /// <summary>
        /// A value set on the material makes this true even when the shader does not declare that
        /// property, whereas Unity's HasProperty asks only the shader.
        /// </summary>
        public bool HasProperty(int id) => Values.Map.ContainsKey(id) || Declared(id, null);
        public bool HasTexture(int id) => Values.Has<Texture>(id) || Declared(id, "Texture");
        public bool HasColor(int id) => Values.Has<Color>(id) || Declared(id, "Color");

        public void SetInt(string name, int value) => Values.Map[Id(name)] = (float)value;
        public void SetFloat(int id, float value) => Values.Map[id] = value;
        public float GetFloat(int id) => Values.Get<float>(id);
        public void SetColor(int id, Color value) => Values.Map[id] = value;
        public Color GetColor(int id) => Values.Get<Color>(id);
        public void SetVector(int id, Vector4 value) => Values.Map[id] = value;
        public void SetMatrix(int id, Matrix4x4 value) => Values.Map[id] = value;
        public void SetTexture(int id, Texture value) => Values.Map[id] = value;
        public Texture GetTexture(int id) { var t = Values.Get<Texture>(id); return t != null ? t : null; }

        public void SetTextureScale(int id, Vector2 value) { var st = ST(id); Values.TextureST[id] = new Vector4(value.x, value.y, st.z, st.w); }
        public void SetTextureOffset(int id, Vector2 value) { var st = ST(id); Values.TextureST[id] = new Vector4(st.x, st.y, value.x, value.y); }
        public Vector2 GetTextureScale(int id) { var st = ST(id); return new Vector2(st.x, st.y); }
        public Vector2 GetTextureOffset(int id) { var st = ST(id); return new Vector2(st.z, st.w); }
        Vector4 ST(int id) => Values.TextureST.TryGetValue(id, out var st) ? st : new Vector4(1f, 1f, 0f, 0f);
    }

    public sealed partial class MaterialPropertyBlock
    {
        readonly PropertyValues _values = new PropertyValues();

        public bool isEmpty => _values.Map.Count == 0;
        public void Clear() => _values.Clear();
        internal void CopyFrom(MaterialPropertyBlock other) => _values.CopyFrom(other._values);

        public void SetFloat(int id, float value) => _values.Map[id] = value;
        public void SetVector(int id, Vector4 value) => _values.Map[id] = value;
        public void SetColor(int id, Color value) => _values.Map[id] = value;
        public bool HasColor(int id) => _values.Has<Color>(id);
        public Color GetColor(int id) => _values.Get<Color>(id);
        public void SetMatrix(int id, Matrix4x4 value) => _values.Map[id] = value;
        public void SetTexture(int id, Texture value) => _values.Map[id] = value;
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>(StringComparer.Ordinal);
        static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>(StringComparer.Ordinal);

        readonly List<string> _passes = new List<string>();
        readonly Dictionary<int, string> _declared = new Dictionary<int, string>();

        Shader(string name) { this.name = name; }

        /// <summary>
        /// Always true in this stub, whereas in Unity it depends on whether the shader can run on
        /// the current graphics hardware.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue { get; private set; } = 2000;

        /// <summary>A stable id per property name, the same for every call.</summary>
        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name ?? "", out int id)) Ids[name ?? ""] = id = 1000 + Ids.Count;
                return id;
            }
        }

        /// <summary>The game's shader of that name (one object per name).</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any non-empty name gives a shader, made on first request and then reused, whereas
            // Unity returns null for a name that no loaded shader has.
            if (!Found.TryGetValue(name, out var shader) || shader == null) Found[name] = shader = new Shader(name);
            return shader;
        }

        /// <summary>A shader made from ShaderLab text: its declared name, properties, queue and named passes.</summary>
        public static Shader FromSource(string name, string text)
        {
            var header = Regex.Match(text, "^\\s*Shader\\s+\"([^\"]+)\"", RegexOptions.Multiline);
            var shader = new Shader(header.Success ? header.Groups[1].Value : name);
            foreach (Match m in Regex.Matches(text, "\\bPass\\s*\\{(?:[^{}]|\\{[^{}]*\\})*?\\bName\\s+\"([^\"]*)\""))
                shader._passes.Add(m.Groups[1].Value);
            var properties = Regex.Match(text, "\\bProperties\\s*\\{((?:[^{}]|\\{[^{}]*\\})*)\\}");
            if (properties.Success)
                foreach (Match m in Regex.Matches(properties.Groups[1].Value, "(_\\w+)\\s*\\(\\s*\"[^\"]*\"\\s*,\\s*(\\w+)"))
                    shader._declared[PropertyToID(m.Groups[1].Value)] = m.Groups[2].Value switch
                    {
                        "2D" or "3D" or "Cube" or "2DArray" => "Texture",
                        "Color" => "Color",
                        var other => other,
                    };
            var queue = Regex.Match(text, "\"Queue\"\\s*=\\s*\"(\\w+)([+-]\\d+)?\"");
            if (queue.Success)
                shader.renderQueue = queue.Groups[1].Value switch
                {
                    "Background" => 1000, "AlphaTest" => 2450, "Transparent" => 3000, "Overlay" => 4000, _ => 2000,
                } + (queue.Groups[2].Success ? int.Parse(queue.Groups[2].Value) : 0);
            return shader;
        }

        internal int FindPass(string passName)
        {
            for (int i = 0; i < _passes.Count; i++)
                if (string.Equals(_passes[i], passName, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        internal bool Declares(int id, string kind) => _declared.TryGetValue(id, out var k) && (kind == null || k == kind);
    }
}
