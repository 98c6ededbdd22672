/*
 * Three menu UI pieces live here. MenuStage builds a home stage at a fixed far-off point and gives
 * it its own camera, which renders into a 16:9 texture shown on a backdrop image; the camera
 * drifts on slow sine waves and leans toward the mouse or right stick. Stand moves a portrait's
 * rig onto the dais, and Ground re-seats its feet for several frames. Each frame, the dais top is
 * projected into image space for anchored art, and a name tag is kept above the character.
 * MenuGradient draws a horizontal fade strip, and MenuPromptStrip turns bracketed control tokens
 * in a Text into rows of input glyphs.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace Torrinex
{
    /// <summary>
    /// Turns the title screen's backdrop into a live view: a private camera renders
    /// the home stage and the standing character into the texture behind the menu
    /// pages, at a fixed 16:9 aspect.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public sealed class MenuStage : MonoBehaviour
    {
        /// <summary>
        /// Every stage-relative position is offset from this point: the stage is built here, and
        /// the camera sits at Origin plus HomeLens.
        /// </summary>
        static readonly Vector3 Origin = new Vector3(6000f, 400f, 6000f);
        /// <summary>
        /// Evaluated once when the class loads: true outside batch mode, and in batch mode only
        /// when the command line contains one particular argument.
        /// </summary>
        static readonly bool Live = !Application.isBatchMode ||
            System.Array.IndexOf(Environment.GetCommandLineArgs(), caa.eei.BRi()) >= 0;
        private Courtyard world;
        private RawImage backdrop;
        private bool home;
        private Transform stage, dais, standing;
        private OddmentPreview owner;
        private RectTransform nameTag;
        private float feetY;
        /// <summary>
        /// Frames of re-grounding left. Stand sets it to 45, and LateUpdate counts it down.
        /// </summary>
        private int settle;
        private Transform contact;
        private Camera lens;
        private RenderTexture target;
        private Vector2 lean;
        private Material contactMaterial;
        /// <summary>
        /// Unscaled time of the last mouse movement. Starting at -100 keeps clock minus this far
        /// above the 4 second window, so the mouse is ignored until it first moves.
        /// </summary>
        private float pointerMoved = -100f;
        const int DepthBits = 24;

        /// <summary>
        /// PlaceName uses feet as the vertical reference when it positions the tag.
        /// </summary>
        public void Follow(RectTransform tag, float feet) { nameTag = tag; feetY = feet; }

        /// <summary>
        /// Reuses an existing component, so calling this again only swaps the references instead of
        /// stacking duplicates.
        /// </summary>
        public static void Attach(GameObject menu, Courtyard world, RawImage backdrop, bool home)
        {
            MenuStage stage = menu.GetComponent<MenuStage>();
            if (stage == null) stage = menu.AddComponent<MenuStage>();
            stage.world = world;
            stage.backdrop = backdrop;
            stage.home = home;
        }

        void LateUpdate()
        {
            bool active = backdrop != null && backdrop.gameObject.activeInHierarchy &&
                world != null && world.Craft != null && Live;
            // A destroyed portrait compares equal to null in Unity, so the rig it handed over is
            // destroyed too and the contact quad is hidden.
            if (standing != null && owner == null) { Destroy(standing.gameObject); standing = null; if (contact != null) contact.gameObject.SetActive(false); }
            // While inactive, the stage is hidden and the camera disabled, but the texture is kept
            // for reuse.
            if (!active) { if (stage != null) stage.gameObject.SetActive(false); if (lens != null) lens.enabled = false; return; }
            if (stage == null) Build();
            stage.gameObject.SetActive(true); lens.enabled = true;
            if (dais != null) dais.gameObject.SetActive(home);
            // Clamp to world render bounds: rendering below 720p loses the frame's
            // detail, and above 1440p renders pixels no monitor displays anyway.
            int ht = Mathf.Clamp(Screen.height, 720, 1440);
            // Width follows from the clamped height. A 1080 screen gives 1920x1080, 2160 gives
            // 2560x1440, and 600 gives 1280x720.
            int wd = ht * 16 / 9;
            // The texture is rebuilt only when the height changes. It is detached from the camera
            // before release so the camera never renders into a freed texture.
            if (target == null || target.height != ht)
            {
                if (target != null) { lens.targetTexture = null; target.Release(); Destroy(target); }
                target = new RenderTexture(wd, ht, DepthBits) { antiAliasing = 4 }; target.Create();
                lens.targetTexture = target;
            }
            target.name = home ? caa.eei.BRg() : caa.eei.BRG();
            float clock = Time.unscaledTime; Vector2 look = Vector2.zero;
            var pad = UnityEngine.InputSystem.Gamepad.current;
            Vector2 right = pad?.rightStick.ReadValue() ?? Vector2.zero;
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse != null && mouse.delta.ReadValue().sqrMagnitude > 0f) pointerMoved = clock;
            // The stick wins past a small deadzone (magnitude about 0.14). It also resets
            // pointerMoved, so the mouse stays ignored until it moves again.
            if (right.sqrMagnitude > 0.02f) { look = Vector2.ClampMagnitude(right, 1f); pointerMoved = -100f; }
            else if (mouse != null && Screen.width > 0 && Application.isFocused && clock - pointerMoved < 4f)
            {
                Vector2 p = mouse.position.ReadValue();
                // Maps the pointer to -1..1 with the screen centre at 0, so x = 1440 on a 1920
                // wide screen gives 0.5.
                look = new Vector2(Mathf.Clamp(p.x / Screen.width * 2f - 1f, -1f, 1f), Mathf.Clamp(p.y / Screen.height * 2f - 1f, -1f, 1f));
            }
            // Smoothstep per axis keeps the sign and softens small inputs: 0.25 becomes 0.15625,
            // while 0.5 stays 0.5.
            look = new Vector2(Mathf.Sign(look.x) * Mathf.SmoothStep(0f, 1f, Mathf.Abs(look.x)), Mathf.Sign(look.y) * Mathf.SmoothStep(0f, 1f, Mathf.Abs(look.y)));
            // Exponential smoothing that does not depend on frame rate. At 60 fps each frame
            // closes about 4.1% of the gap (1 - e^-0.0417).
            lean = Vector2.Lerp(lean, look, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 2.5f));
            // Three sines at unrelated frequencies give a drift that does not visibly repeat. The
            // lean adds at most 0.025 sideways and 0.009 up.
            lens.transform.position = Origin + CourtCraft.HomeLens + new Vector3(Mathf.Sin(clock * 0.09f) * 0.018f + lean.x * 0.025f, Mathf.Sin(clock * 0.07f + 1f) * 0.006f + lean.y * 0.009f, Mathf.Sin(clock * 0.05f + 2f) * 0.012f);
            // The base pitch is -2.4 degrees. Full lean adds up to 0.11 degrees of pitch and 0.22
            // degrees of yaw.
            lens.transform.rotation = Quaternion.Euler(-2.4f - lean.y * 0.11f + Mathf.Sin(clock * 0.08f) * 0.03f, lean.x * 0.22f + Mathf.Sin(clock * 0.07f + 0.7f) * 0.1f, 0f);
            backdrop.texture = target;
            // Re-measures and re-seats the rig each frame while settle counts down from Stand's
            // 45.
            if (settle > 0 && standing != null) { settle--; Ground(); }
            Vector3 feet = lens.WorldToViewportPoint(Origin + CourtCraft.HomeDaisTop);
            // Viewport y grows upward, so it is flipped into top-down image coordinates. Only
            // anchors bound to this same backdrop receive the point.
            Vector2 imagePoint = new Vector2(feet.x, 1f - feet.y);
            foreach (MenuArtAnchor anchored in backdrop.canvas.GetComponentsInChildren<MenuArtAnchor>())
                if (anchored.backdrop == backdrop) anchored.imagePoint = imagePoint;
            PlaceName();
        }

        public bool Stand(OddmentPreview portrait)
        {
            // Returns false with nothing changed when not live or when any input is missing.
            if (!Live || world == null || world.Craft == null || portrait == null || portrait.Rig == null) return false;
            if (stage == null) Build();
            if (standing != null) Destroy(standing.gameObject);
            // owner is kept so LateUpdate can drop the rig once the portrait is gone.
            standing = portrait.ReleaseRig(); owner = portrait;
            standing.SetParent(stage, false);
            standing.localPosition = CourtCraft.HomeDaisTop;
            standing.localRotation = Quaternion.Euler(0f, 160f, 0f);
            // Grounds at once and then keeps re-grounding for 45 more frames.
            settle = 45; Ground();
            return true;
        }

        void Ground()
        {
            if (standing == null) return;
            // Pushes this frame's transform changes to physics so the raycast sees colliders where
            // they are now.
            Physics.SyncTransforms();
            // Casts down from 3 units above the dais top over 8 units, on all layers and ignoring
            // triggers. A miss falls back to the stage's own height.
            float floor = Physics.Raycast(stage.position + CourtCraft.HomeDaisTop + Vector3.up * 3f, Vector3.down, out RaycastHit f, 8f, -1, QueryTriggerInteraction.Ignore) ? f.point.y : stage.position.y;
            float lowest = float.MaxValue;
            foreach (MeshFilter mesh in standing.GetComponentsInChildren<MeshFilter>())
            {
                // Only readable meshes under the footwear-named transform count; their vertices
                // are measured in world space.
                if (mesh.sharedMesh == null || !mesh.sharedMesh.isReadable || !UnderFootwear(mesh.transform)) continue;
                Renderer shown = mesh.GetComponent<Renderer>();
                if (shown == null || !shown.enabled) continue;
                Matrix4x4 to = mesh.transform.localToWorldMatrix;
                foreach (Vector3 point in mesh.sharedMesh.vertices) lowest = Mathf.Min(lowest, to.MultiplyPoint3x4(point).y);
            }
            // No readable footwear mesh: fall back to the lowest visible renderer, ignoring particles and trails.
            if (lowest == float.MaxValue) foreach (Renderer body in standing.GetComponentsInChildren<Renderer>())
                    if (body.enabled && body is not ParticleSystemRenderer && body is not TrailRenderer) lowest = Mathf.Min(lowest, body.bounds.min.y);
            // Shifts the whole rig so its lowest point lands on the floor. For example, floor
            // 400.5 and lowest 400.3 lift it by 0.2.
            if (lowest != float.MaxValue) standing.position += Vector3.up * (floor - lowest);
            // The contact quad sits 0.006 above the floor, under the rig's pivot.
            if (contact != null) { Vector3 p = standing.position; contact.position = new Vector3(p.x, floor + 0.006f, p.z); contact.gameObject.SetActive(true); }
        }

        private bool UnderFootwear(Transform t)
        {
            // Walks up the parents and stops at the rig root, so the root's own name is never
            // tested.
            for (; t != null && t != standing; t = t.parent) if (t.name == caa.eei.DX()) return true;
            return false;
        }

        /// <summary>
        /// Returns the height from the dais to the character's top, in backdrop rect units, or 0
        /// when there is nothing to measure.
        /// </summary>
        public float TopAboveDais()
        {
            if (standing == null || lens == null || backdrop == null) return 0f;
            // Starts at 1.7 above the dais top, so a short or empty rig still reserves that
            // height.
            float highest = stage.position.y + CourtCraft.HomeDaisTop.y + 1.7f;
            foreach (Renderer body in standing.GetComponentsInChildren<Renderer>())
                if (body.enabled && body is not ParticleSystemRenderer && body is not TrailRenderer)
                    highest = Mathf.Max(highest, body.bounds.max.y);
            Rect frame = backdrop.rectTransform.rect;
            Rect sample = MenuArt.Cover(16f / 9f, frame.width / Mathf.Max(1f, frame.height));
            Vector3 feet = stage.position + CourtCraft.HomeDaisTop;
            // The viewport gap is divided by the sampled height of the 16:9 image and scaled to
            // the frame. With a 0.3 gap, a sample height of 1 and a 1080 frame, the result is 324.
            return (lens.WorldToViewportPoint(new Vector3(feet.x, highest, feet.z)).y - lens.WorldToViewportPoint(feet).y) / sample.height * frame.height;
        }

        /// <summary>
        /// Also placing the tag just before canvases render catches layout changes made later in
        /// the frame.
        /// </summary>
        void OnEnable() => Canvas.willRenderCanvases += PlaceName;
        void OnDisable() => Canvas.willRenderCanvases -= PlaceName;

        void PlaceName()
        {
            if (nameTag == null || standing == null || lens == null) return;
            float top = TopAboveDais();
            // 8 unit gap, with the 44 tall tag pivoted at its centre.
            float y = -(feetY - top - 8f - 44f);
            // Skips the write when nothing changed, so the layout is not dirtied every frame.
            if (Mathf.Abs(nameTag.anchoredPosition.y - y) > 0.01f)
                nameTag.anchoredPosition = new Vector2(nameTag.anchoredPosition.x, y);
        }

        private void Build()
        {
            stage = world.Craft.BuildHomeStage(null, Origin, true);
            // The dais may be absent; LateUpdate checks for null before toggling it.
            dais = stage.Find(caa.eei.BRH());
            lens = new GameObject(caa.eei.BRh()).AddComponent<Camera>();
            lens.transform.SetParent(stage, false);
            lens.fieldOfView = 35f; lens.aspect = 16f / 9f; lens.nearClipPlane = 0.2f; lens.farClipPlane = 900f;
            // depth -10 orders this camera before default-depth cameras.
            lens.clearFlags = CameraClearFlags.Skybox; lens.depth = -10f;
            lens.GetUniversalAdditionalCameraData().renderPostProcessing = true;
            // The dais and one named stage mesh get colliders so the feet raycast can land on them.
            foreach (MeshFilter mesh in stage.GetComponentsInChildren<MeshFilter>())
                if (mesh.sharedMesh != null && mesh.GetComponent<Collider>() == null &&
                    (mesh.transform.IsChildOf(dais) || mesh.name == caa.eei.aXj()))
                    mesh.gameObject.AddComponent<MeshCollider>().sharedMesh = mesh.sharedMesh;
            GameObject planeObject = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The primitive's collider is removed so the feet raycast cannot land on the contact
            // quad.
            planeObject.name = caa.eei.BRI(); Destroy(planeObject.GetComponent<Collider>());
            contact = planeObject.transform;
            // Rotated flat onto the floor and stretched into a 1.9 by 1.25 oval footprint.
            contact.SetParent(stage, false); contact.localRotation = Quaternion.Euler(90f, 0f, 0f); contact.localScale = new Vector3(1.9f, 1.25f, 1f);
            contactMaterial = new Material(Resources.Load<Shader>(caa.eei.BcJ())) { name = caa.eei.BRI() };
            Renderer renderer = planeObject.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = contactMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
            // Stays hidden until Ground first positions it.
            planeObject.SetActive(false);
        }

        void OnDestroy()
        {
            // This component owns the material, the texture and the stage, so it frees all three.
            if (contactMaterial != null) Destroy(contactMaterial);
            if (target != null) { if (lens != null) lens.targetTexture = null; target.Release(); Destroy(target); }
            if (stage != null) Destroy(stage.gameObject);
        }
    }

    /// <summary>
    /// Horizontal gradient across the rect: holds the left colour for the first
    /// 70% of the width, then eases into the right colour.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class MenuGradient : MaskableGraphic
    {
        public const float ReadingWidth = 600f;

        /// <summary>
        /// Both ends use the same surface colour; only the alpha fades, from 0.55 to 0.
        /// </summary>
        public Color left = new Color(MenuArt.Surface.r, MenuArt.Surface.g, MenuArt.Surface.b, 0.55f);
        public Color right = new Color(MenuArt.Surface.r, MenuArt.Surface.g, MenuArt.Surface.b, 0.0f);

        /// <summary>
        /// Turning off legacy generation makes the UI call the VertexHelper overload below.
        /// </summary>
        public MenuGradient() => useLegacyMeshGeneration = false;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            const int Segments = 32;
            Rect r = rectTransform.rect;
            // 33 columns of two vertices each make 32 quads.
            for (int i = 0; i <= Segments; i++)
            {
                float t = i / (float)Segments;
                // Flat until 70% of the width, then an ease-in-out curve to the right colour.
                float shape = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.7f, 1f, t));
                Color c = Color.Lerp(left, right, shape);
                float x = Mathf.Lerp(r.xMin, r.xMax, t);
                vh.AddVert(new Vector3(x, r.yMin), c, Vector2.zero);
                vh.AddVert(new Vector3(x, r.yMax), c, Vector2.zero);
                // Two triangles close the quad between this column and the previous one.
                if (i > 0)
                {
                    // For i = 1, v = 0, giving triangles (0,1,3) and (0,3,2) across the first
                    // quad.
                    int v = (i - 1) * 2;
                    vh.AddTriangle(v, v + 1, v + 3);
                    vh.AddTriangle(v, v + 3, v + 2);
                }
            }
        }
    }
    /// <summary>
    /// Replaces its Text with generated glyph rows whenever the text holds bracketed control
    /// tokens.
    /// </summary>
    [RequireComponent(typeof(Text))]
    public sealed class MenuPromptStrip : MonoBehaviour
    {
        private Text source;
        private string previous;
        private GameObject row;
        private PromptDevice previousDevice;
        private Color previousColor;
        public bool Centered;
        /// <summary>
        /// When set, glyphs follow this device instead of the one InputPresentation detects.
        /// </summary>
        public PromptDevice? ForcedDevice;

        private void LateUpdate()
        {
            InputPresentation.Poll();
            if (source == null) source = GetComponent<Text>();
            PromptDevice d = ForcedDevice ?? InputPresentation.Device;
            // Rebuilds only when the text, the device or the colour changed since the last build.
            if (previous == source.text && previousDevice == d && previousColor == source.color) return;
            previous = source.text; previousDevice = d; previousColor = source.color;
            // Deactivated first because Destroy is deferred to the end of the frame, and the old
            // row would otherwise lay out next to the new one.
            if (row != null) { row.SetActive(false); Destroy(row); }
            // Each match is a bracketed token plus trailing text that runs to an arrow or newline.
            // "[A] Select → [B] Back" yields A/" Select " and B/" Back"; without the arrow, A
            // takes the rest of the line.
            System.Text.RegularExpressions.MatchCollection matches = System.Text.RegularExpressions.Regex.Matches(previous ?? "", "\\[([^\\[\\]]+)\\]([^→\\n]*)");
            // The plain text shows only when there are no tokens.
            source.enabled = matches.Count == 0;
            if (matches.Count == 0) return;
            row = new GameObject(caa.eei.BRF(), typeof(RectTransform), typeof(HorizontalLayoutGroup));
            RectTransform rect = (RectTransform)row.transform;
            rect.SetParent(transform, false);
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
            HorizontalLayoutGroup layout = row.GetComponent<HorizontalLayoutGroup>();
            layout.spacing = 20f;
            layout.childAlignment = Centered ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = layout.childForceExpandHeight = false;
            foreach (System.Text.RegularExpressions.Match match in matches)
            {
                GameObject group = new GameObject(caa.eei.BRf(), typeof(RectTransform), typeof(HorizontalLayoutGroup));
                group.transform.SetParent(row.transform, false);
                HorizontalLayoutGroup groupLayout = group.GetComponent<HorizontalLayoutGroup>();
                groupLayout.spacing = 8f;
                groupLayout.childAlignment = TextAnchor.MiddleLeft;
                groupLayout.childControlWidth = groupLayout.childControlHeight = true;
                groupLayout.childForceExpandWidth = groupLayout.childForceExpandHeight = false;
                // One token can expand to several controls, each getting its own glyph.
                foreach (string written in InputPresentation.Controls(match.Groups[1].Value.Trim(), d))
                {
                    // Non-keyboard devices map the written control to its pad equivalent.
                    string stop = d == PromptDevice.Keyboard ? written : InputPresentation.PadControl(written);
                    GameObject glyphObject = new GameObject(InputPresentation.Name(stop, d), typeof(RectTransform), typeof(InputGlyph), typeof(LayoutElement));
                    glyphObject.transform.SetParent(group.transform, false);
                    InputGlyph glyph = glyphObject.GetComponent<InputGlyph>();
                    glyph.control = stop; glyph.device = d; glyph.color = MenuArt.Text;
                    glyph.raycastTarget = false;
                    LayoutElement element = glyphObject.GetComponent<LayoutElement>();
                    element.preferredHeight = 30f;
                    string legend = glyph.Legend;
                    if (!string.IsNullOrEmpty(legend))
                    {
                        Text label = MakeText(glyphObject.transform, legend, TextAnchor.MiddleCenter);
                        label.fontSize = Mathf.Min(source.fontSize, 14);
                        label.color = MenuArt.Text;
                        // Legend glyphs are at least 32 wide and otherwise size to the label plus
                        // 16 padding.
                        element.preferredWidth = Mathf.Max(32f, label.preferredWidth + 16f);
                        RectTransform lr = label.rectTransform;
                        lr.anchorMin = Vector2.zero; lr.anchorMax = Vector2.one;
                        lr.offsetMin = lr.offsetMax = Vector2.zero;
                    }
                    else element.preferredWidth = 32f;
                }
                string trailing = match.Groups[2].Value.Trim();
                if (trailing.Length > 0) MakeText(group.transform, trailing, TextAnchor.MiddleLeft);
            }
        }

        /// <summary>
        /// Copies font, size and colour from the source Text so the generated labels match it.
        /// </summary>
        private Text MakeText(Transform parent, string value, TextAnchor anchor)
        {
            GameObject g = new GameObject(value, typeof(RectTransform), typeof(Text));
            g.transform.SetParent(parent, false);
            Text text = g.GetComponent<Text>();
            text.font = source.font; text.fontSize = source.fontSize; text.color = source.color;
            text.alignment = anchor; text.text = value; text.raycastTarget = false;
            return text;
        }
    }
}
