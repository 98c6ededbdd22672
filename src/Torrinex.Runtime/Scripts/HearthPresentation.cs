/*
 * Drives the hearth's look and sound each frame from the hall phase. Initialize must run first: it
 * puts a new ember material on the seed's named renderers, builds a mesh-particle spark system,
 * and finds the courtyard's CourtAudio. Present maps the phase and the seconds spent in it to a
 * target temperature and eases the stored temperature toward it. From that value and bowl
 * occupancy it drives the material, both lights, the sparks, the fire loop volume and one landing
 * sound per Offering stretch. All timing uses unscaled time.
 */
using UnityEngine;

namespace Torrinex
{
    /// <summary>Glowing ember material on the seed, one emitted sparks field, and fire sound.</summary>
    public sealed class HearthPresentation : MonoBehaviour
    {
        private Material emberSurface;
        private ParticleSystem cinders;
        private float temperature;
        private CourtAudio mix;
        private UnityEngine.Transform ember;
        /// <summary>
        /// Latch so the landing sound plays once per Offering phase.
        /// </summary>
        private bool landed;

        /// <summary>Current ember temperature, eased toward the phase's target.</summary>
        public float Temperature => temperature;
        public AudioSource Fire => mix != null ? mix.AmbientSource(FireKey) : null;
        /// <summary>
        /// Keyed by instance id so each presentation has its own ambient loop.
        /// </summary>
        private string FireKey => "fire-" + GetInstanceID();

        public void Initialize(Courtyard world, UnityEngine.Transform seed)
        {
            ember = seed;
            mix = world.GetComponent<CourtAudio>();
            emberSurface = new Material(Resources.Load<Shader>("Ember Control")) { name = "Living Charcoal Mass" };
            // Only renderers named "Seed Core" or "Living Surface" receive the ember material.
            foreach (var renderer in ember.GetComponentsInChildren<MeshRenderer>())
                if (renderer.name == "Seed Core" || renderer.name == "Living Surface")
                    renderer.sharedMaterial = emberSurface;

            var go = new GameObject("Rank Sparks");
            go.transform.SetParent(transform, false);
            cinders = go.AddComponent<ParticleSystem>();
            // Stops and clears the new system before its modules are set; Play at the end starts
            // it with the final settings.
            cinders.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = cinders.main;
            main.useUnscaledTime = true; main.loop = true; main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 2.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.009f, 0.025f);
            main.startColor = new Color(1f, 0.28f, 0.035f);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.035f);
            main.maxParticles = 90; main.simulationSpace = ParticleSystemSimulationSpace.Local;
            var shape = cinders.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.radius = 0.14f; shape.angle = 8f;
            var emission = cinders.emission;
            // No emission until Present sets a rate.
            emission.rateOverTime = 0f;
            var noise = cinders.noise;
            noise.enabled = true; noise.strength = 0.10f; noise.frequency = 0.6f;
            noise.scrollSpeed = new ParticleSystem.MinMaxCurve(0.18f);
            var size = cinders.sizeOverLifetime;
            size.enabled = true;
            // Each spark eases from full size down to zero over its lifetime.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0f));
            var color = cinders.colorOverLifetime;
            color.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(new Color(1f, .72f, .22f), 0f), new GradientColorKey(new Color(.60f, .055f, .005f), 1f) },
                      new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            color.color = g;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Mesh; r.mesh = EmberControlParticles.CreateShard();
            r.sharedMaterial = world.Craft.WarmGlow; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            cinders.Play();
        }

        public void Present(SyrinoringHall.Phase phase, float seconds, bool occupied, Light seedLight, Light bowlLight)
        {
            // Reveal counts as a catch only for its first 3.7 s, after which the target drops to
            // the idle 0.12.
            bool throwPhase = phase == SyrinoringHall.Phase.Offering;
            bool caught = phase == SyrinoringHall.Phase.Reveal && seconds < 3.7f;
            // For example, Reveal at 1.925 s gives InverseLerp 0.5 and a target of 0.22 + 0.78·0.5
            // = 0.61. Offering ramps from 0.14 to 0.75 between 1.8 s and 4.2 s.
            float target = caught ? Mathf.SmoothStep(0.22f, 1, Mathf.InverseLerp(.7f, 3.15f, seconds))
                              : throwPhase ? Mathf.SmoothStep(.14f, .75f, Mathf.InverseLerp(1.8f, 4.2f, seconds)) : .12f;
            // Heats at 0.75 per second and cools at 0.28, so going from 0.12 to 1 takes about 1.2
            // s and falling back takes about 3.1 s.
            temperature = Mathf.MoveTowards(temperature, target, Time.unscaledDeltaTime * (target > temperature ? .75f : .28f));
            // Multiplier of about 0.93 to 1 that makes both lights flicker.
            float flutter = .93f + .07f * Mathf.PerlinNoise(Time.unscaledTime * 3.2f, 4.6f);
            emberSurface.SetFloat("_Temperature", temperature);
            emberSurface.SetFloat("_EmberTime", Time.unscaledTime);
            if (seedLight != null && ember.gameObject.activeSelf)
            {
                seedLight.color = Color.Lerp(new Color(1f, .28f, .055f), new Color(1f, .78f, .42f), temperature);
                // Squaring the temperature holds the light dim until it is hot. Temperature 0.5
                // gives 1.8 + 9.2·0.25 = 4.1 before flutter.
                seedLight.intensity = Mathf.Lerp(1.8f, 11f, temperature * temperature) * flutter;
            }
            // Zero when the bowl is empty. When occupied, Offering ramps from 0.2 to 1 between
            // 3.85 s and 4.5 s, and every other phase holds 0.18.
            float bowlPresence = occupied
                ? throwPhase ? Mathf.Lerp(.20f, 1f, Mathf.InverseLerp(3.85f, 4.5f, seconds)) : .18f : 0f;
            if (bowlLight != null) { bowlLight.color = new Color(1f, .35f, .075f); bowlLight.intensity = bowlPresence * 7f * flutter; }
            // During a catch the sparks follow the ember; otherwise they rise from above the
            // cauldron.
            cinders.transform.localPosition = caught ? ember.transform.localPosition : CourtCraft.HallCauldron + Vector3.up * 1.32f;
            // Turns the cone's forward axis to point up.
            cinders.transform.localRotation = Quaternion.Euler(-90f, 0, 0);
            var emission = cinders.emission;
            emission.rateOverTime = caught ? Mathf.Lerp(2f, 28f, temperature) : bowlPresence * 12f;
            float fireTone = caught ? temperature * .27f : throwPhase && occupied ? .24f : occupied ? .035f : 0f;
            // Dividing by 0.27 scales volume so a catch at temperature 1 plays at 1, and an
            // occupied Offering at about 0.89.
            mix?.SetAmbientLoop("Resonance Hearth Fire", FireKey, ember.transform.position, fireTone / .27f);
            if (throwPhase && occupied && !landed)
            {
                landed = true;
                mix?.PlayEvent("Resonance Hearth Core Seed Lands", ember.transform.position);
            }
            // Leaving Offering re-arms the landing sound.
            if (!throwPhase) landed = false;
        }
        /// <summary>
        /// Frees this instance's fire loop when the component is disabled.
        /// </summary>
        private void OnDisable() => mix?.ReleaseAmbientLoop(FireKey);

        /// <summary>
        /// Destroys the material created in Initialize.
        /// </summary>
        private void OnDestroy() { if (emberSurface != null) Destroy(emberSurface); }
    }
}
