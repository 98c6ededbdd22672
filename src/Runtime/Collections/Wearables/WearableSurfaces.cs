/*
 * Builds and keeps posed the Magica capsule contacts that a worn garment collides with, without
 * adding any other cloth simulation. Create collects body capsules from an authored recipe or a
 * generated shell, fits one capsule per arm bone from posed skin vertices, then adds the neck
 * envelope and head and face capsules, pairing each shape with a MagicaCapsuleCollider under one
 * root object. Shapes are grouped by anchor bone into frames that mirror that anchor in the
 * simulation space, and Sample drives every frame. LateUpdate switches contacts with the wearer's
 * visibility, while Release and OnDestroy remove the root, the neck objects and the simulation
 * space.
 */
using System.Collections.Generic;
using System.Linq;
using MagicaCloth2;
using UnityEngine;
using static UnityEngine.Mathf;
using static caa.eei;

namespace Torrinex {
    // Worn clothing gets character contact volumes, but never another cloth
    // simulation around its skeleton. Avatar-authored capsules form a body
    // shell. Otherwise a shell is generated from the avatar, and the arms are
    // fitted from the posed limb skins. The garment remains the only moving
    // cloth body.
    [DefaultExecutionOrder(150)]
    public sealed class WearableSurfaces : MonoBehaviour {
        /// <summary>
        /// Body shapes come first (BodyShapeCount of them), then fitted arm shapes. Index i pairs
        /// with followers[i], and the Bind loop in Create depends on that order.
        /// </summary>
        private readonly List<WearableSurfaceRecipe.Capsule> shapes = new();
        private readonly List<MagicaCapsuleCollider> followers = new();
        /// <summary>
        /// Every collider gathered here: body followers, whatever the neck envelope appends, and
        /// head and face captures. LateUpdate toggles all of them and Release disables them.
        /// </summary>
        private readonly List<ColliderComponent> contacts = new();
        private readonly List<GameObject> neckObjects = new();
        /// <summary>
        /// Kept parallel by index with neckFollowers: envelope capsules first, then head and face
        /// capsules.
        /// </summary>
        private readonly List<WearableSurfaceRecipe.Capsule> neckShapes = new();
        private readonly List<MagicaCapsuleCollider> neckFollowers = new();
        private readonly List<WearableSurfaceFrame> frames = new();
        private Transform presentation;
        /// <summary>
        /// Null until the first LateUpdate, so the first visibility check always differs and is
        /// applied to every contact.
        /// </summary>
        private bool? contactsVisible;
        public WearableSimulationSpace Space { get; private set; }
        public IReadOnlyList<WearableSurfaceRecipe.Capsule> Shapes => shapes;
        public IReadOnlyList<WearableSurfaceRecipe.Capsule> HeadShapes => neckShapes;
        public IReadOnlyList<ColliderComponent> Contacts => contacts;
        public int ArmShapeCount { get; private set; }
        public int BodyShapeCount { get; private set; }
        public bool AuthoredBody { get; private set; }

