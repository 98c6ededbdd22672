/*
 * Replaces the motion of a single pinned bone chain with a chain of jointed rigid bodies,
 * simulated in a private local-physics scene, and writes the resulting poses back onto the bones.
 * Install checks the rig and adds the component, then Build creates the scene. Build walks the
 * chain from the root pin, creating one dynamic body per bone, each jointed to the previous body
 * or to a kinematic anchor. It also adds kinematic copies of the cloth's capsule colliders and,
 * under a diagnostic flag, mesh surfaces, then disables the rig and hooks Simulate after
 * MagicaManager's delayed stage. All bodies live in a frame shifted by the simulation source
 * origin, stepped at a fixed 120 Hz, and OnDestroy unhooks, unloads the scene and frees created
 * meshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MagicaCloth2;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Torrinex
{
    public sealed class WearableRigidComparison : MonoBehaviour
    {
        /// <summary>
        /// Counts comparison scenes created and not yet unloaded: incremented in Build straight
        /// after CreateScene, decremented in OnDestroy only while that scene is still valid.
        /// </summary>
        static int _liveScenes;
        /// <summary>
        /// Largest vertex distance found when checking a convex-compound source mesh against the
        /// baked bind pose; it stays 0 unless TORRINEX_COMPOUND_MODEL is set and a terminal skin
        /// qualifies.
        /// </summary>
        float _sourceError;

        public static int LiveScenes { get => _liveScenes; private set => _liveScenes = value; }
        public float CompoundSourceError { get => _sourceError; private set => _sourceError = value; }

        /// <summary>
        /// Adds the component to the rig's GameObject and builds it; if Build throws, the component
        /// is destroyed and the exception rethrown, so a half-built comparison is not left on the
        /// rig.
        /// </summary>
        public static WearableRigidComparison Install(WearableRig[] rigs)
        {
            if (rigs.Length != 1)
            {
                throw new InvalidOperationException("ragdoll comparison is single-root");
            }
            var rig = rigs[0];
            var hanger = rig.GetComponent<WearableHanger>();
            var recipe = rig.GetComponent<WearableRecipe>();
            if (hanger == null && (recipe == null || !recipe.attachmentOnly))
            {
                throw new InvalidOperationException("the skirt path needs a hanger unless the compound installed the attachment-only ribbon");
            }
            // A root is a pin that is the parent of at least one bone; for example, with pins {0,
            // 3} where bone 1 has parent 0 and nothing has parent 3, the roots are {0}.
            var roots = rig.Pins.Where(p => Enumerable.Range(0, rig.Bones.Length).Any(i => rig.ParentIndex(i) == p)).ToArray();
            if (roots.Length != 1)
            {
                throw new InvalidOperationException("ragdoll comparison is single-root");
            }
            // rig and root must be assigned before Build, which reads both.
            var comparison = rig.gameObject.AddComponent<WearableRigidComparison>();
            comparison.rig = rig;
            comparison.root = roots[0];
            try
            {
                comparison.Build(hanger, recipe);
                return comparison;
            }
            catch
            {
                UnityEngine.Object.Destroy(comparison);
                throw;
            }
        }

        WearableRig rig;
        Scene scene;
        PhysicsScene physics;
        Rigidbody anchor;
        readonly List<Link> links = new List<Link>();
        readonly List<Contact> contacts = new List<Contact>();
        readonly List<Mesh> meshes = new List<Mesh>();
        readonly List<RigidSkin> rigidSkins = new List<RigidSkin>();
        readonly List<MeshContact> meshContacts = new List<MeshContact>();
        /// <summary>
        /// Index of the pinned bone the chain hangs from; the kinematic anchor tracks its pin
        /// position.
        /// </summary>
        int root;
        /// <summary>
        /// World position of the simulation source at the last step; every body in the comparison
        /// scene is stored as world position minus this value, and Publish and GeometryError add it
        /// back.
        /// </summary>
        Vector3 previousOrigin;
        /// <summary>
        /// Frame time not yet consumed by fixed steps; the remainder below Step carries into the
        /// next frame.
        /// </summary>
        float accumulator;
        const float Step = 1f / 120f;

        /// <summary>
        /// One dynamic body per simulated bone; the rest pose is kept relative to the rig transform
        /// so ResetPose can rebuild it wherever the rig stands.
        /// </summary>
        sealed class Link { public int bone; public Rigidbody body; public Vector3 restPosition; public Quaternion restRotation; }
        /// <summary>
        /// Kinematic copy of an authored capsule; position and rotation hold the body pose at the
        /// end of the last frame, the start point for this frame's interpolation.
        /// </summary>
        sealed class Contact { public MagicaCapsuleCollider source; public Rigidbody body; public CapsuleCollider shape; public Vector3 position; public Quaternion rotation; }
        /// <summary>
        /// A skin rigidly weighted to the terminal link, with its baked vertices expressed in that
        /// link body's local space for GeometryError.
        /// </summary>
        sealed class RigidSkin { public SkinnedMeshRenderer skin; public Rigidbody body; public Vector3[] vertices; }
        sealed class MeshContact { public Transform source; public Rigidbody body; public Vector3 position; public Quaternion rotation; }

        /// <summary>
        /// Gravity is off on every body because Simulate applies gravity itself as an acceleration
        /// on the links; only dynamic bodies get mass, damping, solver iterations and continuous
        /// speculative detection.
        /// </summary>
        Rigidbody Body(string name, bool kinematic, Vector3 position, Quaternion rotation)
        {
            var go = new GameObject(name);
            // Objects in the comparison scene are advanced only by physics.Simulate on that scene,
            // not by the default physics scene.
            SceneManager.MoveGameObjectToScene(go, scene);
            go.transform.SetPositionAndRotation(position, rotation);
            var body = go.AddComponent<Rigidbody>();
            body.isKinematic = kinematic;
            body.useGravity = false;
            if (!kinematic)
            {
                body.mass = 1.0f;
                body.linearDamping = 0.15f;
                body.angularDamping = 1.5f;
                body.solverIterations = 12;
                body.solverVelocityIterations = 4;
                body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            }
            return body;
        }

        void Build(WearableHanger hanger, WearableRecipe recipe)
        {
            // LocalPhysicsMode.Physics3D gives the new scene its own PhysicsScene; the instance id
            // keeps the scene name distinct per comparison.
            scene = SceneManager.CreateScene("WardrobeStripRigidTest-" + GetInstanceID(), new CreateSceneParameters(LocalPhysicsMode.Physics3D));
            physics = scene.GetPhysicsScene();
            // Incremented before the check below so OnDestroy, which decrements while the scene is
            // valid, stays balanced even when the check throws.
            LiveScenes++;
            // If the scene did not get its own physics, its PhysicsScene equals the default one
            // and stepping it would move the whole game's physics.
            if (physics.Equals(Physics.defaultPhysicsScene))
            {
                throw new InvalidOperationException("the comparison scene has not been localized");
            }
            previousOrigin = rig.SimulationSpace.Source.position;
            anchor = Body("waist anchor", true, rig.PinPosition(root) - previousOrigin, Quaternion.identity);
            var parent = root;
            // Each pass turns `parent` into a link and moves to its only child; the loop ends at a
            // bone with no children, which gets no body. For root→A→B this yields a capsule link
            // for root and a terminal link for A, whose skins ride with A.
            for (; ; )
            {
                var children = Enumerable.Range(0, rig.Bones.Length).Where(i => rig.ParentIndex(i) == parent).ToArray();
                if (children.Length == 0)
                {
                    break;
                }
                if (children.Length != 1)
                {
                    throw new InvalidOperationException("ragdoll comparison is single-chain");
                }
                var next = children[0];
                // Terminal means the child has no children, so this is the last link: it takes
                // colliders from the skinned meshes instead of a capsule.
                var terminal = !Enumerable.Range(0, rig.Bones.Length).Any(i => rig.ParentIndex(i) == next);
                var source = rig.Bones[parent];
                var body = Body("rigid strip link", false, source.position - previousOrigin, source.rotation);
                // The component sits on the rig's GameObject, so `transform` here is the rig's
                // transform; rest position and rotation are taken relative to it.
                var link = new Link { bone = parent, body = body, restPosition = ((Component)rig).transform.InverseTransformPoint(source.position), restRotation = Quaternion.Inverse(transform.rotation) * source.rotation };
                var joint = body.gameObject.AddComponent<ConfigurableJoint>();
                joint.autoConfigureConnectedAnchor = false;
                // The first link hangs from the kinematic anchor; every later link hangs from the
                // previous link's body.
                joint.connectedBody = links.Count == 0 ? anchor : links[links.Count - 1].body;
                joint.anchor = Vector3.zero;
                // The connected anchor is this body's current position in the connected body's
                // space, so locking linear motion holds the present separation while leaving all
                // rotation free, a ball joint.
                joint.connectedAnchor = joint.connectedBody.transform.InverseTransformPoint(body.position);
                joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Locked;
                joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Free;
                joint.enableCollision = false;
                joint.enablePreprocessing = false;
                // Projection pulls the body back onto the joint whenever it drifts more than 1 mm.
                joint.projectionMode = JointProjectionMode.PositionAndRotation;
                joint.projectionDistance = 0.001f;
                if (terminal)
                {
                    foreach (var skin in rig.Skins)
                    {
                        var weights = skin.sharedMesh.boneWeights;
                        // A skin is used only when every vertex has a first weight of essentially
                        // 1 on this bone or its child; skins with no weights or any blended vertex
                        // are skipped.
                        if (weights.Length == 0 || !weights.All(w => w.weight0 > 0.9999f && (w.boneIndex0 == parent || w.boneIndex0 == next)))
                        {
                            continue;
                        }
                        var bindMesh = new Mesh { name = skin.name + "-rigid-ragdoll-bind" };
                        skin.BakeMesh(bindMesh);
                        meshes.Add(bindMesh);
                        var ragdollVertices = bindMesh.vertices;
                        for (int i = 0; i < ragdollVertices.Length; i++)
                        {
                            // Baked vertices are in the skin's local space; they are taken to
                            // world, shifted into the comparison frame, then into the link body's
                            // local space, so they move rigidly with the body.
                            ragdollVertices[i] = joint.transform.InverseTransformPoint(skin.transform.TransformPoint(ragdollVertices[i]) - previousOrigin);
                        }
                        bindMesh.vertices = ragdollVertices;
                        bindMesh.RecalculateBounds();
                        rigidSkins.Add(new RigidSkin { skin = skin, body = body, vertices = ragdollVertices });

                        // When this variable is non-empty, colliders come from a convex compound
                        // loaded under that value instead of from the bind mesh.
                        var bone = System.Environment.GetEnvironmentVariable("TORRINEX_COMPOUND_MODEL");
                        if (!string.IsNullOrEmpty(bone))
                        {
                            if (!WearableConvexCompound.RigidBone(skin, out var index))
                            {
                                throw new InvalidOperationException("the selected convex-compound arm is not a single rigid bone");
                            }
                            // Maps source-mesh vertices through the bind pose and current bone
                            // matrix to world, then into the comparison frame and the body's local
                            // space, the same space as ragdollVertices.
                            var worldBone = joint.transform.worldToLocalMatrix * Matrix4x4.Translate(-previousOrigin)
                                * skin.bones[index].localToWorldMatrix * skin.sharedMesh.bindposes[index];
                            var sourceVertices = skin.sharedMesh.vertices;
                            for (int i = 0; i < sourceVertices.Length; i++)
                            {
                                // Vertices are paired by index, and the worst distance must stay
                                // within 1 mm or the build throws.
                                CompoundSourceError = Mathf.Max(CompoundSourceError, Vector3.Distance(worldBone.MultiplyPoint3x4(sourceVertices[i]), ragdollVertices[i]));
                            }
                            if (CompoundSourceError > 0.001f)
                            {
                                throw new InvalidOperationException("the selected convex-compound source mesh does not reconstruct the exact rigid-ragdoll bind pose: " + CompoundSourceError);
                            }
                            // Each compound child is moved into body-local space and attached as a
                            // convex MeshCollider on a child object, so the body collides with the
                            // union of the children.
                            foreach (var child in WearableConvexCompound.Load(skin.sharedMesh, bone))
                            {
                                meshes.Add(child);
                                var childVertices = child.vertices;
                                for (int i = 0; i < childVertices.Length; i++)
                                {
                                    childVertices[i] = worldBone.MultiplyPoint3x4(childVertices[i]);
                                }
                                child.vertices = childVertices;
                                child.RecalculateBounds();
                                var childObject = new GameObject(skin.name + " selected-convex-child");
                                SceneManager.MoveGameObjectToScene(childObject, scene);
                                childObject.transform.SetParent(joint.transform, false);
                                var childCollider = childObject.AddComponent<MeshCollider>();
                                childCollider.convex = true;
                                childCollider.sharedMesh = child;
                                childCollider.contactOffset = 0.002f;
                            }
                        }
                        else
                        {
                        var collisionObject = new GameObject(skin.name + "-rigid-ragdoll-bind");
                        SceneManager.MoveGameObjectToScene(collisionObject, scene);
                        collisionObject.transform.SetParent(joint.transform, false);
                        // Take(129) stops counting once more than 128 distinct vertices are seen;
                        // such meshes get a box from the bind mesh bounds, smaller ones a convex
                        // mesh collider.
                        if (ragdollVertices.Distinct().Take(129).Count() > 128)
                        {
                            var boxCollider = collisionObject.AddComponent<BoxCollider>();
                            boxCollider.center = bindMesh.bounds.center;
                            boxCollider.size = bindMesh.bounds.size;
                            boxCollider.contactOffset = 0.002f;
                        }
                        else
                        {
                        var collider = collisionObject.AddComponent<MeshCollider>();
                        collider.convex = true;
                        collider.sharedMesh = bindMesh;
                        collider.contactOffset = 0.002f;
                        }
                        }
                    }
                    // A terminal link that found no qualifying skin would have no collider at all,
                    // so the build stops here.
                    if (body.GetComponentsInChildren<Collider>().Length == 0)
                    {
                        throw new InvalidOperationException("the capped rigid link did not receive its skinned terminal bind pose");
                    }
                }
                else
                {
                    // Offset from this bone to the next, in the body's rotation frame; the capsule
                    // sits at its midpoint, with its Y axis turned onto the offset.
                    var local = Quaternion.Inverse(body.rotation) * (rig.Bones[next].position - source.position);
                    var segment = new GameObject("capped rigid segment");
                    SceneManager.MoveGameObjectToScene(segment, scene);
                    segment.transform.SetParent(joint.transform, false);
                    segment.transform.localPosition = local * 0.5f;
                    segment.transform.localRotation = Quaternion.FromToRotation(Vector3.up, local);
                    var collider = segment.AddComponent<CapsuleCollider>();
                    collider.direction = 1;
                    collider.radius = recipe != null ? recipe.radius + recipe.contactPadding : hanger.radius;
                    // Unity capsule height includes both caps, so a 0.2 m segment with 0.03 m
                    // radius gives height 0.26, and the caps extend one radius past each joint.
                    collider.height = local.magnitude + 2.0f * collider.radius;
                    collider.contactOffset = 0.002f;
                }
                // Mass properties are recomputed after the colliders are attached so centre of
                // mass and inertia follow them.
                body.ResetCenterOfMass();
                body.ResetInertiaTensor();
                links.Add(link);
                parent = next;
            }
            // Contacts listed here are skipped when copying capsules below, because diagnostic
            // surfaces stand in for them.
            var replaced = new HashSet<ColliderComponent>();
            if (System.Environment.GetEnvironmentVariable("TORRINEX_RIGID_COMPOUND_DIAGNOSTIC") == "1")
            {
                var presentation = rig.SimulationSpace.Source.GetComponent<WizardAppearance>().Wardrobe.Presentation;
                var authoredFirst = !string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("TORRINEX_AUTHORED_MODEL"));
                // True only when TORRINEX_AUTHORED_MODEL is non-empty and the anchor lies under a
                // WearableSurfaceRecipe; such anchors keep their original contacts and get no
                // diagnostic surface.
                bool Authored(Transform anchor) => authoredFirst && anchor.GetComponentInParent<WearableSurfaceRecipe>() != null;
                for (int i = 0; i < rig.Surfaces.Contacts.Count; i++)
                {
                    // Indices below BodyShapeCount map to Shapes and indices past Shapes.Count map
                    // into HeadShapes; with BodyShapeCount 4, 10 shapes and 12 contacts, indices
                    // 0–3 and 10–11 are candidates, 4–9 are kept.
                    if (i < rig.Surfaces.BodyShapeCount || i >= rig.Surfaces.Shapes.Count)
                    {
                        if (!Authored(i < rig.Surfaces.Shapes.Count ? rig.Surfaces.Shapes[i].anchor : rig.Surfaces.HeadShapes[i - rig.Surfaces.Shapes.Count].anchor))
                        {
                            replaced.Add(rig.Surfaces.Contacts[i]);
                        }
                    }
                }
                foreach (var path in new[] { "WZV_Body", "WZV_Sash", "WZV_Ribbon", "WZV_Overlay_SashHung", "WZV_Overlay_RibbonCascade" })
                {
                    var anchor = presentation.Find(path);
                    // Presentation children that are missing or authored are skipped.
                    if (anchor == null || Authored(anchor))
                    {
                        continue;
                    }
                    foreach (var source in WearableBodyShell.Sources(anchor, true))
                    {
                        var sourceLink = rig.SimulationSpace.Mirror(source.anchor);
                        // Each surface is a kinematic body placed at the mirrored transform, which
                        // is also the pose it tracks every frame.
                        var body = Body("rigid V1 surface", true, sourceLink.position, sourceLink.rotation);
                        var compoundBone = System.Environment.GetEnvironmentVariable("TORRINEX_AUTHORED_MODEL");
                        if (!string.IsNullOrEmpty(compoundBone))
                        {
                            // The worn mesh is destroyed in the finally block even if loading the
                            // compound throws.
                            var worn = WearableConvexCompound.WornSource(source);
                            try
                            {
                                // Maps the mirrored transform's local space into the body's, which
                                // was just placed at that transform's position and rotation.
                                var toBody = body.transform.worldToLocalMatrix * sourceLink.localToWorldMatrix;
                                foreach (var child in WearableConvexCompound.Load(worn, compoundBone))
                                {
                                    meshes.Add(child);
                                    var childVertices = child.vertices;
                                    for (int i = 0; i < childVertices.Length; i++) childVertices[i] = toBody.MultiplyPoint3x4(childVertices[i]);
                                    child.vertices = childVertices;
                                    child.RecalculateBounds();
                                    var childObject = new GameObject("selected-convex-child");
                                    SceneManager.MoveGameObjectToScene(childObject, scene);
                                    childObject.transform.SetParent(body.transform, false);
                                    var childCollider = childObject.AddComponent<MeshCollider>();
                                    childCollider.convex = true;
                                    childCollider.sharedMesh = child;
                                    childCollider.contactOffset = 0.002f;
                                }
                            }
                            finally { UnityEngine.Object.Destroy(worn); }
                        }
                        else
                        {
                            // Vertices are rewritten, so a copy is edited and recorded in meshes
                            // for OnDestroy to free; a non-convex mesh collider is allowed here
                            // because the body is kinematic.
                            var mesh = UnityEngine.Object.Instantiate(source.mesh);
                            meshes.Add(mesh);
                            mesh.name = source.filter.name + "-rigid-collision";
                            var toBody = body.transform.worldToLocalMatrix * rig.SimulationSpace.MatrixFor(source.filter.transform);
                            var vertices = mesh.vertices;
                            for (int i = 0; i < vertices.Length; i++) vertices[i] = toBody.MultiplyPoint3x4(vertices[i]);
                            mesh.vertices = vertices;
                            mesh.RecalculateBounds();
                            var collider = body.gameObject.AddComponent<MeshCollider>();
                            collider.sharedMesh = mesh;
                            collider.contactOffset = 0.002f;
                        }
                        meshContacts.Add(new MeshContact { source = sourceLink, body = body, position = body.position, rotation = body.rotation });
                    }
                }
            }
            // Every cloth capsule not replaced above becomes a kinematic CapsuleCollider; only the
            // Y axis is accepted because the copy is fixed to direction 1.
            foreach (var capsule in rig.Cloth.SerializeData.colliderCollisionConstraint.colliderList.OfType<MagicaCapsuleCollider>().Where(c => !replaced.Contains(c)))
            {
                if (capsule.direction != MagicaCapsuleCollider.Direction.Y_Axis)
                {
                    throw new InvalidOperationException("only compatible Y-axis authored capsules may be carried into the comparison scene");
                }
                var source = ((Component)capsule).transform;
                var body = Body("rigid authored surface", true, source.position, source.rotation);
                var collider = body.gameObject.AddComponent<CapsuleCollider>();
                collider.direction = 1;
                // Radius and height are filled in by UpdateShapes.
                collider.contactOffset = 0.002f;
                contacts.Add(new Contact { source = capsule, body = body, shape = collider, position = body.position, rotation = body.rotation });
            }
            // With the rig disabled, only this comparison writes the bones; Simulate then runs
            // after each MagicaManager delayed stage.
            rig.enabled = false;
            MagicaManager.afterDelayedDelegate += Simulate;
            UpdateShapes();
        }

        /// <summary>
        /// Re-read every Simulate so size changes follow; for a size of (0.05, 0.04, 0.3) the
        /// capsule gets radius 0.05 and height 0.3.
        /// </summary>
        void UpdateShapes()
        {
            foreach (var contact in contacts)
            {
                var size = contact.source.GetSize();
                contact.shape.radius = Mathf.Max(size.x, size.y);
                contact.shape.height = size.z;
            }
        }

        /// <summary>
        /// Re-bases the frame on the current source origin, clears leftover time, puts links back
        /// at rest with no velocity, re-pins the anchor, snaps contacts to their sources and
        /// publishes the poses.
        /// </summary>
        public void ResetPose()
        {
            previousOrigin = rig.SimulationSpace.Source.position;
            accumulator = 0.0f;
            foreach (var link in links)
            {
                link.body.position = transform.TransformPoint(link.restPosition) - previousOrigin;
                link.body.rotation = transform.rotation * link.restRotation;
                link.body.linearVelocity = Vector3.zero;
                link.body.angularVelocity = Vector3.zero;
            }
            anchor.position = rig.PinPosition(root) - previousOrigin;
            foreach (var contact in contacts)
            {
                // Both the body and the stored start pose are set, so the next interpolation
                // begins at the source instead of sweeping from the old pose.
                contact.position = contact.body.position = contact.source.transform.position;
                contact.rotation = contact.body.rotation = contact.source.transform.rotation;
            }
            foreach (var contact in meshContacts)
            {
                contact.position = contact.body.position = contact.source.position;
                contact.rotation = contact.body.rotation = contact.source.rotation;
            }
            Publish();
        }

        void Simulate()
        {
            // Nothing is done once the rig is destroyed or the comparison scene is no longer
            // valid.
            if (rig == null)
            {
                return;
            }
            if (!physics.IsValid())
            {
                return;
            }
            // Returns inside the using block still dispose the measurement span.
            using (var hitchSpan = Hitches.Measure("WearableRigidComparison.Simulate"))
            {
            if (rig.Paused || Time.deltaTime <= 0.0f)
            {
                return;
            }
            var source = rig.SimulationSpace.Source.position;
            // A source jump of more than 3 m, compared squared, resets the chain; a 4 m move gives
            // 16 > 9.
            if ((source - previousOrigin).sqrMagnitude > 3.0f * 3.0f)
            {
                ResetPose();
                return;
            }
            // Every body and stored start pose is shifted by the origin's movement so the frame
            // follows the source; direct position writes move bodies without adding velocity.
            var originStep = source - previousOrigin;
            foreach (var link in links)
            {
                link.body.position -= originStep;
            }
            anchor.position -= originStep;
            foreach (var contact in contacts)
            {
                contact.body.position -= originStep;
                contact.position -= originStep;
            }
            foreach (var contact in meshContacts)
            {
                contact.body.position -= originStep;
                contact.position -= originStep;
            }
            previousOrigin = source;
            // The anchor interpolates from its shifted position to the pin position in the new
            // frame.
            var finalAnchor = rig.PinPosition(root) - source;
            var sourceAnchor = anchor.position;
            UpdateShapes();
            // Frame time is capped at 1/15 s, so with a remainder below Step at most 8 steps run.
            // At 1/60 s with 0.004 s left over, 0.0207 / 0.00833 gives 2 steps and about 0.004 s
            // remains.
            accumulator += Mathf.Min(Time.deltaTime, 1.0f / 15.0f);
            var steps = Mathf.FloorToInt(accumulator / Step);
            // Moving forward is subtracted from the wind, so motion reads as a headwind; an
            // explicit override replaces the derived velocity.
            var velocity = rig.VelocityOverride ?? originStep / Mathf.Max(Time.deltaTime, 0.00001f);
            var effectiveWind = Vector3.ClampMagnitude(WearableWind.Sample(source, Time.time) + rig.AmbientWind - velocity, 35.0f);
            for (int step = 0; step < steps; step++)
            {
                // Progress reaches 1 on the last step; with zero steps the loop body never runs,
                // so there is no division by zero.
                var progress = (step + 1.0f) / steps;
                // MovePosition and MoveRotation give the kinematic bodies a velocity, so they push
                // the links rather than teleporting through them.
                anchor.MovePosition(Vector3.Lerp(sourceAnchor, finalAnchor, progress));
                foreach (var contact in contacts)
                {
                    contact.body.MovePosition(Vector3.Lerp(contact.position, contact.source.transform.position, progress));
                    contact.body.MoveRotation(Quaternion.Slerp(contact.rotation, contact.source.transform.rotation, progress));
                }
                foreach (var contact in meshContacts)
                {
                    contact.body.MovePosition(Vector3.Lerp(contact.position, contact.source.position, progress));
                    contact.body.MoveRotation(Quaternion.Slerp(contact.rotation, contact.source.rotation, progress));
                }
                foreach (var link in links)
                {
                    // Forces are cleared after each Simulate, so they are re-added every step;
                    // wind acts as w·|w|·0.008, so 10 m/s of wind gives 0.8 m/s².
                    link.body.AddForce(Vector3.down * 9.81f + effectiveWind * effectiveWind.magnitude * 0.008f, ForceMode.Acceleration);
                }
                // Advances only the comparison scene by one fixed step.
                physics.Simulate(Step);
                accumulator -= Step;
            }
            // End poses become next frame's interpolation start points.
            foreach (var contact in contacts)
            {
                contact.position = contact.body.position;
                contact.rotation = contact.body.rotation;
            }
            foreach (var contact in meshContacts)
            {
                contact.position = contact.body.position;
                contact.rotation = contact.body.rotation;
            }
            Publish();
            }
        }

        /// <summary>
        /// Adds the origin back, turning comparison-frame body poses into world bone poses.
        /// </summary>
        void Publish()
        {
            foreach (var link in links)
            {
                rig.Bones[link.bone].SetPositionAndRotation(link.body.position + previousOrigin, link.body.rotation);
            }
        }

        /// <summary>
        /// Re-bakes each rigid skin and returns the largest distance in metres between a baked
        /// vertex and its stored counterpart carried by the link body; with no rigid skins it
        /// returns 0.
        /// </summary>
        public float GeometryError()
        {
            var error = 0.0f;
            var baked = new Mesh();
            try
            {
                foreach (var entry in rigidSkins)
                {
                    entry.skin.BakeMesh(baked);
                    var vertices = baked.vertices;
                    for (int i = 0; i < vertices.Length; i++)
                    {
                        error = Mathf.Max(error, Vector3.Distance(entry.skin.transform.TransformPoint(vertices[i]), entry.body.transform.TransformPoint(entry.vertices[i]) + previousOrigin));
                    }
                }
            }
            finally { UnityEngine.Object.Destroy(baked); }
            return error;
        }

        void OnDestroy()
        {
            // Unhooks first so Simulate cannot run against an unloading scene.
            MagicaManager.afterDelayedDelegate -= Simulate;
            if (scene.IsValid())
            {
                // Unloading the scene removes the bodies created in it; the meshes are not scene
                // objects, so they are destroyed below.
                SceneManager.UnloadSceneAsync(scene);
                LiveScenes--;
            }
            foreach (var mesh in meshes)
            {
                if (mesh != null)
                {
                    UnityEngine.Object.Destroy(mesh);
                }
            }
        }
    }
}
