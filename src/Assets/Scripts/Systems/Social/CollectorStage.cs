/*
 * Builds an off-screen scene far from the origin at (14000, -12000, 0) and renders it through its
 * own orthographic camera into a transparent RenderTexture. Build makes one of two scenes: a
 * cabinet showing the nine wall items, or a podium holding a copy of the wizard dressed in the
 * equipped look. Only the podium scene sets Wizard, and Update drives that wizard each frame: it
 * either holds an emote pose or plays a celebration clip. A celebration waits until the wardrobe
 * and all of its rigs are ready. It is dropped if the look changes or fails, or if its id now
 * resolves to a different clip.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Torrinex
{
    public sealed class CollectorStage : MonoBehaviour
    {
        /// <summary>
        /// Wraps the component that collects every material this stage creates; it is passed by ref
        /// so each Material call adds to the same list.
        /// </summary>
        private struct Materials { public OddmentMaterials materials; }

        public RenderTexture Texture { get; private set; }
        public CollectorWallSnapshot Wall { get; private set; }
        public Transform Wizard { get; private set; }
        public CelebrationClip CurrentCelebration => imported;
        public bool CelebrationPending => pending;
        /// <summary>
        /// Counts from the moment the clip left the pending state, so it stays 0 while rigs are
        /// still loading.
        /// </summary>
        public float CelebrationElapsed => imported != null && !pending ? Time.unscaledTime - start : 0f;

        /// <summary>
        /// Returns true only when PreviewCelebration accepted the clip. The id and inventory are
        /// kept so UpdateCelebration can look the clip up again each frame.
        /// </summary>
        public bool PlayCelebration(string id, IShopInventory inventory)
        {
            var clip = CelebrationLibrary.FindPlayerClip(id, inventory);
            if (clip == null || !isActiveAndEnabled) return false;
            PreviewCelebration(clip);
            if (imported == clip) { storedId = id; storedInventory = inventory; return true; }
            return false;
        }

        public void PreviewCelebration(CelebrationClip clip)
        {
            // Clears first, so a rejected clip still stops any celebration that was playing. On
            // the cabinet stage appearance is null, so nothing is accepted there.
            Clear();
            if (appearance?.Wardrobe == null || clip == null || !clip.TrySample(0f, out _, out _)) return;
            // Stores the look revision so a later change of outfit cancels the clip.
            imported = clip; pending = true; look = appearance.Wardrobe.LookRevision;
        }

        private void Clear()
        {
            // Sets start 16 seconds in the past, so the emote pose resumes with an age of 16
            // rather than replaying from 0.
            imported = null; storedId = null; storedInventory = null; pending = false; rigs.Clear(); start = Time.unscaledTime - 16f;
        }

        private void UpdateCelebration()
        {
            var wardrobe = appearance.Wardrobe;
            // Any of three things cancels the clip and returns to the showcase pose: the look
            // failed, the look revision changed since the preview, or the stored id now maps to
            // another clip.
            if (wardrobe.LookFailed || wardrobe.LookRevision != look || (storedId != null && CelebrationLibrary.FindPlayerClip(storedId, storedInventory) != imported)) { Clear(); appearance.PoseShowcase(0f); return; }
            if (pending)
            {
                appearance.PoseShowcase(0f);
                // While pending, the wizard holds showcase pose 0 until the wardrobe and every
                // WearableRig under it report Ready. A single failed rig cancels the clip.
                if (!wardrobe.LookReady) return;
                appearance.GetComponentsInChildren(rigs);
                foreach (var rig in rigs) { if (rig.Failed) { Clear(); return; } if (!rig.Ready) return; }
                // The clock starts only here, so CelebrationElapsed begins at 0 on the first frame
                // the clip is actually posed.
                pending = false; start = Time.unscaledTime; rigs.Clear();
            }
            appearance.PoseCelebration(imported, CelebrationElapsed, UiMotion.Reduced);
        }

        public int CurrentEmote => emote;

        public void Emote(int value)
        {
            // Only emotes 0, 1 and 2 are accepted. Anything else is ignored, and the current
            // celebration is left as it is.
            if (value < 0 || value > 2) return;
            Clear();
            emote = value;
            start = Time.unscaledTime;
        }

        public void Build(CollectorWallSnapshot wall, WizardAppearance source, bool victory, bool wearLocalLook = true, float aspect = 1.5555556f)
        {
            Wall = wall;
            stage = new GameObject("WearableCloset"); stage.transform.position = new Vector3(14000, -12000, 0);
            var a = new Materials { materials = stage.AddComponent<OddmentMaterials>() };
            var cream = Material("FFF8EF", 0f, ref a);
            var dark = Material("303450", 0.25f, ref a);
            var mist = Material("E6DCF7", 0f, ref a);
            string[] colors = { "B8B8D0", "FFE8C8", "8FA8DC", "9FCB9A", "D66CB8" };
            // wall.color is clamped to 0–4 so any value picks one of the five backing colours.
            var base0 = Material(colors[Mathf.Clamp(wall.color, 0, 4)], 0, ref a);

            if (!victory)
            {
                // Round, clean shelving cabinet: one backing panel and no ground plane.
                ShapeKit.Frustum("Cabinet", stage.transform, new Vector3(0, -.24f, -.25f), 3.5f, 3.5f, .22f, mist, 64);
                ShapeKit.Box("BackPanel", stage.transform, new Vector3(0, 1.72f, .4f), new Vector3(5.85f, 3.44f, .16f), base0, false);

                for (int i = 0; i <= 3; i++)
                {
                    ShapeKit.Box("Ledge", stage.transform, new Vector3(0, i * 1.08f + .08f, 0), new Vector3(6, .12f, .95f), cream, false);
                    ShapeKit.Box("LedgeTrim", stage.transform, new Vector3(0, i * 1.08f + .1f, -.49f), new Vector3(6, .035f, .025f), dark, false);
                }
                for (int i = 0; i <= 3; i++) ShapeKit.Box("Pole", stage.transform, new Vector3(-2.94f + i * 1.96f, 1.7f, 0), new Vector3(.1f, 3.5f, .95f), cream, false);
                ShapeKit.Box("Canopy", stage.transform, new Vector3(0, 3.52f, 0), new Vector3(6.2f, .15f, 1.02f), dark, false);

                // Fills a 3×3 grid: for example i = 5 gives column 2, row 1, so x = 1.96 and y =
                // 1.64. wall.items is indexed 0–8.
                for (int i = 0; i < 9; i++)
                {
                    int column = i % 3, row = i / 3;
                    var p = new Vector3((column - 1) * 1.96f, 2.72f - row * 1.08f, -.08f);
                    var plinth = ShapeKit.Frustum("Plinth" + (i + 1), stage.transform, p + Vector3.down * .38f, .35f, .32f, .07f, dark, 24);
                    var arc = new List<Vector3>(); var arcIndices = new List<int>();
                    // Traces a half-ellipse band from angle 0 to π in 33 steps, with an inner (.84
                    // × .35) and an outer (.88 × .39) vertex at each step. Each of the 32 segments
                    // gets two triangles.
                    for (int step = 0; step <= 32; step++) { float angle = step * Mathf.PI / 32f; arc.Add(new Vector3(Mathf.Cos(angle) * .84f, Mathf.Sin(angle) * .35f, 0)); arc.Add(new Vector3(Mathf.Cos(angle) * .88f, Mathf.Sin(angle) * .39f, 0)); if (step > 0) { int j = (step - 1) * 2; arcIndices.AddRange(new[] { j, j + 2, j + 1, j + 1, j + 2, j + 3 }); } }
                    ShapeKit.MeshObject("SkirtArc", stage.transform, p + new Vector3(0, .11f, -.41f), arc, arcIndices, dark);
                    for (int side = -1; side <= 1; side += 2) ShapeKit.Box("ShelfArm", stage.transform, p + new Vector3(side * .86f, -.14f, -.41f), new Vector3(.035f, .5f, .035f), dark, false);

                    var item = wall.items[i];

                    if (item != null)
                    {
                        // Emoji items get a gold, strongly metallic card, and others get their
                        // rarity colour. The card replaces the plinth's dark material.
                        var cardMaterial = item.origin == Oddment.OriginEmoji ? Material("FFD880", .8f, ref a) : Material(ColorUtility.ToHtmlStringRGB(OddmentPresentation.RarityColor(item)), .35f, ref a);

                        plinth.GetComponent<Renderer>().sharedMaterial = cardMaterial;
                        if (item.origin == Oddment.OriginEmoji)
                        {
                            ShapeKit.RingMesh("GoldFoil", stage.transform, p + new Vector3(0, -.31f, 0), .27f, .012f, cardMaterial, 48).transform.localRotation = Quaternion.Euler(90, 0, 0);
                        }

                        var socket = ShapeKit.Socket("Item" + i, stage.transform, p);

                        if (CollectorRecipes.Valid(item)) socket.localRotation = Quaternion.Euler(0, 180, 0);
                        var instance = OddmentVisual.Build(item, socket);
                        // Comparable card sizing must use all articulated pieces, not the root primitive.
                        var renderers = instance.GetComponentsInChildren<Renderer>();

                        // Sizes the item from the combined bounds of every child renderer. The
                        // larger of width and height is scaled to .76. For example, a 1.52-tall
                        // item gets a scale of .5, and the .01 floor avoids dividing by zero.
                        if (renderers.Length > 0)
                        {
                            var bounds = renderers[0].bounds;
                            foreach (var renderer in renderers) bounds.Encapsulate(renderer.bounds);
                            float gemmaFit = .76f / Mathf.Max(.01f, Mathf.Max(bounds.size.y, bounds.size.x));
                            Vector3 mesh = socket.InverseTransformPoint(bounds.center);

                            // Moves the instance by its bounds centre, measured in socket space,
                            // so the socket scale below grows the item around its visual centre.
                            instance.transform.localPosition -= mesh;
                            socket.localScale = Vector3.one * gemmaFit;
                        }
                    }
                }
            }

            if (victory)
            {
                // Richer floating hall while retaining useful top-down view.
                ShapeKit.Frustum("RoundDais", stage.transform, new Vector3(0, -.3f, -1.4f), 1.25f, 1.22f, .24f, mist, 64);
                ShapeKit.Frustum("GoldDais", stage.transform, new Vector3(0, -.06f, -1.4f), 1.23f, 1.23f, .035f, Material("D7B75A", .35f, ref a), 64);
                ShapeKit.Frustum("DarkRim", stage.transform, new Vector3(0, -.025f, -1.4f), 1.2f, 1.2f, .025f, mist, 64);
                ShapeKit.Frustum("ShadowPlate", stage.transform, new Vector3(0, -.45f, -1.4f), 1.35f, 1.35f, .15f, mist, 64);
                ShapeKit.Frustum("CircularStudioFloor", stage.transform, new Vector3(0, .002f, -1.4f), .57f, .57f, .003f, Material("B9AEC8", 0, ref a), 48);
                Wizard = ShapeKit.Socket("WizardPodium", stage.transform, new Vector3(0, 0, -1.4f));
                podiumOrigin = Wizard.localPosition;
                Wizard.localRotation = Quaternion.Euler(0, 155, 0);
                Wizard.localScale = Vector3.one * 1.22f;

                // Local copy must be parented under the podium prior to wardrobe initialization.
                var copy = Wizard.gameObject.AddComponent<WizardAppearance>(); copy.enabled = false;
                appearance = copy;
                copy.clothPresets = source.clothPresets; copy.trimPresets = source.trimPresets; copy.Build();
                copy.SetPresentationPalette(source.PaletteIndex);
                if (wearLocalLook && copy.Wardrobe != null)
                {
                    var owned = new List<Oddment>();

                    // Equipped ids that no longer resolve to an item are skipped.
                    foreach (var id in OddmentStore.Current.Profile.equipped)
                    {
                        var item = OddmentStore.Current.Find(id);
                        if (item != null) owned.Add(item);
                    }

                    copy.Wardrobe.SetLook(owned, false);
                    copy.Wardrobe.SetSkin(WizardSkin.Saved);
                }
                copy.PoseVictory(Time.unscaledTime, 2, 0);
                // Starts on emote 2 with a fresh clock, matching the PoseVictory call above.
                emote = 2; start = Time.unscaledTime;
            }

            var cameraObject = new GameObject("CollectorCamera", typeof(Camera));
            cameraObject.transform.SetParent(stage.transform, false); camera = cameraObject.GetComponent<Camera>();
            // Default cabinet framing. The victory branch below replaces it with a higher view
            // aimed at the podium.
            camera.transform.localPosition = new Vector3(0, 2.3f, -10);
            camera.transform.LookAt(stage.transform.position + new Vector3(0, 1.6f, 0));
            if (victory)
            {
                // Elevated three-quarter frame with vertical/placement headroom.
                camera.transform.localPosition = new Vector3(0, 3f, -10);
                camera.transform.LookAt(stage.transform.position + new Vector3(0, 1.15f, -1.4f));
            }
            camera.orthographic = true; camera.orthographicSize = victory ? 1.85f : 2.3f; camera.nearClipPlane = .1f; camera.farClipPlane = 18;
            camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = Color.clear;
            // The width is fixed at 1400 and the height follows the clamped aspect. The default
            // 1.5555556 gives 900.
            Texture = new RenderTexture(1400, Mathf.RoundToInt(1400 / Mathf.Clamp(aspect, .5f, 3f)), 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { antiAliasing = 2 };
            Texture.Create(); camera.targetTexture = Texture;
            var presentation = StorybookPresentation.LightStage(stage.transform, stage.transform.position + Vector3.up * 1.5f);
            // Wizard exists only in the victory scene, so the cabinet stage never sets a
            // presentation key.
            if (Wizard != null) Wizard.GetComponent<WizardAppearance>().Wardrobe.SetPresentationKey(presentation);
        }

        public void HideItems()
        {
            // Deactivates the item sockets, which Build names "Item0" to "Item8".
            if (stage != null) foreach (Transform child in stage.transform) if (child.name.StartsWith("Item")) child.gameObject.SetActive(false);
        }

        public void RenderNow() { if (camera != null) camera.Render(); }

        private void Update()
        {
            // Only the victory scene has a Wizard. That also guarantees appearance is set before
            // it is used below.
            if (Wizard == null) return;
            float age = Time.unscaledTime - start;

            // Position and rotation are reset every frame before posing, so pose code starts from
            // the podium's base transform.
            Wizard.localPosition = podiumOrigin;
            Wizard.localRotation = Quaternion.Euler(0, 155, 0);

            if (imported != null) UpdateCelebration();
            else appearance.PoseVictory(Time.unscaledTime, emote, age, UiMotion.Reduced);
            // Refits the camera to the wizard at most every .2 seconds, and only once the look is
            // ready.
            if (appearance.Wardrobe.LookReady && Time.unscaledTime >= nextFit)
            {
                nextFit = Time.unscaledTime + .2f;
                OddmentPreview.FitTallLook(camera, Wizard, .32f);
            }
        }

        private void OnEnable() {
            if (stage != null) stage.SetActive(true);
        }

        private void OnDisable() {
            // A hidden stage drops its celebration, so re-enabling it starts from the emote pose.
            if (imported != null) Clear();
            if (stage != null) stage.SetActive(false);
        }

        private void OnDestroy() { if (stage != null) Destroy(stage); if (Texture != null) { Texture.Release(); Destroy(Texture); } }

        private static Material Material(string hex, float metal, ref Materials a)
        {
            // The hex string is given without '#'. Each material is added to the stage's list so
            // it can be found later.
            ColorUtility.TryParseHtmlString("#" + hex, out Color c);
            var m = new Material(Shader.Find("Universal Render Pipeline/Lit")); m.SetColor("_BaseColor", c);
            m.SetFloat("_Smoothness", .35f); m.SetFloat("_Metallic", metal); a.materials.materials.Add(m);
            return m;
        }
        private GameObject stage;
        private Camera camera;
        private int emote;
        private CelebrationClip imported;
        private string storedId;
        private IShopInventory storedInventory;
        private bool pending;
        private int look;
        private readonly List<WearableRig> rigs = new List<WearableRig>();
        private float start, nextFit;
        private Vector3 podiumOrigin;
        private WizardAppearance appearance;
    }
}
