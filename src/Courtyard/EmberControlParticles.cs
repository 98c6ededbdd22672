using UnityEngine;
using UnityEngine.Rendering;

namespace Torrinex
{
    /// The ember's own art: the name its visual child goes by.
    public static class EmberArt
    {
        public const string ChildName = "Ember art";
    }

    /// <summary>
    /// The ember's control visuals: shard motes shed from the ember and left behind in world space (more the harder
    /// it is pulled, and a flurry when it is braked), the line that ties the primary caster's hands to it, and the
    /// arrow of where a release would send it while it is held.
    /// The shard is also the plain mesh of the hall's dust, the hearth's sparks and the trails.
    /// </summary>
    public sealed class EmberControlParticles : MonoBehaviour
    {
        public Ember ember;
        /// <summary>The sparks' particle system (replays record and replay it).</summary>
        public ParticleSystem Motes { get; private set; }
        /// <summary>The line from the caster's hands to the ember.</summary>
        public LineRenderer Connection { get; private set; }
        /// <summary>The arrow from the ember along where a throw would go.</summary>
        public LineRenderer ReleaseArrow { get; private set; }
        public const float ArrowLength = 2.2f;

        private Mesh shard;
        private Material material;

        /// <summary>A small elongated octahedron, pointed along z.</summary>
        public static Mesh CreateShard()
        {
            var mesh = new Mesh { name = "Shard" };
            mesh.vertices = new[]
            {
                new Vector3(0f, 0f, 1f), new Vector3(0.35f, 0f, 0f), new Vector3(0f, 0.35f, 0f),
                new Vector3(-0.35f, 0f, 0f), new Vector3(0f, -0.35f, 0f), new Vector3(0f, 0f, -0.6f)
            };
            mesh.triangles = new[]
            {
                0, 1, 2, 0, 2, 3, 0, 3, 4, 0, 4, 1,
                5, 2, 1, 5, 3, 2, 5, 4, 3, 5, 1, 4
            };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private void Awake()
        {
            if (ember == null) ember = GetComponent<Ember>();
            var go = new GameObject("Ember control sparks");
            go.transform.SetParent(transform, false);
            Motes = go.AddComponent<ParticleSystem>();
            Motes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = Motes.main;
            main.playOnAwake = false; main.loop = true; main.maxParticles = 300;
            main.startLifetime = 0.6f; main.startSize = 0.06f; main.startSpeed = 1.2f;
            main.startColor = CourtFlourishes.Honey;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = Motes.emission;
            emission.rateOverTime = 0f;
            var shape = Motes.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.3f;
            shard = CreateShard();
            material = new Material(Resources.Load<Shader>("Visuals/Additive Glow"));
            material.SetColor("_Color", CourtFlourishes.Honey);
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                renderer.renderMode = ParticleSystemRenderMode.Mesh;
                renderer.mesh = shard;
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
            }
            Motes.Play();
            Connection = Line("Ember connection", 0.05f, 0.02f);
            ReleaseArrow = Line("Ember release arrow", 0.09f, 0f);
        }

        private LineRenderer Line(string name, float start, float end)
        {
            var line = new GameObject(name).AddComponent<LineRenderer>();
            line.transform.SetParent(transform, false);
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.widthCurve = AnimationCurve.Linear(0f, start, 1f, end);
            line.widthMultiplier = 1f;
            line.sharedMaterial = material;
            Color honey = CourtFlourishes.Honey;
            line.startColor = new Color(honey.r, honey.g, honey.b, 0.9f);
            line.endColor = new Color(honey.r, honey.g, honey.b, 0.2f);
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.enabled = false;
            return line;
        }

        private void Update()
        {
            if (ember == null || ember.world == null) return;
            float pull = 0f;
            foreach (WizardMotor w in ember.world.Wizards)
            {
                SyriNorer c = w != null ? ember.CasterOf(w) : null;
                if (c != null && (c.Pulling || c.Held)) pull += 1f;
            }
            var emission = Motes.emission;
            emission.rateOverTime = 18f * Mathf.Min(pull, 2f) + (ember.Braking ? 40f : 0f);

            WizardMotor caster = ember.wizard;
            SyriNorer own = caster != null ? ember.CasterOf(caster) : null;
            Vector3 at = ember.Body.position;
            Connection.enabled = own != null && (own.Pulling || own.Held);
            if (Connection.enabled) { Connection.SetPosition(0, caster.ForceAnchor); Connection.SetPosition(1, at); }
            ReleaseArrow.enabled = own != null && own.Held;
            if (ReleaseArrow.enabled)
            {
                Vector3 throwAt = ember.ReleasePreview;
                ReleaseArrow.SetPosition(0, at);
                ReleaseArrow.SetPosition(1, at + throwAt.normalized * Mathf.Min(ArrowLength, throwAt.magnitude * 0.15f));
            }
        }

        private void OnDestroy()
        {
            if (Motes != null) Destroy(Motes.gameObject);
            if (Connection != null) Destroy(Connection.gameObject);
            if (ReleaseArrow != null) Destroy(ReleaseArrow.gameObject);
            if (shard != null) Destroy(shard);
            if (material != null) Destroy(material);
        }
    }
}
