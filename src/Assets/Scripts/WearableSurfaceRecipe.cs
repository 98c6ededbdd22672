/*
 * Stores up to 32 capsules, each placed relative to an anchor under this object, and checks that
 * they form an envelope for the object's visible rest meshes. In play mode only the stored numbers
 * are range-checked; otherwise Validate also works in this object's space. It samples every
 * qualifying rest mesh and requires each sample to lie within tolerance of some capsule, then
 * samples each capsule's outer surface and requires each exposed point to lie within tolerance of
 * a rest surface. Any failure throws an InvalidOperationException naming the object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    // Capsule envelope that must enclose the rest surfaces beneath this object.
    public sealed class WearableSurfaceRecipe : MonoBehaviour
    {
        /// <summary>
        /// Allowed gap in both checks: a mesh point may lie this far outside the capsules, and an
        /// exposed capsule point this far from the mesh.
        /// </summary>
        private const float SurfaceTolerance = 0.012f;
        private const float ContactSampleSpacing = 0.02f;
        /// <summary>
        /// One budget for mesh samples and a separate count of the same size for capsule-surface
        /// samples.
        /// </summary>
        private const int MaximumSurfaceSamples = 262144;
    
        [Serializable]
        public struct Capsule
        {
            public Transform anchor;
            public Vector3 a, b;
            public float radius;
        }
    
        public int version = 1;
        public Capsule[] capsules = Array.Empty<Capsule>();

        public void ValidateForUse()
        {
            if (Application.isPlaying) ValidateData();
            else Validate();
        }

        public void ValidateData()
        {
            // Only version 1 with between 1 and 32 capsules is accepted.
            if (version != 1 || capsules == null || capsules.Length == 0 || capsules.Length > 32)
                throw new InvalidOperationException(WearableUiText.SurfaceRecipeUnsupported + name);
            // Each anchor must sit under this object, endpoints must be finite and within 3 units
            // of the anchor's origin, and the radius must be between 0.002 and 0.8.
            foreach (var shape in capsules)
                if (shape.anchor == null || !shape.anchor.IsChildOf(transform) ||
                    !Finite(shape.a) || !Finite(shape.b) ||
                    shape.a.magnitude > 3f || shape.b.magnitude > 3f ||
                    !float.IsFinite(shape.radius) || shape.radius < 0.002f || shape.radius > 0.8f)
                    throw new InvalidOperationException(WearableUiText.SurfaceRecipeGeometryInvalid + name);
        }

        public void Validate()
        {
            using var _ = Hitches.Measure(WearableUiText.SurfaceRecipeValidationScope);
            ValidateData();
            var local = new (Vector3 a, Vector3 b, float radius)[capsules.Length];
            for (var i = 0; i < capsules.Length; i++)
            {
                var toRecipe = WearableFitPose.RelativeMatrix(capsules[i].anchor, transform);
                var a = toRecipe.MultiplyPoint3x4(capsules[i].a);
                var b = toRecipe.MultiplyPoint3x4(capsules[i].b);
                // The radius grows by the anchor-to-recipe stretch so the capsule still covers
                // after the transform.
                local[i] = (a, b, capsules[i].radius * WearableSurfaces.MaximumStretch(toRecipe));
            }
            var surfaceSample = new List<Vector3>();
            var surfaces = new List<WearableMeshDistance>();
            var surfaceSamples = 0;
            foreach (var filter in GetComponentsInChildren<MeshFilter>())
            {
                // Skips meshes with no enabled renderer and meshes that belong to the other listed
                // wearable components.
                if (filter.GetComponent<Renderer>()?.enabled != true ||
                    filter.GetComponentInParent<WearableRecipe>() != null ||
                    filter.GetComponentInParent<WearableContactDecoration>() != null ||
                    filter.GetComponentInParent<WearableCurveItem>() != null ||
                    filter.GetComponentInParent<CosmeticPoseLimb>() != null) continue;
                if (filter.sharedMesh == null || !filter.sharedMesh.isReadable)
                    throw new InvalidOperationException(WearableUiText.RestSurfaceNotReadable + filter.name);
                var mesh = WearableFitPose.RestMesh(filter);
                var toRecipe = WearableFitPose.RelativeMatrix(filter.transform, transform);
                surfaceSample.Clear();
                // Passes only the remaining budget, so the total across all meshes stays under the
                // cap.
                if (!WearableBodyShell.Sample(mesh, toRecipe, surfaceSample,
                    MaximumSurfaceSamples - surfaceSamples))
                    throw new InvalidOperationException(WearableUiText.SurfaceSampleCountInvalid + name);
                surfaceSamples += surfaceSample.Count;
                foreach (var p in surfaceSample)
                {
                    // Signed gap to the nearest capsule surface, negative inside; a point 0.05
                    // from a segment of radius 0.04 gives 0.01 and passes.
                    var covered = float.PositiveInfinity;
                    foreach (var region in local)
                        covered = Mathf.Min(covered,
                            WearableBodyShell.DistanceToSegment(p, region.a, region.b) - region.radius);
                    if (covered > SurfaceTolerance)
                        throw new InvalidOperationException(WearableUiText.SurfaceGarmentOutside + filter.name);
                }
                var vertices = mesh.vertices;
                // Puts vertices in recipe space so distance queries share the capsules' space.
                for (var i = 0; i < vertices.Length; i++) vertices[i] = toRecipe.MultiplyPoint3x4(vertices[i]);
                surfaces.Add(new(vertices, mesh.triangles, WearableMeshDistance.Surface.TwoSidedSheet));
            }
            if (surfaces.Count == 0)
                throw new InvalidOperationException(WearableUiText.RestSurfaceEmpty + name);

            var contactSamples = 0;
            for (var g = 0; g < local.Length; g++)
            {
                var (a, b, radius) = local[g];
                var axis = b - a;
                var length = axis.magnitude;
                var frame = length > 1e-6f
                    ? Quaternion.FromToRotation(Vector3.up, axis / length)
                    : Quaternion.identity;
                // E.g. radius 0.05 gives 16 circles, 4 cap stacks, and 15 body rows for length
                // 0.3; minimums keep tiny capsules sampled.
                var capCircles = Mathf.Max(8, Mathf.CeilToInt(2f * Mathf.PI * radius / ContactSampleSpacing));
                var capStacks = Mathf.Max(2, Mathf.CeilToInt(0.5f * Mathf.PI * radius / ContactSampleSpacing));
                var bodyRows = Mathf.Max(1, Mathf.CeilToInt(length / ContactSampleSpacing));

                void Check(Vector3 p)
                {
                    if (++contactSamples > MaximumSurfaceSamples)
                        throw new InvalidOperationException(WearableUiText.SurfaceSampleCountExceeded + name);
                    // A point more than 1e-5 inside another capsule is not on the envelope's
                    // outside and is not checked.
                    for (var other = 0; other < local.Length; other++)
                        if (other != g && WearableBodyShell.DistanceToSegment(p,
                            local[other].a, local[other].b) < local[other].radius - 1e-5f) return;
                    var rest = float.PositiveInfinity;
                    foreach (var s in surfaces)
                    {
                        // A surface whose bounds are farther than the best distance so far cannot
                        // improve it.
                        if (s.Bounds.SqrDistance(p) > rest * rest) continue;
                        rest = Mathf.Min(rest, s.Sample(p, -1).distance);
                    }
                    if (rest <= SurfaceTolerance) return;
                    throw new InvalidOperationException(WearableUiText.SurfaceCapsuleLeaks
                        + rest.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)
                        + " " + name + " " + g + " "
                        + p.ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
                }

                // The two pole points, each one radius beyond its end along the axis.
                Check(a - frame * Vector3.up * radius);
                Check(b + frame * Vector3.up * radius);
                for (var j = 0; j < capCircles; j++)
                {
                    var c = 2f * Mathf.PI * j / capCircles;
                    var radial = new Vector3(Mathf.Cos(c), 0f, Mathf.Sin(c));
                    for (var i = 0; i <= bodyRows; i++)
                        Check(Vector3.Lerp(a, b, (float)i / bodyRows) + frame * radial * radius);
                    // Starts at 1 because the k = 0 ring is already in the body rows, and the
                    // poles were checked above.
                    for (var k = 1; k < capStacks; k++)
                    {
                        var phi = 0.5f * Mathf.PI * k / capStacks;
                        var outward = radial * Mathf.Cos(phi);
                        var along = Vector3.up * Mathf.Sin(phi);
                        // The cap at a bulges away from b, the cap at b away from a.
                        Check(a + frame * (outward - along) * radius);
                        Check(b + frame * (outward + along) * radius);
                    }
                }
            }
        }

        private static bool Finite(Vector3 p) => float.IsFinite(p.x) && float.IsFinite(p.y) && float.IsFinite(p.z);
    }
}
