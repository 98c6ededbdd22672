/*
 * Merges locally installed collections into a preview item store, and turns validated trail data
 * into a tree of Unity particle systems. CollectionPreviewInventory.Create reads a manifest of
 * collection ids, loads and checks each collection's metadata and textures, converts its entries
 * into catalog items, then either hands the trail items to a shop preview or grants and equips
 * them in a gift preview profile. CollectionTrail.Build calls Validate before creating any
 * GameObject, so a bad asset throws before anything enters the scene. SkinPickerDrag reports
 * pointer positions relative to its own rect.
 */
namespace Torrinex
{
    using System;
    using System.IO;
    using System.Linq;
    using UnityEngine;
    using UnityEngine.Rendering;
    using UnityEngine.UI;
    public static class CollectionPreviewInventory
    {
        /// <summary>
        /// Accepted only with version 1 and 1 to 16 distinct ids, each passing SyrinorAsset.SafeId.
        /// </summary>
        [Serializable] private sealed class Manifest { public int version; public string[] collections; }
        public static OddmentStore Create(string standardCatalog, string profileRoot, bool localRequested, bool shopRequested = false)
        {
            var current = Path.Combine(profileRoot, "collections.json");
            // Without a local request or a manifest, the ordinary store on oddments.json is
            // returned and no preview profile file is used.
            if (!localRequested || !File.Exists(current)) return new(standardCatalog, Path.Combine(profileRoot, "oddments.json"));
            var manifest = JsonUtility.FromJson<Manifest>(File.ReadAllText(current));
            // Any failed check throws instead of loading part of the set; the Distinct count
            // rejects duplicates, e.g. ["a","a"] gives 1 against a length of 2.
            if (manifest == null || manifest.version != 1 || manifest.collections == null ||
                manifest.collections.Length < 1 || manifest.collections.Length > 16 ||
                manifest.collections.Any(id => !SyrinorAsset.SafeId(id)) ||
                manifest.collections.Distinct().Count() != manifest.collections.Length)
                throw new InvalidDataException("Collection manifest failed validation.");
            var local = manifest.collections.SelectMany(id =>
            {
                var root = Path.Combine(profileRoot, "collections", id);
                var asset = Path.Combine(root, "collection.json");
                // 16L << 20 is 16,777,216 bytes, checked before the file text is read.
                if (new FileInfo(asset).Length > 16L << 20) throw new InvalidDataException("Collection metadata exceeds 16 MB.");
                var data = CollectionAsset.Parse(File.ReadAllText(asset));
                // The id stored in the metadata must match the folder it was loaded from.
                if (data.id != id || string.IsNullOrWhiteSpace(data.title))
                    throw new InvalidDataException("Collection adapter failed validation.");
                foreach (var t in CollectionAsset.Textures(data))
                    if (!File.Exists(Path.Combine(root, t))) throw new InvalidDataException("Missing collection thumbnail " + t);
                return data.items.Select(entry =>
                {
                    // Each entry becomes an item keyed by the collection id and slot, and it is
                    // labelled with the collection title.
                    var i = CollectionAsset.Item(id, entry.slot, entry.title); i.collection = data.title; i.description = "Unlocked through a Quay collection gift."; return i;
                });
            }).ToArray();
            // Local items are appended after the standard ones, and the merged catalog is
            // serialized back to JSON because OddmentStore is built from JSON text.
            var catalog = JsonUtility.FromJson<OddmentCatalog>(standardCatalog); catalog.items = catalog.items.Concat(local).ToArray();
            // Shop and gift previews use separate profile files, so the two modes keep separate
            // owned, equipped and balance state.
            var profilePath = Path.Combine(profileRoot, shopRequested ? "preview-collection-shop.json" : "preview-collection-profile.json");
            // Checked before the store is constructed, so the starting balance below is set only
            // when this profile file did not already exist.
            var newProfile = !File.Exists(profilePath);
            var store = new OddmentStore(JsonUtility.ToJson(catalog), profilePath);
            if (store.Error != null) throw new InvalidDataException(store.Error);
            if (shopRequested)
            {
                // Only trail-slot items from the local collections are passed to the shop preview.
                store.PrepareCampaignPreview(local.Where(i => i.slot == "trail").Select(i => i.id).ToArray(), 999, 2499);
                if (newProfile) { store.Profile.paidBalance = 5000; store.Profile.balance = 0; }
            }
            else
            {
                // Distinct keeps repeated loads from listing the same owned id twice.
                store.Profile.owned = store.Profile.owned.Concat(local.Select(i => i.id)).Distinct().ToList();
                // Items are equipped only when nothing is equipped yet, and only those whose
                // castAsset is the first manifest id.
                if (store.Profile.equipped.Count == 0) store.Profile.equipped = local.Where(i => i.castAsset == manifest.collections[0]).Select(i => i.id).ToList();
            }
            return store;
        }
    }
    /// <summary>
    /// Maps the pointer to a fraction of the rect with (0,0) at the lower left: in a 200x100 rect
    /// with xMin -100 and yMin -50, local point (0,0) reports (0.5,0.5). Values can fall outside 0
    /// to 1 while dragging past the edge, and nothing is reported if the point cannot be projected
    /// onto the rect.
    /// </summary>
    public sealed class SkinPickerDrag : MonoBehaviour, UnityEngine.EventSystems.IPointerDownHandler, UnityEngine.EventSystems.IDragHandler { public System.Action<Vector2> point; public void OnPointerDown(UnityEngine.EventSystems.PointerEventData data) => Report(data); public void OnDrag(UnityEngine.EventSystems.PointerEventData data) => Report(data); void Report(UnityEngine.EventSystems.PointerEventData data) { var rect = (RectTransform)transform; if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, data.position, data.pressEventCamera, out var p)) return; var b = rect.rect; point?.Invoke(new((p.x-b.xMin)/b.width, (p.y-b.yMin)/b.height)); } }
    [Serializable] public sealed class CollectionTrailKey { public float time, value, inTangent, outTangent; }
    [Serializable] public sealed class CollectionEmitter
    {
        public float[] position, rotation, scale, color;
        public float rate, lifetime, size, speed, startRotation;
        public int maxParticles;
        public CollectionTrailKey[] sizeKeys;
        public SyrinorMeshPart mesh;
    }
    [Serializable] public sealed class CollectionTrailData { public CollectionEmitter[] emitters; }
    public static class CollectionTrail
    {
        /// <summary>
        /// Rejects NaN and infinities; both bounds are inclusive.
        /// </summary>
        static bool F(float v, float min, float max) => float.IsFinite(v) && v >= min && v <= max;
        /// <summary>
        /// The array must have exactly n elements, and every element must lie in range.
        /// </summary>
        static bool A(float[] a, int n, float min, float max) => a != null && a.Length == n && a.All(v => F(v, min, max));
        /// <summary>
        /// vertices and triangles are running totals that SyrinorAsset.ValidatePart adds to for
        /// each emitter mesh.
        /// </summary>
        public static void Validate(CollectionItem item, ref int vertices, ref int triangles)
        {
            var emitters = item.trail?.emitters;
            // A trail needs 1 to 4 emitters and must carry no components or limbs.
            if (item.slot != CollectionAsset.Trail || emitters == null || emitters.Length is < 1 or > 4 ||
                item.components?.Length > 0 || item.limbs?.Length > 0) throw new InvalidDataException("Trail asset has an invalid shape.");
            int particles = 0;
            float rate = 0f;
            foreach (var e in emitters)
            {
                if (e == null || !A(e.position, 3, -.5f, .5f) || !A(e.rotation, 3, -360f, 360f) ||
                    !A(e.scale, 3, .01f, 1f) || !A(e.color, 4, 0, 1) || !F(e.rate, .1f, 16f) ||
                    !F(e.lifetime, .05f, 1.5f) || !F(e.size, .02f, .3f) || !F(e.speed, 0, .5f) ||
                    !F(e.startRotation, -Mathf.PI*2f, Mathf.PI*2f) || e.maxParticles is < 1 or > 32)
                    throw new InvalidDataException("Trail emitter is not a placed bounded particle.");
                particles += e.maxParticles; rate += e.rate;
                var k = e.sizeKeys;
                // Between 2 and 8 size keys, with the first at time 0 and the last at time 1, so
                // the curve spans the whole particle lifetime.
                if (k == null || k.Length is < 2 or > 8 || k[0]?.time != 0f || k[k.Length-1]?.time != 1f)
                    throw new InvalidDataException("Trail size animation must bound playback.");
                // prior starts at -1 so the first key at 0 passes; times must strictly increase,
                // values must lie in 0 to 1, and both tangents must be 0.
                float prior = -1f; foreach (var key in k) if (key == null || !F(key.time, 0, 1) || key.time <= prior || !F(key.value, 0, 1) || key.inTangent != 0 || key.outTangent != 0) throw new InvalidDataException("Trail size curve is invalid."); else prior = key.time;
                SyrinorAsset.ValidatePart(e.mesh, ref vertices, ref triangles);
                // Position and triangle arrays are capped at 6144 entries, every coordinate must
                // lie within [-1, 1], and texture, skin and cloth are refused.
                if (e.mesh.positions.Length > 6144 || e.mesh.triangles.Length > 6144 ||
                    e.mesh.positions.Any(v => Mathf.Abs(v) > 1f) || !string.IsNullOrEmpty(e.mesh.texture) ||
                    e.mesh.skin || !string.IsNullOrEmpty(e.mesh.cloth)) throw new InvalidDataException("Trail mesh is not a bounded particle.");
            }
            // Budgets cover all emitters together: four emitters at 32 particles each total 128
            // and fail, although each one passes alone.
            if (particles > 96 || rate > 48f) throw new InvalidDataException("Trail aggregate particle budget exceeds 96/48 Hz.");
        }
        public static AnimationCurve Curve(CollectionTrailKey[] keys) => new(keys.Select(k => new Keyframe(k.time, k.value, k.inTangent, k.outTangent)).ToArray());
        public static GameObject Build(CollectionItem item, Transform parent)
        {
            // The vertex and triangle totals are used only for validation and then dropped.
            int v = 0, t = 0; Validate(item, ref v, ref t);
            var root = new GameObject("CollectionTrail"); root.transform.SetParent(parent, false);
            var resources = root.AddComponent<SyrinorResources>();
            // The root ParticleSystem is configured to emit and draw nothing; visible particles
            // come from the child emitters built below.
            var ps = root.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main; m.playOnAwake = false; m.loop = true; m.maxParticles = 1; m.startSize = 0; m.startSpeed = 0;
            var e = ps.emission; e.enabled = false; var shape = ps.shape; shape.enabled = false;
            root.GetComponent<ParticleSystemRenderer>().enabled = false;
            foreach (var emitter in item.trail.emitters)
            {
                var go = new GameObject("TrailEmitter"); go.transform.SetParent(root.transform, false);
                // Rotation is read as Euler angles in degrees.
                go.transform.localPosition = V(emitter.position); go.transform.localRotation = Quaternion.Euler(V(emitter.rotation)); go.transform.localScale = V(emitter.scale);
                var p = go.AddComponent<ParticleSystem>(); p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                m = p.main; m.playOnAwake = false; m.loop = true; m.maxParticles = emitter.maxParticles;
                m.startLifetime = emitter.lifetime; m.startSize = emitter.size; m.startSpeed = emitter.speed;
                m.startRotation = emitter.startRotation; m.startColor = C(emitter.color);
                // World space leaves emitted particles behind as the parent moves, Hierarchy
                // scaling applies parent scale, and AlwaysSimulate keeps them updating when off
                // screen.
                m.simulationSpace = ParticleSystemSimulationSpace.World; m.scalingMode = ParticleSystemScalingMode.Hierarchy; m.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                e = p.emission; e.rateOverTime = emitter.rate;
                shape = p.shape; shape.enabled = false;
                // With a multiplier of 1, the curve values from 0 to 1 scale startSize directly
                // over each particle's life.
                var size = p.sizeOverLifetime; size.enabled = true; size.size = new ParticleSystem.MinMaxCurve(1f, Curve(emitter.sizeKeys));
                var p2 = emitter.mesh; int n = p2.positions.Length/3;
                // Each generated mesh and material is added to resources.owned on the root.
                var mesh = new Mesh { name = "CollectionTrail" }; resources.owned.Add(mesh);
                mesh.vertices = Enumerable.Range(0,n).Select(i => new Vector3(p2.positions[i*3],p2.positions[i*3+1],p2.positions[i*3+2])).ToArray();
                mesh.normals = Enumerable.Range(0,n).Select(i => new Vector3(p2.normals[i*3],p2.normals[i*3+1],p2.normals[i*3+2])).ToArray();
                mesh.uv = Enumerable.Range(0,n).Select(i => new Vector2(p2.uvs[i*2],p2.uvs[i*2+1])).ToArray();
                // Vertex colors are applied only when there are exactly four floats per vertex.
                if (p2.colors?.Length == n*4) mesh.colors32 = Enumerable.Range(0,n).Select(i => (Color32)new Color(p2.colors[i*4],p2.colors[i*4+1],p2.colors[i*4+2],p2.colors[i*4+3])).ToArray();
                mesh.triangles = p2.triangles; mesh.RecalculateBounds();
                // The shader is loaded from Resources by name, and _Color takes the mesh part's
                // color.
                var material = new Material(Resources.Load<Shader>("ShapeUnlit")); resources.owned.Add(material); material.SetColor("_Color", C(p2.color));
                var render = go.GetComponent<ParticleSystemRenderer>(); render.renderMode = ParticleSystemRenderMode.Mesh; render.mesh = mesh; render.sharedMaterial = material; render.alignment = ParticleSystemRenderSpace.View; render.shadowCastingMode = ShadowCastingMode.Off; render.receiveShadows = false;
            }
            ShapeKit.Layer(root, 2); return root;
        }
        /// <summary>
        /// V and C read the first three and four elements, which Validate has already checked for
        /// length and range.
        /// </summary>
        static Vector3 V(float[] v) => new(v[0], v[1], v[2]);
        static Color C(float[] v) => new(v[0], v[1], v[2], v[3]);
    }
}
