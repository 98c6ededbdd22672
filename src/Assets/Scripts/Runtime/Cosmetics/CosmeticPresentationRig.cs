/*
 * Lazily creates and caches one child transform per cosmetic region under this object, so every
 * later request for the same region returns the same child.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    public sealed class CosmeticPresentationRig : MonoBehaviour
    {
        public enum Region
        {
            Body = 0,
            Head = 1,
            Headwear = 2,
            Neckwear = 3,
            Footwear = 4,
            Effect = 5,
        }

        private readonly Dictionary<Region, Transform> regions = new();

        public Transform RegionRoot(Region region)
        {
            if (!regions.TryGetValue(region, out var root))
            {
                // The child is named after the enum value, and false for worldPositionStays keeps
                // its local pose relative to this transform.
                root = new GameObject(region.ToString()).transform;
                root.SetParent(transform, false);
                regions.Add(region, root);
            }
            return root;
        }
    }
}
