/*
 * Keeps this device's video settings: loads them from JSON in PlayerPrefs, or on first run builds
 * defaults from the desktop size, older fullscreen and vsync keys and a `GraphicsAdapter`
 * recommendation. `Validate` clamps every field. `Preview` pushes the result into a private copy
 * of the URP asset, `QualitySettings`, the frame-rate cap and the screen mode without saving, and
 * `Save` persists `Current`. Batch mode or the `-torrinex-ephemeral-display` flag skips reading,
 * writing and resizing.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Torrinex
{
    [Serializable]
    public sealed class GraphicsOptions
    {
        public int width = 1920, height = 1080;
        /// <summary>
        /// Stored as the integer of FullScreenMode so it serializes as a number.
        /// </summary>
        public int mode = (int)FullScreenMode.FullScreenWindow;
        /// <summary>
        /// Index 0–3 into the per-quality arrays used in Preview.
        /// </summary>
        public int quality = 2;
        /// <summary>
        /// fps 0 means no cap; Preview maps it to a target frame rate of -1.
        /// </summary>
        public int fps = 120, msaa = 4;
        public float scale = 1f, exposure = 0f, motionBlur = 1f;
        public bool vsync = true, auto = true;
        public string autoNote = "";
        /// <summary>
        /// All fields are value types or strings, so the shallow clone is independent of the
        /// source.
        /// </summary>
        public GraphicsOptions Copy() { return (GraphicsOptions)MemberwiseClone(); }
    }

    // Video preferences are device-local.
    public static class DisplayPreferences
    {
        const string Key = "Torrinex.Graphics.v1";
        static GraphicsOptions current;
        /// <summary>
        /// Private pipeline copy, created on the first Preview that finds a URP asset active.
        /// </summary>
        static UniversalRenderPipelineAsset pipeline;

        static bool Ephemeral
        {
            get {
                var args = Environment.GetCommandLineArgs();
                return Application.isBatchMode || Array.IndexOf(args, "-batchmode") >= 0 ||
                    Array.IndexOf(args, "-torrinex-ephemeral-display") >= 0;
            }
        }

        public static GraphicsOptions Current { get { return current ?? (current = Load()); } }
        public static bool Fullscreen { get { return Current.mode != (int)FullScreenMode.Windowed; } }
        public static bool VSync { get { return Current.vsync; } }

        // The physical display size, no smaller than 1280x720.
        public static Vector2Int Desktop
        {
            get {
                // A 1366x768 display gives 1366x768; a 1024x600 one is raised to 1280x720.
                return new Vector2Int(Mathf.Max(1280, Display.main.systemWidth), Mathf.Max(720, Display.main.systemHeight));
            }
        }

        /// <summary>
        /// Reduces by the greatest common divisor: 1920x1080 (gcd 120) gives "16 : 9", and
        /// 1920x1200 (gcd 240) gives "8 : 5".
        /// </summary>
        public static string Aspect(int w, int h)
        {
            if (w <= 0 || h <= 0) return "-";
            int a = w, b = h;
            while (b != 0) { int t = a % b; a = b; b = t; }
            return w / a + " : " + h / a;
        }
        public static string ModeName(int mode)
        {
            // Every mode other than windowed or exclusive, such as a maximized window, is shown as
            // "Borderless".
            return mode == (int)FullScreenMode.Windowed ? "Windowed"
                : mode == (int)FullScreenMode.ExclusiveFullScreen ? "True Fullscreen"
                : "Borderless";
        }

        // Resolution reports every width/height/refresh triple separately, so
        // 1920x1200 repeats across 60/100/120 Hz. The list holds each size once.
        public static Vector2Int[] Resolutions()
        {
            // The common sizes and the desktop size are added first, then anything larger than the
            // desktop is removed before sorting by width and then height.
            return Screen.resolutions.Select(r => new Vector2Int(r.width, r.height))
                .Concat(new[] { new Vector2Int(1280, 720), new Vector2Int(1600, 900),
                                new Vector2Int(1920, 1080), Desktop })
                .Where(r => r.x <= Desktop.x && r.y <= Desktop.y)
                .Distinct().OrderBy(r => r.x).ThenBy(r => r.y).ToArray();
        }

        static GraphicsOptions Load()
        {
            GraphicsOptions loaded = null;
            // Automated runs with -torrinex-ephemeral-display neither read nor
            // write the device-local video preferences.
            if (!Ephemeral && PlayerPrefs.HasKey(Key))
                try { loaded = JsonUtility.FromJson<GraphicsOptions>(PlayerPrefs.GetString(Key)); }
                catch (ArgumentException) { }
            if (loaded == null) {
                loaded = new GraphicsOptions {
                    width = Desktop.x, height = Desktop.y,
                    mode = PlayerPrefs.GetInt("Torrinex.Fullscreen.v2", 1) == 1
                        ? (int)FullScreenMode.FullScreenWindow
                        : (int)FullScreenMode.Windowed,
                    vsync = PlayerPrefs.GetInt("Torrinex.VSync.v1", 1) == 1
                };
                var recommended = GraphicsAdapter.StartingPoint(loaded,
                    SystemInfo.graphicsDeviceName, SystemInfo.graphicsMemorySize);
                // The recommendation replaces the defaults only when its quality or MSAA differs,
                // and it carries a note explaining the choice.
                if (recommended.quality != loaded.quality || recommended.msaa != loaded.msaa) {
                    recommended.autoNote = "Auto: " + GraphicsAdapter.Describe(recommended) +
                        " for " + SystemInfo.graphicsDeviceName + ".";
                    Debug.Log("Torrinex graphics " + recommended.autoNote);
                    loaded = recommended;
                }
            }
            return Validate(loaded);
        }
        public static GraphicsOptions Validate(GraphicsOptions source)
        {
            // Works on a copy so the caller's object is never changed.
            var o = source.Copy();
            // Exclusive fullscreen is kept only on the Windows player; any other value, including
            // unknown integers, becomes borderless.
            o.mode = o.mode == (int)FullScreenMode.Windowed ? (int)FullScreenMode.Windowed
                : o.mode == (int)FullScreenMode.ExclusiveFullScreen &&
                  Application.platform == RuntimePlatform.WindowsPlayer
                    ? (int)FullScreenMode.ExclusiveFullScreen
                    : (int)FullScreenMode.FullScreenWindow;
            // Desktop is at least 1280x720, so the upper bounds never fall below the lower ones.
            o.width = Mathf.Clamp(o.width, 640, Desktop.x);
            o.height = Mathf.Clamp(o.height, 480, Desktop.y);
            // Borderless renders at the desktop's own native resolution, so
            // the compositor never stretches it; a stored size is ignored.
            if (o.mode == (int)FullScreenMode.FullScreenWindow)
                { o.width = Desktop.x; o.height = Desktop.y; }
            // This clamp keeps the quality-indexed arrays in Preview in range.
            o.quality = Mathf.Clamp(o.quality, 0, 3);
            // NaN or infinite values from stored JSON fall back to defaults before clamping.
            o.scale = Mathf.Clamp(float.IsFinite(o.scale) ? o.scale : 1f, 0.5f, 1.5f);
            o.exposure = Mathf.Clamp(float.IsFinite(o.exposure) ? o.exposure : 0f, -1f, 1.5f);
            o.motionBlur = Mathf.Clamp01(float.IsFinite(o.motionBlur) ? o.motionBlur : 1f);
            // An unsupported sample count such as 3 becomes 4.
            o.msaa = new[] { 1, 2, 4, 8 }.Contains(o.msaa) ? o.msaa : 4;
            o.fps = new[] { 0, 30, 60, 90, 120, 144, 165, 240, 360 }.Contains(o.fps) ? o.fps : 120;
            o.autoNote ??= "";
            return o;
        }
        public static void Apply() { Preview(Current); }
        // The saved video settings take effect as the game starts.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot() { Apply(); }
        public static void Preview(GraphicsOptions options)
        {
            // Becomes the live settings right away but is persisted only by Save.
            current = Validate(options);
            TimesOfDay.RefreshExposure();
            // Work on a copy of the active URP asset and register it as both
            // the default and the quality pipeline.
            if (pipeline == null) {
                var active = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
                if (active != null) {
                    // Instantiating keeps the changes below from altering the project's own
                    // pipeline asset.
                    pipeline = UnityEngine.Object.Instantiate(active);
                    pipeline.name = "Torrinex Device Graphics";
                    GraphicsSettings.defaultRenderPipeline = pipeline;
                    QualitySettings.renderPipeline = pipeline;
                }
            }
            if (pipeline != null) {
                pipeline.renderScale = current.scale;
                pipeline.msaaSampleCount = current.msaa;
                // Quality 2, for example, gives 85 m shadows, a 4096 shadow map and an LOD bias of
                // 1.5.
                pipeline.shadowDistance = new[] { 50f, 70f, 85f, 110f }[current.quality];
                pipeline.mainLightShadowmapResolution = new[] { 1024, 2048, 4096, 4096 }[current.quality];
                // One shadow cascade on every profile.
                pipeline.shadowCascadeCount = 1;
            }
            QualitySettings.lodBias = new[] { .6f, 1f, 1.5f, 2f }[current.quality];
            QualitySettings.vSyncCount = current.vsync ? 1 : 0;
            Application.targetFrameRate = current.fps == 0 ? -1 : current.fps;
            // The editor and automated runs keep their window as it is.
            if (!Application.isEditor && !Ephemeral)
                Screen.SetResolution(current.width, current.height, (FullScreenMode)current.mode);
        }
        public static void Save()
        {
            if (Ephemeral) return;
            PlayerPrefs.SetString(Key, JsonUtility.ToJson(Current));
            PlayerPrefs.Save();
        }

        // Lantern reach as a share of the level's lantern cap: full on every
        // quality level above the lowest.
        public static float LanternReach { get { return Current.quality != 0 ? 1f : .6f; } }
        /// <summary>
        /// Each setter applies the change immediately and saves it.
        /// </summary>
        public static void SetVSync(bool on) { var o = Current.Copy(); o.vsync = on; Preview(o); Save(); }
        public static void SetFullscreen(bool on)
        {
            var o = Current.Copy(); o.mode = on ? (int)FullScreenMode.FullScreenWindow : (int)FullScreenMode.Windowed;
            Preview(o); Save();
        }
    }
}
