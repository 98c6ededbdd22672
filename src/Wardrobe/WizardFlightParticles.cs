using System;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// The flight trail: motes streaming from the wizard's body while it flies, styled by the worn magic
    /// cosmetic (a collection trail package, a vetted particle prefab, or the trail mesh in the item's colour).
    /// Previews stream all the time; a live wizard streams while airborne.
    /// </summary>
    public sealed class WizardFlightParticles : MonoBehaviour
    {
        /// <summary>True on preview figures, which have no motor.</summary>
        public bool preview;
        /// <summary>The body a preview's trail follows.</summary>
        public Transform previewBody;
        /// <summary>The material the default trail copies.</summary>
        public Material sourceMaterial;
        /// <summary>The trail's root particle system; its children are the further emitters.</summary>
        public ParticleSystem Motes { get; private set; }
        /// <summary>Catalog id of the worn trail, or null for the plain motes.</summary>
        public string CosmeticId { get; private set; }

        private Oddment cosmetic;
        private bool built;

        /// <summary>A prefab may stand as a trail only when it is particles and nothing else that acts.</summary>
        public static bool SafeEffect(GameObject prefab)
        {
            if (prefab == null || prefab.GetComponent<ParticleSystem>() == null) return false;
            if (prefab.GetComponentsInChildren<ParticleSystem>(true).Length > 16) return false;
            foreach (var component in prefab.GetComponentsInChildren<Component>(true))
                if (component is Collider || component is Rigidbody || component is AudioSource || component is Light ||
                    component is MonoBehaviour)
                    return false;
            return true;
        }

        /// <summary>Wears a trail cosmetic (null for the plain motes).</summary>
        public void SetCosmetic(Oddment item)
        {
            if (built && Motes != null && (item?.id ?? string.Empty) == (CosmeticId ?? string.Empty)) return;
            cosmetic = item;
            CosmeticId = item?.id;
            if (Motes != null) Destroy(Motes.gameObject);
            Motes = null;
            built = false;
            if (isActiveAndEnabled) Build();
        }

        private Transform Body()
        {
            if (previewBody != null) return previewBody;
            var appearance = GetComponent<WizardAppearance>();
            return appearance != null && appearance.VisualBody != null ? appearance.VisualBody : transform;
        }

        private void Build()
        {
            built = true;
            var body = Body();
            GameObject effect = null;
            try
            {
                if (cosmetic?.slot == CollectionAsset.Trail && CollectionAsset.Renders(cosmetic)) effect = CollectionAsset.Build(cosmetic, body, null);
            }
            catch (Exception error) { Debug.LogWarning("Trail asset failed: " + error.Message); }
            if (effect == null && !string.IsNullOrEmpty(cosmetic?.prefab))
            {
                var prefab = Resources.Load<GameObject>(cosmetic.prefab);
                if (SafeEffect(prefab)) effect = Instantiate(prefab, body, false);
            }
            Motes = effect != null ? effect.GetComponent<ParticleSystem>() : null;
            if (Motes == null)
            {
                if (effect != null) Destroy(effect);
                Motes = Plain(body);
            }
            Motes.transform.localPosition += new Vector3(0f, 0.7f, -0.25f);
            Motes.Play(true);
        }

        /// <summary>The default motes: the item's trail mesh in its colour, left behind in world space.</summary>
        private ParticleSystem Plain(Transform body)
        {
            var go = new GameObject("FlightMotes");
            go.transform.SetParent(body, false);
            var motes = go.AddComponent<ParticleSystem>();
            motes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = motes.main;
            main.playOnAwake = false; main.loop = true; main.maxParticles = 48;
            main.startLifetime = 0.6f; main.startSize = 0.12f; main.startSpeed = 0.1f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = motes.emission;
            emission.rateOverTime = 24f;
            var shape = motes.shape;
            shape.enabled = false;
            Color color = new Color(.65f, .8f, 1f);
            if (cosmetic != null) ColorUtility.TryParseHtmlString("#" + cosmetic.color, out color);
            main.startColor = color;
            var mesh = FlightTrailArt.Mesh(cosmetic?.recipe);
            go.AddComponent<GeneratedMeshCleanup>().mesh = mesh;
            var material = sourceMaterial != null ? new Material(sourceMaterial) : new Material(Resources.Load<Shader>("Visuals/Additive Glow"));
            material.SetColor("_Color", color);
            go.AddComponent<OddmentMaterials>().materials.Add(material);
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Mesh;
            renderer.mesh = mesh;
            renderer.sharedMaterial = material;
            return motes;
        }

        private void OnEnable()
        {
            if (!built) Build();
            else if (Motes != null) Motes.Play(true);
        }

        private void OnDisable()
        {
            if (Motes != null) Motes.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        /// <summary>A live wizard's trail streams while it is airborne.</summary>
        private void Update()
        {
            if (preview || Motes == null) return;
            var motor = GetComponent<WizardMotor>();
            bool flying = motor != null && !motor.OnSolidGround && motor.Velocity.sqrMagnitude > 4f;
            if (flying && !Motes.isEmitting) Motes.Play(true);
            else if (!flying && Motes.isEmitting) Motes.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        private void OnDestroy()
        {
            if (Motes != null) Destroy(Motes.gameObject);
        }
    }
}
