// Stand-in for the Unity engine's application services (UnityEngine): Time, Application, Debug, PlayerPrefs,
// Resources and TextAsset, Screen, SystemInfo, QualitySettings, Display, Cursor, GUIUtility.
// Written from the game's calls. Settings: TORRINEX_DATA moves the persistent data folder,
// TORRINEX_RESOURCES the Resources folder (default: Resources/ beside the player).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17 }
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public enum CursorLockMode { None, Locked, Confined }
    public enum SystemLanguage { English = 10, Unknown = 43 }

    public static class Time
    {
        static Stopwatch clock;
        static double lastReal;
        internal static double fixedAccumulator;
        internal static bool inFixedStep;
        static double timeD, unscaledD;
        static float delta, unscaledDelta;
        internal static void Start() { clock = Stopwatch.StartNew(); lastReal = 0; }
        internal static void BeginFrame()
        {
            double now = realtimeSinceStartupAsDouble;
            double real = frameCount == 0 ? 0.02 : now - lastReal;
            lastReal = now;
            unscaledDelta = captureDeltaTime > 0 ? captureDeltaTime : (float)Math.Min(real, 1.0);
            delta = Math.Min(unscaledDelta, maximumDeltaTime) * timeScale;
            unscaledD += unscaledDelta;
            timeD += delta;
            frameCount++;
        }
        public static float time => inFixedStep ? (float)fixedTimeAsDouble : (float)timeD;
        public static double timeAsDouble => inFixedStep ? fixedTimeAsDouble : timeD;
        public static float deltaTime => inFixedStep ? fixedDeltaTime * timeScale : delta;
        public static float unscaledDeltaTime => unscaledDelta;
        public static float smoothDeltaTime => delta;
        public static float unscaledTime => (float)unscaledD;
        public static double unscaledTimeAsDouble => unscaledD;
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        public static double realtimeSinceStartupAsDouble => clock?.Elapsed.TotalSeconds ?? 0;
        public static float timeSinceLevelLoad => (float)timeD;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float captureDeltaTime { get; set; }
        public static int captureFramerate { get => captureDeltaTime > 0 ? Mathf.RoundToInt(1f / captureDeltaTime) : 0; set => captureDeltaTime = value > 0 ? 1f / value : 0; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float fixedTime => (float)fixedTimeAsDouble;
        public static double fixedTimeAsDouble { get; internal set; }
        public static float fixedUnscaledTime => (float)fixedTimeAsDouble;
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        static string dataDir;
        internal static void Configure(string[] args)
        {
            isBatchMode = args.Contains("-batchmode");
            noGraphics = args.Contains("-nographics");
        }
        internal static bool noGraphics;
        public static bool isBatchMode { get; private set; }
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isMobilePlatform => false;
        public static bool isConsolePlatform => false;
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        /// <summary>The build stamp; the player sets it from its assembly version.</summary>
        public static string version { get; set; } = "1.0.0";
        public static string unityVersion => "6000.0.0f1";
        public static string productName => "Torrinex";
        public static string companyName => "Valvolin";
        public static string identifier => "com.valvolin.torrinex";
        public static string buildGUID => "00000000000000000000000000000000";
        /// <summary>The services project the build is linked to: the Unity Services stand-in (stubs/Unity/Services.cs).</summary>
        public static string cloudProjectId => "torrinex-local-services";
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static string persistentDataPath
        {
            get
            {
                if (dataDir == null)
                {
                    var env = Environment.GetEnvironmentVariable("TORRINEX_DATA");
                    dataDir = !string.IsNullOrEmpty(env) ? Path.GetFullPath(env)
                        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", companyName, productName);
                    Directory.CreateDirectory(dataDir);
                }
                return dataDir;
            }
        }
        public static string temporaryCachePath { get { var p = Path.Combine(Path.GetTempPath(), companyName, productName); Directory.CreateDirectory(p); return p; } }
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Torrinex_Data");
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static string consoleLogPath => "";
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        public static bool isFocused { get; private set; } = true;
        internal static void SetFocus(bool focused) => isFocused = focused;
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;
        public static event Func<bool> wantsToQuit;
        public static event Action quitting;
        public static event Action<bool> focusChanged;
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
            if (Engine.mainThreadId == 0 || Engine.OnMainThread) logMessageReceived?.Invoke(condition, stackTrace, type);
            else Engine.Post(() => logMessageReceived?.Invoke(condition, stackTrace, type));
        }
        internal static bool AskWantsToQuit()
        {
            bool allow = true;
            foreach (Func<bool> handler in wantsToQuit?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                try { allow &= handler(); } catch (Exception e) { Debug.LogException(e); }
            }
            return allow;
        }
        internal static void RaiseQuitting() { try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); } }
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) { Engine.exitCode = exitCode; Engine.quitRequested = true; }
        /// <summary>No browser here: the address is logged for the user.</summary>
        public static void OpenURL(string url) => Console.Error.WriteLine("[OpenURL] " + url);
    }

    public static class Debug
    {
        public static bool isDebugBuild => false;
        public static bool developerConsoleVisible { get; set; }
        static readonly object gate = new object();
        static void Write(LogType type, string message)
        {
            string trace = type == LogType.Log || type == LogType.Warning ? "" : Environment.StackTrace;
            lock (gate)
            {
                var prefix = type switch { LogType.Warning => "Warning: ", LogType.Error => "Error: ", LogType.Exception => "Exception: ", LogType.Assert => "Assert: ", _ => "" };
                Console.Error.WriteLine(prefix + message);
            }
            Application.RaiseLog(message, trace, type);
        }
        static string Text(object message) => message == null ? "Null" : message.ToString();
        public static void Log(object message) => Write(LogType.Log, Text(message));
        public static void Log(object message, Object context) => Write(LogType.Log, Text(message));
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, Text(message));
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, Text(message));
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, Text(message));
        public static void LogError(object message, Object context) => Write(LogType.Error, Text(message));
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception?.ToString() ?? "Null");
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, Text(message)); }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f, bool depthTest = true) { }
    }

    /// <summary>Kept in a JSON file, prefs.json, in the persistent data folder.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, JsonElement> values;
        static readonly object gate = new object();
        static string FilePath => Path.Combine(Application.persistentDataPath, "prefs.json");
        static Dictionary<string, JsonElement> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, JsonElement>();
                try
                {
                    if (File.Exists(FilePath))
                        values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath)) ?? values;
                }
                catch (Exception e) { Console.Error.WriteLine("PlayerPrefs: unreadable " + FilePath + ": " + e.Message); }
                return values;
            }
        }
        static void Set(string key, object value) { lock (gate) Values[key] = JsonSerializer.SerializeToElement(value); }
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static int GetInt(string key, int defaultValue = 0)
        {
            lock (gate) return Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : defaultValue;
        }
        public static float GetFloat(string key, float defaultValue = 0f)
        {
            lock (gate) return Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : defaultValue;
        }
        public static string GetString(string key, string defaultValue = "")
        {
            lock (gate) return Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : defaultValue;
        }
        public static bool HasKey(string key) { lock (gate) return Values.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (gate) Values.Remove(key); }
        public static void DeleteAll() { lock (gate) Values.Clear(); }
        public static void Save()
        {
            lock (gate)
            {
                if (values == null) return;
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(tmp, FilePath, true);
            }
        }
    }

    public partial class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { data = bytes; }
        public string text => Encoding.UTF8.GetString(data);
        public byte[] bytes => data;
        public long dataSize => data.Length;
        public override string ToString() => text;
    }

    /// <summary>Reads the Resources folder that ships with the game (data files under their resource path).</summary>
    public static partial class Resources
    {
        static string root;
        internal static string Root => root ??= Environment.GetEnvironmentVariable("TORRINEX_RESOURCES") is { Length: > 0 } r ? r : Path.Combine(AppContext.BaseDirectory, "Resources");
        /// <summary>Loaders for asset types other than TextAsset and ScriptableObject, by type (registered by the other stand-in files).</summary>
        internal static readonly Dictionary<Type, Func<string, Object>> loaders = new Dictionary<Type, Func<string, Object>>();
        static readonly Dictionary<(Type, string), Object> cache = new Dictionary<(Type, string), Object>();

        /// <summary>Finds a resource file as Unity does: the path without its extension, letter case ignored.</summary>
        internal static string FindFile(string path, params string[] extensions)
        {
            var dir = Root;
            var parts = path.Replace('\\', '/').Split('/');
            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (!Directory.Exists(dir)) return null;
                dir = Directory.GetDirectories(dir).FirstOrDefault(d => string.Equals(Path.GetFileName(d), parts[i], StringComparison.OrdinalIgnoreCase));
                if (dir == null) return null;
            }
            if (!Directory.Exists(dir)) return null;
            var name = parts[parts.Length - 1];
            foreach (var ext in extensions)
            {
                var hit = Directory.GetFiles(dir).FirstOrDefault(f => string.Equals(Path.GetFileName(f), name + ext, StringComparison.OrdinalIgnoreCase));
                if (hit != null) return hit;
            }
            return null;
        }
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type type)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (cache.TryGetValue((type, path), out var hit) && Object.Alive(hit)) return hit;
            Object result = null;
            if (type == typeof(TextAsset) || type == typeof(Object))
            {
                var file = FindFile(path, ".json", ".txt", ".bytes", ".csv", ".xml", ".md", ".html", ".obj");
                if (file != null) result = new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileNameWithoutExtension(path) };
            }
            else if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                var file = FindFile(path, ".json", ".asset");
                if (file != null)
                {
                    var so = ScriptableObject.CreateInstance(type);
                    JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so);
                    so.name = Path.GetFileNameWithoutExtension(path);
                    result = so;
                }
            }
            else
            {
                foreach (var kv in loaders)
                    if (type.IsAssignableFrom(kv.Key) || kv.Key == type) { result = kv.Value(path); if (result != null) break; }
            }
            if (result != null) cache[(type, path)] = result;
            return result;
        }
        public static T[] LoadAll<T>(string path) where T : Object
        {
            var dir = Path.Combine(Root, path);
            if (!Directory.Exists(dir)) return Array.Empty<T>();
            return Directory.GetFiles(dir).Select(f => Load<T>(Path.Combine(path, Path.GetFileNameWithoutExtension(f)))).Where(x => x != null).ToArray();
        }
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)GetBuiltinResource(typeof(T), path);
        public static Object GetBuiltinResource(Type type, string path) => Load(path, type) ?? (loaders.TryGetValue(type, out var l) ? l("builtin:" + path) : null);
        public static void UnloadAsset(Object assetToUnload) { }
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Finish(); return op; }
    }

    public struct RefreshRate { public uint numerator; public uint denominator; public double value => denominator == 0 ? 0 : (double)numerator / denominator; }
    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
        public int refreshRate => (int)Math.Round(refreshRateRatio.value);
        public override string ToString() => width + " x " + height + " @ " + refreshRateRatio.value + "Hz";
    }

    /// <summary>A fixed 1600x900 screen, the menu's reference resolution.</summary>
    public static class Screen
    {
        public static int width { get; private set; } = 1600;
        public static int height { get; private set; } = 900;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static int sleepTimeout { get; set; }
        public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
        public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreenMode = mode; fullScreen = mode != FullScreenMode.Windowed; }
        public static void SetResolution(int w, int h, FullScreenMode mode, RefreshRate rate) => SetResolution(w, h, mode);
    }

    public static class SystemInfo
    {
        public const string unsupportedIdentifier = "n/a";
        public static string graphicsDeviceName => Application.noGraphics ? "Null Device" : "Torrinex headless renderer";
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Application.noGraphics ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.Vulkan;
        public static int graphicsMemorySize => Application.noGraphics ? 0 : 1024;
        public static string processorType => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
        public static int processorCount => Environment.ProcessorCount;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static string deviceName => Environment.MachineName;
        public static string deviceModel => "PC";
        public static string operatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        public static bool supportsAsyncGPUReadback => !Application.noGraphics;
        /// <summary>A stable id for this machine and user, kept in the data folder.</summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                var file = Path.Combine(Application.persistentDataPath, "device-id");
                if (!File.Exists(file)) File.WriteAllText(file, Guid.NewGuid().ToString("N"));
                return File.ReadAllText(file).Trim();
            }
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static float lodBias { get; set; } = 1f;
        public static Rendering.RenderPipelineAsset renderPipeline { get; set; } = Rendering.GraphicsSettings.defaultRenderPipeline;
        public static int antiAliasing { get; set; }
    }

    public sealed class Display
    {
        public static Display main { get; } = new Display();
        public static Display[] displays => new[] { main };
        public int systemWidth => Screen.width;
        public int systemHeight => Screen.height;
        public int renderingWidth => Screen.width;
        public int renderingHeight => Screen.height;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static partial class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
}
