/*
 * Takes a snapshot of a Courtyard's visual state as a serializable ReplayVisualFrame, and checks
 * such frames against fixed bounds. Capture reads both wizards, the ember's light and visual,
 * particle systems from five owner slots, up to 24 pulse children and up to four line shapes. It
 * stores positions relative to TrialChamber.Origin. All particle streams draw on one shared budget
 * of MaxParticles, so later owners only get what earlier ones left. Validate throws
 * ArgumentException on the first count, duplicate id or numeric range that falls outside the
 * limits Capture keeps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Torrinex
{
    [Serializable]
    public sealed class ReplayParticleStream
    {
        /// <summary>
        /// Owner slot 0 to 4, matching the five particle Add calls in Capture: wizard, second
        /// wizard, ember spark, court flourishes and atmosphere.
        /// </summary>
        public int owner;
        /// <summary>
        /// Index of the system within its owner's GetComponentsInChildren array, below
        /// MaxSystemsPerOwner; it counts skipped systems too.
        /// </summary>
        public int system;
        public Color tint = Color.white;
        public ReplayParticle[] particles = Array.Empty<ReplayParticle>();
    }

    [Serializable]
    public sealed class ReplayLine
    {
        /// <summary>
        /// Line slot 0 to 3 as Capture assigns them: 0 spark connection, 1 ChannelArc, 2 release
        /// arrow, 3 ember trail; Validate allows each kind once.
        /// </summary>
        public int kind;
        public Vector3[] vertices = Array.Empty<Vector3>();
        public Gradient colors = new Gradient();
        public AnimationCurve widths = AnimationCurve.Linear(0, 1f, 1, 1f);
        /// <summary>
        /// Holds the renderer's widthMultiplier, kept separate from the per-vertex widths curve.
        /// </summary>
        public float width = 1f;
    }

    [Serializable]
    public sealed class ReplayVisualFrame
    {
        public const int MaxSystemsPerOwner = 16;
        public const int MaxParticlesPerSystem = 512;
        public const int MaxParticles = 2048; // 2 wizards + control spark + court sparkles + ambience
        public const int MaxVertices = 256;
        public ReplayWizardVisual first;
        public ReplayWizardVisual second;
        public bool emberRecorded;
        public Color emberColor;
        public float emberLightIntensity;
        public float emberLightRange;
        public Quaternion emberVisualRotation;
        public float emberVisualScale;
        public ReplayParticleStream[] particles = Array.Empty<ReplayParticleStream>();
        public ReplayLine[] lines = Array.Empty<ReplayLine>();
        public ReplayPulse[] pulses = Array.Empty<ReplayPulse>();

        /// <summary>
        /// Checks are made in order and stop at the first failure through Invalid. Each float
        /// passes through Check, which rejects NaN, infinity and any magnitude above its bound.
        /// Because Check compares Mathf.Abs, sign rules such as non-negative injury, light and size
        /// are tested separately.
        /// </summary>
        public void Validate()
        {
            Check(first.injury, 1f);
            Check(second.injury, 1f);
            if (emberRecorded)
            {
                Color(emberColor);
                Check(emberLightIntensity, 100f);
                Check(emberLightRange, 100f);
                if (emberLightIntensity < 0f || emberLightRange < 0f) Invalid();
                Check(emberVisualScale, 4f);
                Check(emberVisualRotation.x, 1f);
                Check(emberVisualRotation.y, 1f);
                Check(emberVisualRotation.z, 1f);
                Check(emberVisualRotation.w, 1f);
            }
            // Five owners times 16 systems caps streams at 80. The four-line cap matches the four
            // distinct kinds.
            if (first.injury < 0f || second.injury < 0f ||
                particles == null || lines == null || particles.Length > 5 * MaxSystemsPerOwner ||
                lines.Length > 4) Invalid();
            int total = 0;
            // Encodes each (owner, system) pair as one int so that duplicates are caught; for
            // example, owner 2 system 3 gives 2*16+3 = 35. The set is cleared and reused below for
            // pulse ids and line kinds.
            var seenSystems = new HashSet<int>();
            foreach (ReplayParticleStream stream in particles)
            {
                if (stream == null || stream.owner < 0 || stream.owner > 4 ||
                    stream.system < 0 || stream.system >= MaxSystemsPerOwner ||
                    !seenSystems.Add(stream.owner * MaxSystemsPerOwner + stream.system) ||
                    stream.particles == null ||
                    stream.particles.Length > MaxParticlesPerSystem)
                    Invalid();
                // The running total is checked across all streams, not per stream, mirroring the
                // shared budget in Capture.
                total += stream.particles.Length;
                if (total > MaxParticles) Invalid();
                Color(stream.tint);
                // Seeds must be unique within a stream only; CaptureParticles drops repeated
                // seeds, so captured frames pass this.
                var seenSeeds = new HashSet<uint>();
                foreach (var particle in stream.particles)
                {
                    if (!seenSeeds.Add(particle.seed)) Invalid();
                    Vector(particle.position, 4096f);
                    // Rotations are Euler degrees. The 360000 bound leaves room beyond the 0 to
                    // 360 range that eulerAngles produces.
                    Vector(particle.rotation, 360000f);
                    Vector(particle.size, 64f);
                    if (particle.size.x < 0f || particle.size.y < 0f || particle.size.z < 0f) Invalid();
                }
            }
            seenSystems.Clear();
            if (pulses == null || pulses.Length > 24) Invalid();
            foreach (ReplayPulse pulse in pulses)
            {
                // Pulse ids are PulseRoot child indices, so they may have gaps but must fall in 0
                // to 23 and not repeat.
                if (pulse.id < 0 || pulse.id >= 24 || !seenSystems.Add(pulse.id)) Invalid();
                Vector(pulse.position, 4096f);
                Vector(pulse.scale, 64f);
                Color(pulse.color);
                Check(pulse.rotation.x, 1f);
                Check(pulse.rotation.y, 1f);
                Check(pulse.rotation.z, 1f);
                Check(pulse.rotation.w, 1f);
            }
            seenSystems.Clear();
            foreach (ReplayLine line in lines)
            {
                if (line == null || line.kind < 0 || line.kind > 3 || !seenSystems.Add(line.kind) ||
                    line.vertices == null || line.vertices.Length > MaxVertices ||
                    line.colors == null || line.widths == null) Invalid();
                foreach (Vector3 v in line.vertices) Vector(v, 4096f);
                Check(line.width, 64f);
                // At most 32 width keys and 8 color and 8 alpha gradient keys are accepted.
                if (line.width < 0f || line.widths.length > 32 || line.colors.colorKeys.Length > 8 || line.colors.alphaKeys.Length > 8) Invalid();
                foreach (var key in line.widths.keys)
                {
                    Check(key.time, 1f);
                    Check(key.value, 64f);
                    Check(key.inTangent, 100000f);
                    Check(key.outTangent, 100000f);
                    Check(key.inWeight, 1f);
                    Check(key.outWeight, 1f);
                    if (key.time < 0f || key.value < 0f) Invalid();
                }
                foreach (var key in line.colors.colorKeys)
                {
                    Check(key.time, 1f);
                    Color(key.color);
                }
                foreach (var key in line.colors.alphaKeys)
                {
                    Check(key.time, 1f);
                    Check(key.alpha, 1f);
                }
            }
        }

        private static void Invalid() => throw new ArgumentException("Invalid replay visuals.");
        private static void Check(float value, float bound)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || Mathf.Abs(value) > bound) Invalid();
        }
        private static void Vector(Vector3 v, float bound)
        {
            Check(v.x, bound); Check(v.y, bound); Check(v.z, bound);
        }
        private static void Color(Color color)
        {
            // RGB may go up to 16 to allow HDR intensities; alpha is limited to magnitude 1.
            Check(color.r, 16f); Check(color.g, 16f); Check(color.b, 16f);
            Check(color.a, 1f);
        }
    }

    public static class ReplayVisualCapture
    {
        public static ReplayVisualFrame Capture(Courtyard world)
        {
            // The ember block is recorded only when the ember, its glow and its visual all exist;
            // otherwise emberRecorded stays false and Validate skips those fields.
            if (world == null) throw new ArgumentNullException(nameof(world));
            var frame = new ReplayVisualFrame
            {
                first = Wizard(world.Wizard),
                second = Wizard(world.Second)
            };
            if (world.Ember != null && world.Ember.glow != null && world.Ember.visual != null)
            {
                frame.emberRecorded = true;
                frame.emberColor = world.Ember.glow.color;
                frame.emberLightIntensity = world.Ember.glow.intensity;
                frame.emberLightRange = world.Ember.glow.range;
                frame.emberVisualRotation = world.Ember.visual.localRotation;
                frame.emberVisualScale = world.Ember.VisualScale;
            }
            var streams = new List<ReplayParticleStream>();
            // Each Add call subtracts what it captured, so call order sets priority: wizards
            // first, ambience last. For example, if the first four owners take 2000, the
            // atmosphere gets at most 48.
            int budget = ReplayVisualFrame.MaxParticles;
            Add(world.Wizard != null ? world.Wizard.GetComponent<WizardFlightParticles>()?.Motes : null, 0, streams, ref budget);
            Add(world.Second != null ? world.Second.GetComponent<WizardFlightParticles>()?.Motes : null, 1, streams, ref budget);
            EmberControlParticles spark = world.Ember != null ? world.Ember.GetComponent<EmberControlParticles>() : null;
            Add(spark != null ? spark.Motes : null, 2, streams, ref budget);
            CourtFlourishes flourishes = world.GetComponent<CourtFlourishes>();
            Add(flourishes != null ? flourishes.Sparks : null, 3, streams, ref budget);
            Add(world.GetComponent<CourtAtmosphere>()?.Motes, 4, streams, ref budget);

            var pulses = new List<ReplayPulse>();
            if (flourishes != null && flourishes.PulseRoot != null)
            {
                var block = new MaterialPropertyBlock();
                // Only the first 24 children are read, matching Validate's pulse id range.
                // Inactive children or children without a renderer are skipped but keep their
                // index as id.
                for (int i = 0; i < Mathf.Min(24, flourishes.PulseRoot.childCount); i++)
                {
                    Transform pulse = flourishes.PulseRoot.GetChild(i);
                    if (!pulse.gameObject.activeInHierarchy) continue;
                    Renderer renderer = pulse.GetComponent<Renderer>();
                    if (renderer == null) continue;
                    // Color comes from the renderer's property block, not the shared material, so
                    // per-instance overrides are captured. One block is reused across iterations.
                    renderer.GetPropertyBlock(block);
                    pulses.Add(new ReplayPulse
                    {
                        id = i,
                        position = pulse.position - TrialChamber.Origin,
                        rotation = pulse.rotation,
                        scale = pulse.lossyScale,
                        color = block.GetColor(Hex.BaseColor)
                    });
                }
            }
            frame.pulses = pulses.ToArray();
            frame.particles = streams.ToArray();

            var lines = new List<ReplayLine>();
            Add(spark != null ? spark.Connection : null, 0, lines);
            if (world.Ember != null)
            {
                // The arc is found by object name among all child LineRenderers, including
                // inactive ones; Add still rejects it if it is disabled or inactive.
                Add(world.Ember.GetComponentsInChildren<LineRenderer>(true)
                    .FirstOrDefault(l => l.name == "ChannelArc"), 1, lines);
                TrailRenderer trail = world.Ember.trail;
                if (trail != null && trail.enabled && trail.gameObject.activeInHierarchy && trail.positionCount > 1)
                {
                    Vector3[] points = new Vector3[trail.positionCount];
                    // GetPositions returns how many points were written, and only that many are
                    // passed on.
                    int count = trail.GetPositions(points);
                    lines.Add(Capture(3, points.Take(count).ToArray(), trail.colorGradient, trail.widthCurve, trail.widthMultiplier));
                }
            }
            Add(spark != null ? spark.ReleaseArrow : null, 2, lines);
            frame.lines = lines.ToArray();
            return frame;
        }

        private static ReplayWizardVisual Wizard(WizardMotor w)
            => w == null ? default : new ReplayWizardVisual
            {
                injury = Mathf.Clamp01(w.InjuryRemaining / Mathf.Max(0.01f, w.tuning.burnInjuryDuration)),
                floating = w.Floating,
                downed = w.Downed,
                staggered = w.Staggered
            };

        private static void Add(ParticleSystem root, int owner, List<ReplayParticleStream> output, ref int budget)
        {
            if (root == null) return;
            ParticleSystem[] systems = root.GetComponentsInChildren<ParticleSystem>(true);
            // The loop ends after 16 systems or once the budget reaches 0. Index i is the array
            // position, so a system keeps the same index whether earlier siblings were skipped or
            // not.
            for (int i = 0; i < Mathf.Min(systems.Length, ReplayVisualFrame.MaxSystemsPerOwner) && budget > 0; i++)
            {
                ParticleSystem system = systems[i];
                var renderer = system.GetComponent<ParticleSystemRenderer>();
                if (!system.gameObject.activeInHierarchy || renderer == null || !renderer.enabled || system.particleCount <= 0)
                    continue;
                // The per-stream limit is the smaller of the remaining budget and 512.
                ReplayParticleStream stream = CaptureParticles(system, owner, i, Mathf.Min(budget, ReplayVisualFrame.MaxParticlesPerSystem));
                if (stream.particles.Length == 0) continue;
                output.Add(stream);
                budget -= stream.particles.Length;
            }
        }

        public static ReplayParticleStream CaptureParticles(
            ParticleSystem system, int owner, int index,
            int limit = ReplayVisualFrame.MaxParticlesPerSystem)
        {
            var renderer = system.GetComponent<ParticleSystemRenderer>();
            var main = system.main;
            // The buffer size caps how many particles GetParticles copies: the live count, limited
            // to a clamped limit of 0 to 512.
            var particles = new ParticleSystem.Particle[Mathf.Min(
                system.particleCount, Mathf.Clamp(limit, 0, ReplayVisualFrame.MaxParticlesPerSystem))];
            int count = system.GetParticles(particles);
            var values = new List<ReplayParticle>(count);
            var seenSeeds = new HashSet<uint>();
            // World-space systems already report world positions (null here); Local and Custom
            // spaces go through their transform before the origin is subtracted.
            Transform simulation = main.simulationSpace == ParticleSystemSimulationSpace.Local
                ? system.transform
                : main.simulationSpace == ParticleSystemSimulationSpace.Custom ? main.customSimulationSpace : null;
            // Matches the system's scaling mode: Shape ignores transform scale, Local uses
            // localScale, and the remaining mode uses lossyScale. Absolute values keep sizes
            // non-negative for Validate, even under mirrored transforms.
            Vector3 scale = main.scalingMode == ParticleSystemScalingMode.Shape ? Vector3.one
                : main.scalingMode == ParticleSystemScalingMode.Local ? system.transform.localScale
                : system.transform.lossyScale;
            scale = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            for (int i = 0; i < count; i++)
            {
                ParticleSystem.Particle p = particles[i];
                if (!seenSeeds.Add(p.randomSeed)) continue;
                Quaternion rotation = Quaternion.Euler(p.rotation3D);
                // With local render alignment the particle's own rotation is composed with the
                // system's world rotation.
                if (renderer.alignment == ParticleSystemRenderSpace.Local)
                    rotation = system.transform.rotation * rotation;
                values.Add(new ReplayParticle
                {
                    seed = p.randomSeed,
                    position = (simulation != null ? simulation.TransformPoint(p.position) : p.position) - TrialChamber.Origin,
                    rotation = rotation.eulerAngles,
                    size = Vector3.Scale(p.GetCurrentSize3D(system), scale),
                    color = p.GetCurrentColor(system)
                });
            }
            // The tint is the shared material's color under Hex.BaseColor, or white if the
            // material is missing or lacks that property.
            Material material = renderer.sharedMaterial;
            return new ReplayParticleStream
            {
                owner = owner,
                system = index,
                particles = values.ToArray(),
                tint = material != null && material.HasProperty(Hex.BaseColor)
                    ? material.GetColor(Hex.BaseColor) : Color.white
            };
        }

        private static void Add(LineRenderer r, int kind, List<ReplayLine> output)
        {
            // Lines with fewer than two points, or disabled or inactive renderers, are not
            // captured.
            if (r == null || !r.enabled || !r.gameObject.activeInHierarchy || r.positionCount < 2) return;
            var points = new Vector3[r.positionCount];
            r.GetPositions(points);
            // Local-space points are moved to world space so that Capture can subtract
            // TrialChamber.Origin in one consistent space.
            if (!r.useWorldSpace)
                for (int i = 0; i < points.Length; i++) points[i] = r.transform.TransformPoint(points[i]);
            output.Add(Capture(kind, points, r.colorGradient, r.widthCurve, r.widthMultiplier));
        }

        private static ReplayLine Capture(int kind, Vector3[] world, Gradient colors, AnimationCurve widths, float width)
        {
            // Resamples to at most 256 evenly spread source indices, always keeping the first and
            // last. For example, 1000 points map i to round(i*999/255): 0 goes to 0, 128 to 501,
            // and 255 to 999. With 256 or fewer points every index maps to itself. Max(1, count-1)
            // avoids dividing by zero when count is 1.
            int count = Mathf.Min(world.Length, ReplayVisualFrame.MaxVertices);
            var vertices = new Vector3[count];
            for (int i = 0; i < count; i++)
                vertices[i] = world[Mathf.RoundToInt(i * (world.Length - 1f) / Mathf.Max(1, count - 1))]
                    - TrialChamber.Origin;
            return new ReplayLine
            {
                kind = kind,
                vertices = vertices,
                colors = new Gradient { colorKeys = colors.colorKeys, alphaKeys = colors.alphaKeys, mode = colors.mode },
                widths = new AnimationCurve(widths.keys),
                width = width
            };
        }
    }
}
