/*
 * Keeps a set of capsule colliders in step with a source transform that may be scaled or sheared.
 * A frame object follows the source's position and rotation each Sample, so rigid motion moves
 * every collider at once. What is left of the source's world matrix after removing rotation and
 * translation is the deformation; only when it changes does Sample re-place each capsule and
 * resize its collider. Add any number of capsules first, since each Add forces the next Sample to
 * rebuild.
 */
using System;
using System.Collections.Generic;
using MagicaCloth2;
using UnityEngine;

namespace Torrinex
{
    public sealed class WearableSurfaceFrame
    {
        private const float ContactPrecision = 0.0005f;
        private readonly Transform source, frame;
        private readonly List<(WearableSurfaceRecipe.Capsule shape, MagicaCapsuleCollider collider, Transform transform)> entries = new();
        private Matrix4x4 previousDeformation;
        /// <summary>
        /// Only grows as capsules are added, so the change threshold only tightens; the starting
        /// 0.001 also keeps the threshold division finite when no capsule has been added.
        /// </summary>
        private float deformationSpan = 0.001f;
        private bool sampled;
    
        public int GeometryUpdates { get; private set; }
    
        public WearableSurfaceFrame(Transform source, Transform parent)
        {
            this.source = source;
            frame = new GameObject(WearableUiText.SurfaceFrame).transform;
            frame.SetParent(parent, false);
        }
    
        public void Add(WearableSurfaceRecipe.Capsule shape, MagicaCapsuleCollider collider)
        {
            // Sum of the point's absolute coordinates times sqrt(3), plus three radii; e.g.
            // a=(0.1, 0.2, 0) with radius 0.05 gives about 0.67, so the threshold is 0.0005 /
            // 0.67, about 0.00075.
            float Span(Vector3 p) => Mathf.Sqrt(3f) *
                (Mathf.Abs(p.x) + Mathf.Abs(p.y) + Mathf.Abs(p.z)) + 3f * shape.radius;
    
            var shapeTransform = collider.transform;
            // Parented without keeping world pose and at unit scale, so each collider's placement
            // and size come only from Sample.
            shapeTransform.SetParent(frame, false);
            shapeTransform.localScale = Vector3.one;
            entries.Add((shape, collider, shapeTransform));
            sampled = false;
            deformationSpan = Mathf.Max(deformationSpan, Mathf.Max(Span(shape.a), Span(shape.b)));
        }
    
        public void Sample()
        {
            if (source == null) return;
            var world = source.localToWorldMatrix;
            var rotation = source.rotation;
            frame.SetPositionAndRotation(world.GetColumn(3), rotation);
            // With the translation column cleared, R⁻¹·M is the identity for a purely rigid
            // source, leaving only scale and shear.
            world.SetColumn(3, new Vector4(0, 0, 0, 1));
            var deformation = Matrix4x4.Rotate(Quaternion.Inverse(rotation)) * world;
            // Rigid motion leaves the deformation unchanged. The threshold is the
            // contact precision relative to the colliders' span.
            var changed = !sampled;
            var threshold = ContactPrecision / deformationSpan;
            // Stops at the first of the 16 entries that moved more than the threshold.
            for (var i = 0; i < 16 && !changed; i++) changed =
                Mathf.Abs(deformation[i] - previousDeformation[i]) > threshold;
            if (!changed) return;
            previousDeformation = deformation;
            sampled = true;
            GeometryUpdates++;
            // Cloth cannot tunnel through a projected segment. Scale the
            // capsule radius by the deformation's largest stretch.
            var radiusStretch = WearableSurfaces.MaximumStretch(deformation);
            foreach (var (shape, collider, shapeTransform) in entries)
            {
                var projectedA = deformation.MultiplyPoint3x4(shape.a);
                var projectedB = deformation.MultiplyPoint3x4(shape.b);
                var radius = shape.radius * radiusStretch;
                // Midpoint of the projected ends, with local up along the segment; a segment
                // shorter than 0.001 keeps identity rotation.
                shapeTransform.SetLocalPositionAndRotation((projectedA + projectedB) * 0.5f,
                    (projectedB - projectedA).sqrMagnitude > 1e-6f
                        ? Quaternion.FromToRotation(Vector3.up, projectedB - projectedA)
                        : Quaternion.identity);
                // E.g. ends 0.3 apart at radius 0.05 give z = 0.4.
                var size = new Vector3(radius, radius, Vector3.Distance(projectedA, projectedB) + 2f * radius);
                // Skips SetSize and UpdateParameters unless the size moved by more than about
                // 1e-5.
                if ((collider.GetSize() - size).sqrMagnitude > 1e-10f)
                {
                    collider.SetSize(size);
                    collider.UpdateParameters();
                }
            }
        }
    
    }
}
