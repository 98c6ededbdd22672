#nullable enable
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// The runtime draping section and its direct radial support.
    /// </summary>
    public static class WearableCageSection
    {
        public const float HalfWidth = .01f; // 20 mm sheet

        /// <summary>
        /// This is the root-sum-square with HalfWidth (0.01² = .0001): radius 0 gives 0.01, and
        /// 0.03 gives about 0.0316.
        /// </summary>
        public static float ParticleRadius(float sectionRadius)
            => Mathf.Sqrt(sectionRadius * sectionRadius + .0001f);

        // The particle centre radius of a section plus the sheet's half width.
        public static float SupportRadius(float sectionRadius)
            => ParticleRadius(sectionRadius) + HalfWidth;
    }
}
