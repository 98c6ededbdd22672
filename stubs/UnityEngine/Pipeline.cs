// Stand-in for the Unity render pipeline APIs (UnityEngine.Rendering: RenderPipelineManager, RenderPipeline,
// ScriptableRenderContext, GraphicsSettings, Volume/VolumeProfile/VolumeComponent and parameters, AsyncGPUReadback;
// UnityEngine.Rendering.Universal: URP asset, camera data, post-processing effects, SingleCameraRequest).
// Nothing renders: settings are kept and read back, the camera events are never raised, and GPU readbacks complete
// at once with the texture's pixel bytes.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext
    {
        public void Submit() { }
        public void ExecuteCommandBuffer(CommandBuffer commandBuffer) { }
    }
    public partial class CommandBuffer : IDisposable
    {
        public string name { get; set; }
        public void Clear() { }
        public void Release() { }
        public void Dispose() { }
        public void Blit(Texture source, RenderTexture dest) => Graphics.Blit(source, dest);
    }

    public static class RenderPipelineManager
    {
        // Never raised: there is no render loop here.
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        public static event Action<ScriptableRenderContext, Camera[]> beginFrameRendering;
        public static event Action<ScriptableRenderContext, Camera[]> endFrameRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;
        public static event Action activeRenderPipelineTypeChanged;
        public static RenderPipeline currentPipeline => null;
    }

    public abstract partial class RenderPipeline
    {
        public bool disposed { get; private set; }
        public static bool SupportsRenderRequest<RequestData>(Camera camera, RequestData data) => camera != null && data is Universal.UniversalRenderPipeline.SingleCameraRequest;
        /// <summary>Renders the camera into the request's destination, which here means clearing it as Camera.Render does.</summary>
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data)
        {
            if (camera == null) return;
            if (data is Universal.UniversalRenderPipeline.SingleCameraRequest request && request.destination != null)
            {
                var previous = camera.targetTexture;
                camera.targetTexture = request.destination;
                try { camera.Render(); } finally { camera.targetTexture = previous; }
            }
            else camera.Render();
        }
    }

    public partial class RenderPipelineAsset
    {
        public virtual Type pipelineType => null;
        public virtual string renderPipelineShaderTag => "";
        public virtual Material defaultMaterial => null;
        public virtual Shader defaultShader => Shader.Find("Universal Render Pipeline/Lit");
    }

    public static class GraphicsSettings
    {
        static RenderPipelineAsset defaultPipeline;
        static bool defaultMade;
        /// <summary>The project's URP asset (a default one, as the game's project would ship).</summary>
        public static RenderPipelineAsset defaultRenderPipeline
        {
            get
            {
                if (!defaultMade) { defaultMade = true; defaultPipeline = ScriptableObject.CreateInstance<Universal.UniversalRenderPipelineAsset>(); defaultPipeline.name = "UniversalRenderPipelineAsset"; }
                return defaultPipeline;
            }
            set { defaultMade = true; defaultPipeline = value; }
        }
        public static RenderPipelineAsset renderPipelineAsset { get => defaultRenderPipeline; set => defaultRenderPipeline = value; }
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline != null ? QualitySettings.renderPipeline : defaultRenderPipeline;
        public static bool lightsUseLinearIntensity { get; set; } = true;
        public static bool lightsUseColorTemperature { get; set; } = true;
        public static bool useScriptableRenderPipelineBatching { get; set; } = true;
        public static uint defaultRenderingLayerMask => 1;
        public static void SetShaderMode(int type, int mode) { }
    }

    // ---- volumes ----
    public partial class Volume : Behaviour
    {
        VolumeProfile instance;
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float blendDistance { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }
        /// <summary>A per-volume copy of the shared profile, made on first access, as in Unity.</summary>
        public VolumeProfile profile
        {
            get
            {
                if (instance == null && sharedProfile != null) { instance = Object.Instantiate(sharedProfile); instance.name = sharedProfile.name + " (Instance)"; }
                if (instance == null) instance = ScriptableObject.CreateInstance<VolumeProfile>();
                return instance;
            }
            set => instance = value;
        }
        public bool HasInstantiatedProfile() => instance != null;
        public bool runInEditMode { get; set; }
    }

    public partial class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public bool isDirty { get; set; } = true;
        internal override Object CloneObject()
        {
            var p = (VolumeProfile)base.CloneObject();
            p.components = components.Select(c => Object.Instantiate(c)).ToList();
            foreach (var c in p.components) c.name = c.name.Replace("(Clone)", "");
            return p;
        }
        public T Add<T>(bool overrides = false) where T : VolumeComponent => (T)Add(typeof(T), overrides);
        public VolumeComponent Add(Type type, bool overrides = false)
        {
            if (Has(type)) throw new InvalidOperationException("Component already exists in the volume");
            var c = (VolumeComponent)CreateInstance(type);
            c.name = type.Name;
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            isDirty = true;
            return c;
        }
        public void Remove<T>() where T : VolumeComponent => Remove(typeof(T));
        public void Remove(Type type) { components.RemoveAll(c => c != null && c.GetType() == type); isDirty = true; }
        public bool Has<T>() where T : VolumeComponent => Has(typeof(T));
        public bool Has(Type type) => components.Any(c => c != null && c.GetType() == type);
        public bool HasSubclassOf(Type type) => components.Any(c => c != null && c.GetType().IsSubclassOf(type));
        public bool TryGet<T>(out T component) where T : VolumeComponent => TryGet(typeof(T), out component);
        public bool TryGet<T>(Type type, out T component) where T : VolumeComponent
        {
            component = (T)components.FirstOrDefault(c => c != null && c.GetType() == type);
            return component != null;
        }
        public bool TryGetSubclassOf<T>(Type type, out T component) where T : VolumeComponent
        {
            component = (T)components.FirstOrDefault(c => c != null && type.IsAssignableFrom(c.GetType()));
            return component != null;
        }
        public bool TryGetAllSubclassOf<T>(Type type, List<T> result) where T : VolumeComponent
        {
            int before = result.Count;
            result.AddRange(components.Where(c => c != null && type.IsAssignableFrom(c.GetType())).Cast<T>());
            return result.Count > before;
        }
        public void Reset() { components.Clear(); isDirty = true; }
    }

    public partial class VolumeComponent : ScriptableObject
    {
        public bool active = true;
        public string displayName { get; protected set; } = "";
        public bool IsActive() => active;
        internal override Object CloneObject()
        {
            var c = (VolumeComponent)base.CloneObject();
            // Parameters are objects held in fields: give the copy its own.
            foreach (var f in GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                if (f.GetValue(this) is VolumeParameter p) f.SetValue(c, p.Copy());
            return c;
        }
        public IEnumerable<VolumeParameter> parameters =>
            GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                .Select(f => f.GetValue(this)).OfType<VolumeParameter>();
        public void SetAllOverridesTo(bool state) { foreach (var p in parameters) p.overrideState = state; }
        public virtual void Override(VolumeComponent state, float interpFactor) { }
    }

    public abstract partial class VolumeParameter
    {
        public virtual bool overrideState { get; set; }
        internal VolumeParameter Copy() => (VolumeParameter)MemberwiseClone();
        public abstract void SetValue(VolumeParameter parameter);
    }
    public partial class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;
        public virtual T value { get => m_Value; set => m_Value = value; }
        public VolumeParameter() : this(default, false) { }
        protected VolumeParameter(T value, bool overrideState) { m_Value = value; this.overrideState = overrideState; }
        /// <summary>Sets the value and marks it overridden.</summary>
        public void Override(T x) { overrideState = true; value = x; }
        public override void SetValue(VolumeParameter parameter) { if (parameter is VolumeParameter<T> p) m_Value = p.m_Value; }
        public virtual void Interp(T from, T to, float t) => m_Value = t > 0f ? to : from;
        public static explicit operator T(VolumeParameter<T> prop) => prop.m_Value;
        public override string ToString() => value + " (" + overrideState + ")";
    }
    public class BoolParameter : VolumeParameter<bool> { public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { } }
    public class IntParameter : VolumeParameter<int> { public IntParameter(int value, bool overrideState = false) : base(value, overrideState) { } }
    public class ClampedIntParameter : IntParameter
    {
        public int min, max;
        public ClampedIntParameter(int value, int min, int max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override int value { get => m_Value; set => m_Value = Math.Clamp(value, min, max); }
    }
    public class MinIntParameter : IntParameter
    {
        public int min;
        public MinIntParameter(int value, int min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override int value { get => m_Value; set => m_Value = Math.Max(value, min); }
    }
    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
        public override void Interp(float from, float to, float t) => m_Value = from + (to - from) * t;
    }
    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }
    public class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => m_Value; set => m_Value = Mathf.Max(value, min); }
    }
    public class MaxFloatParameter : FloatParameter
    {
        public float max;
        public MaxFloatParameter(float value, float max, bool overrideState = false) : base(value, overrideState) { this.max = max; }
        public override float value { get => m_Value; set => m_Value = Mathf.Min(value, max); }
    }
    public class NoInterpMinFloatParameter : MinFloatParameter { public NoInterpMinFloatParameter(float value, float min, bool overrideState = false) : base(value, min, overrideState) { } }
    public class NoInterpClampedFloatParameter : ClampedFloatParameter { public NoInterpClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, min, max, overrideState) { } }
    public class ColorParameter : VolumeParameter<Color>
    {
        public bool hdr, showAlpha = true, showEyeDropper = true;
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
        public ColorParameter(Color value, bool hdr, bool showAlpha, bool showEyeDropper, bool overrideState = false) : base(value, overrideState) { this.hdr = hdr; this.showAlpha = showAlpha; this.showEyeDropper = showEyeDropper; }
    }
    public class Vector2Parameter : VolumeParameter<Vector2> { public Vector2Parameter(Vector2 value, bool overrideState = false) : base(value, overrideState) { } }
    public class Vector3Parameter : VolumeParameter<Vector3> { public Vector3Parameter(Vector3 value, bool overrideState = false) : base(value, overrideState) { } }
    public class Vector4Parameter : VolumeParameter<Vector4> { public Vector4Parameter(Vector4 value, bool overrideState = false) : base(value, overrideState) { } }
    public class TextureParameter : VolumeParameter<Texture> { public TextureParameter(Texture value, bool overrideState = false) : base(value, overrideState) { } }
    public class Texture2DParameter : VolumeParameter<Texture> { public Texture2DParameter(Texture value, bool overrideState = false) : base(value, overrideState) { } }
    public class LayerMaskParameter : VolumeParameter<LayerMask> { public LayerMaskParameter(LayerMask value, bool overrideState = false) : base(value, overrideState) { } }
    public class AnimationCurveParameter : VolumeParameter<AnimationCurve> { public AnimationCurveParameter(AnimationCurve value, bool overrideState = false) : base(value, overrideState) { } }
    public class VolumeParameterEnum<T> : VolumeParameter<T> where T : struct, Enum { public VolumeParameterEnum(T value, bool overrideState = false) : base(value, overrideState) { } }

    // ---- GPU readback ----
    /// <summary>A readback that completes at once: the texture's pixels are copied when requested; the callback runs on
    /// the main thread at the next frame's pump, or earlier from WaitForCompletion/WaitAllRequests.</summary>
    public struct AsyncGPUReadbackRequest
    {
        internal sealed class State
        {
            public byte[] data;
            public int width, height, depth = 1;
            public bool error, called;
            public Action<AsyncGPUReadbackRequest> callback;
        }
        internal State state;
        public bool done => true;
        public bool hasError => state == null || state.error;
        public int layerCount => 1;
        public int layerDataSize => state?.data?.Length ?? 0;
        public int width => state?.width ?? 0;
        public int height => state?.height ?? 0;
        public int depth => state?.depth ?? 0;
        public bool forcePlayerLoopUpdate { get; set; }
        public void Update() => AsyncGPUReadback.Complete(this);
        public void WaitForCompletion() => AsyncGPUReadback.Complete(this);
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (hasError) throw new InvalidOperationException("Cannot access the data as it is not available");
            return new NativeArray<byte>(state.data, Allocator.Persistent).Reinterpret<T>(1);
        }
    }

    public static class AsyncGPUReadback
    {
        static readonly List<AsyncGPUReadbackRequest> pending = new List<AsyncGPUReadbackRequest>();
        internal static void Complete(AsyncGPUReadbackRequest request)
        {
            var s = request.state;
            if (s == null || s.called) return;
            s.called = true;
            lock (pending) pending.RemoveAll(r => r.state == s);
            if (s.callback != null)
            {
                try { s.callback(request); } catch (Exception e) { Debug.LogException(e); }
            }
        }
        public static void WaitAllRequests()
        {
            AsyncGPUReadbackRequest[] all;
            lock (pending) all = pending.ToArray();
            foreach (var r in all) Complete(r);
        }
        static AsyncGPUReadbackRequest Make(Texture src, int x, int width, int y, int height, TextureFormat format, Action<AsyncGPUReadbackRequest> callback)
        {
            var s = new AsyncGPUReadbackRequest.State { callback = callback };
            var px = Graphics.PixelsOf(src);
            if (px == null) s.error = true;
            else
            {
                int sw = src.width;
                width = Math.Max(0, Math.Min(width, sw - x)); height = Math.Max(0, Math.Min(height, src.height - y));
                var region = new Color32[width * height];
                for (int j = 0; j < height; j++) Array.Copy(px, (y + j) * sw + x, region, j * width, width);
                s.data = Texture2D.PixelBytes(region, format);
                s.width = width; s.height = height;
            }
            var request = new AsyncGPUReadbackRequest { state = s };
            lock (pending) pending.Add(request);
            Engine.Post(() => Complete(request));
            return request;
        }
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex = 0, Action<AsyncGPUReadbackRequest> callback = null)
            => Make(src, 0, src?.width ?? 0, 0, src?.height ?? 0, TextureFormat.RGBA32, callback);
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null)
            => Make(src, 0, src?.width ?? 0, 0, src?.height ?? 0, dstFormat, callback);
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, int x, int width, int y, int height, int z, int depth, Action<AsyncGPUReadbackRequest> callback = null)
            => Make(src, x, width, y, height, TextureFormat.RGBA32, callback);
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, int x, int width, int y, int height, int z, int depth, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null)
            => Make(src, x, width, y, height, dstFormat, callback);
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2, TemporalAntiAliasing = 3 }
    public enum AntialiasingQuality { Low = 0, Medium = 1, High = 2 }
    public enum CameraRenderType { Base = 0, Overlay = 1 }
    public enum CameraOverrideOption { Off, On, UsePipelineSettings }
    public enum RendererOverrideOption { Off, On, UsePipelineSettings }
    public enum ShadowResolution { _256 = 256, _512 = 512, _1024 = 1024, _2048 = 2048, _4096 = 4096 }
    public enum MsaaQuality { Disabled = 1, _2x = 2, _4x = 4, _8x = 8 }
    public enum TonemappingMode { None = 0, Neutral = 1, ACES = 2 }
    public enum ColorGradingMode { LowDynamicRange, HighDynamicRange }
    public enum UpscalingFilterSelection { Auto, Linear, Point, FSR, STP }

    public static class CameraExtensions
    {
        /// <summary>The camera's URP data component, added on first use as Unity does.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }
    public static class LightExtensions
    {
        public static UniversalAdditionalLightData GetUniversalAdditionalLightData(this Light light)
        {
            var data = light.GetComponent<UniversalAdditionalLightData>();
            return data != null ? data : light.gameObject.AddComponent<UniversalAdditionalLightData>();
        }
    }

    public partial class UniversalAdditionalCameraData : Behaviour
    {
        readonly List<Camera> stack = new List<Camera>();
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
        public bool renderShadows { get; set; } = true;
        public bool requiresDepthTexture { get; set; }
        public bool requiresColorTexture { get; set; }
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraRenderType renderType { get; set; }
        public List<Camera> cameraStack => stack;
        public bool clearDepth { get; set; } = true;
        public bool stopNaN { get; set; }
        public bool dithering { get; set; }
        public bool allowXRRendering { get; set; } = true;
        public bool useScreenCoordOverride { get; set; }
        public Transform volumeTrigger { get; set; }
        public LayerMask volumeLayerMask { get; set; } = 1;
        public bool resetHistory { get; set; }
        public int RendererIndex { get; private set; } = -1;
        public void SetRenderer(int index) => RendererIndex = index;
    }
    public partial class UniversalAdditionalLightData : Behaviour
    {
        public bool usePipelineSettings { get; set; } = true;
        public int additionalLightsShadowResolutionTier { get; set; }
        public uint renderingLayers { get; set; } = 1;
    }

    public partial class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale { get; set; } = 1f;
        public int msaaSampleCount { get; set; } = 1;
        public float shadowDistance { get; set; } = 50f;
        public int shadowCascadeCount { get; set; } = 4;
        public int mainLightShadowmapResolution { get; set; } = 2048;
        public int additionalLightsShadowmapResolution { get; set; } = 2048;
        public int maxAdditionalLightsCount { get; set; } = 4;
        public bool supportsHDR { get; set; } = true;
        public bool supportsCameraDepthTexture { get; set; }
        public bool supportsCameraOpaqueTexture { get; set; }
        public bool supportsMainLightShadows { get; set; } = true;
        public bool supportsAdditionalLightShadows { get; set; } = true;
        public bool supportsSoftShadows { get; set; } = true;
        public bool supportsDynamicBatching { get; set; }
        public bool useSRPBatcher { get; set; } = true;
        public float shadowDepthBias { get; set; } = 1f;
        public float shadowNormalBias { get; set; } = 1f;
        public float cascade2Split { get; set; } = 0.25f;
        public Vector2 cascade3Split { get; set; } = new Vector2(0.1f, 0.3f);
        public Vector3 cascade4Split { get; set; } = new Vector3(0.067f, 0.2f, 0.467f);
        public float cascadeBorder { get; set; } = 0.2f;
        public UpscalingFilterSelection upscalingFilter { get; set; }
        public ColorGradingMode colorGradingMode { get; set; }
        public int colorGradingLutSize { get; set; } = 32;
        public bool useAdaptivePerformance { get; set; }
        public override Type pipelineType => typeof(UniversalRenderPipeline);
    }

    public sealed partial class UniversalRenderPipeline : RenderPipeline
    {
        public static UniversalRenderPipelineAsset asset => GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
        public class SingleCameraRequest
        {
            public RenderTexture destination;
            public int mipLevel;
            public CubemapFace face = CubemapFace.Unknown;
            public int slice;
        }
    }

    public sealed partial class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
        public MinFloatParameter clamp = new MinFloatParameter(65472f, 0f);
        public ColorParameter tint = new ColorParameter(Color.white, false, false, true);
        public BoolParameter highQualityFiltering = new BoolParameter(false);
        public ClampedIntParameter skipIterations = new ClampedIntParameter(1, 0, 16);
        public TextureParameter dirtTexture = new TextureParameter(null);
        public MinFloatParameter dirtIntensity = new MinFloatParameter(0f, 0f);
        public bool IsActive() => active && intensity.value > 0f;
    }
    public sealed partial class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ColorParameter colorFilter = new ColorParameter(Color.white, true, false, true);
        public ClampedFloatParameter hueShift = new ClampedFloatParameter(0f, -180f, 180f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }
    public sealed partial class Vignette : VolumeComponent
    {
        public ColorParameter color = new ColorParameter(Color.black, false, false, true);
        public Vector2Parameter center = new Vector2Parameter(new Vector2(0.5f, 0.5f));
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
        public BoolParameter rounded = new BoolParameter(false);
    }
    public sealed partial class WhiteBalance : VolumeComponent
    {
        public ClampedFloatParameter temperature = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter tint = new ClampedFloatParameter(0f, -100f, 100f);
    }
    public sealed class TonemappingModeParameter : VolumeParameter<TonemappingMode> { public TonemappingModeParameter(TonemappingMode value, bool overrideState = false) : base(value, overrideState) { } }
    public sealed partial class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new TonemappingModeParameter(TonemappingMode.None);
    }
    public sealed partial class LiftGammaGain : VolumeComponent
    {
        public Vector4Parameter lift = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
        public Vector4Parameter gamma = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
        public Vector4Parameter gain = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
    }
    public sealed partial class DepthOfField : VolumeComponent
    {
        public MinFloatParameter focusDistance = new MinFloatParameter(10f, 0.1f);
        public ClampedFloatParameter aperture = new ClampedFloatParameter(5.6f, 1f, 32f);
        public ClampedFloatParameter focalLength = new ClampedFloatParameter(50f, 1f, 300f);
    }
    public sealed partial class ChromaticAberration : VolumeComponent { public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f); }
    public sealed partial class FilmGrain : VolumeComponent { public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f); public ClampedFloatParameter response = new ClampedFloatParameter(0.8f, 0f, 1f); }
    public sealed partial class MotionBlur : VolumeComponent { public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f); }
    public sealed partial class LensDistortion : VolumeComponent { public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, -1f, 1f); }
}

namespace UnityEngine
{
    public enum CubemapFace { Unknown = -1, PositiveX = 0, NegativeX = 1, PositiveY = 2, NegativeY = 3, PositiveZ = 4, NegativeZ = 5 }
}
