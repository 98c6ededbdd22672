/*
 * Each frame poses the sibling WizardAppearance's showcase on unscaled time, so it keeps moving
 * while time is paused, shifted by a per-instance phase.
 */
using UnityEngine;

namespace Torrinex
{
    // The showcase pose reel for preview and main-menu avatars.
    public sealed class WizardPreviewIdle : MonoBehaviour
    {
        WizardAppearance appearance;
        float offset = -1f;

        void Update()
        {
            // -1 marks the phase as unset; it is computed once from the instance id and scaled by
            // 10.
            if (offset < 0f) offset = ReferenceWardrobe.CosmeticPhase(GetInstanceID()) * 10f;
            Sample(Time.unscaledTime + offset);
        }

        public void Sample(float t)
        {
            if (appearance == null) appearance = GetComponent<WizardAppearance>();
            appearance?.PoseShowcase(t);
        }
    }
}
