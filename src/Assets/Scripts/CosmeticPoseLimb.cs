using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// An imported robe may arrive as one rigid mesh for each visible facial or
    /// limb mark. Articulate only the actual props, while leaving every costume
    /// with ordinary limb skinning untouched.
    /// </summary>
    public sealed class CosmeticPoseLimb : MonoBehaviour
    {
        private Transform forearm;
        private Transform wrist;
        private float upperLength;
        private float lowerLength;
        /// Leg chain: a root, hip and knee bone bridge the wearer's hip to the
        /// boot's ankle so the boot mesh bends instead of riding as one slab.
        private Transform legRoot;
        private Transform hipBone;
        private Transform kneeBone;
        private Vector3 hipRest;
        private Vector3 ankleInBoot;
        private float legBindHalf;
        private readonly List<Mesh> skinMeshes = new List<Mesh>();

        /// <summary>Marks this limb as a leg carrying a boot rather than an arm.</summary>
        public bool foot;
        public bool right;
        public Vector3 restEnd;
        public float restLength;

        /// <summary>Was this limb successfully prepared for an authored pose?
        /// Legacy single-mesh props return false.</summary>
        public bool Articulated => forearm != null;

        /// <summary>Articulated children remain distinct pieces, so a host can
        /// socket a gauntlet to the wrist that actually moved.</summary>
        public Transform Elbow => forearm;
        public Transform Wrist => wrist;
        public float UpperLength => upperLength;
        public float LowerLength => lowerLength;
        private Vector3 origin;
        private bool initialized;

        /// <summary>
        /// Arms skin every child mesh onto a limb, forearm and wrist chain; legs go to BindLeg, and
        /// only when connected. A second call after success does nothing because the forearm
        /// already exists.
        /// </summary>
        public void Articulate(bool connected = true)
        {
            using var span = Hitches.Measure("Costume articulation");
            if (foot) { if (connected) BindLeg(); return; }
            if (forearm != null) return;

            var meshes = GetComponentsInChildren<MeshFilter>();
            if (meshes.Length == 0) return;
            foreach (var filter in meshes)
            {
                // One missing or unreadable mesh abandons the whole limb, so it never ends up half
                // skinned and stays a rigid prop.
                if (filter.sharedMesh == null || !filter.sharedMesh.isReadable) return;
            }

            origin = transform.localPosition;
            initialized = true;
            var reach = Vector3.Distance(origin, restEnd);
            // origin and initialized are already set here, so a limb shorter than 0.05 stays
            // unarticulated while Pose still uses the captured origin.
            if (reach < 0.05f) return;
            // The elbow sits just past the midpoint: a reach of 0.50 gives 0.26 upper and 0.24
            // lower.
            upperLength = reach * 0.52f;
            lowerLength = reach - upperLength;

            // Two named child sockets: the forearm starts at the elbow and the
            // wrist at the hand.
            forearm = ShapeKit.Socket(ShotSlug.LimbForearm, transform, Vector3.down * upperLength);
            wrist = ShapeKit.Socket("WristBone", forearm, Vector3.down * lowerLength);
            // BoneWeight indices 0 to 3 below address limb, forearm, wrist and parent socket in
            // exactly this order.
            var bones = new[] { transform, forearm, wrist, transform.parent };
            // Each bind pose maps limb space into that bone at rest, so these must be taken before
            // PoseArticulated rotates the limb. The parent entry is the limb's own local TRS,
            // because that is how the parent sees limb space.
            var binds = new[]
            {
                Matrix4x4.identity,
                Matrix4x4.Translate(Vector3.up * upperLength),
                Matrix4x4.Translate(Vector3.up * reach),
                Matrix4x4.TRS(transform.localPosition, transform.localRotation, transform.localScale),
            };

            foreach (var filter in meshes)
            {
                var source = filter.GetComponent<MeshRenderer>();
                if (source == null) continue;
                var mesh = Object.Instantiate(filter.sharedMesh);
                mesh.name += ShotSlug.LimbSkinnedPropSuffix;
                skinMeshes.Add(mesh);
                var localToLimb = WearableFitPose.RelativeMatrix(filter.transform, transform);
                // The inverse transpose keeps normals perpendicular under non-uniform scale;
                // tangents keep their w handedness sign.
                var normalMatrix = localToLimb.inverse.transpose;
                var vertices = mesh.vertices;
                var normals = mesh.normals;
                var tangents = mesh.tangents;
                var weights = new BoneWeight[vertices.Length];
                var lower = filter.name.ToLowerInvariant();
                var modular = lower.Contains(ShotSlug.LimbMarkFacePlate) || lower.Contains(ShotSlug.LimbMarkBackPlate) || lower == ShotSlug.LimbMarkAuraRoot;
                var hangingFoot = connected && (modular || lower.Contains(ShotSlug.LimbMarkFootHem));
                var wristMark = lower.Contains(ShotSlug.LimbMarkWristGauntlet);

                // Preserve each shipped ornament as one rigid piece whenever a
                // clean internal seam exists. Pieces with no internal seam
                // retain the conservative blend.
                var rigidBones = modular ? null : RigidPieceBones(mesh, localToLimb, reach);
                for (var i = 0; i < vertices.Length; i++)
                {
                    vertices[i] = localToLimb.MultiplyPoint3x4(vertices[i]);
                    if (normals.Length == vertices.Length) normals[i] = normalMatrix.MultiplyVector(normals[i]).normalized;
                    if (tangents.Length == vertices.Length)
                    {
                        var tangent = localToLimb.MultiplyVector(tangents[i]); var normalized = tangent.normalized;
                        tangents[i] = new Vector4(normalized.x, normalized.y, normalized.z, tangents[i].w);
                    }
                    // Vertices are now in limb space with the limb hanging along -Y, so yRatio is
                    // 0 at the shoulder and 1 at full reach: with reach 0.5, a vertex at y = -0.25
                    // gives 0.5.
                    var yRatio = -vertices[i].y / reach;
                    var lowerBlend = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.30f, 0.68f, yRatio));
                    // The wristMark test comes first, so a modular wrist piece never indexes
                    // rigidBones, which is null for modular meshes. Other modular pieces blend
                    // from limb to forearm between 30% and 68% of the reach.
                    weights[i] = wristMark || !modular
                        ? new BoneWeight { boneIndex0 = wristMark ? 2 : rigidBones[i], weight0 = 1 }
                        : new BoneWeight { boneIndex0 = 0, weight0 = 1 - lowerBlend, boneIndex1 = 1, weight1 = lowerBlend };

                    // A connected hanging piece near the top of the limb
                    // shares weight with the parent socket.
                    var followStrength = hangingFoot
                        ? 1 - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.08f, 0.27f, yRatio)) : 0f;
                    // This replaces the weight chosen above outright: above yRatio -0.08 the
                    // vertex follows only the parent, and by 0.27 the parent share has faded to
                    // zero.
                    if (followStrength > 0f)
                    {
                        weights[i] = new BoneWeight
                        {
                            boneIndex0 = 3, weight0 = followStrength,
                            boneIndex1 = 0, weight1 = 1 - followStrength
                        };
                    }
                }
                // Normals and tangents are written back only when the source mesh had one per
                // vertex.
                mesh.vertices = vertices; if (normals.Length == vertices.Length) mesh.normals = normals; if (tangents.Length == vertices.Length) mesh.tangents = tangents;
                mesh.boneWeights = weights; mesh.bindposes = binds; mesh.RecalculateBounds();

                var renderer = new GameObject(filter.name + ShotSlug.LimbSkinnedPropSuffix, typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>();
                renderer.gameObject.layer = gameObject.layer;
                renderer.transform.SetParent(transform, false);
                renderer.sharedMesh = mesh; renderer.bones = bones; renderer.rootBone = transform;
                renderer.sharedMaterials = source.sharedMaterials; renderer.shadowCastingMode = source.shadowCastingMode; renderer.receiveShadows = source.receiveShadows;
                // No vertex here carries more than two weights.
                renderer.quality = SkinQuality.Bone2;
                var materials = new MaterialPropertyBlock(); source.GetPropertyBlock(materials);
                renderer.SetPropertyBlock(materials);
                // Fixed bounds cover the whole possible swing, since recalculated bounds describe
                // only the rest shape and a raised arm could be culled.
                renderer.localBounds = new Bounds(Vector3.down * reach * 0.4f, Vector3.one * (reach * 2f + 0.6f));
                // The rigid original is hidden and its wind driver stopped, so only the skinned
                // copy draws and moves.
                source.enabled = false;
                var wind = filter.GetComponent<FlightClothWind>(); if (wind != null) wind.enabled = false;
            }

            // The wrist cuff follows the wrist bone.
            foreach (var childTransform in GetComponentsInChildren<Transform>())
            if (childTransform.name == ShotSlug.CosmeticWristCuff) childTransform.SetParent(wrist, true);
            // Settles the new chain at rest. SolveArm clamps restEnd to 98.5% of full reach, so
            // the resting arm keeps a slight bend.
            PoseArticulated(restEnd, Quaternion.identity);
        }

        /// <summary>
        /// Union-find with path halving groups vertices into connected pieces, and each whole piece
        /// gets one bone from its mean height ratio: above 0.87 the wrist, above 0.48 the forearm,
        /// otherwise the limb.
        /// </summary>
        private static int[] RigidPieceBones(Mesh mesh, Matrix4x4 matrix, float length)
        {
            var vertices = mesh.vertices; var triangles = mesh.triangles; var parents = new int[vertices.Length];
            for (var i = 0; i < parents.Length; i++) parents[i] = i;
            int Root(int i) { while (parents[i] != i) { parents[i] = parents[parents[i]]; i = parents[i]; } return i; }
            void Join(int a, int b) => parents[Root(a)] = Root(b);

            // Exporters commonly duplicate vertices along seams. Treat
            // coincident coordinates as one physical point, then follow
            // actual triangles.
            var coincident = new Dictionary<Vector3Int, int>();
            for (var i = 0; i < vertices.Length; i++)
            {
                // Positions snap to a 0.00001 grid in mesh space, so split copies within one cell
                // join. A vertex used by no triangle and sharing no cell stays a piece of its own.
                var p = vertices[i]; var key = new Vector3Int(Mathf.RoundToInt(p.x * 100000), Mathf.RoundToInt(p.y * 100000), Mathf.RoundToInt(p.z * 100000));
                if (coincident.TryGetValue(key, out var existing)) Join(i, existing); else coincident.Add(key, i);
            }
            for (var i = 0; i < triangles.Length; i += 3) { Join(triangles[i], triangles[i + 1]); Join(triangles[i], triangles[i + 2]); }

            var sum = new float[vertices.Length]; var count = new int[vertices.Length];
            // Every root counts at least itself, so the division below never sees a zero count.
            for (var i = 0; i < vertices.Length; i++) { var root = Root(i); sum[root] += -matrix.MultiplyPoint3x4(vertices[i]).y / length; count[root]++; }
            var piece = new int[vertices.Length];
            for (var i = 0; i < vertices.Length; i++)
            {
                var root = Root(i); var ratio = sum[root] / count[root];
                piece[i] = ratio > 0.87f ? 2 : (ratio > 0.48f ? 1 : 0);
            }
            return piece;
        }

        /// <summary>Analytic circle-circle limb IK: the side preference
        /// produces a stable outside elbow bend. The requested hand is clamped
        /// to the arm's reachable range.</summary>
        public static void SolveArm(Vector3 shoulder, Vector3 requested, float upper, float lower, float side, out Vector3 elbow, out Vector3 hand)
        {
            // A zero-length request falls back to straight down.
            var request = requested - shoulder;
            var direction = request.sqrMagnitude > 0.000001f ? request.normalized : Vector3.down;
            // The clamp keeps the shoulder, elbow and hand triangle non-degenerate, so the square
            // root below never sees a negative and the arm never locks fully straight.
            var distance = Mathf.Clamp(request.magnitude, Mathf.Abs(upper - lower) + 0.001f, (upper + lower) * 0.985f);
            hand = shoulder + direction * distance;
            // Place the elbow on the wearer's side, slightly forward, so the
            // circle intersection is deterministic.
            var along = (upper * upper - lower * lower + distance * distance) / (2f * distance);
            // along is the elbow's distance along the shoulder to hand line, and from is its
            // offset off that line: upper 0.26, lower 0.24 and distance 0.40 give 0.2125 and about
            // 0.150.
            var from = Mathf.Sqrt(Mathf.Max(0f, upper * upper - along * along));
            var bias = Vector3.ProjectOnPlane(new Vector3(side, -0.15f, -0.4f), direction);
            // When the side bias lies along the reach direction its projection vanishes, so
            // forward is used instead.
            if (bias.sqrMagnitude < 0.0001f) bias = Vector3.ProjectOnPlane(Vector3.forward, direction);
            elbow = shoulder + direction * along + bias.normalized * from;
        }

        private void PoseArticulated(Vector3 requested, Quaternion handRotation)
        {
            SolveArm(origin, requested, upperLength, lowerLength, right ? 1f : -1f,
                     out var elbow, out var hand);
            // The limb aims its -Y at the elbow. The forearm's rotation cancels the parent's so
            // that its own -Y lands on the hand.
            var upperRotation = Quaternion.FromToRotation(Vector3.down, elbow - origin);
            var wristTarget = Quaternion.FromToRotation(Vector3.down, hand - elbow);
            // Clears any stretch left by the rigid-prop path in Pose, which would distort the
            // skinned chain.
            transform.localScale = Vector3.one;
            transform.localRotation = upperRotation;
            forearm.localRotation = Quaternion.Inverse(upperRotation) * wristTarget;
            wrist.localRotation = handRotation;
        }

        private void OnDestroy()
        {
            // The leg root hangs under the boot socket, not under this limb, so it would otherwise
            // outlive it.
            if (legRoot != null)
            {
                // The leg root lives beside this limb, so it is removed with it.
                if (Application.isPlaying) Destroy(legRoot.gameObject);
                else DestroyImmediate(legRoot.gameObject);
            }
            // The skinned meshes are runtime copies owned by this component: Destroy during play,
            // DestroyImmediate in the editor.
            foreach (var baked in skinMeshes)
            if (baked != null) { if (Application.isPlaying) Destroy(baked); else DestroyImmediate(baked); }
        }

        /// <summary>True once the boot has been bound into its own skinned
        /// leg chain.</summary>
        public bool HasLeg => legRoot != null;

        private void BindLeg()
        {
            // At most one boot mesh is bound, because the loop returns after the first usable one.
            if (legRoot != null) return;
            var meshes = GetComponentsInChildren<MeshFilter>();
            foreach (var filter in meshes)
            {
                if (filter.name != ShotSlug.BootToken) continue; // only the boot mesh enters the leg
                if (filter.sharedMesh == null || !filter.sharedMesh.isReadable) continue;
                var source = filter.GetComponent<MeshRenderer>();
                if (source == null || !source.enabled) continue;

                origin = transform.localPosition; initialized = true;
                var bootSocket = transform.parent;
                ankleInBoot = new Vector3(0f, 0.285f, -0.030f); // boot local frame (ankle about here)
                var ankleRest = bootSocket.InverseTransformPoint(transform.TransformPoint(ankleInBoot));
                hipRest = new Vector3(ankleRest.x, 0.66f, ankleRest.z); // above the skirt hem
                // legBindHalf is half the hip to ankle height: an ankle at 0.10 under the 0.66 hip
                // gives 0.28.
                legBindHalf = (hipRest.y - ankleRest.y) * 0.5f;
                // This leaves the whole method with legRoot still null, so HasLeg stays false and
                // a later call can try again.
                if (legBindHalf < 0.030f) return; // degenerate rig: no leg

                // Root at the boot socket, hip bone hip→knee, knee bone
                // knee→ankle.
                legRoot = ShapeKit.Socket("CosmeticLegRoot", bootSocket, Vector3.zero);
                legRoot.gameObject.layer = gameObject.layer;
                var midRest = (hipRest + ankleRest) * 0.5f;
                hipBone = ShapeKit.Socket("CosmeticHipBone", legRoot, hipRest);
                kneeBone = ShapeKit.Socket("CosmeticKneeBone", legRoot, midRest);

                var mesh = Object.Instantiate(filter.sharedMesh);
                mesh.name += ShotSlug.LimbLegBakedSuffix;
                skinMeshes.Add(mesh);
                // Vertices move into leg-root space, where the hip and knee bones live.
                var localToRoot = legRoot.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                var vertices = mesh.vertices;
                var top = float.MinValue; var bottom = float.MaxValue;
                for (var i = 0; i < vertices.Length; i++)
                {
                    vertices[i] = localToRoot.MultiplyPoint3x4(vertices[i]);
                    bottom = Mathf.Min(bottom, vertices[i].y); top = Mathf.Max(top, vertices[i].y);
                }
                // Height band from the top of the boot (0) down to its bottom
                // (1): the mesh is stretched from hip to ankle and blends from
                // the hip bone to the knee bone around the middle.
                var weights = new BoneWeight[vertices.Length];
                for (var i = 0; i < vertices.Length; i++)
                {
                    // The ratio is 0 at the boot's top and 1 at its bottom. Only height is
                    // remapped while x and z keep their shape. A flat mesh with top equal to
                    // bottom maps every vertex to the hip.
                    var ratio = Mathf.InverseLerp(top, bottom, vertices[i].y);
                    var y = Mathf.Lerp(hipRest.y, ankleRest.y, ratio);
                    var newA = new Vector3(vertices[i].x, y, vertices[i].z);
                    vertices[i] = newA;
                    // The knee bone takes over between 35% and 65% of the height.
                    var hipWeight = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 0.65f, ratio));
                    weights[i] = new BoneWeight { boneIndex0 = 0, weight0 = 1 - hipWeight, boneIndex1 = 1, weight1 = hipWeight };
                }
                mesh.vertices = vertices; mesh.boneWeights = weights;
                // Both bones rest unrotated at unit scale, so their bind poses are plain
                // translations to hipRest and midRest.
                mesh.bindposes = new[] { Matrix4x4.Translate(-hipRest), Matrix4x4.Translate(-midRest) };
                // The source normals were never carried over and the height remap changed the
                // surface, so normals and tangents are rebuilt.
                mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();

                var renderer = legRoot.gameObject.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMesh = mesh; renderer.bones = new[] { hipBone, kneeBone };
                renderer.rootBone = legRoot;
                renderer.sharedMaterials = source.sharedMaterials; renderer.shadowCastingMode = source.shadowCastingMode; renderer.receiveShadows = source.receiveShadows;
                renderer.quality = SkinQuality.Bone2;
                var materials = new MaterialPropertyBlock(); source.GetPropertyBlock(materials);
                renderer.SetPropertyBlock(materials);
                // Bounds are fixed instead of recalculated, since the bones carry the mesh away
                // from its bind shape.
                renderer.localBounds = new Bounds(hipRest + Vector3.down * 0.30f, Vector3.one * 1.6f);
                source.enabled = false;
                var wind = filter.GetComponent<FlightClothWind>(); if (wind != null) wind.enabled = false;
                PoseLeg();
                return;
            }
        }

        /// <summary>Pose the leg bones from the live boot position: hip at its
        /// rest joint, knee pushed slightly forward off the hip/ankle line,
        /// both bones aimed along the actual hip/knee/ankle line.</summary>
        public void PoseLeg()
        {
            if (legRoot == null) return;
            var ankle = legRoot.InverseTransformPoint(transform.TransformPoint(ankleInBoot));
            var toAnkle = ankle - hipRest;
            var forward = Vector3.ProjectOnPlane(Vector3.forward, toAnkle);
            // When the ankle lies straight along forward the projection vanishes, so up becomes
            // the bend direction.
            if (forward.sqrMagnitude < 1e-5f) forward = Vector3.up;
            // A shorter leg pushes the knee further forward: 0.30 gives (0.42 - 0.30) * 0.60 =
            // 0.072, and at 0.40 or more the floor of 0.012 holds.
            var kneeBias = Mathf.Clamp((0.42f - toAnkle.magnitude) * 0.60f, 0.012f, 0.100f);
            var knee = (hipRest + ankle) * 0.5f + forward.normalized * kneeBias;
            PoseLegBone(hipBone, hipRest, knee);
            PoseLegBone(kneeBone, knee, ankle);
        }

        private void PoseLegBone(Transform bone, Vector3 start, Vector3 end)
        {
            bone.localPosition = start;
            bone.localRotation = Quaternion.FromToRotation(Vector3.down, end - start);
            // Each bone's rest segment is legBindHalf long, so Y scale is the live length over it:
            // 0.35 over 0.28 gives 1.25. The bones exist only when legBindHalf is at least 0.030.
            bone.localScale = new Vector3(1f, Vector3.Distance(start, end) / legBindHalf, 1f);
        }

        /// <summary>
        /// footRotation turns the boot on a leg and becomes the hand rotation on an articulated
        /// arm.
        /// </summary>
        public void Pose(Vector3 handDelta, Quaternion footRotation)
        {
            // Captures origin lazily when Articulate never ran.
            if (!initialized) { initialized = true; origin = transform.localPosition; }
            if (foot)
            {
                transform.localPosition = origin + handDelta;
                transform.localRotation = footRotation;
                if (HasLeg) PoseLeg();
                return;
            }
            if (forearm != null) { PoseArticulated(restEnd + handDelta, footRotation); return; }
            // Rigid props are aimed at the target and stretched along Y: target 0.6 over
            // restLength 0.4 gives 1.5. The stretch is kept within 0.5 to 1.8, and restLength is
            // floored at 0.01.
            var target = restEnd + handDelta - origin;
            transform.localRotation = Quaternion.FromToRotation(Vector3.down, target.normalized);
            transform.localScale = new Vector3(1f, Mathf.Clamp(target.magnitude / Mathf.Max(0.01f, restLength), 0.5f, 1.8f), 1f);
        }

        /// <summary>Slot 0/2 left and 1/3 right.</summary>
        internal int ReplaySlot => (foot ? 2 : 0) + (right ? 1 : 0);

        /// <summary>
        /// The replay methods read hip and knee or forearm and wrist bones, which exist only when
        /// this is true.
        /// </summary>
        internal bool ReplayJointsAvailable => foot ? HasLeg : Articulated;

        internal ReplayLimbPose CaptureReplayJoints() => new ReplayLimbPose
        {
            slot = ReplaySlot,
            root = ReplayJointPose.Capture(transform),
            first = ReplayJointPose.Capture(foot ? hipBone : forearm),
            second = ReplayJointPose.Capture(foot ? kneeBone : wrist)
        };

        /// <summary>Publish already-sampled bone poses, interpolated between
        /// two replay samples.</summary>
        internal void ApplyReplayJoints(ReplayLimbPose a, ReplayLimbPose b, float t)
        {
            ReplayJointPose.Apply(transform, a.root, b.root, t);
            ReplayJointPose.Apply(foot ? hipBone : forearm, a.first, b.first, t);
            ReplayJointPose.Apply(foot ? kneeBone : wrist, a.second, b.second, t);
        }

        /// <summary>Steers the limb from an imported dance curve at runtime.
        /// Legs move the boot and bend the hip/knee chain; arms whose wrist
        /// would pass through a body shape are pushed outward and re-solved,
        /// then all joints blend toward the pose by weight.</summary>
        public void PoseImported(CelebrationClip.Limb pose, float weight,
            WearableSurfaces surfaces = null)
        {
            if (!initialized) { initialized = true; origin = transform.localPosition; }
            if (foot)
            {
                if (!HasLeg) return;
                // hip here is the end of the hip bone, the knee point; both segments use their
                // rest length legBindHalf.
                var hip = hipRest + pose.upper.normalized * legBindHalf;
                var ankle = hip + pose.lower.normalized * legBindHalf;
                var rotation = Quaternion.Slerp(transform.localRotation, pose.endRotation, weight);
                // Places the boot so that its ankle point, rotated and scaled with it, lands on
                // the target ankle.
                var trailing = ankle - rotation * Vector3.Scale(ankleInBoot, transform.localScale);
                transform.localPosition = Vector3.Lerp(transform.localPosition, trailing, weight);
                transform.localRotation = rotation;
                // The ankle is read back after blending, because with weight below 1 the boot
                // stops short of the target.
                var finalAnkle = legRoot.InverseTransformPoint(transform.TransformPoint(ankleInBoot));
                // The knee blends by the same weight from the straight midpoint toward the posed
                // knee.
                hip = Vector3.Lerp((hipRest + finalAnkle) * 0.5f, hip, weight);
                PoseLegBone(hipBone, hipRest, hip); PoseLegBone(kneeBone, hip, finalAnkle);
                return;
            }
            // Only the articulated chain takes imported arm poses.
            if (!Articulated) return;
            var upper = pose.upper; var lower = pose.lower;
            if (surfaces != null)
            {
                // Reconstruct the unconstrained wrist and test it against the
                // body shapes. A reach already clear keeps the dance's own arc;
                // only an inward crossing is pushed out along the side ray and
                // re-solved.
                var unconstrained = origin + upper * upperLength + lower * lowerLength;
                var wristWorld = base.transform.parent.TransformPoint(unconstrained);
                var outward = base.transform.parent.TransformDirection(
                    right ? Vector3.right : Vector3.left).normalized;
                // The 0.075 side margin is in parent space, scaled to world by the parent's
                // largest stretch.
                var sideToWorld = 0.075f * WearableSurfaces.MaximumStretch(
                    base.transform.parent.localToWorldMatrix);
                var clear = 0f;
                // Only the first BodyShapeCount shapes are tested. The largest exit among those
                // containing the wrist sets the push.
                for (var i = 0; i < surfaces.BodyShapeCount; i++)
                {
                    WearableSurfaces.WorldShape(surfaces.Shapes[i], out var a,
                        out var b, out var r);
                    var reach = r + sideToWorld;
                    if (WearableBodyShell.DistanceToSegment(wristWorld, a, b) >= reach) continue;
                    clear = Mathf.Max(clear, WearableBodyShell.RayExit(
                        wristWorld, outward, a, b, reach));
                }
                if (clear > 0f)
                {
                    // Pushes 0.004 past the exit so the re-solved wrist sits just outside the
                    // shape.
                    unconstrained = base.transform.parent.InverseTransformPoint(
                        wristWorld + outward * (clear + 0.004f));
                    SolveArm(origin, unconstrained, upperLength, lowerLength,
                        right ? 1f : -1f, out var elbow, out var solvedHand);
                    upper = (elbow - origin).normalized;
                    lower = (solvedHand - elbow).normalized;
                }
            }
            // Each target is made relative to its parent before blending: the forearm cancels the
            // upper rotation and the wrist cancels the lower one. weight 0 keeps the current pose
            // and 1 snaps to the dance.
            var upperRotation = Quaternion.FromToRotation(Vector3.down, upper);
            var lowerRotation = Quaternion.FromToRotation(Vector3.down, lower);
            transform.localRotation = Quaternion.Slerp(transform.localRotation, upperRotation, weight);
            forearm.localRotation = Quaternion.Slerp(forearm.localRotation, Quaternion.Inverse(upperRotation) * lowerRotation, weight);
            wrist.localRotation = Quaternion.Slerp(wrist.localRotation, Quaternion.Inverse(lowerRotation) * pose.endRotation, weight);
        }
    }
}
