using UnityEngine;

namespace Torrinex
{
    /// The court's air: slow golden motes drifting over the play area (replays capture them too).
    public class CourtAtmosphere : MonoBehaviour
    {
        public ParticleSystem Motes { get; private set; }

        void Awake()
        {
            var host = new GameObject("Court motes");
            host.transform.SetParent(transform, false);
            host.transform.position = TrialChamber.Origin + new Vector3(0f, 4f, 4f);
            Motes = host.AddComponent<ParticleSystem>();
            var main = Motes.main;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = 8f;
            main.startSpeed = 0.15f;
            main.startSize = 0.05f;
            main.startColor = new Color(1f, 0.86f, 0.5f, 0.6f);
            main.maxParticles = 400;
            var emission = Motes.emission;
            emission.rateOverTime = 30f;
            var shape = Motes.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(60f, 8f, 76f);
            Motes.Play();
        }
    }
}
