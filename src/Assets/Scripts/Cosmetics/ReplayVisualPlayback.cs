/*
 * Plays back recorded match visuals on a stage by building frozen particle systems, a pool of
 * pulse rings, line renderers and an ember light, then blending two recorded frames into them. The
 * constructor creates every Unity object up front and records each one in an ownership list. Apply
 * and SetTime only write into those objects, and Dispose destroys them. Particle systems are keyed
 * by kind times 16 plus a sub-system index, and the frame data's owner and system pairs are
 * matched against those keys. Apply interpolates by t from frame a toward frame b, and both public
 * update methods throw once the instance is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
namespace Torrinex
{
    public sealed class ReplayVisualPlayback : IDisposable
    {
        /// <summary>
        /// Parent of every created object; recorded positions are in its local space and are
        /// converted to world space per particle.
        /// </summary>
        readonly Transform stage;
        readonly WizardAppearance first, second;
        /// <summary>
        /// May stay null when the ember has no child of that name, in which case Apply skips
        /// rotation and scale.
        /// </summary>
        readonly Transform emberArt;
        /// <summary>
        /// Captured lazily on the first recorded ember frame; a zero vector means it has not been
        /// captured yet.
        /// </summary>
        Vector3 emberArtRest;
        readonly Renderer[] emberRenderers;
        readonly MaterialPropertyBlock emberBlock = new MaterialPropertyBlock();
        readonly Light emberLight;
        /// <summary>
        /// Keyed by kind * 16 + sub index: kinds 0 and 1 are the two wizards, 2 the ember motes, 3
        /// sparks and 4 atmosphere motes.
        /// </summary>
        readonly Dictionary<int, ParticleSystem> systems = new Dictionary<int, ParticleSystem>();
        /// <summary>
        /// Keys 0 to 3; key 3 uses the ember trail material, the rest use the dissolve material.
        /// </summary>
        readonly Dictionary<int, LineRenderer> lines = new Dictionary<int, LineRenderer>();
        /// <summary>
        /// Fixed pool, so a pulse whose id falls outside 0 to 23 is never shown.
        /// </summary>
        readonly Transform[] pulses = new Transform[24];
        readonly MaterialPropertyBlock pulseBlock = new MaterialPropertyBlock();
        /// <summary>
        /// Every object created here, destroyed in reverse order by Dispose.
        /// </summary>
        readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Scratch collections reused on each particle update to match streams by seed.
        /// </summary>
        readonly Dictionary<uint, ReplayParticle> nextParticles = new Dictionary<uint, ReplayParticle>();
        readonly HashSet<uint> seen = new HashSet<uint>();
        /// <summary>
        /// Shared write buffer; its length also sets each system's maxParticles, so no system shows
        /// more than 1024 particles.
        /// </summary>
        readonly ParticleSystem.Particle[] buffer = new ParticleSystem.Particle[1024];
        bool disposed;
        public ReplayWizardVisual FirstState { get; private set; }
        public ReplayWizardVisual SecondState { get; private set; }
        /// <summary>
        /// Only stage is required; ember, world and data may each be null, which leads to defaults
        /// or fallback particles below.
        /// </summary>
        public ReplayVisualPlayback(Transform stage, WizardAppearance first, WizardAppearance second, Transform ember, Courtyard world, MatchReplayData data = null)
        {
            if (stage == null) throw new ArgumentNullException("stage");
            this.stage = stage; this.first = first; this.second = second;
            if (ember != null)
            {
                emberArt = ember.Find(EmberArt.ChildName);
                emberRenderers = ember.GetComponentsInChildren<Renderer>();
                var lightObject = Track(new GameObject("ReplayEmberLight")); lightObject.transform.SetParent(ember, false);
                emberLight = lightObject.AddComponent<Light>(); emberLight.type = LightType.Point;
                // Light settings are copied from the live courtyard ember's glow when present,
                // otherwise a plain warm light is used.
                var source = world != null && world.Ember != null ? world.Ember.glow : null;
                emberLight.range = source != null ? source.range : 5f; emberLight.intensity = source != null ? source.intensity : 1f;
                emberLight.color = source != null ? source.color : new Color(1, .75f, .3f);
                if (source != null) { emberLight.shadows = source.shadows; emberLight.shadowStrength = source.shadowStrength; }
            }
            this.Add(0, data?.firstLook, world != null ? world.Wizard : null); this.Add(1, data?.secondLook, world != null ? world.Second : null);
            var control = world != null && world.Ember != null ? world.Ember.GetComponent<EmberControlParticles>() : null;
            // Prefers cloning the live ember control motes; without them a single fallback mesh
            // system uses the ember trail material.
            if (control != null && control.Motes != null) Add(control.Motes, 2);
            else Add(2, null, world != null && world.Ember != null && world.Ember.trail != null ? world.Ember.trail.sharedMaterial : null);
            var spark = world != null ? world.GetComponent<CourtFlourishes>()?.Sparks : null;
            // The Oddment cast selects the overload that builds a fallback mesh system rather than
            // cloning a prototype.
            if (spark != null) Add(spark, 3); else Add(3, (Oddment)null, null);
            var mote = world != null ? world.GetComponent<CourtAtmosphere>()?.Motes : null;
            if (mote != null) Add(mote, 4); else Add(4, (Oddment)null, null);
            var pulseMaterial = Track(new Material(Resources.Load<Shader>("Visuals/Additive Glow")));
            for (int i = 0; i < pulses.Length; i++)
            {
                var pulse = Track(ShapeKit.RingMesh("ReplayPulse", stage, Vector3.zero, 1, .035f, pulseMaterial, 40));
                // The ring mesh is generated per pulse, so it is tracked for destruction too.
                Track(pulse.GetComponent<MeshFilter>().sharedMesh);
                pulses[i] = pulse.transform; pulse.SetActive(false);
            }
            var dreamMaterial = Track(new Material(Resources.Load<Shader>("Visuals/Dream Dissolve")));
            // A copy of the live trail material, so tint and time writes never change the
            // courtyard's own material.
            var emberMaterial = world != null && world.Ember != null && world.Ember.trail != null && world.Ember.trail.sharedMaterial != null ? Track(new Material(world.Ember.trail.sharedMaterial)) : dreamMaterial;
            // Lines start disabled and stay off until a frame supplies at least two vertices.
            for (int i = 0; i < 4; i++) { var line = Track("ReplayLine" + i).AddComponent<LineRenderer>(); line.useWorldSpace = false; line.sharedMaterial = i == 3 ? emberMaterial : dreamMaterial; line.enabled = false; line.shadowCastingMode = ShadowCastingMode.Off; line.receiveShadows = false; lines.Add(i, line); }
        }
        A Track<A>(A value) where A : UnityEngine.Object { owned.Add(value); return value; }
        /// <summary>
        /// New objects take the stage's layer and keep their local transform when parented.
        /// </summary>
        GameObject Track(string name) { var o = Track(new GameObject(name)); o.layer = stage.gameObject.layer; o.transform.SetParent(stage, false); return o; }
        /// <summary>
        /// Scans up to 12 saved ids; the last one in the second slot becomes the trail. If the live
        /// wizard's particles carry the same cosmetic id, they are cloned; a missing id on both
        /// sides counts as a match, since both become "". Otherwise a resource prefab is cloned if
        /// it passes SafeEffect, else a fallback mesh system is built.
        /// </summary>
        void Add(int kind, string[] saved, WizardMotor portrait)
        {
            Oddment trail = null;
            foreach (var id in (saved ?? Array.Empty<string>()).Take(12))
            {
                var item = OddmentStore.Current.Find(id);
                if (item != null && item.slot == OddmentCatalog.SecondSlot) trail = item;
            }
            var live = portrait != null ? portrait.GetComponent<WizardFlightParticles>() : null;
            if (live != null && live.Motes != null && (live.CosmeticId ?? "") == (trail?.id ?? "")) { Add(live.Motes, kind); return; }
            var prefab = !string.IsNullOrEmpty(trail?.prefab) ? Resources.Load<GameObject>(trail.prefab) : null;
            if (prefab != null && WizardFlightParticles.SafeEffect(prefab)) Add(prefab.GetComponent<ParticleSystem>(), kind);
            else Add(kind, trail, live != null ? live.sourceMaterial : null);
        }
        /// <summary>
        /// Builds one system at index kind * 16 with a mesh from the trail recipe; colour defaults
        /// to white for the ember kind and pale blue otherwise, and is replaced by the trail's hex
        /// colour when that parses.
        /// </summary>
        void Add(int kind, Oddment original, Material source)
        {
            var main = Add(kind * 16).GetComponent<ParticleSystemRenderer>();
            main.renderMode = ParticleSystemRenderMode.Mesh; main.mesh = Track(FlightTrailArt.Mesh(original?.recipe));
            var material = source != null ? new Material(source) : new Material(Resources.Load<Shader>("Visuals/Additive Glow"));
            Color color = kind == 2 ? Color.white : new Color(.65f, .8f, 1);
            if (original != null) ColorUtility.TryParseHtmlString("#" + original.color, out color);
            material.SetColor("_Color", color); main.sharedMaterial = Track(material);
        }
        /// <summary>
        /// Clones renderer settings from up to 16 child systems of the prototype; the cap keeps
        /// kind * 16 + s from reaching the next kind's keys. The prototype's simulation is not
        /// copied, because particles are written directly.
        /// </summary>
        void Add(ParticleSystem prototype, int kind)
        {
            for (int s = 0; s < Mathf.Min(prototype.GetComponentsInChildren<ParticleSystem>(true).Length, 16); s++)
            {
                var source = prototype.GetComponentsInChildren<ParticleSystem>(true)[s].GetComponent<ParticleSystemRenderer>();
                var main = Add(kind * 16 + s).GetComponent<ParticleSystemRenderer>();
                main.renderMode = source.renderMode;
                // Particles are written in world space, so local alignment is switched to world.
                main.alignment = source.alignment == ParticleSystemRenderSpace.Local ? ParticleSystemRenderSpace.World : source.alignment;
                main.pivot = source.pivot; main.flip = source.flip; main.minParticleSize = source.minParticleSize;
                main.maxParticleSize = source.maxParticleSize; main.sortMode = source.sortMode; main.sortingOrder = source.sortingOrder;
                main.sortingLayerID = source.sortingLayerID; main.normalDirection = source.normalDirection;
                // Velocity stretching is zeroed because particles never move between writes.
                main.cameraVelocityScale = 0; main.velocityScale = 0; main.lengthScale = source.lengthScale;
                if (source.renderMode == ParticleSystemRenderMode.Mesh)
                {
                    var meshes = new Mesh[source.meshCount]; source.GetMeshes(meshes);
                    // Meshes and materials are cloned and tracked, so later tint changes stay off
                    // the prototype's assets.
                    main.SetMeshes(meshes.Select(m => m != null ? Track(UnityEngine.Object.Instantiate(m)) : null).ToArray());
                }
                main.sharedMaterials = source.sharedMaterials.Select(m => m != null ? Track(new Material(m)) : null).ToArray();
            }
        }
        /// <summary>
        /// Creates a frozen system: no emission or shape, zero simulation speed, long lifetime and
        /// world space, so particles written with SetParticles stay exactly as placed. A repeated
        /// key would throw from Dictionary.Add.
        /// </summary>
        ParticleSystem Add(int key)
        {
            var ps = Track("ReplayParticles" + key).AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main; main.playOnAwake = false; main.loop = false; main.simulationSpeed = 0;
            main.startSpeed = 0; main.startLifetime = 1000; main.startSize3D = true; main.startRotation3D = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World; main.scalingMode = ParticleSystemScalingMode.Shape; main.maxParticles = buffer.Length;
            var emission = ps.emission; emission.enabled = false; var shape = ps.shape; shape.enabled = false;
            var r = ps.GetComponent<ParticleSystemRenderer>(); r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
            // Simulating zero time and pausing puts the system in a state that displays set
            // particles without advancing them.
            ps.Simulate(0, false, true, false); ps.Pause(false); systems.Add(key, ps); return ps;
        }
        public void SetTime(float recordedTime)
        {
            // Throws for a non-finite time; negative times are written as 0 to every owned
            // material that exposes the property.
            if (disposed) throw new ObjectDisposedException("ReplayVisualPlayback");
            if (float.IsNaN(recordedTime) || float.IsInfinity(recordedTime)) throw new ArgumentException("The replay time must be finite.", "recordedTime");
            foreach (var o in owned) if (o is Material m && m.HasProperty("_ReplayTime")) m.SetFloat("_ReplayTime", Mathf.Max(0, recordedTime));
        }
        public void Apply(ReplayVisualFrame a, ReplayVisualFrame b, float t, float dt)
        {
            if (disposed) throw new ObjectDisposedException("ReplayVisualPlayback");
            // NaN becomes 0 and other values are clamped to 0..1; a missing b holds frame a.
            t = float.IsNaN(t) ? 0 : Mathf.Clamp01(t);
            if (b == null) b = a;
            // Ember visuals update only when a recorded the ember; if b did not, a is used for
            // both ends.
            if (a != null && a.emberRecorded && emberLight != null)
            {
                var frame = b != null && b.emberRecorded ? b : a;
                var color = Color.Lerp(a.emberColor, frame.emberColor, t);
                emberLight.color = color;
                emberLight.intensity = Mathf.Lerp(a.emberLightIntensity, frame.emberLightIntensity, t);
                emberLight.range = Mathf.Lerp(a.emberLightRange, frame.emberLightRange, t);
                if (emberArt != null)
                {
                    emberArt.localRotation = Quaternion.Slerp(a.emberVisualRotation, frame.emberVisualRotation, t);
                    // Example: scales 1 and 3 at t = 0.5 give 2, the upper clamp; a non-positive
                    // recorded scale counts as 1.
                    if (emberArtRest == Vector3.zero) emberArtRest = emberArt.localScale;
                    float fromScale = a.emberVisualScale > 0 ? a.emberVisualScale : 1, toScale = frame.emberVisualScale > 0 ? frame.emberVisualScale : 1;
                    emberArt.localScale = emberArtRest * Mathf.Clamp(Mathf.Lerp(fromScale, toScale, t), .5f, 2);
                }
                foreach (var renderer in emberRenderers)
                {
                    // Property blocks tint each renderer without changing its shared material.
                    renderer.GetPropertyBlock(emberBlock);
                    emberBlock.SetColor("_Color", color);
                    renderer.SetPropertyBlock(emberBlock);
                }
            }
            // Missing frames yield default wizard states; only injury is forwarded to the
            // appearances.
            FirstState = State(a?.first ?? default, b?.first ?? default, t);
            SecondState = State(a?.second ?? default, b?.second ?? default, t);
            first?.ApplyReplayInjury(FirstState.injury);
            second?.ApplyReplayInjury(SecondState.injury);
            // Each system takes the first stream whose owner * 16 + system equals its key; a
            // system with no matching stream is emptied.
            foreach (var kv in systems)
                Apply(kv.Value, a?.particles?.FirstOrDefault(s => s.owner * 16 + s.system == kv.Key), b?.particles?.FirstOrDefault(s => s.owner * 16 + s.system == kv.Key), t);
            for (int i = 0; i < pulses.Length; i++)
            {
                bool previous = false, next = false; ReplayPulse fromPulse = default, toPulse = default;
                if (a?.pulses != null) foreach (var p in a.pulses) if (p.id == i) { fromPulse = p; previous = true; }
                if (b?.pulses != null) foreach (var p in b.pulses) if (p.id == i) { toPulse = p; next = true; }
                // Visibility follows a until t reaches 1, then b, so a pulse present only in b
                // pops in at the end of the blend.
                pulses[i].gameObject.SetActive(t < 1 ? previous : next);
                if (pulses[i].gameObject.activeSelf)
                {
                    // A missing end copies the present one, so the ring never blends toward
                    // default values.
                    if (!previous) fromPulse = toPulse;
                    if (!next) toPulse = fromPulse;
                    pulses[i].localPosition = Vector3.Lerp(fromPulse.position, toPulse.position, t);
                    pulses[i].localRotation = Quaternion.Slerp(fromPulse.rotation, toPulse.rotation, t);
                    pulses[i].localScale = Vector3.Lerp(fromPulse.scale, toPulse.scale, t);
                    pulseBlock.SetColor("_Color", Color.Lerp(fromPulse.color, toPulse.color, t));
                    pulses[i].GetComponent<Renderer>().SetPropertyBlock(pulseBlock);
                }
            }
            foreach (var kv in lines)
            {
                var left = a?.lines?.FirstOrDefault(l => l.kind == kv.Key);
                var right = b?.lines?.FirstOrDefault(l => l.kind == kv.Key);
                Apply(kv.Value, left, right, t);
            }
        }
        /// <summary>
        /// Every field except injury snaps from left to right when t reaches 1; injury alone is
        /// interpolated.
        /// </summary>
        static ReplayWizardVisual State(ReplayWizardVisual left, ReplayWizardVisual right, float t)
        {
            var result = t < 1 ? left : right;
            result.injury = Mathf.Lerp(left.injury, right.injury, t);
            return result;
        }
        /// <summary>
        /// Matches particles by seed: one in both frames is blended at full alpha, one only in left
        /// fades out with alpha 1 - t, one only in right fades in with alpha t. At t = 0.25 a
        /// leaving particle has alpha 0.75 and an arriving one 0.25. Duplicate seeds in right keep
        /// the last.
        /// </summary>
        void Apply(ParticleSystem ps, ReplayParticleStream left, ReplayParticleStream right, float t)
        {
            nextParticles.Clear(); seen.Clear(); int count = 0;
            if (right != null) foreach (var p in right.particles) nextParticles[p.seed] = p;
            if (left != null) foreach (var p in left.particles) { seen.Add(p.seed); if (nextParticles.TryGetValue(p.seed, out var q)) AddParticle(p, q, t, 1, ref count); else if (t < 1) AddParticle(p, p, 0, 1 - t, ref count); }
            if (right != null && t > 0) foreach (var p in right.particles) if (!seen.Contains(p.seed)) AddParticle(p, p, 0, t, ref count);
            var renderer = ps.GetComponent<ParticleSystemRenderer>();
            // A missing end takes the other end's tint, and white is used when both are missing.
            Color tint = Color.Lerp(left?.tint ?? right?.tint ?? Color.white, right?.tint ?? left?.tint ?? Color.white, t);
            foreach (var m in renderer.sharedMaterials) if (m != null && m.HasProperty("_Color")) m.SetColor("_Color", tint);
            // The buffer's first count entries replace the system's particles, and pausing keeps
            // them frozen.
            ps.SetParticles(buffer, count); ps.Pause(false);
        }
        void AddParticle(ReplayParticle a, ReplayParticle b, float blend, float alpha, ref int count)
        {
            // Particles beyond the buffer's capacity are dropped without error.
            if (count == buffer.Length) return;
            Color color = Color.Lerp(a.color, b.color, blend); color.a *= alpha;
            // Stage-local values are converted to world: position through TransformPoint, rotation
            // composed with the stage's rotation, size scaled by lossyScale.
            buffer[count++] = new ParticleSystem.Particle
            {
                randomSeed = a.seed,
                position = stage.TransformPoint(Vector3.Lerp(a.position, b.position, blend)),
                rotation3D = (stage.rotation * Quaternion.Slerp(Quaternion.Euler(a.rotation), Quaternion.Euler(b.rotation), blend)).eulerAngles,
                startSize3D = Vector3.Scale(Vector3.Lerp(a.size, b.size, blend), stage.lossyScale),
                startColor = color,
                startLifetime = 1000,
                remainingLifetime = 1000
            };
        }
        /// <summary>
        /// The shown end is chosen as for pulses; with fewer than two vertices the line is hidden.
        /// Missing ends, t at 1 or unequal vertex counts show that end without blending.
        /// </summary>
        static void Apply(LineRenderer line, ReplayLine left, ReplayLine right, float t)
        {
            var source = t < 1 ? left : right;
            line.enabled = source != null && source.vertices.Length > 1;
            if (!line.enabled) return;
            if (t >= 1 || left == null || right == null || left.vertices.Length != right.vertices.Length) { left = right = source; t = 0; }
            line.positionCount = left.vertices.Length;
            for (int i = 0; i < left.vertices.Length; i++) line.SetPosition(i, Vector3.Lerp(left.vertices[i], right.vertices[i], t));
            line.widthMultiplier = Mathf.Lerp(left.width, right.width, t);
            // Left's key times are kept, and each value moves toward right's curve evaluated at
            // the same time; tangents blend only when the key counts match.
            var widths = left.widths.keys;
            for (int i = 0; i < widths.Length; i++)
            {
                var key = widths[i]; key.value = Mathf.Lerp(key.value, right.widths.Evaluate(key.time), t);
                if (right.widths.length == widths.Length) { var other = right.widths.keys[i]; key.inTangent = Mathf.Lerp(key.inTangent, other.inTangent, t); key.outTangent = Mathf.Lerp(key.outTangent, other.outTangent, t); }
                widths[i] = key;
            }
            line.widthCurve = new AnimationCurve(widths);
            // Colour and alpha keys follow the same scheme, keeping left's key times and gradient
            // mode.
            var colors = left.colors.colorKeys; var alphas = left.colors.alphaKeys;
            for (int i = 0; i < colors.Length; i++) colors[i].color = Color.Lerp(colors[i].color, right.colors.Evaluate(colors[i].time), t);
            for (int i = 0; i < alphas.Length; i++) alphas[i].alpha = Mathf.Lerp(alphas[i].alpha, right.colors.Evaluate(alphas[i].time).a, t);
            line.colorGradient = new Gradient { colorKeys = colors, alphaKeys = alphas, mode = left.colors.mode };
        }
        public void Dispose()
        {
            // Repeated calls do nothing; afterwards SetTime and Apply throw.
            if (disposed) return; disposed = true;
            foreach (var p in systems.Values) if (p != null) p.gameObject.SetActive(false);
            foreach (var l in lines.Values) if (l != null) l.gameObject.SetActive(false);
            // Destroys in reverse creation order, using DestroyImmediate outside play mode where
            // Destroy is not allowed.
            for (int i = owned.Count - 1; i >= 0; i--)
                if (owned[i] != null) { if (Application.isPlaying) UnityEngine.Object.Destroy(owned[i]); else UnityEngine.Object.DestroyImmediate(owned[i]); }
            owned.Clear(); systems.Clear(); lines.Clear();
        }
    }
}
