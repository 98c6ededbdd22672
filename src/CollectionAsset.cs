using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Torrinex
{
    // A Collection is a cosmetic asset package: one OR MORE registered assets under
    // a single package id. A Collection is the unit of unlock and of authoring;
    // each item's syrinor asset is the unit that renders, so the renderer is
    // unchanged. For EACH ITEM the JSON carries
    //
    //   components[]     a rigid hierarchy. Each component is one artist object with
    //                    its own id, parent id (so a doll, a scale's head cap, each
    //                    separable piece is a distinct node), rigid local transform,
    //                    and OPTIONAL motion. A component may carry several
    //                    textured/falloff meshes, matching Blender's object -> mesh ->
    //                    material hierarchy, so gray/emissive are ordinary parts.
    //   attachment       head, or a limb's wrist or ankle socket. A component with no
    //                    parent is anchored there.
    //
    // Motion: "bounce" is whole-object; "keyframes" is a prebaked per-part bundle
    // (bind animation) whose bones are the components, driven by
    // SyrinorMotion's skeleton. This establishes the rigid object -> hierarchy ->
    // motion foundation that carries the complex Torrinex set.
    public static class CollectionAsset
    {
        public const string Format = "torrinex.collection.v1"; // textures, per-part skin, motion; no joints
        public const string Recipe = "collection.item";
        public const string PhysicalFormat = "torrinex.collection.v2"; // adds bone-driven deformation
        public const string WearingFormat = "torrinex.collection.v3"; // adds local skin binding
        public const string TrailFormat = "torrinex.collection.v4"; // adds self-contained trail particles
        public const string Trail = "trail"; // the slot of trail particles
        public const string RootFile = "collection.json"; // the package file that holds the collection document
        public static readonly string[] Slots = { "hat", "eye", "horns", "tail", "collar", "sleeve", "shoulder", "trail" };

        static readonly string[] Anchors = { "head", "left_wrist", "right_wrist", "left_ankle", "right_ankle" };
        public static readonly Dictionary<string, string> ClothClasses = new Dictionary<string, string>
        {
            { "buoyant_knit", "pliant" }, { "supple_plume", "plume" },
            { "jelly_resilient", "buoyant" }, { "armor_rigid", "rigid" }
        };

        static readonly Dictionary<string, CollectionData> cache = new Dictionary<string, CollectionData>();
        /// <summary>Changes once per successfully validated local authoring save. Downloaded content is never eligible for this revision.</summary>
        public static int AuthoringRevision { get; private set; }
        internal const int ReadSnapshotCapacity = 8;
        const long ReadSnapshotByteBudget = 32L * 1024 * 1024;

        sealed class ReadDocuments
        { // cached strings are key-only; counting them would double-rent ContentCache bytes
            public readonly Dictionary<(ContentCache content, string package), (CollectionData data, int bytes)> entries =
                new Dictionary<(ContentCache, string), (CollectionData, int)>();
            public readonly Queue<(ContentCache content, string package)> order = new Queue<(ContentCache, string)>();
            public long bytes;
        }
        sealed class DownloadReadScope : IDisposable
        {
            readonly DownloadReadScope parent;
            readonly ReadDocuments documents;
            bool disposed;
            public DownloadReadScope()
            {
                parent = activeDownloadReads;
                documents = parent?.documents ?? new ReadDocuments();
                activeDownloadReads = this;
            }
            public CollectionData Read(ContentCache content, ContentPackage package)
            {
                var key = (content, JsonUtility.ToJson(package));
                if (documents.entries.TryGetValue(key, out var cached)) return cached.data;
                var data = ReadDownloadedUncached(content, package, out int bytes);
                while (documents.entries.Count >= ReadSnapshotCapacity || documents.bytes + bytes > ReadSnapshotByteBudget)
                { // deterministic FIFO; preview/build/validation share one bounded snapshot
                    var old = documents.order.Dequeue();
                    documents.bytes -= documents.entries[old].bytes;
                    documents.entries.Remove(old);
                }
                documents.entries.Add(key, (data, bytes)); documents.order.Enqueue(key); documents.bytes += bytes;
                return data;
            }
            public void Dispose()
            {
                if (disposed) return;
                if (!ReferenceEquals(activeDownloadReads, this)) throw new InvalidOperationException("Download read snapshots must close in LIFO order");
                activeDownloadReads = parent; disposed = true;
            }
        }
        sealed class VerifiedDocument
        {
            public ContentCache content; public string manifest, fingerprint;
            public int revision, bytes; public CollectionData data;
        }
        [ThreadStatic] static DownloadReadScope activeDownloadReads;
        // Hash-only authority window. A different director/session/slot/manifest can never reuse it.
        static readonly LinkedList<VerifiedDocument> verifiedDocuments = new LinkedList<VerifiedDocument>();
        static long verifiedDocumentBytes;

        public static bool IsFormat(string format)
        {
            // Keyframes are a playback subset; ordinary jobs do not declare motion until they carry a bound bundle.
            return format == Format || format == WearingFormat || format == PhysicalFormat || format == TrailFormat;
        }

        /// <summary>Distinct texture names: the set the director must have in hand before Build.</summary>
        public static string[] Textures(CollectionData data)
        {
            return data.items.SelectMany(i => i.components ?? Array.Empty<CollectionComponent>())
                              .SelectMany(c => c.parts)
                              .Select(p => p.texture)
                              .Where(t => !string.IsNullOrEmpty(t))
                              .Distinct().ToArray();
        }

        // Same environment override and editor fallback as SyrinorAsset.Root: a
        // NUnit EditMode run is not an Editor batch job, so an absolute
        // TORRINEX_COLLECTIONS is written into an isolated tree rather than Library.
        public static string Root
        {
            get
            {
                var over = Environment.GetEnvironmentVariable("TORRINEX_COLLECTIONS");
                if (((Application.isEditor && Application.isBatchMode)
                        || CollectionGameplayProbe.Requested
                        || (ShopSpecialNativeCheck.Requested && ShopSpecialNativeCheck.WardrobeRequested)) && !string.IsNullOrEmpty(over))
                {
                    if (!Path.IsPathRooted(over))
                        throw new InvalidDataException("Batch collection roots must be absolute, so an editor cwd cannot redirect authoring writes.");
                    return Path.GetFullPath(over);
                }
                return Path.Combine(Application.persistentDataPath, "collections");
            }
        }

        public static string DirectoryFor(string id)
        {
            if (!SyrinorAsset.SafeId(id)) throw new InvalidDataException("Invalid collection id");
            return Path.Combine(Root, id);
        }

        public static bool ValidItem(Oddment i)
        {
            return i != null && i.recipe == Recipe && Slots.Contains(i.slot) && SyrinorAsset.SafeId(i.castAsset)
                && i.id == "collection." + i.castAsset + "." + i.slot.ToLowerInvariant()
                && string.IsNullOrEmpty(i.prefab) && string.IsNullOrEmpty(i.model);
        }

        // The packaged-assets eligibility rule: one rule for the shed (made true
        // the round a collection ships), the Figure (already), AND the closet
        // preview - values, not instantiation that skips the part.
        public static bool Renders(Oddment i) => ValidItem(i);

        // One source of truth for ANY validated JSON authority, at decode time,
        // for every read path alike.
        // "Is this item's authored fit signed clean, and what is that fit."
        // The same single source of truth the clamp and the guard read, so a
        // browse list can never disagree with what commit will allow.
        // Null when the item does not validate or the authority will not read:
        // never trusted, same as everywhere.
        public static ShopFitValue FitFor(Oddment item)
        {
            try
            {
                if (!ValidItem(item)) return null;
                return Load(item, null).items.FirstOrDefault(i => i.slot == item.slot)?.fit;
            }
            catch { return null; }
        }

        public static Oddment Item(string collection, string slot, string title = null) => new Oddment
        {
            id = "collection." + collection + "." + slot.ToLowerInvariant(),
            slot = slot, recipe = Recipe, castAsset = collection, title = title ?? slot
        };

        /// <summary>The wear router's one translation of a purchase: the SAME package,
        /// the target slot's authored entry. A bare source cannot validate for a
        /// non-hat slot, so without this a claimed non-hat purchase could never
        /// Express at all. Value-only - the package is never copied.</summary>
        public static Oddment Piece(Oddment source, CollectionItem entry)
        {
            if (!ValidItem(source)) throw new InvalidDataException("Collection piece source invalid");
            if (entry.slot == source.slot) return source;
            var piece = Item(source.castAsset, entry.slot, entry.title);
            piece.contentPackage = source.contentPackage; piece.collection = source.collection;
            return piece;
        }

        public static void Forget(string id)
        { // the live layer's just-saved asset must not leave the director on stale parts
            cache.Remove(id);
            AuthoringRevision++;
        }

        public static CollectionData Load(Oddment item, ContentCache content = null)
        {
            if (!ValidItem(item)) throw new InvalidDataException("Collection item invalid");
            if (item.contentPackage != null) return LoadDownloaded(item, content);
            return Load(item.castAsset);
        }

        public static CollectionData Load(string id)
        {
            if (cache.TryGetValue(id, out var data)) return data;
            data = Parse(File.ReadAllText(Path.Combine(DirectoryFor(id), "collection.json")));
            if (data.id != id) throw new InvalidDataException("Collection id does not match requested asset");
            cache[id] = data; return data;
        }

        internal static IDisposable BeginReadSnapshot() => new DownloadReadScope();
        static CollectionData ReadDownloadedUncached(ContentCache content, ContentPackage package, out int bytes)
        {
            // on a hit the fingerprint is the only content read
            var manifest = JsonUtility.ToJson(package); string fingerprint;
            using (Hitches.Measure("CollectionAsset.ReadDownloaded.fingerprint"))
                fingerprint = content.ProtectedFingerprint(package, "collection.json");
            lock (verifiedDocuments)
            {
                var node = verifiedDocuments.First;
                while (node != null && !(ReferenceEquals(node.Value.content, content)
                    && node.Value.revision == content.Revision && node.Value.manifest == manifest
                    && node.Value.fingerprint == fingerprint)) node = node.Next;
                if (node != null)
                {
                    var hit = node.Value; verifiedDocuments.Remove(node); verifiedDocuments.AddFirst(hit);
                    bytes = hit.bytes; return hit.data;
                }
            }
            byte[] payload;
            using (Hitches.Measure("CollectionAsset.ReadDownloaded.memoryRead"))
                payload = content.ReadVerified(package, "collection.json", out fingerprint);
            bytes = payload.Length;
            CollectionData data;
            using (Hitches.Measure("CollectionAsset.ReadDownloaded.parse"))
                data = Parse(Encoding.UTF8.GetString(payload));
            lock (verifiedDocuments)
            {
                while (verifiedDocuments.Count >= ReadSnapshotCapacity || verifiedDocumentBytes + bytes > ReadSnapshotByteBudget)
                { verifiedDocumentBytes -= verifiedDocuments.Last.Value.bytes; verifiedDocuments.RemoveLast(); }
                verifiedDocuments.AddFirst(new VerifiedDocument
                { content = content, revision = content.Revision, manifest = manifest, fingerprint = fingerprint, bytes = bytes, data = data });
                verifiedDocumentBytes += bytes;
            }
            return data;
        }
        public static CollectionData LoadDownloaded(Oddment item, ContentCache content = null)
        {
            if (!ValidItem(item) || item.contentPackage == null || !IsFormat(item.contentPackage.format))
                throw new InvalidDataException("Downloaded collection item invalid");
            content = content ?? ContentCache.Shared;
            var data = activeDownloadReads != null
                ? activeDownloadReads.Read(content, item.contentPackage) : ReadDownloadedUncached(content, item.contentPackage, out _);
            if (data.id != item.castAsset || data.format != item.contentPackage.format
                || !data.items.Any(i => i.slot == item.slot))
                throw new InvalidDataException("Downloaded collection does not match signed package");
            return data;
        }

        public static GameObject BuildDownloaded(Oddment item, Transform region, ContentCache content = null)
        {
            content = content ?? ContentCache.Shared;
            var data = LoadDownloaded(item, content);
            var entry = data.items.Single(i => i.slot == item.slot);
            return Build(entry, region, (name, owned) =>
            {
                var bytes = content.ReadVerified(item.contentPackage, name);
                SyrinorAsset.ValidateTexture(bytes);
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, false);
                owned.Add(tex);
                if (!ImageConversion.LoadImage(tex, bytes) || tex.width > 4096 || tex.height > 4096)
                    throw new InvalidDataException("Downloaded collection texture invalid");
                return tex;
            });
        }

        static bool Finite(float[] a, int n, float max) =>
            a != null && a.Length == n && a.All(v => !float.IsNaN(v) && !float.IsInfinity(v) && Mathf.Abs(v) <= max);
        static bool ContentId(string value) =>
            !string.IsNullOrEmpty(value) && value.Length <= 40 && value.All(c =>
                c < 128 && (char.IsLetterOrDigit(c) || c == '-' || c == '_'));

        /// <summary>Validate the physical contract and local hierarchy.</summary>
        public static CollectionData Parse(string json)
        {
            if (json == null || json.Length > 16 * 1024 * 1024) throw new InvalidDataException("Collection manifest too large");
            return Validate(JsonUtility.FromJson<CollectionData>(json));
        }

        internal static CollectionData Validate(CollectionData data)
        {
            if (data == null || (data.format != Format && data.format != WearingFormat && data.format != PhysicalFormat
                && data.format != TrailFormat)
                || !SyrinorAsset.SafeId(data.id) || data.items == null || data.items.Length < 1 || data.items.Length > 8)
                throw new InvalidDataException("Collection header invalid");
            if (data.items.Select(i => i == null ? null : i.slot).Distinct().Count() != data.items.Length
                || data.items.Any(i => !Slots.Contains(i.slot)))
                throw new InvalidDataException("Collection chosen sites invalid");
            if (!string.IsNullOrEmpty(data.wearingMode)
                && data.wearingMode != ReviewData.Edge && data.wearingMode != ReviewData.Danger)
                throw new InvalidDataException("Collection review lens invalid");
            if (data.wearingMode == ReviewData.Edge && !data.items.Any(i => i.slot == "eye"))
                throw new InvalidDataException("Collection edge lens needs a trail entry");
            WardrobeFitStandards.Validate(data);
            if (data.format != WearingFormat && data.format != TrailFormat)
            { // v1/v2 do not know a whole-outfit or machine-decided contract
                if (!string.IsNullOrEmpty(data.wearingMode) || data.items.Any(i =>
                    (i.excludedOutfits?.Length ?? 0) > 0 || (i.components ?? Array.Empty<CollectionComponent>())
                        .Any(c => c != null && (!string.IsNullOrEmpty(c.wearing) || (c.wearable?.secured ?? false)))))
                    throw new InvalidDataException("Collection format predates wearing semantics");
            }
            int budgetV = 0, budgetIx = 0;
            foreach (var i in data.items)
            {
                if (i.slot == "trail")
                { // a lift's whole body is its own validator - shared here, in front of the generic walk
                    if (data.format != TrailFormat) throw new InvalidDataException("Trail item requires v4 particle format");
                    CollectionTrail.Validate(i, ref budgetV, ref budgetIx); i.fit = null; continue;
                }
                if (i.trail?.emitters != null && i.trail.emitters.Length > 0)
                    throw new InvalidDataException("Trail emitters apply only to a trail slot");
                if (i.excludedOutfits != null && (i.excludedOutfits.Length > 64
                        || i.excludedOutfits.Any(id => string.IsNullOrEmpty(id) || id.Length > 160)))
                    throw new InvalidDataException("Collection outfit exclusion invalid");
                int max = data.format == Format ? 24 : 64;
                if (i.components == null || i.components.Length < 1 || i.components.Length > max)
                    throw new InvalidDataException("Collection item component set is invalid: " + i.slot);
                if (i.limbs != null)
                {
                    if (i.limbs.Length > 4) throw new InvalidDataException("Collection item limb set is too large");
                    foreach (var limb in i.limbs)
                        if (limb == null || !Finite(limb.position, 3, 5f) || !Finite(limb.rotation, 3, 360f)
                            || !Finite(limb.scale, 3, 20f) || !Finite(limb.restEnd, 3, 5f)
                            || !(limb.restLength >= 0f) || !(limb.restLength < 5f))
                            throw new InvalidDataException("Collection item limb rig is invalid");
                }
                var ids = new HashSet<string>(); int parts = 0;
                bool physical = data.format != Format;
                foreach (var c in i.components)
                {
                    if (c != null)
                    {
                        // A torn manifest can leave present string keys as JSON null and
                        // absent optional objects as Unity nulls. Strict component pairs
                        // then reject the item while preserving every local segment.
                        if (string.IsNullOrEmpty(c.parent)) c.parent = null;
                        if (string.IsNullOrEmpty(c.role)) c.role = null;
                        if (string.IsNullOrEmpty(c.anchor)) c.anchor = null;
                        if (c.motion != null && string.IsNullOrEmpty(c.motion.kind) && string.IsNullOrEmpty(c.motion.movement)) c.motion = null;
                        if (c.wearable != null && string.IsNullOrEmpty(c.wearable.kind) && c.wearable.version <= 1
                            && (c.wearable.path == null || c.wearable.path.Length == 0)
                            && (c.wearable.shoulderPins == null || c.wearable.shoulderPins.Length == 0)) c.wearable = null;
                        if (c.binding != null && string.IsNullOrEmpty(c.binding.motion) && string.IsNullOrEmpty(c.binding.rigidTip)
                            && (c.binding.path == null || c.binding.path.Length == 0)
                            && (c.binding.sectionRadii == null || c.binding.sectionRadii.Length == 0)) c.binding = null;
                    }
                    // Hierarchy is a tree rooted at the slot anchor; a child may only
                    // reference an earlier component, so cycles are impossible.
                    if (c == null || !ContentId(c.id) || !ids.Add(c.id)
                        || !Anchors.Contains(c.anchor ?? "head")
                        || (c.parent != null && (c.parent == c.id || !ids.Contains(c.parent))))
                        throw new InvalidDataException("Collection hierarchy invalid: " + i.slot);
                    if (!Finite(c.position, 3, 5f) || !Finite(c.rotation, 3, 360f) || !Finite(c.scale, 3, 20f)
                        || c.scale.Any(s => s <= 0f))
                        throw new InvalidDataException("Collection transform invalid: " + c.id);
                    if (c.parts == null || (parts += c.parts.Length) > 64)
                        throw new InvalidDataException("Collection item has invalid parts: " + i.slot);
                    foreach (var p in c.parts) SyrinorAsset.ValidatePart(p, ref budgetV, ref budgetIx);
                    if (c.motion != null && !c.motion.Valid)
                    {
                        if (physical)
                            throw new InvalidDataException("Collection motion invalid: " + c.id);
                        c.motion = null;
                    }
                }
                if (WearablePackage.Present(i) && data.format == Format)
                    throw new InvalidDataException("Collection wearable package requires a physical format");
                WearablePackage.Validate(i, data.format == TrailFormat);
                WearableTemplate.ValidatePackage(i);
                if (i.fit != null)
                {
                    if (string.IsNullOrEmpty(i.fit.id) || !i.fit.Valid)
                        i.fit = null; // an invalid signed fit measures as absent
                }
            }
            return data;
        }

        public static GameObject Build(Oddment item, Transform region, ContentCache content = null)
        {
            if (!ValidItem(item)) throw new InvalidDataException("Collection item invalid");
            if (item.contentPackage != null) return BuildDownloaded(item, region, content);
            var data = Load(item.castAsset);
            var entry = data.items.FirstOrDefault(i => i.slot == item.slot)
                        ?? throw new InvalidDataException("Collection has no item for slot " + item.slot);
            return Build(entry, region, SyrinorAsset.DirectoryTextures(DirectoryFor(item.castAsset)));
        }

        /// <summary>Build one item's COMPONENT HIERARCHY under region. O(components),
        /// independent of the item count: the mesh, ASTC texture and shader parse
        /// happen on first sight and are shared after.
        /// loadTexture(name, owned): a live-ledger texture must be created and
        /// appended to owned - that list is the retire path.</summary>
        public static GameObject Build(CollectionItem entry, Transform region, Func<string, List<UnityEngine.Object>, Texture2D> loadTexture)
        {
            if (entry.slot == "trail") return CollectionTrail.Build(entry, region);
            var root = new GameObject("CollectionItem"); root.transform.SetParent(region, false);
            var resources = root.AddComponent<SyrinorResources>();
            try
            {
                var sockets = new Dictionary<string, Transform> { { "head", root.transform } };
                foreach (var limb in entry.limbs ?? Array.Empty<CollectionLimb>())
                {
                    string socket = limb.foot
                        ? (limb.right ? "right_foot" : "left_foot")
                        : (limb.right ? "right_hand" : "left_hand");
                    var tr = new GameObject(socket).transform;
                    tr.SetParent(root.transform, false); Apply(tr, limb.position, limb.rotation, limb.scale);
                    var drag = tr.gameObject.AddComponent<CosmeticPoseLimb>();
                    drag.right = limb.right; drag.foot = limb.foot;
                    drag.restEnd = new Vector3(limb.restEnd[0], limb.restEnd[1], limb.restEnd[2]);
                    drag.restLength = limb.restLength;
                    sockets[limb.foot ? (limb.right ? "right_ankle" : "left_ankle") : (limb.right ? "right_wrist" : "left_wrist")] = tr;
                }
                var made = new Dictionary<string, Transform>();
                foreach (var c in entry.components)
                {
                    Transform parent;
                    if (c.parent == null)
                    {
                        if (!sockets.TryGetValue(c.anchor ?? "head", out var anchor))
                            throw new InvalidDataException("Collection references an unrecorded socket: " + c.anchor);
                        parent = anchor;
                    }
                    else parent = made[c.parent];
                    var node = new GameObject(c.role == "wear_end" ? "wear_end" : "collection." + c.id + "." + (c.label ?? c.id));
                    node.transform.SetParent(parent, false);
                    Apply(node.transform, c.position, c.rotation, c.scale);
                    made[c.id] = node.transform;
                    if (c.contactDecoration) node.AddComponent<WearableContactDecoration>();
                    // Each artist object has its OWN texture slots and material
                    // state; the read-only mesh bundle is the only resource shared.
                    foreach (var part in c.parts)
                    {
                        string cloth = part.name == "wear_end" || part.name == "live_wear"
                            ? part.name
                            : (part.cloth == null || !ClothClasses.TryGetValue(part.cloth, out var value)) ? "CastCollection" : value;
                        SyrinorAsset.BuildSurface(part, node.transform, cloth, resources, loadTexture);
                    }
                    if (c.motion != null) Apply(node, c.motion);
                }
                WearablePackage.Apply(entry, made);
                foreach (var c in entry.components.Where(c => !string.IsNullOrEmpty(c.wearing)))
                    WearableTemplate.Declare(made[c.id], WearableTemplate.ParseKind(c.wearing), c.wearingReason);
                foreach (var limb in root.GetComponentsInChildren<CosmeticPoseLimb>())
                {
                    if (!limb.foot && !limb.GetComponentsInChildren<Transform>().Any(t => t.name == "wear_end"))
                    {
                        var endpoint = new GameObject("wear_end").transform;
                        endpoint.SetParent(limb.transform, false);
                        endpoint.position = root.transform.TransformPoint(limb.restEnd);
                    }
                }
                ShapeKit.Layer(root, 2); // actor light
                return root;
            }
            catch
            {
                if (Application.isPlaying) UnityEngine.Object.Destroy(root);
                else UnityEngine.Object.DestroyImmediate(root);
                throw;
            }
        }

        static void Apply(Transform t, float[] p, float[] r, float[] s)
        {
            t.localPosition = new Vector3(p[0], p[1], p[2]);
            t.localRotation = Quaternion.Euler(r[0], r[1], r[2]);
            t.localScale = new Vector3(s[0], s[1], s[2]);
        }

        static void Apply(GameObject go, CollectionMotion m)
        {
            switch (m.kind)
            {
                case "keyframes":
                    go.AddComponent<SyrinorKeyframeMotion>().motion = m.keyframes;
                    break;
                case "art_study":
                    var study = go.AddComponent<ArtStudyMotion>();
                    study.movement = (ArtStudyMotion.Movement)Enum.Parse(typeof(ArtStudyMotion.Movement), m.movement);
                    study.phase = m.phase;
                    break;
                case "oddment":
                    var oddment = go.AddComponent<OddmentMotion>();
                    oddment.kind = (OddmentMotion.Kind)Enum.Parse(typeof(OddmentMotion.Kind), m.movement);
                    oddment.amplitude = m.amplitude; oddment.speed = m.speed; oddment.phase = m.phase;
                    break;
                case "spin":
                    var spin = go.AddComponent<CosmeticSecondaryMotion>();
                    spin.kind = (CosmeticSecondaryMotion.Kind)Enum.Parse(typeof(CosmeticSecondaryMotion.Kind), m.movement);
                    spin.axis = new Vector3(m.axis[0], m.axis[1], m.axis[2]);
                    spin.degreesPerSecond = m.degreesPerSecond;
                    spin.response = m.response;
                    break;
                case "liquid_globe":
                    var globe = go.AddComponent<CosmeticGravityGlobe>();
                    globe.radius = m.radius;
                    globe.liquidColor = new Color(m.liquidColor[0], m.liquidColor[1], m.liquidColor[2], m.liquidColor[3]);
                    globe.bubbleCount = m.bubbleCount;
                    break;
                default: SyrinorMotion.Attach(go, m.field); break;
            }
        }
    }
}
