using UnityEngine;

namespace Torrinex
{
    /// A well of energy on the court. A wizard who reaches an available well gains its amount of
    /// concentration, and the well goes dry for its respawn time.
    public class EnergyWell : MonoBehaviour
    {
        public Courtyard world;
        public bool big;
        public float amount, respawn;
        float cooldownUntil;
        EnergyWellAtmosphere atmosphere;
        const float ReachRadius = 1.6f;

        public static float OrbHeight(bool big) => big ? 1.1f : 0.6f;

        public bool Available => Time.time >= cooldownUntil;
        public float CooldownRemaining => Mathf.Max(0f, cooldownUntil - Time.time);
        public float Recharge => respawn <= 0f ? 1f : 1f - CooldownRemaining / respawn;
        public void ResetCooldown() { cooldownUntil = 0f; }

        // The network host says whether the well is up and how long until it is.
        public void SetNetworkAvailability(bool available, float remaining) { cooldownUntil = available ? 0f : Time.time + Mathf.Max(0f, remaining); }

        // The plinth, the orb socket and the well's animated life; also used by the replay viewer.
        public static (Renderer glow, Transform crystal) Dress(Transform at, bool major, CourtCraft craft, Material water)
        {
            var (basin, socket) = EnergyWellAppearance.Build(at, major, craft);
            return (basin, socket);
        }

        public void Build(Material water)
        {
            Dress(transform, big, world.Craft, water);
            atmosphere = new EnergyWellAtmosphere(transform, big, world.Craft);
        }

        void Update()
        {
            atmosphere?.Present(Available, CooldownRemaining);
        }

        void FixedUpdate()
        {
            if (world == null || !Available || world.NetworkReplica) return;
            foreach (WizardMotor wizard in world.Wizards)
            {
                if (wizard == null || wizard.Parked || wizard.ember == null) continue;
                Vector3 offset = wizard.transform.position - transform.position;
                offset.y = 0f;
                if (offset.magnitude > ReachRadius * (big ? 1.3f : 1f)) continue;
                if (wizard.ember.EnergyOf(wizard) >= world.tuning.ConcentrationCapacity - 0.001f) continue;
                wizard.ember.GiveEnergy(wizard, amount * world.tuning.ConcentrationCapacity);
                cooldownUntil = Time.time + respawn;
                break;
            }
        }
    }
}
