using UnityEngine;

namespace Torrinex
{
    // Gives each eyelid surface its own copy of its mesh, reshaped in place for
    // effort, joy, glare and blinking.
    public sealed class WizardEyeShape : MonoBehaviour
    {
        Mesh mesh;
        Vector3[] rest, normals, vertices, posedNormals;
        /// <summary>
        /// Clamped inputs lie in 0..1, so this start value makes the first Sample always reshape.
        /// </summary>
        Vector4 last = new(-1f, -1f, -1f, -1f);

        public void Initialize()
        {
            // Sample calls this every time, so it must make its copy only once.
            if (mesh != null) return;
            var filter = GetComponent<MeshFilter>();
            mesh = Object.Instantiate(filter.sharedMesh);
            mesh.name = "Expressive eyelid surface";
            mesh.MarkDynamic();
            rest = mesh.vertices;
            normals = mesh.normals;
            vertices = new Vector3[rest.Length];
            posedNormals = new Vector3[rest.Length];
            filter.sharedMesh = mesh;
        }

        // Effort, joy and glare each widen the eye and lower its height, and a blink
        // closes it down to a thin line.
        public void Sample(float effort, float joy, float glare, float blink)
        {
            Initialize();
            var input = new Vector4(Mathf.Clamp01(effort), Mathf.Clamp01(joy),
                Mathf.Clamp01(glare), Mathf.Clamp01(blink));
            // Changes too small to see skip the whole vertex and normal upload.
            if ((input - last).sqrMagnitude < 1e-6f) return;
            last = input;

            const float narrow = 0.2f, open = 0.6f, wide = 1.1f;
            // For example, full joy alone gives width 2.1.
            var width = 1f + narrow * input.x + open * input.z + wide * input.y;
            // The floor keeps the division by height in the normals away from zero: full effort,
            // glare, joy and blink together give about 0.0017 and are clamped up to 0.035.
            var height = Mathf.Max(0.035f,
                (1f - 0.38f * input.x) * Mathf.Lerp(1f, 0.23f, input.z)
                * Mathf.Lerp(1f, 0.17f, input.y) * Mathf.Lerp(1f, 0.07f, input.w));
            var brow = 0.29f * input.y + 0.055f * input.z;
            // A relaxed smile rests the eyes above their own neutral gaze, and the
            // glare angles the gaze down.
            var height_Offset = 0.04f * input.y - 0.11f * input.z;

            // Every pass starts from the rest arrays, so poses never build up.
            for (int i = 0; i < rest.Length; i++)
            {
                var r = rest[i];
                var n = normals[i];
                // Width and height scale apart, unlike scaling the whole mesh. The
                // brow lifts most at the middle of the lid and less towards the corners.
                vertices[i] = new Vector3(r.x * width,
                    r.y * height + brow * (1f - 4f * r.x * r.x) + height_Offset, r.z);

                // The normal is mapped by the inverse transpose of the deformation,
                // including the slope the brow adds.
                posedNormals[i] = new Vector3(
                    (n.x + 8f * brow * r.x * n.y / height) / width, n.y / height, n.z)
                    .normalized;
            }

            mesh.vertices = vertices;
            // Normals are set directly, not recalculated, so the authored smoothing is kept.
            mesh.normals = posedNormals;
            mesh.RecalculateBounds();
        }

        void OnDestroy()
        {
            if (mesh != null)
            {
                if (Application.isPlaying) Destroy(mesh);
                else DestroyImmediate(mesh);
            }
        }
    }
}
