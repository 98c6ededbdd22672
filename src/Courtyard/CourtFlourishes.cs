using UnityEngine;

namespace Torrinex
{
    /// The court's particle flourishes: sparks in a burst or a cone, a ripple ring, a flash.
    public class CourtFlourishes : MonoBehaviour
    {
        public static readonly Color Honey = new Color(1f, 0.78f, 0.32f);
        public static readonly Color Ice = new Color(0.62f, 0.86f, 1f);

        public ParticleSystem Sparks { get; private set; }
        public Transform PulseRoot { get; private set; }

        void Awake()
        {
            var sparks = new GameObject("Flourish sparks");
            sparks.transform.SetParent(transform, false);
            Sparks = sparks.AddComponent<ParticleSystem>();
            var main = Sparks.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 2000;
            PulseRoot = new GameObject("Flourish pulses").transform;
            PulseRoot.SetParent(transform, false);
        }

        public void Burst(Vector3 at, Color color, int count, float speed) =>
            BurstCone(at, Vector3.up, color, count, speed, 2f, 1f);

        // `spread` widens the cone around `direction` (0 = a jet, 2 = all round).
        public void BurstCone(Vector3 at, Vector3 direction, Color color, int count, float speed, float spread, float life)
        {
            if (Sparks == null || count <= 0) return;
            Vector3 along = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.up;
            for (int i = 0; i < count; i++)
            {
                Vector3 jitter = Random.insideUnitSphere * spread;
                var emit = new ParticleSystem.EmitParams
                {
                    position = at,
                    velocity = (along + jitter).normalized * speed * Random.Range(0.6f, 1f),
                    startColor = color,
                    startSize = 0.08f,
                    startLifetime = life * Random.Range(0.6f, 1f),
                };
                Sparks.Emit(emit, 1);
            }
        }

        // A flat ring spreading over the surface at `normal`.
        public void Ripple(Vector3 at, Vector3 normal, Color color, float radius, float seconds)
        {
            int count = Mathf.Clamp(Mathf.RoundToInt(radius * 12f), 8, 64);
            Quaternion plane = Quaternion.FromToRotation(Vector3.up, normal.sqrMagnitude > 0.0001f ? normal : Vector3.up);
            for (int i = 0; i < count; i++)
            {
                float a = i * Mathf.PI * 2f / count;
                Vector3 out_ = plane * new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                var emit = new ParticleSystem.EmitParams
                {
                    position = at + out_ * 0.1f,
                    velocity = out_ * (radius / Mathf.Max(0.05f, seconds)),
                    startColor = color,
                    startSize = 0.1f,
                    startLifetime = seconds,
                };
                Sparks.Emit(emit, 1);
            }
        }

        public void Flash(Vector3 at, Color color, float seconds)
        {
            var flash = new GameObject("Flourish flash").AddComponent<Light>();
            flash.transform.SetParent(PulseRoot, false);
            flash.transform.position = at;
            flash.color = color;
            flash.range = 8f;
            flash.intensity = 3f;
            Destroy(flash.gameObject, seconds);
        }
    }
}
