/*
 * Builds and maintains one wizard's visible body from a list of Oddment items. SetLook drops null
 * entries and keys the request, asks a CollectionDelivery to prepare its assets, and then either
 * builds at once or finishes in an async continuation that a selection counter guards against
 * stale results. BuildLook replaces every part except a reused Body part, adds one part per
 * garment region in a fixed order, then charms and an implement socket, installs physical
 * wearables, seats outer gear clear of the body, and rebinds limbs, hands, eyes, materials and
 * lighting. A look requested while the body is inactive waits in pendingLook until OnEnable
 * replays it. Posing, face animation, foot grounding and replay capture then work on the limbs,
 * eyes and foot contacts cached by the last build.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Torrinex
{
    /// <summary>Clothes one wizard's presentation body from the held look.</summary>
    public sealed class ReferenceWardrobe : MonoBehaviour
    {
        public const string ScarfEnd = "Scarf front end";
        private Transform presentation;
        Transform castingHand;
        Transform offeringHand;
        /// <summary>Root that holds every composed part of the body.</summary>
        public Transform Presentation { get => presentation; private set => presentation = value; }
        /// <summary>Hand marker that carries an implement.</summary>
        public Transform CastingHand { get => castingHand; private set => castingHand = value; }
        /// <summary>Hand marker of the other arm.</summary>
        public Transform OfferingHand { get => offeringHand; private set => offeringHand = value; }
        /// <summary>True once the body assets can be loaded.</summary>
        public static bool AssetsReady => Resources.Load<GameObject>(CosmeticRegions.ReadinessAsset) != null;
        /// <summary>
        /// Starts empty so EquippedIds is never null before the first build; BuildLook replaces it
        /// with the ids of the resolved look.
        /// </summary>
        private string[] equippedIds = Array.Empty<string>();
        /// <summary>Catalog ids of the composed look.</summary>
        public string[] EquippedIds { get => equippedIds; private set => equippedIds = value; }
        /// <summary>Catalog id of the worn outfit, or the default robes when none is worn.</summary>
        public string OutfitId => current.LastOrDefault(i => i.slot == CosmeticSlots.Outfit)?.id ?? OddmentCatalog.DefaultRobes;
        /// <summary>True when the composed look carries an implement.</summary>
        public bool HasImplement { get; private set; }
        /// <summary>Physical contact surfaces for the current wearable graph.</summary>
        public WearableSurfaces Surfaces { get; private set; }
        /// <summary>Sole contact for one side of the body.</summary>
        public FootGroundContact FootContact(bool right)
        {
            // Returns the first contact whose limb is on the requested side; null when no foot
            // limb exists on that side, including before the first build fills footContacts.
            foreach (var contact in footContacts)
                if (contact.Key.right == right) return contact.Value;
            return null;
        }
        /// <summary>Shifts both feet so the soles rest on one surface.</summary>
        public void GroundFeet(Vector3 support, Vector3 normal)
        {
            // The left sole is the reference and the right is used only when there is no left one;
            // nothing moves when there is no contact or the surface query fails.
            var contact = FootContact(false) ?? FootContact(true);
            if (contact == null || !contact.Surface(support, normal, out var point)) return;
            // The shift is the component of the gap between the support point and the sole point
            // along the normal, so sliding along the surface does not move the feet.
            var shift = normal * Vector3.Dot(support - point, normal);
            foreach (var foot in footContacts)
            {
                // Both feet get the same shift, which keeps their spacing and relative height
                // unchanged.
                foot.Key.transform.position -= shift;
                // Re-solves the leg after its foot moved, so the leg stays attached to the
                // relocated foot.
                foot.Key.PoseLeg();
            }
        }
        /// <summary>Samples both soles and reports which sides changed.</summary>
        public int SampleFootContacts(Vector3 normal, bool allow, bool reset)
        {
            // Bit mask: 1 when the left sole changed, 2 when the right did; both changing returns
            // 3 and no change returns 0.
            var changed = 0;
            foreach (var contact in footContacts)
                if (contact.Value.Sample(normal, allow, reset)) changed |= contact.Key.right ? 2 : 1;
            return changed;
        }
        /// <summary>
        /// Every top-level object BuildLook composed under the presentation root, in build order; a
        /// rebuild destroys all of them except the Body part, which it reuses.
        /// </summary>
        private readonly List<GameObject> parts = new();
        /// <summary>
        /// For each outer socket, the displacement HangOutsideBody last added, so it can be undone
        /// before the socket is measured again.
        /// </summary>
        private readonly Dictionary<Transform, Vector3> attachmentFitOffsets = new();
        /// <summary>
        /// Pose limbs found under the presentation root by the last build or rebind; footPositions
        /// and footRotations share its indices.
        /// </summary>
        private CosmeticPoseLimb[] limbs = Array.Empty<CosmeticPoseLimb>();
        /// <summary>Monotonic look-selection identity for asynchronous approval.</summary>
        public int LookRevision => lookSelection;
        /// <summary>Set only after every part of the selected look has finished installing.</summary>
        public bool LookReady { get; private set; }
        /// <summary>True when the selected look cannot be installed and no superseding selection exists.</summary>
        public bool LookFailed { get; private set; }
        /// <summary>
        /// One ground contact for each foot limb, rebuilt by CacheFootPlacement whenever limbs are
        /// rebound.
        /// </summary>
        private readonly Dictionary<CosmeticPoseLimb, FootGroundContact> footContacts = new();
        /// <summary>
        /// Part of SelectionKey, so toggling it makes a later SetLook with the same items rebuild
        /// instead of returning early.
        /// </summary>
        private bool layerContactsEnabled = true;
        /// <summary>False while a free layer is mid-drag and must never be cloth contact geometry.</summary>
        internal bool LayerContactsEnabled
        {
            get => layerContactsEnabled;
            set => layerContactsEnabled = value;
        }
        /// <summary>
        /// Incremented by each SetLook that gets past its early return; CompleteLook compares its
        /// captured copy with this to discard results of superseded selections.
        /// </summary>
        int lookSelection;
        /// <summary>
        /// Key of the most recently accepted selection, compared by SetLook to skip identical
        /// requests.
        /// </summary>
        string appliedLookKey;
        private const float CharmGap = 0.02f;
        private const float CharmSway = 0.02f;
        /// <summary>Fixed marks for charms on the chest.</summary>
        public static Vector3 CharmAnchor(int place) => place == 1
            ? new Vector3(-0.16f, 0.73f, 0.36f)
            : place == 2
                ? new Vector3(0f, 0.7f, 0.4f)
                : new Vector3(0.16f, 0.73f, 0.36f);
        /// <summary>
        /// Expression inputs stored by Expression, already clamped, and read by AnimateFace.
        /// </summary>
        private Vector2 gaze;
        private float effort;
        private float delight;
        private float glare;
        /// <summary>
        /// Eye transforms found under the Body part; the next three arrays share its indices.
        /// </summary>
        Transform[] eyes = Array.Empty<Transform>();
        /// <summary>
        /// Rest scale and position of each eye, captured right after a build so animation always
        /// offsets from the authored pose and never accumulates.
        /// </summary>
        Vector3[] eyeScales = Array.Empty<Vector3>();
        Vector3[] eyePositions = Array.Empty<Vector3>();
        /// <summary>
        /// Sized to eyes by ApplyCharacterFace; loops still check its length because it is filled
        /// later than eyes.
        /// </summary>
        WizardEyeShape[] eyeShapes = Array.Empty<WizardEyeShape>();
        /// <summary>
        /// Rest placement of every limb, feet and hands alike, in presentation space, used by
        /// PlantShowcaseFeet.
        /// </summary>
        Vector3[] footPositions = Array.Empty<Vector3>();
        Quaternion[] footRotations = Array.Empty<Quaternion>();
        /// <summary>
        /// Restyled copies keyed by source material and region name; this body owns them,
        /// SetPresentationKey updates all of them, and OnDestroy destroys them.
        /// </summary>
        private readonly Dictionary<(Material material, string plane), Material> defaultCelMaterials = new();
        /// <summary>
        /// Cached head and headwear transforms, looked up again whenever their parent is no longer
        /// the presentation root, which is the case after a rebuild.
        /// </summary>
        Transform headPart;
        Transform headwearPart;
        /// <summary>
        /// True while an imported pose or replayed joints drive the limbs; CaptureReplayLimbs
        /// records nothing otherwise.
        /// </summary>
        bool importedPose;
        /// <summary>
        /// Resolved items of the composed look; OutfitId, CopyLook and the slot lookups in
        /// BuildLook read it.
        /// </summary>
        private readonly List<Oddment> current = new();
        /// <summary>
        /// Kept even before a body exists, because BuildLook reapplies it through SetPalette after
        /// every rebuild.
        /// </summary>
        private Color palette = WizardPalette.Indigo;
        /// <summary>This wizard's character; swapped live by SetSkin.</summary>
        WizardSkin skin = WizardSkin.Default;
        public WizardSkin Skin => skin;
        /// <summary>Head scale of the presentation body.</summary>
        public float HeadScale =>
            owner != null && owner.LegacyProportionsForReview ? 1f : 1.18f;
        /// <summary>World position of this body's face center.</summary>
        public Vector3 FaceCenter => headPart.TransformPoint(HatFit.HeadCenter);
        /// <summary>
        /// A fixed dark face is used only when MonolithLook is on and the skin is the default; any
        /// other case uses the skin's color.
        /// </summary>
        private Color FaceColor =>
            MonolithLook.Enabled && skin.IsDefault ? new Color(0.035f, 0.045f, 0.065f) : skin.Color;
        /// <summary>Garment regions in build order.</summary>
        private static readonly string[] Regions = { CosmeticRegions.Torso, CosmeticRegions.Body, CosmeticRegions.HeadWear, CosmeticRegions.ScarfEnd, CosmeticRegions.Hands };
        /// <summary>
        /// Negative until AnimateFace first runs and derives a per-instance phase.
        /// </summary>
        private float blinkOffset = -1f;
        /// <summary>
        /// May be null; every legacy review flag check guards against that, and a null owner
        /// selects the non-legacy behaviour.
        /// </summary>
        private WizardAppearance owner;
        /// <summary>
        /// Created once by ApplyCharacterFace and shared by every face, hand and eye renderer of
        /// this body; destroyed in OnDestroy.
        /// </summary>
        private Material velvetFace;
        private Material livingEyes;
        /// <summary>
        /// Remembered so each rebuild and refresh can reapply the same key light to newly created
        /// materials.
        /// </summary>
        private Light presentationKey;
        /// <summary>
        /// Set only by SetCourtyardPresentation; nothing here sets it back to false.
        /// </summary>
        private bool courtyardPresentation;
        /// <summary>
        /// Handle of the running RefreshSurfaces coroutine, or null; the pending flag below records
        /// whether a rebuild is still owed.
        /// </summary>
        private Coroutine surfaceRefresh;
        private bool surfaceRefreshPending;
        /// <summary>
        /// Non-null while a look waits for the presentation to become active; CopyLook, SetLook and
        /// ResumeVisiblePresentation all check it.
        /// </summary>
        private Oddment[] pendingLook;
        /// <summary>
        /// Created lazily by the first SetLook and disposed in OnDestroy.
        /// </summary>
        private CollectionDelivery delivery;

        /// <summary>The look currently composed on this body, or the one still waiting to be composed.</summary>
        internal Oddment[] CopyLook() => pendingLook == null ? current.ToArray() : (Oddment[])pendingLook.Clone();

        /// <summary>Swaps the character skin and recolors the face.</summary>
        public void SetSkin(WizardSkin value)
        {
            skin = value;
            // Before ApplyCharacterFace has created the face material there is nothing to recolor;
            // the material picks up FaceColor when it is created.
            if (velvetFace != null) velvetFace.SetColor(CharacterAppearance.ColorProperty, FaceColor);
        }

        /// <summary>Paintable materials are marked by their name prefix.</summary>
        private bool PaletteApplies(Renderer renderer) =>
            renderer.sharedMaterial.name.StartsWith(CharacterAppearance.PaintPrefix, StringComparison.Ordinal);

        /// <summary>Palette color for paintable renderers; others keep their material color.</summary>
        public Color BaseColor(Renderer renderer)
        {
            // The material's own color is read every time, and then replaced by the palette only
            // for renderers whose material carries the paint prefix.
            Color color = renderer.sharedMaterial.GetColor(CharacterAppearance.ColorProperty);
            return PaletteApplies(renderer) ? palette : color;
        }

        /// <summary>Applies the palette color to every paintable renderer.</summary>
        public void SetPalette(Color color)
        {
            // Stored before the null check so a palette chosen before the body exists is used by
            // the first build.
            palette = color;
            if (presentation == null) return;
            // One block is reused; reading the renderer's current block first keeps its other
            // renderer-wide overrides and replaces only the color.
            var properties = new MaterialPropertyBlock();
            foreach (var renderer in presentation.GetComponentsInChildren<Renderer>())
            {
                if (!PaletteApplies(renderer)) continue;
                renderer.GetPropertyBlock(properties);
                properties.SetColor(CharacterAppearance.ColorProperty, BaseColor(renderer));
                renderer.SetPropertyBlock(properties);
            }
        }

        /// <summary>Builds one wizard's presentation body under its owner.</summary>
        public void Initialize(WizardAppearance appearance, Transform parent, IEnumerable<Oddment> initialLook = null)
        {
            // The root must exist before SetLook, which reads its active state; a null initial
            // look becomes an empty one, which gives the base body.
            owner = appearance;
            presentation = new GameObject(CosmeticRegions.Presentation).transform;
            presentation.SetParent(parent, false);
            SetLook(initialLook ?? Array.Empty<Oddment>());
        }

        /// <summary>Loads one body asset; null when the model is missing.</summary>
        public static GameObject Asset(string model)
        {
            // A null or empty model name returns null without touching Resources.
            return string.IsNullOrEmpty(model) ? null : Resources.Load<GameObject>(CosmeticRegions.BodyPath + model);
        }

        /// <summary>Finds a garment's region. Classic robes remain available only for explicit presentation review.</summary>
        public static Transform RegionAsset(string model, string region, bool legacy = false)
        {
            // For robes and long robes outside legacy review, the scarf region comes from the
            // shared Outfit asset; once that asset loads, its lookup is returned even if the child
            // is absent, and only a missing asset falls through.
            if (!legacy && region == CosmeticRegions.ScarfEnd &&
                (model == OddmentCatalog.Robes || model == OddmentCatalog.LongRobes))
            {
                var outfit = Resources.Load<GameObject>(CosmeticRegions.Outfit);
                if (outfit != null) return outfit.transform.Find(region);
            }
            // Long robes borrow the plain robe source for every region except headwear.
            string source = model == OddmentCatalog.LongRobes && region != CosmeticRegions.HeadWear
                ? OddmentCatalog.Robes
                : model;
            // Outside legacy review a garment overlay is tried first; the final fallback loads the
            // body asset of the requested model, not of the substituted source.
            if (!legacy)
            {
                var overlay = Resources.Load<GameObject>(CosmeticRegions.Garment + source);
                var modern = overlay != null ? overlay.transform.Find(region) : null;
                if (modern != null) return modern;
            }
            return Asset(model)?.transform.Find(region);
        }

        /// <summary>Key of a look together with the settings that change how it is built.</summary>
        internal string SelectionKey(IEnumerable<Oddment> look) =>
            AppearanceIdentity.Key(look) + '\u0001' + HeadScale + '\u0001' + LayerContactsEnabled +
            '\u0001' + MonolithLook.Enabled;

        /// <summary>
        /// Applies the held look for presentation; this reads no network state.
        /// </summary>
        public void SetLook(IEnumerable<Oddment> look, bool forceRebuild = false)
        {
            // A null look counts as empty, and null entries are dropped before keying.
            var requested = (look ?? Array.Empty<Oddment>()).Where(i => i != null).ToArray();
            string key = SelectionKey(requested);
            // Returns early only when the same key is already fully built, has not failed and
            // nothing is waiting; forceRebuild always continues.
            if (!forceRebuild && LookReady && !LookFailed && pendingLook == null && appliedLookKey == key)
                return;

            // The asset read snapshot covers the whole selection, including a synchronous build.
            using (CollectionAsset.BeginReadSnapshot())
            {
            // The counter advances before the inactive check, so even a deferred request
            // invalidates any earlier async completion.
            int selected = ++lookSelection;
            LookReady = false;
            LookFailed = false;
            appliedLookKey = key;
            delivery ??= new CollectionDelivery(null);

            // An inactive body keeps the request until it becomes visible again.
            if (Application.isPlaying && !presentation.gameObject.activeInHierarchy)
            {
                // While inactive, the delivery gets an empty request and the look waits in
                // pendingLook; ResumeVisiblePresentation later calls SetLook again with it.
                delivery.Prepare(Array.Empty<Oddment>(), ContentPriority.EquippedSelf);
                pendingLook = requested;
                return;
            }
            pendingLook = null;

            var prepared = delivery.Prepare(requested, ContentPriority.EquippedSelf);
            // An already completed preparation builds in this call, so a cached look shows in the
            // same frame.
            if (prepared.IsCompleted)
            {
                if (prepared.GetAwaiter().GetResult())
                {
                    BuildLook(requested);
                    // BuildLook may defer again if the root went inactive; LookReady is true only
                    // when nothing is left waiting.
                    LookReady = pendingLook == null;
                }
                else
                {
                    // On failure the parts already shown stay in place.
                    LookFailed = true;
                    // Keep a usable body even if the requested items are unavailable.
                    if (parts.Count == 0) BuildLook(Array.Empty<Oddment>());
                }
                return;
            }

            // While the request loads, an empty body gets the base presentation.
            if (parts.Count == 0) BuildLook(Array.Empty<Oddment>());
            // Runs without being awaited; the continuation catches its own exceptions, and the
            // base body built above stays visible until it finishes.
            CompleteLook(prepared, requested, selected);
            }
        }

        /// <summary>Applies the look after every model request has completed.</summary>
        private async void CompleteLook(Task<bool> completion, Oddment[] requested, int selected)
        {
            // Any exception from preparation or from BuildLook is caught below, so nothing escapes
            // this async void method.
            try
            {
                bool ready = await completion;
                // Unity's overloaded null check detects a destroyed component, and a changed
                // counter means a newer SetLook superseded this one; either way the result is
                // dropped.
                if (this == null || selected != lookSelection) return;
                // A failed preparation marks the look failed but keeps the current parts.
                if (!ready) LookFailed = true;
                else
                {
                    BuildLook(requested);
                    LookReady = pendingLook == null;
                }
            }
            catch (Exception error)
            {
                // Failures of superseded or destroyed selections are ignored without logging.
                if (this != null && selected == lookSelection)
                {
                    LookFailed = true;
                    Debug.LogWarning("Wardrobe look failed: " + error.Message);
                }
            }
        }

        /// <summary>Composes an asset-ready look, then swaps it in without an empty frame.</summary>
        private void BuildLook(IEnumerable<Oddment> look)
        {
        using (CollectionAsset.BeginReadSnapshot())
        {
            // The resolved list, not the raw request, is what gets stored and built.
            var prepared = WardrobeSets.Resolve(look);
            // A root that became inactive defers the resolved look instead of building it.
            if (Application.isPlaying && !presentation.gameObject.activeInHierarchy)
            {
                pendingLook = prepared.ToArray();
                return;
            }
            pendingLook = null;

            using var hitch = Hitches.Measure("wear-income");
            // Parts are about to be replaced, so any queued contact rebuild is cancelled and its
            // pending flag cleared.
            if (surfaceRefresh != null)
            {
                StopCoroutine(surfaceRefresh);
                surfaceRefresh = null;
            }
            surfaceRefreshPending = false;
            // Headwear is checked before anything is torn down, so an unsupported placement throws
            // with the previous body intact; only empty, Brimmed and OverHair placements pass, and
            // OverHair also needs a non-blank reason.
            foreach (var headwear in prepared.Where(i => i.slot == CosmeticSlots.Headwear))
            {
                if (!string.IsNullOrEmpty(headwear.hatPlacement) &&
                    headwear.hatPlacement != OddmentCatalog.Brimmed &&
                    headwear.hatPlacement != OddmentCatalog.OverHair)
                    throw new InvalidOperationException("Headwear placement is not supported for item " + headwear.id);
                if (headwear.hatPlacement == OddmentCatalog.OverHair &&
                    string.IsNullOrWhiteSpace(headwear.hatPlacementReason))
                    throw new InvalidOperationException("Over-hair placement needs a presentation reason for item " + headwear.id);
            }
            // Contact surfaces are released now and recreated further down only when physical
            // wearables exist.
            if (Surfaces != null)
            {
                Surfaces.Release();
                Surfaces = null;
            }
            current.Clear();
            current.AddRange(prepared);
            EquippedIds = current.Select(i => i.id).ToArray();
            // The Body part is the only part kept across rebuilds; it is found by name among the
            // previous parts.
            var head = parts.FirstOrDefault(p => p != null && p.name == CosmeticRegions.Body);
            if (head != null)
            {
                // The reused body returns to its rest transform and a neutral head rotation before
                // anything is measured against it.
                head.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
                head.transform.localScale = Vector3.one;
                HeadRotation = Quaternion.identity;
                // A rebuild after the yaw was nudged would strand the new eyes off-axis.
                for (int i = 0; i < eyes.Length; i++)
                {
                    // Each eye goes back to the rest values captured at the last build, and its
                    // shape is sampled neutral.
                    eyes[i].localScale = eyeScales[i];
                    eyes[i].localPosition = eyePositions[i];
                    if (i < eyeShapes.Length) eyeShapes[i]?.Sample(0f, 0f, 0f, 0f);
                }
            }
            // Non-body parts are deactivated and detached before destruction because Destroy in
            // play mode only takes effect at the end of the frame, and the Find calls below would
            // otherwise still find them.
            foreach (var p in parts)
            {
                if (p == null || p == head) continue;
                p.SetActive(false);
                p.transform.SetParent(null, false);
                // Outside play mode Destroy is not allowed, so objects are destroyed immediately.
                if (Application.isPlaying) Destroy(p);
                else DestroyImmediate(p);
            }
            parts.Clear();
            // An attachment displaced by the previous fit must not compound
            // its correction when the body is measured again.
            attachmentFitOffsets.Clear();

            // The last outfit item is the torso layer and the fallback garment for regions with no
            // item of their own.
            var layer = current.LastOrDefault(i => i.slot == CosmeticSlots.Outfit);
            // Becomes true only when the torso uses robes or long robes; it decides the TailTip
            // visibility below.
            bool legacyRobe = false;
            foreach (string region in Regions)
                if (region == CosmeticRegions.Body && head != null)
                    parts.Add(head);
                else
                {
                    // Maps each region to the item slot it draws from; Torso and Body look up the
                    // empty slot, and Hands draws from Mount.
                    string wanted = region == CosmeticRegions.HeadWear
                        ? CosmeticSlots.Headwear
                        : region == CosmeticRegions.ScarfEnd
                            ? CosmeticSlots.Scarf
                            : region == CosmeticRegions.Hands
                                ? CosmeticSlots.Mount
                                : string.Empty;
                    // LastOrDefault means the later item wins when several share a slot.
                    var piece = current.LastOrDefault(i => i.slot == wanted);
                    // A layered-scarf recipe builds its own object and skips the asset path.
                    if (region == CosmeticRegions.ScarfEnd && piece?.recipe == OddmentCatalog.LayeredScarf)
                    {
                        var scarf = SlinkyCatScarf.Build(piece, presentation);
                        scarf.name = region;
                        parts.Add(scarf);
                        continue;
                    }
                    // Renderable flame headwear gets an empty holder placed like the robe's
                    // headwear; if building fails, the robe headwear model is put inside instead.
                    if (region == CosmeticRegions.HeadWear && SyrinorAsset.Renders(piece))
                    {
                        var model = Asset(OddmentCatalog.Robes)?.transform.Find(region);
                        var flame = new GameObject(region);
                        flame.transform.SetParent(presentation, false);
                        if (model != null)
                        {
                            flame.transform.SetLocalPositionAndRotation(model.localPosition, model.localRotation);
                            flame.transform.localScale = model.localScale;
                        }
                        try { SyrinorAsset.Build(piece, flame.transform); }
                        catch (Exception error) { Debug.LogWarning("Flame asset failed: " + error.Message); if (model != null) Instantiate(model.gameObject, flame.transform, false); }
                        Torrinex.ShopFit.Apply(flame, piece);
                        parts.Add(flame);
                        continue;
                    }
                    // The torso uses the outfit layer, and other regions except Body use their own
                    // item, but only when the collection can render it.
                    var collected = region == CosmeticRegions.Torso
                        ? CollectionAsset.Renders(layer) ? layer : null
                        : region != CosmeticRegions.Body && CollectionAsset.Renders(piece) ? piece : null;
                    if (collected != null)
                    {
                        var model = Asset(OddmentCatalog.Robes)?.transform.Find(region);
                        var piecePart = new GameObject(region);
                        piecePart.transform.SetParent(presentation, false);
                        if (model != null)
                        {
                            piecePart.transform.SetLocalPositionAndRotation(model.localPosition, model.localRotation);
                            piecePart.transform.localScale = model.localScale;
                        }
                        // A collection build failure is logged and the robe region model is used
                        // instead, so the region is never missing.
                        try { CollectionAsset.Build(collected, piecePart.transform, null); }
                        catch (Exception error) { Debug.LogWarning("Collection asset failed: " + error.Message); if (model != null) Instantiate(model.gameObject, piecePart.transform, false); }
                        Torrinex.ShopFit.Apply(piecePart, collected);
                        // A collection-specific fit, when present, is applied on top of the item's
                        // shop fit.
                        var collectionFit = CollectionAsset.FitFor(collected);
                        if (collectionFit != null) Torrinex.ShopFit.Apply(piecePart.transform, collectionFit);
                        parts.Add(piecePart);
                        continue;
                    }
                    // The Body region always uses the default body; the others use their item's
                    // model, then the outfit layer's, then robes.
                    string model2 = region == CosmeticRegions.Body
                        ? OddmentCatalog.BodyDefault
                        : (piece ?? layer)?.model ?? OddmentCatalog.Robes;
                    var garment = piece ?? layer;
                    var asset = RegionAsset(model2, region,
                        owner != null && owner.LegacyGarmentsForReview);
                    // When the chosen asset is missing, the region falls back to the default model
                    // and no garment fit is applied.
                    if (asset == null)
                    {
                        garment = null;
                        model2 = region == CosmeticRegions.Body
                            ? OddmentCatalog.BodyDefault
                            : OddmentCatalog.Robes;
                        asset = RegionAsset(model2, region,
                            owner != null && owner.LegacyGarmentsForReview);
                    }
                    // If even the default asset is missing the build throws; on the async path
                    // CompleteLook catches this and marks the look failed.
                    if (asset == null) throw new InvalidOperationException("Cosmetic model asset is not ready for " + region + ".");
                    var part = UnityEngine.Object.Instantiate(asset.gameObject, presentation, false);
                    part.name = region;
                    // Robes and long robes get the default garment style; other models keep
                    // non-cel materials unless MonolithLook restyles them.
                    ApplyGarmentStyle(part, model2 == OddmentCatalog.Robes || model2 == OddmentCatalog.LongRobes);
                    // In play mode a robe scarf region is fitted to the collar and declared as the
                    // standard scarf, both scaled by HeadScale.
                    if (Application.isPlaying && region == CosmeticRegions.ScarfEnd &&
                        (model2 == OddmentCatalog.Robes || model2 == OddmentCatalog.LongRobes))
                    {
                        WizardCollarFit.Apply(part.transform, HeadScale);
                        StandardScarf.Declare(part.transform, HeadScale);
                    }
                    if (region == CosmeticRegions.Torso)
                        legacyRobe = model2 == OddmentCatalog.Robes ||
                            model2 == OddmentCatalog.LongRobes;
                    foreach (var animation in part.GetComponentsInChildren<Animator>())
                    {
                        // Animators inside parts must not move the part's root and keep running
                        // when game time is scaled.
                        animation.applyRootMotion = false;
                        animation.updateMode = AnimatorUpdateMode.UnscaledTime;
                    }
                    // The body gets no shop fit; every other region is fitted to its garment,
                    // which is null after a fallback.
                    if (region != CosmeticRegions.Body) Torrinex.ShopFit.Apply(part, garment);
                    TintVariant(part, piece ?? layer);
                    parts.Add(part);
                }
            // Counts charms only; necklaces always use ordinal 0.
            int oddments = 0;
            foreach (var item in current.Where(i => i.slot == CosmeticSlots.Necklace || i.slot == CosmeticSlots.Charm))
            {
                // Three charms get ordinals 0, 1 and 2, so CharmAnchor places them right (x 0.16),
                // left (x -0.16) and centre; a fourth, with ordinal 3, shares the first position.
                // Names get a Paired suffix with 2 and 3 for the second and third.
                int ordinal = item.slot == CosmeticSlots.Charm ? oddments++ : 0;
                var mark = new GameObject(item.slot + CosmeticRegions.Charm + (ordinal == 0 ? string.Empty : CosmeticRegions.Paired + (ordinal + 1))).transform;
                mark.SetParent(presentation, false);
                // The necklace always uses one fixed chest mark.
                mark.localPosition = item.slot == CosmeticSlots.Necklace
                    ? new Vector3(0.19f, 1.02f, -0.29f)
                    : CharmAnchor(ordinal);
                OddmentVisual.Build(item, mark);
                Torrinex.ShopFit.Apply(mark.gameObject, item);
                parts.Add(mark.gameObject);
                // Outside play mode charms are seated right away; in play mode InstallWearables
                // seats the parts whose names mark them as outer attachments.
                if (!Application.isPlaying) HangOutsideBody(mark);
            }
            // Tail tips stay active only with a robe torso, checked on every child including
            // inactive ones.
            foreach (var part in parts)
                foreach (var region in part.GetComponentsInChildren<Transform>(true))
                    if (region.name == CosmeticRegions.TailTip)
                        region.gameObject.SetActive(legacyRobe);
            // Resets the head and refreshes the cached head and headwear transforms for the new
            // parts.
            PoseHead(Quaternion.identity);
            bool hangerInstalled;
            // A null using resource is legal in C# and disposes nothing, so the fit pose applies
            // only in play mode.
            using (Application.isPlaying ? new WearableFitPose(this) : null)
            {
                if (Application.isPlaying)
                {
                    // Limbs are articulated inside the fit pose so wearables measure against
                    // articulated joints.
                    if (owner == null || !owner.LegacyMotionForReview)
                        foreach (var l in presentation.GetComponentsInChildren<CosmeticPoseLimb>())
                            l.Articulate(owner == null || !owner.LegacyConnectionsForReview);
                    // The ScarfEnd part always exists because every region branch above adds a
                    // part with its region name.
                    var arc = presentation.Find(CosmeticRegions.ScarfEnd);
                    bool scarfApplied =
                        arc.GetComponentInChildren<WearableRecipe>() != null ||
                        arc.GetComponentInChildren<WearableCurveItem>() != null;
                    // Without a physical scarf component the collar is fitted procedurally.
                    if (!scarfApplied) WizardCollarFit.Apply(arc, HeadScale);
                    // Only create the contact layer when the avatar has physical wearables.
                    if (HasPhysicalWearables()) Surfaces = WearableSurfaces.Create(presentation);
                }
                // True only when a scarf was installed physically; outside play mode it is always
                // false.
                hangerInstalled = InstallWearables();
            }
            // Without a physical scarf the collar fit runs once more after the fit pose has ended.
            if (!hangerInstalled) WizardCollarFit.Apply(presentation.Find(CosmeticRegions.ScarfEnd), HeadScale);
            // Only when no physical scarf was installed, every active loose attachment is pushed
            // clear of the torso on its own.
            var gravityBody = presentation.Find(CosmeticRegions.Torso);
            foreach (var part in parts)
                foreach (var region in part.GetComponentsInChildren<Transform>(true))
                    if (!hangerInstalled && region.name == CosmeticRegions.LooseAttachment && region.gameObject.activeInHierarchy && gravityBody != null)
                        HangPieceOutsideBody(gravityBody, region, new List<Transform> { region });

            ShapeKit.Layer(presentation.gameObject, 2);
            // The parts above replaced every socket, so limbs and held items rebind.
            limbs = presentation.GetComponentsInChildren<CosmeticPoseLimb>();
            // Must follow the limb lookup because it builds contacts and rest placements from
            // limbs.
            CacheFootPlacement();
            // The casting hand is the hand marker of the first right arm limb, and the offering
            // hand that of the left; either is null if the limb or marker is absent.
            CastingHand = limbs.FirstOrDefault(l => l.right && !l.foot)
                ?.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == CosmeticRegions.HandMarker);
            OfferingHand = limbs.FirstOrDefault(l => !l.right && !l.foot)
                ?.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == CosmeticRegions.HandMarker);
            // HasImplement reflects the item alone; the socket is created only when a casting hand
            // exists to hold it.
            var weapon = current.LastOrDefault(i => i.slot == CosmeticSlots.Instrument);
            HasImplement = weapon != null;
            if (weapon != null && CastingHand != null)
            {
                var socket = CreateImplementSocket(CastingHand, presentation);
                OddmentVisual.Build(weapon, socket);
                Torrinex.ShopFit.Apply(socket.gameObject, weapon);
                parts.Add(socket.gameObject);
            }
            // Under MonolithLook every part, including charms and the implement socket, is
            // restyled once more without the default style.
            if (MonolithLook.Enabled)
                foreach (var part in parts) ApplyGarmentStyle(part, false);
            // Eyes are the children of the Body part named by the Class constant, and their rest
            // scale and position are captured before any animation.
            eyes = presentation.Find(CosmeticRegions.Body).GetComponentsInChildren<Transform>()
                .Where(t => t.name == CosmeticRegions.Class).ToArray();
            eyeScales = eyes.Select(e => e.localScale).ToArray();
            eyePositions = eyes.Select(e => e.localPosition).ToArray();
            // Must follow eye capture, because it sizes eyeShapes from eyes.
            ApplyCharacterFace();
            SetPalette(palette);
            // Limbs are articulated again once the fit pose has ended, using the final set.
            if (owner == null || !owner.LegacyMotionForReview)
                foreach (var limb in limbs)
                    limb.Articulate(owner == null || !owner.LegacyConnectionsForReview);
            // Applies a remembered key light to the materials this build created.
            if (presentationKey != null) SetPresentationKey(presentationKey);
            owner?.RefreshPresentationRenderers();
            owner?.RefreshFlightCloth();

            // The flight trail follows the worn magic cosmetic.
            var trailer = owner != null ? owner.GetComponent<WizardFlightParticles>() : null;
            // The trail takes the last worn magic item, which is null when none is worn; preview
            // trails switch on only with such an item.
            if (trailer != null)
            {
                var wake = current.LastOrDefault(i => i.slot == CosmeticSlots.Magic);
                trailer.SetCosmetic(wake);
                if (trailer.preview) trailer.enabled = wake != null;
            }
        }
        }

        /// <summary>Overrides exported colors for the item's listed materials.</summary>
        internal static void TintVariant(GameObject root, Oddment item)
        {
            // Nothing is tinted without a material list or a parseable color; the color is stored
            // without its hash, for example "ff8800".
            if (item?.colorMaterials == null ||
                !ColorUtility.TryParseHtmlString("#" + item.color, out var color)) return;
            foreach (var renderer in root.GetComponentsInChildren<Renderer>())
            {
                var materials = renderer.sharedMaterials;
                for (int m = 0; m < materials.Length; m++)
                {
                    // Material names are trimmed and must match a listed name exactly.
                    if (materials[m] == null || !item.colorMaterials.Contains(materials[m].name.Trim())) continue;
                    // The block is set per material index, so other submeshes of the same renderer
                    // keep their colors.
                    var properties = new MaterialPropertyBlock();
                    renderer.GetPropertyBlock(properties, m);
                    properties.SetColor(CharacterAppearance.ColorProperty, color);
                    renderer.SetPropertyBlock(properties, m);
                }
            }
        }

        /// <summary>Seats one ornament marker outside the wearer's body.</summary>
        private void HangOutsideBody(Transform socket)
        {
            // Without a torso there is nothing to seat against.
            var body = presentation.Find(CosmeticRegions.Torso);
            if (body == null) return;
            var pieces = socket.GetComponentsInChildren<Transform>().Where(t => t.name == CosmeticRegions.HangingPiece).ToList();
            // Physical hangers and recipes count only in play mode; templates count in both modes.
            bool hanger = Application.isPlaying && (socket.GetComponentInChildren<WearableHanger>() != null || socket.GetComponentInChildren<WearableRecipe>() != null);
            bool template = socket.GetComponentInChildren<WearableTemplate>() != null;
            // Undoes the previous fit first, so a socket pushed 0.03 outward is measured from its
            // rest spot instead of being pushed a second time.
            if (attachmentFitOffsets.Remove(socket, out var oldOffset)) socket.localPosition -= oldOffset;
            var restPosition = socket.localPosition;
            // A socket with a physical hanger is moved as a whole instead of by its hanging
            // pieces, and with no pieces the socket itself is the piece.
            if (hanger) pieces.Clear();
            if (pieces.Count == 0) pieces.Add(socket);
            // Hangers and templates are tested against all worn layers; other sockets only against
            // the torso, which HangPieceOutsideBody uses when this is null.
            var wornLayers = hanger || template
                ? new[] { body, presentation.Find(CosmeticRegions.Body), presentation.Find(CosmeticRegions.HeadWear), presentation.Find(CosmeticRegions.ScarfEnd) }.Where(t => t != null)
                : null;
            foreach (var piece in pieces)
                HangPieceOutsideBody(body, piece, pieces, wornLayers);
            // The applied displacement is recorded only for hanger and template sockets.
            if (hanger || template) attachmentFitOffsets[socket] = socket.localPosition - restPosition;
        }

        /// <summary>Pushes one piece outward until it clears the body or the worn layers.</summary>
        private void HangPieceOutsideBody(Transform body, Transform piece, List<Transform> pieces, IEnumerable<Transform> wornLayers = null)
        {
            // Default gap of 0.02 between the piece and the surface it rests on.
            const float clearance = 0.02f;
            using var hitch = Hitches.Measure("wear-seat");
            // The reference point is the piece origin in presentation space, replaced by the
            // template origin or by the hanger point three quarters of the way from pivot to tip.
            var at = WearableFitPose.RelativeMatrix(piece, presentation).MultiplyPoint3x4(Vector3.zero);
            var hanger = piece.GetComponentInChildren<WearableHanger>();
            var template = piece.GetComponentInChildren<WearableTemplate>();
            if (template != null) at = WearableFitPose.RelativeMatrix(template.transform, presentation).MultiplyPoint3x4(Vector3.zero);
            if (hanger != null) at = WearableFitPose.RelativeMatrix(hanger.transform, presentation).MultiplyPoint3x4(Vector3.Lerp(hanger.pivot, hanger.tip, .75f));
            // Outward is the horizontal direction from the body axis to that point; within 0.01 of
            // the axis it falls back to minus z.
            var outward = new Vector3(at.x, 0, at.z);
            if (outward.sqrMagnitude < 1e-4f) outward = new Vector3(0, 0, -1);
            outward.Normalize();
            var side = Vector3.Cross(Vector3.up, outward);
            var local = new List<Vector3>();
            float low = float.MaxValue, high = float.MinValue, wide = 0;
            // Piece vertices are expressed as side offset from the reference point, height, and
            // depth along outward, and their height span and half width are tracked.
            foreach (var mesh in piece.GetComponentsInChildren<MeshFilter>())
            {
                // Unreadable meshes cannot supply vertices and are skipped.
                if (mesh.sharedMesh == null || !mesh.sharedMesh.isReadable) continue;
                Transform owner = mesh.transform;
                while (owner != null && !pieces.Contains(owner)) owner = owner.parent;
                // A mesh counts only when its nearest ancestor in the pieces list is this piece,
                // so nested sibling pieces are not measured twice.
                if (owner != piece) continue;
                var map = WearableFitPose.RelativeMatrix(mesh.transform, presentation);
                foreach (var raw in mesh.sharedMesh.vertices)
                {
                    var space = map.MultiplyPoint3x4(raw);
                    var point = new Vector3(Vector3.Dot(space - at, side), space.y, Vector3.Dot(space, outward));
                    local.Add(point);
                    low = Mathf.Min(low, point.y); high = Mathf.Max(high, point.y);
                    wide = Mathf.Max(wide, Mathf.Abs(point.x));
                }
            }
            // A piece with no readable vertices is left where it is.
            if (local.Count == 0) return;
            var near = new List<Vector3>();
            // Keeps obstacle points within the piece's height span and half width, each widened by
            // 0.04, and only those in front of the body axis.
            void collect(Mesh mesh, Matrix4x4 map)
            {
                foreach (var raw in mesh.vertices)
                {
                    var point = map.MultiplyPoint3x4(raw);
                    var space = new Vector3(Vector3.Dot(point - at, side), point.y, Vector3.Dot(point, outward));
                    if (space.y >= low - .04f && space.y <= high + .04f &&
                        Mathf.Abs(space.x) <= wide + .04f && space.z > 0) near.Add(space);
                }
            }
            // Limb meshes are ignored unless a template is being seated, and only visible
            // renderers count.
            foreach (var mesh in (wornLayers ?? new[] { body }).SelectMany(t => t.GetComponentsInChildren<MeshFilter>()))
                if (mesh.sharedMesh != null &&
                    (template != null || mesh.GetComponentInParent<CosmeticPoseLimb>() == null) &&
                    mesh.GetComponent<Renderer>() is { } renderer && renderer.enabled && !renderer.forceRenderingOff)
                {
                    var map = WearableFitPose.RelativeMatrix(mesh.transform, presentation);
                    // Readable meshes are sampled at their rest pose.
                    if (mesh.sharedMesh.isReadable) collect(WearableFitPose.RestMesh(mesh), map);
                    else
                    {
                        // Unreadable meshes use their eight bounds corners; each bit of the index
                        // picks a sign per axis, so corner 5 (binary 101) gives (+x, -y, +z).
                        var bounds = mesh.sharedMesh.bounds;
                        var corners = new List<Vector3>();
                        for (int corner = 0; corner < 8; corner++)
                            corners.Add(map.MultiplyPoint3x4(bounds.center + Vector3.Scale(bounds.extents,
                                new Vector3((corner & 1) * 2 - 1, (corner & 2) - 1, (corner & 4) / 2 - 1))));
                        // A grid at 0.03 spacing over the box's side and height range is placed at
                        // its frontmost depth.
                        var front = corners.Max(c => Vector3.Dot(c, outward));
                        var bottom = corners.Min(c => c.y); var top = corners.Max(c => c.y);
                        var left = corners.Min(c => Vector3.Dot(c - at, side));
                        var right = corners.Max(c => Vector3.Dot(c - at, side));
                        // Unreadable meshes are sampled on a grid across their bounding box front.
                        for (float y = bottom; y <= top; y += 0.03f)
                            for (float x = left; x <= right; x += 0.03f)
                                if (y >= low - .04f && y <= high + .04f &&
                                    Mathf.Abs(x) <= wide + .04f && front > 0) near.Add(new Vector3(x, y, front));
                    }
                }
            // Posed skinned layers provide the outside contact surface.
            if (wornLayers != null)
            {
                // A scratch mesh receives each baked skinned pose and is destroyed even if baking
                // throws.
                var scratch = new Mesh();
                try
                {
                    foreach (var mesh in wornLayers.SelectMany(t => t.GetComponentsInChildren<SkinnedMeshRenderer>()))
                        if (mesh.enabled && !mesh.forceRenderingOff && mesh.sharedMesh != null)
                        {
                            // Baking yields the current posed shape rather than the bind pose.
                            mesh.BakeMesh(scratch);
                            collect(scratch, WearableFitPose.RelativeMatrix(mesh.transform, presentation));
                        }
                }
                finally { Destroy(scratch); }
            }
            // Worn-layer seating uses a 0.006 gap and fixed-mount templates a zero second
            // argument; other templates pass 0.08 and the plain torso case passes the default
            // clearance.
            float push = WardrobeClearance.RequiredPush(local, near, wornLayers != null ? .006f : clearance,
                template != null ? (template.kind == WearableTemplate.Kind.FixedMount ? 0f : .08f) : wornLayers != null ? 0f : clearance);
            // The push is converted from presentation space into the parent's space, so it works
            // under any parent transform.
            if (push > 0) piece.localPosition += WearableFitPose.RelativeMatrix(presentation, piece.parent)
                .MultiplyVector(outward * push);
        }

        /// <summary>Rebinds limbs, hands and eyes after the authored parts changed.</summary>
        public void RefreshAuthoringBindings()
        {
            // Repeats the rebinding tail of BuildLook without rebuilding or restyling any part.
            limbs = presentation.GetComponentsInChildren<CosmeticPoseLimb>();
            CacheFootPlacement();
            CastingHand = limbs.FirstOrDefault(l => l.right && !l.foot)
                ?.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == CosmeticRegions.HandMarker);
            OfferingHand = limbs.FirstOrDefault(l => !l.right && !l.foot)
                ?.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == CosmeticRegions.HandMarker);
            eyes = presentation.Find(CosmeticRegions.Body).GetComponentsInChildren<Transform>().Where(t => t.name == CosmeticRegions.Class).ToArray();
            eyeScales = eyes.Select(e => e.localScale).ToArray(); eyePositions = eyes.Select(e => e.localPosition).ToArray();
            ApplyCharacterFace(); owner?.RefreshPresentationRenderers(); owner?.RefreshFlightCloth();
        }

        /// <summary>Adds a transform ready to receive a carried implement.</summary>
        public static Transform CreateImplementSocket(Transform hand, Transform presentation)
        {
            var socket = new GameObject(CosmeticRegions.ImplementSocket).transform;
            socket.SetParent(presentation, false);
            var grip = socket.gameObject.AddComponent<CosmeticImplementGrip>();
            // The grip needs its hand and root before its first Sample.
            grip.hand = hand; grip.presentation = presentation; grip.Sample();
            return socket;
        }

        /// <summary>Applies an imported body-space pose with the given weight.</summary>
        public void PoseImported(CelebrationClip.Frame pose, float weight)
        {
            // Any positive weight marks the pose as imported, which enables replay capture.
            importedPose = weight > 0f;
            foreach (var limb in limbs)
                limb.PoseImported(limb.foot ? (limb.right ? pose.rightLeg : pose.leftLeg) : (limb.right ? pose.rightArm : pose.leftArm), weight, Surfaces);
        }

        /// <summary>Poses limb bones toward given hand/foot transforms, otherwise at rest.</summary>
        public void Pose(Transform leftHand, Transform rightHand, Transform leftFoot, Transform rightFoot)
        {
            // Every limb needs its matching target, so all four transforms must be non-null
            // whenever arm and foot limbs exist.
            importedPose = false;
            foreach (var limb in limbs)
            {
                var target = limb.foot
                    ? (limb.right ? rightFoot : leftFoot)
                    : (limb.right ? rightHand : leftHand);
                // Rest marks are subtracted from the target, so a right hand target at (0.6, 0.74,
                // 0.09) passes (0.11, 0, 0) to Pose.
                var rest = limb.foot
                    ? new Vector3(limb.right ? 0.2f : -0.2f, 0.13f, 0.08f)
                    : new Vector3(limb.right ? 0.49f : -0.49f, 0.74f, 0.09f);
                limb.Pose(target.localPosition - rest, target.localRotation);
                // Feet with a ground contact align the sole to the target, then re-solve the leg.
                if (limb.foot && footContacts.TryGetValue(limb, out var contact))
                {
                    contact.AlignSole(target);
                    limb.PoseLeg();
                }
            }
            // Each call also advances the face using game time.
            AnimateFace(Time.time);
        }

        /// <summary>Gives the face, hands and eyes this wearer's materials.</summary>
        private void ApplyCharacterFace()
        {
            // Shared face and eye materials are created once; later calls only reassign them.
            if (velvetFace == null)
            {
                var shader = Resources.Load<Shader>(CharacterAppearance.FaceShader);
                if (shader == null)
                    throw new InvalidOperationException("Required face shader is not ready.");
                velvetFace = new Material(shader)
                {
                    name = CharacterAppearance.VelvetFaceMaterial
                };
                velvetFace.SetColor(CharacterAppearance.ColorProperty, FaceColor);
                // The lit flag is off under MonolithLook.
                velvetFace.SetFloat(CharacterAppearance.Lit, MonolithLook.Enabled ? 0 : 1);
                livingEyes = new Material(shader)
                {
                    name = CharacterAppearance.EyeMaterial
                };
                livingEyes.SetFloat(CharacterAppearance.EyeEffect, 1);
                livingEyes.SetColor(CharacterAppearance.ColorProperty, WizardPalette.EyeEmber);
                livingEyes.SetColor(CharacterAppearance.EyeTint, new Color(1.45f, 0.6f, 0.17f));
            }
            // Face and head renderers and renderers under arm limbs get face-material slots
            // replaced; foot limbs are skipped.
            foreach (var renderer in presentation.GetComponentsInChildren<Renderer>())
            {
                var limb = renderer.GetComponentInParent<CosmeticPoseLimb>();
                if (renderer.name != CosmeticRegions.Face && renderer.name != CosmeticRegions.Head &&
                    (limb == null || limb.foot)) continue;
                var materials = renderer.sharedMaterials;
                bool swapped = false;
                for (int i = 0; i < materials.Length; i++)
                    if (materials[i] != null && materials[i].name.Trim() == CharacterAppearance.FaceMaterial)
                    {
                        materials[i] = velvetFace;
                        swapped = true;
                    }
                if (swapped) renderer.sharedMaterials = materials;
            }
            // Every renderer under the Body part is replaced wholesale: eye renderers get the eye
            // material and the rest the face material.
            foreach (var renderer in presentation.Find(CosmeticRegions.Body).GetComponentsInChildren<Renderer>())
                renderer.sharedMaterial = renderer.name == CosmeticRegions.Class ? livingEyes : velvetFace;
            // An existing eye shape component is reused and reinitialized rather than added twice.
            eyeShapes = new WizardEyeShape[eyes.Length];
            for (int i = 0; i < eyes.Length; i++)
            {
                var eye = eyes[i];
                var eyeRenderer = eye.GetComponent<Renderer>();
                if (eyeRenderer != null) eyeRenderer.sharedMaterial = livingEyes;
                var existingShape = eye.GetComponent<WizardEyeShape>();
                eyeShapes[i] = existingShape != null ? existingShape : eye.gameObject.AddComponent<WizardEyeShape>();
                eyeShapes[i].Initialize();
            }
        }

        /// <summary>Restyles one region's garments with this body's cached materials.</summary>
        private void ApplyGarmentStyle(GameObject region, bool defaultStyle)
        {
            // Restyled copies go into this body's cache, which it owns and destroys.
            ApplyGarmentStyle(region, defaultStyle, defaultCelMaterials);
        }

        /// <summary>Rebinds a newly arrived cosmetic before it becomes visible.</summary>
        public static void DressProduct(GameObject region, Oddment item, OddmentMaterials owner)
        {
            // A fresh cache per product; the copies are handed to owner.materials, so the caller
            // owns them, not this body.
            var materials = new Dictionary<(Material, string), Material>();
            ApplyGarmentStyle(region, item.model == OddmentCatalog.Robes || item.model == OddmentCatalog.LongRobes, materials);
            owner.materials.AddRange(materials.Values);
        }

        private static void ApplyGarmentStyle(GameObject region, bool defaultStyle,
            Dictionary<(Material material, string plane), Material> defaultCelMaterials)
        {
            // The replacement shader follows MonolithLook and must exist, or this throws.
            var shader = Resources.Load<Shader>(MonolithLook.Enabled
                ? CharacterAppearance.BodyGarmentShader
                : CharacterAppearance.OpaqueGarmentShader);
            if (shader == null)
                throw new InvalidOperationException("Required body garment shader is not ready.");
            foreach (var renderer in region.GetComponentsInChildren<Renderer>())
            {
                var materials = renderer.sharedMaterials;
                for (int m = 0; m < materials.Length; m++)
                {
                    Material material = materials[m];
                    // Face material slots are left for ApplyCharacterFace.
                    if (material == null || material.name.Trim() == CharacterAppearance.FaceMaterial) continue;
                    bool celGarment = material.shader.name == CharacterAppearance.LegacyOpaqueShader;
                    // Legacy garments with eye or overlay effects keep their own material.
                    if (celGarment && (material.GetFloat(CharacterAppearance.EyeEffect) > .5f ||
                        material.GetFloat(CharacterAppearance.OverlayEnabled) > .5f)) continue;
                    bool monolithQuality = MonolithLook.Enabled && material.shader.name == CharacterAppearance.PhysicallyShader;
                    // Non-cel materials are kept as they are unless the region takes the default
                    // style or MonolithLook applies to that physically based shader.
                    if (!celGarment && !defaultStyle && !monolithQuality) continue;
                    // Copies are cached per material and region name, so one material shared by
                    // several renderers in a region gets a single copy.
                    if (!defaultCelMaterials.TryGetValue((material, region.name), out var copy))
                    {
                        bool wholeBodyMigration = MonolithLook.Enabled && (defaultStyle || celGarment || monolithQuality);
                        // A cel garment outside migration is cloned with its settings; every other
                        // case starts from a new material on the chosen shader.
                        copy = celGarment && !wholeBodyMigration
                            ? new Material(material)
                            : new Material(shader);
                        copy.name = material.name;
                        if (wholeBodyMigration)
                        {
                            copy.SetColor(CharacterAppearance.ColorProperty,
                                defaultStyle ? MonolithLook.GarmentColor(material, region.name)
                                : material.GetColor(CharacterAppearance.ColorProperty));
                            MonolithLook.DressGarment(copy, material.name, region.name);
                            // Materials whose names start with that prefix get fixed gloss, glare,
                            // fresnel and reflection values.
                            if (monolithQuality && material.name.StartsWith("deri", StringComparison.OrdinalIgnoreCase))
                            {
                                copy.SetFloat(CharacterAppearance.Gloss, .12f);
                                copy.SetFloat(CharacterAppearance.BaseGlare, .65f);
                                copy.SetFloat(CharacterAppearance.FresnelBoost, .27f);
                                copy.SetFloat(CharacterAppearance.Reflection, .8f);
                            }
                            if (celGarment && !defaultStyle)
                            {
                                copy.SetFloat(CharacterAppearance.VolumeKind, material.GetFloat(CharacterAppearance.VolumeKind));
                                copy.SetColor(CharacterAppearance.EyeTint, material.GetColor(CharacterAppearance.EyeTint));
                                // Corruption-enabled sources keep the migrated defaults; others
                                // take the source fresnel with fixed gloss and no reflection.
                                if (material.GetFloat(CharacterAppearance.CorruptionEnabled) < .5f)
                                {
                                    copy.SetFloat(CharacterAppearance.FresnelBoost, material.GetFloat(CharacterAppearance.FresnelBoost));
                                    copy.SetFloat(CharacterAppearance.Reflection, 0f);
                                    copy.SetFloat(CharacterAppearance.Gloss, .16f);
                                    copy.SetFloat(CharacterAppearance.BaseGlare, .25f);
                                }
                            }
                        }
                        else if (!celGarment)
                            copy.SetColor(CharacterAppearance.ColorProperty,
                                WizardPalette.RegionColor(material.name, region.name, material.GetColor(CharacterAppearance.ColorProperty)));
                        defaultCelMaterials.Add((material, region.name), copy);
                    }
                    materials[m] = copy;
                }
                // The array is assigned back because sharedMaterials returns a copy.
                renderer.sharedMaterials = materials;
            }
        }

        /// <summary>Runs after body, garment, tint and accessory replacement; reads no network state.</summary>
        public void RefreshPresentation()
        {
            // Contact geometry is rebuilt on a later frame while physical wearables are live.
            if (Application.isPlaying && (Surfaces != null || HasPhysicalWearables()))
            {
                // In play mode with physical wearables the rebuild is deferred to the coroutine;
                // the key and renderers are refreshed now and again when it runs.
                surfaceRefreshPending = true;
                QueueSurfaceRefresh();
            }
            else
                using (Application.isPlaying ? new WearableFitPose(this) : null)
                    RefreshAccessoryPresentation();
            SetPresentationKey(presentationKey);
            owner?.RefreshPresentationRenderers();
        }

        private void QueueSurfaceRefresh()
        {
            // Starts only when nothing is running and both component and root are active;
            // otherwise the flag stays set for OnEnable.
            if (surfaceRefreshPending && surfaceRefresh == null && isActiveAndEnabled &&
                presentation != null && presentation.gameObject.activeInHierarchy)
                surfaceRefresh = StartCoroutine(RefreshSurfaces());
        }

        /// <summary>Waits a frame, releases the cloth simulation, then rebuilds the contact layers.</summary>
        private IEnumerator RefreshSurfaces()
        {
            // Waiting one frame lets several requests in that frame collapse into one pass.
            yield return null;
            // Several requests in one frame share one rebuild.
            while (surfaceRefreshPending)
            {
                // Clearing the flag inside the loop means a request during the rebuild triggers
                // another pass.
                surfaceRefreshPending = false;
                foreach (var curve in presentation.GetComponentsInChildren<WearableCurveItem>(true))
                    curve.ReleaseSimulation();
                foreach (var rig in presentation.GetComponentsInChildren<WearableRig>(true))
                    rig.ReleaseForRebuild();
                if (Surfaces != null)
                {
                    Surfaces.Release();
                    Surfaces = null;
                }
                // One frame separates releasing simulations from rebuilding them.
                yield return null;
                using (new WearableFitPose(this))
                {
                    if (HasPhysicalWearables()) Surfaces = WearableSurfaces.Create(presentation);
                    RefreshAccessoryPresentation();
                }
            }
            // Cleared once no request is pending, so the next QueueSurfaceRefresh can start a new
            // coroutine.
            surfaceRefresh = null;
        }

        private void RefreshAccessoryPresentation()
        {
            // Without a physical scarf the collar is fitted procedurally.
            if (!InstallWearables()) WizardCollarFit.Apply(presentation.Find(CosmeticRegions.ScarfEnd), HeadScale);
            SetPresentationKey(presentationKey);
            owner?.RefreshPresentationRenderers();
            owner?.RefreshFlightCloth();
        }

        private bool HasPhysicalWearables() =>
            presentation != null &&
            (presentation.GetComponentInChildren<WearableHanger>() != null ||
             presentation.GetComponentInChildren<WearableRecipe>() != null ||
             presentation.GetComponentInChildren<WearableCurveItem>() != null);

        /// <summary>Spawn sequencing disables presentation briefly; rebind the held look on first visibility.</summary>
        private void OnEnable()
        {
            // Runs on every enable, so a look deferred while hidden is built on first visibility.
            ResumeVisiblePresentation();
        }

        /// <summary>Publishes a look selected while the body was inactive.</summary>
        internal void ResumeVisiblePresentation()
        {
            // Does nothing while the root is missing or inactive, which keeps any pending look
            // waiting.
            if (presentation == null || !presentation.gameObject.activeInHierarchy)
                return;
            // Replays the deferred look through SetLook so it is prepared and keyed normally.
            if (pendingLook != null) SetLook(pendingLook);
            QueueSurfaceRefresh();
        }

        /// <summary>Stops the active refresh and keeps it pending for the next enable.</summary>
        private void OnDisable()
        {
            // An interrupted rebuild stays owed, so the next enable restarts it.
            if (surfaceRefresh == null) return;
            StopCoroutine(surfaceRefresh);
            surfaceRefresh = null;
            surfaceRefreshPending = true;
        }

        /// <summary>Installs cloth, recipes and hangers; true when the scarf was installed physically.</summary>
        private bool InstallWearables()
        {
            using var hitch = Hitches.Measure("wear-bind");
            // Wearables are physical only in play mode; false here makes callers fall back to the
            // collar fit.
            if (!Application.isPlaying) return false;
            bool scarf = false;
            var neckwear = presentation.Find(CosmeticRegions.ScarfEnd);
            // Outer parts are those named Attachment or starting with Attached; they are installed
            // after all inner parts.
            var outer = parts.Where(p => p != null && (p.name == CosmeticRegions.Attachment || p.name.StartsWith(CosmeticRegions.Attached))).ToArray();
            // Installs curve items, recipes and hangers under a region; scarf becomes true if any
            // curve or recipe under the scarf region installs.
            void install(Transform region)
            {
                foreach (var curve in region.GetComponentsInChildren<WearableCurveItem>())
                {
                    bool installed = curve.TryInstall(this, owner);
                    if (curve.transform.IsChildOf(neckwear)) scarf |= installed;
                }
                foreach (var recipe in region.GetComponentsInChildren<WearableRecipe>())
                {
                    bool installed = WearableRig.TryInstall(recipe.transform, presentation.Find(CosmeticRegions.Torso),
                        presentation.Find(CosmeticRegions.Body), presentation.Find(CosmeticRegions.HeadWear), owner);
                    if (recipe.transform.IsChildOf(neckwear)) scarf |= installed;
                }
                foreach (var hanger in region.GetComponentsInChildren<WearableHanger>())
                    WearableRig.TryInstallHanger(hanger, owner);
            }
            // Inner parts are installed first, so outer gear is seated against already installed
            // layers.
            foreach (var part in parts)
                if (part != null && !outer.Contains(part)) install(part.transform);
            // Outer gear returns to its source pose before it is seated outside the body.
            foreach (var outerPart in outer)
            {
                // Each outer part returns to its recorded source transforms, is pushed clear of
                // the body, and only then is installed.
                foreach (var recipe in outerPart.GetComponentsInChildren<WearableRecipe>()) RestoreSourceMotion(recipe.sourceMotion);
                foreach (var hanger in outerPart.GetComponentsInChildren<WearableHanger>()) RestoreSourceMotion(hanger.sourceMotion);
                HangOutsideBody(outerPart.transform);
                install(outerPart.transform);
            }
            // Attached rigs contact the inner rigs; they are then added to that list, so
            // Attachment rigs contact both inner and Attached rigs.
            if (LayerContactsEnabled)
            {
                var physical = parts.Where(p => p != null && !outer.Contains(p)).SelectMany(p => p.GetComponentsInChildren<WearableRig>())
                    .Where(Active).ToList();
                foreach (var prefix in new[] { CosmeticRegions.Attached, CosmeticRegions.Attachment })
                {
                    var top = outer.Where(p => p.name.StartsWith(prefix)).SelectMany(p => p.GetComponentsInChildren<WearableRig>())
                        .Where(Active).ToArray();
                    if (top.Length > 0 && physical.Count > 0) WearableLayerContacts.Install(top, physical.ToArray());
                    physical.AddRange(top);
                }
            }
            return scarf;
            // A rig counts only while enabled, holding cloth, and not failed.
            bool Active(WearableRig rig) =>
                rig.isActiveAndEnabled && rig.Cloth != null && !rig.Failed;
        }

        /// <summary>Restores recorded local transforms of the given behaviours.</summary>
        internal static void RestoreSourceMotion(Dictionary<Behaviour, (bool, Vector3, Quaternion, Vector3)> states)
        {
            // Destroyed behaviours are skipped; only position, rotation and scale are restored,
            // and the flag is not applied.
            foreach (var state in states)
                if (state.Key != null)
                {
                    state.Key.transform.SetLocalPositionAndRotation(state.Value.Item2, state.Value.Item3);
                    state.Key.transform.localScale = state.Value.Item4;
                }
        }

        /// <summary>Passes the key light's position and color to the face and garment materials.</summary>
        public void SetPresentationKey(Light key)
        {
            presentationKey = key;
            // The w component marks whether a key exists: position with w = 1, or all zero without
            // a key.
            Vector4 cue = key != null ? (Vector4)key.transform.position : Vector4.zero;
            cue.w = key != null ? 1 : 0;
            if (velvetFace != null) velvetFace.SetVector(CharacterAppearance.Key, cue);
            // Updates every cached garment copy plus materials owned by flame resources; the eye
            // material is not included.
            foreach (var material in defaultCelMaterials.Values.Concat(
                presentation.GetComponentsInChildren<SyrinorResources>().SelectMany(r => r.owned.OfType<Material>())))
            {
                Vector4 materialCue = key != null ? (Vector4)key.transform.position : Vector4.zero;
                materialCue.w = key != null ? 1 : 0;
                material.SetVector(CharacterAppearance.Key, materialCue);
                // Without a key the highlight is white.
                material.SetColor(CharacterAppearance.Highlight, key != null ? key.color : Color.white);
                material.SetFloat(CharacterAppearance.CourtyardEnabled, courtyardPresentation ? 1 : 0);
            }
        }

        /// <summary>Switches the materials to courtyard lighting without rebuilding them.</summary>
        public void SetCourtyardPresentation()
        {
            // Reapplies the current key so every material sees the courtyard flag now.
            courtyardPresentation = true;
            SetPresentationKey(presentationKey);
        }

        #region Living expression
        /// <summary>Iris direction, -1..1.</summary>
        public Vector2 Gaze => gaze;
        /// <summary>Tension 0..1.</summary>
        public float Effort => effort;
        /// <summary>Delight 0..1.</summary>
        public float Delight => delight;
        /// <summary>Glare 0..1.</summary>
        public float Glare => glare;
        private float blinkAmount;
        /// <summary>Closure 0 open..1 closed.</summary>
        public float BlinkAmount { get => blinkAmount; private set => blinkAmount = value; }
        Quaternion headRotation = Quaternion.identity;
        public Quaternion HeadRotation { get => headRotation; private set => headRotation = value; }

        /// <summary>Gaze, effort, delight and glare for the face.</summary>
        public void Expression(Vector2 look, float tension, float joy, float brightness = 0f)
        {
            // Gaze is clamped to the unit circle and the other inputs to 0..1.
            gaze = Vector2.ClampMagnitude(look, 1f);
            effort = Mathf.Clamp01(tension);
            delight = Mathf.Clamp01(joy);
            glare = Mathf.Clamp01(brightness);
        }

        /// <summary>Stable 0..1 phase derived from an id.</summary>
        public static float CosmeticPhase(int id) =>
            ((id * unchecked((int)0x9e3779b1) ^ (int)((uint)(id * unchecked((int)0x9e3779b1)) >> 15)) & 0xffff) / 65536f;

        /// <summary>Blinks, gaze, effort, and delight on the eyes.</summary>
        /// <param name="recordedBlink">0..1 closure from a replayed run; below 0 draws the wizard's own.</param>
        public void AnimateFace(float time, bool allowBlink = true, float recordedBlink = -1f)
        {
            // Each body gets its own phase within the 4.7 second cycle, derived from its instance
            // id, so wizards blink out of step.
            if (blinkOffset < 0) blinkOffset = CosmeticPhase(GetInstanceID()) * 4.7f;
            // Blinks occupy the first 0.18 seconds of each 4.7 second cycle as a squared sine
            // pulse; phase 0.09 gives sin(π/2)² = 1, fully closed.
            float phase = Mathf.Repeat(time + blinkOffset, 4.7f);
            float self = allowBlink && phase < 0.18f ? Mathf.Pow(Mathf.Sin(phase / 0.18f * Mathf.PI), 2) : 0f;
            // A recorded value of zero or more replaces the wizard's own blink.
            float blink = recordedBlink >= 0f ? Mathf.Clamp01(recordedBlink) : self;
            BlinkAmount = blink;
            for (int i = 0; i < eyes.Length; i++)
            {
                Vector3 size = eyeScales[i];
                // Legacy review squashes the eye scale; otherwise the eye shape component draws
                // the expression and the scale stays at rest.
                bool legacyFace = owner != null && (owner.LegacyMotionForReview || owner.LegacyWeightForReview);
                if (legacyFace)
                    size.y *= (1f - 0.17f * effort + 0.12f * delight) * Mathf.Lerp(1f, 0.12f, blink);
                // Legacy faces sample the shape neutral, so the expression is not applied twice.
                if (i < eyeShapes.Length && eyeShapes[i] != null)
                    eyeShapes[i].Sample(legacyFace ? 0 : effort, legacyFace ? 0 : delight, legacyFace ? 0 : glare, legacyFace ? 0 : blink);
                eyes[i].localScale = size;
                // Gaze moves the eye by at most 0.025 sideways and 0.016 vertically from its rest
                // position.
                eyes[i].localPosition = eyePositions[i] +
                    new Vector3(gaze.x * 0.025f, gaze.y * 0.016f, 0f);
            }
        }
        #endregion

        /// <summary>Caches the foot contacts and the rest placement of every limb.</summary>
        private void CacheFootPlacement()
        {
            // Contacts are rebuilt from scratch for the current feet.
            footContacts.Clear();
            foreach (var limb in limbs)
                if (limb.foot) footContacts.Add(limb, new FootGroundContact(limb.transform));
            // Rest placement is stored in presentation space so PlantShowcaseFeet can map it onto
            // any stage.
            footPositions = limbs.Select(l => presentation.InverseTransformPoint(l.transform.position)).ToArray();
            footRotations = limbs.Select(l => Quaternion.Inverse(presentation.rotation) * l.transform.rotation).ToArray();
        }

        /// <summary>Each foot keeps its own cached distance and angle relative to the stage.</summary>
        public void PlantShowcaseFeet(Transform stage)
        {
            // Only feet move, each to its cached offset in the stage's space, and the leg is
            // re-solved after.
            for (int i = 0; i < limbs.Length; i++)
                if (limbs[i].foot)
                {
                    limbs[i].transform.SetPositionAndRotation(
                        stage.TransformPoint(footPositions[i]), stage.rotation * footRotations[i]);
                    limbs[i].PoseLeg();
                }
        }

        /// <summary>
        /// Returns the headwear part when present, else the Body part; both are looked up again
        /// after a rebuild.
        /// </summary>
        public Transform HeadMount()
        {
            if (presentation == null) return null;
            if (headwearPart == null || headwearPart.parent != presentation)
                headwearPart = presentation.Find(CosmeticRegions.HeadWear);
            if (headPart == null || headPart.parent != presentation)
                headPart = presentation.Find(CosmeticRegions.Body);
            return headwearPart != null ? headwearPart : headPart;
        }

        /// <summary>
        /// Poses both head and headwear so a hat turns with the head; does nothing before the root
        /// exists.
        /// </summary>
        public void PoseHead(Quaternion rotation)
        {
            if (presentation == null) return;
            HeadRotation = rotation;
            if (headPart == null || headPart.parent != presentation)
                headPart = presentation.Find(CosmeticRegions.Body);
            if (headwearPart == null || headwearPart.parent != presentation)
                headwearPart = presentation.Find(CosmeticRegions.HeadWear);
            WizardProportions.Pose(headPart, rotation, HeadScale);
            WizardProportions.Pose(headwearPart, rotation, HeadScale);
        }

        /// <summary>
        /// Showcase posing uses the same head pose.
        /// </summary>
        public void PoseShowcaseHead(Quaternion rotation)
        {
            PoseHead(rotation);
        }

        /// <summary>
        /// Releases everything this body created: the delivery, contact surfaces, restyled copies,
        /// the presentation root, and the shared face and eye materials.
        /// </summary>
        private void OnDestroy()
        {
            delivery?.Dispose();
            if (Surfaces != null) Surfaces.Release();
            foreach (var material in defaultCelMaterials.Values)
                if (material != null)
                {
                    if (Application.isPlaying) Destroy(material);
                    else DestroyImmediate(material);
                }
            defaultCelMaterials.Clear();
            foreach (var instance in new UnityEngine.Object[]
                { presentation != null ? presentation.gameObject : null, velvetFace, livingEyes })
                if (instance != null)
                {
                    if (Application.isPlaying) Destroy(instance);
                    else DestroyImmediate(instance);
                }
        }

        /// <summary>Captures limb joints only while an imported body pose is active.</summary>
        internal ReplayLimbPose[] CaptureReplayLimbs()
        {
            // Returns null unless an imported pose is active and at least one limb has replay
            // joints.
            if (!importedPose) return null;
            // Counts first so the result array has no empty slots.
            int count = 0;
            foreach (var limb in limbs) if (limb.ReplayJointsAvailable) count++;
            if (count == 0) return null;
            var poses = new ReplayLimbPose[count];
            int index = 0;
            foreach (var limb in limbs) if (limb.ReplayJointsAvailable) poses[index++] = limb.CaptureReplayJoints();
            return poses;
        }

        /// <summary>Interpolates recorded limb joints between two replay frames.</summary>
        internal void ApplyReplayLimbs(ReplayLimbPose[] from, ReplayLimbPose[] to, float t)
        {
            // With nothing on either side, importedPose is left unchanged.
            if ((from == null || from.Length == 0) && (to == null || to.Length == 0)) return;
            importedPose = true;
            foreach (var limb in limbs)
                if (limb.ReplayJointsAvailable)
                {
                    // A slot missing from one frame uses the limb's current joints as that end, so
                    // a slot only in the later frame blends from the current pose toward it.
                    bool hasFrom = ReplayArticulation.Find(from, limb.ReplaySlot, out var before);
                    bool hasTo = ReplayArticulation.Find(to, limb.ReplaySlot, out var after);
                    if (!hasFrom && !hasTo) continue;
                    var rest = limb.CaptureReplayJoints();
                    limb.ApplyReplayJoints(hasFrom ? before : rest, hasTo ? after : rest, t);
                }
        }
    }
}
