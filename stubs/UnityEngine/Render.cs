// Stand-in for the Unity engine's rendering objects (UnityEngine, UnityEngine.Rendering): nothing is drawn;
// meshes, materials and textures hold the data set on them (textures really encode and decode PNG).
// Also here: the rest of Mesh (skinning data, extra UV channels, CombineMeshes), SkinnedMeshRenderer with BakeMesh,
// MaterialPropertyBlock, RenderTexture (a pixel buffer), Texture2D.ReadPixels, Graphics, GL, RenderSettings,
// and the Resources loaders for textures, materials and prefabs.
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
        public static void SetGlobalFloat(int id, float value) { }
        public static void SetGlobalColor(int id, Color value) { }
        public static void SetGlobalVector(int id, Vector4 value) { }
        public static void SetGlobalTexture(int id, Texture value) { }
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
        public Vector2[] uv { get => (Vector2[])uv0.Clone(); set { uv0 = (Vector2[])(value ?? Array.Empty<Vector2>()).Clone(); uvN[0] = null; } }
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
        public void SetUVs(int channel, List<Vector2> v) => SetUVs(channel, v.ToArray());
        public void SetUVs(int channel, Vector2[] v) => SetUVChannel(channel, (v ?? Array.Empty<Vector2>()).Select(x => new Vector4(x.x, x.y, 0, 0)).ToArray(), 2);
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
            get
            {
                if (materials_.Length > 0 && !ownsMaterial)
                {
                    var copy = (Material[])materials_.Clone(); // a fresh array: a cloned renderer may still share the old one
                    if (copy[0] != null) copy[0] = new Material(copy[0]);
                    materials_ = copy; ownsMaterial = true;
                }
                return sharedMaterial;
            }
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

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum DefaultReflectionMode { Skybox, Custom }
    public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }
    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount, baseVertex, firstVertex, vertexCount;
        public MeshTopology topology;
        public Bounds bounds;
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        { this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology; baseVertex = 0; firstVertex = 0; vertexCount = 0; bounds = default; }
    }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16, ARGBInt = 17, RGInt = 18, RInt = 19, BGRA32 = 20, RGB111110Float = 22, RG32 = 23, RGBAUShort = 24, RG16 = 25, R16 = 28 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum RenderTextureMemoryless { None = 0, Color = 1, Depth = 2, MSAA = 4 }

    /// <summary>Skinning weights of one vertex (up to four bones).</summary>
    public struct BoneWeight : IEquatable<BoneWeight>
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public bool Equals(BoneWeight o) => weight0 == o.weight0 && weight1 == o.weight1 && weight2 == o.weight2 && weight3 == o.weight3
            && boneIndex0 == o.boneIndex0 && boneIndex1 == o.boneIndex1 && boneIndex2 == o.boneIndex2 && boneIndex3 == o.boneIndex3;
        public override bool Equals(object o) => o is BoneWeight b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(boneIndex0, boneIndex1, boneIndex2, boneIndex3, weight0, weight1, weight2, weight3);
        public static bool operator ==(BoneWeight a, BoneWeight b) => a.Equals(b);
        public static bool operator !=(BoneWeight a, BoneWeight b) => !a.Equals(b);
    }
    public struct BoneWeight1 { public float weight; public int boneIndex; }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
        public Vector4 lightmapScaleOffset { get; set; }
        public Vector4 realtimeLightmapScaleOffset { get; set; }
    }

    public partial class Mesh
    {
        BoneWeight[] weights = Array.Empty<BoneWeight>();
        Matrix4x4[] binds = Array.Empty<Matrix4x4>();
        /// <summary>UV channels 1..7 (channel 0 is uv0 above), kept as Vector4 like Unity's widest layout.</summary>
        Vector4[][] uvN = new Vector4[8][];
        int[] uvDims = new int[8];
        MeshTopology[] topologies = Array.Empty<MeshTopology>();

        partial void CloneExtraData(Mesh source)
        {
            weights = (BoneWeight[])source.weights.Clone();
            binds = (Matrix4x4[])source.binds.Clone();
            uvN = source.uvN.Select(a => (Vector4[])a?.Clone()).ToArray();
            uvDims = (int[])source.uvDims.Clone();
            topologies = (MeshTopology[])source.topologies.Clone();
        }
        partial void ClearExtra()
        {
            weights = Array.Empty<BoneWeight>(); uvN = new Vector4[8][]; uvDims = new int[8]; topologies = Array.Empty<MeshTopology>();
        }

        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = (BoneWeight[])(value ?? Array.Empty<BoneWeight>()).Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])binds.Clone(); set => binds = (Matrix4x4[])(value ?? Array.Empty<Matrix4x4>()).Clone(); }
        public BoneWeight[] GetBoneWeightsArray() => boneWeights;
        public void GetBindposes(List<Matrix4x4> list) { list.Clear(); list.AddRange(binds); }
        public void GetBoneWeights(List<BoneWeight> list) { list.Clear(); list.AddRange(weights); }
        public void SetBoneWeights(BoneWeight[] w) => boneWeights = w;
        public int blendShapeCount => 0;
        public void ClearBlendShapes() { }

        public Color32[] colors32
        {
            get => cols.Select(c => (Color32)c).ToArray();
            set => cols = (value ?? Array.Empty<Color32>()).Select(c => (Color)c).ToArray();
        }
        public void SetColors(List<Color32> v) => colors32 = v.ToArray();
        public void SetColors(Color32[] v) => colors32 = v;
        public void GetColors(List<Color> list) { list.Clear(); list.AddRange(cols); }
        public void GetColors(List<Color32> list) { list.Clear(); list.AddRange(colors32); }
        public void GetTangents(List<Vector4> list) { list.Clear(); list.AddRange(tans); }
        public void SetTangents(List<Vector4> v) => tangents = v.ToArray();
        public void SetTangents(Vector4[] v) => tangents = v;
        public void GetTriangles(List<int> list, int submesh) { list.Clear(); list.AddRange(subMeshes[submesh]); }
        public void GetIndices(List<int> list, int submesh) => GetTriangles(list, submesh);
        public void SetVertices(List<Vector3> v, int start, int length) => vertices = v.Skip(start).Take(length).ToArray();
        public void SetVertices(Vector3[] v, int start, int length) => vertices = v.Skip(start).Take(length).ToArray();
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds, int baseVertex)
            => SetTriangles(baseVertex == 0 ? tris : tris.Select(i => i + baseVertex).ToArray(), submesh, calculateBounds);
        public void SetTriangles(int[] tris, int trianglesStart, int trianglesLength, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetTriangles(tris.Skip(trianglesStart).Take(trianglesLength).ToArray(), submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> tris, int trianglesStart, int trianglesLength, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetTriangles(tris.Skip(trianglesStart).Take(trianglesLength).ToArray(), submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds, int baseVertex) => SetTriangles(tris.ToArray(), submesh, calculateBounds, baseVertex);
        public void SetNormals(List<Vector3> v, int start, int length) => normals = v.Skip(start).Take(length).ToArray();
        public void SetColors(List<Color> v, int start, int length) => colors = v.Skip(start).Take(length).ToArray();
        public void SetUVs(int channel, List<Vector2> v, int start, int length) => SetUVs(channel, v.Skip(start).Take(length).ToArray());
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetIndices(indices, topology, submesh, true, 0);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds) => SetIndices(indices, topology, submesh, calculateBounds, 0);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex)
        {
            SetTriangles(indices, submesh, calculateBounds, baseVertex);
            if (topologies.Length < subMeshCount) Array.Resize(ref topologies, subMeshCount);
            topologies[submesh] = topology;
        }
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(indices.ToArray(), topology, submesh, calculateBounds, baseVertex);
        public MeshTopology GetTopology(int submesh) => submesh < topologies.Length ? topologies[submesh] : MeshTopology.Triangles;
        public uint GetIndexCount(int submesh) => (uint)subMeshes[submesh].Length;
        public uint GetIndexStart(int submesh) => (uint)subMeshes.Take(submesh).Sum(s => s.Length);
        public Rendering.SubMeshDescriptor GetSubMesh(int index)
        {
            var d = new Rendering.SubMeshDescriptor((int)GetIndexStart(index), subMeshes[index].Length, GetTopology(index));
            if (subMeshes[index].Length > 0)
            {
                d.firstVertex = subMeshes[index].Min(); d.vertexCount = subMeshes[index].Max() - d.firstVertex + 1;
                var b = new Bounds(verts[subMeshes[index][0]], Vector3.zero);
                foreach (var i in subMeshes[index]) b.Encapsulate(verts[i]);
                d.bounds = b;
            }
            return d;
        }
        public void Optimize() { }
        public void OptimizeIndexBuffers() { }
        public void OptimizeReorderVertexBuffer() { }
        public void RecalculateBounds(Rendering.MeshUpdateFlags flags) => RecalculateBounds();
        public void RecalculateNormals(Rendering.MeshUpdateFlags flags) => RecalculateNormals();

        // ---- UV channels ----
        Vector2[] UV2(int channel) => channel == 0 ? (Vector2[])uv0.Clone() : (uvN[channel] ?? Array.Empty<Vector4>()).Select(v => new Vector2(v.x, v.y)).ToArray();
        void SetUVChannel(int channel, Vector4[] data, int dims)
        {
            if (channel < 0 || channel > 7) throw new ArgumentOutOfRangeException(nameof(channel));
            if (channel == 0) uv0 = data.Select(v => new Vector2(v.x, v.y)).ToArray();
            uvN[channel] = data; uvDims[channel] = dims;
        }
        public Vector2[] uv2 { get => UV2(1); set => SetUVs(1, value); }
        public Vector2[] uv3 { get => UV2(2); set => SetUVs(2, value); }
        public Vector2[] uv4 { get => UV2(3); set => SetUVs(3, value); }
        public Vector2[] uv5 { get => UV2(4); set => SetUVs(4, value); }
        public Vector2[] uv6 { get => UV2(5); set => SetUVs(5, value); }
        public Vector2[] uv7 { get => UV2(6); set => SetUVs(6, value); }
        public Vector2[] uv8 { get => UV2(7); set => SetUVs(7, value); }
        public void SetUVs(int channel, Vector3[] v) => SetUVChannel(channel, (v ?? Array.Empty<Vector3>()).Select(x => new Vector4(x.x, x.y, x.z, 0)).ToArray(), 3);
        public void SetUVs(int channel, List<Vector3> v) => SetUVs(channel, v.ToArray());
        public void SetUVs(int channel, Vector4[] v) => SetUVChannel(channel, (Vector4[])(v ?? Array.Empty<Vector4>()).Clone(), 4);
        public void SetUVs(int channel, List<Vector4> v) => SetUVs(channel, v.ToArray());
        public void GetUVs(int channel, List<Vector2> list) { list.Clear(); list.AddRange(UV2(channel)); }
        public void GetUVs(int channel, List<Vector3> list)
        {
            list.Clear();
            if (channel == 0 && uvN[0] == null) list.AddRange(uv0.Select(v => new Vector3(v.x, v.y, 0)));
            else list.AddRange((uvN[channel] ?? Array.Empty<Vector4>()).Select(v => new Vector3(v.x, v.y, v.z)));
        }
        public void GetUVs(int channel, List<Vector4> list)
        {
            list.Clear();
            if (channel == 0 && uvN[0] == null) list.AddRange(uv0.Select(v => new Vector4(v.x, v.y, 0, 0)));
            else list.AddRange(uvN[channel] ?? Array.Empty<Vector4>());
        }

        // ---- combining ----
        public void CombineMeshes(CombineInstance[] combine) => CombineMeshes(combine, true, true, false);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes) => CombineMeshes(combine, mergeSubMeshes, true, false);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices) => CombineMeshes(combine, mergeSubMeshes, useMatrices, false);
        /// <summary>Really concatenates the meshes (positions, normals and tangents transformed by each instance's matrix).</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var t = new List<Vector4>(); var c = new List<Color>();
            var uvs = new List<Vector4>[8]; for (int i = 0; i < 8; i++) uvs[i] = new List<Vector4>();
            var w = new List<BoneWeight>();
            var subs = new List<List<int>>();
            bool anyNormals = false, anyTangents = false, anyColors = false, anyWeights = false; var anyUv = new bool[8];
            foreach (var ci in combine ?? Array.Empty<CombineInstance>())
            {
                var m = ci.mesh;
                if (m == null) continue;
                int sub = Math.Clamp(ci.subMeshIndex, 0, m.subMeshCount - 1);
                var matrix = useMatrices ? ci.transform : Matrix4x4.identity;
                var normalMatrix = matrix.inverse.transpose;
                int baseIndex = v.Count, count = m.verts.Length;
                foreach (var p in m.verts) v.Add(matrix.MultiplyPoint3x4(p));
                anyNormals |= m.norms.Length == count && count > 0; anyTangents |= m.tans.Length == count && count > 0;
                anyColors |= m.cols.Length == count && count > 0; anyWeights |= m.weights.Length == count && count > 0;
                for (int i = 0; i < count; i++)
                {
                    n.Add(i < m.norms.Length ? normalMatrix.MultiplyVector(m.norms[i]).normalized : Vector3.zero);
                    if (i < m.tans.Length) { var tv = matrix.MultiplyVector(new Vector3(m.tans[i].x, m.tans[i].y, m.tans[i].z)).normalized; t.Add(new Vector4(tv.x, tv.y, tv.z, m.tans[i].w)); }
                    else t.Add(Vector4.zero);
                    c.Add(i < m.cols.Length ? m.cols[i] : Color.white);
                    w.Add(i < m.weights.Length ? m.weights[i] : default);
                    for (int ch = 0; ch < 8; ch++)
                    {
                        Vector4 uvValue = ch == 0 && m.uvN[0] == null ? (i < m.uv0.Length ? new Vector4(m.uv0[i].x, m.uv0[i].y, 0, 0) : Vector4.zero)
                            : m.uvN[ch] != null && i < m.uvN[ch].Length ? m.uvN[ch][i] : Vector4.zero;
                        uvs[ch].Add(uvValue);
                    }
                }
                for (int ch = 0; ch < 8; ch++) anyUv[ch] |= ch == 0 ? m.uv0.Length == count && count > 0 : m.uvN[ch] != null;
                var tris = m.subMeshes[sub].Select(i => i + baseIndex);
                if (mergeSubMeshes) { if (subs.Count == 0) subs.Add(new List<int>()); subs[0].AddRange(tris); }
                else subs.Add(tris.ToList());
            }
            Clear();
            verts = v.ToArray();
            if (anyNormals) norms = n.ToArray();
            if (anyTangents) tans = t.ToArray();
            if (anyColors) cols = c.ToArray();
            if (anyWeights) weights = w.ToArray();
            for (int ch = 0; ch < 8; ch++) if (anyUv[ch]) SetUVChannel(ch, uvs[ch].ToArray(), 2);
            subMeshes = subs.Count == 0 ? new List<int[]> { Array.Empty<int>() } : subs.Select(s => s.ToArray()).ToList();
            RecalculateBounds();
        }

        /// <summary>Internal access for the physics and skinning stand-ins without copying.</summary>
        internal Vector3[] RawVertices => verts;
        internal Vector3[] RawNormals => norms;
        internal List<int[]> RawSubMeshes => subMeshes;
        internal BoneWeight[] RawWeights => weights;
        internal Matrix4x4[] RawBindposes => binds;
        internal void SetRawVertices(Vector3[] v, Vector3[] n) { verts = v; if (n != null) norms = n; }
    }

    public partial class Renderer
    {
        MaterialPropertyBlock block;
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int rendererPriority { get; set; }
        public Rendering.LightProbeUsage lightProbeUsage { get; set; } = Rendering.LightProbeUsage.BlendProbes;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; } = Rendering.ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public bool staticShadowCaster { get; set; }
        public Transform probeAnchor { get; set; }
        public int lightmapIndex { get; set; } = -1;
        public bool HasPropertyBlock() => block != null && !block.isEmpty;
        /// <summary>Keeps a copy of the block, as Unity does.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties == null ? null : properties.Copy();
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            dest.Clear();
            if (block != null) dest.CopyFrom(block);
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => GetPropertyBlock(dest);
        public void GetSharedMaterials(List<Material> list) { list.Clear(); list.AddRange(sharedMaterials); }
        public void GetMaterials(List<Material> list) { list.Clear(); list.AddRange(materials); }
        public void SetSharedMaterials(List<Material> list) => sharedMaterials = list.ToArray();
        public void SetMaterials(List<Material> list) => materials = list.ToArray();
        public void ResetBounds() { }
        public void ResetLocalBounds() { }
    }
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }

    /// <summary>Per-renderer overrides of material properties: a bag of values.</summary>
    public sealed partial class MaterialPropertyBlock
    {
        Dictionary<string, object> props = new Dictionary<string, object>();
        internal MaterialPropertyBlock Copy() => new MaterialPropertyBlock { props = new Dictionary<string, object>(props) };
        internal void CopyFrom(MaterialPropertyBlock other) { foreach (var kv in other.props) props[kv.Key] = kv.Value; }
        public bool isEmpty => props.Count == 0;
        public void Clear() => props.Clear();
        T Get<T>(string n, T fallback) => props.TryGetValue(n, out var v) && v is T t ? t : fallback;
        static string N(int id) => PropertyIds.Name(id);
        public bool HasProperty(string n) => props.ContainsKey(n);
        public bool HasProperty(int id) => HasProperty(N(id));
        public bool HasFloat(string n) => props.TryGetValue(n, out var v) && v is float;
        public bool HasColor(string n) => props.TryGetValue(n, out var v) && v is Color;
        public bool HasVector(string n) => props.TryGetValue(n, out var v) && v is Vector4;
        public bool HasTexture(string n) => props.TryGetValue(n, out var v) && v is Texture;
        public void SetFloat(string n, float v) => props[n] = v;
        public void SetFloat(int id, float v) => SetFloat(N(id), v);
        public void SetInt(string n, int v) => props[n] = (float)v;
        public void SetInt(int id, int v) => SetInt(N(id), v);
        public void SetInteger(string n, int v) => SetInt(n, v);
        public void SetInteger(int id, int v) => SetInt(N(id), v);
        public void SetColor(string n, Color v) => props[n] = v;
        public void SetColor(int id, Color v) => SetColor(N(id), v);
        public void SetVector(string n, Vector4 v) => props[n] = v;
        public void SetVector(int id, Vector4 v) => SetVector(N(id), v);
        public void SetTexture(string n, Texture v) => props[n] = v;
        public void SetTexture(int id, Texture v) => SetTexture(N(id), v);
        public void SetMatrix(string n, Matrix4x4 v) => props[n] = v;
        public void SetMatrix(int id, Matrix4x4 v) => SetMatrix(N(id), v);
        public void SetFloatArray(string n, float[] v) => props[n] = (float[])v.Clone();
        public void SetFloatArray(int id, float[] v) => SetFloatArray(N(id), v);
        public void SetFloatArray(string n, List<float> v) => props[n] = v.ToArray();
        public void SetVectorArray(string n, Vector4[] v) => props[n] = (Vector4[])v.Clone();
        public void SetVectorArray(int id, Vector4[] v) => SetVectorArray(N(id), v);
        public void SetVectorArray(string n, List<Vector4> v) => props[n] = v.ToArray();
        public float GetFloat(string n) => Get(n, 0f);
        public float GetFloat(int id) => GetFloat(N(id));
        public int GetInt(string n) => (int)Get(n, 0f);
        public int GetInt(int id) => GetInt(N(id));
        public Color GetColor(string n) => Get(n, default(Color));
        public Color GetColor(int id) => GetColor(N(id));
        public Vector4 GetVector(string n) => Get(n, Vector4.zero);
        public Vector4 GetVector(int id) => GetVector(N(id));
        public Texture GetTexture(string n) => Get<Texture>(n, null);
        public Texture GetTexture(int id) => GetTexture(N(id));
        public Matrix4x4 GetMatrix(string n) => Get(n, Matrix4x4.identity);
        public Matrix4x4 GetMatrix(int id) => GetMatrix(N(id));
        public float[] GetFloatArray(string n) => Get<float[]>(n, null);
        public Vector4[] GetVectorArray(string n) => Get<Vector4[]>(n, null);
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        Bounds localBoundsField;
        bool localBoundsSet;
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        public bool forceMatrixRecalculationPerRender { get; set; }
        public override Bounds localBounds
        {
            get => localBoundsSet ? localBoundsField : sharedMesh != null ? sharedMesh.bounds : new Bounds();
            set { localBoundsField = value; localBoundsSet = true; }
        }
        readonly Dictionary<int, float> blendWeights = new Dictionary<int, float>();
        public float GetBlendShapeWeight(int index) => blendWeights.TryGetValue(index, out var w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => blendWeights[index] = value;
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        /// <summary>Copies sharedMesh into mesh, skinned by the bones' current poses (linear blend skinning) into this renderer's
        /// space, as Unity does; without usable bones or weights the vertices are copied unchanged.</summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            var src = sharedMesh;
            if (src == null) { mesh.Clear(); return; }
            var copy = (Mesh)src.CloneObject();
            var verts = copy.RawVertices; var norms = copy.RawNormals;
            var w = src.RawWeights; var bp = src.RawBindposes; var b = bones ?? Array.Empty<Transform>();
            if (w.Length == verts.Length && verts.Length > 0 && bp.Length > 0 && b.Length > 0)
            {
                var toLocal = useScale ? transform.worldToLocalMatrix : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
                var skin = new Matrix4x4[b.Length];
                for (int i = 0; i < b.Length; i++)
                    skin[i] = toLocal * (b[i] != null ? b[i].localToWorldMatrix : transform.localToWorldMatrix) * (i < bp.Length ? bp[i] : Matrix4x4.identity);
                var nv = new Vector3[verts.Length]; var nn = norms.Length == verts.Length ? new Vector3[verts.Length] : null;
                for (int i = 0; i < verts.Length; i++)
                {
                    var bw = w[i]; Vector3 p = Vector3.zero, n = Vector3.zero; float total = 0f;
                    void Add(int index, float weight)
                    {
                        if (weight <= 0f || index < 0 || index >= skin.Length) return;
                        p += skin[index].MultiplyPoint3x4(verts[i]) * weight;
                        if (nn != null) n += skin[index].MultiplyVector(norms[i]) * weight;
                        total += weight;
                    }
                    Add(bw.boneIndex0, bw.weight0); Add(bw.boneIndex1, bw.weight1); Add(bw.boneIndex2, bw.weight2); Add(bw.boneIndex3, bw.weight3);
                    nv[i] = total > 0f ? p / total : verts[i];
                    if (nn != null) nn[i] = total > 0f ? n.normalized : norms[i];
                }
                copy.SetRawVertices(nv, nn);
                copy.RecalculateBounds();
            }
            mesh.CopyDataFrom(copy);
            Engine.DestroyNow(copy);
        }
    }

    public partial class Mesh
    {
        /// <summary>Replaces this mesh's data with another's (used by BakeMesh).</summary>
        internal void CopyDataFrom(Mesh m)
        {
            verts = (Vector3[])m.verts.Clone(); norms = (Vector3[])m.norms.Clone(); tans = (Vector4[])m.tans.Clone();
            uv0 = (Vector2[])m.uv0.Clone(); cols = (Color[])m.cols.Clone(); subMeshes = m.subMeshes.Select(s => (int[])s.Clone()).ToList();
            indexFormat = m.indexFormat; bounds = m.bounds;
            CloneExtraData(m);
        }
    }

    // ---- render textures ----
    public struct RenderTextureDescriptor
    {
        public int width { get; set; }
        public int height { get; set; }
        public int msaaSamples { get; set; }
        public int volumeDepth { get; set; }
        public int mipCount { get; set; }
        public int depthBufferBits { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public Rendering.TextureDimension dimension { get; set; }
        public bool sRGB { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool enableRandomWrite { get; set; }
        public bool bindMS { get; set; }
        public RenderTextureMemoryless memoryless { get; set; }
        public RenderTextureDescriptor(int width, int height) : this(width, height, RenderTextureFormat.Default, 0) { }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat) : this(width, height, colorFormat, 0) { }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits) : this()
        {
            this.width = width; this.height = height; this.colorFormat = colorFormat; this.depthBufferBits = depthBufferBits;
            msaaSamples = 1; volumeDepth = 1; mipCount = -1; dimension = Rendering.TextureDimension.Tex2D; sRGB = true; autoGenerateMips = true;
        }
    }

    /// <summary>A render target: a pixel buffer, blank until a camera clears it or Graphics.Blit writes it.</summary>
    public partial class RenderTexture : Texture
    {
        Color32[] pixels;
        bool created;
        static readonly List<RenderTexture> temporaries = new List<RenderTexture>();
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format; sRGB = readWrite != RenderTextureReadWrite.Linear;
            Engine.Register(this);
        }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, int mipCount) : this(width, height, depth, format) { }
        public RenderTexture(RenderTextureDescriptor desc) : this(desc.width, desc.height, desc.depthBufferBits, desc.colorFormat, desc.sRGB ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear)
        { antiAliasing = Math.Max(1, desc.msaaSamples); useMipMap = desc.useMipMap; autoGenerateMips = desc.autoGenerateMips; enableRandomWrite = desc.enableRandomWrite; }
        public RenderTexture(RenderTexture textureToCopy) : this(textureToCopy.descriptor) { }
        internal override Object CloneObject() { var t = (RenderTexture)base.CloneObject(); t.pixels = (Color32[])pixels?.Clone(); return t; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool enableRandomWrite { get; set; }
        public bool sRGB { get; private set; }
        public bool bindTextureMS { get; set; }
        public int volumeDepth { get; set; } = 1;
        public Rendering.TextureDimension dimension { get; set; } = Rendering.TextureDimension.Tex2D;
        public RenderTextureMemoryless memorylessMode { get; set; }
        public RenderTextureDescriptor descriptor
        {
            get => new RenderTextureDescriptor(width, height, format, depth) { msaaSamples = antiAliasing, sRGB = sRGB, useMipMap = useMipMap, autoGenerateMips = autoGenerateMips, enableRandomWrite = enableRandomWrite, dimension = dimension, volumeDepth = volumeDepth };
            set { width = value.width; height = value.height; format = value.colorFormat; depth = value.depthBufferBits; antiAliasing = Math.Max(1, value.msaaSamples); sRGB = value.sRGB; useMipMap = value.useMipMap; autoGenerateMips = value.autoGenerateMips; enableRandomWrite = value.enableRandomWrite; dimension = value.dimension; volumeDepth = value.volumeDepth; }
        }
        public bool Create() { created = true; EnsurePixels(); return true; }
        public bool IsCreated() => created;
        public void Release() { created = false; pixels = null; }
        public void DiscardContents() { }
        public void DiscardContents(bool discardColor, bool discardDepth) { }
        public void MarkRestoreExpected() { }
        public void ResolveAntiAliasedSurface() { }
        public void ResolveAntiAliasedSurface(RenderTexture target) { if (target != null) target.Pixels = (Color32[])Pixels.Clone(); }
        public void GenerateMips() { }
        public bool IsStereo() => false;
        public static bool SupportsStencil(RenderTexture rt) => true;

        /// <summary>The pixel buffer, bottom row first (allocated, blank, on first use).</summary>
        internal Color32[] Pixels
        {
            get { EnsurePixels(); return pixels; }
            set { pixels = value; created = true; }
        }
        void EnsurePixels()
        {
            int n = Math.Max(0, width * height);
            if (pixels == null || pixels.Length != n) pixels = new Color32[n];
        }
        internal void Fill(Color c)
        {
            Color32 c32 = c; var px = Pixels;
            for (int i = 0; i < px.Length; i++) px[i] = c32;
            created = true;
        }

        public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default, 1);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default, RenderTextureReadWrite.Default, 1);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default, 1);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => GetTemporary(width, height, depthBuffer, format, readWrite, 1);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing)
        {
            var rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { antiAliasing = Math.Max(1, antiAliasing), name = "TempBuffer" };
            lock (temporaries) temporaries.Add(rt);
            return rt;
        }
        public static RenderTexture GetTemporary(RenderTextureDescriptor desc) { var rt = new RenderTexture(desc) { name = "TempBuffer" }; lock (temporaries) temporaries.Add(rt); return rt; }
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (ReferenceEquals(temp, null)) return;
            lock (temporaries) temporaries.Remove(temp);
            if (active == temp) active = null;
            temp.Release();
            Destroy(temp);
        }
    }

    public partial class Texture2D
    {
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        /// <summary>Copies from RenderTexture.active's pixel buffer (blank if nothing wrote it); with no active target, reads black.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int tx = destX + x, ty = destY + y, fx = sx + x, fy = sy + y;
                    if (tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                    Color32 c = new Color32(0, 0, 0, 255);
                    if (rt != null && fx >= 0 && fy >= 0 && fx < rt.width && fy < rt.height) c = rt.Pixels[fy * rt.width + fx];
                    Pixels[ty * width + tx] = c;
                }
        }
        /// <summary>The raw pixel bytes (RGBA32 layout, or RGB24 for that format) as a NativeArray.</summary>
        public Unity.Collections.NativeArray<T> GetRawTextureData<T>() where T : struct
        {
            var bytes = format == TextureFormat.RGB24 ? RawBytes(TextureFormat.RGB24) : GetRawTextureData();
            return new Unity.Collections.NativeArray<byte>(bytes, Unity.Collections.Allocator.Persistent).Reinterpret<T>(1);
        }
        internal byte[] RawBytes(TextureFormat f) => PixelBytes(Pixels, f);
        internal static byte[] PixelBytes(Color32[] px, TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.RGB24:
                {
                    var b = new byte[px.Length * 3];
                    for (int i = 0; i < px.Length; i++) { b[i * 3] = px[i].r; b[i * 3 + 1] = px[i].g; b[i * 3 + 2] = px[i].b; }
                    return b;
                }
                case TextureFormat.BGRA32:
                {
                    var b = new byte[px.Length * 4];
                    for (int i = 0; i < px.Length; i++) { b[i * 4] = px[i].b; b[i * 4 + 1] = px[i].g; b[i * 4 + 2] = px[i].r; b[i * 4 + 3] = px[i].a; }
                    return b;
                }
                case TextureFormat.ARGB32:
                {
                    var b = new byte[px.Length * 4];
                    for (int i = 0; i < px.Length; i++) { b[i * 4] = px[i].a; b[i * 4 + 1] = px[i].r; b[i * 4 + 2] = px[i].g; b[i * 4 + 3] = px[i].b; }
                    return b;
                }
                default:
                {
                    var b = new byte[px.Length * 4];
                    for (int i = 0; i < px.Length; i++) { b[i * 4] = px[i].r; b[i * 4 + 1] = px[i].g; b[i * 4 + 2] = px[i].b; b[i * 4 + 3] = px[i].a; }
                    return b;
                }
            }
        }
        public void LoadRawTextureData(Unity.Collections.NativeArray<byte> data) => LoadRawTextureData(data.ToArray());
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = GetPixel(x + i, y + j);
            return r;
        }
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(u * width), (int)(v * height));
        public static Texture2D grayTexture { get { var t = new Texture2D(4, 4); t.SetPixels32(Enumerable.Repeat(new Color32(128, 128, 128, 255), 16).ToArray()); return t; } }
        public static Texture2D normalTexture { get { var t = new Texture2D(4, 4); t.SetPixels32(Enumerable.Repeat(new Color32(128, 128, 255, 255), 16).ToArray()); return t; } }
    }

    /// <summary>Blits copy pixel buffers (nearest-neighbour scaled); no shader runs.</summary>
    public static class Graphics
    {
        internal static Color32[] PixelsOf(Texture t) => t is RenderTexture rt ? rt.Pixels : t is Texture2D t2 ? t2.Pixels : null;
        static void Copy(Texture source, Texture dest)
        {
            var src = PixelsOf(source);
            if (src == null) return;
            int sw = source.width, sh = source.height, dw = dest != null ? dest.width : Screen.width, dh = dest != null ? dest.height : Screen.height;
            if (dest == null) return; // the screen: nothing to keep
            var dst = PixelsOf(dest);
            if (dst == null || sw <= 0 || sh <= 0) return;
            for (int y = 0; y < dh; y++)
                for (int x = 0; x < dw; x++)
                    dst[y * dw + x] = src[Math.Min(sh - 1, y * sh / dh) * sw + Math.Min(sw - 1, x * sw / dw)];
        }
        public static void Blit(Texture source, RenderTexture dest) => Copy(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Copy(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) => Copy(source, dest);
        public static void Blit(Texture source, Material mat) => Copy(source, RenderTexture.active);
        public static void Blit(Texture source, Material mat, int pass) => Copy(source, RenderTexture.active);
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) => Copy(source, dest);
        public static void CopyTexture(Texture src, Texture dst) => Copy(src, dst);
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip) => Copy(src, dst);
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer) { }
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties) { }
        public static void DrawMeshNow(Mesh mesh, Vector3 position, Quaternion rotation) { }
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, List<Matrix4x4> matrices) { }
        public static void DrawTexture(Rect screenRect, Texture texture) { }
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat) { }
        public static Rendering.GraphicsTier activeTier { get; set; } = Rendering.GraphicsTier.Tier3;
    }

    /// <summary>Immediate-mode drawing: accepted and dropped.</summary>
    public static class GL
    {
        public const int TRIANGLES = 4, TRIANGLE_STRIP = 5, QUADS = 7, LINES = 1, LINE_STRIP = 2;
        public static Matrix4x4 modelview { get; set; } = Matrix4x4.identity;
        public static bool wireframe { get; set; }
        public static bool sRGBWrite { get; set; }
        public static bool invertCulling { get; set; }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        public static void LoadIdentity() { }
        public static void LoadPixelMatrix() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void LoadProjectionMatrix(Matrix4x4 mat) { }
        public static void MultMatrix(Matrix4x4 m) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Vertex(Vector3 v) { }
        public static void Vertex3(float x, float y, float z) { }
        public static void TexCoord(Vector3 v) { }
        public static void TexCoord2(float x, float y) { }
        public static void TexCoord3(float x, float y, float z) { }
        public static void Color(Color c) { }
        public static void Viewport(Rect pixelRect) { }
        public static void Flush() { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { if (clearColor) RenderTexture.active?.Fill(backgroundColor); }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth) => Clear(clearDepth, clearColor, backgroundColor);
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
        public static void IssuePluginEvent(IntPtr callback, int eventID) { }
    }

    /// <summary>Scene lighting and fog settings, kept as set.</summary>
    public static class RenderSettings
    {
        public static Rendering.AmbientMode ambientMode { get; set; } = Rendering.AmbientMode.Skybox;
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f);
        public static float ambientIntensity { get; set; } = 1f;
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f);
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; } = 0f;
        public static float fogEndDistance { get; set; } = 300f;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
        public static int reflectionBounces { get; set; } = 1;
        public static Rendering.DefaultReflectionMode defaultReflectionMode { get; set; }
        public static int defaultReflectionResolution { get; set; } = 128;
        public static float haloStrength { get; set; } = 0.5f;
        public static float flareStrength { get; set; } = 1f;
        public static float flareFadeSpeed { get; set; } = 3f;
        public static Color subtractiveShadowColor { get; set; } = new Color(0.42f, 0.478f, 0.627f);
        public static Texture customReflectionTexture { get; set; }
    }

    /// <summary>Registers the Resources loaders for rendering assets.</summary>
    static class RenderResources
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register()
        {
            Resources.loaders[typeof(Texture2D)] = path =>
            {
                if (path.StartsWith("builtin:")) return null;
                var file = Resources.FindFile(path, ".png", ".PNG");
                if (file == null) return null;
                var tex = new Texture2D(2, 2) { name = Path.GetFileNameWithoutExtension(path) };
                if (!tex.LoadImage(File.ReadAllBytes(file))) { Engine.DestroyNow(tex); return null; }
                return tex;
            };
            // No material assets ship and the one caller copes with null (as with a missing asset in Unity).
            Resources.loaders[typeof(Material)] = path => null;
            // Prefabs ship as small JSON descriptions (Prefabs.cs).
            Resources.loaders[typeof(GameObject)] = Prefabs.Load;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum GraphicsTier { Tier1 = 0, Tier2 = 1, Tier3 = 2 }
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }
}

namespace UnityEngine
{
    /// <summary>A screenshot is the screen-sized blank frame the stand-in renderer has (nothing is drawn).</summary>
    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
        public static Texture2D CaptureScreenshotAsTexture(int superSize) => CaptureScreenshotAsTexture();
    }

    public struct FrameTiming
    {
        public double cpuFrameTime, cpuMainThreadFrameTime, cpuRenderThreadFrameTime, gpuFrameTime;
        public ulong frameStartTimestamp;
    }

    /// <summary>No GPU: no frame timings are captured.</summary>
    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
        public static bool IsFeatureEnabled() => false;
    }
}
