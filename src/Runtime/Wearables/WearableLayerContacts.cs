/*
 * Builds capsule colliders from one group of wearable rigs (sources) and adds them to the cloth of
 * another group (receivers) that share one simulation space. Install checks both groups and binds
 * hanging receivers to the nearest source attachment frame. It then turns each source's bone
 * chains into segments whose radii grow from the baked skinned vertices, while rigid
 * single-root-bone skins become shell capsules held in surface frames. BindPoseFrames links each
 * segment end to a cached chain of local transforms, and LateUpdate recomposes those chains each
 * frame to move and resize the capsules. Release or destruction removes the colliders from the
 * receivers and destroys their shared parent object.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MagicaCloth2;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// Capsule contacts between wearable layers. Source bone chains become capsule segments sized from the
    /// skinned mesh; rigidly skinned parts become baked capsule shells. All contacts live under one child of
    /// the receivers' simulation space and are added to every receiving cloth.
    /// </summary>
    [DefaultExecutionOrder(250)]
    public sealed class WearableLayerContacts : MonoBehaviour
    {
        /// <summary>
        /// Cloth rigs that receive the colliders, copied from the Install argument; receivers[0]
        /// hosts this component and supplies the simulation space used throughout.
        /// </summary>
        private WearableRig[] receivers;
        /// <summary>
        /// Every ColliderComponent under the contacts object, gathered once at the end of Install;
        /// Cleanup removes exactly these from each receiver's collider list.
        /// </summary>
        private ColliderComponent[] shapes;
        /// <summary>
        /// Set once by Cleanup; after that, LateUpdate, ContactCount, Bound and any further cleanup
        /// treat the component as gone.
        /// </summary>
        private bool released;
        private bool validatePose;
        private float maxPoseError;
        /// <summary>
        /// When set, LateUpdate compares each published segment with positions and scale recomputed
        /// straight from the bones, and folds the gap into MaxPoseError.
        /// </summary>
        public bool ValidatePose
        {
            get
            {
                return validatePose;
            }
            set
            {
                validatePose = value;
            }
        }
        /// <summary>
        /// Largest deviation seen while validating, in world units. It only grows, and it becomes
        /// float.MaxValue when a published size falls outside its tolerance band or the error is
        /// NaN or infinite.
        /// </summary>
        public float MaxPoseError
        {
            get
            {
                return maxPoseError;
            }
            private set
            {
                maxPoseError = value;
            }
        }
        /// <summary>
        /// Bone-chain capsules kept after Install, which are only those that at least one baked
        /// vertex touched.
        /// </summary>
        private readonly List<Segment> segments = new List<Segment>();
        /// <summary>
        /// Shell capsule groups for rigid single-bone skins; each is sampled at the start of
        /// LateUpdate.
        /// </summary>
        private readonly List<WearableSurfaceFrame> fixedFrames = new List<WearableSurfaceFrame>();
        /// <summary>
        /// Cached bone transforms between segment ends and the simulation space source, ordered so
        /// that every parent comes before its children.
        /// </summary>
        private readonly List<PoseFrame> poseFrames = new List<PoseFrame>();
        /// <summary>
        /// One entry per source rig that has kept segments, holding that rig's current stretch.
        /// </summary>
        private readonly List<SourceFrame> sourceFrames = new List<SourceFrame>();
        /// <summary>
        /// Child of the receivers' simulation space that owns every collider object, so destroying
        /// it removes them all.
        /// </summary>
        private GameObject contacts;
        public int ContactCount
        {
            get
            {
                // Zero before shapes are gathered and after release.
                if (!released)
                {
                    if (shapes != null)
                    {
                        return shapes.Length;
                    }
                    else
                    {
                        return 0;
                    }
                }
                else
                {
                    return 0;
                }
            }
        }
        public bool Bound
        {
            get
            {
                // One missing receiver, or one whose cloth is unbound, absent or disabled, makes
                // this false.
                return !released && shapes != null && receivers != null && !receivers.Any((r) => r == null || !r.BoundCloth || r.Cloth == null || !r.Cloth.enabled);
            }
        }
        /// <summary>
        /// Throws if receivers[0] already carries an unreleased instance, if any rig is null or
        /// uses a different simulation space than receivers[0], or if a rig is in both groups. On
        /// any later failure the partly built component is released before the exception continues.
        /// </summary>
        public static void Install(WearableRig[] receivers, WearableRig[] sources)
        {
            using (Hitches.Span h = Hitches.Measure("WearableLayerContacts.Install.Total"))
            {
                // An empty group returns before any component or object is created, so there is
                // nothing to release.
                if (receivers.Length == 0 || sources.Length == 0)
                {
                    return;
                }
                // Released instances are ignored because Destroy only takes effect later, so a
                // released component may still be attached.
                if (receivers[0].GetComponents<WearableLayerContacts>().Any<WearableLayerContacts>((c) => !c.released))
                {
                    throw new System.InvalidOperationException(string.Concat("Grouped cater garments may install shared collision geometry only once: ", receivers[0].name));
                }
                // Every rig must match receivers[0]'s simulation space, since all contact
                // positions are computed through that one space.
                if (receivers.Concat<WearableRig>(sources).Any((r) => r == null || r.SimulationSpace != receivers[0].SimulationSpace) || receivers.Intersect<WearableRig>(sources).Any())
                {
                    throw new System.InvalidOperationException(string.Concat("Grouped garments may not share a source or collision simulation space across item boundaries. Receiver=", receivers[0].name));
                }
                WearableLayerContacts contacts = receivers[0].gameObject.AddComponent<WearableLayerContacts>();
                // Cloned, so later changes to the caller's array do not alter which cloths Cleanup
                // touches.
                contacts.receivers = (WearableRig[])receivers.Clone();
                contacts.contacts = new GameObject("WearableLayerContacts");
                // The contacts should be grouped with the collidees, not the collider.
                contacts.contacts.transform.SetParent(receivers[0].SimulationSpace.transform, false);
                // One scratch mesh serves every BakeMesh call in BindMount and below, and the
                // finally block destroys it however Install ends.
                Mesh baked = new Mesh();
                try
                {
                    foreach (WearableRig receiver in receivers)
                    {
                        // Mount binding runs before any collider exists and only reads source
                        // meshes.
                        BindMount(receiver, sources, baked);
                    }
                    foreach (WearableRig source in sources)
                    {
                        WearableCurveItem curveItem = source.GetComponentInParent<WearableCurveItem>();
                        // Sources inside a curve item contribute only through the item's root,
                        // which builds segments from the curve's render bones instead of the rig's
                        // own bones.
                        if (curveItem == null || source == curveItem.Root)
                        {
                            WearableCurveSkin curve = curveItem != null ? curveItem.Skin : null;
                            Transform[] bones = curve != null ? Enumerable.Range(0, curve.RenderBoneCount).Select(curve.SurfaceBone).ToArray() : source.Bones;
                            List<Segment> segments = new List<Segment>();
                            for (int i = 0; i < bones.Length; i++)
                            {
                                // In a curve, render bone i links back to i-1 only when both lie
                                // on the same curve and their source indices are consecutive, e.g.
                                // 4 and 5 join but 5 and 7 do not. Otherwise the rig's parent
                                // index decides, and a negative value starts a new chain.
                                int parent = curve != null
                                    ? i > 0 && curve.CurveForBone(i) == curve.CurveForBone(i - 1) && curve.SourceBoneIndex(i) == curve.SourceBoneIndex(i - 1) + 1 ? i - 1 : -1
                                    : source.ParentIndex(i);
                                if (parent >= 0)
                                {
                                    // The rig's stretch at install is stored as scale, so later
                                    // radii can be rescaled by the ratio of live to install
                                    // stretch.
                                    segments.Add(new Segment { source = source, a = bones[parent], b = bones[i], scale = Scale(source), curve = curve, pointA = parent, pointB = i });
                                }
                            }
                            // A source with no parented bone adds nothing, not even a rigid shell.
                            if (segments.Count == 0) continue;
                            // Bone origins in world space through the simulation space, the same
                            // frame toReceiver maps vertices into.
                            Dictionary<Transform, Vector3> points = bones.ToDictionary(b => b, b => Point(source, b));
                            foreach (SkinnedMeshRenderer renderer in source.Skins.Distinct())
                            {
                                Transform[] palette = renderer.bones;
                                // Plain rigs skip a renderer whose palette does not begin with the
                                // rig's first bone, since the shell path uses one index into both
                                // the renderer's bind poses and the rig's bones.
                                if (palette.Length == 0 || (curve == null && palette[0] != source.Bones[0])) continue;
                                renderer.BakeMesh(baked);
                                BoneWeight[] weights = renderer.sharedMesh.boneWeights;
                                // The first vertex's main bone is the candidate rigid bone; an
                                // empty mesh gives -1 and skips the shell path.
                                int fixedBone = weights.Length != 0 ? weights[0].boneIndex0 : -1;
                                // Shell path: no curve, the candidate is a root bone, and every
                                // vertex puts more than 0.9999 of its weight on it.
                                if (curve == null && fixedBone >= 0 && source.ParentIndex(fixedBone) < 0 && weights.All((w) => w.weight0 > 0.9999f && w.boneIndex0 == fixedBone))
                                {
                                    Transform anchor = source.Bones[fixedBone];
                                    Mesh local = UnityEngine.Object.Instantiate(renderer.sharedMesh);
                                    Vector3[] localVertices = local.vertices;
                                    // The fixed bone's bind pose carries the copied vertices from
                                    // mesh space into that bone's local space, so the shell is
                                    // described relative to the anchor.
                                    Matrix4x4 fromAnchor = local.bindposes[fixedBone];
                                    for (int i = 0; i < localVertices.Length; i++) localVertices[i] = fromAnchor.MultiplyPoint3x4(localVertices[i]);
                                    local.vertices = localVertices;
                                    local.RecalculateBounds();
                                    // The temporary MeshFilter object exists so
                                    // WearableBodyShell.Generate has a mesh to read; it and the
                                    // copied mesh are destroyed in the finally block, which also
                                    // runs on the continue below.
                                    GameObject surface = new GameObject("UnityFixedSurface", typeof(MeshFilter), typeof(MeshRenderer));
                                    try
                                    {
                                        surface.GetComponent<MeshFilter>().sharedMesh = local;
                                        WearableSurfaceFrame frame = new WearableSurfaceFrame(source.SimulationSpace.Mirror(anchor), contacts.contacts.transform);
                                        List<WearableSurfaceRecipe.Capsule> capsules = WearableBodyShell.Generate(surface.transform, false);
                                        RecordBake(local, capsules.Count, source.name, receivers[0].name);
                                        foreach (WearableSurfaceRecipe.Capsule capsule in capsules)
                                        {
                                            GameObject child = new GameObject("UnityFixedCapsule");
                                            child.transform.SetParent(contacts.contacts.transform, false);
                                            MagicaCapsuleCollider collider = child.AddComponent<MagicaCapsuleCollider>();
                                            collider.direction = MagicaCapsuleCollider.Direction.Y;
                                            WearableSurfaceRecipe.Capsule anchored = capsule;
                                            anchored.anchor = anchor;
                                            frame.Add(anchored, collider);
                                        }
                                        contacts.fixedFrames.Add(frame);
                                        // A renderer handled as a shell adds nothing to segment
                                        // radii.
                                        continue;
                                    }
                                    finally
                                    {
                                        UnityEngine.Object.Destroy(surface);
                                        UnityEngine.Object.Destroy(local);
                                    }
                                }
                                // Maps baked vertices from renderer space to world through the
                                // simulation space, matching the points dictionary.
                                Matrix4x4 toReceiver = source.SimulationSpace.transform.localToWorldMatrix * WearableFitPose.RelativeMatrix(renderer.transform, source.SimulationSpace.Source);
                                Vector3[] vertices = baked.vertices;
                                for (int i = 0; i < vertices.Length; i++)
                                {
                                    Vector3 p = toReceiver.MultiplyPoint3x4(vertices[i]);
                                    float best = float.PositiveInfinity;
                                    Segment owner = null;
                                    BoneWeight w = weights[i];
                                    // True when the vertex has a nonzero weight on a palette slot
                                    // that holds this bone.
                                    bool Uses(Transform bone, ref BoneWeight weight)
                                    {
                                        return (weight.weight0 > 0f && palette[weight.boneIndex0] == bone)
                                            || (weight.weight1 > 0f && palette[weight.boneIndex1] == bone)
                                            || (weight.weight2 > 0f && palette[weight.boneIndex2] == bone)
                                            || (weight.weight3 > 0f && palette[weight.boneIndex3] == bone);
                                    }
                                    foreach (Segment segment in segments)
                                    {
                                        // A vertex can only widen segments whose end bones it is
                                        // weighted to.
                                        if (!Uses(segment.a, ref w) && !Uses(segment.b, ref w)) continue;
                                        // Any segment a weighted vertex touches gets at least 6
                                        // mm, even when another segment ends up owning the vertex.
                                        segment.radius = Mathf.Max(segment.radius, 0.006f);
                                        float distance = WearableBodyShell.DistanceToSegment(p, points[segment.a], points[segment.b]);
                                        if (distance < best) { best = distance; owner = segment; }
                                    }
                                    if (owner != null)
                                    {
                                        // Only the nearest weighted segment grows to hold the
                                        // vertex plus 6 mm; a vertex 20 mm from its nearest
                                        // segment makes that radius at least 26 mm.
                                        owner.radius = Mathf.Max(owner.radius, best + 0.006f);
                                    }
                                }
                            }
                            foreach (Segment segment in segments)
                            {
                                // A radius still at zero means no vertex touched the segment, so
                                // it gets no collider and is not kept.
                                if (segment.radius <= 0f) continue;
                                GameObject contact = new GameObject("CoCoaSegment");
                                contact.transform.SetParent(contacts.contacts.transform, false);
                                segment.contact = contact.AddComponent<MagicaCapsuleCollider>();
                                segment.contact.direction = MagicaCapsuleCollider.Direction.Y;
                                segment.contactTransform = contact.transform;
                                contacts.segments.Add(segment);
                            }
                        }
                    }
                    // Frames are bound and LateUpdate is run once here, so every capsule has a
                    // pose and size before the colliders reach the cloths.
                    contacts.BindPoseFrames();
                    contacts.LateUpdate();
                    // Collects segment capsules and shell capsules alike.
                    contacts.shapes = contacts.contacts.GetComponentsInChildren<ColliderComponent>();
                    foreach (WearableRig receiver in receivers)
                    {
                        receiver.Cloth.SerializeData.colliderCollisionConstraint.colliderList.AddRange(contacts.shapes);
                        receiver.Cloth.SetParameterChange();
                    }
                }
                catch
                {
                    // Release unregisters whatever was already added and destroys the contacts
                    // object and this component before the rethrow.
                    contacts.Release();
                    throw;
                }
                finally
                {
                    UnityEngine.Object.Destroy(baked);
                }
            }
        }

        // Optional dump of a baked fixed surface together with the number of capsules generated for it,
        // enabled by an environment variable naming the output directory.
        [System.Serializable]
        private sealed class BakeSample
        {
            public string source;
            public string receiver;
            public int contacts;
            public Vector3[] vertices;
        }
        private static void RecordBake(Mesh mesh, int contacts, string source, string receiver)
        {
            // Samples are written only when this environment variable names a directory.
            string directory = System.Environment.GetEnvironmentVariable("COCOA_UNITY_BAKE_SAMPLES");
            if (string.IsNullOrEmpty(directory))
            {
                return;
            }
            System.IO.Directory.CreateDirectory(directory);
            BakeSample sample = new BakeSample { source = source, receiver = receiver, contacts = contacts, vertices = mesh.vertices };
            // The static counter numbers files across all installs, e.g. 0000.json then 0001.json;
            // the vertices are the anchor-space ones from the copied mesh.
            File.WriteAllText(Path.Combine(directory, string.Concat(bakeSequence++.ToString("D4"), ".json")), JsonUtility.ToJson(sample, true));
        }
        private static int bakeSequence;

        /// <summary>
        /// Binds a hanging receiver to the attachment frame of the source surface nearest its grip.
        /// Receivers that already have a frame, have neither a hanger nor an attachment-only
        /// recipe, or lack exactly one qualifying pin are left as they are.
        /// </summary>
        private static void BindMount(WearableRig receiver, WearableRig[] sources, Mesh baked)
        {
            if (receiver.AttachmentFrame != null) return;
            WearableRecipe recipe = receiver.GetComponent<WearableRecipe>();
            WearableHanger hanger = receiver.GetComponent<WearableHanger>();
            if (hanger == null && (recipe == null || !recipe.attachmentOnly)) return;
            // A pin qualifies only if some bone has it as its parent index, i.e. the pin holds
            // part of the chain.
            int[] pins = receiver.Pins.Where((p) => receiver.Bones.Length > 0 && Enumerable.Range(0, receiver.Bones.Length).Any((int i) => receiver.ParentIndex(i) == p)).ToArray();
            if (pins.Length != 1) return;
            // The grip is the pin bone's origin in the receiver's own space, where the mesh
            // distances are also measured.
            Vector3 grip = WearableFitPose.RelativeMatrix(receiver.Bones[pins[0]], receiver.transform).MultiplyPoint3x4(Vector3.zero);
            // The starting best acts as a capture radius: a source surface must come strictly
            // closer than the hanger radius, or the recipe radius plus padding, to be chosen.
            float best = hanger != null ? hanger.radius : recipe.radius + recipe.contactPadding;
            Transform bestSource = null;
            foreach (WearableRig source in sources)
            {
                if (source.AttachmentFrame == null) continue;
                WearableCurveItem curveItem = source.GetComponentInParent<WearableCurveItem>();
                // Only a curve item's root rig uses the curve path; any other rig inside the item
                // is handled as a plain rig.
                WearableCurveSkin curve = curveItem != null && curveItem.Root == source ? curveItem.Skin : null;
                // Maps each surface bone transform to its render index for the vertex filter
                // below.
                Dictionary<Transform, int> palette = curve != null ? Enumerable.Range(0, curve.RenderBoneCount).ToDictionary(curve.SurfaceBone, i => i) : null;
                foreach (SkinnedMeshRenderer renderer in source.Skins.Distinct())
                {
                    // A plain renderer counts only when it is rigidly skinned to a pinned bone
                    // that matches the rig's bone at the same index.
                    bool rigidIdentity = curve == null && WearableConvexCompound.RigidBone(renderer, out int fixedBone) && fixedBone < source.Bones.Length && renderer.bones[fixedBone] == source.Bones[fixedBone] && source.Pins.Contains(fixedBone);
                    if (curve == null && !rigidIdentity) continue;
                    renderer.BakeMesh(baked);
                    if (curve != null)
                    {
                        // The coordinate is a centreline projection. Use only
                        // surface rings bound to the curve itself; sleeve forks
                        // and drawstring cores must not become pinch fabric.
                        Transform[] bones = renderer.bones;
                        bool[] curveOnly = renderer.sharedMesh.boneWeights.Select((BoneWeight w) =>
                        {
                            bool Accept(int bone, float weight)
                            {
                                // Zero-weight slots never disqualify a vertex.
                                if (weight <= 0f) return true;
                                // An influence counts when its bone is a surface render bone whose
                                // source index, divided by six, lies between pinned rig bones:
                                // index 9 needs pins 2 and 3, while index 12 needs only pin 3.
                                return palette.TryGetValue(bones[bone], out int render)
                                    && curve.CurveForBone(render) == CurveAxis.Surface
                                    && source.Pins.Contains(Mathf.FloorToInt(curve.SourceBoneIndex(render) / 6f) + 1)
                                    && source.Pins.Contains(Mathf.CeilToInt(curve.SourceBoneIndex(render) / 6f) + 1);
                            }
                            return Accept(w.boneIndex0, w.weight0) && Accept(w.boneIndex1, w.weight1) && Accept(w.boneIndex2, w.weight2) && Accept(w.boneIndex3, w.weight3);
                        }).ToArray();
                        int[] triangles = baked.triangles;
                        List<int> selected = new List<int>();
                        // A triangle is kept only when all three corners passed, so the query sees
                        // just the pinned curve surface.
                        for (int i = 0; i < triangles.Length; i += 3)
                        {
                            if (curveOnly[triangles[i]] && curveOnly[triangles[i + 1]] && curveOnly[triangles[i + 2]])
                            {
                                selected.Add(triangles[i]); selected.Add(triangles[i + 1]); selected.Add(triangles[i + 2]);
                            }
                        }
                        // With no such triangle the renderer is skipped; the next BakeMesh refills
                        // the scratch mesh.
                        if (selected.Count == 0) continue;
                        baked.triangles = selected.ToArray();
                    }
                    float distance = new WearableMeshQuery(baked, WearableFitPose.RelativeMatrix(renderer.transform, receiver.transform)).Distance(grip);
                    // Curve distances are compared by magnitude.
                    if (curve != null) distance = Mathf.Abs(distance);
                    // On a tie the earlier source is kept.
                    if (distance >= best) continue;
                    best = distance;
                    bestSource = source.AttachmentFrame;
                }
            }
            if (bestSource != null) receiver.BindAttachmentFrame(bestSource);
        }
        /// <summary>
        /// World position of a bone's origin, found from its transform relative to the simulation
        /// space source and then through the simulation space transform.
        /// </summary>
        private static Vector3 Point(WearableRig rig, Transform bone)
        {
            return rig.SimulationSpace.transform.TransformPoint(WearableFitPose.RelativeMatrix(bone, rig.SimulationSpace.Source).MultiplyPoint3x4(Vector3.zero));
        }
        /// <summary>
        /// Largest axis stretch of the rig's transform taken to world through the simulation space;
        /// radii scale by the ratio of this value to its install value.
        /// </summary>
        private static float Scale(WearableRig rig)
        {
            return WearableSurfaces.MaximumStretch(rig.SimulationSpace.transform.localToWorldMatrix * WearableFitPose.RelativeMatrix(rig.transform, rig.SimulationSpace.Source));
        }
        /// <summary>
        /// One capsule between two bones, or between two render points of a curve. radius holds the
        /// size at install stretch, scale holds that stretch, and pointA and pointB are render
        /// indices used only for curves.
        /// </summary>
        private sealed class Segment
        {
            public WearableRig source;
            public Transform a, b;
            public WearableCurveSkin curve;
            public int pointA, pointB;
            public PoseFrame frameA, frameB;
            public SourceFrame owner;
            public float radius, scale;
            public MagicaCapsuleCollider contact;
            public Transform contactTransform;
        }
        /// <summary>
        /// Cached world matrix of one transform, composed as the parent matrix times the local TRS;
        /// a null parent stands for the simulation space matrix.
        /// </summary>
        private sealed class PoseFrame
        {
            public Transform source;
            public PoseFrame parent;
            public Matrix4x4 matrix;
        }
        /// <summary>
        /// Per-rig stretch, refreshed in each LateUpdate from the matrix of the rig's own
        /// transform.
        /// </summary>
        private sealed class SourceFrame
        {
            public WearableRig source;
            public PoseFrame frame;
            public float scale;
        }
        private void BindPoseFrames()
        {
            // This is not a discovery step; WearableLayerContacts.Install has
            // already accepted these source segments. Tick only their rigid
            // bone hierarchy and retain per-source scale rather than rebinding
            // collider and bone arrays every update.
            Transform space = receivers[0].SimulationSpace.Source;
            Dictionary<Transform, PoseFrame> frames = new Dictionary<Transform, PoseFrame>();
            // Memoised walk from a transform up to the simulation space source; it returns null at
            // that source and throws for anything outside it.
            PoseFrame Bind(Transform source)
            {
                if (source == space) return null;
                if (frames.TryGetValue(source, out PoseFrame frame)) return frame;
                if (source == null || !source.IsChildOf(space))
                    throw new System.InvalidOperationException("A wearable collision source is outside its simulation space.");
                // The parent is bound before this frame is added, so poseFrames lists parents
                // ahead of children and LateUpdate can compose every matrix in one pass.
                frame = new PoseFrame { source = source, parent = Bind(source.parent) };
                frames.Add(source, frame);
                poseFrames.Add(frame);
                return frame;
            }
            Dictionary<WearableRig, SourceFrame> sources = new Dictionary<WearableRig, SourceFrame>();
            foreach (Segment segment in segments)
            {
                if (!sources.TryGetValue(segment.source, out SourceFrame source))
                {
                    source = new SourceFrame { source = segment.source, frame = Bind(segment.source.transform) };
                    sources.Add(segment.source, source);
                    sourceFrames.Add(source);
                }
                segment.owner = source;
                // Curve segments take both ends from the curve transform's frame, because their
                // end points are surface points in that frame.
                segment.frameA = Bind(segment.curve != null ? segment.curve.transform : segment.a);
                segment.frameB = segment.curve != null ? segment.frameA : Bind(segment.b);
            }
        }
        /// <summary>
        /// Signed gap from point to the nearest segment capsule surface, negative inside, or
        /// positive infinity when there are no segments. With current set it uses live bone
        /// positions and a rescaled radius. Otherwise it reads the published collider, whose ends
        /// sit half the length minus the radius from the centre: length 0.1 and radius 0.02 put
        /// them 0.03 to either side. Shell capsules are not checked.
        /// </summary>
        public float MovingClearance(Vector3 point, bool current)
        {
            float best = float.PositiveInfinity;
            foreach (Segment segment in segments)
            {
                // Segments whose source rig is gone are skipped.
                if (segment.source == null) continue;
                Vector3 a, b;
                float radius;
                if (current)
                {
                    a = Point(segment.source, segment.a);
                    b = Point(segment.source, segment.b);
                    radius = segment.radius * Scale(segment.source) / segment.scale;
                }
                else
                {
                    Vector3 s = segment.contact.GetSize();
                    radius = s.x;
                    a = segment.contact.transform.TransformPoint(Vector3.up * (s.z * 0.5f - radius));
                    b = segment.contact.transform.TransformPoint(Vector3.down * (s.z * 0.5f - radius));
                }
                best = Mathf.Min(best, WearableBodyShell.DistanceToSegment(point, a, b) - radius);
            }
            return best;
        }

        /// <summary>
        /// Execution order 250 runs this after default-order scripts, so bone poses set by those
        /// scripts in the same frame are read.
        /// </summary>
        private void LateUpdate()
        {
            if (released) return;
            using (Hitches.Span h = Hitches.Measure("WearableLayerContacts.LateUpdate.Sample"))
            {
                foreach (WearableSurfaceFrame frame in fixedFrames) frame.Sample();
                // Root of every pose chain; a null frame anywhere below stands for this matrix.
                Matrix4x4 space = receivers[0].SimulationSpace.transform.localToWorldMatrix;
                foreach (PoseFrame item in poseFrames)
                {
                    // A destroyed transform keeps its last matrix.
                    if (item.source == null) continue;
                    item.source.GetLocalPositionAndRotation(out Vector3 position, out Quaternion rotation);
                    item.matrix = (item.parent != null ? item.parent.matrix : space) * Matrix4x4.TRS(position, rotation, item.source.localScale);
                }
                foreach (SourceFrame source in sourceFrames)
                {
                    if (source.source == null) continue;
                    source.scale = WearableSurfaces.MaximumStretch(source.frame != null ? source.frame.matrix : space);
                }
                foreach (Segment segment in segments)
                {
                    // When the source rig is destroyed, the collider is disabled but stays
                    // registered.
                    if (segment.source == null) { segment.contact.enabled = false; continue; }
                    Vector3 a = (segment.frameA != null ? segment.frameA.matrix : space).GetColumn(3);
                    Vector3 b = (segment.frameB != null ? segment.frameB.matrix : space).GetColumn(3);
                    if (segment.curve != null)
                    {
                        // Curve segments take their end points from the curve's
                        // published surface points in the curve's current frame.
                        Matrix4x4 curveFrame = segment.frameA != null ? segment.frameA.matrix : space;
                        a = curveFrame.MultiplyPoint3x4(segment.curve.PublishedSurfacePoint(segment.pointA));
                        b = curveFrame.MultiplyPoint3x4(segment.curve.PublishedSurfacePoint(segment.pointB));
                    }
                    // Update a single transform. Separate position and rotation updates
                    // publish multiple component write sequences per segment per tick.
                    segment.contactTransform.SetPositionAndRotation((a + b) * 0.5f, (b - a).sqrMagnitude > 1e-10f ? Quaternion.FromToRotation(Vector3.up, b - a) : Quaternion.identity);
                    // The radius follows the rig's stretch: 0.02 at install stretch 1.0 becomes
                    // 0.03 at stretch 1.5.
                    float radius = segment.radius * segment.owner.scale / segment.scale;
                    // The length spans both caps, so it is the end point distance plus twice the
                    // radius.
                    Vector3 size = new Vector3(radius, radius, Vector3.Distance(a, b) + 2 * radius);
                    // Only publish a new size when the radius changed or the length
                    // drifted outside a one millimetre band, so the collider is not
                    // republished every frame.
                    Vector3 currentSize = segment.contact.GetSize();
                    if (Mathf.Abs(currentSize.x - radius) > 1e-6f
                        || currentSize.z < size.z
                        || currentSize.z - size.z > 0.001f)
                    {
                        // The extra 0.5 mm accepts a needed length between the published length
                        // minus 1 mm and the published length; published 0.1005 tolerates 0.1003
                        // but republishes for 0.1006 or 0.0994.
                        segment.contact.SetSize(new Vector3(radius, radius, size.z + 0.0005f));
                        segment.contact.UpdateParameters();
                    }
                    if (ValidatePose)
                    {
                        // Compares the published end points and radius with values recomputed
                        // directly from the bones and Scale.
                        float error = Mathf.Max(Vector3.Distance(a, Point(segment.source, segment.a)), Vector3.Distance(b, Point(segment.source, segment.b)));
                        error = Mathf.Max(error, Mathf.Abs(radius - segment.radius * Scale(segment.source) / segment.scale));
                        Vector3 published = segment.contact.GetSize();
                        // These tolerances are slightly wider than the republish rule, so a size
                        // that rule accepts is not flagged.
                        if (Mathf.Abs(published.x - radius) > 2e-6f || published.z < size.z - 1e-6f || published.z - size.z > 0.001001f) error = float.MaxValue;
                        MaxPoseError = float.IsNaN(error) || float.IsInfinity(error) ? float.MaxValue : Mathf.Max(MaxPoseError, error);
                    }
                }
            }
        }
        /// <summary>
        /// A second call does nothing. Destroy removes the component later, and OnDestroy then
        /// finds the cleanup already done.
        /// </summary>
        public void Release()
        {
            if (released) return;
            Cleanup();
            UnityEngine.Object.Destroy(this);
        }
        /// <summary>
        /// Runs once: it unregisters the shapes from each remaining receiver's cloth and destroys
        /// the contacts object that holds every collider.
        /// </summary>
        private void Cleanup()
        {
            if (released) return;
            released = true;
            enabled = false;
            if (shapes != null && receivers != null)
            {
                foreach (WearableRig receiver in receivers)
                {
                    if (receiver == null || receiver.Cloth == null) continue;
                    receiver.Cloth.SerializeData.colliderCollisionConstraint.colliderList.RemoveAll((c) => shapes.Contains(c));
                    receiver.Cloth.SetParameterChange();
                }
            }
            if (contacts != null) UnityEngine.Object.Destroy(contacts);
        }
        private void OnDestroy()
        {
            // Destroying the component or its object unregisters the colliders even when Release
            // was never called.
            Cleanup();
        }
    }
}
