using UnityEngine;

namespace Torrinex
{
    // One network-free atmosphere source. Every forest surface that needs it
    // receives this object as a reference.
    public sealed class ForestWeather : MonoBehaviour
    {
        private Courtyard world;
        private float began;
        /// <summary>
        /// Elapsed is counted from Initialize, so every consumer shares one phase.
        /// </summary>
        public float Elapsed => Time.time - began;
        /// <summary>
        /// Reduced motion scales every sample and the shader amount to a quarter.
        /// </summary>
        public float Amount => world != null && world.LocalWizard != null && world.LocalWizard.view.Settings.reducedMotion
            ? 0.25f
            : 1f;

        public void Initialize(Courtyard owner)
        {
            world = owner;
            began = Time.time;
            // Lanterns are also enabled here, so they only swing once a weather reference exists.
            foreach (var ivy in GetComponentsInChildren<ForestIvy>()) ivy.weather = this;
            foreach (var pennant in GetComponentsInChildren<PennantSway>()) pennant.weather = this;
            foreach (var lantern in GetComponentsInChildren<LanternSwing>())
            {
                lantern.weather = this;
                lantern.enabled = true;
            }
            Publish();
        }

        // A field, not a clock attached to one prop: every reference computes
        // the same wind sample for the same world point and time. Every 29
        // seconds one gust front sweeps across at 18 metres per second and
        // lasts 5.5 seconds.
        public static float Strength(Vector3 local, float time)
        {
            // This is the delay in seconds before the front reaches the point. Points farther
            // along Direction are hit later.
            var frontDistance = (local.x * 0.38f + (local.z - 4f) * 0.925f + 85f) / 18f;
            var age = Mathf.Repeat(time - frontDistance, 29f);
            // sin² rises from 0 to 1 at 2.75 s and falls back to 0 at 5.5 s, so strength ranges
            // from 0.055 to 1.025.
            var gust = age < 5.5f ? Mathf.Pow(Mathf.Sin(age * Mathf.PI / 5.5f), 2f) : 0f;
            return 0.08f + 0.025f * Mathf.Sin(time * 0.41f + local.x * 0.09f) + gust * 0.92f;
        }

        public float At(Vector3 point, float lag = 0f)
        {
            // A positive lag samples an earlier time at the same point.
            return Strength(point - transform.position, Elapsed - lag) * Amount;
        }

        /// <summary>
        /// Must match the 0.38 and 0.925 weights in Strength, or visible sway would disagree with
        /// the front.
        /// </summary>
        public Vector3 Direction => new Vector3(0.38f, 0f, 0.925f);

        private static readonly int ShaderWeather = Shader.PropertyToID("_WzForestWeather");

        private void Update() => Publish();

        private void Publish()
        {
            // The z component carries the same 4-unit shift that Strength applies.
            Shader.SetGlobalVector(ShaderWeather, new Vector4(Elapsed, Amount, transform.position.x, transform.position.z + 4f));
        }

        /// <summary>
        /// Zeroing prevents the last published values from lingering after the source is disabled.
        /// </summary>
        private void OnDisable() => Shader.SetGlobalVector(ShaderWeather, Vector4.zero);
    }

    // The only persistent active-play options. Missing values leave infinite
    // energy off and contact heat on.
    public static class FreePlayOptions
    {
        private const string EnergyKey = "Syrinor.FreePlay.InfiniteEnergy.v1";
        private const string HeatKey = "Syrinor.FreePlay.ContactHeat.v1";
        private static bool? infiniteEnergy;
        private static bool? contactHeat;

        public static bool InfiniteEnergy
        {
            // PlayerPrefs is read once and cached; the setter updates the cache and saves
            // immediately.
            get => infiniteEnergy ??= PlayerPrefs.GetInt(EnergyKey, 0) != 0;
            set
            {
                infiniteEnergy = value;
                PlayerPrefs.SetInt(EnergyKey, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        // Absence means the original ruleset, with contact heat on.
        public static bool ContactHeat
        {
            get => contactHeat ??= PlayerPrefs.GetInt(HeatKey, 1) != 0;
            set
            {
                contactHeat = value;
                PlayerPrefs.SetInt(HeatKey, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }
    }
}
