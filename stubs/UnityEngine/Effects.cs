// Stand-in for the Unity engine's line, trail and particle renderers and the Animator (UnityEngine.LineRenderer,
// TrailRenderer, ParticleSystem with its modules, ParticleSystemRenderer, Animator): nothing is drawn or animated;
// every value set is kept and read back (line positions, gradients and width curves too, which replays capture).
// Particle modules are structs that write through to their system, as in Unity. Particles exist only when emitted.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum LineAlignment { View = 0, TransformZ = 1, Local = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3, Static = 4 }
    public enum SpriteMaskInteraction { None, VisibleInsideMask, VisibleOutsideMask }

    /// <summary>Copy-on-write for reference data held by a component: a clone made by Instantiate shares the arrays
    /// of its original until either writes (the owner is recorded by instance id, which a clone does not share).</summary>
    static class Owned
    {
        internal static T[] Array<T>(Object self, ref T[] data, ref int owner)
        {
            if (owner != self.GetInstanceID()) { data = (T[])data.Clone(); owner = self.GetInstanceID(); }
            return data;
        }
        internal static Dictionary<K, V> Dict<K, V>(Object self, ref Dictionary<K, V> data, ref int owner)
        {
            if (owner != self.GetInstanceID()) { data = data == null ? new Dictionary<K, V>() : new Dictionary<K, V>(data); owner = self.GetInstanceID(); }
            return data;
        }
        internal static Gradient TwoColours(Color start, Color end)
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(start, 0f), new GradientColorKey(end, 1f) }, new[] { new GradientAlphaKey(start.a, 0f), new GradientAlphaKey(end.a, 1f) });
            return g;
        }
        internal static Gradient Copy(Gradient g)
        {
            if (g == null) return null;
            var c = new Gradient();
            c.SetKeys(g.colorKeys, g.alphaKeys);
            c.mode = g.mode;
            return c;
        }
    }

    public partial class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[2];
        int pointsOwner;
        float startW = 1f, endW = 1f;
        AnimationCurve curve;
        Color startC = Color.white, endC = Color.white;
        Gradient gradient;
        public int positionCount
        {
            get => points.Length;
            set { var p = (Vector3[])points.Clone(); System.Array.Resize(ref p, Math.Max(0, value)); points = p; pointsOwner = GetInstanceID(); }
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= points.Length) throw new ArgumentOutOfRangeException(nameof(index), "Index out of bounds");
            Owned.Array(this, ref points, ref pointsOwner)[index] = position;
        }
        public Vector3 GetPosition(int index) => index >= 0 && index < points.Length ? points[index] : Vector3.zero;
        public void SetPositions(Vector3[] positions)
        {
            var p = (Vector3[])points.Clone();
            for (int i = 0; i < p.Length && i < positions.Length; i++) p[i] = positions[i];
            points = p; pointsOwner = GetInstanceID();
        }
        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, points.Length);
            System.Array.Copy(points, positions, n);
            return n;
        }
        public void Simplify(float tolerance) { }
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get => startW; set { startW = value; curve = null; } }
        public float endWidth { get => endW; set { endW = value; curve = null; } }
        public AnimationCurve widthCurve
        {
            get => curve != null ? new AnimationCurve(curve.keys) : AnimationCurve.Linear(0f, startW, 1f, endW);
            set { curve = value == null ? null : new AnimationCurve(value.keys); if (value != null && value.length > 0) { startW = value.Evaluate(0f); endW = value.Evaluate(1f); } }
        }
        public Color startColor { get => startC; set { startC = value; gradient = null; } }
        public Color endColor { get => endC; set { endC = value; gradient = null; } }
        public Gradient colorGradient
        {
            get => gradient != null ? Owned.Copy(gradient) : Owned.TwoColours(startC, endC);
            set { gradient = Owned.Copy(value); if (value != null) { startC = value.Evaluate(0f); endC = value.Evaluate(1f); } }
        }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public Vector2 textureScale { get; set; } = Vector2.one;
        public bool generateLightingData { get; set; }
        public float shadowBias { get; set; } = 0.5f;
        public SpriteMaskInteraction maskInteraction { get; set; }
        public bool applyActiveColorSpace { get; set; } = true;
        public void BakeMesh(Mesh mesh, bool useTransform = false) => BakeMesh(mesh, null, useTransform);
        public void BakeMesh(Mesh mesh, Camera camera, bool useTransform = false) { mesh.Clear(); mesh.vertices = (Vector3[])points.Clone(); }
    }

    public partial class TrailRenderer : Renderer
    {
        Vector3[] points = System.Array.Empty<Vector3>();
        int pointsOwner;
        float startW = 1f, endW = 1f;
        AnimationCurve curve;
        Color startC = Color.white, endC = Color.white;
        Gradient gradient;
        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
        public bool autodestruct { get; set; }
        public float minVertexDistance { get; set; } = 0.1f;
        public int positionCount => points.Length;
        public void Clear() { points = System.Array.Empty<Vector3>(); pointsOwner = GetInstanceID(); }
        public void AddPosition(Vector3 position) { var p = points.Concat(new[] { position }).ToArray(); points = p; pointsOwner = GetInstanceID(); }
        public void AddPositions(Vector3[] positions) { points = points.Concat(positions).ToArray(); pointsOwner = GetInstanceID(); }
        public void SetPosition(int index, Vector3 position) { if (index >= 0 && index < points.Length) Owned.Array(this, ref points, ref pointsOwner)[index] = position; }
        public void SetPositions(Vector3[] positions) { points = (Vector3[])positions.Clone(); pointsOwner = GetInstanceID(); }
        public Vector3 GetPosition(int index) => index >= 0 && index < points.Length ? points[index] : Vector3.zero;
        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, points.Length);
            System.Array.Copy(points, positions, n);
            return n;
        }
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get => startW; set { startW = value; curve = null; } }
        public float endWidth { get => endW; set { endW = value; curve = null; } }
        public AnimationCurve widthCurve
        {
            get => curve != null ? new AnimationCurve(curve.keys) : AnimationCurve.Linear(0f, startW, 1f, endW);
            set { curve = value == null ? null : new AnimationCurve(value.keys); if (value != null && value.length > 0) { startW = value.Evaluate(0f); endW = value.Evaluate(1f); } }
        }
        public Color startColor { get => startC; set { startC = value; gradient = null; } }
        public Color endColor { get => endC; set { endC = value; gradient = null; } }
        public Gradient colorGradient
        {
            get => gradient != null ? Owned.Copy(gradient) : Owned.TwoColours(startC, endC);
            set { gradient = Owned.Copy(value); if (value != null) { startC = value.Evaluate(0f); endC = value.Evaluate(1f); } }
        }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public Vector2 textureScale { get; set; } = Vector2.one;
        public bool generateLightingData { get; set; }
        public float shadowBias { get; set; }
        public SpriteMaskInteraction maskInteraction { get; set; }
        public bool applyActiveColorSpace { get; set; } = true;
        public void BakeMesh(Mesh mesh, bool useTransform = false) { mesh.Clear(); mesh.vertices = (Vector3[])points.Clone(); }
    }

    // ---- particles ----
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, SphereShell = 1, Hemisphere = 2, HemisphereShell = 3, Cone = 4, Box = 5, Mesh = 6, ConeShell = 7, ConeVolume = 8, ConeVolumeShell = 9, Circle = 10, CircleEdge = 11, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemShapeMultiModeValue { Random = 0, Loop = 1, PingPong = 2, BurstSpread = 3 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3, Depth = 4 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemEmitterVelocityMode { Transform = 0, Rigidbody = 1, Custom = 2 }
    public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }
    public enum ParticleSystemTrailMode { PerParticle = 0, Ribbon = 1 }
    public enum ParticleSystemTrailTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3, Static = 4 }
    public enum ParticleSystemRingBufferMode { Disabled = 0, PauseUntilReplaced = 1, LoopUntilReplaced = 2 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemCollisionMode { Collision3D = 0, Collision2D = 1 }
    public enum ParticleSystemCollisionQuality { High = 0, Medium = 1, Low = 2 }
    public enum ParticleSystemAnimationMode { Grid = 0, Sprites = 1 }
    public enum ParticleSystemAnimationType { WholeSheet = 0, SingleRow = 1 }
    public enum ParticleSystemInheritVelocityMode { Initial = 0, Current = 1 }
    public enum ParticleSystemMeshShapeType { Vertex = 0, Edge = 1, Triangle = 2 }
    public enum ParticleSystemVertexStream { Position, Normal, Tangent, Color, UV, UV2, UV3, UV4, AnimBlend, AnimFrame, Center, VertexID, SizeX, SizeXY, SizeXYZ, Rotation, Rotation3D, RotationSpeed, RotationSpeed3D, Velocity, Speed, AgePercent, InvStartLifetime, StableRandomX }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        Dictionary<string, object> values = new Dictionary<string, object>();
        int valuesOwner;
        Particle[] particles = System.Array.Empty<Particle>();
        int particlesOwner;
        bool playing, paused, emittingNow;
        uint seed = (uint)Environment.TickCount;
        System.Random rng;

        internal T Get<T>(string key, T fallback) => values.TryGetValue(key, out var v) && v is T t ? t : fallback;
        internal void Set<T>(string key, T value) => Owned.Dict(this, ref values, ref valuesOwner)[key] = value;

        internal override void OnAttached()
        {
            if (main.playOnAwake && gameObject.activeInHierarchy) { playing = true; emittingNow = true; }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public InheritVelocityModule inheritVelocity => new InheritVelocityModule(this);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public SizeBySpeedModule sizeBySpeed => new SizeBySpeedModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public RotationBySpeedModule rotationBySpeed => new RotationBySpeedModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public TriggerModule trigger => new TriggerModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);
        public LightsModule lights => new LightsModule(this);
        public TrailModule trails => new TrailModule(this);
        public CustomDataModule customData => new CustomDataModule(this);

        public bool isPlaying => playing && !paused;
        public bool isEmitting => playing && !paused && emittingNow;
        public bool isStopped => !playing && !paused;
        public bool isPaused => paused;
        public int particleCount => particles.Length;
        public float time { get; set; }
        public float totalTime => time;
        public uint randomSeed { get => seed; set { seed = value; rng = null; } }
        public bool useAutoRandomSeed { get; set; } = true;
        public bool proceduralSimulationSupported => true;
        public bool has3DParticleRotations => main.startRotation3D;
        System.Random Rng => rng ??= new System.Random((int)seed);

        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var s in Systems(withChildren)) { s.playing = true; s.paused = false; s.emittingNow = true; } }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var s in Systems(withChildren))
            {
                s.emittingNow = false; s.paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { s.particles = System.Array.Empty<Particle>(); s.time = 0f; }
                s.playing = s.particles.Length > 0;
            }
        }
        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { foreach (var s in Systems(withChildren)) if (s.playing) s.paused = true; }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var s in Systems(withChildren)) { s.particles = System.Array.Empty<Particle>(); s.particlesOwner = s.GetInstanceID(); } }
        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren) => Systems(withChildren).Any(s => s.playing || s.particles.Length > 0);
        /// <summary>Advances time and ages the emitted particles (moving them by their velocity); leaves the system paused, as Unity does.</summary>
        public void Simulate(float t) => Simulate(t, true, true, true);
        public void Simulate(float t, bool withChildren) => Simulate(t, withChildren, true, true);
        public void Simulate(float t, bool withChildren, bool restart) => Simulate(t, withChildren, restart, true);
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            foreach (var s in Systems(withChildren))
            {
                if (restart) { s.time = 0f; s.particles = System.Array.Empty<Particle>(); s.particlesOwner = s.GetInstanceID(); }
                s.time += t;
                var alive = new List<Particle>();
                foreach (var p0 in s.particles)
                {
                    var p = p0;
                    p.remainingLifetime -= t;
                    p.position += p.velocity * t;
                    if (p.remainingLifetime > 0f) alive.Add(p);
                }
                s.particles = alive.ToArray(); s.particlesOwner = s.GetInstanceID();
                s.playing = true; s.paused = true;
            }
        }
        public void Emit(int count)
        {
            var m = main;
            var list = particles.ToList();
            int max = Math.Max(0, m.maxParticles);
            for (int i = 0; i < count && list.Count < max; i++)
            {
                float life = m.startLifetime.Sample(Rng);
                var size = m.startSize.Sample(Rng);
                var dir = shape.enabled ? Vector3.forward : Vector3.forward;
                list.Add(new Particle
                {
                    position = m.simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero,
                    velocity = dir * m.startSpeed.Sample(Rng),
                    startLifetime = life, remainingLifetime = life,
                    startSize = size, startSize3D = m.startSize3D ? new Vector3(m.startSizeX.Sample(Rng), m.startSizeY.Sample(Rng), m.startSizeZ.Sample(Rng)) : new Vector3(size, size, size),
                    startColor = m.startColor.Sample(Rng), rotation = m.startRotation.Sample(Rng) * Mathf.Rad2Deg,
                    randomSeed = (uint)Rng.Next(),
                });
            }
            particles = list.ToArray(); particlesOwner = GetInstanceID();
        }
        public void Emit(EmitParams emitParams, int count)
        {
            int before = particles.Length;
            Emit(count);
            for (int i = before; i < particles.Length; i++)
            {
                var p = particles[i];
                if (emitParams.positionSet) p.position = emitParams.position;
                if (emitParams.velocitySet) p.velocity = emitParams.velocity;
                if (emitParams.startLifetimeSet) { p.startLifetime = emitParams.startLifetime; p.remainingLifetime = emitParams.startLifetime; }
                if (emitParams.startSizeSet) { p.startSize = emitParams.startSize; p.startSize3D = new Vector3(emitParams.startSize, emitParams.startSize, emitParams.startSize); }
                if (emitParams.startSize3DSet) p.startSize3D = emitParams.startSize3D;
                if (emitParams.startColorSet) p.startColor = emitParams.startColor;
                if (emitParams.rotationSet) p.rotation = emitParams.rotation;
                if (emitParams.rotation3DSet) p.rotation3D = emitParams.rotation3D;
                if (emitParams.randomSeedSet) p.randomSeed = emitParams.randomSeed;
                particles[i] = p;
            }
        }
        public int GetParticles(Particle[] output) => GetParticles(output, output.Length, 0);
        public int GetParticles(Particle[] output, int size) => GetParticles(output, size, 0);
        public int GetParticles(Particle[] output, int size, int offset)
        {
            int n = Math.Max(0, Math.Min(Math.Min(size, output.Length), particles.Length - offset));
            System.Array.Copy(particles, offset, output, 0, n);
            return n;
        }
        public void SetParticles(Particle[] input) => SetParticles(input, input.Length, 0);
        public void SetParticles(Particle[] input, int size) => SetParticles(input, size, 0);
        public void SetParticles(Particle[] input, int size, int offset)
        {
            var list = particles.Take(offset).ToList();
            list.AddRange(input.Take(Math.Min(size, input.Length)).Where(p => p.remainingLifetime > 0f));
            particles = list.Take(Math.Max(0, main.maxParticles)).ToArray(); particlesOwner = GetInstanceID();
        }
        public void TriggerSubEmitter(int subEmitterIndex) { }
        public void AllocateAxisOfRotationAttribute() { }
        public static void ResetPreMappedBufferMemory() { }

        public struct EmitParams
        {
            internal bool positionSet, velocitySet, startLifetimeSet, startSizeSet, startSize3DSet, startColorSet, rotationSet, rotation3DSet, randomSeedSet;
            Vector3 pos, vel, size3, rot3; float life, size, rot; Color32 col; uint seedValue;
            public Vector3 position { get => pos; set { pos = value; positionSet = true; } }
            public Vector3 velocity { get => vel; set { vel = value; velocitySet = true; } }
            public float startLifetime { get => life; set { life = value; startLifetimeSet = true; } }
            public float startSize { get => size; set { size = value; startSizeSet = true; } }
            public Vector3 startSize3D { get => size3; set { size3 = value; startSize3DSet = true; } }
            public Color32 startColor { get => col; set { col = value; startColorSet = true; } }
            public float rotation { get => rot; set { rot = value; rotationSet = true; } }
            public Vector3 rotation3D { get => rot3; set { rot3 = value; rotation3DSet = true; } }
            public uint randomSeed { get => seedValue; set { seedValue = value; randomSeedSet = true; } }
            public bool applyShapeToPosition { get; set; }
            public Vector3 axisOfRotation { get; set; }
            public Vector3 angularVelocity3D { get; set; }
            public float angularVelocity { get; set; }
            public void ResetPosition() => positionSet = false;
            public void ResetVelocity() => velocitySet = false;
            public void ResetStartColor() => startColorSet = false;
            public void ResetStartSize() => startSizeSet = startSize3DSet = false;
            public void ResetStartLifetime() => startLifetimeSet = false;
            public void ResetRotation() => rotationSet = rotation3DSet = false;
            public void ResetRandomSeed() => randomSeedSet = false;
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Vector3 animatedVelocity => Vector3.zero;
            public Vector3 totalVelocity => velocity;
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Vector3 startSize3D { get; set; }
            public Color32 startColor { get; set; }
            public uint randomSeed { get; set; }
            public Vector3 axisOfRotation { get; set; }
            public float rotation { get; set; }
            public Vector3 rotation3D { get => new Vector3(0, 0, rotation) + rot3; set { rot3 = new Vector3(value.x, value.y, 0); rotation = value.z; } }
            Vector3 rot3;
            public float angularVelocity { get; set; }
            public Vector3 angularVelocity3D { get; set; }
            public Color32 GetCurrentColor(ParticleSystem system) => startColor;
            public float GetCurrentSize(ParticleSystem system) => startSize;
            public Vector3 GetCurrentSize3D(ParticleSystem system) => startSize3D == Vector3.zero ? new Vector3(startSize, startSize, startSize) : startSize3D;
            public int GetMeshIndex(ParticleSystem system) => 0;
            public void SetMeshIndex(int index) { }
        }

        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public short minCount { get => (short)count.constantMin; set => count = new MinMaxCurve(value, count.constantMax); }
            public short maxCount { get => (short)count.constantMax; set => count = new MinMaxCurve(count.constantMin, value); }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            public float probability { get; set; }
            public Burst(float time, short count) : this(time, new MinMaxCurve(count)) { }
            public Burst(float time, short minCount, short maxCount) : this(time, new MinMaxCurve(minCount, maxCount)) { }
            public Burst(float time, short minCount, short maxCount, int cycleCount, float repeatInterval) : this(time, new MinMaxCurve(minCount, maxCount)) { this.cycleCount = cycleCount; this.repeatInterval = repeatInterval; }
            public Burst(float time, MinMaxCurve count) { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
            public Burst(float time, MinMaxCurve count, int cycleCount, float repeatInterval) : this(time, count) { this.cycleCount = cycleCount; this.repeatInterval = repeatInterval; }
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            public float Evaluate(float time) => Evaluate(time, 1f);
            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return (curveMax?.Evaluate(time) ?? 0f) * curveMultiplier;
                    case ParticleSystemCurveMode.TwoCurves: return Mathf.Lerp(curveMin?.Evaluate(time) ?? 0f, curveMax?.Evaluate(time) ?? 0f, lerpFactor) * curveMultiplier;
                    default: return constantMax;
                }
            }
            internal float Sample(System.Random r) => Evaluate(0f, (float)r.NextDouble());
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
            public Color Evaluate(float time) => Evaluate(time, 1f);
            public Color Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient: case ParticleSystemGradientMode.RandomColor: return gradientMax?.Evaluate(time) ?? Color.white;
                    case ParticleSystemGradientMode.TwoGradients: return Color.Lerp(gradientMin?.Evaluate(time) ?? Color.white, gradientMax?.Evaluate(time) ?? Color.white, lerpFactor);
                    default: return colorMax;
                }
            }
            internal Color Sample(System.Random r) => Evaluate(0f, (float)r.NextDouble());
        }

        // ---- modules: views over the owning system's stored values ----
        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            T G<T>(string k, T d) => s.Get("main." + k, d);
            void S<T>(string k, T v) => s.Set("main." + k, v);
            public float duration { get => G("duration", 5f); set => S("duration", value); }
            public bool loop { get => G("loop", true); set => S("loop", value); }
            public bool prewarm { get => G("prewarm", false); set => S("prewarm", value); }
            public MinMaxCurve startDelay { get => G("startDelay", new MinMaxCurve(0f)); set => S("startDelay", value); }
            public float startDelayMultiplier { get => startDelay.constantMax; set { var c = startDelay; c.constantMax = value; startDelay = c; } }
            public MinMaxCurve startLifetime { get => G("startLifetime", new MinMaxCurve(5f)); set => S("startLifetime", value); }
            public float startLifetimeMultiplier { get => startLifetime.constantMax; set { var c = startLifetime; c.constantMax = value; startLifetime = c; } }
            public MinMaxCurve startSpeed { get => G("startSpeed", new MinMaxCurve(5f)); set => S("startSpeed", value); }
            public float startSpeedMultiplier { get => startSpeed.constantMax; set { var c = startSpeed; c.constantMax = value; startSpeed = c; } }
            public bool startSize3D { get => G("startSize3D", false); set => S("startSize3D", value); }
            public MinMaxCurve startSize { get => G("startSize", new MinMaxCurve(1f)); set => S("startSize", value); }
            public float startSizeMultiplier { get => startSize.constantMax; set { var c = startSize; c.constantMax = value; startSize = c; } }
            public MinMaxCurve startSizeX { get => G("startSizeX", startSize); set => S("startSizeX", value); }
            public float startSizeXMultiplier { get => startSizeX.constantMax; set { var c = startSizeX; c.constantMax = value; startSizeX = c; } }
            public MinMaxCurve startSizeY { get => G("startSizeY", new MinMaxCurve(1f)); set => S("startSizeY", value); }
            public float startSizeYMultiplier { get => startSizeY.constantMax; set { var c = startSizeY; c.constantMax = value; startSizeY = c; } }
            public MinMaxCurve startSizeZ { get => G("startSizeZ", new MinMaxCurve(1f)); set => S("startSizeZ", value); }
            public float startSizeZMultiplier { get => startSizeZ.constantMax; set { var c = startSizeZ; c.constantMax = value; startSizeZ = c; } }
            public bool startRotation3D { get => G("startRotation3D", false); set => S("startRotation3D", value); }
            public MinMaxCurve startRotation { get => G("startRotation", new MinMaxCurve(0f)); set => S("startRotation", value); }
            public float startRotationMultiplier { get => startRotation.constantMax; set { var c = startRotation; c.constantMax = value; startRotation = c; } }
            public MinMaxCurve startRotationX { get => G("startRotationX", new MinMaxCurve(0f)); set => S("startRotationX", value); }
            public MinMaxCurve startRotationY { get => G("startRotationY", new MinMaxCurve(0f)); set => S("startRotationY", value); }
            public MinMaxCurve startRotationZ { get => G("startRotationZ", startRotation); set => S("startRotationZ", value); }
            public float flipRotation { get => G("flipRotation", 0f); set => S("flipRotation", value); }
            public MinMaxGradient startColor { get => G("startColor", new MinMaxGradient(Color.white)); set => S("startColor", value); }
            public MinMaxCurve gravityModifier { get => G("gravityModifier", new MinMaxCurve(0f)); set => S("gravityModifier", value); }
            public float gravityModifierMultiplier { get => gravityModifier.constantMax; set { var c = gravityModifier; c.constantMax = value; gravityModifier = c; } }
            public ParticleSystemSimulationSpace simulationSpace { get => G("simulationSpace", ParticleSystemSimulationSpace.Local); set => S("simulationSpace", value); }
            public Transform customSimulationSpace { get => G<Transform>("customSimulationSpace", null); set => S("customSimulationSpace", value); }
            public float simulationSpeed { get => G("simulationSpeed", 1f); set => S("simulationSpeed", value); }
            public bool useUnscaledTime { get => G("useUnscaledTime", false); set => S("useUnscaledTime", value); }
            public ParticleSystemScalingMode scalingMode { get => G("scalingMode", ParticleSystemScalingMode.Local); set => S("scalingMode", value); }
            public bool playOnAwake { get => G("playOnAwake", true); set => S("playOnAwake", value); }
            public int maxParticles { get => G("maxParticles", 1000); set => S("maxParticles", value); }
            public ParticleSystemEmitterVelocityMode emitterVelocityMode { get => G("emitterVelocityMode", ParticleSystemEmitterVelocityMode.Rigidbody); set => S("emitterVelocityMode", value); }
            public ParticleSystemStopAction stopAction { get => G("stopAction", ParticleSystemStopAction.None); set => S("stopAction", value); }
            public ParticleSystemCullingMode cullingMode { get => G("cullingMode", ParticleSystemCullingMode.Automatic); set => S("cullingMode", value); }
            public ParticleSystemRingBufferMode ringBufferMode { get => G("ringBufferMode", ParticleSystemRingBufferMode.Disabled); set => S("ringBufferMode", value); }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            T G<T>(string k, T d) => s.Get("emission." + k, d);
            void S<T>(string k, T v) => s.Set("emission." + k, v);
            public bool enabled { get => G("enabled", true); set => S("enabled", value); }
            public MinMaxCurve rateOverTime { get => G("rateOverTime", new MinMaxCurve(10f)); set => S("rateOverTime", value); }
            public float rateOverTimeMultiplier { get => rateOverTime.constantMax; set { var c = rateOverTime; c.constantMax = value; rateOverTime = c; } }
            public MinMaxCurve rateOverDistance { get => G("rateOverDistance", new MinMaxCurve(0f)); set => S("rateOverDistance", value); }
            public float rateOverDistanceMultiplier { get => rateOverDistance.constantMax; set { var c = rateOverDistance; c.constantMax = value; rateOverDistance = c; } }
            Burst[] Bursts => G("bursts", System.Array.Empty<Burst>());
            public int burstCount { get => Bursts.Length; set { var b = Bursts; System.Array.Resize(ref b, Math.Max(0, value)); S("bursts", b); } }
            public void SetBursts(Burst[] bursts) => S("bursts", (Burst[])bursts.Clone());
            public void SetBursts(Burst[] bursts, int size) => S("bursts", bursts.Take(size).ToArray());
            public int GetBursts(Burst[] bursts) { var b = Bursts; int n = Math.Min(b.Length, bursts.Length); System.Array.Copy(b, bursts, n); return n; }
            public void SetBurst(int index, Burst burst) { var b = (Burst[])Bursts.Clone(); b[index] = burst; S("bursts", b); }
            public Burst GetBurst(int index) => Bursts[index];
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            T G<T>(string k, T d) => s.Get("shape." + k, d);
            void S<T>(string k, T v) => s.Set("shape." + k, v);
            public bool enabled { get => G("enabled", true); set => S("enabled", value); }
            public ParticleSystemShapeType shapeType { get => G("shapeType", ParticleSystemShapeType.Cone); set => S("shapeType", value); }
            public float randomDirectionAmount { get => G("randomDirectionAmount", 0f); set => S("randomDirectionAmount", value); }
            public float sphericalDirectionAmount { get => G("sphericalDirectionAmount", 0f); set => S("sphericalDirectionAmount", value); }
            public float randomPositionAmount { get => G("randomPositionAmount", 0f); set => S("randomPositionAmount", value); }
            public bool alignToDirection { get => G("alignToDirection", false); set => S("alignToDirection", value); }
            public float radius { get => G("radius", 1f); set => S("radius", value); }
            public ParticleSystemShapeMultiModeValue radiusMode { get => G("radiusMode", ParticleSystemShapeMultiModeValue.Random); set => S("radiusMode", value); }
            public float radiusSpread { get => G("radiusSpread", 0f); set => S("radiusSpread", value); }
            public float radiusThickness { get => G("radiusThickness", 1f); set => S("radiusThickness", value); }
            public float angle { get => G("angle", 25f); set => S("angle", value); }
            public float length { get => G("length", 5f); set => S("length", value); }
            public Vector3 boxThickness { get => G("boxThickness", Vector3.zero); set => S("boxThickness", value); }
            public float arc { get => G("arc", 360f); set => S("arc", value); }
            public ParticleSystemShapeMultiModeValue arcMode { get => G("arcMode", ParticleSystemShapeMultiModeValue.Random); set => S("arcMode", value); }
            public float arcSpread { get => G("arcSpread", 0f); set => S("arcSpread", value); }
            public float donutRadius { get => G("donutRadius", 0.2f); set => S("donutRadius", value); }
            public Vector3 position { get => G("position", Vector3.zero); set => S("position", value); }
            public Vector3 rotation { get => G("rotation", Vector3.zero); set => S("rotation", value); }
            public Vector3 scale { get => G("scale", Vector3.one); set => S("scale", value); }
            public Mesh mesh { get => G<Mesh>("mesh", null); set => S("mesh", value); }
            public MeshRenderer meshRenderer { get => G<MeshRenderer>("meshRenderer", null); set => S("meshRenderer", value); }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => G<SkinnedMeshRenderer>("skinnedMeshRenderer", null); set => S("skinnedMeshRenderer", value); }
            public ParticleSystemMeshShapeType meshShapeType { get => G("meshShapeType", ParticleSystemMeshShapeType.Vertex); set => S("meshShapeType", value); }
            public bool useMeshColors { get => G("useMeshColors", true); set => S("useMeshColors", value); }
            public float normalOffset { get => G("normalOffset", 0f); set => S("normalOffset", value); }
            public Texture2D texture { get => G<Texture2D>("texture", null); set => S("texture", value); }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            T G<T>(string k, T d) => s.Get("vol." + k, d);
            void S<T>(string k, T v) => s.Set("vol." + k, v);
            public bool enabled { get => G("enabled", false); set => S("enabled", value); }
            public ParticleSystemSimulationSpace space { get => G("space", ParticleSystemSimulationSpace.Local); set => S("space", value); }
            public MinMaxCurve x { get => G("x", new MinMaxCurve(0f)); set => S("x", value); }
            public MinMaxCurve y { get => G("y", new MinMaxCurve(0f)); set => S("y", value); }
            public MinMaxCurve z { get => G("z", new MinMaxCurve(0f)); set => S("z", value); }
            public float xMultiplier { get => x.constantMax; set { var c = x; c.constantMax = value; x = c; } }
            public float yMultiplier { get => y.constantMax; set { var c = y; c.constantMax = value; y = c; } }
            public float zMultiplier { get => z.constantMax; set { var c = z; c.constantMax = value; z = c; } }
            public MinMaxCurve orbitalX { get => G("orbitalX", new MinMaxCurve(0f)); set => S("orbitalX", value); }
            public MinMaxCurve orbitalY { get => G("orbitalY", new MinMaxCurve(0f)); set => S("orbitalY", value); }
            public MinMaxCurve orbitalZ { get => G("orbitalZ", new MinMaxCurve(0f)); set => S("orbitalZ", value); }
            public MinMaxCurve radial { get => G("radial", new MinMaxCurve(0f)); set => S("radial", value); }
            public MinMaxCurve speedModifier { get => G("speedModifier", new MinMaxCurve(1f)); set => S("speedModifier", value); }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal LimitVelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            T G<T>(string k, T d) => s.Get("lvol." + k, d);
            void S<T>(string k, T v) => s.Set("lvol." + k, v);
            public bool enabled { get => G("enabled", false); set => S("enabled", value); }
            public MinMaxCurve limit { get => G("limit", new MinMaxCurve(1f)); set => S("limit", value); }
            public float limitMultiplier { get => limit.constantMax; set { var c = limit; c.constantMax = value; limit = c; } }
            public float dampen { get => G("dampen", 0f); set => S("dampen", value); }
            public MinMaxCurve drag { get => G("drag", new MinMaxCurve(0f)); set => S("drag", value); }
            public bool separateAxes { get => G("separateAxes", false); set => S("separateAxes", value); }
            public ParticleSystemSimulationSpace space { get => G("space", ParticleSystemSimulationSpace.Local); set => S("space", value); }
        }

        public struct InheritVelocityModule
        {
            readonly ParticleSystem s;
            internal InheritVelocityModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get("iv.enabled", false); set => s.Set("iv.enabled", value); }
            public ParticleSystemInheritVelocityMode mode { get => s.Get("iv.mode", ParticleSystemInheritVelocityMode.Initial); set => s.Set("iv.mode", value); }
            public MinMaxCurve curve { get => s.Get("iv.curve", new MinMaxCurve(0f)); set => s.Set("iv.curve", value); }
            public float curveMultiplier { get => curve.constantMax; set { var c = curve; c.constantMax = value; curve = c; } }
        }

        public struct ForceOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ForceOverLifetimeModule(ParticleSystem s) { this.s = s; }
            T G<T>(string k, T d) => s.Get("fol." + k, d);
            void S<T>(string k, T v) => s.Set("fol." + k, v);
            public bool enabled { get => G("enabled", false); set => S("enabled", value); }
            public ParticleSystemSimulationSpace space { get => G("space", ParticleSystemSimulationSpace.Local); set => S("space", value); }
            public MinMaxCurve x { get => G("x", new MinMaxCurve(0f)); set => S("x", value); }
            public MinMaxCurve y { get => G("y", new MinMaxCurve(0f)); set => S("y", value); }
            public MinMaxCurve z { get => G("z", new MinMaxCurve(0f)); set => S("z", value); }
            public bool randomized { get => G("randomized", false); set => S("randomized", value); }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get("col.enabled", false); set => s.Set("col.enabled", value); }
            public MinMaxGradient color { get => s.Get("col.color", new MinMaxGradient(Color.white)); set => s.Set("col.color", value); }
        }

        public struct ColorBySpeedModule
        {
            readonly ParticleSystem s;
            internal ColorBySpeedModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get("cbs.enabled", false); set => s.Set("cbs.enabled", value); }
            public MinMaxGradient color { get => s.Get("cbs.color", new MinMaxGradient(Color.white)); set => s.Set("cbs.color", value); }
            public Vector2 range { get => s.Get("cbs.range", new Vector2(0f, 1f)); set => s.Set("cbs.range", value); }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            T G<T>(string k, T d) => s.Get("sol." + k, d);
            void S<T>(string k, T v) => s.Set("sol." + k, v);
            public bool enabled { get => G("enabled", false); set => S("enabled", value); }
            public MinMaxCurve size { get => G("size", new MinMaxCurve(1f)); set => S("size", value); }
            public float sizeMultiplier { get => size.curveMultiplier; set { var c = size; c.curveMultiplier = value; if (c.mode == ParticleSystemCurveMode.Constant) c.constantMax = value; size = c; } }
            public MinMaxCurve x { get => G("x", size); set => S("x", value); }
            public MinMaxCurve y { get => G("y", new MinMaxCurve(1f)); set => S("y", value); }
            public MinMaxCurve z { get => G("z", new MinMaxCurve(1f)); set => S("z", value); }
            public float xMultiplier { get => x.curveMultiplier; set { var c = x; c.curveMultiplier = value; x = c; } }
            public float yMultiplier { get => y.curveMultiplier; set { var c = y; c.curveMultiplier = value; y = c; } }
            public float zMultiplier { get => z.curveMultiplier; set { var c = z; c.curveMultiplier = value; z = c; } }
            public bool separateAxes { get => G("separateAxes", false); set => S("separateAxes", value); }
        }

        public struct SizeBySpeedModule
        {
            readonly ParticleSystem s;
            internal SizeBySpeedModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get("sbs.enabled", false); set => s.Set("sbs.enabled", value); }
            public MinMaxCurve size { get => s.Get("sbs.size", new MinMaxCurve(1f)); set => s.Set("sbs.size", value); }
            public Vector2 range { get => s.Get("sbs.range", new Vector2(0f, 1f)); set => s.Set("sbs.range", value); }
        }

        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal RotationOverLifetimeModule(ParticleSystem s) { this.s = s; }
            T G<T>(string k, T d) => s.Get("rol." + k, d);
            void S<T>(string k, T v) => s.Set("rol." + k, v);
            public bool enabled { get => G("enabled", false); set => S("enabled", value); }
            public MinMaxCurve x { get => G("x", new MinMaxCurve(0f)); set => S("x", value); }
            public MinMaxCurve y { get => G("y", new MinMaxCurve(0f)); set => S("y", value); }
            public MinMaxCurve z { get => G("z", new MinMaxCurve(0.7853982f)); set => S("z", value); }
            public float xMultiplier { get => x.constantMax; set { var c = x; c.constantMax = value; x = c; } }
            public float yMultiplier { get => y.constantMax; set { var c = y; c.constantMax = value; y = c; } }
            public float zMultiplier { get => z.constantMax; set { var c = z; c.constantMax = value; z = c; } }
            public bool separateAxes { get => G("separateAxes", false); set => S("separateAxes", value); }
        }

        public struct RotationBySpeedModule
        {
            readonly ParticleSystem s;
            internal RotationBySpeedModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get("rbs.enabled", false); set => s.Set("rbs.enabled", value); }
            public MinMaxCurve z { get => s.Get("rbs.z", new MinMaxCurve(0.7853982f)); set => s.Set("rbs.z", value); }
            public Vector2 range { get => s.Get("rbs.range", new Vector2(0f, 1f)); set => s.Set("rbs.range", value); }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem s;
            internal NoiseModule(ParticleSystem s) { this.s = s; }
            T G<T>(string k, T d) => s.Get("noise." + k, d);
            void S<T>(string k, T v) => s.Set("noise." + k, v);
            public bool enabled { get => G("enabled", false); set => S("enabled", value); }
            public bool separateAxes { get => G("separateAxes", false); set => S("separateAxes", value); }
            public MinMaxCurve strength { get => G("strength", new MinMaxCurve(1f)); set => S("strength", value); }
            public float strengthMultiplier { get => strength.constantMax; set { var c = strength; c.constantMax = value; strength = c; } }
            public MinMaxCurve strengthX { get => G("strengthX", strength); set => S("strengthX", value); }
            public MinMaxCurve strengthY { get => G("strengthY", new MinMaxCurve(1f)); set => S("strengthY", value); }
            public MinMaxCurve strengthZ { get => G("strengthZ", new MinMaxCurve(1f)); set => S("strengthZ", value); }
            public float frequency { get => G("frequency", 0.5f); set => S("frequency", value); }
            public bool damping { get => G("damping", true); set => S("damping", value); }
            public int octaveCount { get => G("octaveCount", 1); set => S("octaveCount", value); }
            public float octaveMultiplier { get => G("octaveMultiplier", 0.5f); set => S("octaveMultiplier", value); }
            public float octaveScale { get => G("octaveScale", 2f); set => S("octaveScale", value); }
            public ParticleSystemNoiseQuality quality { get => G("quality", ParticleSystemNoiseQuality.High); set => S("quality", value); }
            public MinMaxCurve scrollSpeed { get => G("scrollSpeed", new MinMaxCurve(0f)); set => S("scrollSpeed", value); }
            public float scrollSpeedMultiplier { get => scrollSpeed.constantMax; set { var c = scrollSpeed; c.constantMax = value; scrollSpeed = c; } }
            public bool remapEnabled { get => G("remapEnabled", false); set => S("remapEnabled", value); }
            public MinMaxCurve positionAmount { get => G("positionAmount", new MinMaxCurve(1f)); set => S("positionAmount", value); }
            public MinMaxCurve rotationAmount { get => G("rotationAmount", new MinMaxCurve(0f)); set => S("rotationAmount", value); }
            public MinMaxCurve sizeAmount { get => G("sizeAmount", new MinMaxCurve(0f)); set => S("sizeAmount", value); }
        }

        public struct CollisionModule
        {
            readonly ParticleSystem s;
            internal CollisionModule(ParticleSystem s) { this.s = s; }
            T G<T>(string k, T d) => s.Get("collision." + k, d);
            void S<T>(string k, T v) => s.Set("collision." + k, v);
            public bool enabled { get => G("enabled", false); set => S("enabled", value); }
            public ParticleSystemCollisionType type { get => G("type", ParticleSystemCollisionType.Planes); set => S("type", value); }
            public ParticleSystemCollisionMode mode { get => G("mode", ParticleSystemCollisionMode.Collision3D); set => S("mode", value); }
            public ParticleSystemCollisionQuality quality { get => G("quality", ParticleSystemCollisionQuality.High); set => S("quality", value); }
            public MinMaxCurve dampen { get => G("dampen", new MinMaxCurve(0f)); set => S("dampen", value); }
            public MinMaxCurve bounce { get => G("bounce", new MinMaxCurve(1f)); set => S("bounce", value); }
            public MinMaxCurve lifetimeLoss { get => G("lifetimeLoss", new MinMaxCurve(0f)); set => S("lifetimeLoss", value); }
            public float radiusScale { get => G("radiusScale", 1f); set => S("radiusScale", value); }
            public LayerMask collidesWith { get => G("collidesWith", (LayerMask)(-1)); set => S("collidesWith", value); }
            public bool sendCollisionMessages { get => G("sendCollisionMessages", false); set => S("sendCollisionMessages", value); }
        }

        public struct TriggerModule
        {
            readonly ParticleSystem s;
            internal TriggerModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get("trigger.enabled", false); set => s.Set("trigger.enabled", value); }
        }

        public struct SubEmittersModule
        {
            readonly ParticleSystem s;
            internal SubEmittersModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get("sub.enabled", false); set => s.Set("sub.enabled", value); }
            public int subEmittersCount => 0;
        }

        public struct TextureSheetAnimationModule
        {
            readonly ParticleSystem s;
            internal TextureSheetAnimationModule(ParticleSystem s) { this.s = s; }
            T G<T>(string k, T d) => s.Get("tsa." + k, d);
            void S<T>(string k, T v) => s.Set("tsa." + k, v);
            public bool enabled { get => G("enabled", false); set => S("enabled", value); }
            public ParticleSystemAnimationMode mode { get => G("mode", ParticleSystemAnimationMode.Grid); set => S("mode", value); }
            public int numTilesX { get => G("numTilesX", 1); set => S("numTilesX", value); }
            public int numTilesY { get => G("numTilesY", 1); set => S("numTilesY", value); }
            public ParticleSystemAnimationType animation { get => G("animation", ParticleSystemAnimationType.WholeSheet); set => S("animation", value); }
            public MinMaxCurve frameOverTime { get => G("frameOverTime", new MinMaxCurve(1f)); set => S("frameOverTime", value); }
            public MinMaxCurve startFrame { get => G("startFrame", new MinMaxCurve(0f)); set => S("startFrame", value); }
            public int cycleCount { get => G("cycleCount", 1); set => S("cycleCount", value); }
            public int rowIndex { get => G("rowIndex", 0); set => S("rowIndex", value); }
            public float fps { get => G("fps", 30f); set => S("fps", value); }
        }

        public struct LightsModule
        {
            readonly ParticleSystem s;
            internal LightsModule(ParticleSystem s) { this.s = s; }
            T G<T>(string k, T d) => s.Get("lights." + k, d);
            void S<T>(string k, T v) => s.Set("lights." + k, v);
            public bool enabled { get => G("enabled", false); set => S("enabled", value); }
            public float ratio { get => G("ratio", 0f); set => S("ratio", value); }
            public Light light { get => G<Light>("light", null); set => S("light", value); }
            public int maxLights { get => G("maxLights", 20); set => S("maxLights", value); }
            public bool useParticleColor { get => G("useParticleColor", true); set => S("useParticleColor", value); }
            public MinMaxCurve intensity { get => G("intensity", new MinMaxCurve(1f)); set => S("intensity", value); }
            public MinMaxCurve range { get => G("range", new MinMaxCurve(1f)); set => S("range", value); }
        }

        public struct TrailModule
        {
            readonly ParticleSystem s;
            internal TrailModule(ParticleSystem s) { this.s = s; }
            T G<T>(string k, T d) => s.Get("trails." + k, d);
            void S<T>(string k, T v) => s.Set("trails." + k, v);
            public bool enabled { get => G("enabled", false); set => S("enabled", value); }
            public ParticleSystemTrailMode mode { get => G("mode", ParticleSystemTrailMode.PerParticle); set => S("mode", value); }
            public float ratio { get => G("ratio", 1f); set => S("ratio", value); }
            public MinMaxCurve lifetime { get => G("lifetime", new MinMaxCurve(1f)); set => S("lifetime", value); }
            public float lifetimeMultiplier { get => lifetime.constantMax; set { var c = lifetime; c.constantMax = value; lifetime = c; } }
            public float minVertexDistance { get => G("minVertexDistance", 0.2f); set => S("minVertexDistance", value); }
            public ParticleSystemTrailTextureMode textureMode { get => G("textureMode", ParticleSystemTrailTextureMode.Stretch); set => S("textureMode", value); }
            public bool worldSpace { get => G("worldSpace", false); set => S("worldSpace", value); }
            public bool dieWithParticles { get => G("dieWithParticles", true); set => S("dieWithParticles", value); }
            public bool sizeAffectsWidth { get => G("sizeAffectsWidth", true); set => S("sizeAffectsWidth", value); }
            public bool sizeAffectsLifetime { get => G("sizeAffectsLifetime", false); set => S("sizeAffectsLifetime", value); }
            public bool inheritParticleColor { get => G("inheritParticleColor", true); set => S("inheritParticleColor", value); }
            public MinMaxGradient colorOverLifetime { get => G("colorOverLifetime", new MinMaxGradient(Color.white)); set => S("colorOverLifetime", value); }
            public MinMaxCurve widthOverTrail { get => G("widthOverTrail", new MinMaxCurve(1f)); set => S("widthOverTrail", value); }
            public float widthOverTrailMultiplier { get => widthOverTrail.constantMax; set { var c = widthOverTrail; c.constantMax = value; widthOverTrail = c; } }
            public MinMaxGradient colorOverTrail { get => G("colorOverTrail", new MinMaxGradient(Color.white)); set => S("colorOverTrail", value); }
            public bool generateLightingData { get => G("generateLightingData", false); set => S("generateLightingData", value); }
            public int ribbonCount { get => G("ribbonCount", 1); set => S("ribbonCount", value); }
            public float shadowBias { get => G("shadowBias", 0.5f); set => S("shadowBias", value); }
            public bool splitSubEmitterRibbons { get => G("splitSubEmitterRibbons", false); set => S("splitSubEmitterRibbons", value); }
            public bool attachRibbonsToTransform { get => G("attachRibbonsToTransform", false); set => S("attachRibbonsToTransform", value); }
        }

        public struct CustomDataModule
        {
            readonly ParticleSystem s;
            internal CustomDataModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get("custom.enabled", false); set => s.Set("custom.enabled", value); }
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        Mesh[] meshes = System.Array.Empty<Mesh>();
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public ParticleSystemRenderSpace alignment { get; set; } = ParticleSystemRenderSpace.View;
        public Mesh mesh { get => meshes.Length > 0 ? meshes[0] : null; set => meshes = value == null ? System.Array.Empty<Mesh>() : new[] { value }; }
        public int meshCount => meshes.Length;
        public void SetMeshes(Mesh[] value) => meshes = (Mesh[])(value ?? System.Array.Empty<Mesh>()).Clone();
        public void SetMeshes(Mesh[] value, int size) => meshes = (value ?? System.Array.Empty<Mesh>()).Take(size).ToArray();
        public int GetMeshes(Mesh[] output) { int n = Math.Min(output.Length, meshes.Length); System.Array.Copy(meshes, output, n); return n; }
        public Material trailMaterial { get; set; }
        public float sortingFudge { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public Vector3 pivot { get; set; }
        public Vector3 flip { get; set; }
        public float normalDirection { get; set; } = 1f;
        public float lengthScale { get; set; } = 2f;
        public float cameraVelocityScale { get; set; }
        public float velocityScale { get; set; }
        public float shadowBias { get; set; }
        public bool allowRoll { get; set; } = true;
        public bool enableGPUInstancing { get; set; } = true;
        public bool receiveShadows2 { get; set; }
        public SpriteMaskInteraction maskInteraction { get; set; }
        public bool applyActiveColorSpace { get; set; } = true;
        public int activeVertexStreamsCount => 0;
        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> streams) { }
        public void GetActiveVertexStreams(List<ParticleSystemVertexStream> streams) => streams.Clear();
        public void BakeMesh(Mesh mesh, bool useTransform = false) => mesh.Clear();
        public void BakeMesh(Mesh mesh, Camera camera, bool useTransform = false) => mesh.Clear();
    }

    // ---- animation ----
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, Fixed = 1, UnscaledTime = 2 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public partial class RuntimeAnimatorController : Object { public AnimationClip[] animationClips => System.Array.Empty<AnimationClip>(); }
    public partial class AnimationClip : Object { public float length { get; set; } public float frameRate { get; set; } = 60f; public bool legacy { get; set; } }
    public partial class Avatar : Object { public bool isValid => true; public bool isHuman => false; }

    /// <summary>Parameters and state names are kept; nothing animates.</summary>
    public partial class Animator : Behaviour
    {
        Dictionary<int, object> parameters = new Dictionary<int, object>();
        int parametersOwner;
        Dictionary<int, object> Params => Owned.Dict(this, ref parameters, ref parametersOwner);
        public bool applyRootMotion { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool writeDefaultValuesOnDisable { get; set; }
        public bool fireEvents { get; set; } = true;
        public bool logWarnings { get; set; } = true;
        public bool isHuman => false;
        public bool hasRootMotion => false;
        public bool isInitialized => runtimeAnimatorController != null;
        public int layerCount => 1;
        public string CurrentState { get; private set; }
        public static int StringToHash(string name) => name == null ? 0 : name.GetHashCode();
        public void Play(string stateName) => Play(stateName, -1, float.NegativeInfinity);
        public void Play(string stateName, int layer) => Play(stateName, layer, float.NegativeInfinity);
        public void Play(string stateName, int layer, float normalizedTime) => CurrentState = stateName;
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => CurrentState = "#" + stateNameHash;
        public void PlayInFixedTime(string stateName, int layer = -1, float fixedTime = float.NegativeInfinity) => CurrentState = stateName;
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity) => CurrentState = stateName;
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) => CurrentState = stateName;
        public void SetFloat(string name, float value) => Params[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => Params[id] = value;
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => parameters.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public void SetBool(string name, bool value) => Params[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => Params[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => parameters.TryGetValue(id, out var v) && v is bool b && b;
        public void SetInteger(string name, int value) => Params[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => Params[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => parameters.TryGetValue(id, out var v) && v is int i ? i : 0;
        public void SetTrigger(string name) => Params[StringToHash(name)] = true;
        public void SetTrigger(int id) => Params[id] = true;
        public void ResetTrigger(string name) => Params.Remove(StringToHash(name));
        public void ResetTrigger(int id) => Params.Remove(id);
        public void SetLayerWeight(int layerIndex, float weight) => Params[-1000 - layerIndex] = weight;
        public float GetLayerWeight(int layerIndex) => parameters.TryGetValue(-1000 - layerIndex, out var v) && v is float f ? f : layerIndex == 0 ? 1f : 0f;
        public void Rebind() { }
        public void Update(float deltaTime) { }
        public void StartPlayback() { }
        public void StopPlayback() { }
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
    }
    public enum HumanBodyBones { Hips = 0, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, LastBone = 55 }
}
