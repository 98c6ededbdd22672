/*
 * Frees the objects listed in owned when this component is destroyed, skipping null entries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    public sealed class ArtStudyAssets : MonoBehaviour
    {
        public readonly List<UnityEngine.Object> owned = new();

        private void OnDestroy()
        {
            foreach (var asset in owned)
            {
                if (asset == null) continue;
                // Destroy is deferred and only valid in play mode, so edit mode uses
                // DestroyImmediate.
                if (Application.isPlaying) Destroy(asset);
                else DestroyImmediate(asset);
            }
        }
    }
}
