using UnityEngine;

namespace Torrinex
{
    /// The tethers between the casters' hands and the ember: how long each one is, bounded by the
    /// swing radius and the reel's shortest.
    public class EmberTethers : MonoBehaviour
    {
        public Ember ember;

        public float RadiusOf(WizardMotor wizard)
        {
            if (ember == null || wizard == null || ember.tuning == null) return 0f;
            SyriNorer caster = ember.CasterOf(wizard);
            if (caster == null || !caster.Pulling && !caster.Held) return 0f;
            float distance = Vector3.Distance(ember.Body.position, wizard.ForceAnchor);
            return Mathf.Clamp(distance, ember.tuning.reelMinRadius, ember.tuning.maximumSwingRadius);
        }
    }
}
