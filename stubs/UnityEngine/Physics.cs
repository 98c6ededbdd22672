// Stand-in for the Unity engine's 3D physics (UnityEngine: Collider and its shapes, CharacterController, Rigidbody,
// joints, PhysicsMaterial, Physics, PhysicsScene, RaycastHit, Collision, ContactPoint, LayerMask).
// Plain rather than complete: queries really run against the live colliders (spheres, oriented boxes, capsules, and
// meshes by their triangles); sphere, capsule and box casts march along the path (exact for sphere-vs-sphere/capsule);
// ComputePenetration handles sphere, capsule and box pairs (meshes by triangles against spheres, else by their bounds).
// Each fixed step (Physics.simulationMode FixedUpdate) moves non-kinematic bodies (gravity, forces, damping), pushes
// them out of what they touch with a bounce and friction response, and sends OnCollision*/OnTrigger* messages.
// Joints only hold their settings, except that locked linear motion keeps the anchors together.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum SimulationMode { FixedUpdate = 0, Update = 1, Script = 2 }
    public enum PhysicsMaterialCombine { Average = 0, Minimum = 2, Multiply = 1, Maximum = 3 }
    public enum ConfigurableJointMotion { Locked = 0, Limited = 1, Free = 2 }
    public enum JointProjectionMode { None = 0, PositionAndRotation = 1, PositionOnly = 2 }
    public enum RotationDriveMode { XYAndZ = 0, Slerp = 1 }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4, CollidedSides = 1, CollidedAbove = 2, CollidedBelow = 4 }
    [Flags] public enum MeshColliderCookingOptions { None = 0, CookForFasterSimulation = 2, EnableMeshCleaning = 4, WeldColocatedVertices = 8, UseFastMidphase = 16 }

    public struct LayerMask
    {
        int m_Mask;
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        public static string LayerToName(int layer) => layer >= 0 && layer < names.Length ? names[layer] : "";
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames ?? Array.Empty<string>()) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
        public override string ToString() => m_Mask.ToString();
    }

    public partial class PhysicsMaterial : Object
    {
        public PhysicsMaterial() : this("") { }
        public PhysicsMaterial(string name) { this.name = name; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    public struct RaycastHit
    {
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;
        internal int m_Triangle;
        internal Vector3 m_Barycentric;
        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Collider collider => m_Collider;
        public int colliderInstanceID => m_Collider != null ? m_Collider.GetInstanceID() : 0;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public Transform transform { get { var rb = rigidbody; return rb != null ? rb.transform : m_Collider != null ? m_Collider.transform : null; } }
        public int triangleIndex => m_Triangle;
        public Vector3 barycentricCoordinate { get => m_Barycentric; set => m_Barycentric = value; }
        public Vector2 textureCoord => Vector2.zero;
        public Vector2 lightmapCoord => Vector2.zero;
    }

    public struct ContactPoint
    {
        internal Vector3 m_Point, m_Normal, m_Impulse;
        internal float m_Separation;
        internal Collider m_This, m_Other;
        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public Vector3 impulse => m_Impulse;
        public float separation => m_Separation;
        public Collider thisCollider => m_This;
        public Collider otherCollider => m_Other;
    }

    public partial class Collision
    {
        internal Collider m_Collider;
        internal Collider m_Self;
        internal Vector3 m_RelativeVelocity, m_Impulse;
        internal ContactPoint[] m_Contacts = Array.Empty<ContactPoint>();
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public Rigidbody body => rigidbody;
        public GameObject gameObject => m_Collider != null ? m_Collider.gameObject : null;
        public Transform transform => rigidbody != null ? rigidbody.transform : m_Collider != null ? m_Collider.transform : null;
        public Vector3 relativeVelocity => m_RelativeVelocity;
        public Vector3 impulse => m_Impulse;
        public int contactCount => m_Contacts.Length;
        public ContactPoint[] contacts => (ContactPoint[])m_Contacts.Clone();
        public ContactPoint GetContact(int index) => m_Contacts[index];
        public int GetContacts(ContactPoint[] contacts) { int n = Math.Min(contacts.Length, m_Contacts.Length); Array.Copy(m_Contacts, contacts, n); return n; }
        public int GetContacts(List<ContactPoint> contacts) { contacts.Clear(); contacts.AddRange(m_Contacts); return m_Contacts.Length; }
    }

    // ---- colliders ----
    /// <summary>A shape posed in the world (position, rotation, lossy scale).</summary>
    internal struct Pose3 { public Vector3 p; public Quaternion r; public Vector3 s; public Pose3(Vector3 p, Quaternion r, Vector3 s) { this.p = p; this.r = r; this.s = s; } }

    public partial class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();
        PhysicsMaterial materialField;
        bool ownsMaterial;
        public Collider() { all.Add(this); }
        internal override void OnDestroyObject() { all.Remove(this); base.OnDestroyObject(); }
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public float contactOffset { get; set; } = 0.01f;
        public bool providesContacts { get; set; }
        public bool hasModifiableContacts { get; set; }
        public int layerOverridePriority { get; set; }
        public LayerMask includeLayers { get; set; }
        public LayerMask excludeLayers { get; set; }
        public PhysicsMaterial sharedMaterial { get => materialField; set { materialField = value; ownsMaterial = false; } }
        public PhysicsMaterial material
        {
            get
            {
                if (!ownsMaterial) { materialField = materialField != null ? (PhysicsMaterial)Instantiate(materialField) : new PhysicsMaterial("Default (Instance)"); ownsMaterial = true; }
                return materialField;
            }
            set { materialField = value; ownsMaterial = true; }
        }
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (var t = transform; t != null; t = t.parent) { var rb = t.gameObject.GetComponent<Rigidbody>(); if (rb != null) return rb; }
                return null;
            }
        }
        public ArticulationBody attachedArticulationBody => null;
        public Bounds bounds => Live ? ShapeBounds(WorldPose) : new Bounds();
        public Vector3 ClosestPoint(Vector3 position) => ClosestPointAt(WorldPose, position);
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Live) return false;
            if (!RayShape(WorldPose, ray.origin, ray.direction.normalized, maxDistance, out var t, out var n, out var tri)) return false;
            hitInfo = new RaycastHit { m_Point = ray.origin + ray.direction.normalized * t, m_Normal = n, m_Distance = t, m_Collider = this, m_Triangle = tri };
            return true;
        }

        internal bool Live => Alive(this) && enabled && gameObject != null && gameObject.activeInHierarchy;
        internal Pose3 WorldPose => new Pose3(transform.position, transform.rotation, transform.lossyScale);
        internal int PhysicsHandle => SceneManagement.SceneManager.localPhysics.Contains(gameObject.scene.handle) ? gameObject.scene.handle : 0;

        // Shape interface (world space at the given pose). The base collider has no shape.
        internal virtual Bounds ShapeBounds(Pose3 pose) => new Bounds(pose.p, Vector3.zero);
        internal virtual bool RayShape(Pose3 pose, Vector3 o, Vector3 d, float max, out float t, out Vector3 n, out int triangle) { t = 0; n = default; triangle = -1; return false; }
        /// <summary>Contact of a sphere with this shape: normal points from the shape to the sphere; depth &gt; 0 when they overlap.</summary>
        internal virtual bool SphereContact(Pose3 pose, Vector3 c, float r, out Vector3 normal, out float depth) { normal = Vector3.up; depth = float.NegativeInfinity; return false; }
        internal virtual Vector3 ClosestPointAt(Pose3 pose, Vector3 p) => pose.p;
        internal virtual Geometry.Shape ShapeAt(Pose3 pose) => new Geometry.Shape { kind = Geometry.Kind.None };
        internal static float MaxAbs(Vector3 v) => Mathf.Max(Mathf.Abs(v.x), Mathf.Max(Mathf.Abs(v.y), Mathf.Abs(v.z)));
        internal static Vector3 Abs(Vector3 v) => new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
    }

    public partial class ArticulationBody : Behaviour { }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Geometry.Shape ShapeAt(Pose3 pose) => Geometry.Shape.Sphere(pose.p + pose.r * Vector3.Scale(center, pose.s), radius * MaxAbs(pose.s));
        internal override Bounds ShapeBounds(Pose3 pose) => ShapeAt(pose).Bounds;
        internal override bool RayShape(Pose3 pose, Vector3 o, Vector3 d, float max, out float t, out Vector3 n, out int tri) { tri = -1; return ShapeAt(pose).Ray(o, d, max, out t, out n); }
        internal override bool SphereContact(Pose3 pose, Vector3 c, float r, out Vector3 normal, out float depth) => ShapeAt(pose).SphereContact(c, r, out normal, out depth);
        internal override Vector3 ClosestPointAt(Pose3 pose, Vector3 p) => ShapeAt(pose).Closest(p);
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;
        internal override Geometry.Shape ShapeAt(Pose3 pose) => Geometry.Shape.Capsule(pose, center, radius, height, direction);
        internal override Bounds ShapeBounds(Pose3 pose) => ShapeAt(pose).Bounds;
        internal override bool RayShape(Pose3 pose, Vector3 o, Vector3 d, float max, out float t, out Vector3 n, out int tri) { tri = -1; return ShapeAt(pose).Ray(o, d, max, out t, out n); }
        internal override bool SphereContact(Pose3 pose, Vector3 c, float r, out Vector3 normal, out float depth) => ShapeAt(pose).SphereContact(c, r, out normal, out depth);
        internal override Vector3 ClosestPointAt(Pose3 pose, Vector3 p) => ShapeAt(pose).Closest(p);
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Geometry.Shape ShapeAt(Pose3 pose) => Geometry.Shape.Box(pose.p + pose.r * Vector3.Scale(center, pose.s), pose.r, Abs(Vector3.Scale(size, pose.s)) * 0.5f);
        internal override Bounds ShapeBounds(Pose3 pose) => ShapeAt(pose).Bounds;
        internal override bool RayShape(Pose3 pose, Vector3 o, Vector3 d, float max, out float t, out Vector3 n, out int tri) { tri = -1; return ShapeAt(pose).Ray(o, d, max, out t, out n); }
        internal override bool SphereContact(Pose3 pose, Vector3 c, float r, out Vector3 normal, out float depth) => ShapeAt(pose).SphereContact(c, r, out normal, out depth);
        internal override Vector3 ClosestPointAt(Pose3 pose, Vector3 p) => ShapeAt(pose).Closest(p);
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        public MeshColliderCookingOptions cookingOptions { get; set; } = MeshColliderCookingOptions.CookForFasterSimulation | MeshColliderCookingOptions.EnableMeshCleaning | MeshColliderCookingOptions.WeldColocatedVertices | MeshColliderCookingOptions.UseFastMidphase;
        // World-space triangles, cached for the last pose and mesh contents.
        Vector3[] worldVerts, triMin, triMax; int[] worldTris; Geometry.TriangleGrid grid; Bounds worldBounds; Pose3 cachedPose; Mesh cachedMesh; int cachedCount = -1; Vector3[] cachedSource;
        internal override void OnAttached() { if (sharedMesh == null) sharedMesh = GetComponent<MeshFilter>()?.sharedMesh; }
        bool Triangles(Pose3 pose, out Vector3[] v, out int[] t)
        {
            v = null; t = null;
            var m = sharedMesh;
            if (m == null) return false;
            var src = m.RawVertices;
            if (!ReferenceEquals(m, cachedMesh) || !ReferenceEquals(src, cachedSource) || src.Length != cachedCount || pose.p != cachedPose.p || pose.r != cachedPose.r || pose.s != cachedPose.s)
            {
                var matrix = Matrix4x4.TRS(pose.p, pose.r, pose.s);
                worldVerts = new Vector3[src.Length];
                for (int i = 0; i < src.Length; i++) worldVerts[i] = matrix.MultiplyPoint3x4(src[i]);
                worldTris = m.RawSubMeshes.SelectMany(s => s).ToArray();
                worldBounds = new Bounds(worldVerts.Length > 0 ? worldVerts[0] : pose.p, Vector3.zero);
                foreach (var p in worldVerts) worldBounds.Encapsulate(p);
                triMin = new Vector3[worldTris.Length / 3]; triMax = new Vector3[triMin.Length];
                for (int k = 0; k < triMin.Length; k++)
                {
                    Vector3 a = worldVerts[worldTris[3 * k]], b = worldVerts[worldTris[3 * k + 1]], c = worldVerts[worldTris[3 * k + 2]];
                    triMin[k] = Vector3.Min(a, Vector3.Min(b, c)); triMax[k] = Vector3.Max(a, Vector3.Max(b, c));
                }
                grid = new Geometry.TriangleGrid(triMin, triMax, worldBounds);
                cachedMesh = m; cachedSource = src; cachedCount = src.Length; cachedPose = pose;
            }
            v = worldVerts; t = worldTris;
            return true;
        }
        internal override Geometry.Shape ShapeAt(Pose3 pose)
        {
            if (sharedMesh == null) return new Geometry.Shape { kind = Geometry.Kind.None };
            var lb = sharedMesh.bounds;
            var shape = Geometry.Shape.Box(pose.p + pose.r * Vector3.Scale(lb.center, pose.s), pose.r, Abs(Vector3.Scale(lb.extents, pose.s)));
            if (Triangles(pose, out var v, out var t)) { shape.kind = Geometry.Kind.Mesh; shape.verts = v; shape.tris = t; shape.triMin = triMin; shape.triMax = triMax; shape.grid = grid; }
            return shape;
        }
        internal override Bounds ShapeBounds(Pose3 pose)
        {
            if (!Triangles(pose, out var v, out _) || v.Length == 0) return new Bounds(pose.p, Vector3.zero);
            return worldBounds;
        }
        internal override bool RayShape(Pose3 pose, Vector3 o, Vector3 d, float max, out float t, out Vector3 n, out int tri)
            => Geometry.RayMesh(ShapeAt(pose), o, d, max, convex || Physics.queriesHitBackfaces, out t, out n, out tri);
        internal override bool SphereContact(Pose3 pose, Vector3 c, float r, out Vector3 normal, out float depth) => ShapeAt(pose).SphereContact(c, r, out normal, out depth);
        internal override Vector3 ClosestPointAt(Pose3 pose, Vector3 p) => ShapeAt(pose).Closest(p);
    }

    /// <summary>A capsule collider moved by Move without physics response (slides along what it touches).</summary>
    public partial class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        public float skinWidth { get; set; } = 0.08f;
        public float minMoveDistance { get; set; } = 0.001f;
        public bool detectCollisions { get; set; } = true;
        public bool enableOverlapRecovery { get; set; } = true;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }
        internal override Geometry.Shape ShapeAt(Pose3 pose) => Geometry.Shape.Capsule(pose, center, radius, height, 1);
        internal override Bounds ShapeBounds(Pose3 pose) => ShapeAt(pose).Bounds;
        internal override bool RayShape(Pose3 pose, Vector3 o, Vector3 d, float max, out float t, out Vector3 n, out int tri) { tri = -1; return ShapeAt(pose).Ray(o, d, max, out t, out n); }
        internal override bool SphereContact(Pose3 pose, Vector3 c, float r, out Vector3 normal, out float depth) => ShapeAt(pose).SphereContact(c, r, out normal, out depth);
        internal override Vector3 ClosestPointAt(Pose3 pose, Vector3 p) => ShapeAt(pose).Closest(p);
        public bool SimpleMove(Vector3 speed)
        {
            Move((speed + Physics.gravity) * Time.deltaTime);
            return isGrounded;
        }
        public CollisionFlags Move(Vector3 motion)
        {
            var start = transform.position;
            transform.position = start + motion;
            var flags = CollisionFlags.None;
            for (int iteration = 0; iteration < 4; iteration++)
            {
                bool moved = false;
                foreach (var other in Physics.Candidates(this, PhysicsHandle, ShapeBounds(WorldPose)))
                {
                    if (other.isTrigger || Physics.Ignored(this, other)) continue;
                    if (!Physics.ComputePenetration(this, transform.position, transform.rotation, other, other.transform.position, other.transform.rotation, out var dir, out var dist)) continue;
                    transform.position += dir * dist;
                    moved = true;
                    if (dir.y > 0.7f) flags |= CollisionFlags.Below; else if (dir.y < -0.7f) flags |= CollisionFlags.Above; else flags |= CollisionFlags.Sides;
                }
                if (!moved) break;
            }
            collisionFlags = flags;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            velocity = Time.deltaTime > 0 ? (transform.position - start) / Time.deltaTime : Vector3.zero;
            return flags;
        }
    }

    public partial class WheelCollider : Collider { public float radius { get; set; } = 0.5f; }
    public partial class TerrainCollider : Collider { }

    // ---- bodies ----
    public partial class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> all = new List<Rigidbody>();
        public Rigidbody() { all.Add(this); }
        internal override void OnDestroyObject() { all.Remove(this); base.OnDestroyObject(); }
        Vector3 v, w, force, torque, comLocal;
        bool comSet, sleeping;
        internal int restSteps;
        float massField = 1f;
        public float mass { get => massField; set => massField = Mathf.Max(1e-7f, value); }
        public Vector3 linearVelocity { get => v; set { v = value; if (value != Vector3.zero) WakeUp(); } }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get => w; set { w = value; if (value != Vector3.zero) WakeUp(); } }
        public float linearDamping { get; set; }
        public float drag { get => linearDamping; set => linearDamping = value; }
        public float angularDamping { get; set; } = 0.05f;
        public float angularDrag { get => angularDamping; set => angularDamping = value; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public bool freezeRotation { get => (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation; set => constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation; }
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public float maxAngularVelocity { get; set; } = 50f;
        public float maxLinearVelocity { get; set; } = 1e16f;
        public float maxDepenetrationVelocity { get; set; } = 1e32f;
        public float sleepThreshold { get; set; } = 0.005f;
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public bool automaticCenterOfMass { get; set; } = true;
        public bool automaticInertiaTensor { get; set; } = true;
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
        public LayerMask includeLayers { get; set; }
        public LayerMask excludeLayers { get; set; }
        public Vector3 centerOfMass { get => comSet ? comLocal : Vector3.zero; set { comLocal = value; comSet = true; automaticCenterOfMass = false; } }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public void ResetCenterOfMass() { comSet = false; automaticCenterOfMass = true; }
        public void ResetInertiaTensor() { inertiaTensor = Vector3.one; automaticInertiaTensor = true; }
        public void SetDensity(float density) { }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>Moves at once (Unity moves kinematic bodies during the next step; here the move is immediate).</summary>
        public void MovePosition(Vector3 target) { transform.position = target; WakeUp(); }
        public void MoveRotation(Quaternion target) { transform.rotation = target; WakeUp(); }
        public void Move(Vector3 target, Quaternion rot) { transform.SetPositionAndRotation(target, rot); WakeUp(); }
        public void Sleep() { sleeping = true; v = Vector3.zero; w = Vector3.zero; }
        public void WakeUp() { sleeping = false; restSteps = 0; }
        public bool IsSleeping() => sleeping;
        internal bool Sleeping => sleeping;
        public void AddForce(Vector3 f) => AddForce(f, ForceMode.Force);
        public void AddForce(Vector3 f, ForceMode mode)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: force += f / mass; break;
                case ForceMode.Acceleration: force += f; break;
                case ForceMode.Impulse: v += f / mass; break;
                case ForceMode.VelocityChange: v += f; break;
            }
            WakeUp();
        }
        public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddForce(new Vector3(x, y, z), mode);
        public void AddRelativeForce(Vector3 f, ForceMode mode = ForceMode.Force) => AddForce(transform.TransformDirection(f), mode);
        public void AddTorque(Vector3 t) => AddTorque(t, ForceMode.Force);
        public void AddTorque(Vector3 t, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: torque += t / mass; break;
                case ForceMode.Acceleration: torque += t; break;
                case ForceMode.Impulse: w += t / mass; break;
                case ForceMode.VelocityChange: w += t; break;
            }
            WakeUp();
        }
        public void AddTorque(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddTorque(new Vector3(x, y, z), mode);
        public void AddRelativeTorque(Vector3 t, ForceMode mode = ForceMode.Force) => AddTorque(transform.TransformDirection(t), mode);
        public void AddForceAtPosition(Vector3 f, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(f, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, f), mode);
        }
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            var d = worldCenterOfMass - explosionPosition;
            float dist = d.magnitude;
            if (explosionRadius > 0 && dist > explosionRadius) return;
            var dir = (d + Vector3.up * upwardsModifier).normalized;
            float falloff = explosionRadius > 0 ? 1f - dist / explosionRadius : 1f;
            AddForce(dir * explosionForce * falloff, mode);
        }
        public Vector3 GetPointVelocity(Vector3 worldPoint) => v + Vector3.Cross(w, worldPoint - worldCenterOfMass);
        public Vector3 GetRelativePointVelocity(Vector3 relativePoint) => GetPointVelocity(transform.TransformPoint(relativePoint));
        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            var cols = GetComponentsInChildren<Collider>().Where(c => c.Live && c.attachedRigidbody == this).ToArray();
            if (cols.Length == 0) return transform.position;
            var b = cols[0].bounds; foreach (var c in cols) b.Encapsulate(c.bounds);
            return b.ClosestPoint(position);
        }
        public bool SweepTest(Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default; bool found = false; float best = float.PositiveInfinity;
            foreach (var c in GetComponentsInChildren<Collider>().Where(c => c.Live && c.attachedRigidbody == this))
            {
                var shape = c.ShapeAt(c.WorldPose);
                if (Physics.Sweep(shape, direction.normalized, maxDistance, ~0, q, c.PhysicsHandle, this, out var h) && h.distance < best) { best = h.distance; hitInfo = h; found = true; }
            }
            return found;
        }

        // ---- integration, called by Physics.Step ----
        internal void Integrate(float dt)
        {
            if (useGravity) v += Physics.gravity * dt;
            v += force * dt; w += torque * dt;
            force = Vector3.zero; torque = Vector3.zero;
            v *= 1f / (1f + linearDamping * dt);
            w *= 1f / (1f + angularDamping * dt);
            if (w.magnitude > maxAngularVelocity) w = w.normalized * maxAngularVelocity;
            if (v.magnitude > maxLinearVelocity) v = v.normalized * maxLinearVelocity;
            ApplyConstraints();
            transform.position += v * dt;
            float angle = w.magnitude * dt * Mathf.Rad2Deg;
            if (angle > 1e-6f) transform.rotation = Quaternion.AngleAxis(angle, w.normalized) * transform.rotation;
        }
        internal void ApplyConstraints()
        {
            var c = constraints;
            if ((c & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0; if ((c & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0; if ((c & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0;
            if ((c & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0; if ((c & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0; if ((c & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0;
        }
        internal Vector3 FilterMove(Vector3 d)
        {
            var c = constraints;
            if ((c & RigidbodyConstraints.FreezePositionX) != 0) d.x = 0; if ((c & RigidbodyConstraints.FreezePositionY) != 0) d.y = 0; if ((c & RigidbodyConstraints.FreezePositionZ) != 0) d.z = 0;
            return d;
        }
        internal Vector3 V { get => v; set => v = value; }
        internal Vector3 W { get => w; set => w = value; }
        internal bool Live => Alive(this) && gameObject != null && gameObject.activeInHierarchy;
        internal bool Dynamic => Live && !isKinematic;
        internal int PhysicsHandle => SceneManagement.SceneManager.localPhysics.Contains(gameObject.scene.handle) ? gameObject.scene.handle : 0;
    }

    [Serializable] public struct SoftJointLimit { public float limit { get; set; } public float bounciness { get; set; } public float contactDistance { get; set; } }
    [Serializable] public struct SoftJointLimitSpring { public float spring { get; set; } public float damper { get; set; } }
    [Serializable] public struct JointDrive { public float positionSpring { get; set; } public float positionDamper { get; set; } public float maximumForce { get; set; } public bool useAcceleration { get; set; } }
    [Serializable] public struct JointLimits { public float min { get; set; } public float max { get; set; } public float bounciness { get; set; } public float bounceMinVelocity { get; set; } public float contactDistance { get; set; } }
    [Serializable] public struct JointSpring { public float spring; public float damper; public float targetPosition; }
    [Serializable] public struct JointMotor { public float targetVelocity { get; set; } public float force { get; set; } public bool freeSpin { get; set; } }

    public partial class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public ArticulationBody connectedArticulationBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public Vector3 axis { get; set; } = Vector3.right;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
        public float massScale { get; set; } = 1f;
        public float connectedMassScale { get; set; } = 1f;
        public Vector3 currentForce => Vector3.zero;
        public Vector3 currentTorque => Vector3.zero;
        internal virtual bool LinearLocked => false;
    }
    public partial class FixedJoint : Joint { internal override bool LinearLocked => true; }
    public partial class HingeJoint : Joint
    {
        public bool useLimits { get; set; }
        public bool useSpring { get; set; }
        public bool useMotor { get; set; }
        public JointLimits limits { get; set; }
        public JointSpring spring { get; set; }
        public JointMotor motor { get; set; }
        public float angle => 0f;
        public float velocity => 0f;
        internal override bool LinearLocked => true;
    }
    public partial class SpringJoint : Joint { public float spring { get; set; } = 10f; public float damper { get; set; } = 0.2f; public float minDistance { get; set; } public float maxDistance { get; set; } public float tolerance { get; set; } = 0.025f; }
    public partial class CharacterJoint : Joint { public SoftJointLimit lowTwistLimit { get; set; } public SoftJointLimit highTwistLimit { get; set; } public SoftJointLimit swing1Limit { get; set; } public SoftJointLimit swing2Limit { get; set; } internal override bool LinearLocked => true; }
    public partial class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis { get; set; } = Vector3.up;
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit linearLimit { get; set; }
        public SoftJointLimitSpring linearLimitSpring { get; set; }
        public SoftJointLimit lowAngularXLimit { get; set; }
        public SoftJointLimit highAngularXLimit { get; set; }
        public SoftJointLimit angularYLimit { get; set; }
        public SoftJointLimit angularZLimit { get; set; }
        public SoftJointLimitSpring angularXLimitSpring { get; set; }
        public SoftJointLimitSpring angularYZLimitSpring { get; set; }
        public JointDrive xDrive { get; set; }
        public JointDrive yDrive { get; set; }
        public JointDrive zDrive { get; set; }
        public JointDrive angularXDrive { get; set; }
        public JointDrive angularYZDrive { get; set; }
        public JointDrive slerpDrive { get; set; }
        public RotationDriveMode rotationDriveMode { get; set; }
        public Vector3 targetPosition { get; set; }
        public Vector3 targetVelocity { get; set; }
        public Quaternion targetRotation { get; set; } = Quaternion.identity;
        public Vector3 targetAngularVelocity { get; set; }
        public JointProjectionMode projectionMode { get; set; }
        public float projectionDistance { get; set; } = 0.1f;
        public float projectionAngle { get; set; } = 180f;
        public bool configuredInWorldSpace { get; set; }
        public bool swapBodies { get; set; }
        internal override bool LinearLocked => xMotion == ConfigurableJointMotion.Locked && yMotion == ConfigurableJointMotion.Locked && zMotion == ConfigurableJointMotion.Locked;
    }

    // ---- scenes ----
    public struct PhysicsScene : IEquatable<PhysicsScene>
    {
        internal int handle;
        public bool IsValid() => handle == 0 || SceneManagement.SceneManager.localPhysics.Contains(handle) && SceneManagement.SceneManager.names.ContainsKey(handle);
        public bool IsEmpty() { int h = handle; return !Collider.all.Any(c => c.Live && c.PhysicsHandle == h); }
        public void Simulate(float step) { if (IsValid()) Physics.Step(step, handle); }
        public bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Physics.RayAll(origin, direction, maxDistance, layerMask, q, handle).Any();
        public bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Physics.First(Physics.RayAll(origin, direction, maxDistance, layerMask, q, handle), out hitInfo);
        public int Raycast(Vector3 origin, Vector3 direction, RaycastHit[] raycastHits, float maxDistance = float.PositiveInfinity, int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Physics.Fill(Physics.RayAll(origin, direction, maxDistance, layerMask, q, handle), raycastHits);
        public bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Physics.First(Physics.SweepAll(Geometry.Shape.Sphere(origin, radius), direction, maxDistance, layerMask, q, handle, null), out hitInfo);
        public int SphereCast(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Physics.Fill(Physics.SweepAll(Geometry.Shape.Sphere(origin, radius), direction, maxDistance, layerMask, q, handle, null), results);
        public int OverlapSphere(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction q)
            => Physics.Fill(Physics.OverlapAll(Geometry.Shape.Sphere(position, radius), layerMask, q, handle), results);
        public int OverlapBox(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask = Physics.AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Physics.Fill(Physics.OverlapAll(Geometry.Shape.Box(center, orientation, halfExtents), layerMask, q, handle), results);
        public bool Equals(PhysicsScene other) => handle == other.handle;
        public override bool Equals(object o) => o is PhysicsScene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(PhysicsScene a, PhysicsScene b) => a.handle == b.handle;
        public static bool operator !=(PhysicsScene a, PhysicsScene b) => a.handle != b.handle;
        public override string ToString() => "(" + handle + ")";
    }
    public static class PhysicsSceneExtensions
    {
        public static PhysicsScene GetPhysicsScene(this SceneManagement.Scene scene)
            => new PhysicsScene { handle = SceneManagement.SceneManager.localPhysics.Contains(scene.handle) ? scene.handle : 0 };
    }

    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static float bounceThreshold { get; set; } = 2f;
        public static float sleepThreshold { get; set; } = 0.005f;
        public static float defaultContactOffset { get; set; } = 0.01f;
        public static int defaultSolverIterations { get; set; } = 6;
        public static int defaultSolverVelocityIterations { get; set; } = 1;
        public static float defaultMaxAngularSpeed { get; set; } = 50f;
        public static float defaultMaxDepenetrationVelocity { get; set; } = 10f;
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool queriesHitBackfaces { get; set; }
        public static bool autoSyncTransforms { get; set; }
        public static bool reuseCollisionCallbacks { get; set; } = true;
        public static bool invokeCollisionCallbacks { get; set; } = true;
        public static SimulationMode simulationMode { get; set; } = SimulationMode.FixedUpdate;
        public static PhysicsScene defaultPhysicsScene => new PhysicsScene { handle = 0 };
        public static void SyncTransforms() { }

        [ModuleInitializer]
        internal static void Hook()
        {
            Engine.FixedStep += dt => { if (simulationMode == SimulationMode.FixedUpdate) Step(dt, 0); };
            Engine.EarlyUpdate += () => { if (simulationMode == SimulationMode.Update && Time.deltaTime > 0f) Step(Time.deltaTime, 0); };
        }
        /// <summary>Steps the default physics scene by the given time.</summary>
        public static void Simulate(float step) => Step(step, 0);

        // ---- ignore tables ----
        static readonly uint[] layerIgnore = new uint[32];
        static readonly HashSet<(int, int)> pairIgnore = new HashSet<(int, int)>();
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (layer1 < 0 || layer1 > 31 || layer2 < 0 || layer2 > 31) throw new ArgumentException("layer numbers must be between 0 and 31");
            if (ignore) { layerIgnore[layer1] |= 1u << layer2; layerIgnore[layer2] |= 1u << layer1; }
            else { layerIgnore[layer1] &= ~(1u << layer2); layerIgnore[layer2] &= ~(1u << layer1); }
        }
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => layer1 >= 0 && layer1 < 32 && layer2 >= 0 && layer2 < 32 && (layerIgnore[layer1] & (1u << layer2)) != 0;
        static (int, int) Key(Collider a, Collider b) { int x = a.GetInstanceID(), y = b.GetInstanceID(); return x < y ? (x, y) : (y, x); }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) throw new ArgumentNullException();
            if (ignore) pairIgnore.Add(Key(collider1, collider2)); else pairIgnore.Remove(Key(collider1, collider2));
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => collider1 != null && collider2 != null && pairIgnore.Contains(Key(collider1, collider2));
        internal static bool Ignored(Collider a, Collider b) => GetIgnoreLayerCollision(a.gameObject.layer, b.gameObject.layer) || (pairIgnore.Count > 0 && pairIgnore.Contains(Key(a, b)));

        // ---- candidates ----
        static bool Passes(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if ((layerMask & (1 << c.gameObject.layer)) == 0) return false;
            if (c.isTrigger && (q == QueryTriggerInteraction.Ignore || (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers))) return false;
            return true;
        }
        internal static IEnumerable<Collider> Candidates(Collider self, int handle, Bounds area)
        {
            foreach (var c in Collider.all.ToArray())
            {
                if (ReferenceEquals(c, self) || !c.Live || c.PhysicsHandle != handle) continue;
                var b = c.bounds; b.Expand(2f * c.contactOffset + 1e-3f);
                if (b.Intersects(area)) yield return c;
            }
        }
        static IEnumerable<Collider> Queryable(int layerMask, QueryTriggerInteraction q, int handle)
        {
            foreach (var c in Collider.all.ToArray())
                if (c.Live && c.PhysicsHandle == handle && Passes(c, layerMask, q)) yield return c;
        }

        // ---- ray casts ----
        internal static List<RaycastHit> RayAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, int handle)
        {
            var hits = new List<RaycastHit>();
            var d = direction.normalized;
            if (d == Vector3.zero || maxDistance < 0f) return hits;
            foreach (var c in Queryable(layerMask, q, handle))
            {
                var pose = c.WorldPose;
                if (!c.ShapeBounds(pose).IntersectRay(new Ray(origin, d), out var enter) || enter > maxDistance) continue;
                if (c.RayShape(pose, origin, d, maxDistance, out var t, out var n, out var tri))
                    hits.Add(new RaycastHit { m_Point = origin + d * t, m_Normal = n, m_Distance = t, m_Collider = c, m_Triangle = tri });
            }
            hits.Sort((a, b) => a.m_Distance.CompareTo(b.m_Distance));
            return hits;
        }
        internal static bool First(List<RaycastHit> hits, out RaycastHit hit) { hit = hits.Count > 0 ? hits[0] : default; return hits.Count > 0; }
        internal static int Fill<T>(List<T> items, T[] results) { int n = Math.Min(items.Count, results.Length); for (int i = 0; i < n; i++) results[i] = items[i]; return n; }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RayAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction, 0).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(RayAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction, 0), out hitInfo);
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RayAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction, 0).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(RayAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction, 0), results);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(RayAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction, 0), results);

        // ---- shape casts ----
        internal static bool Sweep(Geometry.Shape shape, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, int handle, Rigidbody exclude, out RaycastHit hit)
            => First(SweepAll(shape, direction, maxDistance, layerMask, q, handle, exclude), out hit);
        internal static List<RaycastHit> SweepAll(Geometry.Shape shape, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, int handle, Rigidbody exclude)
        {
            var hits = new List<RaycastHit>();
            var d = direction.normalized;
            if (d == Vector3.zero) return hits;
            foreach (var c in Queryable(layerMask, q, handle))
            {
                if (exclude != null && c.attachedRigidbody == exclude) continue;
                if (Geometry.SweepShape(shape, d, maxDistance, c, out var t, out var n, out var p))
                    hits.Add(new RaycastHit { m_Point = p, m_Normal = n, m_Distance = t, m_Collider = c, m_Triangle = -1 });
            }
            hits.Sort((a, b) => a.m_Distance.CompareTo(b.m_Distance));
            return hits;
        }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(Geometry.Shape.Sphere(origin, radius), direction, maxDistance, layerMask, queryTriggerInteraction, 0, null, out hitInfo);
        public static bool SphereCast(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SweepAll(Geometry.Shape.Sphere(origin, radius), direction, maxDistance, layerMask, queryTriggerInteraction, 0, null).ToArray();
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(SweepAll(Geometry.Shape.Sphere(origin, radius), direction, maxDistance, layerMask, queryTriggerInteraction, 0, null), results);
        public static int SphereCastNonAlloc(Ray ray, float radius, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCastNonAlloc(ray.origin, radius, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(Geometry.Shape.Segment(point1, point2, radius), direction, maxDistance, layerMask, queryTriggerInteraction, 0, null, out hitInfo);
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CapsuleCast(point1, point2, radius, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SweepAll(Geometry.Shape.Segment(point1, point2, radius), direction, maxDistance, layerMask, queryTriggerInteraction, 0, null).ToArray();
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(SweepAll(Geometry.Shape.Segment(point1, point2, radius), direction, maxDistance, layerMask, queryTriggerInteraction, 0, null), results);
        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(Geometry.Shape.Box(center, orientation, halfExtents), direction, maxDistance, layerMask, queryTriggerInteraction, 0, null, out hitInfo);
        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo)
            => BoxCast(center, halfExtents, direction, out hitInfo, Quaternion.identity);
        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation = default, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => BoxCast(center, halfExtents, direction, out _, Norm(orientation), maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] BoxCastAll(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation = default, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SweepAll(Geometry.Shape.Box(center, Norm(orientation), halfExtents), direction, maxDistance, layerMask, queryTriggerInteraction, 0, null).ToArray();
        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation = default, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(SweepAll(Geometry.Shape.Box(center, Norm(orientation), halfExtents), direction, maxDistance, layerMask, queryTriggerInteraction, 0, null), results);
        static Quaternion Norm(Quaternion q) => q.x == 0 && q.y == 0 && q.z == 0 && q.w == 0 ? Quaternion.identity : q;

        // ---- overlaps ----
        internal static List<Collider> OverlapAll(Geometry.Shape shape, int layerMask, QueryTriggerInteraction q, int handle)
        {
            var area = shape.Bounds;
            var list = new List<Collider>();
            foreach (var c in Queryable(layerMask, q, handle))
            {
                if (!c.bounds.Intersects(area)) continue;
                if (Geometry.Penetration(shape, c.ShapeAt(c.WorldPose), out _, out var depth) && depth > 0f) list.Add(c);
            }
            return list;
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapAll(Geometry.Shape.Sphere(position, radius), layerMask, queryTriggerInteraction, 0).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapAll(Geometry.Shape.Sphere(position, radius), layerMask, queryTriggerInteraction, 0), results);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapAll(Geometry.Shape.Box(center, Norm(orientation), halfExtents), layerMask, queryTriggerInteraction, 0).ToArray();
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapAll(Geometry.Shape.Box(center, Norm(orientation), halfExtents), layerMask, queryTriggerInteraction, 0), results);
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapAll(Geometry.Shape.Segment(point0, point1, radius), layerMask, queryTriggerInteraction, 0).ToArray();
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapAll(Geometry.Shape.Segment(point0, point1, radius), layerMask, queryTriggerInteraction, 0), results);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapAll(Geometry.Shape.Sphere(position, radius), layerMask, queryTriggerInteraction, 0).Count > 0;
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapAll(Geometry.Shape.Box(center, Norm(orientation), halfExtents), layerMask, queryTriggerInteraction, 0).Count > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapAll(Geometry.Shape.Segment(start, end, radius), layerMask, queryTriggerInteraction, 0).Count > 0;
        public static Vector3 ClosestPoint(Vector3 point, Collider collider, Vector3 position, Quaternion rotation)
            => collider.ClosestPointAt(new Pose3(position, rotation, collider.transform.lossyScale), point);

        /// <summary>The direction and distance to move colliderA (posed as given) out of colliderB; false if they do not overlap.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            if (colliderA == null || colliderB == null) return false;
            var a = colliderA.ShapeAt(new Pose3(positionA, rotationA, colliderA.transform.lossyScale));
            var b = colliderB.ShapeAt(new Pose3(positionB, rotationB, colliderB.transform.lossyScale));
            if (!Geometry.Penetration(a, b, out var dir, out var depth) || depth <= 0f) return false;
            direction = dir; distance = depth;
            return true;
        }
    }
}
