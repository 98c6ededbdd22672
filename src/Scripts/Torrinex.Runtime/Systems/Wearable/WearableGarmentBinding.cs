/*
 * Holds a serialised skinning plan for a curve-built garment and the checks around it. Stamp and
 * StampWearer hash the source curve asset and the wearer's body into lowercase hex SHA-256
 * strings. Validate checks the stored plan's internal contract and throws on the first failure.
 * Matches reports, without throwing, whether the plan still fits a given asset, wardrobe, item and
 * fitted path, and Apply hooks pins and surfaces to live transforms. Bone references are resolved
 * the same way throughout: a non-negative curveBone picks an item curve joint, otherwise
 * wearerPath is looked up under the wardrobe presentation.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;

namespace Torrinex
{
    // A reproducible skinning plan: bone references are either rig skeleton
    // bones or garment curve joints.
    public sealed class WearableGarmentBinding : ScriptableObject
    {
        [Serializable]
        public sealed class Bone
        {
            /// <summary>
            /// A negative curveBone marks a wearer bone found by wearerPath, with restToItem
            /// holding that bone's expected matrix relative to the item. A non-negative one indexes
            /// the item's curve joints and must leave wearerPath empty.
            /// </summary>
            public int curveBone = -1;
            public string wearerPath;
            public Matrix4x4 restToItem;
        }

        [Serializable]
        public sealed class Surface
        {
            public Mesh mesh;
            /// <summary>
            /// One bone per bind pose of the mesh, in the same order.
            /// </summary>
            public Bone[] bones;
        }

        [Serializable]
        public sealed class Pin
        {
            /// <summary>
            /// One pin per fixed station, driven by one to four weighted wearer bones.
            /// </summary>
            public int station;
            public Bone[] bones;
            public float[] weights;
        }

        public int version = 1;
        public WearableCurveAsset source;
        /// <summary>
        /// Hashes recorded at bake time; Matches recomputes both and compares them as strings.
        /// </summary>
        public string sourceStamp;
        public string outfitId;
        public string wearerStamp;
        /// <summary>
        /// Indices into fittedPath that lie inside the source's neck band, each paired with exactly
        /// one pin.
        /// </summary>
        public int[] fixedStations;
        public Vector3[] fittedPath;
        public Surface[] surfaces;
        public Pin[] pins;

        // Hash of the body the garment was fitted against: the enabled
        // rest-pose meshes of the rig and view model, their placement, and for
        // skinned surfaces the bind poses, current bone matrices and weights.
        public static string StampWearer(ReferenceWardrobe wardrobe)
        {
            // Matrices are rounded to 1e-4 before hashing, so placement differences below that do
            // not change the stamp: 0.123456 and 0.12349 both become 1235.
            void Matrix(BinaryWriter writer, Matrix4x4 m)
            {
                for (int k = 0; k < 16; k++) writer.Write(Mathf.RoundToInt(m[k] * 10000f));
            }
            void MeshData(BinaryWriter writer, Mesh mesh, Transform transform)
            {
                writer.Write(mesh.vertexCount);
                foreach (var v in mesh.vertices) { WearableHashWriter.WriteFloatBits(writer, v.x); WearableHashWriter.WriteFloatBits(writer, v.y); WearableHashWriter.WriteFloatBits(writer, v.z); }
                var triangles = mesh.triangles;
                writer.Write(triangles.Length);
                foreach (var t in triangles) writer.Write(t);
                // Placement is the mesh transform relative to the presentation, so moving the
                // whole presentation leaves the stamp unchanged.
                Matrix(writer, WearableFitPose.RelativeMatrix(transform, wardrobe.Presentation));
            }
            using (var memory = new MemoryStream())
            {
                var writer = new BinaryWriter(memory);
                try
                {
                    // Missing roots are skipped rather than failing, so a body without a view
                    // model still gets a stamp.
                    foreach (var root in new[] { "Male_Rig", "Male_Vmodel" })
                    {
                        var presentation = wardrobe.Presentation.Find(root);
                        if (presentation == null) continue;
                        // Hierarchy order decides byte order, so reordering children changes the
                        // stamp even when geometry does not.
                        foreach (var filter in presentation.GetComponentsInChildren<MeshFilter>())
                        {
                            // Meshes without an enabled renderer, or under a contact decoration,
                            // are left out of the body hash.
                            if (filter.GetComponent<Renderer>()?.enabled != true ||
                                filter.GetComponentInParent<WearableContactDecoration>() != null) continue;
                            // The fit is computed against the rest-pose mesh, not
                            // the one wind has draped — see FlightClothWind.
                            MeshData(writer, WearableFitPose.RestMesh(filter), filter.transform);
                        }
                        foreach (var renderer in presentation.GetComponentsInChildren<SkinnedMeshRenderer>())
                        {
                            if (!renderer.enabled || renderer.GetComponentInParent<WearableContactDecoration>() != null) continue;
                            var mesh = renderer.sharedMesh;
                            MeshData(writer, mesh, renderer.transform);
                            // Skinned surfaces also contribute bind poses, current bone placements
                            // and per-vertex weights, so re-rigging or moving a bone changes the
                            // stamp.
                            foreach (var binding in mesh.bindposes) Matrix(writer, binding);
                            foreach (var bone in renderer.bones) Matrix(writer, WearableFitPose.RelativeMatrix(bone, wardrobe.Presentation));
                            foreach (var weight in mesh.boneWeights)
                            {
                                writer.Write(weight.boneIndex0); writer.Write(weight.boneIndex1);
                                writer.Write(weight.boneIndex2); writer.Write(weight.boneIndex3);
                                WearableHashWriter.WriteFloatBits(writer, weight.weight0);
                                WearableHashWriter.WriteFloatBits(writer, weight.weight1);
                                WearableHashWriter.WriteFloatBits(writer, weight.weight2);
                                WearableHashWriter.WriteFloatBits(writer, weight.weight3);
                            }
                        }
                    }
                    writer.Flush();
                    // Dashes removed and lowercased, giving 64 hex characters for the 32-byte
                    // digest.
                    using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(memory.ToArray())).Replace("-", "").ToLowerInvariant();
                }
                finally { writer.Dispose(); }
            }
        }

        // Every load-bearing field of the asset the fit was optimised against,
        // encoded in a fixed order and hashed.
        public static string Stamp(WearableCurveAsset asset)
        {
            using var memory = new MemoryStream();
            var writer = new BinaryWriter(memory);
            void Point(Vector3 p)
            {
                WearableHashWriter.WriteFloatBits(writer, p.x);
                WearableHashWriter.WriteFloatBits(writer, p.y);
                WearableHashWriter.WriteFloatBits(writer, p.z);
            }
            try
            {
                writer.Write(asset.renderSubdivisions);
                writer.Write(asset.neckBandStart);
                writer.Write(asset.neckBandEnd);
                // Each array is preceded by its length, so moving a point from one curve to the
                // next changes the byte stream instead of hashing the same.
                writer.Write(asset.curves.Length);
                foreach (var c in asset.curves)
                {
                    writer.Write(c.path.Length);
                    foreach (var p in c.path) Point(p);
                    Point(c.materialNormal);
                    WearableHashWriter.WriteFloatBits(writer, c.radius);
                    writer.Write(c.anchor);
                    writer.Write(c.parent);
                    writer.Write(c.parentNode);
                    writer.Write(c.simulated);
                    WearableHashWriter.WriteFloatBits(writer, c.damping);
                    WearableHashWriter.WriteFloatBits(writer, c.bendRestoration);
                    writer.Write(c.attachmentNodes.Length);
                    foreach (var n in c.attachmentNodes) writer.Write(n);
                }
                writer.Write(asset.surfaces.Length);
                foreach (var s in asset.surfaces)
                {
                    var mesh = s.mesh;
                    writer.Write(mesh.vertexCount);
                    foreach (var v in mesh.vertices) Point(v);
                    var triangles = mesh.triangles;
                    writer.Write(triangles.Length);
                    foreach (var t in triangles) writer.Write(t);
                    writer.Write(mesh.subMeshCount);
                    // Bind poses are hashed element by element through WriteFloatBits, without the
                    // 1e-4 rounding StampWearer applies.
                    foreach (var m in mesh.bindposes)
                        for (int k = 0; k < 16; k++) WearableHashWriter.WriteFloatBits(writer, m[k]);
                    foreach (var weight in mesh.boneWeights)
                    {
                        writer.Write(weight.boneIndex0); writer.Write(weight.boneIndex1);
                        writer.Write(weight.boneIndex2); writer.Write(weight.boneIndex3);
                        WearableHashWriter.WriteFloatBits(writer, weight.weight0);
                        WearableHashWriter.WriteFloatBits(writer, weight.weight1);
                        WearableHashWriter.WriteFloatBits(writer, weight.weight2);
                        WearableHashWriter.WriteFloatBits(writer, weight.weight3);
                    }
                }
                writer.Flush();
                using (var sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(memory.ToArray())).Replace("-", "").ToLowerInvariant();
            }
            finally { writer.Dispose(); }
        }

        public void Validate()
        {
            using var span = Hitches.Measure("Wearable.Binding.Validate");
            // Identity comes first because every later check reads source; source.Validate then
            // vets the asset before its curves and surfaces are indexed.
            Require(
                version == 1 &&
                source != null &&
                !string.IsNullOrWhiteSpace(sourceStamp) &&
                !string.IsNullOrWhiteSpace(outfitId) &&
                !string.IsNullOrWhiteSpace(wearerStamp),
                "identity");
            source.Validate();
            // fittedPath must have exactly one point per point of the first curve's path.
            Require(fittedPath != null && fittedPath.Length == source.curves[0].path.Length &&
                    fittedPath.All(WearableData.Bounded), "fitted-path");
            WearableBoneRest.Validate(fittedPath, fixedStations, source.curves[0].anchor);
            // Fixed stations must lie inside the neck band, both ends inclusive.
            Require(fixedStations.All(i => i >= source.neckBandStart && i <= source.neckBandEnd),
                "fixed-stations");
            // Each curve has (points-1)*renderSubdivisions+1 joints: a 5-point path with 4
            // subdivisions gives 17. Curve references must stay below the sum over all curves.
            int curveBones = source.curves.Sum(c => (c.path.Length - 1) * source.renderSubdivisions + 1);
            Require(surfaces != null && surfaces.Length == source.surfaces.Length,
                "surfaces");
            for (int s = 0; s < surfaces.Length; s++)
            {
                var surface = surfaces[s];
                // Each surface has 1 to 512 bones, and its mesh must be readable because vertices,
                // triangles and weights are read below.
                Require(surface != null && surface.mesh != null && surface.mesh.isReadable &&
                        surface.bones != null && surface.bones.Length > 0 &&
                        surface.bones.Length <= 512, "surface");
                // The baked mesh may move vertices but must keep the source's vertex count,
                // submesh count and exact triangle list.
                Require(surface.mesh.vertexCount == source.surfaces[s].mesh.vertexCount &&
                        surface.mesh.subMeshCount == source.surfaces[s].mesh.subMeshCount,
                    "mesh-identity");
                Require(surface.mesh.vertices.All(WearableData.Bounded) &&
                        surface.mesh.triangles.SequenceEqual(source.surfaces[s].mesh.triangles),
                    "mesh-geometry");
                foreach (var bone in surface.bones)
                    ValidateBone(bone, curveBones, false);
                // One bind pose per bone and one weight record per vertex.
                Require(surface.mesh.bindposes.Length == surface.bones.Length &&
                        surface.mesh.boneWeights.Length == surface.mesh.vertexCount,
                    "native-contract");
                foreach (var matrix in surface.mesh.bindposes)
                    for (int k = 0; k < 16; k++)
                        Require(float.IsFinite(matrix[k]), "bind-pose");
                foreach (var weight in surface.mesh.boneWeights)
                {
                    // All four slot indices must name valid bones, even slots with zero weight.
                    // Each weight must lie in [0,1], and the four must sum to 1 within 1e-5.
                    var influences = new[] { weight.boneIndex0, weight.boneIndex1, weight.boneIndex2, weight.boneIndex3 };
                    var values = new[] { weight.weight0, weight.weight1, weight.weight2, weight.weight3 };
                    Require(influences.All(i => i >= 0 && i < surface.bones.Length) &&
                            values.All(v => float.IsFinite(v) && v >= 0f && v <= 1f) &&
                            Mathf.Abs(values.Sum() - 1f) < 0.00001f, "influence");
                }
            }
            // Pin stations and fixed stations are compared as sorted lists, so each station needs
            // exactly one pin, duplicates included.
            Require(pins != null && pins.Length == fixedStations.Length &&
                    pins.All(p => p != null) &&
                    pins.Select(p => p.station).OrderBy(i => i).SequenceEqual(fixedStations.OrderBy(i => i)),
                "pins");
            foreach (var pin in pins)
            {
                // A pin carries one to four bones with matching weights that are finite,
                // non-negative and sum to 1 within 1e-5. Every pin bone must be a wearer bone.
                Require(pin.bones != null && pin.weights != null &&
                        pin.bones.Length == pin.weights.Length && pin.bones.Length > 0 &&
                        pin.bones.Length <= 4 && pin.weights.All(w => float.IsFinite(w) && w >= 0f) &&
                        Mathf.Abs(pin.weights.Sum() - 1f) < 0.00001f,
                    "pin-contract");
                foreach (var bone in pin.bones)
                    ValidateBone(bone, curveBones, true);
            }
        }

        // wearerOnly rejects curve references: such bones must name a
        // wearer bone.
        void ValidateBone(Bone bone, int curveBones, bool wearerOnly)
        {
            Require(bone != null, "reference");
            if (bone.curveBone >= 0)
            {
                // A curve reference must be in range, is refused when wearerOnly is set, and must
                // not also carry a wearer path.
                Require(!wearerOnly && bone.curveBone < curveBones &&
                        string.IsNullOrEmpty(bone.wearerPath), "curve-reference");
                return;
            }
            // Wearer paths must be non-blank, outside the Male_Vmodel subtree, and free of any
            // segment containing TorrinexItem_; their rest matrix must be finite.
            Require(!string.IsNullOrWhiteSpace(bone.wearerPath) &&
                    !bone.wearerPath.StartsWith("Male_Vmodel/") &&
                    !bone.wearerPath.Contains("TorrinexItem_"), "wearer-reference");
            for (int k = 0; k < 16; k++)
                Require(float.IsFinite(bone.restToItem[k]), "wearer-bind-pose");
        }

        /// <summary>
        /// Throws InvalidOperationException naming the failed check, e.g. ending in "pins".
        /// </summary>
        static void Require(bool ok, string why)
        {
            if (!ok) throw new InvalidOperationException(
                "A wearable move bundle has an invalid skinning contract: " + why);
        }

        public bool Matches(WearableCurveAsset asset,
                            ReferenceWardrobe wardrobe, Transform item,
                            Vector3[] fit)
        {
            using var span = Hitches.Measure("Wearable.Binding.Matches");
            // Cheap comparisons run first, and the asset is compared by reference. The two stamps
            // walk every vertex and weight, so short-circuiting skips them once an identity field
            // already differs.
            if (asset != source || wardrobe.OutfitId != outfitId ||
                fit.Length != fittedPath.Length || Stamp(asset) != sourceStamp ||
                StampWearer(wardrobe) != wearerStamp) return false;
            // Each fitted point may differ from the baked path by at most 1e-4.
            if (fit.Where((p, i) => Vector3.Distance(p, fittedPath[i]) > .0001f).Any()) return false;
            // Curve bones belong to the item and are skipped. Every wearer bone must still be
            // found and sit where it did at bake time relative to the item, each matrix element
            // within 1e-4.
            foreach (var bone in surfaces.SelectMany(s => s.bones)
                                         .Concat(pins.SelectMany(p => p.bones))
                                         .Where(b => b.curveBone < 0))
            {
                var wearer = wardrobe.Presentation.Find(bone.wearerPath);
                if (wearer == null) return false;
                var observed = WearableFitPose.RelativeMatrix(wearer, item);
                for (int k = 0; k < 16; k++)
                    if (Mathf.Abs(observed[k] - bone.restToItem[k]) > .0001f) return false;
            }
            return true;
        }

        public void Apply(WearableCurveItem item, ReferenceWardrobe wardrobe)
        {
            // Apply performs no checks of its own. A wearer path that no longer resolves yields a
            // null entry, which Matches would have reported as a mismatch.
            foreach (var pin in pins)
            {
                item.Root.BindPinAnimation(pin.station + 1,
                    pin.bones.Select(b => b.curveBone < 0
                        ? wardrobe.Presentation.Find(b.wearerPath)
                        : item.Skin.CurveBone(b.curveBone)).ToArray(), pin.weights);
            }
            // Bones are resolved in stored order, so each array lines up with its surface mesh's
            // bind poses.
            for (int s = 0; s < surfaces.Length; s++)
                item.Skin.ApplyGarmentSurface(s, surfaces[s].mesh,
                    surfaces[s].bones.Select(b => b.curveBone < 0
                        ? wardrobe.Presentation.Find(b.wearerPath)
                        : item.Skin.CurveBone(b.curveBone)).ToArray());
        }
    }
}
