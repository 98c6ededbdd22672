using UnityEngine;
using UnityEngine.Rendering;

namespace Torrinex
{
    /// <summary>
    /// The ember's control visuals while a wizard holds it: shard motes shed from the ember and left behind in
    /// world space, the line that ties the holder's hands to it, and the arrow of where a release would send it.
    /// The shard is also the plain mesh of the hall's dust, the hearth's sparks and the trails.
    /// </summary>
    public sealed class EmberControlParticles : MonoBehaviour
    {
        /// <summary>The sparks' particle system (replays record and replay it).</summary>
        public ParticleSystem Motes { get; private set; }
        /// <summary>The line from the holder's hands to the ember.</summary>
        public LineRenderer Connection { get; private set; }
        /// <summary>The arrow from the ember along the holder's aim.</summary>
        public LineRenderer ReleaseArrow { get; private set; }
        public const float ArrowLength = 2.2f;

        private Ember ember;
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
            ember = GetComponent<Ember>();
            var go = new GameObject("ControlSparks");
            go.transform.SetParent(transform, false);
            Motes = go.AddComponent<ParticleSystem>();
            Motes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = Motes.main;
            main.playOnAwake = false; main.loop = true; main.maxParticles = 64;
            main.startLifetime = 0.45f; main.startSize = 0.08f; main.startSpeed = 0.6f;
            main.startColor = new Color(1f, 0.7f, 0.3f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = Motes.emission;
            emission.rateOverTime = 30f;
            var shape = Motes.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.3f;
            shard = CreateShard();
            material = new Material(Resources.Load<Shader>("Visuals/Additive Glow"));
            material.SetColor("_Color", main.startColor.color);
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Mesh;
            renderer.mesh = shard;
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            Connection = Line("ControlConnection", 0.05f, 0.02f);
            ReleaseArrow = Line("ReleaseArrow", 0.09f, 0f);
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
            line.startColor = new Color(1f, 0.7f, 0.3f, 0.9f);
            line.endColor = new Color(1f, 0.7f, 0.3f, 0.2f);
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.enabled = false;
            return line;
        }

        /// <summary>Sparks stream while the ember is in someone's hands.</summary>
        private void Update()
        {
            bool held = ember != null && ember.Owner != null && ember.gameObject.activeInHierarchy;
            if (held && !Motes.isEmitting) Motes.Play(true);
            else if (!held && Motes.isEmitting) Motes.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            Connection.enabled = ReleaseArrow.enabled = held;
            if (!held) return;
            Vector3 at = ember.Body.position;
            Connection.SetPosition(0, ember.Owner.ForceAnchor);
            Connection.SetPosition(1, at);
            Vector3 aim = ember.Owner.view != null ? ember.Owner.view.transform.forward : ember.Owner.transform.forward;
            ReleaseArrow.SetPosition(0, at);
            ReleaseArrow.SetPosition(1, at + aim * ArrowLength);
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