        public static WearableSurfaces Create(Transform presentation) {
            using var _ = Hitches.Measure(btb());
            var root = new GameObject(btC());
            var surfaces = root.AddComponent<WearableSurfaces>();
            surfaces.presentation = presentation;
            var appearance = presentation.GetComponentInParent<WizardAppearance>();
            // The space is rooted at the enclosing WizardAppearance when there is one, and
            // otherwise at the presentation itself.
            surfaces.Space = WearableSimulationSpace.Create(
                appearance != null ? appearance.transform : presentation);
            // Any failure below releases the partly built root and its contacts before the
            // exception is rethrown.
            try {
                var avatar = presentation.Find(BAS());
                var recipe = avatar.GetComponent<WearableSurfaceRecipe>();
                if (recipe != null) {
                    recipe.ValidateForUse();
                    surfaces.AuthoredBody = true;
                    surfaces.shapes.AddRange(recipe.capsules);
                }
                else {
                    surfaces.shapes.AddRange(WearableBodyShell.Generate(avatar));
                }
                // Recorded before arms are added, so this count covers only the authored or
                // generated body shell.
                surfaces.BodyShapeCount = surfaces.shapes.Count;

                // Limbs flagged as feet are skipped, so only the remaining limbs receive fitted
                // capsules.
                foreach (var limb in avatar.GetComponentsInChildren<CosmeticPoseLimb>()
                    .Where(l => !l.foot)) {
                    surfaces.AddArm(limb);
                }
                // One follower per shape, arm shapes included, so followers stays index-aligned
                // with shapes.
                foreach (var shape in surfaces.shapes) {
                    var follower = new GameObject(btc());
                    follower.transform.SetParent(root.transform, false);
                    var capsule = follower.AddComponent<MagicaCapsuleCollider>();
                    capsule.direction = MagicaCapsuleCollider.Direction.Y_Axis;
                    surfaces.followers.Add(capsule);
                    surfaces.contacts.Add(capsule);
                }

                var envelope = new WearableNeckEnvelope(
                    avatar,
                    presentation.Find(bfJ()),
                    presentation.Find(Bbc()),
                    presentation);
                envelope.AddContacts(
                    surfaces.contacts,
                    surfaces.neckObjects);
                foreach (var item in surfaces.neckObjects) {
                    var collider = item.GetComponent<MagicaCapsuleCollider>();
                    var localSize = collider.GetSize();
                    surfaces.neckFollowers.Add(collider);
                    // The follower is simulated in its anchor frame; the contact remains
                    // parented under this root for Magica discovery.
                    var linear = (localSize.z - localSize.x * 2f) * .5f;
                    var local = Matrix4x4.TRS(item.transform.localPosition,
                        item.transform.localRotation, item.transform.localScale);
                    surfaces.neckShapes.Add(new WearableSurfaceRecipe.Capsule {
                        anchor = item.transform.parent,
                        a = local.MultiplyPoint3x4(Vector3.up * linear),
                        b = local.MultiplyPoint3x4(Vector3.down * linear),
                        radius = localSize.x * MaximumStretch(local)
                    });
                    // Reparenting happens only after the shape has been captured in the old
                    // parent's space, which stays its anchor. Scale is then reset because the
                    // radius already includes that stretch.
                    item.transform.SetParent(root.transform, false);
                    item.transform.localScale = Vector3.one;
                }
                // The body is autonomous, but its head and face still remain
                // part of the cosmetic precedence. These present bones therefore
                // provide deliberate parent exceptions for later-layer anatomy.
                foreach (var name in new[] { bfJ(), Bbc(), Brf() }) {
                    var part = presentation.Find(name);
                    if (part == null) continue;
                    foreach (var shape in WearableBodyShell.Generate(part, true)) {
                        var capture = new GameObject(btD());
                        capture.transform.SetParent(root.transform, false);
                        var collider = capture.AddComponent<MagicaCapsuleCollider>();
                        collider.direction = MagicaCapsuleCollider.Direction.Y_Axis;
                        surfaces.neckShapes.Add(shape);
                        surfaces.neckFollowers.Add(collider);
                        surfaces.contacts.Add(collider);
                    }
                }
                // One frame per anchor bone, so Space.Mirror runs once per anchor however many
                // shapes share it.
                var byAnchor = new Dictionary<Transform, WearableSurfaceFrame>();
                void Bind(WearableSurfaceRecipe.Capsule shape,
                    MagicaCapsuleCollider collider) {
                    if (!byAnchor.TryGetValue(shape.anchor, out var frame)) {
                        frame = new WearableSurfaceFrame(
                            surfaces.Space.Mirror(shape.anchor), root.transform);
                        byAnchor.Add(shape.anchor, frame);
                        surfaces.frames.Add(frame);
                    }
                    frame.Add(shape, collider);
                }
                for (var index = 0; index < surfaces.shapes.Count; index++)
                    Bind(surfaces.shapes[index], surfaces.followers[index]);
                for (var index = 0; index < surfaces.neckShapes.Count; index++)
                    Bind(surfaces.neckShapes[index], surfaces.neckFollowers[index]);
                // Sampled once here so colliders already have poses before the first LateUpdate.
                surfaces.Sample();
                return surfaces;
            }
            catch {
                surfaces.Release();
                throw;
            }
        }

        /// <summary>
        /// Adds one fitted capsule per bone that carries enough skin weight; limbs that are not
        /// articulated contribute nothing.
        /// </summary>
        private void AddArm(CosmeticPoseLimb limb) {
            if (!limb.Articulated) {
                return;
            }
            var groups = new Dictionary<Transform, List<Vector3>>();
            // Fit in the actual wrist/hand posed pieces, not rest-pose lattices.
            foreach (var skin in limb.GetComponentsInChildren<SkinnedMeshRenderer>()
                .Where(renderer => renderer.enabled)) {
                var vertices = skin.sharedMesh.vertices;
                var weights = skin.sharedMesh.boneWeights;
                var bones = skin.bones;
                var bindposes = skin.sharedMesh.bindposes;
                // Evaluate every influence against the pose's original skinning
                // transforms; otherwise a multi-bone vertex is transformed again
                // through an already-moved bone and can collapse a fitted capsule.
                var skinMatrices = bones.Select((bone, index) => WearableFitPose.RelativeMatrix(
                    bone, skin.transform) * bindposes[index]).ToArray();
                var toAnchors = bones.Select(bone =>
                    WearableFitPose.RelativeMatrix(skin.transform, bone)).ToArray();
                // Overwrites the local vertex array with posed positions as a weighted blend over
                // up to four influences; zero weights are skipped.
                for (var vertex = 0; vertex < vertices.Length; vertex++) {
                    var p = vertices[vertex];
                    var weight = weights[vertex];
                    var deformed = Vector3.zero;
                    void Add(int bone, float value) { if (value > 0f) deformed += skinMatrices[bone].MultiplyPoint3x4(p) * value; }
                    Add(weight.boneIndex0, weight.weight0);
                    Add(weight.boneIndex1, weight.weight1);
                    Add(weight.boneIndex2, weight.weight2);
                    Add(weight.boneIndex3, weight.weight3);
                    vertices[vertex] = deformed;
                }

                // A vertex joins every qualifying bone group, not only its strongest one. With
                // weights 0.7, 0.2 and 0.1 it lands under the first two bones and is ignored by
                // the third, which is below 0.15.
                for (var vertex = 0; vertex < vertices.Length; vertex++) {
                    var weight = weights[vertex];
                    void Add(int index, float value) {
                        if (value < .15f || index >= bones.Length) {
                            return;
                        }
                        var bone = bones[index];
                        // Only the limb's parent bone and bones inside the limb's own hierarchy
                        // are fitted.
                        if (bone == null || (bone != limb.transform.parent &&
                            !bone.IsChildOf(limb.transform))) {
                            return;
                        }
                        // An authored body shell is the collision for its own
                        // anchor bones.
                        if (AuthoredBody && shapes.Any(s => s.anchor == bone)) {
                            return;
                        }
                        if (!groups.TryGetValue(bone, out var points)) {
                            groups.Add(bone, points = new List<Vector3>());
                        }
                        points.Add(toAnchors[index].MultiplyPoint3x4(vertices[vertex]));
                    }
                    Add(weight.boneIndex0, weight.weight0);
                    Add(weight.boneIndex1, weight.weight1);
                    Add(weight.boneIndex2, weight.weight2);
                    Add(weight.boneIndex3, weight.weight3);
                }
            }
            // One capsule is fitted per bone group, in bone space, and appended after the body
            // shapes.
            foreach (var pair in groups) {
                shapes.Add(WearableBodyShell.Fit(pair.Key, pair.Value));
                ++ArmShapeCount;
            }
        }

