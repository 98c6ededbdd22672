/*
 * Widens the throat of each readable mesh under a scarf to fit an enlarged head, reshaping a
 * per-filter copy so the shared asset is left alone. Apply walks every child MeshFilter, inactive
 * ones included, and attaches this component to each one it reshapes. That component keeps the
 * original as RestMesh, marks the filter as done and destroys the copy along with itself.
 */
using UnityEngine;

namespace Torrinex
{
    // The collar works with the head's increase rather than being scaled with it:
    // only the opening near the throat is widened, in proportion to that increase,
    // while the rest of the collar stays where it was modelled.
    public sealed class WizardCollarFit : MonoBehaviour
    {
        Mesh fitted;
        public Mesh RestMesh { get; private set; }

        public static void Apply(Transform scarf, float headScale)
        {
            if (scarf == null || headScale == 1f) return;
            foreach (var mesh in scarf.GetComponentsInChildren<MeshFilter>(true))
            {
                // A filter that is already fitted is skipped, so calling Apply again never
                // compounds the widening.
                if (mesh.GetComponent<WizardCollarFit>() != null) continue;
                if (mesh.sharedMesh == null || !mesh.sharedMesh.isReadable) continue;

                var component = mesh.gameObject.AddComponent<WizardCollarFit>();
                component.RestMesh = mesh.sharedMesh;
                component.fitted = Object.Instantiate(mesh.sharedMesh);
                component.fitted.name += "_FittedToScale";

                var vertices = component.fitted.vertices;
                var toScarf = scarf.worldToLocalMatrix * mesh.transform.localToWorldMatrix;
                var fromScarf = toScarf.inverse;
                for (int i = 0; i < vertices.Length; i++)
                {
                    var position = toScarf.MultiplyPoint3x4(vertices[i]);
                    // Vertices at scarf height 0.88 or below keep their width, and those at 1.09
                    // or above get the full widening; with headScale 1.18 that is 1 + 0.18 × 0.45
                    // = 1.081 on x and z.
                    var throat = Mathf.SmoothStep(
                        0f, 1f, Mathf.InverseLerp(0.88f, 1.09f, position.y));
                    var widen = 1f + (headScale - 1f) * 0.45f * throat;
                    position.x *= widen;
                    position.z *= widen;
                    vertices[i] = fromScarf.MultiplyPoint3x4(position);
                }
                component.fitted.vertices = vertices;
                component.fitted.RecalculateNormals();
                component.fitted.RecalculateBounds();
                mesh.sharedMesh = component.fitted;
            }
        }

        void OnDestroy()
        {
            if (fitted != null)
            {
                if (Application.isPlaying) Destroy(fitted);
                else DestroyImmediate(fitted);
            }
        }
    }
}
