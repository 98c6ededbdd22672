/*
 * Builds a scalable picture of either a keyboard with mouse or a gamepad out of generated UI
 * objects, and lights its parts from a highlighted input path or from live device state. Configure
 * builds the layout into a fixed 600×270 drawing, registering each drawn part in a list and in a
 * lookup keyed by input path. Fit scales that drawing to this component's rect. Refresh then
 * recolours every part, fills trigger bars, moves stick knobs and shows a spare key for inputs
 * that have no part of their own. Two mesh graphics at the end draw the round caps and the
 * controller body.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace Torrinex
{
    /// <summary>Drawn image of a keyboard with mouse or of a controller. Parts
    /// light up when their path is highlighted or pressed.</summary>
    public sealed class InputDeviceDiagram : MonoBehaviour
    {
        /// <summary>
        /// Refresh walks this list in order; byPath finds the same objects by path, except for the
        /// spare key, which is kept only here.
        /// </summary>
        readonly List<Part> parts = new List<Part>();
        readonly Dictionary<string, Part> byPath = new Dictionary<string, Part>();
        RectTransform drawing;
        Font font;
        PromptDevice device = (PromptDevice)(-1);
        Part extra;
        /// <summary>
        /// Never null: Refresh turns a null highlight into the empty string, which means nothing is
        /// highlighted.
        /// </summary>
        string highlightedPath = "";
        public PromptDevice Device { get { return device; } }
        /// <summary>Path currently highlighted.</summary>
        public string HighlightedPath { get { return highlightedPath; } private set { highlightedPath = value; } }
        /// <summary>
        /// A null path is looked up as the empty string, and no part is registered under that.
        /// </summary>
        public bool Contains(string path) { return byPath.ContainsKey(path ?? ""); }
        /// <summary>
        /// Returns the 0 to 1 pressure that the last Refresh stored for the part, or 0 for a path
        /// with no part.
        /// </summary>
        public float Value(string path)
        {
            if (!byPath.TryGetValue(path, out var part)) return 0;
            return part.value;
        }
        /// <summary>How far a stick knob is pushed from its rest mark.</summary>
        public Vector2 StickOffset(string path)
        {
            // Only stick rings have a moving knob, so any other path yields zero; a stick's offset
            // is at most 14 units long.
            if (!byPath.TryGetValue(path, out var part) || part.moving == null) return Vector2.zero;
            return part.moving.anchoredPosition - part.origin;
        }

        /// <summary>
        /// Rebuilds only when the device kind changes or nothing has been drawn yet; otherwise
        /// repeated calls keep the current parts.
        /// </summary>
        public void Configure(PromptDevice next)
        {
            if (device == next && drawing != null) return;
            device = next;
            parts.Clear();
            byPath.Clear();
            extra = null;
            // Destroy takes effect only at the end of the frame, so the old drawing is hidden
            // first to keep it from showing alongside the new one.
            if (drawing != null) { drawing.gameObject.SetActive(false); Destroy(drawing.gameObject); }
            font = Resources.Load<Font>("Fonts/Oswald-Medium");
            // All layout coordinates below are in this 600×270 space, centred in the component.
            drawing = Rect("Drawing", transform, 0, 0, 600, 270);
            drawing.anchorMin = drawing.anchorMax = drawing.pivot = new Vector2(.5f, .5f);
            drawing.anchoredPosition = Vector2.zero;
            if (device == PromptDevice.Keyboard) KeyboardLayout(); else ControllerLayout();
            Fit();
        }

        void OnRectTransformDimensionsChange() { Fit(); }
        /// <summary>
        /// Uses the smaller of the two ratios so the whole drawing fits; a 300×270 rect gives
        /// min(0.5, 1) = 0.5.
        /// </summary>
        void Fit()
        {
            if (drawing == null) return;
            Rect area = ((RectTransform)transform).rect;
            drawing.localScale = Vector3.one * Mathf.Min(area.width / 600, area.height / 270);
        }

        /// <summary>
        /// When live is false, parts show only the highlight; when true, device readings also light
        /// parts, fill bars and move knobs.
        /// </summary>
        public void Refresh(string highlighted, bool live, Gamepad pad, Keyboard keyboard, Mouse mouse)
        {
            highlightedPath = highlighted ?? "";
            var showedPath = highlightedPath;
            if (extra != null)
            {
                if (live && device == PromptDevice.Keyboard && keyboard != null)
                {
                    // Takes the first pressed key that has no part of its own; its path is built
                    // as "k/" plus the key name, the same form Key registers.
                    foreach (var key in keyboard.allKeys)
                        if (key.isPressed && !byPath.ContainsKey("k/" + key.name))
                        {
                            showedPath = "k/" + key.name;
                            break;
                        }
                }
                if (live && device != PromptDevice.Keyboard && pad != null)
                    foreach (var control in pad.allControls)
                        if (control is ButtonControl button && !button.synthetic && !button.noisy && button.isPressed)
                        {
                            // The control path starts with the pad's path and a slash, so
                            // stripping them leaves a pad-relative path such as "dpad/up", the
                            // form used by parts and by Resolve.
                            string pressed = control.path.Substring(pad.path.Length + 1);
                            if (!byPath.ContainsKey(pressed)) { showedPath = pressed; break; }
                        }
                // Shown only for a non-empty path with no part of its own; a highlighted path that
                // has a part hides the spare key.
                bool wanted = !string.IsNullOrEmpty(showedPath) && !byPath.ContainsKey(showedPath);
                extra.cap.gameObject.SetActive(wanted);
                extra.path = wanted ? showedPath : "";
                extra.label.text = wanted ? KeyName(showedPath) : "";
            }
            foreach (var part in parts)
            {
                var control = Resolve(part.path, pad, keyboard, mouse);
                // Pressure is clamped to 0..1; a stick instead uses the length of its vector, so
                // any direction counts as a press.
                float pressed = live && control is AxisControl axis ? Mathf.Clamp01(axis.ReadValue()) : 0;
                if (live && control is StickControl stickControl) pressed = Mathf.Clamp01(stickControl.ReadValue().magnitude);
                part.value = pressed;
                // A stick ring also counts as focused when a direction under it is highlighted, so
                // "leftStick/up" focuses "leftStick".
                bool focused = highlightedPath.Length > 0 && (part.path == highlightedPath
                    || ((part.path == "leftStick" || part.path == "rightStick")
                        && highlightedPath.StartsWith(part.path + "/", System.StringComparison.Ordinal)));
                // Pressure above 0.15 lights a part even when it is not highlighted.
                part.cap.color = focused || pressed > 0.15f ? MenuArt.FocusGold : MenuArt.Surface;
                if (part.fill != null) { part.fill.fillAmount = pressed; part.fill.color = MenuArt.Primary; }
                if (part.moving != null)
                {
                    // The stick vector is clamped to unit length and scaled to 14 units: (1, 1)
                    // becomes about (0.707, 0.707) × 14 ≈ (9.9, 9.9).
                    Vector2 push = live && control is StickControl stick ? Vector2.ClampMagnitude(stick.ReadValue(), 1) * 14 : Vector2.zero;
                    // Without live input, a highlighted stick direction previews as a full 14-unit
                    // push; any suffix other than up, down or left pushes right.
                    if (!live && focused && highlightedPath.Contains("/"))
                        push = highlightedPath.EndsWith("/up") ? Vector2.up * 14
                            : highlightedPath.EndsWith("/down") ? Vector2.down * 14
                            : highlightedPath.EndsWith("/left") ? Vector2.left * 14 : Vector2.right * 14;
                    part.moving.anchoredPosition = part.origin + push;
                }
            }
        }

        /// <summary>
        /// Paths starting "k/" or "m/" are resolved on the keyboard or mouse without the prefix,
        /// and all others on the pad; a missing device gives null, so that part reads as unpressed.
        /// </summary>
        static InputControl Resolve(string path, Gamepad pad, Keyboard keyboard, Mouse mouse)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (path.StartsWith("k/")) return keyboard?.TryGetChildControl<InputControl>(path.Substring(2));
            if (path.StartsWith("m/")) return mouse?.TryGetChildControl<InputControl>(path.Substring(2));
            return pad?.TryGetChildControl<InputControl>(path);
        }

        // ----- layouts ----------------------------------------------------

        void ControllerLayout()
        {
            // Sony layouts swap the left stick and the d-pad: the stick centre goes to (235, 181)
            // and the d-pad to (170, 117), instead of (170, 113) and (240, 184).
            bool sony = InputPresentation.Sony(device);
            var body = (MaskableGraphic)Rect("Body", drawing, 90, 64, 420, 202).gameObject.AddComponent<ControllerShell>();
            body.color = MenuArt.Primary;
            body.raycastTarget = false;
            Add("leftTrigger", "LT", 120, 0, 80, 37, trigger: true);
            Add("rightTrigger", "RT", 400, 0, 80, 37, trigger: true);
            Add("leftShoulder", "LB", 105, 41, 108, 32);
            Add("rightShoulder", "RB", 387, 41, 108, 32);
            float cx = sony ? 235f : 170f, cy = sony ? 181f : 113f, fx = sony ? 170f : 240f, fy = sony ? 117f : 184f;
            Stick("leftStick", "leftStickPress", "L", cx, cy);
            Stick("rightStick", "rightStickPress", "R", 365, 181);
            // Each d-pad arm is a 28-unit square whose near edge sits 12 units from the d-pad
            // centre.
            Add("dpad/up", "^", fx - 14, fy - 40, 28, 28);
            Add("dpad/down", "v", fx - 14, fy + 12, 28, 28);
            Add("dpad/left", "<", fx - 40, fy - 14, 28, 28);
            Add("dpad/right", ">", fx + 12, fy - 14, 28, 28);
            Add("buttonNorth", "y", 412, 77, 36, 36);
            Add("buttonWest", "x", 376, 113, 36, 36);
            Add("buttonEast", "b", 448, 113, 36, 36);
            Add("buttonSouth", "a", 412, 149, 36, 36);
            Add("select", "back", 252, 91, 28, 28);
            Add("start", "start", 320, 91, 28, 28);
            if (sony)
                Add("touchpadButton", null, 284, 79, 32, 44);
            // The spare key sits below the body and is hidden until Refresh needs it.
            ExtraKey(252, 236);
        }

        /// <summary>
        /// Draws a 58-unit ring under the stick path and a 44-unit knob under the press path, both
        /// centred on (x, y), so a click lights the knob and a push moves it.
        /// </summary>
        void Stick(string path, string press, string label, float x, float y)
        {
            var stick = Add(path, null, x - 29, y - 29, 58, 58, round: true);
            var knob = Add(press, null, x - 22, y - 22, 44, 44, label, round: true);
            stick.moving = knob.cap.rectTransform;
            // Recorded after Add has placed the knob, so it is the knob's rest position that
            // Refresh and StickOffset measure from.
            stick.origin = stick.moving.anchoredPosition;
            stick.cap.color = MenuArt.Inset;
        }

        /// <summary>
        /// Glyph names y, a, b and x force a round cap. A later part with the same path replaces
        /// the earlier one in byPath, but both stay in the list.
        /// </summary>
        Part Add(string path, string glyph, float x, float y, float w, float h, string legend = null, bool round = false, bool trigger = false)
        {
            round |= glyph == "y" || glyph == "a" || glyph == "b" || glyph == "x";
            var area = Rect(path, drawing, x, y, w, h);
            var body = round ? (MaskableGraphic)area.gameObject.AddComponent<InputDiagramDisc>() : MenuArt.Panel(area, MenuArt.Surface, false);
            body.color = MenuArt.Surface;
            body.raycastTarget = false;
            var part = new Part { path = path, cap = body };
            parts.Add(part);
            byPath[path] = part;
            if (glyph != null)
            {
                // The glyph is inset 4 units at the sides and 3 at the top, and is shorter on
                // triggers to leave room for the fill bar.
                var icon = Rect("Glyph", area, 4, 3, w - 8, h - (trigger ? 10 : 6)).gameObject.AddComponent<InputGlyph>();
                icon.control = glyph;
                icon.device = device;
                icon.color = MenuArt.Text;
                icon.raycastTarget = false;
                // When a glyph is drawn, its Legend replaces any legend that was passed in.
                legend = icon.Legend;
            }
            // Trigger labels stop 6 units short of the bottom, the height of the fill bar strip.
            if (!string.IsNullOrEmpty(legend)) part.label = Label(area, legend, 0, 0, w, h - (trigger ? 6 : 0), glyph != null ? 17 : 16);
            if (trigger)
            {
                // A real fill bar, not a bare expanding rectangle — pressure reads as filling.
                var bar = MenuArt.Panel(Rect("Fill", area, 5, h - 6, w - 10, 3), MenuArt.Primary, false);
                bar.type = Image.Type.Filled;
                bar.fillMethod = Image.FillMethod.Horizontal;
                bar.fillAmount = 0;
                bar.raycastTarget = false;
                part.fill = bar;
            }
            return part;
        }

        /// <summary>
        /// Key rows sit at y 33, 67, 101, 135, 169 and 203, each 29 units tall; ordinary keys are
        /// 30 wide on a 33-unit pitch.
        /// </summary>
        void KeyboardLayout()
        {
            MenuArt.Panel(Rect("Board", drawing, 0, 26, 492, 208), MenuArt.Primary, false).raycastTarget = false;
            Key("escape", "Esc", 8f, 33, 35);
            for (int i = 1; i <= 12; i++) Key("f" + i, "F" + i, 48 + (i - 1) * 36, 33, 32);
            string[] row1 = { "backquote", "1", "2", "3", "4", "5", "6", "7", "8", "9", "0", "minus", "equals" };
            // Index 0, 11 and 12 get symbol labels (`, - and =) instead of their names; the digit
            // keys use their own names as labels.
            for (int i = 0; i < row1.Length; i++) Key(row1[i], i == 12 ? "=" : i == 11 ? "-" : (i == 0 ? "`" : row1[i]), 8 + i * 33, 67, 30);
            Key("backspace", "←", 437, 67, 47);
            Key("tab", "TAB", 8, 101, 44);
            string alpha = "qwertyuiop";
            for (int i = 0; i < alpha.Length; i++) Key(alpha[i].ToString(), alpha[i].ToString().ToUpperInvariant(), 56 + i * 33, 101, 30);
            Key("leftBracket", "[", 386, 101, 30);
            Key("rightBracket", "]", 419, 101, 30);
            Key("backslash", "\\", 452, 101, 32);
            Key("capsLock", "CAPS", 8, 135, 53);
            string home = "asdfghjkl";
            for (int i = 0; i < home.Length; i++) Key(home[i].ToString(), home[i].ToString().ToUpperInvariant(), 65 + i * 33, 135, 30);
            Key("semicolon", ";", 362, 135, 30);
            Key("quote", "'", 395, 135, 30);
            Key("enter", "ENTER", 428, 135, 56);
            Key("leftShift", "SHIFT", 8f, 169, 68);
            string shift = "zxcvbnm";
            for (int i = 0; i < shift.Length; i++) Key(shift[i].ToString(), shift[i].ToString().ToUpperInvariant(), 80 + i * 33, 169, 30);
            Key("comma", ",", 311, 169, 30);
            Key("period", ".", 344, 169, 30);
            Key("slash", "/", 377, 169, 30);
            Key("rightShift", "SHIFT", 410, 169, 74);
            Key("leftCtrl", "CTRL", 8, 203, 44);
            Key("leftAlt", "ALT", 56, 203, 38);
            Key("space", "SPACE", 98, 203, 194);
            Key("rightAlt", "ALT", 296, 203, 38);
            Key("leftArrow", "←", 338, 203, 34);
            Key("downArrow", "↓", 376, 203, 34);
            Key("upArrow", "↑", 414, 203, 32);
            Key("rightArrow", "→", 450, 203, 34);
            // The mouse panel to the right of the board; its parts use the "m/" prefix so Resolve
            // reads them from the mouse.
            MenuArt.Panel(Rect("Arrows", drawing, 510, 64, 84, 135), MenuArt.Primary, false).raycastTarget = false;
            Add("m/leftButton", null, 517, 71, 33, 58, "L");
            Add("m/rightButton", null, 554, 71, 33, 58, "R");
            Add("m/middleButton", null, 535, 138, 35, 25, "PGUP");
            Add("m/backButton", null, 515, 172, 33, 22, "4");
            Add("m/forwardButton", null, 553, 172, 35, 22, "5");
            ExtraKey(504, 208);
        }

        /// <summary>A spare key, hidden until an input without its own part
        /// is highlighted or pressed.</summary>
        void ExtraKey(float x, float y)
        {
            // An empty legend makes Add skip the label, so the label is created here. The part is
            // dropped from byPath so it never counts as an input that has its own part. It stays
            // in the list, so Refresh still colours it.
            extra = Add("extra", null, x, y, 96, 30, "");
            extra.label = Label(extra.cap.transform, "", 0, 0, 96, 30, 13);
            byPath.Remove("extra");
            extra.cap.gameObject.SetActive(false);
        }

        // Typical keyboard wording; anything unusual keeps its raw name.
        static string KeyName(string path)
        {
            // "k/numpad" is 8 characters long, so "k/numpad5" becomes "Num 5".
            if (path.StartsWith("k/numpad")) return "Num " + path.Substring(8);
            // Other keys and mouse buttons lose only their prefix: "k/leftShift" becomes
            // "leftShift".
            if (path.StartsWith("k/")) return path.Substring(2);
            if (path.StartsWith("m/")) return path.Substring(2);
            return path;
        }

        Text Label(Transform parent, string value, float x, float y, float w, float h, int size)
        {
            var text = Rect("Legend", parent, x, y, w, h).gameObject.AddComponent<Text>();
            text.font = font;
            text.text = value;
            text.fontSize = size;
            text.color = MenuArt.Text;
            text.alignment = TextAnchor.MiddleCenter;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            return text;
        }

        /// <summary>
        /// Places the rect by its top-left corner with y measured downward, so (90, 64) becomes
        /// anchoredPosition (90, -64).
        /// </summary>
        public static RectTransform Rect(string name, Transform parent, float x, float y, float w, float h)
        {
            var area = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            area.SetParent(parent, false);
            area.pivot = area.anchorMin = area.anchorMax = new Vector2(0, 1);
            area.anchoredPosition = new Vector2(x, -y);
            area.sizeDelta = new Vector2(w, h);
            return area;
        }

        /// <summary>
        /// Every key is 29 units tall and is registered under "k/" plus its control name.
        /// </summary>
        void Key(string path, string label, float x, float y, float w = 30) =>
            Add("k/" + path, null, x, y, w, 29, label);

        /// <summary>
        /// fill is set only on triggers, moving and origin only on stick rings, and label only when
        /// a legend was drawn; value holds the last pressure Refresh read.
        /// </summary>
        sealed class Part
        {
            public string path;
            public Graphic cap;
            public Image fill;
            public RectTransform moving;
            public Vector2 origin;
            public Text label;
            public float value;
        }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class InputDiagramDisc : MaskableGraphic
    {
        /// <summary>
        /// Draws an ellipse filling the rect as a fan: vertex 0 is the centre and vertices 1 to 64
        /// lie on the rim.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            var r = GetPixelAdjustedRect();
            mesh.AddVert(r.center, color, Vector2.zero);
            const int segments = 64;
            for (int i = 0; i < segments; i++)
            {
                // The angle advances by 2π/64 per vertex, covering the full turn over 64 steps.
                float a = i * Mathf.PI / (segments / 2);
                mesh.AddVert(r.center + new Vector2(Mathf.Cos(a) * r.width, Mathf.Sin(a) * r.height) * 0.5f, color, Vector2.zero);
            }
            // The last triangle wraps round: (63 + 1) % 64 + 1 = 1 joins the final rim vertex back
            // to the first.
            for (int i = 0; i < segments; i++) mesh.AddTriangle(0, i + 1, (i + 1) % segments + 1);
        }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class ControllerShell : MaskableGraphic
    {
        /// <summary>
        /// Corner points of the body outline as fractions of the rect, with y increasing upward, in
        /// order round a closed loop.
        /// </summary>
        static readonly Vector2[] Contour =
        {
            new Vector2(.15f, .97f), new Vector2(.32f, 1), new Vector2(.5f, .97f), new Vector2(.68f, 1),
            new Vector2(.85f, .97f), new Vector2(.94f, .85f), new Vector2(.99f, .36f), new Vector2(1f, .16f),
            new Vector2(.96f, .05f), new Vector2(.88f, .02f), new Vector2(.8f, .08f), new Vector2(.67f, .2f),
            new Vector2(.33f, .2f), new Vector2(.2f, .08f), new Vector2(.12f, .02f), new Vector2(.04f, .05f),
            new Vector2(0, .16f), new Vector2(.01f, .36f), new Vector2(.06f, .85f)
        };

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            var r = GetPixelAdjustedRect();
            Vector2 P(Vector2 p) => new Vector2(r.xMin + p.x * r.width, r.yMin + p.y * r.height);
            // The fan centre sits at (0.5, 0.65), above the notch between the grips, which the
            // outline dips down to at y 0.2.
            mesh.AddVert(P(new Vector2(.5f, .65f)), color, Vector2.zero);
            for (int i = 0; i < Contour.Length; i++)
            {
                // Each corner becomes a quadratic curve from the midpoint of the previous edge to
                // the midpoint of the next, with the corner point as its control, which rounds
                // every corner.
                Vector2 p0 = (Contour[(i + Contour.Length - 1) % Contour.Length] + Contour[i]) * .5f;
                Vector2 p1 = Contour[i];
                Vector2 p2 = (Contour[i] + Contour[(i + 1) % Contour.Length]) * .5f;
                const int steps = 6;
                for (int j = 0; j < steps; j++)
                {
                    // t runs from 0 to 5/6; the curve's end is the next corner's t = 0 point, so
                    // each point is added only once.
                    float t = j / (float)steps;
                    mesh.AddVert(P((1 - t) * (1 - t) * p0 + 2 * (1 - t) * t * p1 + t * t * p2), color, Vector2.zero);
                }
            }
            // The 19 outline points give 114 rim vertices, and the fan wraps from the last one
            // back to vertex 1.
            int count = Contour.Length * 6;
            for (int i = 0; i < count; i++) mesh.AddTriangle(0, i + 1, (i + 1) % count + 1);
        }
    }
}
