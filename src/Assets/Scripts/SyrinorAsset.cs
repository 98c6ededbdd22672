using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Torrinex
{
    /// <summary>Purpose-built v2/v3 mesh media: fixed schema, validated arrays, bounded assets, never executable.</summary>
    public static class SyrinorAsset
    {
        /// <summary>Portable garment/prop format (one or more independently-typed surfaces).</summary>
        public const string NativeFormat = "syrinor.hat.v2";
        /// <summary>Wearable format.</summary>
        public const string PhysicalNativeFormat = "syrinor.hat.v3";
        public const string ShopRecipe = "syrinor.shop";

        public static bool IsNativeFormat(string format)
            => format == NativeFormat || format == PhysicalNativeFormat;

        static readonly LinkedList<ProtectedMeshDocument> protectedMeshes = new();
        static long protectedMeshBytes;
        sealed class ProtectedMeshDocument
        {
            public string path;
            public string identity;
            public byte[] envelope;
            public int bytes;
            public SyrinorMeshData data;
        }

        public static string Root => Path.Combine(Application.persistentDataPath, CoreText.KkG);
        /// <summary>The package file that holds the mesh document.</summary>
        public static string RootFile => PolyPal.ReferenceCompatibility.Identity;
        public static bool SafeId(string id) => !string.IsNullOrEmpty(id) && id.Length <= 80 && id.All(c => c < 128 && (char.IsLetterOrDigit(c) || c == '-'));

        public static bool ValidItem(Oddment i) => i != null && i.recipe == CoreText.KkN && i.slot == CoreText.KkL && i.id == CoreText.KkP + i.castAsset
            && SafeId(i.castAsset) && string.IsNullOrEmpty(i.prefab) && string.IsNullOrEmpty(i.model)
            && (i.castPlacement == null || i.castPlacement.Valid);
        public static bool ShopItem(Oddment i) => i != null
            && i.recipe == ShopRecipe && i.slot == CoreText.KkL && SafeId(i.castAsset) && string.IsNullOrEmpty(i.prefab) && string.IsNullOrEmpty(i.model);
        public static bool Renders(Oddment i) => ValidItem(i) || ShopItem(i);

        public static string DirectoryFor(string id)
        {
            if (!SafeId(id)) throw new InvalidDataException(CoreText.KkQ);
            return Path.Combine(Root, id);
        }

        public static SyrinorMeshData Parse(string json)
        {
            if (json == null || json.Length > 16 * 1024 * 1024) throw new InvalidDataException(CoreText.KkR);
            var d = JsonUtility.FromJson<SyrinorMeshData>(json);
            if (IsNativeFormat(d?.format))
            {
                if (d.parts is { Length: > 0 } || d.motion is { Present: true }
                    || d.components == null || d.components.Length == 0
                    || d.components.Any(c => c == null || !string.IsNullOrEmpty(c.role)
                        || (!string.IsNullOrEmpty(c.anchor) && c.anchor != CoreText.faq)
                        || (c.motion != null && !string.IsNullOrEmpty(c.motion.kind)
                            && (!c.motion.Valid || (c.motion.kind != CoreText.KkT && c.motion.kind != CoreText.KkB)))))
                    throw new InvalidDataException(CoreText.KkS);
                var item = new CollectionItem { slot = CosmeticSlots.Headwear, components = d.components };
                d.components = CollectionAsset.Validate(new CollectionData { format = d.format == PhysicalNativeFormat ? CoreText.KkW : CoreText.KkU, id = CoreText.KkX, items = new[] { item } }).items[0].components;
                item.components = d.components;
                if (d.components.Sum(c => c.parts.Length) == 0)
                    throw new InvalidDataException(CoreText.KkY);
                if (d.format == PhysicalNativeFormat &&
                    (!WearablePackage.Present(item)
                     || d.Parts.Sum(p => p.triangles.Length / 3) > 30000))
                    throw new InvalidDataException(CoreText.KkZ);
                return d;
            }
            if (!string.IsNullOrEmpty(d?.format)) throw new InvalidDataException(CoreText.Kka);
            if (d?.parts == null || d.parts.Length < 1 || d.parts.Length > 64) throw new InvalidDataException(CoreText.Kkb);
            int total = 0, triangles = 0;
            foreach (var p in d.parts)
                ValidatePart(p, ref total, ref triangles);
            if (d.motion != null && (!d.motion.Present || !d.motion.Valid))
                d.motion = null;
            return d;
        }


        public static void ValidatePart(SyrinorMeshPart p, ref int total, ref int triangles)
        {
            bool Numbers(float[] c, int n, float max) => c != null && c.Length == n && c.All(v => !float.IsNaN(v) && !float.IsInfinity(v) && Mathf.Abs(v) <= max);
            if (p == null || p.positions == null || p.positions.Length % 3 != 0)
                throw new InvalidDataException(CoreText.Kkc);
            int count = p.positions.Length / 3;
            total += count;
            if (count < 3 || total > 150000 || p.triangles == null || p.triangles.Length % 3 != 0 || (triangles += p.triangles.Length) > 900000 || p.triangles.Any(n => n < 0 || n >= count))
                throw new InvalidDataException(CoreText.Kkd);
            if (!Numbers(p.positions, count * 3, 5) || !Numbers(p.normals, count * 3, 2) || !Numbers(p.uvs, count * 2, 100) || !Numbers(p.color, 4, 1) || (p.colors is { Length: > 0 } && !Numbers(p.colors, count * 4, 1)))
                throw new InvalidDataException(CoreText.Kke);
            if (!string.IsNullOrEmpty(p.texture) && !System.Text.RegularExpressions.Regex.IsMatch(p.texture, CoreText.Kka_))
                throw new InvalidDataException(CoreText.Kkf);
            if (string.IsNullOrEmpty(p.cloth)) p.cloth = null;
            else if (!CollectionAsset.ClothClasses.ContainsKey(p.cloth))
                throw new InvalidDataException(CoreText.Kkg);
            if (string.IsNullOrEmpty(p.shading)) p.shading = null;
            else if (p.shading != CoreText.KkC && p.shading != CoreText.KkV && p.shading != CoreText.Kkh && p.shading != CoreText.Kki) throw new InvalidDataException(CoreText.Kkj);
            if (!Numbers(new[] { p.smoothness, p.metallic }, 2, 1) || (p.emission is { Length: > 0 } && !Numbers(p.emission, 3, 8)))
                throw new InvalidDataException(CoreText.Kkk);
        }

        public static Func<string, List<UnityEngine.Object>, Texture2D> DirectoryTextures(string dir) => (name, owned) =>
        {
            var b = File.ReadAllBytes(Path.Combine(dir, name));
            ValidateTexture(b);
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            owned.Add(t);
            if (!t.LoadImage(b) || t.width > 4096 || t.height > 4096) throw new InvalidDataException(CoreText.Kkf);
            return t;
        };

        public static GameObject Build(Oddment item, Transform parent)
        {
            if (ShopItem(item) && item.contentPackage != null)
            {
                var root = new GameObject(item.title);
                root.transform.SetParent(parent, false);
                var visual = root.AddComponent<DownloadedShopVisual>();
                visual.Initialize(item);
                return root;
            }
            return ShopItem(item) ? BuildBundled(item, parent) : BuildFromDirectory(item, parent, DirectoryFor(item.castAsset), true);
        }

        public static GameObject BuildBundled(Oddment item, Transform parent)
        {
            if (!ShopItem(item)) throw new InvalidDataException(CoreText.Kkl);
            var folder = CoreText.Kkm + item.castAsset + CoreText.Kkn;
            var json = Resources.Load<TextAsset>(folder + CoreText.Kko);
            if (json == null) throw new InvalidDataException(CoreText.Kkp + item.castAsset);
            return Build(item, parent, Parse(json.text), (name, _) =>
            {
                var texture = Resources.Load<Texture2D>(folder + Path.GetFileNameWithoutExtension(name));
                if (texture == null) throw new InvalidDataException(CoreText.Kkq);
                return texture;
            });
        }

        public static GameObject BuildDownloaded(Oddment item, Transform parent, string directory)
        {
            if (!ShopItem(item)) throw new InvalidDataException(CoreText.Kkl);
            return Build(item, parent, directory, Path.GetFileName(directory), true);
        }

        public static GameObject BuildFromDirectory(Oddment item, Transform parent, string directory,
            bool protectedContent = false)
        {
            if (!ValidItem(item)) throw new InvalidDataException(CoreText.Kkr);
            return Build(item, parent, directory, item.castAsset, protectedContent);
        }

        /// <summary>Cached use is explicit/local and invalidates if the canonical protected file changed.</summary>
        static SyrinorMeshData ProtectedMesh(string directory, string identity)
        {
            var path = Path.GetFullPath(directory);
            lock (protectedMeshes)
                for (var node = protectedMeshes.First; node != null; node = node.Next)
                    if (node.Value.path == path && node.Value.identity == identity)
                    {
                        bool fresh;
                        using (Hitches.Measure(CoreText.Kks))
                            fresh = ProtectedContent.MatchesAuthenticated(
                                path, PolyPal.ReferenceCompatibility.Identity, node.Value.envelope);
                        if (fresh)
                        {
                            protectedMeshes.Remove(node);
                            protectedMeshes.AddFirst(node.Value);
                            return node.Value.data;
                        }
                        protectedMeshBytes -= node.Value.bytes;
                        protectedMeshes.Remove(node);
                        break;
                    }
            byte[] bytes;
            byte[] envelope;
            using (Hitches.Measure(CoreText.Kkt))
                bytes = ProtectedContent.ReadAuthenticated(path, identity, PolyPal.ReferenceCompatibility.Identity, out envelope);
            SyrinorMeshData data;
            using (Hitches.Measure(CoreText.Kku))
                data = Parse(System.Text.Encoding.UTF8.GetString(bytes));
            lock (protectedMeshes)
            {
                while (protectedMeshes.Count >= 8 || protectedMeshBytes + bytes.Length > 32 * 1024 * 1024)
                {
                    protectedMeshBytes -= protectedMeshes.Last.Value.bytes;
                    protectedMeshes.RemoveLast();
                }
                protectedMeshes.AddFirst(new ProtectedMeshDocument
                {
                    path = path, identity = identity, envelope = envelope,
                    bytes = bytes.Length, data = data
                });
                protectedMeshBytes += bytes.Length;
            }
            return data;
        }

        static GameObject Build(Oddment item, Transform parent, string directory, string identity,
            bool protectedContent)
        {
            byte[] Read(string name) => protectedContent
                ? ProtectedContent.Read(directory, identity, name)
                : File.ReadAllBytes(Path.Combine(directory, name));
            var data = protectedContent ? ProtectedMesh(directory, identity) : Parse(
                System.Text.Encoding.UTF8.GetString(Read(PolyPal.ReferenceCompatibility.Identity)));
            return Build(item, parent, data, (name, owned) =>
            {
                var b = Read(name);
                ValidateTexture(b);
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                owned.Add(t);
                if (!t.LoadImage(b) || t.width > 4096 || t.height > 4096) throw new InvalidDataException(CoreText.Kkf);
                return t;
            });
        }

        static GameObject Build(Oddment item, Transform parent, SyrinorMeshData data,
            Func<string, List<UnityEngine.Object>, Texture2D> textures)
        {
            if (IsNativeFormat(data.format))
            {
                var garment = CollectionAsset.Build(
                    new CollectionItem { slot = CosmeticSlots.Headwear, components = data.components }, parent, textures);
                garment.name = CoreText.KkD;
                ApplyPlacement(garment.transform, item.castPlacement ?? new SyrinorPlacement());
                return garment;
            }
            var root = new GameObject(CoreText.KkD);
            root.transform.SetParent(parent, false);
            var res = root.AddComponent<SyrinorResources>();
            try
            {
                // A prop may hold several typed surfaces, each its own child.
                foreach (var part in data.parts)
                    BuildSurface(part, root.transform, CoreText.Kkw, res, textures);
                if (data.motion != null) SyrinorMotion.Attach(root, data.motion);
                ApplyPlacement(root.transform, item.castPlacement ?? new SyrinorPlacement());
                ShapeKit.Layer(root, 2);
                return root;
            }
            catch
            {
                if (Application.isPlaying) UnityEngine.Object.Destroy(root);
                else UnityEngine.Object.DestroyImmediate(root);
                throw;
            }
        }

        public static GameObject BuildSurface(SyrinorMeshPart p, Transform parent, string name,
            SyrinorResources resources, Func<string, List<UnityEngine.Object>, Texture2D> loadTexture)
        {
            int count = p.positions.Length / 3; var vertices = new Vector3[count]; var normals = new Vector3[count]; var uvs = new Vector2[count]; var colors = new Color[count];
            for (int i = 0; i < count; i++) { vertices[i] = new(p.positions[i * 3], p.positions[i * 3 + 1], p.positions[i * 3 + 2]); normals[i] = new(p.normals[i * 3], p.normals[i * 3 + 1], p.normals[i * 3 + 2]); uvs[i] = new(p.uvs[i * 2], p.uvs[i * 2 + 1]); colors[i] = p.colors is { Length: var n } && n == count * 4 ? new(p.colors[i * 4], p.colors[i * 4 + 1], p.colors[i * 4 + 2], p.colors[i * 4 + 3]) : Color.white; }
            var mesh = new Mesh { name = CoreText.Kkv, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 }; resources.owned.Add(mesh);
            mesh.vertices = vertices; mesh.normals = normals; mesh.uv = uvs; mesh.colors = colors; mesh.triangles = p.triangles; mesh.RecalculateBounds();
            var color = new Color(p.color[0], p.color[1], p.color[2], p.color[3]);
            var hair = p.shading == CoreText.Kki;
            var shader = p.shading == CoreText.Kkh
                ? Shader.Find(CoreText.Kkx)
                : Resources.Load<Shader>(hair ? CoreText.Kky
                    : p.shading == CoreText.KkV ? (MonolithLook.Enabled ? CoreText.Kkz : CoreText.Kk_)
                    : CoreText.KkA);
            var material = new Material(shader); resources.owned.Add(material);
            material.SetColor(CoreText.Kk0, color);
            if (p.skin) material.name = "PolyPal-DressableSkin";
            if (p.shading == CoreText.Kki)
            {
                material.SetFloat(CoreText.Kk1, p.tailoredCloth ? 1f : 0f);
                material.SetFloat(CoreText.Kk2, p.tailoredSkin ? 1f : 0f);
                material.SetFloat(CoreText.Kk3, p.tailoredEye ? 1f : 0f);
                material.SetFloat(CoreText.Kk4, p.smoothness);
                material.SetFloat(CoreText.Kk5, p.metallic);
                if (p.emission?.Length == 3)
                    material.SetColor(CoreText.Kk6, new Color(p.emission[0], p.emission[1], p.emission[2]));
            }
            if (MonolithLook.Enabled && p.shading == CoreText.KkV)
            {
                MonolithLook.DressGarment(material, CoreText.KlK, CoreText.KlL);
                material.SetFloat(CoreText.Kk7, p.colors == null ? 0f : 1f);
            }
            var fade = false;
            if (p.shading == CoreText.Kkh)
            {
                material.SetFloat(CoreText.Kk4, p.smoothness);
                material.SetFloat(CoreText.Kk5, p.metallic);
                if (p.emission != null && p.emission.Length == 3 && p.emission.Any(e => e > 0))
                {
                    material.EnableKeyword(CoreText.Kk8);
                    material.SetColor(CoreText.Kk6, new Color(p.emission[0], p.emission[1], p.emission[2]));
                }
                if (color.a < 1f)
                {
                    fade = true;
                    material.SetFloat(CoreText.Kk9, 1); material.SetFloat(CoreText.Kla, 0);
                    material.SetFloat(CoreText.Klb, 0f);
                    material.SetFloat(CoreText.Klc, 5f);
                    material.SetFloat(CoreText.Kld, 10f);
                    material.SetFloat(CoreText.Kle, 1f);
                    material.SetFloat(CoreText.Klf, 10f);
                    material.SetOverrideTag(CoreText.Klg, CoreText.Klh);
                    material.EnableKeyword(CoreText.Kli);
                    material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                }
            }
            if (!string.IsNullOrEmpty(p.texture)) material.SetTexture(CoreText.Klj, loadTexture(p.texture, resources.owned));
            var child = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer)); child.transform.SetParent(parent, false);
            child.GetComponent<MeshFilter>().sharedMesh = mesh;
            var r = child.GetComponent<MeshRenderer>(); r.sharedMaterial = material; r.receiveShadows = true;
            if (fade) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return child;
        }

        public static void ValidateTexture(byte[] bytes)
        {
            uint Size(int i) => (uint)(bytes[i] << 24 | bytes[i + 1] << 16 | bytes[i + 2] << 8 | bytes[i + 3]);
            if (bytes == null || bytes.Length < 24 || bytes.Length > 12 * 1024 * 1024)
                throw new InvalidDataException(CoreText.Klk);
            if (bytes[0] == 0xFF && bytes[1] == 0xD8)
            {
                int o = 2;
                while (o + 4 <= bytes.Length)
                {
                    if (bytes[o++] != 0xFF) break;
                    while (o < bytes.Length && bytes[o] == 0xFF) o++;
                    if (o >= bytes.Length) break;
                    int marker = bytes[o++];
                    if (marker == 0xD9 || marker == 0xDA) break;
                    if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) continue;
                    if (o + 2 > bytes.Length) break;
                    int length = bytes[o] << 8 | bytes[o + 1];
                    if (length < 2 || o + length > bytes.Length) break;
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        if (length < 8) break;
                        int height = bytes[o + 3] << 8 | bytes[o + 4], width = bytes[o + 5] << 8 | bytes[o + 6];
                        if (height < 1 || height > 4096 || width < 1 || width > 4096) break;
                        return;
                    }
                    o += length;
                }
                throw new InvalidDataException(CoreText.Kll);
            }
            if (bytes[0] != 0x89 || bytes[1] != 0x50 || bytes[2] != 0x4E || bytes[3] != 0x47 ||
                bytes[4] != 0x0D || bytes[5] != 0x0A || bytes[6] != 0x1A || bytes[7] != 0x0A ||
                bytes[12] != 0x49 || bytes[13] != 0x48 || bytes[14] != 0x44 || bytes[15] != 0x52)
                throw new InvalidDataException(CoreText.Klk);
            if (Size(16) < 1 || Size(16) > 4096 || Size(20) < 1 || Size(20) > 4096) throw new InvalidDataException(CoreText.Klm);
        }

        public static void ApplyPlacement(Transform root, SyrinorPlacement p)
        {
            if (p == null || !p.Valid) throw new ArgumentException(CoreText.Kln);
            var pivot = new Vector3(0f, 1.5f, 0f); root.localRotation = p.Rotation; root.localScale = Vector3.one * p.scale; root.localPosition = pivot + new Vector3(p.x, p.y, p.z) - p.Rotation * (pivot * p.scale);
        }
    }
    public sealed class SyrinorResources : MonoBehaviour { public readonly List<UnityEngine.Object> owned = new(); void OnDestroy() { foreach (var o in owned) if (o != null) Destroy(o); } }

    /// <summary>Server order result.</summary>
    public sealed class CastingRequestException : IOException
    {
        public readonly bool NoOrderCreated;
        public CastingRequestException(string code) : base(code == CoreText.Klo ? CoreText.Klp : code == CoreText.Klq ? CoreText.Klr : code == CoreText.Kls ? CoreText.Klt : code == CoreText.Klu ? CoreText.Klv : code == CoreText.Klw || code == CoreText.Klx ? CoreText.Kly : code == CoreText.Klz ? CoreText.KlA : CoreText.KlB)
        {
            NoOrderCreated = new[] { CoreText.Klo, CoreText.KlC, CoreText.KlD, CoreText.KlE, CoreText.Kls, CoreText.Klu, CoreText.Klw, CoreText.Klx, CoreText.Klz, CoreText.KlF, CoreText.KlG, CoreText.KlH, CoreText.KlI, CoreText.KlJ }.Contains(code);
        }
    }

    [Serializable] public sealed class CastingQuote { public bool enabled, purchasedOnly; public int price, purchasedBalance; public string currency, version, slot, reason; }
    [Serializable] public sealed class CastingFile { public string name, sha256; public int bytes; }
    [Serializable] public sealed class CastingManifest { public int version; public string slot, protocol; public CastingFile[] files; }
    [Serializable] public sealed class CastingCloudProfile
    {
        public CastingQuote quote, adminQuote;
        public bool readyEmail = true;
        public SyrinorJob[] items = Array.Empty<SyrinorJob>();
    }
    [Serializable] public sealed class CastingPurchase
    {
        public string requestId, blurb, version, sourceId;
        public int expectedPrice;
        public bool purchasedOnly;
        public int assetVersion = 2;
        public bool accept = true;
    }
    [Serializable] public sealed class CastingAssetRequest { public string id, name; }
    [Serializable] public sealed class CastingEmailPreference { public bool readyEmail; }
    [Serializable] public sealed class CastingPlacementRequest { public string id; public SyrinorPlacement placement; }
    [Serializable] public sealed class CastingPlacementReply { public string id, status; public SyrinorPlacement placement; }
}
