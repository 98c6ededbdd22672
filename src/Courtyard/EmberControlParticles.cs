using UnityEngine;

namespace Torrinex
{
    /// The ember's own art: the name its visual child goes by.
    public static class EmberArt
    {
        public const string ChildName = "Ember art";
    }

    /// Sparks shed by the ember while it is being cast on: more the harder it is pulled, and a
    /// flurry when it is braked. Rendered as small shards (CreateShard, shared with other effects).
    /// Also the connection line from the primary caster's hand while casting, and the release
    /// arrow (where a throw would go) while it is held.
    public sealed class EmberControlParticles : MonoBehaviour
    {
        public Ember ember;
        public ParticleSystem Motes { get; private set; }
        public LineRenderer Connection { get; private set; }
        public LineRenderer ReleaseArrow { get; private set; }

        LineRenderer Line(string name, float width)
        {
            var line = new GameObject(name).AddComponent<LineRenderer>();
            line.transform.SetParent(transform, false);
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.widthMultiplier = width;
            line.startColor = line.endColor = CourtFlourishes.Honey;
            line.enabled = false;
            return line;
        }

        void Awake()
        {
            var host = new GameObject("Ember control sparks");
            host.transform.SetParent(transform, false);
            Motes = host.AddComponent<ParticleSystem>();
            var main = Motes.main;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = 0.6f;
            main.startSpeed = 1.2f;
            main.startSize = 0.06f;
            main.startColor = CourtFlourishes.Honey;
            main.maxParticles = 300;
            var emission = Motes.emission;
            emission.rateOverTime = 0f;
            var renderer = host.GetComponent<ParticleSystemRenderer>();
            if (renderer != null) { renderer.renderMode = ParticleSystemRenderMode.Mesh; renderer.mesh = CreateShard(); }
            Motes.Play();
            Connection = Line("Ember connection", 0.04f);
            ReleaseArrow = Line("Ember release arrow", 0.06f);
        }

        void Update()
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
                ReleaseArrow.SetPosition(1, at + throwAt.normalized * Mathf.Min(4f, throwAt.magnitude * 0.15f));
            }
        }

        // A small four-faced shard.
        public static Mesh CreateShard()
        {
            var mesh = new Mesh { name = "Ember shard" };
            mesh.vertices = new[]
            {
                new Vector3(0f, 0.5f, 0f), new Vector3(-0.3f, -0.25f, 0.2f), new Vector3(0.3f, -0.25f, 0.2f), new Vector3(0f, -0.2f, -0.35f)
            };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 3, 1, 1, 3, 2 };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
