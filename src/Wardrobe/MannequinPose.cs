using System.Linq;
using UnityEngine;

namespace Torrinex
{
    /// <summary>A wardrobe mannequin: dresses the figure below it in a profile's saved look.</summary>
    public sealed class MannequinPose : MonoBehaviour
    {
        /// <summary>Shows the profile's equipped items (those the current store knows) on the figure.</summary>
        public void ApplyProfile(OddmentProfile profile)
        {
            var wardrobe = GetComponentInChildren<WizardAppearance>()?.Wardrobe;
            if (wardrobe == null || profile?.equipped == null) return;
            var store = OddmentStore.Current;
            wardrobe.SetLook(WardrobeSets.Resolve(profile.equipped.Select(store.Find).Where(i => i != null)));
        }
    }
}