        /// <summary>
        /// Converts a shape's anchor-local endpoints to world space and scales its radius by the
        /// anchor's largest stretch.
        /// </summary>
        public static void WorldShape(WearableSurfaceRecipe.Capsule shape,
            out Vector3 a, out Vector3 b, out float radius) {
            var matrix = shape.anchor.localToWorldMatrix;
            a = matrix.MultiplyPoint3x4(shape.a);
            b = matrix.MultiplyPoint3x4(shape.b);
            radius = shape.radius * MaximumStretch(matrix);
        }

        /// <summary>
        /// Returns an upper bound on how much the matrix's 3x3 part can lengthen any vector. Each
        /// column's squared length plus its absolute dot products with the other two columns bounds
        /// the largest eigenvalue of the column Gram matrix. Uniform scale 2 gives sqrt(4) = 2;
        /// scale (1, 3, 1) gives 3.
        /// </summary>
        public static float MaximumStretch(Matrix4x4 matrix) {
            var x = (Vector3)matrix.GetColumn(0);
            var y = (Vector3)matrix.GetColumn(1);
            var z = (Vector3)matrix.GetColumn(2);
            var xy = Abs(Vector3.Dot(x, y));
            var xz = Abs(Vector3.Dot(x, z));
            var yz = Abs(Vector3.Dot(y, z));
            return Sqrt(Max(x.sqrMagnitude + xy + xz,
                Max(y.sqrMagnitude + xy + yz, z.sqrMagnitude + xz + yz)));
        }

        /// <summary>
        /// Signed distance from a point to the nearest body or arm capsule surface, negative inside
        /// one. Neck and head shapes are not included, and an empty list yields positive infinity.
        /// </summary>
        public float Clearance(Vector3 point) {
            var best = float.PositiveInfinity;
            foreach (var shape in shapes) {
                WorldShape(shape, out var a, out var b, out var radius);
                best = Min(best, WearableBodyShell.DistanceToSegment(point, a, b) - radius);
            }
            return best;
        }

        public void Sample() {
            using var _ = Hitches.Measure(btd());
            foreach (var frame in frames)
                frame.Sample();
        }

        /// <summary>
        /// If the presentation is gone, everything built for it is torn down.
        /// </summary>
        private void LateUpdate() {
            using var _ = Hitches.Measure(btE());
            if (presentation == null) {
                Release();
                return;
            }
            var visible = presentation.gameObject.activeInHierarchy;
            // Colliders are touched only when visibility changes.
            if (contactsVisible != visible) {
                foreach (var contact in contacts)
                    if (contact != null && contact.enabled != visible)
                        contact.enabled = visible;
                contactsVisible = visible;
            }
            // Contacts follow the wearer's visibility; the followers are only
            // sampled while the wearer is visible.
            if (visible) Sample();
        }

        /// <summary>
        /// Disabling contacts and deactivating the root take effect at once, while Destroy
        /// completes later in the frame.
        /// </summary>
        public void Release() {
            foreach (var contact in contacts)
                if (contact != null) contact.enabled = false;
            foreach (var item in neckObjects) if (item != null) Destroy(item);
            gameObject.SetActive(false);
            Destroy(gameObject);
        }

        /// <summary>
        /// Destroying the root by any route also removes the neck objects and the separate
        /// simulation space object.
        /// </summary>
        private void OnDestroy() {
            foreach (var item in neckObjects)
                if (item != null) Destroy(item);
            if (Space != null) Destroy(Space.gameObject);
        }
    }
}
