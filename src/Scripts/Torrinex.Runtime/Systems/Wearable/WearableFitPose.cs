/*
 * Puts the wardrobe's presentation into its rest pose for fitting and restores the earlier pose on
 * Dispose; it also offers two helpers used when hashing and matching a fit. The constructor
 * records each transform's local position, rotation and scale before changing it, so Dispose
 * undoes exactly what was recorded. The head rotation is kept separately and restored through
 * PoseHead. RelativeMatrix composes local TRS values only, so its result depends on the hierarchy
 * between the two transforms and not on anything above their common ancestor.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    // The fit reads the body in its rest pose; disposing restores the pose
    // the body had before.
    public sealed class WearableFitPose : IDisposable
    {
        readonly ReferenceWardrobe wardrobe;
        /// <summary>
        /// Snapshots in the order taken; Dispose replays them in that same order.
        /// </summary>
        readonly List<(Transform transform, Vector3 position, Quaternion rotation, Vector3 scale)> saved =
            new List<(Transform, Vector3, Quaternion, Vector3)>();
        readonly Quaternion headRotation;
        bool disposed;

        public WearableFitPose(ReferenceWardrobe wardrobe)
        {
            this.wardrobe = wardrobe;
            headRotation = wardrobe.HeadRotation;
            foreach (var study in wardrobe.Presentation.GetComponentsInChildren<ArtStudyMotion>())
            {
                Save(study.transform);
                study.RestoreRestPose();
            }
            foreach (var limb in wardrobe.Presentation.GetComponentsInChildren<CosmeticPoseLimb>())
            {
                // Foot limbs and non-articulated limbs are left untouched and not saved. For the
                // rest, the limb, elbow and wrist are saved before Pose moves them.
                if (limb.foot || !limb.Articulated) continue;
                Save(limb.transform);
                Save(limb.Elbow);
                Save(limb.Wrist);
                limb.Pose(Vector3.zero, Quaternion.identity);
            }
            wardrobe.PoseHead(Quaternion.identity);
        }

        void Save(Transform transform)
        {
            saved.Add((transform, transform.localPosition, transform.localRotation, transform.localScale));
        }

        public void Dispose()
        {
            // A second Dispose does nothing.
            if (disposed) return;
            disposed = true;
            foreach (var entry in saved)
            {
                // Skips transforms destroyed since the snapshot, which Unity's overloaded ==
                // reports as null.
                if (entry.transform == null) continue;
                entry.transform.SetLocalPositionAndRotation(entry.position, entry.rotation);
                entry.transform.localScale = entry.scale;
            }
            wardrobe.PoseHead(headRotation);
        }

        // A flight-cloth wind filter drapes a displaced copy of the source
        // mesh; use the source.
        public static Mesh RestMesh(MeshFilter filter)
        {
            var sway = filter.GetComponent<FlightClothWind>();
            return sway != null && sway.RestMesh != null ? sway.RestMesh : filter.sharedMesh;
        }

        // source in frame coordinates, composed through their nearest common
        // ancestor.
        public static Matrix4x4 RelativeMatrix(Transform source, Transform frame)
        {
            // Each transform counts itself, so a root has depth 1.
            static int Depth(Transform t) { int n = 0; while (t != null) { n++; t = t.parent; } return n; }
            var common = source;
            // Reads common at call time, after the loops below have moved it to the shared
            // ancestor.
            Matrix4x4 ToCommon(Transform child)
            {
                var m = Matrix4x4.identity;
                for (var t = child; t != common; t = t.parent)
                    m = Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale) * m;
                return m;
            }
            var a = frame;
            int da = Depth(common), db = Depth(a);
            // Both chains are raised to equal depth, then walked up together until they meet. With
            // no shared ancestor both reach null, and ToCommon composes all the way to each root.
            // If source is a direct child of frame, common ends at frame, ToCommon(frame) is
            // identity, and the result is source's own local TRS.
            while (da > db) { common = common.parent; da--; }
            while (db > da) { a = a.parent; db--; }
            while (common != a) { common = common.parent; a = a.parent; }
            return ToCommon(frame).inverse * ToCommon(source);
        }
    }
}
