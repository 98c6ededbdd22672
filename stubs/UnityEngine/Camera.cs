// Stand-in for the Unity engine's cameras and lights (UnityEngine.Camera, Light and their enums): values set are kept
// and read back; nothing is drawn, but the projection maths is real (from the transform and a 1600x900 screen, or the
// target texture's size), and Render() clears the target texture to the background colour.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    [Flags] public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }
    public enum OpaqueSortMode { Default, FrontToBack, NoDistanceSort }
    public enum TransparencySortMode { Default, Perspective, Orthographic, CustomAxis }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum LightmapBakeType { Realtime = 4, Baked = 2, Mixed = 1 }
    public enum LightShadowResolution { FromQualitySettings = -1, Low = 0, Medium = 1, High = 2, VeryHigh = 3 }

    public partial class Camera : Behaviour
    {
        public enum MonoOrStereoscopicEye { Left, Right, Mono }
        public enum GateFitMode { Vertical = 1, Horizontal = 2, Fill = 3, Overscan = 4, None = 0 }
        Matrix4x4? customProjection, customWorldToCamera;
        float? customAspect;
        public static Camera current { get; internal set; }
        public static Camera main => Engine.Find(typeof(Camera), false).Cast<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.CompareTag("MainCamera"));
        public static Camera[] allCameras => Engine.Find(typeof(Camera), false).Cast<Camera>().Where(c => c.enabled).ToArray();
        public static int allCamerasCount => allCameras.Length;
        public static int GetAllCameras(Camera[] cameras)
        {
            var all = allCameras; int n = Math.Min(all.Length, cameras.Length);
            Array.Copy(all, cameras, n); return n;
        }

        public RenderTexture targetTexture { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0f);
        public int cullingMask { get; set; } = -1;
        public int eventMask { get; set; } = -1;
        public float depth { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public CameraType cameraType { get; set; } = CameraType.Game;
        public DepthTextureMode depthTextureMode { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowDynamicResolution { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public bool usePhysicalProperties { get; set; }
        public float focalLength { get; set; } = 50f;
        public Vector2 sensorSize { get; set; } = new Vector2(36f, 24f);
        public Vector2 lensShift { get; set; }
        public GateFitMode gateFit { get; set; } = GateFitMode.Horizontal;
        public OpaqueSortMode opaqueSortMode { get; set; }
        public TransparencySortMode transparencySortMode { get; set; }
        public Vector3 transparencySortAxis { get; set; } = new Vector3(0, 0, 1);
        public float[] layerCullDistances { get; set; } = new float[32];
        public bool layerCullSpherical { get; set; }
        public int targetDisplay { get; set; }
        public bool forceIntoRenderTexture { get; set; }
        public ulong overrideSceneCullingMask { get; set; }
        public SceneManagement.Scene scene { get; set; }
        public bool stereoEnabled => false;
        public Vector3 velocity => Vector3.zero;

        // ---- sizes ----
        float TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
        float TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public Rect pixelRect
        {
            get { var r = rect; return new Rect(r.x * TargetWidth, r.y * TargetHeight, r.width * TargetWidth, r.height * TargetHeight); }
            set { rect = new Rect(value.x / TargetWidth, value.y / TargetHeight, value.width / TargetWidth, value.height / TargetHeight); }
        }
        public int pixelWidth => Mathf.RoundToInt(pixelRect.width);
        public int pixelHeight => Mathf.RoundToInt(pixelRect.height);
        public int scaledPixelWidth => pixelWidth;
        public int scaledPixelHeight => pixelHeight;
        public float aspect
        {
            get => customAspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => customAspect = value;
        }
        public void ResetAspect() => customAspect = null;

        // ---- matrices ----
        public Matrix4x4 projectionMatrix
        {
            get => customProjection ?? (orthographic
                ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
                : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane));
            set => customProjection = value;
        }
        public Matrix4x4 nonJitteredProjectionMatrix { get => projectionMatrix; set => projectionMatrix = value; }
        public Matrix4x4 previousViewProjectionMatrix => projectionMatrix * worldToCameraMatrix;
        public void ResetProjectionMatrix() => customProjection = null;
        public bool useJitteredProjectionMatrixForTransparentRendering { get; set; } = true;
        /// <summary>World to camera space (OpenGL convention: the camera looks down -z), ignoring the transform's scale.</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get => customWorldToCamera ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            set => customWorldToCamera = value;
        }
        public void ResetWorldToCameraMatrix() => customWorldToCamera = null;
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;
        public Matrix4x4 cullingMatrix { get => projectionMatrix * worldToCameraMatrix; set { } }
        public void ResetCullingMatrix() { }

        // ---- projection ----
        public Vector3 WorldToViewportPoint(Vector3 position) => WorldToViewportPoint(position, MonoOrStereoscopicEye.Mono);
        public Vector3 WorldToViewportPoint(Vector3 position, MonoOrStereoscopicEye eye)
        {
            var cam = worldToCameraMatrix.MultiplyPoint3x4(position);
            var clip = projectionMatrix * new Vector4(cam.x, cam.y, cam.z, 1f);
            float w = Mathf.Abs(clip.w) < 1e-7f ? 1e-7f : clip.w;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -cam.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position) => WorldToScreenPoint(position, MonoOrStereoscopicEye.Mono);
        public Vector3 WorldToScreenPoint(Vector3 position, MonoOrStereoscopicEye eye) => ViewportToScreenPoint(WorldToViewportPoint(position));
        public Vector3 ViewportToScreenPoint(Vector3 p) { var r = pixelRect; return new Vector3(r.x + p.x * r.width, r.y + p.y * r.height, p.z); }
        public Vector3 ScreenToViewportPoint(Vector3 p) { var r = pixelRect; return new Vector3(r.width != 0 ? (p.x - r.x) / r.width : 0f, r.height != 0 ? (p.y - r.y) / r.height : 0f, p.z); }
        /// <summary>The world point at the viewport position whose z is the distance in front of the camera.</summary>
        public Vector3 ViewportToWorldPoint(Vector3 position) => ViewportToWorldPoint(position, MonoOrStereoscopicEye.Mono);
        public Vector3 ViewportToWorldPoint(Vector3 position, MonoOrStereoscopicEye eye)
        {
            var inv = projectionMatrix.inverse;
            float nx = position.x * 2f - 1f, ny = position.y * 2f - 1f;
            var a = inv.MultiplyPoint(new Vector3(nx, ny, -1f));
            var b = inv.MultiplyPoint(new Vector3(nx, ny, 1f));
            float dz = b.z - a.z;
            float t = Mathf.Abs(dz) < 1e-9f ? 0f : (-position.z - a.z) / dz;
            return cameraToWorldMatrix.MultiplyPoint3x4(a + (b - a) * t);
        }
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));
        public Vector3 ScreenToWorldPoint(Vector3 position, MonoOrStereoscopicEye eye) => ScreenToWorldPoint(position);
        public Ray ViewportPointToRay(Vector3 position) => ViewportPointToRay(position, MonoOrStereoscopicEye.Mono);
        public Ray ViewportPointToRay(Vector3 position, MonoOrStereoscopicEye eye)
        {
            var near = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            var far = ViewportToWorldPoint(new Vector3(position.x, position.y, farClipPlane));
            return new Ray(near, (far - near).normalized);
        }
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));
        public Ray ScreenPointToRay(Vector3 position, MonoOrStereoscopicEye eye) => ScreenPointToRay(position);
        public void CalculateFrustumCorners(Rect viewport, float z, MonoOrStereoscopicEye eye, Vector3[] outCorners)
        {
            // Camera-space corners at distance z, in Unity's order: bottom-left, top-left, top-right, bottom-right.
            var toLocal = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            Vector3 P(float x, float y) => toLocal.MultiplyPoint3x4(ViewportToWorldPoint(new Vector3(x, y, z)));
            outCorners[0] = P(viewport.xMin, viewport.yMin); outCorners[1] = P(viewport.xMin, viewport.yMax);
            outCorners[2] = P(viewport.xMax, viewport.yMax); outCorners[3] = P(viewport.xMax, viewport.yMin);
        }

        // ---- rendering ----
        /// <summary>No drawing: the target texture is cleared to the background colour (SolidColor and Skybox), so readbacks see the clear.</summary>
        public void Render()
        {
            var previous = current; current = this;
            try
            {
                var target = targetTexture;
                if (target != null && (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox))
                {
                    var c = backgroundColor; c.a = 1f;
                    target.Fill(c);
                }
            }
            finally { current = previous; }
        }
        public void RenderWithShader(Shader shader, string replacementTag) => Render();
        public void SetReplacementShader(Shader shader, string replacementTag) { }
        public void ResetReplacementShader() { }
        public bool RenderToCubemap(Cubemap cubemap) => false;
        public void CopyFrom(Camera other)
        {
            if (other == null) throw new ArgumentNullException(nameof(other));
            targetTexture = other.targetTexture; orthographic = other.orthographic; orthographicSize = other.orthographicSize;
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            clearFlags = other.clearFlags; backgroundColor = other.backgroundColor; cullingMask = other.cullingMask; eventMask = other.eventMask;
            depth = other.depth; rect = other.rect; cameraType = other.cameraType; depthTextureMode = other.depthTextureMode;
            allowHDR = other.allowHDR; allowMSAA = other.allowMSAA; useOcclusionCulling = other.useOcclusionCulling;
            usePhysicalProperties = other.usePhysicalProperties; focalLength = other.focalLength; sensorSize = other.sensorSize; lensShift = other.lensShift; gateFit = other.gateFit;
            customProjection = other.customProjection; customWorldToCamera = null; customAspect = other.customAspect;
            opaqueSortMode = other.opaqueSortMode; transparencySortMode = other.transparencySortMode;
            layerCullDistances = (float[])other.layerCullDistances.Clone(); layerCullSpherical = other.layerCullSpherical; targetDisplay = other.targetDisplay;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
    }

    public partial class Cubemap : Texture { public Cubemap(int width, TextureFormat format, bool mipChain) { this.width = width; height = width; Engine.Register(this); } }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public LightShadowResolution shadowResolution { get; set; } = LightShadowResolution.FromQualitySettings;
        public int cullingMask { get; set; } = -1;
        public uint renderingLayerMask { get; set; } = 1;
        public LightRenderMode renderMode { get; set; }
        public LightmapBakeType lightmapBakeType { get; set; } = LightmapBakeType.Realtime;
        public float bounceIntensity { get; set; } = 1f;
        public Texture cookie { get; set; }
        public float cookieSize { get; set; } = 10f;
        public Flare flare { get; set; }
        public Vector2 areaSize { get; set; } = Vector2.one;
        public Rendering.LightShadowCasterMode lightShadowCasterMode { get; set; }
    }
    public partial class Flare : Object { }
}

namespace UnityEngine.Rendering
{
    public enum LightShadowCasterMode { Default, NonLightmappedOnly, Everything }
}
