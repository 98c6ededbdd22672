using UnityEngine;

namespace Torrinex
{
    // Declared here only so the world can give each wizard one; the figure and its wardrobe
    // belong to the wardrobe work, which extends this partial.
    public partial class WizardAppearance : MonoBehaviour
    {
    }
}
