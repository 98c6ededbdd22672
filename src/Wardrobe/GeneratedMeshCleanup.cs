using UnityEngine;

namespace Torrinex
{
    /// <summary>Owns a mesh generated at run time and destroys it with its object.</summary>
    public sealed class GeneratedMeshCleanup : MonoBehaviour
    {
        public Mesh mesh;

        private void OnDestroy()
        {
            if (mesh == null) return;
            if (Application.isPlaying) Destroy(mesh);
            else DestroyImmediate(mesh);
        }
    }
}
