using System.Linq;
using UnityEngine;

namespace Torrinex
{
    // The court's declared garment dress, applied identically to host and joiner: the rig owns
    // the placement recipe, so the wire needs no new field and no stale peer has to understand
    // one. Fitted to the generated male head; residual width on a female scale is slight and
    // reviewed rather than re-measured.
    public static class StandardScarf
    {
        /// <summary>
        /// Dresses extraCape and customScarf under root. Throws if either is missing. Does nothing
        /// if any recipe already exists, so repeat calls change nothing.
        /// </summary>
        public static void Declare(Transform root, float headScale)
        {
            // The body-side lift is pure aerodynamics: the section-1 ribbon floats off the
            // active-dress torso with its bank pilot steering against that misstated radius,
            // while the survey motion scales at the segment's own section.
            Vector3 On(float y, float radius)
            {
                // Depth at x 0.19 on a circle whose squared radius is scaled by 1.07, plus 0.045
                // clearance. For r .350: sqrt(.131075 - .0361) = .308, giving .353. A radius below
                // about .184 gives NaN.
                var side = Mathf.Sqrt(radius * radius * 1.07f - 0.19f * 0.19f);
                return new Vector3(0.19f, y, side + 0.045f);
            }
            Vector3 Grown(Vector3 p)
            {
                // Widening is 0 below y 0.88 and full above 1.09. At full, headScale 1.2 scales x
                // and z by 1 + .2 * .45 = 1.09.
                var t = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.88f, 1.09f, p.y));
                var widen = 1 + (headScale - 1) * 0.45f * t;
                p.x *= widen; p.z *= widen;
                return p;
            }
            void Declare(Transform part, Vector3[] path, float radius, int supportedRows = 1)
            {
                if (part == null) throw new System.InvalidOperationException(
                    "[nn(3emc0o||xpjms}hm470/Nn+))/fDag78`ikel/ag78stimpm})}hM4<+))/fSag78tied<");
                var recipe = part.gameObject.AddComponent<WearableRecipe>();
                recipe.attachmentOnly = true;
                // Woven from combed filament is what the reference wool actually is:
                // isotropic far-field scatter instead of a sheen sheet.
                recipe.material = WearablePart.StrandMaterial.Woven;
                recipe.radius = radius;
                recipe.contactPadding = .02f;
                recipe.ribbonSupportedRows = supportedRows;
                recipe.fallbackMotion = part.GetComponentsInChildren<Behaviour>()
                    .Where(m => m is OddmentMotion || m is ArtStudyMotion
                                || m is CosmeticSecondaryMotion).ToArray();
                // Path points are widened first and then mapped through RelativeMatrix.
                recipe.path = path.Select(p =>
                    WearableFitPose.RelativeMatrix(root, part).MultiplyPoint3x4(Grown(p))).ToArray();
                var filament = part.gameObject.AddComponent<WearablePart>();
                filament.motion = WearablePart.Motion.Flexible;
                // One section radius per path point, all equal.
                filament.sectionRadii = Enumerable.Repeat(radius, path.Length).ToArray();
                recipe.Validate();
            }
            // Includes inactive children, so a disabled recipe still counts as already dressed.
            if (root.GetComponentInChildren<WearableRecipe>(true) != null) return;
            // Torso-area emitters: exit on the travel side, join down the chest. The path's
            // second segment is the bank pilot seam; its survey cable corroborates the same
            // compact section rather than inventing a separate radius.
            Declare(root.Find("extraCape"), new[]
            {
                new Vector3(.19f, 1.135f, 0.235f), On(1.035f, .350f), On(.87f, .405f),
                On(.745f, .434f), On(.745f, .434f) + Vector3.down * 0.075f,
            }, .110f, 2);
            // A determined stem to the lace, then the unfurling cloak length. The ribbon's
            // bank embodiment is restricted to the stem/lace support rows; the cloak between
            // them falls through to the tube's surviving terminal evidence and forward basis.
            var emitter = root.Find("customScarf");
            Declare(emitter, new[]
            {
                new Vector3(.16f, 1.14f, -.275f), new Vector3(.32f, 1.05f, -.345f),
                new Vector3(.39f, .89f, -.335f), new Vector3(.38f, .74f, -.285f),
            }, .115f, 2);
        }
    }
}
