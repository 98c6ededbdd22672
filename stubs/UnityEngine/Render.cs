// Stand-in for the Unity engine's rendering objects (UnityEngine, UnityEngine.Rendering): nothing is drawn;
// meshes, materials and textures hold the data set on them (textures really encode and decode PNG).
// Written from the game's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { OpenGL2 = 0, Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Metal = 16, Vulkan = 21 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public partial class RenderPipelineAsset : ScriptableObject { }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63, RG16 = 62 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public int mipmapCount => 1;
    }

    public partial class Texture2D : Texture
    {
        Color32[] pixels;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; format = textureFormat;
            pixels = new Color32[Math.Max(0, width * height)];
            Engine.Register(this);
        }
        internal override Object CloneObject() { var t = (Texture2D)base.CloneObject(); t.pixels = (Color32[])pixels.Clone(); return t; }
        public bool isReadable => true;
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Reinitialize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; return true; }
        public bool Reinitialize(int w, int h, TextureFormat f, bool mip) { format = f; return Reinitialize(w, h); }
        public Color GetPixel(int x, int y) => pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public Color[] GetPixels() => pixels.Select(p => (Color)p).ToArray();
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels(Color[] colors) { for (int i = 0; i < pixels.Length && i < colors.Length; i++) pixels[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) { Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length)); }
        public byte[] GetRawTextureData()
        {
            var bytes = new byte[pixels.Length * 4];
            for (int i = 0; i < pixels.Length; i++) { bytes[i * 4] = pixels[i].r; bytes[i * 4 + 1] = pixels[i].g; bytes[i * 4 + 2] = pixels[i].b; bytes[i * 4 + 3] = pixels[i].a; }
            return bytes;
        }
        public void LoadRawTextureData(byte[] data)
        {
            for (int i = 0; i < pixels.Length && i * 4 + 3 < data.Length; i++) pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }
        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4); t.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray()); return t; } }
        public static Texture2D blackTexture { get { var t = new Texture2D(4, 4); t.SetPixels32(Enumerable.Repeat(new Color32(0, 0, 0, 255), 16).ToArray()); return t; } }
        internal Color32[] Pixels { get => pixels; set => pixels = value; }
    }

    /// <summary>PNG encoding and decoding for Texture2D (8-bit, non-interlaced).</summary>
    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var raw = new MemoryStream();
            var px = tex.Pixels;
            for (int y = h - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++) { var c = px[y * w + x]; raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a); }
            }
            var zipped = new MemoryStream();
            using (var z = new ZLibStream(zipped, CompressionLevel.Optimal, true)) raw.WriteTo(z);
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var ihdr = new byte[13];
            BE(ihdr, 0, (uint)w); BE(ihdr, 4, (uint)h); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", zipped.ToArray()); Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }
        public static byte[] EncodeToJPG(this Texture2D tex, int quality = 75) => EncodeToPNG(tex);
        static void BE(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
        static void Chunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4]; BE(len, 0, (uint)data.Length); s.Write(len);
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            s.Write(body);
            var crc = new byte[4]; BE(crc, 0, Crc(body)); s.Write(crc);
        }
        static uint[] crcTable;
        static uint Crc(byte[] data)
        {
            if (crcTable == null)
            {
                crcTable = new uint[256];
                for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; crcTable[n] = c; }
            }
            uint crc = 0xFFFFFFFFu;
            foreach (var b in data) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            try
            {
                if (data == null || data.Length < 8 || data[0] != 0x89 || data[1] != 0x50) return false;
                int o = 8, w = 0, h = 0, depth = 0, type = 0, interlace = 0;
                byte[] palette = null, trns = null;
                var idat = new MemoryStream();
                while (o + 8 <= data.Length)
                {
                    int len = data[o] << 24 | data[o + 1] << 16 | data[o + 2] << 8 | data[o + 3];
                    string kind = System.Text.Encoding.ASCII.GetString(data, o + 4, 4);
                    int body = o + 8;
                    if (len < 0 || body + len > data.Length) return false;
                    if (kind == "IHDR") { w = data[body] << 24 | data[body + 1] << 16 | data[body + 2] << 8 | data[body + 3]; h = data[body + 4] << 24 | data[body + 5] << 16 | data[body + 6] << 8 | data[body + 7]; depth = data[body + 8]; type = data[body + 9]; interlace = data[body + 12]; }
                    else if (kind == "PLTE") palette = data.AsSpan(body, len).ToArray();
                    else if (kind == "tRNS") trns = data.AsSpan(body, len).ToArray();
                    else if (kind == "IDAT") idat.Write(data, body, len);
                    else if (kind == "IEND") break;
                    o = body + len + 4;
                }
                if (w <= 0 || h <= 0 || depth != 8 || interlace != 0) return false;
                int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
                if (channels == 0) return false;
                idat.Position = 0;
                var raw = new MemoryStream();
                using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
                var bytes = raw.ToArray();
                int stride = w * channels;
                if (bytes.Length < (stride + 1) * h) return false;
                var prev = new byte[stride]; var cur = new byte[stride];
                var px = new Color32[w * h];
                for (int y = 0; y < h; y++)
                {
                    int f = bytes[y * (stride + 1)];
                    Array.Copy(bytes, y * (stride + 1) + 1, cur, 0, stride);
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= channels ? cur[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                        int add = f switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => Paeth(a, b, c), _ => 0 };
                        cur[i] = (byte)(cur[i] + add);
                    }
                    int row = h - 1 - y;
                    for (int x = 0; x < w; x++)
                    {
                        int p = x * channels;
                        px[row * w + x] = type switch
                        {
                            0 => new Color32(cur[p], cur[p], cur[p], 255),
                            2 => new Color32(cur[p], cur[p + 1], cur[p + 2], 255),
                            3 => new Color32(palette[cur[p] * 3], palette[cur[p] * 3 + 1], palette[cur[p] * 3 + 2], trns != null && cur[p] < trns.Length ? trns[cur[p]] : (byte)255),
                            4 => new Color32(cur[p], cur[p], cur[p], cur[p + 1]),
                            _ => new Color32(cur[p], cur[p + 1], cur[p + 2], cur[p + 3]),
                        };
                    }
                    (prev, cur) = (cur, prev);
                }
                tex.width = w; tex.height = h; tex.Pixels = px;
                return true;
            }
            catch (Exception) { return false; }
        }
        static int Paeth(int a, int b, int c) { int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c); return pa <= pb && pa <= pc ? a : pb <= pc ? b : c; }
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        /// <summary>A named placeholder shader: nothing is compiled here.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!byName.TryGetValue(name, out var s)) byName[name] = s = new Shader { name = name };
            return s;
        }
        public bool isSupported => true;
        public static int PropertyToID(string name) => PropertyIds.Of(name);
        public static void SetGlobalFloat(string name, float value) { }
        public static void SetGlobalColor(string name, Color value) { }
        public static void SetGlobalVector(string name, Vector4 value) { }
        public static void SetGlobalTexture(string name, Texture value) { }
        public static void EnableKeyword(string keyword) { }
        public static void DisableKeyword(string keyword) { }
        static Shader() { Resources.loaders[typeof(Shader)] = path => Find(path.StartsWith("builtin:") ? path.Substring(8) : path); }
    }

    static class PropertyIds
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> names = new List<string>();
        public static int Of(string name) { lock (ids) { if (!ids.TryGetValue(name, out var id)) { id = names.Count + 1; ids[name] = id; names.Add(name); } return id; } }
        public static string Name(int id) { lock (ids) return id > 0 && id <= names.Count ? names[id - 1] : "#" + id; }
    }

    /// <summary>A material is a bag of named properties; nothing is drawn.</summary>
    public partial class Material : Object
    {
        internal Dictionary<string, object> props = new Dictionary<string, object>();
        internal HashSet<string> keywords = new HashSet<string>();
        internal Dictionary<string, string> tags = new Dictionary<string, string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; Engine.Register(this); }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            props = new Dictionary<string, object>(source.props); keywords = new HashSet<string>(source.keywords); tags = new Dictionary<string, string>(source.tags);
            Engine.Register(this);
        }
        internal override Object CloneObject()
        {
            var m = (Material)base.CloneObject();
            m.props = new Dictionary<string, object>(props); m.keywords = new HashSet<string>(keywords); m.tags = new Dictionary<string, string>(tags);
            return m;
        }
        T Get<T>(string n, T fallback) => props.TryGetValue(n, out var v) && v is T t ? t : fallback;
        public bool HasProperty(string n) => props.ContainsKey(n) || shader != null;
        public bool HasProperty(int id) => HasProperty(PropertyIds.Name(id));
        public void SetFloat(string n, float v) => props[n] = v;
        public void SetFloat(int id, float v) => SetFloat(PropertyIds.Name(id), v);
        public float GetFloat(string n) => Get(n, 0f);
        public float GetFloat(int id) => GetFloat(PropertyIds.Name(id));
        public void SetInt(string n, int v) => props[n] = (float)v;
        public void SetInt(int id, int v) => SetInt(PropertyIds.Name(id), v);
        public void SetInteger(string n, int v) => SetInt(n, v);
        public int GetInt(string n) => (int)Get(n, 0f);
        public void SetColor(string n, Color v) => props[n] = v;
        public void SetColor(int id, Color v) => SetColor(PropertyIds.Name(id), v);
        public Color GetColor(string n) => Get(n, Color.white);
        public Color GetColor(int id) => GetColor(PropertyIds.Name(id));
        public void SetVector(string n, Vector4 v) => props[n] = v;
        public void SetVector(int id, Vector4 v) => SetVector(PropertyIds.Name(id), v);
        public Vector4 GetVector(string n) => Get(n, Vector4.zero);
        public Vector4 GetVector(int id) => GetVector(PropertyIds.Name(id));
        public void SetTexture(string n, Texture t) => props[n] = t;
        public void SetTexture(int id, Texture t) => SetTexture(PropertyIds.Name(id), t);
        public Texture GetTexture(string n) => Get<Texture>(n, null);
        public Texture GetTexture(int id) => GetTexture(PropertyIds.Name(id));
        public void SetFloatArray(string n, float[] v) => props[n] = v;
        public void SetFloatArray(string n, List<float> v) => props[n] = v.ToArray();
        public void SetVectorArray(string n, Vector4[] v) => props[n] = v;
        public void SetVectorArray(string n, List<Vector4> v) => props[n] = v.ToArray();
        public void SetMatrix(string n, Matrix4x4 v) => props[n] = v;
        public void SetTextureScale(string n, Vector2 v) => props[n + "_ST.scale"] = v;
        public void SetTextureOffset(string n, Vector2 v) => props[n + "_ST.offset"] = v;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => Get("_MainTex_ST.scale", Vector2.one); set => props["_MainTex_ST.scale"] = value; }
        public Vector2 mainTextureOffset { get => Get("_MainTex_ST.offset", Vector2.zero); set => props["_MainTex_ST.offset"] = value; }
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        public string[] shaderKeywords { get => keywords.ToArray(); set => keywords = new HashSet<string>(value ?? Array.Empty<string>()); }
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => tags.TryGetValue(tag, out var v) ? v : defaultValue;
        public bool enableInstancing { get; set; }
        public bool SetPass(int pass) => true;
        public void CopyPropertiesFromMaterial(Material m) { props = new Dictionary<string, object>(m.props); keywords = new HashSet<string>(m.keywords); }
    }

    /// <summary>Mesh data, held as set; bounds and normals are really computed.</summary>
    public partial class Mesh : Object
    {
        Vector3[] verts = Array.Empty<Vector3>();
        Vector3[] norms = Array.Empty<Vector3>();
        Vector4[] tans = Array.Empty<Vector4>();
        Vector2[] uv0 = Array.Empty<Vector2>();
        Color[] cols = Array.Empty<Color>();
        List<int[]> subMeshes = new List<int[]> { Array.Empty<int>() };
        public Mesh() { Engine.Register(this); }
        internal override Object CloneObject()
        {
            var m = (Mesh)base.CloneObject();
            m.verts = (Vector3[])verts.Clone(); m.norms = (Vector3[])norms.Clone(); m.tans = (Vector4[])tans.Clone();
            m.uv0 = (Vector2[])uv0.Clone(); m.cols = (Color[])cols.Clone(); m.subMeshes = subMeshes.Select(s => (int[])s.Clone()).ToList();
            m.CloneExtra(this);
            return m;
        }
        partial void CloneExtraData(Mesh source);
        void CloneExtra(Mesh source) => CloneExtraData(source);
        public Rendering.IndexFormat indexFormat { get; set; }
        public bool isReadable => true;
        public int vertexCount => verts.Length;
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector4[] tangents { get => (Vector4[])tans.Clone(); set => tans = (Vector4[])(value ?? Array.Empty<Vector4>()).Clone(); }
        public Vector2[] uv { get => (Vector2[])uv0.Clone(); set => uv0 = (Vector2[])(value ?? Array.Empty<Vector2>()).Clone(); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = (Color[])(value ?? Array.Empty<Color>()).Clone(); }
        public int[] triangles
        {
            get => subMeshes.SelectMany(s => s).ToArray();
            set { subMeshes = new List<int[]> { (int[])(value ?? Array.Empty<int>()).Clone() }; }
        }
        public int subMeshCount
        {
            get => subMeshes.Count;
            set { while (subMeshes.Count < value) subMeshes.Add(Array.Empty<int>()); if (subMeshes.Count > value) subMeshes.RemoveRange(value, subMeshes.Count - value); }
        }
        public int[] GetTriangles(int submesh) => (int[])subMeshes[submesh].Clone();
        public int[] GetIndices(int submesh) => GetTriangles(submesh);
        public void SetTriangles(int[] tris, int submesh) => SetTriangles(tris, submesh, true);
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds)
        {
            subMeshCount = Math.Max(subMeshCount, submesh + 1);
            subMeshes[submesh] = (int[])tris.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh, true);
        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds) => SetTriangles(tris.ToArray(), submesh, calculateBounds);
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetVertices(Vector3[] v) => vertices = v;
        public void SetNormals(List<Vector3> v) => normals = v.ToArray();
        public void SetNormals(Vector3[] v) => normals = v;
        public void SetColors(List<Color> v) => colors = v.ToArray();
        public void SetColors(Color[] v) => colors = v;
        public void SetUVs(int channel, List<Vector2> v) { if (channel == 0) uv = v.ToArray(); }
        public void SetUVs(int channel, Vector2[] v) { if (channel == 0) uv = v; }
        public void GetVertices(List<Vector3> list) { list.Clear(); list.AddRange(verts); }
        public void GetNormals(List<Vector3> list) { list.Clear(); list.AddRange(norms); }
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            verts = Array.Empty<Vector3>(); norms = Array.Empty<Vector3>(); tans = Array.Empty<Vector4>(); uv0 = Array.Empty<Vector2>(); cols = Array.Empty<Color>();
            subMeshes = new List<int[]> { Array.Empty<int>() };
            ClearExtra();
        }
        partial void ClearExtra();
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var s in subMeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    var f = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }
        public void RecalculateTangents()
        {
            tans = new Vector4[verts.Length];
            for (int i = 0; i < tans.Length; i++)
            {
                var nrm = i < norms.Length ? norms[i] : Vector3.up;
                var t = Vector3.Cross(nrm, Mathf.Abs(nrm.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
                tans[i] = new Vector4(t.x, t.y, t.z, 1f);
            }
        }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh
        {
            get { if (sharedMesh != null && !ownsMesh) { sharedMesh = (Mesh)Instantiate(sharedMesh); ownsMesh = true; } return sharedMesh; }
            set { sharedMesh = value; ownsMesh = true; }
        }
        bool ownsMesh;
    }

    public partial class Renderer : Component
    {
        Material[] materials_ = Array.Empty<Material>();
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public int sortingOrder { get; set; }
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public Material sharedMaterial { get => materials_.Length > 0 ? materials_[0] : null; set => materials_ = value == null ? Array.Empty<Material>() : new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])materials_.Clone(); set => materials_ = (Material[])(value ?? Array.Empty<Material>()).Clone(); }
        public Material material
        {
            get { if (materials_.Length > 0 && !ownsMaterial) { materials_[0] = new Material(materials_[0]); ownsMaterial = true; } return sharedMaterial; }
            set { sharedMaterial = value; ownsMaterial = true; }
        }
        public Material[] materials
        {
            get { if (!ownsMaterial) { materials_ = materials_.Select(m => m != null ? new Material(m) : null).ToArray(); ownsMaterial = true; } return (Material[])materials_.Clone(); }
            set { materials_ = (Material[])(value ?? Array.Empty<Material>()).Clone(); ownsMaterial = true; }
        }
        bool ownsMaterial;
        public virtual Bounds localBounds
        {
            get { var mf = GetComponent<MeshFilter>(); return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(); }
            set { }
        }
        public Bounds bounds
        {
            get
            {
                var lb = localBounds; var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }
    public partial class MeshRenderer : Renderer { }
}
