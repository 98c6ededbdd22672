/*
 * Builds offscreen 3D previews of shop items and renders each into a render texture for storefront
 * cards. OddmentPresentation supplies shared item facts: a composite visual key, a normalized
 * rarity tier and two per-tier colors. OddmentPreview.Build takes one of two paths. A single
 * non-fullLook item with mix off gets a flat product pedestal from BuildProduct. Any other call
 * assembles a full wearable rig with the chosen pieces, podium, backdrop, lights and an
 * orthographic camera, at a far-off stage position offset by index. OddmentPreviewDrag turns a rig
 * from pointer, gamepad or keys, PreviewTurntablePivot keeps the rig orbiting one point, and
 * TallLookFit regrows the camera so tall looks stay framed; the preview toggles its stage with
 * enable state and destroys it, and any texture it created, on destroy.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Torrinex
{
    /// <summary>Shared item facts for every storefront presentation.</summary>
    public static class OddmentPresentation
    {
        /// <summary>
        /// Joins the item's visual fields with the unit-separator character so neighbouring values
        /// cannot run together, for example "a"+"bc" and "ab"+"c" give different keys; a null
        /// content package adds nothing between its separators.
        /// </summary>
        public static string VisualKey(Oddment item)
        {
            return item == null ? "" : item.id + "\u001f" + item.contentPackage?.packageHash + "\u001f" + item.model + "\u001f" + item.prefab + "\u001f" + item.color + "\u001f" + item.castAsset;
        }

        /// <summary>
        /// Matches case-insensitively, so "RARE" gives "rare", while a null rarity or any unlisted
        /// text such as "mythic" falls to "common". Unlike VisualKey, the item itself must not be
        /// null.
        /// </summary>
        public static string Rarity(Oddment item)
        {
            return item.rarity?.ToLowerInvariant() switch
            {
                "uncommon" => "uncommon",
                "rare" => "rare",
                "epic" => "epic",
                "legendary" => "legendary",
                _ => "common"
            };
        }

        /// <summary>
        /// Each tier maps to a fixed hex string; the parse's success flag is not checked, and
        /// whatever the out parameter holds is returned.
        /// </summary>
        public static Color RarityColor(Oddment item)
        {
            ColorUtility.TryParseHtmlString("#" + Rarity(item) switch
            {
                "uncommon" => "77C17E",
                "rare" => "76A8E8",
                "epic" => "A77BD6",
                "legendary" => "E36A72",
                _ => "9C927F"
            }, out var color);
            return color;
        }

        /// <summary>
        /// A second, separate per-tier palette, used below as the solid camera background for
        /// product cards and for mix cards without an illustrated backdrop.
        /// </summary>
        public static Color ProductColor(Oddment item)
        {
            ColorUtility.TryParseHtmlString("#" + Rarity(item) switch
            {
                "uncommon" => "527F58",
                "rare" => "4B6A99",
                "epic" => "6E5794",
                "legendary" => "B8555E",
                _ => "655E52"
            }, out var color);
            return color;
        }
    }

    /// <summary>
    /// UI drag handler for the assigned rig; the static methods let other code turn any rig without
    /// this component.
    /// </summary>
    public sealed class OddmentPreviewDrag : MonoBehaviour, IDragHandler
    {
        public Transform rig;

        /// <summary>
        /// Pointer delta is halved into degrees, so a 40-pixel horizontal drag turns the rig 20
        /// degrees.
        /// </summary>
        public void OnDrag(PointerEventData e) => Rotate(rig, e.delta * 0.5f);

        /// <summary>
        /// Turns at up to 110 degrees per second of unscaled time, so rotation still works while
        /// timeScale is zero; a full right stick at 60 fps gives about 1.83 degrees per call.
        /// </summary>
        public static void RotateFromInput(Transform rig)
        {
            var input = Gamepad.current?.rightStick.ReadValue() ?? Vector2.zero;
            // Dead zone: any stick reading under 0.15 magnitude is discarded on both axes.
            if (input.magnitude < 0.15f) input = Vector2.zero;
            // Keys only override the horizontal axis, leaving stick pitch intact; if Q and E are
            // both held, E wins because it is checked last.
            if (Keyboard.current?.qKey.isPressed ?? false) input.x = -1f;
            if (Keyboard.current?.eKey.isPressed ?? false) input.x = 1f;
            Rotate(rig, input * (110f * Time.unscaledDeltaTime));
        }

        /// <summary>
        /// Premultiplying applies both turns about the parent's axes rather than the rig's own
        /// axes. Horizontal input is negated, so positive x yaws the rig clockwise seen from above;
        /// a null rig is ignored.
        /// </summary>
        public static void Rotate(Transform rig, Vector2 degrees)
        {
            if (rig == null) return;
            // Screen-relative, so the turntable always spins beneath the pointer.
            rig.localRotation = Quaternion.AngleAxis(degrees.y, Vector3.right)
                * Quaternion.AngleAxis(-degrees.x, Vector3.up) * rig.localRotation;
        }
    }

    /// <summary>Keeps preview idles fixed to the turntable instead of their canvas position.</summary>
    public sealed class PreviewTurntablePivot : MonoBehaviour
    {
        /// <summary>
        /// Point in parent space that the rig's flight pivot should stay on while the rig rotates.
        /// </summary>
        private Vector3 center;

        /// <summary>
        /// Must run before the first LateUpdate; otherwise center stays at the zero vector and the
        /// rig jumps to minus the rotated pivot offset.
        /// </summary>
        public void Initialize() => center = transform.localPosition + WizardMotor.FlightPivot;

        /// <summary>
        /// Solves localPosition + localRotation * FlightPivot = center each late frame, so the rig
        /// orbits that point instead of its own origin.
        /// </summary>
        private void LateUpdate() => transform.localPosition = center - transform.localRotation * WizardMotor.FlightPivot;
    }

    /// <summary>Orthographic 3D card view with lazy style setup and per-card render textures.</summary>
    public sealed class OddmentPreview : MonoBehaviour
    {
        /// <summary>
        /// Camera rendering into Texture; SetRendering and ReleaseRig switch it without touching
        /// the stage.
        /// </summary>
        private Camera lens;
        /// <summary>
        /// Scenic backdrop quad, rescaled by FitTallLook whenever the camera grows.
        /// </summary>
        private GameObject environment;
        /// <summary>
        /// Root of every object this preview creates; shown and hidden with the component and
        /// destroyed with it.
        /// </summary>
        private GameObject stage;
        private Texture2D productBackdrop;

        /// <summary>
        /// Created here unless Build receives a render target; ownsTexture records which, and only
        /// owned textures are released.
        /// </summary>
        public RenderTexture Texture { get; private set; }
        public Transform Rig { get; private set; }
        /// <summary>
        /// Null when there is no rig or the rig carries no WizardAppearance, which is the case for
        /// product cards.
        /// </summary>
        public ReferenceWardrobe Wardrobe => Rig != null ? Rig.GetComponent<WizardAppearance>()?.Wardrobe : null;
        /// <summary>
        /// Searches the rig's children on every read, so its cost grows with the size of the rig.
        /// </summary>
        public bool ArtworkFailed => Wardrobe?.LookFailed == true || (Rig != null &&
            (Rig.GetComponentsInChildren<DownloadedShopVisual>().Any(v => v.Failed) ||
                Rig.GetComponentsInChildren<WearableRig>().Any(r => r.Failed)));
        /// <summary>True once every downloadable visual has materialized and may stop loading.</summary>
        public bool ArtworkReady => Rig != null && (Wardrobe == null || Wardrobe.LookReady) &&
            !ArtworkFailed && Rig.GetComponentsInChildren<DownloadedShopVisual>().All(v => v.Ready) &&
            Rig.GetComponentsInChildren<WearableRig>().All(r => r.Ready);

        /// <summary>
        /// Switches only the camera; the stage objects stay active.
        /// </summary>
        internal void SetRendering(bool visible)
        {
            if (lens != null) lens.enabled = visible;
        }

        /// <summary>Stops rendering and hands out the posed rig.</summary>
        public Transform ReleaseRig()
        {
            // The rig stays parented under the stage, so destroying this component destroys the
            // returned rig too unless the caller reparents it.
            if (lens != null) lens.enabled = false;
            Wardrobe?.SetPresentationKey(null);
            return Rig;
        }

        /// <summary>Viewport height of the highest visible bound. 1 means tallest artwork included in render.</summary>
        public float TopOfLookViewport()
        {
            // Falls back to 1 when there is no camera, no rig or no qualifying renderer. A result
            // of 0.8 puts the top at 80% of the view height, and values above 1 mean the look is
            // clipped.
            if (lens == null || Rig == null) return 1f;
            // float.MinValue marks that no renderer has been counted yet.
            float top = float.MinValue;
            foreach (var renderer in Rig.GetComponentsInChildren<Renderer>())
                // Any enabled mesh/skin can be visible in the framing render. Non-mesh feedback stays out.
                if (renderer.enabled && renderer is not ParticleSystemRenderer and not TrailRenderer) top = Mathf.Max(top, renderer.bounds.max.y);
            if (top == float.MinValue) return 1f;
            return lens.WorldToViewportPoint(new Vector3(Rig.position.x, top, Rig.position.z)).y;
        }

        /// <summary>
        /// True only for an animated-flight request whose item is a hat.
        /// </summary>
        public bool Flying { get; private set; }
        public string AuditionedItemId { get; private set; }

        public void Build(Oddment item, WizardAppearance source, int index, bool mix, bool transparent = false,
            float cardAspect = 1.7391304f, bool animateFlight = false, string background = null, bool grounded = false,
            bool useEquipped = true, bool illustratedBackground = true,
            IEnumerable<Oddment> presetLook = null, float headroom = 0f, RenderTexture renderTarget = null,
            bool previewBundle = true)
        {
            // The preview instantiates one probabilistic bundle member; keep its downloaded bytes immutable for the
            // scene's lifetime even when the shop replaces inventory or the draw pile exhausts while the page is open.
            using var artworkSnapshot = CollectionAsset.BeginReadSnapshot();
            AuditionedItemId = item?.id;
            Flying = animateFlight && item?.slot == "hat";
            // A null item with mix off still takes the full-rig path below.
            if (!mix && item != null && item.slot != "fullLook")
            {
                // Catalog cards stay flat: the profile preview is the product-opening transformation.
                BuildProduct(item, index, cardAspect);
                return;
            }
            // Product lookup must never enter the fitting room.  There every entry is a
            // themed wearable, including its background and fully animated form.
            stage = new GameObject("OddmentMixPreview");
            // Stages sit far from the scene and 10 units apart along x, so index 3 is placed at x
            // = 10030.
            stage.transform.position = new Vector3(10000 + index * 10, -10000, 0);
            var owner = stage.AddComponent<OddmentMaterials>();
            // Every material made here is added to the stage's OddmentMaterials list.
            Material Mat(Color color)
            {
                var material = new Material(Shader.Find("Universal Render Pipeline/Lit"));
                material.SetColor(WizardPalette.Color, color);
                material.SetFloat("_Smoothness", 0.08f);
                owner.materials.Add(material);
                return material;
            }
            Rig = ShapeKit.Socket("preview rig", stage.transform, Vector3.zero);
            // Catalog cards stay front-facing: their idle should communicate the item, not spin away.
            Rig.localRotation = Quaternion.Euler(0, item?.slot == "backgroundCharacter" ? -25 : 155, 0);
            var root = Rig.gameObject.AddComponent<WizardAppearance>();
            root.enabled = false;
            root.clothPresets = source.clothPresets;
            root.trimPresets = source.trimPresets;
            var pieces = new List<Oddment>();
            // && binds tighter than ||: this is (costume item and (bundle previewed or not a set
            // piece)) or a preset look is given.
            bool collectiveLook = item != null && item.costume &&
                (previewBundle || !WardrobeSets.IsSetPiece(item)) || presetLook != null;
            // Equipped pieces join only for mix cards that use the player's look and show no
            // collective look. They come from the PlayFab inventory's appearance items when the
            // store is that type, otherwise from the profile's equipped ids. A worn piece is
            // dropped when it shares the auditioned item's equipment slot, so the item replaces
            // it; charms displace nothing.
            if (mix && useEquipped && !collectiveLook)
            {
                var store = OddmentStore.Current as PlayFabShopInventory;
                foreach (var worn in store != null ? store.AppearanceItems
                    : OddmentStore.Current.Profile.equipped.ConvertAll(
                        id => OddmentStore.Current.Find(id)).ToArray())
                    if (worn != null && (item == null || WardrobeSets.IsCharm(item)
                        || OddmentStore.EquipmentSlot(worn.slot) != OddmentStore.EquipmentSlot(item.slot)))
                        pieces.Add(worn);
            }
            if (presetLook != null) pieces.AddRange(presetLook.Where(i => i != null));
            // Priority: a bundle's preview pieces, then a full-look set expanded into its pieces,
            // then the item alone.
            if (previewBundle && item?.shopBundle != null) pieces.AddRange(item.shopBundle.Preview(item));
            else if (previewBundle && item?.slot == "fullLook" && WardrobeSets.IsSetPiece(item)) pieces.AddRange(WardrobeSets.EquipPieces(item));
            else if (item != null) pieces.Add(item);
            pieces = WardrobeSets.Resolve(pieces).ToList();
            root.Build(pieces);
            if (root.Wardrobe != null)
            {
                // Saved skin applies only when showing the player's own equipped look.
                if (mix && useEquipped) root.Wardrobe.SetSkin(WizardSkin.Saved);
                // With several hats, the last one listed frames the flight effect.
                var frame = pieces.LastOrDefault(piece => piece.slot == "hat");
                // Flight particles are added for a hat or for a valid downloaded full look, but
                // enabled only when a hat exists; the rig is raised 0.18 units for them.
                if (frame != null || pieces.Any(piece => piece.slot == "fullLook"
                    && piece.contentPackage != null && CollectionAsset.ValidItem(piece)))
                {
                    if (!transparent || Flying)
                    {
                        Rig.localPosition = Vector3.up * 0.18f;
                        var flights = Rig.gameObject.AddComponent<WizardFlightParticles>();
                        flights.preview = true;
                        flights.previewBody = root.VisualBody;
                        flights.enabled = frame != null;
                        flights.SetCosmetic(frame);
                    }
                }
            }
            // Reads as !transparent || (grounded && !Flying): opaque cards always get the plinth,
            // transparent ones only when grounded and not flying.
            if (!transparent || grounded && !Flying)
            {
                // The MonolithLook material bypasses Mat, so it is registered with the owner by
                // hand.
                var podiumMaterial = MonolithLook.Enabled ? new Material(Resources.Load<Shader>("PreviewForge")) : Mat(new Color(0.68f, 0.64f, 0.54f));
                if (MonolithLook.Enabled)
                {
                    owner.materials.Add(podiumMaterial);
                    podiumMaterial.SetColor(WizardPalette.Color, new Color(.68f, .64f, .54f));
                    MonolithLook.Dress(podiumMaterial, MonolithLook.Surface.Trim);
                }
                ShapeKit.Frustum("plinth trim", stage.transform, Vector3.down * .1f, .81f, .78f, .1f, podiumMaterial);
            }
            if (grounded && !Flying) ShapeKit.Frustum("cast ground", stage.transform, new Vector3(0, .002f, 0), .48f, .48f, .003f, Mat(new Color(.3f, .35f, .3f)));
            var camera = new GameObject("CatalogPreviewLens", typeof(Camera));
            camera.transform.SetParent(stage.transform, false);
            this.lens = camera.GetComponent<Camera>();
            // Same camera as lens, under another name.
            var target = camera.GetComponent<Camera>();
            target.transform.localPosition = new Vector3(0, 1.4f, -4.8f);
            target.transform.LookAt(stage.transform.position + Vector3.up * .93f);
            target.orthographic = true;
            target.orthographicSize = 1.15f;
            if (root.Wardrobe != null)
            {
                // Wardrobe framing: size is at least 1.22 and larger for narrow cards, e.g. aspect
                // 0.5 gives 1.8. Headroom adds half its value to the size and lifts the look-at
                // point by the same amount.
                target.orthographicSize = Mathf.Max(1.22f, .9f / cardAspect) + headroom / 2f;
                target.transform.LookAt(stage.transform.position + Vector3.up * (1.06f + headroom / 2f));
            }
            target.nearClipPlane = 0.1f;
            target.farClipPlane = 10;
            target.clearFlags = CameraClearFlags.SolidColor;
            // With a null item this parses "#" alone; the parsed color is blended only 15% into
            // the dark base.
            ColorUtility.TryParseHtmlString("#" + item?.color, out var color);
            // Product artwork supplies its own full-bleed backdrop; a second flat field only pigments
            // the illustration edges when the catalog image aspect leaves the auditioned slot uncovered.
            target.backgroundColor = transparent ? Color.clear : !illustratedBackground && item != null
                ? OddmentPresentation.ProductColor(item) : Color.Lerp(new Color(.055f,.19f,.24f), color, .15f);
            // The clamp affects texture sizing and later code only; the framing above used the
            // unclamped aspect.
            cardAspect = Mathf.Clamp(cardAspect, .25f, 4);
            // At least 720 wide for mix cards and 512 otherwise, capped at 1536. The default
            // aspect 1.739 gives ceil(890.4) = 891 wide and 512 high; aspect 4 caps at 1536 by
            // 384.
            int width = Mathf.Min(1536, Mathf.Max(mix ? 720 : 512, Mathf.CeilToInt(cardAspect * 512f)));
            // A caller-supplied target is neither created here nor released in OnDestroy.
            ownsTexture = renderTarget == null;
            Texture = renderTarget == null ? new RenderTexture(width, Mathf.RoundToInt(width / cardAspect), 24,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear) { antiAliasing = 4 } : renderTarget;
            if (ownsTexture) Texture.Create();
            target.targetTexture = Texture;

            // Backdrop only for opaque illustrated cards; a missing named background falls back to
            // the PetBar image, first from Resources and then from MenuArt.
            Texture2D environmentImage = !transparent && illustratedBackground
                ? Resources.Load<Texture2D>(background ?? "Backgrounds/PetBar") ?? MenuArt.Load("Backgrounds/PetBar") : null;
            if (environmentImage != null)
            {
                // A full-scene card must communicate setting, not just wardrobe swatches.
                var plate = GameObject.CreatePrimitive(PrimitiveType.Quad);
                plate.name = "CatalogScenicBackdrop";
                environment = plate;
                Object.Destroy(plate.GetComponent<Collider>());
                plate.transform.SetParent(target.transform, false);
                // 8 units in front of the camera, inside the far clip of 10, and scaled to fill
                // the orthographic view exactly: height 2 × size, width times the texture aspect.
                plate.transform.localPosition = new Vector3(0f, 0f, 8f);
                float cameraAspect = (float)Texture.width / Texture.height;
                plate.transform.localScale = new Vector3(target.orthographicSize * 2f * cameraAspect,
                    target.orthographicSize * 2f, 1f);
                var material = new Material(Resources.Load<Shader>("PreviewScenicBackdrop"));
                owner.materials.Add(material);
                material.mainTexture = environmentImage;
                // The storybook covers its aspect without distorting, so product scale and
                // scene bleed stay identical from the catalog grid through fitting-room wear.
                var crop = MenuArt.Cover((float)environmentImage.width / environmentImage.height, cameraAspect);
                material.mainTextureScale = crop.size;
                material.mainTextureOffset = crop.position;
                Renderer representation = plate.GetComponent<MeshRenderer>();
                representation.sharedMaterial = material;
                representation.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                representation.receiveShadows = false;
            }

            // Lights centre one unit above the stage; the returned light stage becomes the
            // wardrobe's presentation key.
            var lightStage = StorybookPresentation.LightStage(stage.transform, stage.transform.position + Vector3.up);
            root.Wardrobe?.SetPresentationKey(lightStage);
            if (Flying)
            {
                // Flight overrides the framing set earlier: a 115-degree turn, size 2.15 and a
                // lower look-at point.
                Rig.localRotation = Quaternion.Euler(0, 115, 0);
                target.orthographicSize = 2.15f;
                target.transform.localPosition = new Vector3(0, 1.4f, -4.8f);
                target.transform.LookAt(stage.transform.position + Vector3.up * .8f);
                Rig.gameObject.AddComponent<WizardFlightPreview>().appearance = root;
                root.PoseFlightPreview(Time.unscaledTime);
            }
            else
            {
                // Animated mix cards that do not fly get a tighter frame, smaller still when
                // grounded.
                if (mix && animateFlight) target.orthographicSize = Mathf.Max(grounded ? 1.18f : 1.28f, .9f / cardAspect);
                Rig.gameObject.AddComponent<WizardPreviewIdle>().Sample(Time.unscaledTime);
            }
            if (mix && animateFlight) Rig.gameObject.AddComponent<PreviewTurntablePivot>().Initialize();
            // Auto-fit runs only with no explicit headroom, no flight and a wardrobe: once now,
            // then through TallLookFit.
            if ((mix || presetLook != null || item?.shopBundle != null) && !Flying && headroom == 0 && root.Wardrobe != null)
            {
                FitTallLook(target);
                var fit = target.gameObject.AddComponent<TallLookFit>();
                fit.preview = this;
                fit.lens = target;
            }
        }

        /// <summary>Keeps a card's real bounds below its title as random idles grow a plume.</summary>
        internal void FitTallLook(Camera camera)
        {
            // Only a camera that actually grew needs the backdrop resized to keep filling the
            // view.
            if (FitTallLook(camera, Rig) <= 0f) return;
            if (environment != null)
            {
                float aspect = (float)Texture.width / Texture.height;
                environment.transform.localScale = new Vector3(camera.orthographicSize * 2f * aspect,
                    camera.orthographicSize * 2f, 1f);
            }
        }

        /// <summary>
        /// Grows but never shrinks the camera. Half the overflow is added to the size and the
        /// camera moves up by the same half, so the bottom edge stays put. Example: size 1.22, top
        /// 1.5 above the camera centre, margin 0.22 gives grow 0.25, size 1.47 and the bottom still
        /// at -1.22.
        /// </summary>
        internal static float FitTallLook(Camera camera, Transform rig, float margin = .22f)
        {
            if (camera == null || rig == null) return 0f;
            float top = float.MinValue;
            foreach (var renderer in rig.GetComponentsInChildren<Renderer>())
                if (renderer.enabled && renderer is not ParticleSystemRenderer and not TrailRenderer) top = Mathf.Max(top, renderer.bounds.max.y);
            if (top == float.MinValue) return 0f;
            var up = camera.transform.up;
            float grow = (Vector3.Dot(new Vector3(rig.position.x, top, rig.position.z) - camera.transform.position, up)
                + margin - camera.orthographicSize) / 2f;
            if (grow <= 0f) return 0f;
            camera.orthographicSize += grow;
            camera.transform.position += up * grow;
            return grow;
        }

        /// <summary>
        /// Re-fits at most every 0.2 seconds of unscaled time, and removes itself once the preview
        /// or camera is gone.
        /// </summary>
        private sealed class TallLookFit : MonoBehaviour
        {
            public OddmentPreview preview;
            public Camera lens;
            private float next;
            private void LateUpdate()
            {
                if (preview == null || lens == null) { Destroy(this); return; }
                if (Time.unscaledTime < next) return;
                next = Time.unscaledTime + .2f;
                preview.FitTallLook(lens);
            }
        }

        private void OnEnable() { if (stage != null) stage.SetActive(true); }
        private void OnDisable() { if (stage != null) stage.SetActive(false); }
        /// <summary>
        /// Destroys the stage with everything under it, and the texture only when this preview
        /// created it.
        /// </summary>
        private void OnDestroy()
        {
            if (stage != null) Destroy(stage);
            if (productBackdrop != null) Destroy(productBackdrop);
            if (ownsTexture && Texture != null)
            {
                Texture.Release();
                Destroy(Texture);
            }
        }

        private bool ownsTexture = true;
        public bool ItemOnly { get; private set; }

        /// <summary>
        /// Pedestal path: one item, no wardrobe, fixed 155-degree turn and its own bounds-based
        /// framing.
        /// </summary>
        private void BuildProduct(Oddment item, int index, float aspect)
        {
            ItemOnly = true;
            stage = new GameObject("CatalogProductPedestal");
            stage.transform.position = new Vector3(10000 + index * 10, -10000, 0);
            var owner = stage.AddComponent<OddmentMaterials>();
            Rig = ShapeKit.Socket("product item", stage.transform, Vector3.zero);
            Rig.localRotation = Quaternion.Euler(0, 155, 0);
            // Both the complete flight effect and the outline-only teaching preview ride the same hat
            // bundle used in the wardrobe; no generic cone can know which variant is being offered.
            if (item.slot == "hat")
            {
                var flights = Rig.gameObject.AddComponent<WizardFlightParticles>();
                flights.preview = true;
                flights.SetCosmetic(item);
            }
            else
            {
                // Slots without a listed region pass an empty child name.
                string childName = item.slot == "headTop" ? "hatBowl" : item.slot == "beard" ? "beardGrowth" : item.slot == "mascot" ? "mascotBase" : "";
                var body = ReferenceWardrobe.RegionAsset(item.model, childName);
                if (body != null)
                {
                    // A copy is dressed, so the shared region asset is left untouched.
                    var visual = Object.Instantiate(body.gameObject, Rig, false);
                    visual.name = childName;
                    ReferenceWardrobe.DressProduct(visual, item, owner);
                    ReferenceWardrobe.TintVariant(visual, item);
                    // The wizard preview scores real worn faces, not the model's whole side. Keep the
                    // production crescent in the pair, but do not frame a hat that happens to be
                    // seated inside its attachment point.
                    foreach (var moon in visual.GetComponentsInChildren<Transform>())
                        if (moon.name == "saturnRingLeaf") moon.gameObject.SetActive(false);
                    foreach (var animator in visual.GetComponentsInChildren<Animator>())
                    {
                        // Root motion off keeps animation from moving the product out of frame;
                        // unscaled time keeps it animating while paused.
                        animator.applyRootMotion = false;
                        animator.updateMode = AnimatorUpdateMode.UnscaledTime;
                    }
                }
                else
                {
                    OddmentVisual.Build(item, Rig);
                    ReferenceWardrobe.DressProduct(Rig.gameObject, item, owner);
                }
            }
            // Framing belongs to the displayed object, not to the turntable's random
            // orientation: a pedestal rendered alone must still straddle its camera axis.
            var adornmentPose = Rig.localRotation; Rig.localRotation = Quaternion.identity;
            ShopFit.Apply(Rig.gameObject, item); Rig.localRotation = adornmentPose;
            ShapeKit.Layer(Rig.gameObject, 2);
            // Union of every non-particle renderer's bounds; seen records whether any renderer was
            // found, otherwise a 1-unit box at the stage is used.
            Bounds bounds = new Bounds(stage.transform.position, Vector3.one);
            bool seen = false;
            foreach (var renderer in Rig.GetComponentsInChildren<Renderer>())
            {
                if (renderer is ParticleSystemRenderer) continue;
                if (!seen) { bounds = renderer.bounds; seen = true; } else bounds.Encapsulate(renderer.bounds);
            }
            // Hats use a fixed frame instead of their measured bounds.
            if (item.slot == "hat") bounds = new Bounds(stage.transform.position + Vector3.down * .45f, new Vector3(1.05f, 1.12f, 1f));
            var camera = new GameObject("CatalogProductLens", typeof(Camera));
            camera.transform.SetParent(stage.transform, false);
            this.lens = camera.GetComponent<Camera>();
            var target = camera.GetComponent<Camera>();
            target.transform.position = bounds.center + new Vector3(0, .15f, -5);
            target.transform.LookAt(bounds.center);
            target.orthographic = true;
            // Fits the larger of half-height and half-width divided by aspect, plus 22%, at least
            // 0.2. Extents (0.5, 0.4) at aspect 1.739 give max(0.4, 0.2875) × 1.22 = 0.488.
            target.orthographicSize = Mathf.Max(.2f, Mathf.Max(bounds.extents.y, bounds.extents.x / aspect) * 1.22f);
            target.nearClipPlane = .1f;
            target.farClipPlane = 10;
            target.clearFlags = CameraClearFlags.SolidColor;
            ColorUtility.TryParseHtmlString("#" + item.color, out var color);
            target.backgroundColor = OddmentPresentation.ProductColor(item);
            // Items valid as collector recipes render 800 wide instead of 512.
            int width = CollectorRecipes.Valid(item) ? 800 : 512;
            Texture = new RenderTexture(width, Mathf.RoundToInt(width / aspect), 24, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.Linear) { antiAliasing = 2 };
            Texture.Create();
            target.targetTexture = Texture;
            StorybookPresentation.LightStage(stage.transform, bounds.center);
            // A non-hat downloaded item with no renderers yet gets DownloadedProductFraming, given
            // the rig and aspect.
            if (item.slot != "hat" && item.contentPackage != null && !seen)
            {
                var framing = target.gameObject.AddComponent<DownloadedProductFraming>();
                framing.rig = Rig;
                framing.aspect = aspect;
            }
        }
    }
}
