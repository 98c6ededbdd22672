// Stand-in for Unity's UI: uGUI (UnityEngine.UI), the event system (UnityEngine.EventSystems), UnityEvents
// (UnityEngine.Events), and the UI-side engine types (Canvas, CanvasGroup, CanvasRenderer, Font, Sprite, TextMesh,
// RectTransformUtility, the IMGUI GUI/GUIStyle/GUISkin/GUIContent). STATE only: nothing is drawn, no mesh is built
// (Graphic.OnPopulateMesh is never called). What is real: properties and their defaults, selection and focus
// (EventSystem, Selectable, InputField with a minimal text editor fed by InputField.TypeCharacter), Button clicks,
// Slider/Scrollbar/ScrollRect values, a simple horizontal/vertical layout pass, text size estimates
// (Text.preferredWidth/Height from character counts), Canvas.willRenderCanvases and OnGUI once per frame (from
// Engine.BeforeRender). The player's screen print (player/ScreenPrint.cs) reads this state.
// Written from the game's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    public enum PersistentListenerMode { EventDefined, Void, Object, Int, Float, String, Bool }
    public enum UnityEventCallState { Off = 0, EditorAndRuntime = 1, RuntimeOnly = 2 }

    /// <summary>Runtime listeners only (there is no serialised scene to carry persistent ones).</summary>
    [Serializable]
    public abstract partial class UnityEventBase
    {
        internal readonly List<Delegate> listeners = new List<Delegate>();
        internal void Add(Delegate d) { if (d != null) listeners.Add(d); }
        internal void Remove(Delegate d) { int i = listeners.LastIndexOf(d); if (i >= 0) listeners.RemoveAt(i); }
        /// <summary>A snapshot, so listeners may add or remove listeners while the event runs.</summary>
        internal Delegate[] Snapshot() => listeners.ToArray();
        public void RemoveAllListeners() => listeners.Clear();
        public int GetPersistentEventCount() => 0;
        public Object GetPersistentTarget(int index) => null;
        public string GetPersistentMethodName(int index) => "";
        public void SetPersistentListenerState(int index, UnityEventCallState state) { }
        public override string ToString() => base.ToString() + " " + GetType().FullName;
    }

    [Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() { foreach (UnityAction a in Snapshot()) a(); }
    }
    [Serializable]
    public partial class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in Snapshot()) a(arg0); }
    }
    [Serializable]
    public partial class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1) { foreach (UnityAction<T0, T1> a in Snapshot()) a(arg0, arg1); }
    }
    [Serializable]
    public partial class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) { foreach (UnityAction<T0, T1, T2> a in Snapshot()) a(arg0, arg1, arg2); }
    }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    [Flags] public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextAlignment { Left = 0, Center = 1, Right = 2 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
    public enum SpritePackingMode { Tight = 0, Rectangle = 1 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }
    public enum TextClipping { Overflow = 0, Clip = 1 }
    public enum ImagePosition { ImageLeft = 0, ImageAbove = 1, ImageOnly = 2, TextOnly = 3 }

    /// <summary>Per-frame UI work hung on the engine loop: layout, Canvas.willRenderCanvases, then OnGUI.</summary>
    static class UIFrame
    {
        [ModuleInitializer]
        internal static void Init()
        {
            Resources.loaders[typeof(Font)] = path => new Font(System.IO.Path.GetFileNameWithoutExtension((path.StartsWith("builtin:") ? path.Substring(8) : path).Replace('\\', '/')));
            Engine.BeforeRender += Run;
        }

        static void Run()
        {
            Canvas.SendWillRenderCanvases();
            GUI.RunOnGUI();
        }
    }

    /// <summary>A root screen-space canvas drives its RectTransform to cover the screen (in screen units: RootRect's
    /// root space is the screen, so the CanvasScaler's factor is reported by scaleFactor but not applied to the rectangle).</summary>
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public sealed partial class Canvas : Behaviour
    {
        static readonly List<Canvas> enabledCanvases = new List<Canvas>();
        RenderMode renderModeField = RenderMode.ScreenSpaceOverlay;
        void OnEnable() { if (!enabledCanvases.Contains(this)) enabledCanvases.Add(this); Drive(); }
        void OnDisable() => enabledCanvases.Remove(this);
        internal override void OnAttached() => Drive();
        /// <summary>Unity keeps a root overlay or camera canvas's rectangle equal to the screen.</summary>
        internal void Drive()
        {
            if (renderModeField == RenderMode.WorldSpace || !(transform is RectTransform rt) || !isRootCanvas) return;
            var size = new Vector2(Screen.width, Screen.height);
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.zero; rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size; rt.anchoredPosition = new Vector2(size.x * 0.5f, size.y * 0.5f);
        }
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases preWillRenderCanvases;
        public static event WillRenderCanvases willRenderCanvases;

        float scaleFactorField = 1f;
        public RenderMode renderMode { get => renderModeField; set { renderModeField = value; Drive(); } }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int renderOrder => sortingOrder;
        public int targetDisplay { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public bool pixelPerfect { get; set; }
        public bool overridePixelPerfect { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;
        public float normalizedSortingGridSize { get; set; } = 0.1f;
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        public bool vertexColorAlwaysGammaSpace { get; set; }

        /// <summary>The scale: a CanvasScaler on a root canvas decides it (as its Update would), else the value set.</summary>
        public float scaleFactor
        {
            get
            {
                if (isRootCanvas && renderMode != RenderMode.WorldSpace && gameObject != null && gameObject.GetComponent<CanvasScaler>() is CanvasScaler s && s.enabled)
                    return s.ComputeScaleFactor();
                return scaleFactorField;
            }
            set => scaleFactorField = value <= 0f ? 1f : value;
        }

        /// <summary>The nearest enabled Canvas above this one, if any.</summary>
        internal Canvas ParentCanvas
        {
            get
            {
                for (var t = transform?.parent; t != null; t = t.parent)
                    if (t.gameObject.GetComponent<Canvas>() is Canvas c && c.enabled) return c;
                return null;
            }
        }
        public bool isRootCanvas => ParentCanvas == null;
        public Canvas rootCanvas { get { var c = this; for (var p = c.ParentCanvas; p != null; p = p.ParentCanvas) c = p; return c; } }
        public Rect pixelRect
        {
            get
            {
                if (transform is RectTransform rt) return rt.RootRect;
                return new Rect(0, 0, Screen.width, Screen.height);
            }
        }
        public int cachedSortingLayerValue => 0;

        static Material defaultMaterial;
        public static Material GetDefaultCanvasMaterial() => defaultMaterial ??= new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
        public static Material GetETC1SupportedCanvasMaterial() => GetDefaultCanvasMaterial();
        public static void ForceUpdateCanvases() => SendWillRenderCanvases();

        internal static void SendWillRenderCanvases()
        {
            foreach (var c in enabledCanvases.ToArray()) if (c != null && c.isActiveAndEnabled) c.Drive();
            preWillRenderCanvases?.Invoke();
            LayoutGroup.RunAll();
            ScrollRect.RefreshAll();
            willRenderCanvases?.Invoke();
        }
    }

    public sealed partial class CanvasGroup : Behaviour
    {
        float alphaField = 1f;
        public float alpha { get => alphaField; set => alphaField = Mathf.Clamp01(value); }
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => blocksRaycasts;

        /// <summary>The alpha a UI element under this transform gets from the enabled groups above it.</summary>
        internal static float AlphaAt(Transform t)
        {
            float a = 1f;
            for (; t != null; t = t.parent)
            {
                var g = t.gameObject.GetComponent<CanvasGroup>();
                if (g == null || !g.enabled) continue;
                a *= g.alpha;
                if (g.ignoreParentGroups) break;
            }
            return a;
        }
        /// <summary>False when an enabled group above forbids the interaction (flag picks interactable or blocksRaycasts).</summary>
        internal static bool Allows(Transform t, bool raycasts)
        {
            for (; t != null; t = t.parent)
                foreach (var g in t.gameObject.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    if (!(raycasts ? g.blocksRaycasts : g.interactable)) return false;
                    if (g.ignoreParentGroups) return true;
                }
            return true;
        }
    }

    public sealed partial class CanvasRenderer : Component
    {
        Color colorField = Color.white;
        Material[] materials = new Material[1];
        Texture textureField;
        public bool cull { get; set; }
        public bool cullTransparentMesh { get; set; }
        public bool hasMoved => false;
        public bool hasRectClipping { get; private set; }
        public bool hasPopInstruction { get; set; }
        public int absoluteDepth => -1;
        public int relativeDepth => -1;
        public int materialCount { get => materials.Length; set => Array.Resize(ref materials, Math.Max(0, value)); }
        public int popMaterialCount { get; set; }
        public Rect clippingRect { get; private set; }
        public void SetColor(Color color) => colorField = color;
        public Color GetColor() => colorField;
        public void SetAlpha(float alpha) { var c = colorField; c.a = alpha; colorField = c; }
        public float GetAlpha() => colorField.a;
        public float GetInheritedAlpha() => colorField.a * CanvasGroup.AlphaAt(transform);
        public void SetMaterial(Material material, int index) { if (index >= materials.Length) materialCount = index + 1; materials[index] = material; }
        public void SetMaterial(Material material, Texture texture) { SetMaterial(material, 0); textureField = texture; }
        public Material GetMaterial() => materials.Length > 0 ? materials[0] : null;
        public Material GetMaterial(int index) => index < materials.Length ? materials[index] : null;
        public void SetPopMaterial(Material material, int index) { }
        public void SetTexture(Texture texture) => textureField = texture;
        public void SetAlphaTexture(Texture texture) { }
        public void SetMesh(Mesh mesh) { }
        public Mesh GetMesh() => null;
        public void Clear() { }
        public void EnableRectClipping(Rect rect) { hasRectClipping = true; clippingRect = rect; }
        public void DisableRectClipping() { hasRectClipping = false; }
    }

    /// <summary>A named placeholder font: no glyphs; sizes are estimated from character counts (see Text).</summary>
    public sealed partial class Font : Object
    {
        public static event Action<Font> textureRebuilt;
        Material materialField;
        public Font() : this("Font") { }
        public Font(string name) { this.name = name ?? ""; fontNames = new[] { this.name }; Engine.Register(this); }
        public Material material
        {
            get
            {
                if (materialField == null)
                {
                    materialField = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" };
                    materialField.mainTexture = new Texture2D(8, 8) { name = "Font Texture" };
                }
                return materialField;
            }
            set => materialField = value;
        }
        public string[] fontNames { get; set; }
        public bool dynamic => true;
        public int fontSize => 16;
        public int ascent => 13;
        public int lineHeight => 18;
        public bool HasCharacter(char c) => c >= ' ' || c == '\t' || c == '\n';
        public void RequestCharactersInTexture(string characters) { }
        public void RequestCharactersInTexture(string characters, int size) { }
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname);
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Font");
        public static string[] GetOSInstalledFontNames() => new[] { "Arial", "Liberation Sans" };
        public static string[] GetPathsToOSFonts() => Array.Empty<string>();
        internal static void RaiseTextureRebuilt(Font f) => textureRebuilt?.Invoke(f);
    }

    public partial struct TextGenerationSettings
    {
        public Font font;
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public bool alignByGeometry;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize;
        public int resizeTextMaxSize;
        public bool updateBounds;
        public VerticalWrapMode verticalOverflow;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
        public bool generateOutOfBounds;
    }

    /// <summary>Text measurement by estimate: a glyph is 0.55 × the font size wide, a line 1.15 × the font size tall.</summary>
    public sealed partial class TextGenerator
    {
        internal const float GlyphWidth = 0.55f, LineHeight = 1.15f;
        static readonly Regex Tags = new Regex("</?(b|i|color|size|material|quad)(=[^>]*)?( [^>]*)?>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>Text without rich-text tags.</summary>
        internal static string StripTags(string s) => string.IsNullOrEmpty(s) || s.IndexOf('<') < 0 ? s ?? "" : Tags.Replace(s, "");

        public TextGenerator() { }
        public TextGenerator(int initialCapacity) { }
        public int lineCount { get; private set; }
        public int characterCount { get; private set; }
        public int characterCountVisible => characterCount;
        public int fontSizeUsedForBestFit { get; private set; }
        public Rect rectExtents { get; private set; }

        /// <summary>The lines the text breaks into at the given width (≤0: no wrapping).</summary>
        internal static List<string> Lines(string text, int fontSize, float wrapWidth)
        {
            var lines = new List<string>();
            float glyph = Math.Max(1, fontSize) * GlyphWidth;
            foreach (var raw in (text ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                if (wrapWidth <= 0f || raw.Length * glyph <= wrapWidth) { lines.Add(raw); continue; }
                int perLine = Math.Max(1, (int)(wrapWidth / glyph));
                var line = new StringBuilder();
                foreach (var word in raw.Split(' '))
                {
                    var w = word;
                    if (line.Length > 0 && line.Length + 1 + w.Length > perLine) { lines.Add(line.ToString()); line.Clear(); }
                    while (w.Length > perLine) { if (line.Length > 0) { lines.Add(line.ToString()); line.Clear(); } lines.Add(w.Substring(0, perLine)); w = w.Substring(perLine); }
                    if (line.Length > 0) line.Append(' ');
                    line.Append(w);
                }
                lines.Add(line.ToString());
            }
            return lines;
        }
        internal static float Width(string text, int fontSize, bool rich)
        {
            var s = rich ? StripTags(text) : text ?? "";
            int longest = 0;
            foreach (var l in s.Replace("\r\n", "\n").Split('\n')) longest = Math.Max(longest, l.Length);
            return longest * Math.Max(1, fontSize) * GlyphWidth;
        }
        internal static float Height(string text, int fontSize, float lineSpacing, bool rich, float wrapWidth)
        {
            var s = rich ? StripTags(text) : text ?? "";
            if (s.Length == 0) return 0f;
            int n = Lines(s, fontSize, wrapWidth).Count;
            return Math.Max(1, fontSize) * LineHeight * (1 + (n - 1) * lineSpacing);
        }
        static float WrapWidth(TextGenerationSettings s) => s.horizontalOverflow == HorizontalWrapMode.Wrap ? s.generationExtents.x : 0f;
        public float GetPreferredWidth(string str, TextGenerationSettings settings) => Width(str, settings.fontSize, settings.richText) * (settings.scaleFactor > 0 ? settings.scaleFactor : 1f);
        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            float scale = settings.scaleFactor > 0 ? settings.scaleFactor : 1f;
            return Height(str, settings.fontSize, settings.lineSpacing == 0 ? 1f : settings.lineSpacing, settings.richText, WrapWidth(settings) / scale) * scale;
        }
        public bool Populate(string str, TextGenerationSettings settings)
        {
            var s = settings.richText ? StripTags(str) : str ?? "";
            characterCount = s.Length;
            lineCount = s.Length == 0 ? 0 : Lines(s, settings.fontSize, WrapWidth(settings)).Count;
            fontSizeUsedForBestFit = settings.fontSize;
            rectExtents = new Rect(0, 0, GetPreferredWidth(str, settings), GetPreferredHeight(str, settings));
            return true;
        }
        public bool PopulateWithErrors(string str, TextGenerationSettings settings, GameObject context) => Populate(str, settings);
        public void Invalidate() { }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed partial class TextMesh : Component
    {
        string textField = "";
        public string text { get => textField; set => textField = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public float characterSize { get; set; } = 1f;
        public float lineSpacing { get; set; } = 1f;
        public float offsetZ { get; set; }
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
        public float tabSize { get; set; } = 4f;
        public bool richText { get; set; } = true;
        public Color color { get; set; } = Color.white;
    }

    public sealed partial class Sprite : Object
    {
        Sprite() { Engine.Register(this); }
        public Texture2D texture { get; private set; }
        public Texture2D associatedAlphaSplitTexture => null;
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 textureRectOffset => Vector2.zero;
        /// <summary>In pixels from the rect's bottom-left corner, as in Unity.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public float spriteAtlasTextureScale => 1f;
        public Vector4 border { get; private set; }
        public bool packed => false;
        public SpritePackingMode packingMode => SpritePackingMode.Rectangle;
        public uint extrude { get; private set; }
        public SpriteMeshType meshType { get; private set; }
        public Bounds bounds
        {
            get
            {
                var ppu = pixelsPerUnit > 0 ? pixelsPerUnit : 100f;
                var size = new Vector3(rect.width / ppu, rect.height / ppu, 0.2f);
                var center = new Vector3((rect.width * 0.5f - pivot.x) / ppu, (rect.height * 0.5f - pivot.y) / ppu, 0f);
                return new Bounds(center, size);
            }
        }
        public Vector2[] uv
        {
            get
            {
                float w = texture != null && texture.width > 0 ? texture.width : 1, h = texture != null && texture.height > 0 ? texture.height : 1;
                return new[] { new Vector2(rect.xMin / w, rect.yMax / h), new Vector2(rect.xMax / w, rect.yMax / h), new Vector2(rect.xMin / w, rect.yMin / h), new Vector2(rect.xMax / w, rect.yMin / h) };
            }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, new Vector4(0, 0, 0, 0), false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, new Vector4(0, 0, 0, 0), false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, new Vector4(0, 0, 0, 0), false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, new Vector4(0, 0, 0, 0), false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, border, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape)
        {
            if (texture == null) return null;
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite (" + rect.x + ", " + rect.y + ", " + rect.width + ", " + rect.height + ") from a " + texture.width + "x" + texture.height + " texture.");
            return new Sprite
            {
                texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit, extrude = extrude, meshType = meshType, border = border, name = texture.name,
            };
        }
    }

    /// <summary>Overlay-canvas maths: screen space is the root space of RectTransform.RootRect (y up); cameras are ignored.</summary>
    public static partial class RectTransformUtility
    {
        static Vector2 PivotInRoot(RectTransform rect)
        {
            var root = rect.RootRect; var local = rect.rect;
            return new Vector2(root.x - local.x, root.y - local.y);
        }
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            var p = PivotInRoot(rect);
            localPoint = new Vector2(screenPoint.x - p.x, screenPoint.y - p.y);
            return true;
        }
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = new Vector3(screenPoint.x, screenPoint.y, 0f);
            return rect != null;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null) return false;
            var r = rect.RootRect;
            return screenPoint.x >= r.xMin && screenPoint.x <= r.xMax && screenPoint.y >= r.yMin && screenPoint.y <= r.yMax;
        }
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
        public static Vector2 PixelAdjustPoint(Vector2 point, Transform elementTransform, Canvas canvas) => point;
        public static Rect PixelAdjustRect(RectTransform rectTransform, Canvas canvas) => rectTransform.rect;
        public static void FlipLayoutOnAxis(RectTransform rect, int axis, bool keepPositioning, bool recursive)
        {
            if (rect == null) return;
            var pivot = rect.pivot; var pos = rect.anchoredPosition; var min = rect.anchorMin; var max = rect.anchorMax;
            if (axis == 0) { pivot.x = 1 - pivot.x; if (!keepPositioning) pos.x = -pos.x; float t = min.x; min.x = 1 - max.x; max.x = 1 - t; }
            else { pivot.y = 1 - pivot.y; if (!keepPositioning) pos.y = -pos.y; float t = min.y; min.y = 1 - max.y; max.y = 1 - t; }
            rect.pivot = pivot; rect.anchoredPosition = pos; rect.anchorMin = min; rect.anchorMax = max;
            if (recursive) foreach (Transform c in rect) if (c is RectTransform rc) FlipLayoutOnAxis(rc, axis, keepPositioning, true);
        }
    }

    // ---- IMGUI: nothing is drawn; labels are recorded for the screen print ----

    public partial class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        public Rect Add(Rect rect) => new Rect(rect.x - left, rect.y - top, rect.width + horizontal, rect.height + vertical);
        public Rect Remove(Rect rect) => new Rect(rect.x + left, rect.y + top, rect.width - horizontal, rect.height - vertical);
        public override string ToString() => $"RectOffset (l:{left} r:{right} t:{top} b:{bottom})";
    }

    public partial class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public GUIContent(Texture image, string tooltip) { this.image = image; this.tooltip = tooltip ?? ""; }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text ?? ""; this.image = image; this.tooltip = tooltip ?? ""; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }
    }

    public partial class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
        public Texture2D[] scaledBackgrounds { get; set; } = Array.Empty<Texture2D>();
        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background, scaledBackgrounds = scaledBackgrounds };
    }

    public partial class GUIStyle
    {
        public static GUIStyle none => new GUIStyle { name = "none" };
        public string name { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public float lineHeight => (fontSize > 0 ? fontSize : 13) * TextGenerator.LineHeight;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping; imagePosition = other.imagePosition;
            contentOffset = other.contentOffset; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            overflow = new RectOffset(other.overflow.left, other.overflow.right, other.overflow.top, other.overflow.bottom);
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
        }
        int Size => fontSize > 0 ? fontSize : 13;
        public Vector2 CalcSize(GUIContent content) => new Vector2(TextGenerator.Width(content?.text, Size, richText) + padding.horizontal, TextGenerator.Height(content?.text, Size, 1f, richText, 0f) + padding.vertical);
        public float CalcHeight(GUIContent content, float width) => TextGenerator.Height(content?.text, Size, 1f, richText, wordWrap ? width - padding.horizontal : 0f) + padding.vertical;
        public static implicit operator GUIStyle(string str) => GUI.skin.GetStyle(str);
        public override string ToString() => "GUIStyle '" + name + "'";
    }

    public sealed partial class GUISkin : ScriptableObject
    {
        static GUIStyle Make(string n, TextAnchor a = TextAnchor.UpperLeft, bool wrap = false) => new GUIStyle { name = n, alignment = a, wordWrap = wrap, normal = new GUIStyleState { textColor = Color.white } };
        public Font font { get; set; }
        public GUIStyle box { get; set; } = Make("box", TextAnchor.UpperCenter);
        public GUIStyle label { get; set; } = Make("label", TextAnchor.UpperLeft, true);
        public GUIStyle button { get; set; } = Make("button", TextAnchor.MiddleCenter);
        public GUIStyle toggle { get; set; } = Make("toggle");
        public GUIStyle textField { get; set; } = Make("textfield");
        public GUIStyle textArea { get; set; } = Make("textarea", TextAnchor.UpperLeft, true);
        public GUIStyle window { get; set; } = Make("window", TextAnchor.UpperCenter);
        public GUIStyle horizontalSlider { get; set; } = Make("horizontalslider");
        public GUIStyle horizontalSliderThumb { get; set; } = Make("horizontalsliderthumb");
        public GUIStyle verticalSlider { get; set; } = Make("verticalslider");
        public GUIStyle verticalSliderThumb { get; set; } = Make("verticalsliderthumb");
        public GUIStyle horizontalScrollbar { get; set; } = Make("horizontalscrollbar");
        public GUIStyle verticalScrollbar { get; set; } = Make("verticalscrollbar");
        public GUIStyle scrollView { get; set; } = Make("scrollview");
        public GUIStyle[] customStyles { get; set; } = Array.Empty<GUIStyle>();
        IEnumerable<GUIStyle> All() => new[] { box, label, button, toggle, textField, textArea, window, horizontalSlider, horizontalSliderThumb, verticalSlider, verticalSliderThumb, horizontalScrollbar, verticalScrollbar, scrollView }.Concat(customStyles ?? Array.Empty<GUIStyle>());
        public GUIStyle FindStyle(string styleName) => All().FirstOrDefault(s => s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase));
        public GUIStyle GetStyle(string styleName) => FindStyle(styleName) ?? GUIStyle.none;
    }

    public static partial class GUI
    {
        /// <summary>One IMGUI label or box text recorded this frame: its rectangle on the screen (y down, as IMGUI) and its alpha.</summary>
        internal struct Drawn { public string text; public Rect rect; public float alpha; }
        /// <summary>The texts of GUI.Label, Box and Button this frame (cleared before the OnGUI pass).</summary>
        internal static readonly List<string> labels = new List<string>();
        internal static readonly List<Drawn> drawn = new List<Drawn>();
        static GUISkin skinField, defaultSkin;

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static string tooltip { get; set; } = "";
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin
        {
            get => skinField != null ? skinField : defaultSkin ??= ScriptableObject.CreateInstance<GUISkin>();
            set => skinField = value;
        }

        static void Record(Rect position, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            var m = matrix;
            var a = m.MultiplyPoint3x4(new Vector3(position.xMin, position.yMin, 0f));
            var b = m.MultiplyPoint3x4(new Vector3(position.xMax, position.yMax, 0f));
            labels.Add(text);
            drawn.Add(new Drawn { text = text, rect = new Rect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(b.x - a.x), Math.Abs(b.y - a.y)), alpha = color.a * contentColor.a });
        }
        public static void Label(Rect position, string text) => Record(position, text);
        public static void Label(Rect position, string text, GUIStyle style) => Record(position, text);
        public static void Label(Rect position, GUIContent content) => Record(position, content?.text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record(position, content?.text);
        public static void Label(Rect position, Texture image) { }
        public static void Label(Rect position, Texture image, GUIStyle style) { }
        public static void Box(Rect position, string text) => Record(position, text);
        public static void Box(Rect position, string text, GUIStyle style) => Record(position, text);
        public static void Box(Rect position, GUIContent content) => Record(position, content?.text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record(position, content?.text);
        public static void Box(Rect position, Texture image) { }
        /// <summary>Never pressed: there is no IMGUI input here.</summary>
        public static bool Button(Rect position, string text) { Record(position, text); return false; }
        public static bool Button(Rect position, string text, GUIStyle style) { Record(position, text); return false; }
        public static bool Button(Rect position, GUIContent content) { Record(position, content?.text); return false; }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { Record(position, content?.text); return false; }
        public static bool Button(Rect position, Texture image) => false;
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }
        public static void BeginGroup(Rect position) { }
        public static void EndGroup() { }
        public static void FocusControl(string name) { }
        public static void SetNextControlName(string name) { }
        public static string GetNameOfFocusedControl() => "";

        /// <summary>One OnGUI call per enabled behaviour per frame (Unity's Repaint pass), with the GUI state reset before each.</summary>
        internal static void RunOnGUI()
        {
            labels.Clear(); drawn.Clear();
            foreach (var o in Engine.Find(typeof(MonoBehaviour), false))
            {
                var mb = (MonoBehaviour)o;
                if (!Engine.Has(mb, "OnGUI") || !mb.isActiveAndEnabled) continue;
                color = backgroundColor = contentColor = Color.white;
                matrix = Matrix4x4.identity; enabled = true; depth = 0; skinField = null;
                Engine.InvokeMessage(mb, "OnGUI");
            }
            color = Color.white; matrix = Matrix4x4.identity;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public enum MoveDirection { Left = 0, Up = 1, Right = 2, Down = 3, None = 4 }

    public interface IEventSystemHandler { }
    public interface IPointerMoveHandler : IEventSystemHandler { void OnPointerMove(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface IUpdateSelectedHandler : IEventSystemHandler { void OnUpdateSelected(BaseEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }

    public abstract partial class AbstractEventData
    {
        protected bool m_Used;
        public virtual void Reset() { m_Used = false; }
        public virtual void Use() { m_Used = true; }
        public virtual bool used => m_Used;
    }

    public partial class BaseEventData : AbstractEventData
    {
        readonly EventSystem eventSystem;
        public BaseEventData(EventSystem eventSystem) { this.eventSystem = eventSystem; }
        public BaseInputModule currentInputModule => eventSystem != null ? eventSystem.currentInputModule : null;
        public GameObject selectedObject
        {
            get => eventSystem != null ? eventSystem.currentSelectedGameObject : null;
            set { if (eventSystem != null) eventSystem.SetSelectedGameObject(value, this); }
        }
    }

    public partial class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { moveVector = Vector2.zero; moveDir = MoveDirection.None; }
        public Vector2 moveVector { get; set; }
        public MoveDirection moveDir { get; set; }
    }

    public partial struct RaycastResult
    {
        GameObject go;
        public GameObject gameObject { get => go; set => go = value; }
        public BaseRaycaster module;
        public float distance;
        public float index;
        public int depth;
        public int sortingGroupID;
        public int sortingGroupOrder;
        public int sortingLayer;
        public int sortingOrder;
        public Vector3 worldPosition;
        public Vector3 worldNormal;
        public Vector2 screenPosition;
        public int displayIndex;
        public bool isValid => module != null && gameObject != null;
        public void Clear() { this = default; }
        public override string ToString() => isValid ? "Name: " + gameObject + "\nmodule: " + module + "\ndepth: " + depth : "";
    }

    public partial class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public enum FramePressState { Pressed, Released, PressedAndReleased, NotChanged }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { eligibleForClick = false; pointerId = -1; }
        public GameObject pointerEnter { get; set; }
        GameObject pointerPressField;
        public GameObject lastPress { get; private set; }
        public GameObject pointerPress { get => pointerPressField; set { if (pointerPressField != value) { lastPress = pointerPressField; pointerPressField = value; } } }
        public GameObject rawPointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public GameObject pointerClick { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        public List<GameObject> hovered = new List<GameObject>();
        public bool eligibleForClick { get; set; }
        public int displayIndex { get; set; }
        public int pointerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector3 worldPosition { get; set; }
        public Vector3 worldNormal { get; set; }
        public float clickTime { get; set; }
        public int clickCount { get; set; }
        public Vector2 scrollDelta { get; set; }
        public bool useDragThreshold { get; set; } = true;
        public bool dragging { get; set; }
        public InputButton button { get; set; }
        public float pressure { get; set; } = 1f;
        public Camera enterEventCamera => pointerCurrentRaycast.module != null ? pointerCurrentRaycast.module.eventCamera : null;
        public Camera pressEventCamera => pointerPressRaycast.module != null ? pointerPressRaycast.module.eventCamera : null;
        public bool IsPointerMoving() => delta.x != 0f || delta.y != 0f;
        public bool IsScrolling() => scrollDelta.x != 0f || scrollDelta.y != 0f;
        public override string ToString() => "<b>Position</b>: " + position + "\n<b>delta</b>: " + delta + "\n<b>button</b>: " + button;
    }

    /// <summary>Base of the UI components: a MonoBehaviour with Unity's protected virtual lifecycle methods.</summary>
    public abstract partial class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        public virtual bool IsActive() => isActiveAndEnabled;
        public bool IsDestroyed() => !Object.Alive(this);
        protected virtual void OnRectTransformDimensionsChange() { }
        protected virtual void OnBeforeTransformParentChanged() { }
        protected virtual void OnTransformParentChanged() { }
        protected virtual void OnDidApplyAnimationProperties() { }
        protected virtual void OnCanvasGroupChanged() { }
        protected virtual void OnCanvasHierarchyChanged() { }

        /// <summary>An event owned by this component. Instantiate copies fields, but in Unity a copy does not keep the
        /// original's runtime listeners: a copy (whose instance id differs from the one recorded) gets a fresh event.</summary>
        internal T OwnEvent<T>(ref T value, ref int ownerId) where T : class, new()
        {
            int id = GetInstanceID();
            if (value == null || ownerId != id) { value = new T(); ownerId = id; }
            return value;
        }
    }

    public abstract partial class BaseRaycaster : UIBehaviour
    {
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
        public abstract Camera eventCamera { get; }
        public virtual int sortOrderPriority => int.MinValue;
        public virtual int renderOrderPriority => int.MinValue;
        public BaseRaycaster rootRaycaster => this;
        internal static readonly List<BaseRaycaster> all = new List<BaseRaycaster>();
        protected override void OnEnable() { base.OnEnable(); if (!all.Contains(this)) all.Add(this); }
        protected override void OnDisable() { all.Remove(this); base.OnDisable(); }
    }

    /// <summary>Input modules (the input stand-in's InputSystemUIInputModule derives this): the current EventSystem calls Process each frame.</summary>
    [RequireComponent(typeof(EventSystem))]
    public abstract partial class BaseInputModule : UIBehaviour
    {
        protected BaseEventData m_BaseEventData;
        protected EventSystem eventSystem => GetComponent<EventSystem>();
        public virtual void Process() { }
        public virtual void UpdateModule() { }
        public virtual bool IsModuleSupported() => true;
        public virtual bool ShouldActivateModule() => enabled && gameObject.activeInHierarchy;
        public virtual void ActivateModule() { }
        public virtual void DeactivateModule() { }
        public virtual bool IsPointerOverGameObject(int pointerId) => false;
        protected virtual BaseEventData GetBaseEventData()
        {
            m_BaseEventData ??= new BaseEventData(eventSystem);
            m_BaseEventData.Reset();
            return m_BaseEventData;
        }
        protected static MoveDirection DetermineMoveDirection(float x, float y, float deadZone = 0.6f)
        {
            if (x * x + y * y < deadZone * deadZone) return MoveDirection.None;
            if (Math.Abs(x) > Math.Abs(y)) return x > 0 ? MoveDirection.Right : MoveDirection.Left;
            return y > 0 ? MoveDirection.Up : MoveDirection.Down;
        }
        protected static GameObject FindCommonRoot(GameObject g1, GameObject g2)
        {
            if (g1 == null || g2 == null) return null;
            for (var t1 = g1.transform; t1 != null; t1 = t1.parent)
                for (var t2 = g2.transform; t2 != null; t2 = t2.parent)
                    if (t1 == t2) return t1.gameObject;
            return null;
        }
    }

    [DisallowMultipleComponent]
    public partial class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        GameObject selected;
        bool selecting;
        BaseEventData dummyData;
        BaseInputModule module;

        /// <summary>As in Unity: the first enabled EventSystem (later ones wait until it is disabled).</summary>
        public static EventSystem current
        {
            get => systems.Count > 0 ? systems[0] : null;
            set { int i = systems.IndexOf(value); if (i >= 0) { systems.RemoveAt(i); systems.Insert(0, value); } }
        }
        public bool sendNavigationEvents { get; set; } = true;
        public int pixelDragThreshold { get; set; } = 10;
        public GameObject firstSelectedGameObject { get; set; }
        public GameObject currentSelectedGameObject => selected;
        [Obsolete] public GameObject lastSelectedGameObject => null;
        public bool alreadySelecting => selecting;
        public bool isFocused => Application.isFocused;
        public BaseInputModule currentInputModule => module;

        protected override void OnEnable() { base.OnEnable(); systems.Add(this); }
        protected override void OnDisable()
        {
            if (module != null) { module.DeactivateModule(); module = null; }
            systems.Remove(this);
            base.OnDisable();
        }
        protected override void Start()
        {
            base.Start();
            if (selected == null && firstSelectedGameObject != null) SetSelectedGameObject(firstSelectedGameObject);
        }

        BaseEventData BaseEventDataCache => dummyData ??= new BaseEventData(this);

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, BaseEventDataCache);
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (selecting) { Debug.LogError("Attempting to select " + selected + "while already selecting an object."); return; }
            selecting = true;
            try
            {
                if (selected == this.selected) return;
                var old = this.selected;
                ExecuteEvents.Execute(old, pointer, ExecuteEvents.deselectHandler);
                this.selected = selected;
                ExecuteEvents.Execute(selected, pointer, ExecuteEvents.selectHandler);
            }
            finally { selecting = false; }
        }

        public bool IsPointerOverGameObject() => IsPointerOverGameObject(-1);
        public bool IsPointerOverGameObject(int pointerId) => module != null && module.IsPointerOverGameObject(pointerId);

        /// <summary>All raycasters' hits, front first (higher canvas sorting order, then later-drawn elements).</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var r in BaseRaycaster.all.ToArray()) if (r != null && r.IsActive()) r.Raycast(eventData, raycastResults);
            raycastResults.Sort((a, b) => a.sortingOrder != b.sortingOrder ? b.sortingOrder.CompareTo(a.sortingOrder) : b.depth.CompareTo(a.depth));
        }

        public void UpdateModules() { }

        /// <summary>Unity's EventSystem.Update: the current system ticks its modules and lets the active one process input.</summary>
        protected virtual void Update()
        {
            if (current != this) return;
            var modules = GetComponents<BaseInputModule>();
            foreach (var m in modules) if (m != null && m.isActiveAndEnabled) m.UpdateModule();
            BaseInputModule active = null;
            foreach (var m in modules)
                if (m != null && m.isActiveAndEnabled && m.IsModuleSupported() && m.ShouldActivateModule()) { active = m; break; }
            if (active != module)
            {
                module?.DeactivateModule();
                module = active;
                module?.ActivateModule();
            }
            module?.Process();
        }

        public override string ToString() => "Selected: " + (selected != null ? selected.name : "null");
    }

    public static partial class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
        public static T ValidateEventData<T>(BaseEventData data) where T : class
        {
            if (!(data is T t)) throw new ArgumentException("Invalid type: " + data?.GetType() + " passed to event expecting " + typeof(T));
            return t;
        }
        public static EventFunction<IPointerMoveHandler> pointerMoveHandler { get; } = (h, d) => h.OnPointerMove(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, d) => h.OnPointerEnter(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (h, d) => h.OnPointerExit(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, d) => h.OnPointerDown(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (h, d) => h.OnPointerUp(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, d) => h.OnPointerClick(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IInitializePotentialDragHandler> initializePotentialDrag { get; } = (h, d) => h.OnInitializePotentialDrag(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IBeginDragHandler> beginDragHandler { get; } = (h, d) => h.OnBeginDrag(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IDragHandler> dragHandler { get; } = (h, d) => h.OnDrag(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IEndDragHandler> endDragHandler { get; } = (h, d) => h.OnEndDrag(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IDropHandler> dropHandler { get; } = (h, d) => h.OnDrop(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IScrollHandler> scrollHandler { get; } = (h, d) => h.OnScroll(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IUpdateSelectedHandler> updateSelectedHandler { get; } = (h, d) => h.OnUpdateSelected(d);
        public static EventFunction<ISelectHandler> selectHandler { get; } = (h, d) => h.OnSelect(d);
        public static EventFunction<IDeselectHandler> deselectHandler { get; } = (h, d) => h.OnDeselect(d);
        public static EventFunction<IMoveHandler> moveHandler { get; } = (h, d) => h.OnMove(ValidateEventData<AxisEventData>(d));
        public static EventFunction<ISubmitHandler> submitHandler { get; } = (h, d) => h.OnSubmit(d);
        public static EventFunction<ICancelHandler> cancelHandler { get; } = (h, d) => h.OnCancel(d);

        static bool ShouldSend<T>(Component c) where T : IEventSystemHandler => c is T && (!(c is Behaviour b) || b.isActiveAndEnabled);

        /// <summary>Calls the handler on every active, enabled component of the target that implements T; exceptions are logged.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null) return false;
            var handlers = target.GetComponents<Component>().Where(ShouldSend<T>).ToArray();
            foreach (var h in handlers)
            {
                try { functor((T)(object)h, eventData); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return handlers.Length > 0;
        }
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            for (var t = root != null ? root.transform : null; t != null; t = t.parent)
                if (Execute(t.gameObject, eventData, callbackFunction)) return t.gameObject;
            return null;
        }
        public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler => go != null && go.GetComponents<Component>().Any(ShouldSend<T>);
        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (var t = root != null ? root.transform : null; t != null; t = t.parent)
                if (CanHandleEvent<T>(t.gameObject)) return t.gameObject;
            return null;
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4, MaxUpdateValue = 5 }
    public interface ICanvasElement { void Rebuild(CanvasUpdate executing); Transform transform { get; } void LayoutComplete(); void GraphicUpdateComplete(); bool IsDestroyed(); }
    public interface IMeshModifier { void ModifyMesh(Mesh mesh); void ModifyMesh(VertexHelper verts); }
    public interface IMaterialModifier { Material GetModifiedMaterial(Material baseMaterial); }
    public interface IClippable { GameObject gameObject { get; } void RecalculateClipping(); RectTransform rectTransform { get; } void Cull(Rect clipRect, bool validRect); void SetClipRect(Rect value, bool validRect); }
    public interface IMaskable { void RecalculateMasking(); }
    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal(); void CalculateLayoutInputVertical();
        float minWidth { get; } float preferredWidth { get; } float flexibleWidth { get; }
        float minHeight { get; } float preferredHeight { get; } float flexibleHeight { get; }
        int layoutPriority { get; }
    }
    public interface ILayoutController { void SetLayoutHorizontal(); void SetLayoutVertical(); }
    public interface ILayoutGroup : ILayoutController { }
    public interface ILayoutSelfController : ILayoutController { }
    public interface ILayoutIgnorer { bool ignoreLayout { get; } }

    // ---- meshes (filled only if someone calls OnPopulateMesh; the stand-in never does) ----

    public partial struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0, uv1, uv2, uv3;
        public static UIVertex simpleVert = new UIVertex { position = Vector3.zero, normal = new Vector3(0, 0, -1), tangent = new Vector4(1, 0, 0, -1), color = new Color32(255, 255, 255, 255) };
    }

    public partial class VertexHelper : IDisposable
    {
        readonly List<UIVertex> verts = new List<UIVertex>();
        readonly List<int> indices = new List<int>();
        public VertexHelper() { }
        public VertexHelper(Mesh m) { }
        public int currentVertCount => verts.Count;
        public int currentIndexCount => indices.Count;
        public void Clear() { verts.Clear(); indices.Clear(); }
        public void Dispose() => Clear();
        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = verts[i];
        public void SetUIVertex(UIVertex vertex, int i) => verts[i] = vertex;
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector4 uv2, Vector4 uv3, Vector3 normal, Vector4 tangent)
            => verts.Add(new UIVertex { position = position, color = color, uv0 = uv0, uv1 = uv1, uv2 = uv2, uv3 = uv3, normal = normal, tangent = tangent });
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector3 normal, Vector4 tangent)
            => AddVert(position, color, uv0, uv1, new Vector4(0, 0, 0, 0), new Vector4(0, 0, 0, 0), normal, tangent);
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
            => AddVert(position, color, uv0, new Vector4(0, 0, 0, 0), UIVertex.simpleVert.normal, UIVertex.simpleVert.tangent);
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => AddVert(position, color, new Vector4(uv0.x, uv0.y, 0, 0));
        public void AddVert(UIVertex v) => verts.Add(v);
        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
        public void AddUIVertexQuad(UIVertex[] verts)
        {
            int start = currentVertCount;
            for (int i = 0; i < 4; i++) AddVert(verts[i]);
            AddTriangle(start, start + 1, start + 2); AddTriangle(start + 2, start + 3, start);
        }
        public void AddUIVertexStream(List<UIVertex> verts, List<int> indices) { if (verts != null) this.verts.AddRange(verts); if (indices != null) this.indices.AddRange(indices); }
        public void AddUIVertexTriangleStream(List<UIVertex> verts)
        {
            if (verts == null) return;
            int start = currentVertCount;
            this.verts.AddRange(verts);
            for (int i = 0; i < verts.Count; i++) indices.Add(start + i);
        }
        public void GetUIVertexStream(List<UIVertex> stream) { stream.Clear(); foreach (var i in indices) stream.Add(verts[i]); }
        public void FillMesh(Mesh mesh)
        {
            mesh.Clear();
            mesh.vertices = verts.Select(v => v.position).ToArray();
            mesh.colors = verts.Select(v => (Color)v.color).ToArray();
            mesh.uv = verts.Select(v => new Vector2(v.uv0.x, v.uv0.y)).ToArray();
            mesh.triangles = indices.ToArray();
            mesh.RecalculateBounds();
        }
    }

    // ---- graphics ----

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract partial class Graphic : UIBehaviour, ICanvasElement
    {
        static Material defaultGraphicMaterialField;
        static Texture2D whiteTexture;
        protected static Material s_DefaultUI;
        protected static Texture2D s_WhiteTexture;
        protected Material m_Material;
        Color colorField = Color.white;

        public static Material defaultGraphicMaterial => defaultGraphicMaterialField ??= Canvas.GetDefaultCanvasMaterial();
        public virtual Color color { get => colorField; set => colorField = value; }
        public virtual bool raycastTarget { get; set; } = true;
        public Vector4 raycastPadding { get; set; }
        protected bool useLegacyMeshGeneration { get; set; } = true;
        public int depth => -1;
        public RectTransform rectTransform => transform as RectTransform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();
        /// <summary>The nearest enabled Canvas above (or on) this object.</summary>
        public Canvas canvas
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                    if (t.gameObject.GetComponent<Canvas>() is Canvas c && c.isActiveAndEnabled) return c;
                return null;
            }
        }
        public virtual Material defaultMaterial => defaultGraphicMaterial;
        public virtual Material material { get => m_Material != null ? m_Material : defaultMaterial; set => m_Material = value; }
        public virtual Material materialForRendering => material;
        public virtual Texture mainTexture => s_WhiteTexture ??= whiteTexture ??= Texture2D.whiteTexture;

        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        public virtual void SetLayoutDirty() { }
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        public virtual void Rebuild(CanvasUpdate update) { }
        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }
        public virtual void SetNativeSize() { }
        public virtual void OnCullingChanged() { }
        /// <summary>Never called by the stand-in (nothing is drawn); subclasses' meshes stay unbuilt.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = GetPixelAdjustedRect();
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin, 0), c, new Vector4(0, 0, 0, 0));
            vh.AddVert(new Vector3(r.xMin, r.yMax, 0), c, new Vector4(0, 1, 0, 0));
            vh.AddVert(new Vector3(r.xMax, r.yMax, 0), c, new Vector4(1, 1, 0, 0));
            vh.AddVert(new Vector3(r.xMax, r.yMin, 0), c, new Vector4(1, 0, 0, 0));
            vh.AddTriangle(0, 1, 2); vh.AddTriangle(2, 3, 0);
        }
        protected virtual void UpdateGeometry() { }
        protected virtual void UpdateMaterial() { }
        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : new Rect(0, 0, 0, 0);
        public Vector2 PixelAdjustPoint(Vector2 point) => point;
        public virtual bool Raycast(Vector2 sp, Camera eventCamera) => isActiveAndEnabled && RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera);

        /// <summary>Cross-fades act at once on the CanvasRenderer colour (as Unity's tween ends).</summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true);
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
        {
            var cr = canvasRenderer;
            if (cr == null || (!useRGB && !useAlpha)) return;
            var c = cr.GetColor();
            if (useRGB) { c.r = targetColor.r; c.g = targetColor.g; c.b = targetColor.b; }
            if (useAlpha) c.a = targetColor.a;
            cr.SetColor(c);
        }
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => canvasRenderer?.SetAlpha(alpha);
        public void RegisterDirtyLayoutCallback(UnityAction action) { }
        public void UnregisterDirtyLayoutCallback(UnityAction action) { }
        public void RegisterDirtyVerticesCallback(UnityAction action) { }
        public void UnregisterDirtyVerticesCallback(UnityAction action) { }
        public void RegisterDirtyMaterialCallback(UnityAction action) { }
        public void UnregisterDirtyMaterialCallback(UnityAction action) { }
    }

    public abstract partial class MaskableGraphic : Graphic, IClippable, IMaskable, IMaterialModifier
    {
        [Serializable] public partial class CullStateChangedEvent : UnityEvent<bool> { }
        CullStateChangedEvent cullEvent; int cullEventOwner;
        public CullStateChangedEvent onCullStateChanged { get => OwnEvent(ref cullEvent, ref cullEventOwner); set => cullEvent = value; }
        public bool maskable { get; set; } = true;
        public bool isMaskingGraphic { get; set; }
        public virtual Material GetModifiedMaterial(Material baseMaterial) => baseMaterial;
        public virtual void Cull(Rect clipRect, bool validRect) { }
        public virtual void SetClipRect(Rect clipRect, bool validRect) { if (validRect) canvasRenderer?.EnableRectClipping(clipRect); else canvasRenderer?.DisableRectClipping(); }
        public virtual void SetClipSoftness(Vector2 clipSoftness) { }
        public virtual void RecalculateClipping() { }
        public virtual void RecalculateMasking() { }
    }

    public partial class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }
        public enum OriginHorizontal { Left = 0, Right = 1 }
        public enum OriginVertical { Bottom = 0, Top = 1 }
        public enum Origin90 { BottomLeft = 0, TopLeft = 1, TopRight = 2, BottomRight = 3 }
        public enum Origin180 { Bottom = 0, Left = 1, Top = 2, Right = 3 }
        public enum Origin360 { Bottom = 0, Right = 1, Top = 2, Left = 3 }

        float fillAmountField = 1f;
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get => overrideSpriteField != null ? overrideSpriteField : sprite; set => overrideSpriteField = value; }
        Sprite overrideSpriteField;
        public Type type { get; set; } = Type.Simple;
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => fillAmountField; set => fillAmountField = Mathf.Clamp01(value); }
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public bool useSpriteMesh { get; set; }
        public float alphaHitTestMinimumThreshold { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public float pixelsPerUnit => (overrideSprite != null ? overrideSprite.pixelsPerUnit : 100f) / (canvas != null ? canvas.referencePixelsPerUnit : 100f);
        public bool hasBorder => overrideSprite != null && (overrideSprite.border.x != 0 || overrideSprite.border.y != 0 || overrideSprite.border.z != 0 || overrideSprite.border.w != 0);
        public override Texture mainTexture => overrideSprite != null ? overrideSprite.texture : m_Material != null && m_Material.mainTexture != null ? m_Material.mainTexture : base.mainTexture;
        public override void SetNativeSize()
        {
            if (overrideSprite == null || rectTransform == null) return;
            var r = overrideSprite.rect;
            rectTransform.anchorMax = rectTransform.anchorMin;
            rectTransform.sizeDelta = new Vector2(r.width / pixelsPerUnit, r.height / pixelsPerUnit);
        }
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        public virtual float preferredWidth => overrideSprite == null ? 0f : overrideSprite.rect.width / pixelsPerUnit;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight => overrideSprite == null ? 0f : overrideSprite.rect.height / pixelsPerUnit;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
    }

    public partial class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public override Texture mainTexture => texture != null ? texture : m_Material != null && m_Material.mainTexture != null ? m_Material.mainTexture : base.mainTexture;
        public override void SetNativeSize()
        {
            if (texture == null || rectTransform == null) return;
            rectTransform.anchorMax = rectTransform.anchorMin;
            rectTransform.sizeDelta = new Vector2(texture.width * uvRect.width, texture.height * uvRect.height);
        }
    }

    public partial class Text : MaskableGraphic, ILayoutElement
    {
        string textField = "";
        TextGenerator generator, layoutGenerator;
        public Text() { base.color = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f); }
        public virtual string text { get => textField; set => textField = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public bool alignByGeometry { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;
        public VerticalWrapMode verticalOverflow { get; set; } = VerticalWrapMode.Truncate;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public bool supportRichText { get; set; } = true;
        public float lineSpacing { get; set; } = 1f;
        public float pixelsPerUnit => canvas != null ? canvas.scaleFactor : 1f;
        public TextGenerator cachedTextGenerator => generator ??= new TextGenerator();
        public TextGenerator cachedTextGeneratorForLayout => layoutGenerator ??= new TextGenerator();
        public override Texture mainTexture => font != null && font.material != null && font.material.mainTexture != null ? font.material.mainTexture : base.mainTexture;
        public void FontTextureChanged() { }

        public TextGenerationSettings GetGenerationSettings(Vector2 extents) => new TextGenerationSettings
        {
            generationExtents = extents, font = font, fontSize = fontSize, fontStyle = fontStyle, color = color,
            lineSpacing = lineSpacing, richText = supportRichText, scaleFactor = pixelsPerUnit, textAnchor = alignment,
            alignByGeometry = alignByGeometry, resizeTextForBestFit = resizeTextForBestFit, resizeTextMinSize = resizeTextMinSize,
            resizeTextMaxSize = resizeTextMaxSize, updateBounds = false, verticalOverflow = verticalOverflow, horizontalOverflow = horizontalOverflow,
            pivot = rectTransform != null ? rectTransform.pivot : new Vector2(0.5f, 0.5f), generateOutOfBounds = true,
        };
        public static Vector2 GetTextAnchorPivot(TextAnchor anchor)
        {
            int i = (int)anchor;
            return new Vector2((i % 3) * 0.5f, 1f - (i / 3) * 0.5f);
        }

        /// <summary>The text as shown (rich-text tags removed when rich text is on).</summary>
        internal string VisibleText => supportRichText ? TextGenerator.StripTags(textField) : textField;
        internal float WrapWidth => horizontalOverflow == HorizontalWrapMode.Wrap && rectTransform != null ? rectTransform.rect.width : 0f;

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        /// <summary>Estimated: longest line × 0.55 × fontSize.</summary>
        public virtual float preferredWidth => TextGenerator.Width(textField, fontSize, supportRichText);
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        /// <summary>Estimated: lines (wrapped at the current width when wrapping) × 1.15 × fontSize.</summary>
        public virtual float preferredHeight => TextGenerator.Height(textField, fontSize, lineSpacing, supportRichText, WrapWidth);
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
        public override string ToString() => text;
    }

    // ---- effects and masks ----

    [RequireComponent(typeof(RectTransform))]
    public abstract partial class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        public Graphic graphic => GetComponent<Graphic>();
        public virtual void ModifyMesh(Mesh mesh) { }
        public abstract void ModifyMesh(VertexHelper vh);
    }
    public partial class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
        public override void ModifyMesh(VertexHelper vh) { }
    }
    public partial class Outline : Shadow { }
    public partial class PositionAsUV1 : BaseMeshEffect { public override void ModifyMesh(VertexHelper vh) { } }

    [RequireComponent(typeof(RectTransform))]
    public partial class RectMask2D : UIBehaviour, IClippable
    {
        public Vector4 padding { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public Rect canvasRect => rectTransform != null ? rectTransform.RootRect : new Rect(0, 0, 0, 0);
        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => !isActiveAndEnabled || RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera);
        public void PerformClipping() { }
        public void AddClippable(IClippable clippable) { }
        public void RemoveClippable(IClippable clippable) { }
        void IClippable.RecalculateClipping() { }
        void IClippable.Cull(Rect clipRect, bool validRect) { }
        void IClippable.SetClipRect(Rect value, bool validRect) { }
    }
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public partial class Mask : UIBehaviour, IMaterialModifier
    {
        public bool showMaskGraphic { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Graphic graphic => GetComponent<Graphic>();
        public virtual bool MaskEnabled() => IsActive() && graphic != null;
        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => !isActiveAndEnabled || RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera);
        public virtual Material GetModifiedMaterial(Material baseMaterial) => baseMaterial;
    }

    // ---- canvas components ----

    [RequireComponent(typeof(Canvas))]
    [DisallowMultipleComponent]
    public partial class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
        public enum Unit { Centimeters = 0, Millimeters = 1, Inches = 2, Points = 3, Picas = 4 }
        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public float scaleFactor { get; set; } = 1f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; } = ScreenMatchMode.MatchWidthOrHeight;
        public float matchWidthOrHeight { get; set; }
        public Unit physicalUnit { get; set; } = Unit.Points;
        public float fallbackScreenDPI { get; set; } = 96f;
        public float defaultSpriteDPI { get; set; } = 96f;
        public float dynamicPixelsPerUnit { get; set; } = 1f;

        internal float ComputeScaleFactor()
        {
            if (uiScaleMode == ScaleMode.ConstantPixelSize) return scaleFactor;
            if (uiScaleMode == ScaleMode.ConstantPhysicalSize) return Screen.dpi / defaultSpriteDPI;
            float sw = Screen.width, sh = Screen.height;
            float rw = referenceResolution.x > 0 ? referenceResolution.x : 800f, rh = referenceResolution.y > 0 ? referenceResolution.y : 600f;
            switch (screenMatchMode)
            {
                case ScreenMatchMode.Expand: return Math.Min(sw / rw, sh / rh);
                case ScreenMatchMode.Shrink: return Math.Max(sw / rw, sh / rh);
                default:
                    float lw = (float)Math.Log(sw / rw, 2), lh = (float)Math.Log(sh / rh, 2);
                    return (float)Math.Pow(2, lw + (lh - lw) * Mathf.Clamp01(matchWidthOrHeight));
            }
        }
    }

    /// <summary>Hit-tests the canvas's raycast-target graphics against the pointer position (overlay maths, no camera).</summary>
    [RequireComponent(typeof(Canvas))]
    public partial class GraphicRaycaster : BaseRaycaster
    {
        public enum BlockingObjects { None = 0, TwoD = 1, ThreeD = 2, All = 3 }
        public bool ignoreReversedGraphics { get; set; } = true;
        public BlockingObjects blockingObjects { get; set; } = BlockingObjects.None;
        Canvas CanvasHere => GetComponent<Canvas>();
        public override Camera eventCamera { get { var c = CanvasHere; return c == null || c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera; } }
        public override int sortOrderPriority => CanvasHere != null ? CanvasHere.sortingOrder : base.sortOrderPriority;
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var canvas = CanvasHere;
            if (canvas == null || !canvas.isActiveAndEnabled) return;
            int depth = 0;
            var hits = new List<RaycastResult>();
            foreach (var g in gameObject.GetComponentsInChildren<Graphic>())
            {
                depth++;
                if (!g.raycastTarget || !g.isActiveAndEnabled || g.canvas == null || g.canvas.rootCanvas != canvas.rootCanvas) continue;
                if (!g.Raycast(eventData.position, eventCamera) || !CanvasGroup.Allows(g.transform, true)) continue;
                if (!InsideMasks(g.transform, eventData.position)) continue;
                hits.Add(new RaycastResult { gameObject = g.gameObject, module = this, depth = depth, sortingOrder = canvas.sortingOrder, screenPosition = eventData.position, index = resultAppendList.Count + hits.Count });
            }
            hits.Reverse();
            resultAppendList.AddRange(hits);
        }
        static bool InsideMasks(Transform t, Vector2 p)
        {
            for (var x = t.parent; x != null; x = x.parent)
            {
                var m2 = x.gameObject.GetComponent<RectMask2D>();
                if (m2 != null && !m2.IsRaycastLocationValid(p, null)) return false;
                var m = x.gameObject.GetComponent<Mask>();
                if (m != null && m.MaskEnabled() && !m.IsRaycastLocationValid(p, null)) return false;
            }
            return true;
        }
    }

    // ---- selection ----

    public partial struct Navigation : IEquatable<Navigation>
    {
        [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public bool wrapAround { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic, wrapAround = false };
        public bool Equals(Navigation other) => mode == other.mode && selectOnUp == other.selectOnUp && selectOnDown == other.selectOnDown && selectOnLeft == other.selectOnLeft && selectOnRight == other.selectOnRight;
    }

    public partial struct ColorBlock : IEquatable<ColorBlock>
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color(1f, 1f, 1f, 1f), highlightedColor = new Color(245f / 255f, 245f / 255f, 245f / 255f, 1f),
            pressedColor = new Color(200f / 255f, 200f / 255f, 200f / 255f, 1f), selectedColor = new Color(245f / 255f, 245f / 255f, 245f / 255f, 1f),
            disabledColor = new Color(200f / 255f, 200f / 255f, 200f / 255f, 128f / 255f), colorMultiplier = 1f, fadeDuration = 0.1f,
        };
        public bool Equals(ColorBlock other) => normalColor == other.normalColor && highlightedColor == other.highlightedColor && pressedColor == other.pressedColor
            && selectedColor == other.selectedColor && disabledColor == other.disabledColor && colorMultiplier == other.colorMultiplier && fadeDuration == other.fadeDuration;
    }

    public partial struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }

    public partial class AnimationTriggers
    {
        public string normalTrigger { get; set; } = "Normal";
        public string highlightedTrigger { get; set; } = "Highlighted";
        public string pressedTrigger { get; set; } = "Pressed";
        public string selectedTrigger { get; set; } = "Selected";
        public string disabledTrigger { get; set; } = "Disabled";
    }

    [DisallowMultipleComponent]
    public partial class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None = 0, ColorTint = 1, SpriteSwap = 2, Animation = 3 }
        protected enum SelectionState { Normal = 0, Highlighted = 1, Pressed = 2, Selected = 3, Disabled = 4 }
        static readonly List<Selectable> enabledSelectables = new List<Selectable>();
        bool interactableField = true;
        bool pointerInside, pointerDown, hasSelection;

        public static Selectable[] allSelectablesArray => enabledSelectables.ToArray();
        public static int allSelectableCount => enabledSelectables.Count;
        public static int AllSelectablesNoAlloc(Selectable[] selectables)
        {
            int n = Math.Min(selectables.Length, enabledSelectables.Count);
            for (int i = 0; i < n; i++) selectables[i] = enabledSelectables[i];
            return n;
        }

        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public SpriteState spriteState { get; set; }
        public AnimationTriggers animationTriggers { get; set; } = new AnimationTriggers();
        public Graphic targetGraphic { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public bool interactable
        {
            get => interactableField;
            set
            {
                if (interactableField == value) return;
                interactableField = value;
                if (!value && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                    EventSystem.current.SetSelectedGameObject(null);
            }
        }

        /// <summary>Interactable, and no enabled CanvasGroup above forbids interaction.</summary>
        public virtual bool IsInteractable() => interactableField && CanvasGroup.Allows(transform, false);

        protected override void Awake() { base.Awake(); if (targetGraphic == null) targetGraphic = GetComponent<Graphic>(); }
        protected override void OnEnable() { base.OnEnable(); if (!enabledSelectables.Contains(this)) enabledSelectables.Add(this); hasSelection = EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject; }
        protected override void OnDisable() { enabledSelectables.Remove(this); pointerInside = pointerDown = hasSelection = false; base.OnDisable(); }

        protected SelectionState currentSelectionState =>
            !IsInteractable() ? SelectionState.Disabled : pointerDown ? SelectionState.Pressed : hasSelection ? SelectionState.Selected : pointerInside ? SelectionState.Highlighted : SelectionState.Normal;
        protected bool IsHighlighted() => IsActive() && IsInteractable() && pointerInside && !pointerDown && !hasSelection;
        protected bool IsPressed() => IsActive() && IsInteractable() && pointerDown && pointerInside;

        public virtual void Select()
        {
            var es = EventSystem.current;
            if (es == null || es.alreadySelecting) return;
            es.SetSelectedGameObject(gameObject);
        }

        public Selectable FindSelectableOnUp() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnUp : FindSelectable(0, 1);
        public Selectable FindSelectableOnDown() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnDown : FindSelectable(0, -1);
        public Selectable FindSelectableOnLeft() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnLeft : FindSelectable(-1, 0);
        public Selectable FindSelectableOnRight() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnRight : FindSelectable(1, 0);
        /// <summary>Automatic navigation by geometry: the nearest interactable selectable whose centre lies in that direction.</summary>
        public Selectable FindSelectable(Vector3 dir) => FindSelectable(dir.x, dir.y);
        Selectable FindSelectable(float dx, float dy)
        {
            var mode = navigation.mode;
            if (mode == Navigation.Mode.None || mode == Navigation.Mode.Explicit) return null;
            if (dx != 0 && (mode & Navigation.Mode.Horizontal) == 0) return null;
            if (dy != 0 && (mode & Navigation.Mode.Vertical) == 0) return null;
            if (!(transform is RectTransform me)) return null;
            var from = me.RootRect.center;
            Selectable best = null; float bestScore = float.MaxValue;
            foreach (var s in enabledSelectables)
            {
                if (s == this || s == null || !s.IsInteractable() || s.navigation.mode == Navigation.Mode.None || !(s.transform is RectTransform rt)) continue;
                var to = rt.RootRect.center;
                float ox = to.x - from.x, oy = to.y - from.y, dot = ox * dx + oy * dy;
                if (dot <= 0) continue;
                float score = (ox * ox + oy * oy) / dot;
                if (score < bestScore) { bestScore = score; best = s; }
            }
            return best;
        }

        public virtual void OnMove(AxisEventData eventData)
        {
            Selectable next = eventData.moveDir switch
            {
                MoveDirection.Up => FindSelectableOnUp(), MoveDirection.Down => FindSelectableOnDown(),
                MoveDirection.Left => FindSelectableOnLeft(), MoveDirection.Right => FindSelectableOnRight(), _ => null,
            };
            if (next != null && next.IsActive()) { eventData.selectedObject = next.gameObject; eventData.Use(); }
        }
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            pointerDown = true;
        }
        public virtual void OnPointerUp(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) pointerDown = false; }
        public virtual void OnPointerEnter(PointerEventData eventData) => pointerInside = true;
        public virtual void OnPointerExit(PointerEventData eventData) => pointerInside = false;
        public virtual void OnSelect(BaseEventData eventData) => hasSelection = true;
        public virtual void OnDeselect(BaseEventData eventData) => hasSelection = false;
        protected virtual void DoStateTransition(SelectionState state, bool instant) { }
        protected virtual void InstantClearState() { pointerInside = pointerDown = hasSelection = false; }
    }

    public partial class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public partial class ButtonClickedEvent : UnityEvent { }
        ButtonClickedEvent clicked; int clickedOwner;
        public ButtonClickedEvent onClick { get => OwnEvent(ref clicked, ref clickedOwner); set { clicked = value; clickedOwner = GetInstanceID(); } }
        void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Press(); }
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public partial class Slider : Selectable, IDragHandler, IInitializePotentialDragHandler
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }
        [Serializable] public partial class SliderEvent : UnityEvent<float> { }
        SliderEvent changed; int changedOwner;
        float minField, maxField = 1f, valueField;
        bool wholeField;
        Direction directionField;
        public SliderEvent onValueChanged { get => OwnEvent(ref changed, ref changedOwner); set { changed = value; changedOwner = GetInstanceID(); } }
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public Direction direction { get => directionField; set { directionField = value; UpdateVisuals(); } }
        public float minValue { get => minField; set { minField = value; Set(valueField, true); UpdateVisuals(); } }
        public float maxValue { get => maxField; set { maxField = value; Set(valueField, true); UpdateVisuals(); } }
        public bool wholeNumbers { get => wholeField; set { wholeField = value; Set(valueField, true); UpdateVisuals(); } }
        public virtual float value { get => wholeField ? Mathf.Round(valueField) : valueField; set => Set(value, true); }
        public float normalizedValue
        {
            get => Mathf.Approximately(minField, maxField) ? 0f : Mathf.InverseLerp(minField, maxField, value);
            set => this.value = minField + (maxField - minField) * Mathf.Clamp01(value);
        }
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);
        float Clamp(float v)
        {
            float lo = Math.Min(minField, maxField), hi = Math.Max(minField, maxField);
            v = Mathf.Clamp(v, lo, hi);
            return wholeField ? Mathf.Round(v) : v;
        }
        protected virtual void Set(float input, bool sendCallback)
        {
            float v = Clamp(input);
            if (valueField == v) return;
            valueField = v;
            UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(v);
        }
        /// <summary>Stretches the fill and places the handle along the slider, as Unity does.</summary>
        void UpdateVisuals()
        {
            int axis = directionField == Direction.LeftToRight || directionField == Direction.RightToLeft ? 0 : 1;
            bool reverse = directionField == Direction.RightToLeft || directionField == Direction.TopToBottom;
            float nv = normalizedValue;
            if (fillRect != null)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                if (reverse) { if (axis == 0) min.x = 1 - nv; else min.y = 1 - nv; }
                else { if (axis == 0) max.x = nv; else max.y = nv; }
                fillRect.anchorMin = min; fillRect.anchorMax = max;
            }
            if (handleRect != null)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                float p = reverse ? 1 - nv : nv;
                if (axis == 0) { min.x = max.x = p; } else { min.y = max.y = p; }
                handleRect.anchorMin = min; handleRect.anchorMax = max;
            }
        }
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!IsActive() || !IsInteractable() || !(transform is RectTransform rt)) return;
            var r = rt.RootRect;
            bool horizontal = directionField == Direction.LeftToRight || directionField == Direction.RightToLeft;
            bool reverse = directionField == Direction.RightToLeft || directionField == Direction.TopToBottom;
            float t = horizontal ? (r.width > 0 ? (eventData.position.x - r.xMin) / r.width : 0) : (r.height > 0 ? (eventData.position.y - r.yMin) / r.height : 0);
            normalizedValue = reverse ? 1 - Mathf.Clamp01(t) : Mathf.Clamp01(t);
        }
        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => eventData.useDragThreshold = false;
        public override void OnPointerDown(PointerEventData eventData) { base.OnPointerDown(eventData); OnDrag(eventData); }
        public override void OnMove(AxisEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) { base.OnMove(eventData); return; }
            bool horizontal = directionField == Direction.LeftToRight || directionField == Direction.RightToLeft;
            bool reverse = directionField == Direction.RightToLeft || directionField == Direction.TopToBottom;
            float step = wholeField ? 1f : (maxField - minField) * 0.1f;
            int sign = 0;
            if (horizontal && eventData.moveDir == MoveDirection.Left) sign = -1;
            if (horizontal && eventData.moveDir == MoveDirection.Right) sign = 1;
            if (!horizontal && eventData.moveDir == MoveDirection.Down) sign = -1;
            if (!horizontal && eventData.moveDir == MoveDirection.Up) sign = 1;
            if (sign == 0) { base.OnMove(eventData); return; }
            value = value + (reverse ? -sign : sign) * step;
        }
    }

    public partial class Scrollbar : Selectable, IBeginDragHandler, IDragHandler, IInitializePotentialDragHandler
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }
        [Serializable] public partial class ScrollEvent : UnityEvent<float> { }
        ScrollEvent changed; int changedOwner;
        float valueField, sizeField = 0.2f;
        int stepsField;
        Direction directionField;
        public ScrollEvent onValueChanged { get => OwnEvent(ref changed, ref changedOwner); set { changed = value; changedOwner = GetInstanceID(); } }
        public RectTransform handleRect { get; set; }
        public Direction direction { get => directionField; set { directionField = value; UpdateVisuals(); } }
        public float size { get => sizeField; set { sizeField = Mathf.Clamp01(value); UpdateVisuals(); } }
        public int numberOfSteps { get => stepsField; set { stepsField = value; Set(valueField, true); } }
        public float value
        {
            get { float v = valueField; if (stepsField > 1) v = Mathf.Round(v * (stepsField - 1)) / (stepsField - 1); return v; }
            set => Set(value, true);
        }
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);
        void Set(float input, bool sendCallback)
        {
            float v = Mathf.Clamp01(input);
            if (valueField == v) return;
            valueField = v;
            UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(value);
        }
        void UpdateVisuals()
        {
            if (handleRect == null) return;
            int axis = directionField == Direction.LeftToRight || directionField == Direction.RightToLeft ? 0 : 1;
            bool reverse = directionField == Direction.RightToLeft || directionField == Direction.TopToBottom;
            float movement = Mathf.Clamp01(value) * (1 - size);
            float lo = reverse ? 1 - movement - size : movement, hi = reverse ? 1 - movement : movement + size;
            Vector2 min = Vector2.zero, max = Vector2.one;
            if (axis == 0) { min.x = lo; max.x = hi; } else { min.y = lo; max.y = hi; }
            handleRect.anchorMin = min; handleRect.anchorMax = max;
        }
        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!IsActive() || !IsInteractable() || !(transform is RectTransform rt)) return;
            var r = rt.RootRect;
            bool horizontal = directionField == Direction.LeftToRight || directionField == Direction.RightToLeft;
            bool reverse = directionField == Direction.RightToLeft || directionField == Direction.TopToBottom;
            float len = (horizontal ? r.width : r.height) * (1 - size);
            float t = len > 0 ? ((horizontal ? eventData.position.x - r.xMin : eventData.position.y - r.yMin) - (horizontal ? r.width : r.height) * size * 0.5f) / len : 0;
            value = reverse ? 1 - Mathf.Clamp01(t) : Mathf.Clamp01(t);
        }
        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => eventData.useDragThreshold = false;
    }

    /// <summary>Scrolling by position: normalized positions, clamping and the scrollbars follow Unity's ScrollRect
    /// (bounds taken from RectTransform.RootRect); dragging moves the content directly, with no inertia.</summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public partial class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IEndDragHandler, IDragHandler, IScrollHandler, ILayoutGroup
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
        public enum ScrollbarVisibility { Permanent = 0, AutoHide = 1, AutoHideAndExpandViewport = 2 }
        [Serializable] public partial class ScrollRectEvent : UnityEvent<Vector2> { }
        static readonly List<ScrollRect> enabledRects = new List<ScrollRect>();
        ScrollRectEvent changed; int changedOwner;
        Scrollbar hBar, vBar;
        Vector2 lastNormalized = new Vector2(float.NaN, float.NaN);
        bool dragging;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float elasticity { get; set; } = 0.1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public float horizontalScrollbarSpacing { get; set; }
        public float verticalScrollbarSpacing { get; set; }
        public Vector2 velocity { get; set; }
        public ScrollRectEvent onValueChanged { get => OwnEvent(ref changed, ref changedOwner); set { changed = value; changedOwner = GetInstanceID(); } }
        public Scrollbar horizontalScrollbar
        {
            get => hBar;
            set { if (hBar != null) hBar.onValueChanged.RemoveListener(SetHorizontalNormalizedPosition); hBar = value; if (hBar != null && isActiveAndEnabled) hBar.onValueChanged.AddListener(SetHorizontalNormalizedPosition); }
        }
        public Scrollbar verticalScrollbar
        {
            get => vBar;
            set { if (vBar != null) vBar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition); vBar = value; if (vBar != null && isActiveAndEnabled) vBar.onValueChanged.AddListener(SetVerticalNormalizedPosition); }
        }
        public RectTransform viewRect => viewport != null ? viewport : transform as RectTransform;

        protected override void OnEnable()
        {
            base.OnEnable();
            if (hBar != null) hBar.onValueChanged.AddListener(SetHorizontalNormalizedPosition);
            if (vBar != null) vBar.onValueChanged.AddListener(SetVerticalNormalizedPosition);
            if (!enabledRects.Contains(this)) enabledRects.Add(this);
        }
        protected override void OnDisable()
        {
            enabledRects.Remove(this);
            if (hBar != null) hBar.onValueChanged.RemoveListener(SetHorizontalNormalizedPosition);
            if (vBar != null) vBar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
            dragging = false; velocity = Vector2.zero;
            base.OnDisable();
        }

        /// <summary>View and content extents on one axis, in root space; content smaller than the view grows about its pivot (Unity's AdjustBounds).</summary>
        bool Bounds(int axis, out float viewMin, out float viewSize, out float contentMin, out float contentSize)
        {
            viewMin = viewSize = contentMin = contentSize = 0f;
            var view = viewRect;
            if (content == null || view == null) return false;
            var v = view.RootRect; var c = content.RootRect;
            viewMin = axis == 0 ? v.xMin : v.yMin; viewSize = axis == 0 ? v.width : v.height;
            contentMin = axis == 0 ? c.xMin : c.yMin; contentSize = axis == 0 ? c.width : c.height;
            float excess = viewSize - contentSize;
            if (excess > 0)
            {
                float pivot = axis == 0 ? content.pivot.x : content.pivot.y;
                contentMin -= excess * pivot;
                contentSize = viewSize;
            }
            return true;
        }
        float GetNormalized(int axis)
        {
            if (!Bounds(axis, out var vMin, out var vSize, out var cMin, out var cSize)) return 0f;
            if (cSize <= vSize + 0.001f) return vMin > cMin + 0.001f ? 1f : 0f;
            return (vMin - cMin) / (cSize - vSize);
        }
        protected virtual void SetNormalizedPosition(float value, int axis)
        {
            if (!Bounds(axis, out var vMin, out var vSize, out var cMin, out var cSize)) return;
            float hidden = cSize - vSize;
            float wantedMin = vMin - value * hidden;
            Move(axis, wantedMin - cMin);
        }
        void Move(int axis, float delta)
        {
            if (Math.Abs(delta) <= 0.01f) return;
            var p = content.anchoredPosition;
            if (axis == 0) p.x += delta; else p.y += delta;
            content.anchoredPosition = p;
        }
        public float horizontalNormalizedPosition { get => GetNormalized(0); set => SetNormalizedPosition(value, 0); }
        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalizedPosition(value, 1); }
        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { SetNormalizedPosition(value.x, 0); SetNormalizedPosition(value.y, 1); }
        }
        void SetHorizontalNormalizedPosition(float value) => SetNormalizedPosition(value, 0);
        void SetVerticalNormalizedPosition(float value) => SetNormalizedPosition(value, 1);
        public virtual void StopMovement() => velocity = Vector2.zero;
        protected virtual void SetContentAnchoredPosition(Vector2 position)
        {
            if (content == null) return;
            var p = content.anchoredPosition;
            if (horizontal) p.x = position.x;
            if (vertical) p.y = position.y;
            content.anchoredPosition = p;
        }

        /// <summary>Clamped (and, at rest, elastic) movement keeps the content over the view.</summary>
        void Clamp(int axis)
        {
            if (movementType == MovementType.Unrestricted || (movementType == MovementType.Elastic && dragging)) return;
            if (!Bounds(axis, out var vMin, out var vSize, out var cMin, out var cSize)) return;
            float maxOffset = (vMin + vSize) - (cMin + cSize), minOffset = vMin - cMin;
            if (maxOffset > 0.001f) Move(axis, maxOffset);
            else if (minOffset < -0.001f) Move(axis, minOffset);
        }
        void UpdateScrollbar(Scrollbar bar, int axis, ScrollbarVisibility visibility)
        {
            if (bar == null || !Bounds(axis, out _, out var vSize, out _, out var cSize)) return;
            bar.size = cSize > 0 ? Mathf.Clamp01(vSize / cSize) : 1f;
            bar.SetValueWithoutNotify(GetNormalized(axis));
            if (visibility != ScrollbarVisibility.Permanent)
            {
                bool needed = cSize > vSize + 0.01f;
                if (bar.gameObject.activeSelf != needed) bar.gameObject.SetActive(needed);
            }
        }
        /// <summary>Unity's ScrollRect.LateUpdate work, run once a frame before the canvases render.</summary>
        internal void Refresh()
        {
            if (content == null) return;
            if (horizontal) Clamp(0);
            if (vertical) Clamp(1);
            UpdateScrollbar(hBar, 0, horizontalScrollbarVisibility);
            UpdateScrollbar(vBar, 1, verticalScrollbarVisibility);
            var n = normalizedPosition;
            if (n != lastNormalized)
            {
                bool first = float.IsNaN(lastNormalized.x);
                lastNormalized = n;
                if (!first) onValueChanged.Invoke(n);
            }
        }
        internal static void RefreshAll() { foreach (var s in enabledRects.ToArray()) if (s != null && s.isActiveAndEnabled) s.Refresh(); }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            var delta = data.scrollDelta;
            delta.y *= -1;
            if (vertical && !horizontal) { if (Math.Abs(delta.x) > Math.Abs(delta.y)) delta.y = delta.x; delta.x = 0; }
            if (horizontal && !vertical) { if (Math.Abs(delta.y) > Math.Abs(delta.x)) delta.x = delta.y; delta.y = 0; }
            if (horizontal) Move(0, delta.x * scrollSensitivity);
            if (vertical) Move(1, delta.y * scrollSensitivity);
            Refresh();
        }
        public virtual void OnInitializePotentialDrag(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) velocity = Vector2.zero; }
        public virtual void OnBeginDrag(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left && IsActive()) dragging = true; }
        public virtual void OnEndDrag(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) { dragging = false; Refresh(); } }
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive() || content == null) return;
            if (horizontal) Move(0, eventData.delta.x);
            if (vertical) Move(1, eventData.delta.y);
            Refresh();
        }
        public virtual void Rebuild(CanvasUpdate executing) { }
        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual void SetLayoutHorizontal() { }
        public virtual void SetLayoutVertical() { }
    }

    /// <summary>A minimal single-caret editor. Focus: ActivateInputField (or selecting the field) focuses it at the
    /// field's next LateUpdate, selecting all its text. Typing: the input stand-in calls TypeCharacter for each typed
    /// character while a field is focused; '\b' deletes backwards, (char)127 forwards, '\n' or '\r' submits single-line
    /// and MultiLineSubmit fields (a newline in MultiLineNewline ones), (char)27 cancels (restores the text).</summary>
    public partial class InputField : Selectable, IUpdateSelectedHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler, ISubmitHandler, ICanvasElement, ILayoutElement
    {
        public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
        public enum InputType { Standard = 0, AutoCorrect = 1, Password = 2 }
        public enum CharacterValidation { None = 0, Integer = 1, Decimal = 2, Alphanumeric = 3, Name = 4, EmailAddress = 5 }
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        [Serializable] public partial class SubmitEvent : UnityEvent<string> { }
        [Serializable] public partial class EndEditEvent : UnityEvent<string> { }
        [Serializable] public partial class OnChangeEvent : UnityEvent<string> { }

        /// <summary>The field that has keyboard focus (receives TypeCharacter), or null.</summary>
        internal static InputField focused;

        string textField = "", originalText = "";
        int caretPos, caretSelectPos;
        bool allowInput, activateNextUpdate, wasCanceledField;
        ContentType contentTypeField;
        LineType lineTypeField;
        InputType inputTypeField;
        TouchScreenKeyboardType keyboardTypeField;
        CharacterValidation validationField;
        Text textComponentField;
        Graphic placeholderField;
        SubmitEvent submitEvent, endEditEvent; int submitOwner, endEditOwner;
        OnChangeEvent changeEvent; int changeOwner;

        public SubmitEvent onSubmit { get => OwnEvent(ref submitEvent, ref submitOwner); set { submitEvent = value; submitOwner = GetInstanceID(); } }
        public SubmitEvent onEndEdit { get => OwnEvent(ref endEditEvent, ref endEditOwner); set { endEditEvent = value; endEditOwner = GetInstanceID(); } }
        public OnChangeEvent onValueChanged { get => OwnEvent(ref changeEvent, ref changeOwner); set { changeEvent = value; changeOwner = GetInstanceID(); } }
        public OnValidateInput onValidateInput { get; set; }

        public bool isFocused => allowInput;
        public bool wasCanceled => wasCanceledField;
        public bool readOnly { get; set; }
        public bool shouldHideMobileInput { get; set; }
        public bool shouldActivateOnSelect { get; set; } = true;
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public int characterLimit { get; set; }
        public char asteriskChar { get; set; } = '*';
        public float caretBlinkRate { get; set; } = 0.85f;
        public int caretWidth { get; set; } = 1;
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 255f / 255f, 192f / 255f);
        public bool multiLine => lineTypeField != LineType.SingleLine;
        public Text textComponent { get => textComponentField; set { textComponentField = value; UpdateLabel(); } }
        public Graphic placeholder { get => placeholderField; set { placeholderField = value; UpdateLabel(); } }

        public string text { get => textField; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);

        public ContentType contentType { get => contentTypeField; set { contentTypeField = value; EnforceContentType(); } }
        public LineType lineType
        {
            get => lineTypeField;
            set { if (lineTypeField == value) return; lineTypeField = value; if (contentTypeField == ContentType.Standard || contentTypeField == ContentType.Autocorrected) contentTypeField = ContentType.Custom; }
        }
        public InputType inputType { get => inputTypeField; set { if (inputTypeField == value) return; inputTypeField = value; contentTypeField = ContentType.Custom; } }
        public TouchScreenKeyboardType keyboardType { get => keyboardTypeField; set { if (keyboardTypeField == value) return; keyboardTypeField = value; contentTypeField = ContentType.Custom; } }
        public CharacterValidation characterValidation { get => validationField; set { if (validationField == value) return; validationField = value; contentTypeField = ContentType.Custom; } }

        int Clamp(int pos) => pos < 0 ? 0 : pos > textField.Length ? textField.Length : pos;
        public int caretPosition { get => caretSelectPos; set { selectionAnchorPosition = value; selectionFocusPosition = value; } }
        public int selectionAnchorPosition { get => caretPos; set => caretPos = Clamp(value); }
        public int selectionFocusPosition { get => caretSelectPos; set => caretSelectPos = Clamp(value); }

        void EnforceContentType()
        {
            switch (contentTypeField)
            {
                case ContentType.Standard: inputTypeField = InputType.Standard; keyboardTypeField = TouchScreenKeyboardType.Default; validationField = CharacterValidation.None; break;
                case ContentType.Autocorrected: inputTypeField = InputType.AutoCorrect; keyboardTypeField = TouchScreenKeyboardType.Default; validationField = CharacterValidation.None; break;
                case ContentType.IntegerNumber: lineTypeField = LineType.SingleLine; inputTypeField = InputType.Standard; keyboardTypeField = TouchScreenKeyboardType.NumberPad; validationField = CharacterValidation.Integer; break;
                case ContentType.DecimalNumber: lineTypeField = LineType.SingleLine; inputTypeField = InputType.Standard; keyboardTypeField = TouchScreenKeyboardType.NumbersAndPunctuation; validationField = CharacterValidation.Decimal; break;
                case ContentType.Alphanumeric: lineTypeField = LineType.SingleLine; inputTypeField = InputType.Standard; keyboardTypeField = TouchScreenKeyboardType.ASCIICapable; validationField = CharacterValidation.Alphanumeric; break;
                case ContentType.Name: lineTypeField = LineType.SingleLine; inputTypeField = InputType.Standard; keyboardTypeField = TouchScreenKeyboardType.NamePhonePad; validationField = CharacterValidation.Name; break;
                case ContentType.EmailAddress: lineTypeField = LineType.SingleLine; inputTypeField = InputType.Standard; keyboardTypeField = TouchScreenKeyboardType.EmailAddress; validationField = CharacterValidation.EmailAddress; break;
                case ContentType.Password: lineTypeField = LineType.SingleLine; inputTypeField = InputType.Password; keyboardTypeField = TouchScreenKeyboardType.Default; validationField = CharacterValidation.None; break;
                case ContentType.Pin: lineTypeField = LineType.SingleLine; inputTypeField = InputType.Password; keyboardTypeField = TouchScreenKeyboardType.NumberPad; validationField = CharacterValidation.Integer; break;
            }
            UpdateLabel();
        }

        void SetText(string value, bool sendCallback)
        {
            value ??= "";
            if (textField == value) return;
            if (onValidateInput != null || validationField != CharacterValidation.None)
            {
                var sb = "";
                caretPos = caretSelectPos = value.Length;
                int n = characterLimit > 0 ? Math.Min(characterLimit, value.Length) : value.Length;
                for (int i = 0; i < n; i++)
                {
                    char c = onValidateInput != null ? onValidateInput(sb, sb.Length, value[i]) : Validate(sb, sb.Length, value[i]);
                    if (c != 0) sb += c;
                }
                textField = sb;
            }
            else textField = characterLimit > 0 && value.Length > characterLimit ? value.Substring(0, characterLimit) : value;
            if (caretPos > textField.Length) caretPos = caretSelectPos = textField.Length;
            else if (caretSelectPos > textField.Length) caretSelectPos = textField.Length;
            if (sendCallback) onValueChanged.Invoke(textField);
            UpdateLabel();
        }

        /// <summary>Unity's character validation for the built-in content types.</summary>
        protected char Validate(string text, int pos, char ch)
        {
            if (validationField == CharacterValidation.None || !enabled) return ch;
            if (validationField == CharacterValidation.Integer || validationField == CharacterValidation.Decimal)
            {
                bool cursorBeforeDash = pos == 0 && text.Length > 0 && text[0] == '-';
                bool selectionAtStart = caretPos == 0 || caretSelectPos == 0;
                bool dashInSelection = text.Length > 0 && text[0] == '-' && ((caretPos == 0 && caretSelectPos > 0) || (caretSelectPos == 0 && caretPos > 0));
                if (!cursorBeforeDash || dashInSelection)
                {
                    if (ch >= '0' && ch <= '9') return ch;
                    if (ch == '-' && (pos == 0 || selectionAtStart)) return ch;
                    if ((ch == '.' || ch == ',') && validationField == CharacterValidation.Decimal && text.IndexOf('.') < 0 && text.IndexOf(',') < 0) return ch;
                }
            }
            else if (validationField == CharacterValidation.Alphanumeric)
            {
                if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')) return ch;
            }
            else if (validationField == CharacterValidation.Name)
            {
                if (char.IsLetter(ch))
                {
                    if (char.IsLower(ch) && (pos == 0 || text[pos - 1] == ' ')) return char.ToUpper(ch);
                    if (char.IsUpper(ch) && pos > 0 && text[pos - 1] != ' ' && text[pos - 1] != '\'') return char.ToLower(ch);
                    return ch;
                }
                bool nearSeparator = (pos > 0 && (text[pos - 1] == ' ' || text[pos - 1] == '\'')) || (pos < text.Length && (text[pos] == ' ' || text[pos] == '\''));
                if (ch == '\'' && text.IndexOf('\'') < 0 && !nearSeparator) return ch;
                if (ch == ' ' && pos != 0 && !nearSeparator) return ch;
            }
            else if (validationField == CharacterValidation.EmailAddress)
            {
                if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')) return ch;
                if (ch == '@' && text.IndexOf('@') < 0) return ch;
                if ("!#$%&'*+-/=?^_`{|}~".IndexOf(ch) >= 0) return ch;
                if (ch == '.')
                {
                    char last = text.Length > 0 ? text[Math.Clamp(pos, 0, text.Length - 1)] : ' ';
                    char next = text.Length > 0 ? text[Math.Clamp(pos + 1, 0, text.Length - 1)] : '\n';
                    if (last != '.' && next != '.') return ch;
                }
            }
            return (char)0;
        }

        /// <summary>What the text component shows: the text, masked for password fields.</summary>
        internal string DisplayText => inputTypeField == InputType.Password ? new string(asteriskChar, textField.Length) : textField;
        void UpdateLabel()
        {
            if (textComponentField != null) textComponentField.text = DisplayText;
            if (placeholderField != null) placeholderField.enabled = string.IsNullOrEmpty(textField);
        }

        public void ActivateInputField()
        {
            if (textComponentField == null || !IsActive() || !IsInteractable()) return;
            activateNextUpdate = true;
        }
        void ActivateInputFieldInternal()
        {
            var es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != gameObject) es.SetSelectedGameObject(gameObject);
            if (focused != null && focused != this && focused.allowInput) focused.DeactivateInputField();
            focused = this;
            caretPos = textField.Length; caretSelectPos = 0; // OnFocus: select all
            allowInput = true;
            originalText = textField;
            wasCanceledField = false;
            UpdateLabel();
        }
        public void DeactivateInputField()
        {
            if (!allowInput) return;
            allowInput = false;
            if (focused == this) focused = null;
            if (placeholderField != null) placeholderField.enabled = string.IsNullOrEmpty(textField);
            if (textComponentField != null && IsInteractable())
            {
                if (wasCanceledField && restoreOriginalTextOnEscape) text = originalText;
                caretPos = caretSelectPos = 0;
                onEndEdit.Invoke(textField);
            }
        }
        protected virtual void LateUpdate()
        {
            if (activateNextUpdate)
            {
                if (!isFocused) { ActivateInputFieldInternal(); activateNextUpdate = false; return; }
                activateNextUpdate = false;
            }
        }
        protected override void OnDisable() { activateNextUpdate = false; DeactivateInputField(); base.OnDisable(); }
        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); if (shouldActivateOnSelect) ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); base.OnDeselect(eventData); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField(); }
        public virtual void OnSubmit(BaseEventData eventData) { if (IsActive() && IsInteractable() && !isFocused) activateNextUpdate = true; }
        public virtual void OnUpdateSelected(BaseEventData eventData) { }
        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnDrag(PointerEventData eventData) { }
        public virtual void OnEndDrag(PointerEventData eventData) { }
        public void MoveTextEnd(bool shift) { caretSelectPos = textField.Length; if (!shift) caretPos = caretSelectPos; }
        public void MoveTextStart(bool shift) { caretSelectPos = 0; if (!shift) caretPos = 0; }
        public void ForceLabelUpdate() => UpdateLabel();
        public virtual void Rebuild(CanvasUpdate update) { }
        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        public virtual float preferredWidth => textComponentField == null ? 0f : TextGenerator.Width(textField, textComponentField.fontSize, false);
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight => textComponentField == null ? 0f : TextGenerator.Height(textField, textComponentField.fontSize, textComponentField.lineSpacing, false, textComponentField.WrapWidth);
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 1;

        bool HasSelection => caretPos != caretSelectPos;
        void DeleteSelection()
        {
            if (!HasSelection) return;
            int a = Math.Min(caretPos, caretSelectPos), b = Math.Max(caretPos, caretSelectPos);
            textField = textField.Remove(a, b - a);
            caretPos = caretSelectPos = a;
        }
        void Changed() { onValueChanged.Invoke(textField); UpdateLabel(); }
        void Insert(char c)
        {
            if (readOnly) return;
            DeleteSelection();
            if (characterLimit > 0 && textField.Length >= characterLimit) { UpdateLabel(); return; }
            textField = textField.Insert(caretPos, c.ToString());
            caretPos = caretSelectPos = caretPos + 1;
            Changed();
        }
        protected virtual void Append(char input)
        {
            if (readOnly || char.IsSurrogate(input) || textField.Length >= 16382) return;
            int insertion = Math.Min(caretPos, caretSelectPos);
            var validateText = textField;
            if (HasSelection) validateText = textField.Remove(insertion, Math.Abs(caretPos - caretSelectPos));
            if (onValidateInput != null) input = onValidateInput(validateText, insertion, input);
            else if (validationField != CharacterValidation.None) input = Validate(validateText, insertion, input);
            if (input == 0) return;
            Insert(input);
        }
        void Backspace()
        {
            if (readOnly) return;
            if (HasSelection) { DeleteSelection(); Changed(); }
            else if (caretPos > 0) { textField = textField.Remove(caretPos - 1, 1); caretPos = caretSelectPos = caretPos - 1; Changed(); }
        }
        void ForwardDelete()
        {
            if (readOnly) return;
            if (HasSelection) { DeleteSelection(); Changed(); }
            else if (caretPos < textField.Length) { textField = textField.Remove(caretPos, 1); Changed(); }
        }
        void Finish(bool canceled)
        {
            wasCanceledField = canceled;
            if (!canceled) onSubmit.Invoke(textField);
            DeactivateInputField();
        }

        /// <summary>One typed character for the focused field (no-op when none is focused). Called by the input stand-in
        /// for each character of Keyboard.onTextInput, and for Backspace ('\b'), Enter ('\n'), Escape ((char)27) and Delete ((char)127).</summary>
        internal static void TypeCharacter(char c)
        {
            var f = focused;
            if (f == null || !Object.Alive(f) || !f.allowInput) return;
            f.Key(c);
        }
        internal void Key(char c)
        {
            switch (c)
            {
                case '\b': Backspace(); return;
                case (char)127: ForwardDelete(); return;
                case (char)27: Finish(true); return;
                case '\r': case '\n': case (char)3:
                    if (lineTypeField != LineType.MultiLineNewline) { Finish(false); return; }
                    Append('\n'); return;
                case '\t': if (multiLine) Append(c); return;
            }
            if (char.IsControl(c)) return;
            Append(c);
        }
    }

    public enum TouchScreenKeyboardType { Default = 0, ASCIICapable = 1, NumbersAndPunctuation = 2, URL = 3, NumberPad = 4, PhonePad = 5, NamePhonePad = 6, EmailAddress = 7, NintendoNetworkAccount = 8, Social = 9, Search = 10, DecimalPad = 11, OneTimeCode = 12 }

    // ---- layout ----

    [RequireComponent(typeof(RectTransform))]
    public partial class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        public virtual bool ignoreLayout { get; set; }
        public virtual float minWidth { get; set; } = -1f;
        public virtual float minHeight { get; set; } = -1f;
        public virtual float preferredWidth { get; set; } = -1f;
        public virtual float preferredHeight { get; set; } = -1f;
        public virtual float flexibleWidth { get; set; } = -1f;
        public virtual float flexibleHeight { get; set; } = -1f;
        public virtual int layoutPriority { get; set; } = 1;
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
    }

    public static partial class LayoutUtility
    {
        /// <summary>Unity's rule: the highest-priority layout element that sets the value (≥ 0) wins; the largest among equals.</summary>
        static float Get(RectTransform rect, Func<ILayoutElement, float> value, float fallback)
        {
            if (rect == null) return 0f;
            float result = fallback; int priority = int.MinValue;
            foreach (var c in rect.gameObject.GetComponents<Component>())
            {
                if (!(c is ILayoutElement e) || (c is Behaviour b && !b.isActiveAndEnabled)) continue;
                if (c is LayoutGroup g && !(g is HorizontalOrVerticalLayoutGroup)) continue;
                float v = value(e);
                if (v < 0) continue;
                if (e.layoutPriority > priority) { priority = e.layoutPriority; result = v; }
                else if (e.layoutPriority == priority && v > result) result = v;
            }
            return result;
        }
        public static float GetMinWidth(RectTransform rect) => Get(rect, e => e.minWidth, 0);
        public static float GetMinHeight(RectTransform rect) => Get(rect, e => e.minHeight, 0);
        public static float GetPreferredWidth(RectTransform rect) => Math.Max(GetMinWidth(rect), Get(rect, e => e.preferredWidth, 0));
        public static float GetPreferredHeight(RectTransform rect) => Math.Max(GetMinHeight(rect), Get(rect, e => e.preferredHeight, 0));
        public static float GetFlexibleWidth(RectTransform rect) => Get(rect, e => e.flexibleWidth, 0);
        public static float GetFlexibleHeight(RectTransform rect) => Get(rect, e => e.flexibleHeight, 0);
        public static float GetMinSize(RectTransform rect, int axis) => axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect);
        public static float GetPreferredSize(RectTransform rect, int axis) => axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect);
        public static float GetFlexibleSize(RectTransform rect, int axis) => axis == 0 ? GetFlexibleWidth(rect) : GetFlexibleHeight(rect);
    }

    public static partial class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) => LayoutGroup.RunUnder(layoutRoot);
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }

    /// <summary>Layout groups arrange their children once a frame before the canvases render (and on ForceUpdateCanvases).</summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public abstract partial class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
    {
        static readonly List<LayoutGroup> enabledGroups = new List<LayoutGroup>();
        RectOffset paddingField = new RectOffset();
        public RectOffset padding { get => paddingField; set => paddingField = value ?? new RectOffset(); }
        public TextAnchor childAlignment { get; set; } = TextAnchor.UpperLeft;
        protected RectTransform rectTransform => transform as RectTransform;
        protected List<RectTransform> rectChildren
        {
            get
            {
                var list = new List<RectTransform>();
                if (transform == null) return list;
                foreach (Transform t in transform)
                {
                    if (!(t is RectTransform rt) || !t.gameObject.activeInHierarchy) continue;
                    if (t.gameObject.GetComponents<LayoutElement>().Any(e => e.isActiveAndEnabled && e.ignoreLayout)) continue;
                    list.Add(rt);
                }
                return list;
            }
        }
        protected override void OnEnable() { base.OnEnable(); if (!enabledGroups.Contains(this)) enabledGroups.Add(this); }
        protected override void OnDisable() { enabledGroups.Remove(this); base.OnDisable(); }

        public virtual void CalculateLayoutInputHorizontal() { }
        public abstract void CalculateLayoutInputVertical();
        public virtual float minWidth => 0f;
        public virtual float preferredWidth => Preferred(0);
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight => Preferred(1);
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();
        internal virtual float Preferred(int axis) => 0f;
        protected float GetAlignmentOnAxis(int axis) => axis == 0 ? ((int)childAlignment % 3) * 0.5f : ((int)childAlignment / 3) * 0.5f;
        protected float GetStartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float required = requiredSpaceWithoutPadding + (axis == 0 ? padding.horizontal : padding.vertical);
            float available = axis == 0 ? rectTransform.rect.width : rectTransform.rect.height;
            float surplus = available - required;
            return (axis == 0 ? padding.left : padding.top) + surplus * GetAlignmentOnAxis(axis);
        }
        /// <summary>Places a child at a distance from the group's top/left edge and, when size ≥ 0, sizes it.</summary>
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size = -1f)
        {
            if (rect == null) return;
            if (size < 0) size = axis == 0 ? rect.rect.width : rect.rect.height;
            rect.SetInsetAndSizeFromParentEdge(axis == 0 ? RectTransform.Edge.Left : RectTransform.Edge.Top, pos, size);
        }
        internal void Arrange() { CalculateLayoutInputHorizontal(); SetLayoutHorizontal(); CalculateLayoutInputVertical(); SetLayoutVertical(); }

        /// <summary>Runs every enabled group, inner groups first so outer ones see their children's sizes.</summary>
        internal static void RunAll()
        {
            if (enabledGroups.Count == 0) return;
            foreach (var g in enabledGroups.Where(g => g != null && g.isActiveAndEnabled).OrderByDescending(Depth).ToArray()) g.Arrange();
        }
        internal static void RunUnder(RectTransform root)
        {
            if (root == null) return;
            foreach (var g in enabledGroups.Where(g => g != null && g.isActiveAndEnabled && g.transform.IsChildOf(root)).OrderByDescending(Depth).ToArray()) g.Arrange();
        }
        static int Depth(LayoutGroup g) { int d = 0; for (var t = g.transform; t != null; t = t.parent) d++; return d; }
    }

    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childScaleWidth { get; set; }
        public bool childScaleHeight { get; set; }
        public bool reverseArrangement { get; set; }
        internal abstract bool IsVertical { get; }
        public override void CalculateLayoutInputVertical() { }
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, IsVertical);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, IsVertical);

        float ChildSize(RectTransform child, int axis, bool controlSize) =>
            controlSize ? LayoutUtility.GetPreferredSize(child, axis) : (axis == 0 ? child.rect.width : child.rect.height);

        internal override float Preferred(int axis)
        {
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            var children = rectChildren;
            float total = axis == 0 ? padding.horizontal : padding.vertical;
            bool along = (axis == 1) == IsVertical;
            float sum = 0f, max = 0f;
            foreach (var c in children) { float s = ChildSize(c, axis, control); sum += s; max = Math.Max(max, s); }
            if (along) return total + sum + spacing * Math.Max(0, children.Count - 1);
            return total + max;
        }

        /// <summary>Unity's HorizontalOrVerticalLayoutGroup.SetChildrenAlongAxis, without flexible sizes.</summary>
        protected void SetChildrenAlongAxis(int axis, bool isVertical)
        {
            if (rectTransform == null) return;
            float size = axis == 0 ? rectTransform.rect.width : rectTransform.rect.height;
            bool controlSize = axis == 0 ? childControlWidth : childControlHeight;
            bool forceExpand = axis == 0 ? childForceExpandWidth : childForceExpandHeight;
            float alignment = GetAlignmentOnAxis(axis);
            var children = rectChildren;
            if (reverseArrangement) children.Reverse();
            bool alongOtherAxis = isVertical ^ (axis == 1);
            if (alongOtherAxis)
            {
                float inner = size - (axis == 0 ? padding.horizontal : padding.vertical);
                foreach (var child in children)
                {
                    float pref = ChildSize(child, axis, controlSize);
                    float requiredSpace = Mathf.Clamp(inner, 0, forceExpand ? inner : Math.Max(pref, 0));
                    float startOffset = GetStartOffset(axis, requiredSpace);
                    if (controlSize) SetChildAlongAxis(child, axis, startOffset, requiredSpace);
                    else
                    {
                        float offsetInCell = (requiredSpace - pref) * alignment;
                        SetChildAlongAxis(child, axis, startOffset + offsetInCell);
                    }
                }
                return;
            }
            float total = 0f;
            foreach (var child in children) total += ChildSize(child, axis, controlSize);
            total += spacing * Math.Max(0, children.Count - 1);
            float available = size - (axis == 0 ? padding.horizontal : padding.vertical);
            float extra = forceExpand && children.Count > 0 && available > total ? (available - total) / children.Count : 0f;
            float pos = extra > 0 ? (axis == 0 ? padding.left : padding.top) : GetStartOffset(axis, total);
            foreach (var child in children)
            {
                float childSize = ChildSize(child, axis, controlSize);
                if (controlSize) SetChildAlongAxis(child, axis, pos, childSize + extra);
                else SetChildAlongAxis(child, axis, pos + extra * alignment);
                pos += childSize + extra + spacing;
            }
        }
    }
    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override bool IsVertical => false; }
    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override bool IsVertical => true; }

    public partial class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft = 0, UpperRight = 1, LowerLeft = 2, LowerRight = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }
        public Corner startCorner { get; set; }
        public Axis startAxis { get; set; }
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
        public override void CalculateLayoutInputVertical() { }
        int Columns(int count)
        {
            if (constraint == Constraint.FixedColumnCount) return Math.Max(1, constraintCount);
            if (constraint == Constraint.FixedRowCount) return Math.Max(1, (count + constraintCount - 1) / Math.Max(1, constraintCount));
            float width = rectTransform.rect.width - padding.horizontal + 0.001f;
            return Math.Max(1, (int)((width + spacing.x) / (cellSize.x + spacing.x)));
        }
        public override void SetLayoutHorizontal() => Place();
        public override void SetLayoutVertical() => Place();
        void Place()
        {
            if (rectTransform == null) return;
            var children = rectChildren;
            int cols = Columns(children.Count);
            for (int i = 0; i < children.Count; i++)
            {
                int col = startAxis == Axis.Horizontal ? i % cols : i / Math.Max(1, (children.Count + cols - 1) / cols);
                int row = startAxis == Axis.Horizontal ? i / cols : i % Math.Max(1, (children.Count + cols - 1) / cols);
                SetChildAlongAxis(children[i], 0, padding.left + col * (cellSize.x + spacing.x), cellSize.x);
                SetChildAlongAxis(children[i], 1, padding.top + row * (cellSize.y + spacing.y), cellSize.y);
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class ContentSizeFitter : UIBehaviour, ILayoutSelfController
    {
        public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
        public virtual void SetLayoutHorizontal() { }
        public virtual void SetLayoutVertical() { }
    }
}
