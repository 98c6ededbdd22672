/*
 * Deforms mesh renderers along smooth curves that follow live driver transforms. Compile samples
 * every curve six times per control span and lays all samples out as one contiguous bone array. It
 * rebinds each enabled source mesh to those bones, either through the binding callback or as an
 * already-rigged mesh, and hides the original renderer. Once compiled, Sample runs after
 * MagicaCloth2's delayed update: it rebuilds each curve's spline from its drivers, or moves it
 * rigidly, then poses the bones. An optional neck binding adds a second bone set, copied from the
 * first curve and moved with a head transform. Release undoes all of this and can be called more
 * than once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Torrinex
{
    // Skins authored meshes onto centripetal splines that follow live driver transforms.
    [ExecuteAlways]
    public sealed class WearableCurveSkin : MonoBehaviour
    {
        /// <summary>
        /// Head transform followed by the neck bones; it stays null until BindNeckAnimation
        /// succeeds, and a non-null value blocks a second binding.
        /// </summary>
        private Transform neckHead;
        /// <summary>
        /// One bone per sample of curve 0, appended after the curve bones in every rebound skin's
        /// bone list.
        /// </summary>
        private Transform[] neckBornBones;
        /// <summary>
        /// Inverse of the head's pose relative to this skin when binding, so current pose times
        /// this value is the head's motion since binding.
        /// </summary>
        private Matrix4x4 neckHeadBind;

        /// <summary>
        /// Adds one bone per sample of the first curve that follows the head, and moves the weight
        /// of vertices above the fixed span onto those bones.
        /// </summary>
        public void BindNeckAnimation(Transform head, int firstFixed, int lastFixed)
        {
            // Calls after Release or after the component is destroyed do nothing.
            if (released || this == null)
            {
                return;
            }
            // Compile must already have run (bones not null), the head must sit under the same
            // root as this skin, and firstFixed..lastFixed must be control indices of curve 0.
            if (head == null || head.root != transform.root || neckHead != null || bones == null || firstFixed < 0 || lastFixed < firstFixed || lastFixed >= curves[0].source.rest.Length)
            {
                throw new InvalidOperationException("BindNeckAnimation: one unclaimed head in the skin's own hierarchy and a fixed span inside the neck curve are the whole contract");
            }
            var main = curves[0];
            // Curve 0 starts at bone 0, so its samples are bones 0..section-1; with 5 controls
            // section is (5-1)*6+1 = 25.
            int section = main.count;
            // Curve bones and neck bones together must stay within the same 512-bone limit that
            // Compile applies.
            if (bones.Length + section > 512)
            {
                throw new InvalidOperationException("BindNeckAnimation: two neck strides past the 512 wire width");
            }
            neckHead = head;
            // The head's rest pose relative to this skin; every sample reapplies its motion since.
            neckHeadBind = WearableFitPose.RelativeMatrix(head, transform).inverse;
            neckBornBones = new Transform[section];
            // Existing curve points are kept, and one slot per neck bone is appended at index
            // bones.Length + j.
            Array.Resize(ref publishedSurfacePoints, bones.Length + section);
            for (int j = 0; j < section; j++)
            {
                // Parented with local transforms in this skin's space, so SampleNeckAnimation can
                // write positions directly in skin space.
                neckBornBones[j] = new GameObject("AnimalNeckVertex" + j).transform;
                neckBornBones[j].SetParent(transform, false);
            }
            // One shared mesh per source mesh and neck span; an unchanged mesh is left as it is.
            foreach (var skin in skins)
            {
                // Every entry is recorded, including unchanged ones, so ReleaseNeckMeshes can
                // decrement each reference it took.
                var replacement = AcquireNeckMesh(skin.sharedMesh, main, firstFixed, lastFixed);
                neckMeshes.Add(replacement);
                // No vertex qualified, so the skin keeps its mesh and its shorter bone list.
                if (replacement.mesh == replacement.key.sharedMesh)
                {
                    continue;
                }
                skin.sharedMesh = replacement.mesh;
                // The order must match the extended bindposes: curve bones first, then neck bone j
                // at index bones.Length + j.
                skin.bones = bones.Concat(neckBornBones).ToArray();
            }
            // Positions the new bones at once from the current curve points, before the next
            // Sample.
            SampleNeckAnimation();
        }

        /// <summary>
        /// Returns a shared, reference-counted entry per key. On a cache miss it moves part of each
        /// eligible vertex's weight onto neck bones; vertices that stay unaffected are kept as they
        /// are. If no vertex changes, the entry holds the source mesh itself and nothing is copied.
        /// </summary>
        private static NeckMesh AcquireNeckMesh(Mesh source, CompiledCurve main, int firstFixed, int lastFixed)
        {
            int section = main.count;
            // New neck bone indices are offset by this count, so they land after the source's own
            // bones.
            int sourceBindposes = source.bindposes.Length;
            // Meshes built from the same source with the same span, radius and sample count share
            // one entry.
            var key = (source, firstFixed, lastFixed, main.source.radius, section);
            if (!neckMeshCache.TryGetValue(key, out var mesh))
            {
                var weights = source.boneWeights;
                var vertices = source.vertices;
                bool changed = false;
                // Heights are measured against the rest curve, not the live one, so the result
                // does not depend on the current pose.
                var restSpline = new WearableCurveSpline(main.source.rest);
                for (int i = 0; i < weights.Length; i++)
                {
                    var weight = weights[i];
                    // Only vertices weighted by one or two bones, all within curve 0's samples,
                    // are eligible; anything using slots 2 or 3 is left unchanged.
                    if (weight.weight2 > 0f || weight.weight3 > 0f || weight.boneIndex0 >= section || (weight.weight1 > 0f && weight.boneIndex1 >= section))
                    {
                        continue;
                    }
                    // Distance from the fixed span on either side gates eligibility.
                    float parameter = (weight.boneIndex0 * weight.weight0 + weight.boneIndex1 * weight.weight1) / 6f;
                    // Signed distance into the widened span; with firstFixed 1 and lastFixed 2,
                    // parameter 1.25 gives min(1.25, 1.75) = 1.25, and parameter 0 gives 0.
                    float distance = Mathf.Min(parameter - (firstFixed - 1), lastFixed + 1 - parameter);
                    // The factor is 1 anywhere inside firstFixed..lastFixed, eases down over the
                    // next control outside, and is 0 one full control beyond it.
                    float span = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(distance));
                    var reprojection = restSpline.Evaluate(parameter);
                    // Height above the rest curve, in units of the curve's radius.
                    float radialOffset = (vertices[i].y - reprojection.y) / main.source.radius;
                    // Height ramps from nothing at half a radius below the rest curve to full at
                    // half a radius above it; at exactly curve height strength is span * 0.5.
                    float strength = span * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(radialOffset + 0.5f));
                    if (strength <= 0f)
                    {
                        continue;
                    }
                    changed = true;
                    // Each original share is split: (1 - strength) stays on the curve bone and
                    // strength moves to its neck twin, so the weight sum is unchanged.
                    weights[i] = new BoneWeight
                    {
                        boneIndex0 = weight.boneIndex0, weight0 = weight.weight0 * (1f - strength),
                        boneIndex1 = weight.boneIndex1, weight1 = weight.weight1 * (1f - strength),
                        boneIndex2 = sourceBindposes + weight.boneIndex0, weight2 = weight.weight0 * strength,
                        boneIndex3 = sourceBindposes + weight.boneIndex1, weight3 = weight.weight1 * strength
                    };
                }
                var deduped = source;
                if (changed)
                {
                    // Only changed meshes are copied; the copy is owned by the cache entry and
                    // destroyed when its last user releases it.
                    deduped = Instantiate(source);
                    deduped.name += "_WellboreNeck";
                    // Neck bone j reuses the bindpose of curve bone j, so while the head is at its
                    // bind pose the two bones coincide and the split has no visible effect.
                    deduped.bindposes = source.bindposes.Concat(source.bindposes.Take(section)).ToArray();
                    deduped.boneWeights = weights;
                }
                // Unchanged meshes are cached too, so repeated bindings do not rescan the same
                // source.
                mesh = new NeckMesh { key = key, mesh = deduped };
                neckMeshCache.Add(key, mesh);
            }
            // Counts one use per acquiring skin; ReleaseNeckMeshes decrements the same count.
            mesh.users++;
            return mesh;
        }

        /// <summary>
        /// Gives back every entry this instance acquired, dropping cache entries whose count
        /// reaches zero.
        /// </summary>
        private void ReleaseNeckMeshes()
        {
            foreach (var live in neckMeshes)
            {
                if (--live.users == 0)
                {
                    neckMeshCache.Remove(live.key);
                    // Entries that hold the source mesh itself are not destroyed, because the
                    // source is not owned here.
                    if (live.mesh != live.key.sharedMesh)
                    {
                        // Destroy is used in play mode and DestroyImmediate in edit mode, where
                        // this component also runs.
                        if (Application.isPlaying) { Destroy(live.mesh); } else { DestroyImmediate(live.mesh); }
                    }
                }
            }
            // Clearing prevents a second call from decrementing the same entries again.
            neckMeshes.Clear();
        }

        /// <summary>
        /// Places each neck bone at its curve-0 twin's current point, carried by the head's motion
        /// since binding.
        /// </summary>
        private void SampleNeckAnimation()
        {
            if (neckHead == null)
            {
                return;
            }
            // The head's motion since binding, applied to the sampled curve points.
            var world = WearableFitPose.RelativeMatrix(neckHead, transform) * neckHeadBind;
            // Rotation part of the same motion, applied on top of each twin bone's current
            // rotation.
            var published = world.rotation;
            for (int i = 0; i < neckBornBones.Length; i++)
            {
                // Index i reads curve 0's point for sample i, because curve 0's bones start at 0.
                // Sample must have written these points first, which is why it calls this method
                // last.
                var publishedPoint = world.MultiplyPoint3x4(publishedSurfacePoints[i]);
                publishedSurfacePoints[bones.Length + i] = publishedPoint;
                neckBornBones[i].SetLocalPositionAndRotation(publishedPoint, published * bones[i].localRotation);
            }
        }

        /// <summary>
        /// Entries acquired by this instance, one per skin, whether or not that skin's mesh
        /// changed.
        /// </summary>
        private readonly List<NeckMesh> neckMeshes = new List<NeckMesh>();

        // (source mesh, firstFixed, lastFixed, curve radius, section length) -> dedup entry.
        private static readonly Dictionary<(Mesh, int, int, float, int), NeckMesh> neckMeshCache = new Dictionary<(Mesh, int, int, float, int), NeckMesh>();

        /// <summary>
        /// Cache entry: the key it was stored under, the resulting mesh (possibly the source
        /// itself) and its user count.
        /// </summary>
        private sealed class NeckMesh { public (Mesh sharedMesh, int firstFixed, int lastFixed, float radius, int sectionLength) key; public Mesh mesh; public int users; }

        // One uniform segment subdivision for every curve.
        public const int RenderSubdivisions = 6;
        /// <summary>
        /// A curve with n controls has (n-1)*6+1 samples, and control k sits exactly at sample k*6.
        /// </summary>
        private const int Subdivisions = RenderSubdivisions;

        // One bone and pose per sample of EVERY chain, start-major then section-major.
        private Transform[] bones;
        /// <summary>
        /// Stored in input order; each curve's start is the sum of earlier counts, so the list
        /// order is also the bone order.
        /// </summary>
        private readonly List<CompiledCurve> curves = new List<CompiledCurve>();
        /// <summary>
        /// Mesh copies made by Compile; Release destroys them. Baked meshes are used directly and
        /// are never added here.
        /// </summary>
        private readonly List<Mesh> meshes = new List<Mesh>();
        /// <summary>
        /// Source renderers that Compile disabled; Release re-enables them.
        /// </summary>
        private readonly List<MeshRenderer> originals = new List<MeshRenderer>();
        /// <summary>
        /// Created renderers, in the same order as originals.
        /// </summary>
        private readonly List<SkinnedMeshRenderer> skins = new List<SkinnedMeshRenderer>();
        /// <summary>
        /// Current skin-space bone positions: curve samples at their bone index, followed by neck
        /// points from index bones.Length.
        /// </summary>
        private Vector3[] publishedSurfacePoints;
        /// <summary>
        /// Set once by Release; no later call brings the component back into use.
        /// </summary>
        private bool released;
        /// <summary>
        /// Set only at the end of a successful Compile; Subscribe waits for it.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Tracks the delegate registration so Sample is never added twice or removed when it was
        /// not added.
        /// </summary>
        private bool subscribed;

        /// <summary>
        /// One authored pull of a vertex toward a point on a curve.
        /// </summary>
        public readonly struct Influence
        {
            public readonly int curve;
            /// <summary>
            /// Position along the curve in control units, from 0 to rest.Length - 1; Bind rejects
            /// values outside that range.
            /// </summary>
            public readonly float parameter;
            public readonly float weight;

            public Influence(int curve, float parameter, float weight)
            {
                this.curve = curve;
                this.parameter = parameter;
                this.weight = weight;
            }
        }

        /// <summary>
        /// Authored input for one chain: rest controls in this skin's space plus the transforms
        /// that drive them.
        /// </summary>
        public sealed class Curve
        {
            /// <summary>
            /// Between 2 and 64 points; consecutive points must be at least 0.001 apart.
            /// </summary>
            public Vector3[] rest;
            public Transform[] drivers; // one per control
            /// <summary>
            /// Must be finite and positive; the neck binding measures vertex height in units of
            /// this value.
            /// </summary>
            public float radius;
            /// <summary>
            /// Control index where the rest and live frames are seeded before being carried along
            /// the curve.
            /// </summary>
            public int anchor;
            /// <summary>
            /// Index of an earlier curve; the first curve must use -1 and every later curve must
            /// use an index of 0 or more.
            /// </summary>
            public int parent = -1;
            /// <summary>
            /// Preferred rest up direction at the anchor; the component along the tangent is
            /// removed before use.
            /// </summary>
            public Vector3 materialNormal = Vector3.forward;
        }

        /// <summary>
        /// Per-curve working state, mostly arrays with one entry per sample.
        /// </summary>
        private sealed class CompiledCurve
        {
            public Curve source;
            /// <summary>
            /// Index of this curve's first bone in the shared bone array.
            /// </summary>
            public int start;
            public int count;
            public Vector3[] controls;
            public Vector3[] restPoints;
            public Vector3[] points;
            /// <summary>
            /// Reused: it holds rest tangents after Compile and live tangents after each Sample.
            /// </summary>
            public Vector3[] tangents;
            public WearableCurveSpline spline;
            public Quaternion[] restFrames;
            public Quaternion[] frames;
            public Transform materialFrame;
            /// <summary>
            /// Inverse of the material frame's rest rotation, so current rotation times this value
            /// is its rotation since rest.
            /// </summary>
            public Quaternion materialBind = Quaternion.identity;
            /// <summary>
            /// The next three arrays exist only when SetDriver enabled physical twist; otherwise
            /// driverBind is null and the twist step is skipped.
            /// </summary>
            public Quaternion[] driverBind;
            /// <summary>
            /// Frame up vector at each control sample when twist was bound; the reference that
            /// driver roll is measured against.
            /// </summary>
            public Vector3[] driverUp;
            /// <summary>
            /// Unwrapped roll angle in degrees per control, interpolated across the samples between
            /// controls.
            /// </summary>
            public float[] twist;
            /// <summary>
            /// Extra rotation applied after the material frame's rotation when the anchor up
            /// direction is carried.
            /// </summary>
            public Quaternion fitRotation = Quaternion.identity;
            public DriverFrames poses;
            /// <summary>
            /// When set, Sample moves the rest shape with the material frame only and ignores the
            /// drivers.
            /// </summary>
            public bool rigid;
            /// <summary>
            /// Inverse of the section's rest pose; it maps rest points into section space.
            /// </summary>
            public Matrix4x4 rigidRestToSection;
        }

        /// <summary>
        /// Reads transforms' local poses and composes them up to their nearest common ancestor.
        /// This gives drivers and the material frame relative to the target, without calling each
        /// transform's world-matrix properties.
        /// </summary>
        private sealed class DriverFrames
        {
            private readonly List<Node> nodes;
            private readonly Node[] drivers;
            private readonly Node frame;
            private readonly Node material;
            private Matrix4x4 inverse;

            public DriverFrames(Transform target, Transform[] sources, Transform materialSource)
            {
                nodes = new List<Node>();
                var common = target;
                // Walks the shared ancestor up from the target until it contains every source; if
                // no shared ancestor exists it ends as null and the chains run to the scene roots.
                foreach (var ancestor in sources.Append(materialSource).Where(t => t != null))
                {
                    while (common != null && ancestor != common && !ancestor.IsChildOf(common))
                    {
                        common = common.parent;
                    }
                }
                var bound = new Dictionary<Transform, Node>();
                // Creates a node for each transform below the common ancestor. The parent is
                // resolved before the node is added, so every node lands after its parent in the
                // list.
                Node NodeFor(Transform source)
                {
                    if (source == common)
                    {
                        return null;
                    }
                    if (bound.TryGetValue(source, out var value))
                    {
                        return value;
                    }
                    var node = new Node { source = source, parent = NodeFor(source.parent) };
                    bound.Add(source, node);
                    nodes.Add(node);
                    return node;
                }
                // The target itself becomes a null node when it is the common ancestor, which
                // reads as identity.
                frame = NodeFor(target);
                drivers = sources.Select(NodeFor).ToArray();
                material = materialSource != null ? NodeFor(materialSource) : null;
            }

            private static Matrix4x4 MatrixOf(Node node) { return node == null ? Matrix4x4.identity : node.matrix; }

            /// <summary>
            /// A single pass is enough because each parent's matrix is already updated when its
            /// child is processed.
            /// </summary>
            public void Sample()
            {
                foreach (var node in nodes)
                {
                    node.source.GetLocalPositionAndRotation(out var position, out var rotation);
                    node.matrix = MatrixOf(node.parent) * Matrix4x4.TRS(position, rotation, node.source.localScale);
                }
                // Results are expressed relative to the target, so the common ancestor's own pose
                // cancels out.
                inverse = MatrixOf(frame).inverse;
            }

            /// <summary>
            /// Driver pose in the target's space; Sample uses only its translation and rotation.
            /// </summary>
            public Matrix4x4 Driver(int index) { return inverse * MatrixOf(drivers[index]); }
            public Quaternion MaterialRotation { get { return (inverse * MatrixOf(material)).rotation; } }
            public Matrix4x4 MaterialMatrix { get { return inverse * MatrixOf(material); } }
            private sealed class Node { public Transform source; public Node parent; public Matrix4x4 matrix; }
        }

        /// <summary>
        /// Moves one curve rigidly with a single section transform, keeping its rest shape.
        /// </summary>
        public void AttachRigidCurve(int index, Transform section, Matrix4x4 restSection)
        {
            if (released || this == null)
            {
                return;
            }
            var curve = curves[index].source;
            var inverse = restSection.inverse;
            var mount = new GameObject("GarmentRigidDrivers" + index).transform;
            mount.SetParent(section, false);
            // One helper per rest control, placed at that point expressed in the section's rest
            // space, so the helpers reach the rest points when the section is at restSection.
            var drivers = curve.rest.Select(p => { var t = new GameObject("GarmentRigidRest").transform; t.SetParent(mount, false); t.localPosition = inverse.MultiplyPoint3x4(p); return t; }).ToArray();
            // Goes through the general binding for validation and material setup, then switches
            // the curve to rigid mode.
            SetDriver(index, drivers, section, restSection.rotation);
            var compiled = curves[index];
            compiled.rigid = true;
            compiled.rigidRestToSection = inverse;
            // Replaces the driver-based poses with one that samples only the section, which is all
            // the rigid path reads.
            compiled.poses = new DriverFrames(transform, Array.Empty<Transform>(), section);
        }

        public IReadOnlyList<SkinnedMeshRenderer> Skins { get { return skins; } }
        /// <summary>
        /// Curve bones plus neck bones; zero before Compile.
        /// </summary>
        public int RenderBoneCount { get { return (bones?.Length ?? 0) + (neckBornBones?.Length ?? 0); } }
        public int CurveBoneCount { get { return bones?.Length ?? 0; } }

        public Transform CurveBone(int index)
        {
            return bones[index];
        }

        public Transform SurfaceBone(int index)
        {
            // Indices at or beyond bones.Length select neck bones, matching
            // publishedSurfacePoints.
            return index >= bones.Length ? neckBornBones[index - bones.Length] : bones[index];
        }

        public Vector3 PublishedSurfacePoint(int index)
        {
            return publishedSurfacePoints[index];
        }

        /// <summary>
        /// Replaces one skin's mesh with a garment mesh whose bindposes map one-to-one onto the
        /// given bones.
        /// </summary>
        public void ApplyGarmentSurface(int index, Mesh mesh, Transform[] mapping)
        {
            if (released || this == null)
            {
                return;
            }
            // The mapping must give exactly one bone per bindpose, with no null entries.
            if (mesh == null || mapping == null || mesh.bindposes.Length != mapping.Length || mapping.Any(b => b == null))
            {
                throw new InvalidOperationException("ApplyGarmentSurface: one mesh with one bone per bindpose is the whole contract");
            }
            // Poses the bones first so the new mesh appears in the current pose.
            Sample();
            var skin = skins[index];
            skin.sharedMesh = mesh;
            skin.bones = mapping;
            var bounds = mesh.bounds;
            // Same margin as Compile, since the garment deforms with the same bones.
            bounds.Expand(3f);
            skin.localBounds = bounds;
        }

        public int SourceBoneIndex(int bone)
        {
            if (bone < 0 || bone >= RenderBoneCount) { throw new ArgumentOutOfRangeException(nameof(bone)); }
            // Neck bone j maps back to curve bone j, the sample it was copied from.
            return bone >= bones.Length ? bone - bones.Length : bone;
        }

        public int CurveForBone(int bone)
        {
            bone = SourceBoneIndex(bone);
            // Linear search over the contiguous ranges [start, start + count).
            for (int i = 0; i < curves.Count; i++)
            {
                if (bone >= curves[i].start && bone < curves[i].start + curves[i].count) { return i; }
            }
            throw new ArgumentOutOfRangeException(nameof(bone));
        }

        public Transform Section(int curve, int node)
        {
            // node is a control index; control k is sample k * Subdivisions.
            return bones[curves[curve].start + node * Subdivisions];
        }

        public Matrix4x4 RestSection(int curve, int node)
        {
            var compiled = curves[curve];
            int bone = node * Subdivisions;
            // Rest point and rest frame at that control, with unit scale, as used for the
            // bindposes.
            return Matrix4x4.TRS(compiled.restPoints[bone], compiled.restFrames[bone], Vector3.one);
        }

        /// <summary>
        /// First or last control of the curve, read from its rest point count.
        /// </summary>
        public Transform Endpoint(int curve, bool last) { return Section(curve, last ? curves[curve].source.rest.Length - 1 : 0); }
        public Matrix4x4 RestEndpoint(int curve, bool last) { return RestSection(curve, last ? curves[curve].source.rest.Length - 1 : 0); }

        /// <summary>
        /// Rebinds one curve to live driver transforms; physicalTwist also follows the drivers' roll.
        /// </summary>
        public void SetDriver(int index, Transform[] drivers, Transform materialFrame, Quaternion? restMaterialRotation = null, bool physicalTwist = false, Quaternion? fitRotation = null)
        {
            // Calls after Release or destruction are ignored.
            if (released || this == null)
            {
                return;
            }
            var curve = curves[index];
            // Cleared before validation, so a failed call still leaves the curve out of rigid
            // mode.
            curve.rigid = false;
            if (drivers == null || drivers.Length != curve.source.rest.Length || drivers.Any(t => t == null))
            {
                throw new InvalidOperationException("SetDriver: one live driver for every rest control");
            }
            curve.source.drivers = drivers;
            curve.materialFrame = materialFrame;
            // Driver poses are resolved relative to this skin's transform.
            curve.poses = new DriverFrames(transform, drivers, materialFrame);
            // With restMaterialRotation null, the material frame's current pose becomes its rest,
            // so the curve starts with no extra roll.
            curve.materialBind = materialFrame == null ? Quaternion.identity : Quaternion.Inverse(restMaterialRotation ?? WearableFitPose.RelativeMatrix(materialFrame, transform).rotation);
            curve.fitRotation = fitRotation ?? Quaternion.identity;
            // Twist state is cleared first so the Sample below builds untwisted frames for the new
            // drivers.
            curve.driverBind = null;
            curve.driverUp = null;
            curve.twist = null;
            if (physicalTwist)
            {
                Sample();
                // Each driver's current rotation becomes its rest; later roll is measured against
                // this.
                curve.driverBind = drivers.Select(d => Quaternion.Inverse(WearableFitPose.RelativeMatrix(d, transform).rotation)).ToArray();
                // Up vectors of the untwisted frames just computed, taken at each control sample.
                curve.driverUp = Enumerable.Range(0, drivers.Length).Select(i => curve.frames[i * Subdivisions] * Vector3.up).ToArray();
                curve.twist = new float[drivers.Length];
            }
            // Re-registers so the current enabled state is applied again after rebinding.
            Unsubscribe();
            Subscribe();
        }

        /// <summary>
        /// Creates a child object, compiles onto it and returns it; on any failure it undoes the
        /// partial work and destroys the child before rethrowing.
        /// </summary>
        public static WearableCurveSkin Create(
            Transform parent,
            Curve[] sources,
            MeshFilter[] filters,
            Func<Vector3, Influence[]> binding,
            Func<MeshFilter, int> rigidEndpoint = null)
        {
            var root = new GameObject("CurveSkin");
            root.transform.SetParent(parent, false);
            var skin = root.AddComponent<WearableCurveSkin>();
            try
            {
                skin.Compile(sources, filters, binding, rigidEndpoint, false);
                return skin;
            }
            catch
            {
                // Re-enables any source renderers already hidden and destroys mesh copies made
                // before the failure.
                skin.Release();
                DestroyImmediate(root);
                throw;
            }
        }

        /// <summary>
        /// Trusts and validates an offline-rigged mesh atomically before the first procedural frame.
        /// </summary>
        public static WearableCurveSkin CreateBaked(Transform parent, Curve[] sources, MeshFilter[] filters)
        {
            using var span = Hitches.Measure("CurveSkin setup");
            var root = new GameObject("CurveSkin");
            root.transform.SetParent(parent, false);
            var skin = root.AddComponent<WearableCurveSkin>();
            try
            {
                // Baked mode needs no binding callback because the meshes already carry weights.
                skin.Compile(sources, filters, null, null, true);
                return skin;
            }
            catch
            {
                skin.Release();
                DestroyImmediate(root);
                throw;
            }
        }

        /// <summary>
        /// Builds every curve's rest samples and frames and creates one bone per sample. It then
        /// poses the bones and rebinds each enabled mesh renderer to them, either by checking a
        /// baked mesh or by re-weighting a copy.
        /// </summary>
        private void Compile(Curve[] sources, MeshFilter[] filters, Func<Vector3, Influence[]> binding, Func<MeshFilter, int> rigidEndpoint, bool baked)
        {
            // Up to 12 curves; the binding callback is required unless the meshes are baked.
            if (sources == null || sources.Length == 0 || sources.Length > 12 || filters == null || (!baked && binding == null))
            {
                throw new InvalidOperationException("Invalid skin input");
            }
            int start = 0;
            foreach (var source in sources)
            {
                // Any failing field rejects the whole input; parent must refer to a curve already
                // compiled, which keeps parents ahead of children.
                if (source == null || source.rest == null || source.rest.Length < 2 || source.rest.Length > 64 || source.rest.Any(p => !WearableData.Bounded(p)) || source.drivers == null || source.drivers.Length != source.rest.Length || source.drivers.Any(t => t == null) || source.anchor < 0 || source.anchor >= source.rest.Length || !float.IsFinite(source.radius) || source.radius <= 0f || source.parent >= curves.Count || source.parent < -1 || (curves.Count > 0 && source.parent < 0))
                {
                    throw new InvalidOperationException("Invalid chain");
                }
                // Curve starts accumulate; for example, curves of 5 and 3 controls get count 25
                // and 13 and start 0 and 25.
                var curve = new CompiledCurve { source = source, start = start, count = (source.rest.Length - 1) * Subdivisions + 1, poses = new DriverFrames(transform, source.drivers, null) };
                curve.controls = new Vector3[source.rest.Length];
                curve.restPoints = new Vector3[curve.count];
                curve.points = new Vector3[curve.count];
                curve.tangents = new Vector3[curve.count];
                // Coincident rest controls would give the spline degenerate spans.
                for (int i = 1; i < source.rest.Length; i++)
                {
                    // Checked before the spline is built from these points.
                    if (Vector3.Distance(source.rest[i - 1], source.rest[i]) < 0.001f) { throw new InvalidOperationException("A curve's consecutive rest controls must be distinct"); }
                }
                curve.restFrames = new Quaternion[curve.count];
                curve.frames = new Quaternion[curve.count];
                curve.spline = new WearableCurveSpline(source.rest);
                for (int i = 0; i < curve.count; i++)
                {
                    // Sample i is evaluated at control parameter i / 6, so every sixth sample
                    // falls on a control.
                    curve.restPoints[i] = curve.spline.Evaluate(i / (float)Subdivisions);
                }
                // Rest frames are seeded at the anchor's sample from the authored material normal.
                Frames(curve.spline, curve.tangents, curve.restFrames, source.anchor * Subdivisions, source.materialNormal);
                curves.Add(curve);
                start += curve.count;
            }
            // start is now the total bone count across all curves.
            if (start > 512)
            {
                throw new InvalidOperationException("terrain2's 512-bone skinning limit; depth 8 sits exactly on it");
            }
            bones = new Transform[start];
            publishedSurfacePoints = new Vector3[start];
            var inverses = new Matrix4x4[start];
            foreach (var curve in curves)
            {
                for (int i = 0; i < curve.count; i++)
                {
                    int bone = curve.start + i;
                    var child = new GameObject("CurveBone" + bone);
                    child.transform.SetParent(transform, false);
                    bones[bone] = child.transform;
                    // Bindpose of each bone: the inverse of its rest point and rest frame in skin
                    // space.
                    inverses[bone] = Matrix4x4.TRS(curve.restPoints[i], curve.restFrames[i], Vector3.one).inverse;
                }
            }
            // Poses the bones before any mesh is attached.
            Sample();
            foreach (var filter in filters)
            {
                var renderer = filter.GetComponent<MeshRenderer>();
                // Disabled renderers and empty filters are skipped and stay untouched.
                if (renderer == null || !renderer.enabled || filter.sharedMesh == null)
                {
                    continue;
                }
                // Maps the filter's local space into this skin's space; normals use the inverse
                // transpose so non-uniform scale keeps them perpendicular.
                var map = WearableFitPose.RelativeMatrix(filter.transform, transform);
                var normalMap = map.inverse.transpose;
                var mesh = filter.sharedMesh;
                if (baked)
                {
                    // A baked mesh is used as it is, so its filter must already sit at this skin's
                    // space within 0.00001 per matrix component.
                    for (int component = 0; component < 16; component++)
                    {
                        if (Mathf.Abs(map[component] - Matrix4x4.identity[component]) > 0.00001f)
                        {
                            throw new InvalidOperationException("baked procedural meshes must already be rest-registered");
                        }
                    }
                    ValidateBakedMesh(mesh, inverses);
                }
                else
                {
                    // Non-baked meshes are copied, so the source asset stays unchanged.
                    mesh = Instantiate(filter.sharedMesh);
                    meshes.Add(mesh);
                    mesh.name += "_Skinned";
                    var vertices = mesh.vertices;
                    var normals = mesh.normals;
                    var weights = new BoneWeight[vertices.Length];
                    // A non-negative return pins the whole mesh to one end of curve 0: 0 selects
                    // its first sample, and any other value selects its last.
                    int rigidBone = rigidEndpoint?.Invoke(filter) ?? -1;
                    for (int i = 0; i < vertices.Length; i++)
                    {
                        vertices[i] = map.MultiplyPoint3x4(vertices[i]);
                        // Normals are transformed only when there is one per vertex.
                        if (normals.Length == vertices.Length) { normals[i] = normalMap.MultiplyVector(normals[i]).normalized; }
                        // The binding callback receives the vertex already in skin space.
                        weights[i] = rigidBone < 0 ? Bind(binding(vertices[i])) : new BoneWeight { boneIndex0 = rigidBone == 0 ? curves[0].start : curves[0].start + curves[0].count - 1, weight0 = 1 };
                    }
                    mesh.vertices = vertices;
                    mesh.normals = normals;
                    mesh.boneWeights = weights;
                    // All curve bones are bound, in the same order as the bones array.
                    mesh.bindposes = inverses;
                    mesh.RecalculateBounds();
                }
                var object3D = new GameObject(filter.name + "_Skinned");
                object3D.transform.SetParent(transform, false);
                object3D.layer = filter.gameObject.layer;
                var skin = object3D.AddComponent<SkinnedMeshRenderer>();
                skin.sharedMesh = mesh;
                skin.sharedMaterials = renderer.sharedMaterials;
                skin.bones = bones;
                // Skinning happens relative to this skin, where all bone poses and vertices are
                // expressed.
                skin.rootBone = transform;
                skin.quality = SkinQuality.Bone4;
                // Bounds stay fixed, so culling relies on the margin added below.
                skin.updateWhenOffscreen = true;
                var bounds = mesh.bounds;
                // Covers the reciprocal-frame amplification so conservative culling cannot lag.
                bounds.Expand(3f);
                skin.localBounds = bounds;
                // Keeps the source renderer's rendering layers.
                skin.renderingLayerMask = renderer.renderingLayerMask;
                // Carries over the source renderer's property overrides.
                var properties = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(properties);
                skin.SetPropertyBlock(properties);
                skins.Add(skin);
                originals.Add(renderer);
                // The source renderer is hidden rather than destroyed; Release turns it back on.
                renderer.enabled = false;
            }
            initialized = true;
            Subscribe();
        }

        /// <summary>
        /// Re-registers after being disabled; before Compile finishes, Subscribe does nothing.
        /// </summary>
        private void OnEnable()
        {
            Subscribe();
        }

        private void OnDisable()
        {
            Unsubscribe();
        }

        /// <summary>
        /// Registers Sample only for a compiled, unreleased, active component, and only once.
        /// </summary>
        private void Subscribe()
        {
            if (subscribed || released || !initialized || this == null || !isActiveAndEnabled)
            {
                return;
            }
            // The per-frame hook: Sample runs each time MagicaCloth2's manager fires this
            // delegate.
            MagicaCloth2.MagicaManager.afterDelayedDelegate += Sample;
            subscribed = true;
        }

        private void Unsubscribe()
        {
            if (!subscribed)
            {
                return;
            }
            MagicaCloth2.MagicaManager.afterDelayedDelegate -= Sample;
            subscribed = false;
        }

        /// <summary>
        /// Trusts only offline artifacts matching their procedural source and closed skin contract.
        /// </summary>
        public static void ValidateBakedMesh(Mesh mesh, Matrix4x4[] expected)
        {
            // A slot passes when its bone indexes an expected bindpose and its weight is finite
            // and in 0..1, even when the weight is zero.
            bool Valid(int bone, float value) { return bone >= 0 && bone < expected.Length && float.IsFinite(value) && value >= 0 && value <= 1; }

            // Bone weights and bindposes can be read only from readable meshes.
            if (mesh == null || !mesh.isReadable || mesh.vertexCount == 0)
            {
                throw new InvalidOperationException("a rigged mesh must be readable and non-empty");
            }
            var bindposes = mesh.bindposes;
            var weights = mesh.boneWeights;
            // One bindpose per skin bone and one weight entry per vertex.
            if (bindposes.Length != expected.Length || weights.Length != mesh.vertexCount)
            {
                throw new InvalidOperationException("rigged mesh bone/weight arrays do not match this skin");
            }
            // Each bindpose must match the skin's rest pose per component within 0.00001.
            for (int bone = 0; bone < bindposes.Length; bone++)
            {
                for (int component = 0; component < 16; component++)
                {
                    if (!float.IsFinite(bindposes[bone][component]) || Mathf.Abs(bindposes[bone][component] - expected[bone][component]) > 0.00001f)
                    {
                        throw new InvalidOperationException("rigged mesh bindpose mismatch");
                    }
                }
            }
            for (int i = 0; i < weights.Length; i++)
            {
                var weight = weights[i];
                // The four weights must also sum to 1 within 0.0001.
                if (!Valid(weight.boneIndex0, weight.weight0) || !Valid(weight.boneIndex1, weight.weight1) || !Valid(weight.boneIndex2, weight.weight2) || !Valid(weight.boneIndex3, weight.weight3) || Mathf.Abs(weight.weight0 + weight.weight1 + weight.weight2 + weight.weight3 - 1) > 0.0001f)
                {
                    throw new InvalidOperationException(string.Format("invalid skin vertex {1} in {0}: ({2},{3}) ({4},{5}) ({6},{7}) ({8},{9})", mesh.name, i, weight.boneIndex0, weight.weight0, weight.boneIndex1, weight.weight1, weight.boneIndex2, weight.weight2, weight.boneIndex3, weight.weight3));
                }
            }
        }

        /// <summary>
        /// Converts authored influences into a four-slot bone weight by blending each curve's
        /// influences into one point on that curve.
        /// </summary>
        private BoneWeight Bind(Influence[] authored)
        {
            // Rejects null, empty or more than 32 influences, and any unknown curve, non-finite
            // value, negative weight or parameter outside the curve's control range.
            if (authored == null || authored.Length == 0 || authored.Length > 32 || authored.Any(v => v.curve < 0 || v.curve >= curves.Count || !float.IsFinite(v.parameter) || !float.IsFinite(v.weight) || v.weight < 0 || v.parameter < 0 || v.parameter > curves[v.curve].source.rest.Length - 1))
            {
                throw new InvalidOperationException("invalid binding");
            }
            // Each source curve contributes only its nearest pair of samples.
            var weights = new List<(int bone, float value)>();
            // Influences on the same curve are merged into one weighted mean position; curves
            // whose weights sum to zero are dropped.
            foreach (var source in authored.GroupBy(v => v.curve))
            {
                float sum = source.Sum(v => v.weight);
                if (sum <= 0)
                {
                    continue;
                }
                var curve = curves[source.Key];
                // Mean control parameter converted to sample units: 1.25 becomes 7.5 on a curve
                // with 13 samples.
                float parameter = Mathf.Clamp(source.Sum(v => v.parameter * v.weight) / sum * Subdivisions, 0, curve.count - 1);
                // The minimum keeps section + 1 in range; parameter 12 on 13 samples gives section
                // 11 and blend 1, so the whole weight lands on sample 12.
                int section = Mathf.Min(curve.count - 2, Mathf.FloorToInt(parameter));
                float blend = Mathf.Clamp01(parameter - section);
                // Continuing the example, 7.5 splits the curve's summed weight evenly between
                // samples 7 and 8.
                weights.Add((curve.start + section, sum * (1 - blend)));
                weights.Add((curve.start + section + 1, sum * blend));
            }
            // The four strongest samples are kept and renormalized.
            weights.Sort((a, b) => b.value.CompareTo(a.value));
            // Fewer than four entries are padded with zero weight on bone 0 so every slot is
            // filled.
            while (weights.Count < 4)
            {
                weights.Add((0, 0));
            }
            // Only the four strongest are kept, and dividing by their total makes the stored
            // weights sum to 1.
            float total = weights.Take(4).Sum(w => w.value);
            if (total < 0.0001f)
            {
                throw new InvalidOperationException("empty binding");
            }
            return new BoneWeight
            {
                boneIndex0 = weights[0].bone, weight0 = weights[0].value / total,
                boneIndex1 = weights[1].bone, weight1 = weights[1].value / total,
                boneIndex2 = weights[2].bone, weight2 = weights[2].value / total,
                boneIndex3 = weights[3].bone, weight3 = weights[3].value / total
            };
        }

        // Runs after MagicaCloth's delayed update; cuts itself loose once released.
        private void Sample()
        {
            // A released or destroyed instance removes itself from the delegate.
            if (released || this == null)
            {
                Unsubscribe();
                return;
            }
            // Nothing is posed before bones exist or while inactive.
            if (bones == null || !isActiveAndEnabled)
            {
                return;
            }
            using var span = Hitches.Measure("CurveSkin.Sample");
            foreach (var curve in curves)
            {
                // Refreshes driver and material poses relative to this skin before either path
                // reads them.
                curve.poses.Sample();
                if (curve.rigid)
                {
                    // Current section pose times inverse rest section: identity while the section
                    // is at rest, so the rest shape is moved as one rigid body.
                    var fitted = curve.poses.MaterialMatrix * curve.rigidRestToSection;
                    var rotation = fitted.rotation;
                    for (int i = 0; i < curve.count; i++)
                    {
                        int bone = curve.start + i;
                        curve.points[i] = fitted.MultiplyPoint3x4(curve.restPoints[i]);
                        curve.frames[i] = rotation * curve.restFrames[i];
                        publishedSurfacePoints[bone] = curve.points[i];
                        bones[bone].SetLocalPositionAndRotation(curve.points[i], curve.frames[i]);
                    }
                    continue;
                }
                // Each live control is the origin of its driver, expressed in skin space.
                for (int i = 0; i < curve.controls.Length; i++) { curve.controls[i] = curve.poses.Driver(i).MultiplyPoint3x4(Vector3.zero); }
                // The same spline object is updated in place and then sampled at the same
                // parameters as in Compile.
                curve.spline.Update(curve.controls);
                for (int i = 0; i < curve.count; i++)
                {
                    curve.points[i] = curve.spline.Evaluate(i / (float)Subdivisions);
                }
                int anchor = curve.source.anchor * Subdivisions;
                // Taken at the anchor's control parameter, which is the same place as sample
                // anchor * 6 that Frames uses.
                var tangent = curve.spline.Derivative(curve.source.anchor).normalized;
                // Material frame rotation since rest, identity without a material frame, followed
                // by the fit rotation.
                var carriage = (curve.materialFrame != null ? curve.poses.MaterialRotation * curve.materialBind : Quaternion.identity) * curve.fitRotation;
                // The rest tangent at the anchor, carried by that rotation.
                var materialAcross = carriage * (curve.restFrames[anchor] * Vector3.forward);
                // The rest up direction is carried by the same rotation and then turned from the
                // carried tangent onto the live tangent. This way it follows the material frame's
                // roll while staying perpendicular to the live curve.
                var across = Transport(carriage * (curve.restFrames[anchor] * Vector3.up), materialAcross, tangent);
                Frames(curve.spline, curve.tangents, curve.frames, anchor, across);
                // Physical twist adds each driver's own roll on top of the transported frames.
                if (curve.driverBind != null)
                {
                    for (int i = 0; i < curve.controls.Length; i++)
                    {
                        int bone = i * Subdivisions;
                        // Driver up since binding, flattened onto the plane perpendicular to the
                        // curve at that control.
                        var projected = Vector3.ProjectOnPlane(curve.poses.Driver(i).rotation * curve.driverBind[i] * curve.driverUp[i], curve.tangents[bone]);
                        // Roll in degrees from the frame's up to the driver's up around the
                        // tangent; a near-zero projection reuses the previous control's value, or
                        // 0 for the first.
                        float cumulative = projected.sqrMagnitude > 0.00001f
                            ? Vector3.SignedAngle(curve.frames[bone] * Vector3.up, projected, curve.tangents[bone])
                            : i > 0 ? curve.twist[i - 1] : 0;
                        // Unwrapped so neighbours never jump a full turn: previous 170 and
                        // measured -170 give DeltaAngle 20, so 190 is stored.
                        curve.twist[i] = i == 0 ? cumulative : curve.twist[i - 1] + Mathf.DeltaAngle(curve.twist[i - 1], cumulative);
                    }
                    for (int i = 0; i < curve.count; i++)
                    {
                        // Samples between controls k and k+1 lerp their twists; the final sample
                        // gets section n-2 and blend 1, so it takes the last control's twist.
                        int section = Mathf.Min(curve.controls.Length - 2, i / Subdivisions);
                        float blend = (i - section * Subdivisions) / (float)Subdivisions;
                        curve.frames[i] = Quaternion.AngleAxis(Mathf.Lerp(curve.twist[section], curve.twist[section + 1], blend), curve.tangents[i]) * curve.frames[i];
                    }
                }
                // Publishes points before SampleNeckAnimation reads curve 0's entries.
                for (int i = 0; i < curve.count; i++)
                {
                    int bone = curve.start + i;
                    publishedSurfacePoints[bone] = curve.points[i];
                    bones[bone].SetLocalPositionAndRotation(curve.points[i], curve.frames[i]);
                }
            }
            // Runs last so the neck bones see this frame's curve-0 points.
            SampleNeckAnimation();
        }

        // Shared with every component that must evaluate the same spline the renderer deforms.
        public static Vector3 Evaluate(Vector3[] points, float parameter) { return new WearableCurveSpline(points).Evaluate(parameter); }
        /// <summary>
        /// Builds a new spline from the given points on each call, matching the spline used here
        /// for the same points.
        /// </summary>
        public static float RefineClosestParameter(Vector3[] points, Vector3 point, float seed, float halfSpan) { return new WearableCurveSpline(points).ClosestParameter(point, seed, halfSpan); }

        /// <summary>
        /// Turns `across` by the rotation from one direction to another, then makes it a unit
        /// vector perpendicular to `to`.
        /// </summary>
        private static Vector3 Transport(Vector3 across, Vector3 from, Vector3 to)
        {
            // The rotation is skipped when the two directions are nearly opposite, where its axis
            // is not well defined, and only the projection is applied.
            if (Vector3.Dot(from, to) > -0.9999f)
            {
                across = Quaternion.FromToRotation(from, to) * across;
            }
            // Removing the component along `to` keeps the result perpendicular even when the
            // rotation was skipped.
            across = Vector3.ProjectOnPlane(across, to).normalized;
            if (across.sqrMagnitude < 0.01f)
            {
                // A vector parallel to `to` is replaced by a fixed perpendicular, using forward as
                // the reference when `to` is nearly vertical.
                across = Vector3.Cross(to, Mathf.Abs(to.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
            }
            return across;
        }

        // Parallel-transports the frame outward from the anchor in both directions.
        private static void Frames(WearableCurveSpline spline, Vector3[] tangents, Quaternion[] frames, int anchor, Vector3 normal)
        {
            // Each sample's unit tangent at parameter i / 6.
            for (int i = 0; i < tangents.Length; i++) { tangents[i] = spline.Derivative(i / (float)Subdivisions).normalized; }
            // from and to are the same here, so this only makes the seed normal perpendicular to
            // the anchor tangent.
            normal = Transport(normal, tangents[anchor], tangents[anchor]);
            // LookRotation looks along +Z with the provided normal as +Y.
            frames[anchor] = Quaternion.LookRotation(tangents[anchor], normal);
            // Each frame's up is carried from the previous sample onto the new tangent, which
            // limits roll between neighbours.
            for (int i = anchor + 1; i < frames.Length; i++)
            {
                frames[i] = Quaternion.LookRotation(tangents[i], Transport(frames[i - 1] * Vector3.up, tangents[i - 1], tangents[i]));
            }
            // The same carrying step, walking back from the anchor to the start.
            for (int i = anchor - 1; i >= 0; i--)
            {
                frames[i] = Quaternion.LookRotation(tangents[i], Transport(frames[i + 1] * Vector3.up, tangents[i + 1], tangents[i]));
            }
        }

        /// <summary>
        /// Destroying the component also undoes its changes.
        /// </summary>
        private void OnDestroy()
        {
            Release();
        }

        /// <summary>
        /// Re-enables the source renderers, hides the skins and frees the meshes this object created.
        /// </summary>
        public void Release()
        {
            // Unregisters before the early return so a repeated call still leaves no delegate
            // behind.
            Unsubscribe();
            // Only the first call restores renderers and frees meshes.
            if (released)
            {
                return;
            }
            released = true;
            initialized = false;
            if (this != null)
            {
                // Skipped once the component is destroyed, as during OnDestroy.
                enabled = false;
            }
            foreach (var renderer in originals)
            {
                if (renderer != null)
                {
                    renderer.enabled = true;
                }
            }
            foreach (var skin in skins)
            {
                if (skin != null)
                {
                    // Created renderers are only disabled; their objects stay children of this
                    // one.
                    skin.enabled = false;
                }
            }
            // Gives back neck mesh references before the owned mesh copies are destroyed.
            ReleaseNeckMeshes();
            foreach (var mesh in meshes)
            {
                if (mesh != null)
                {
                    // Destroy is used in play mode and DestroyImmediate in edit mode.
                    if (Application.isPlaying) { Destroy(mesh); } else { DestroyImmediate(mesh); }
                }
            }
            meshes.Clear();
        }
    }
}
