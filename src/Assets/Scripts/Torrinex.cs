/*
 * Wizard character helpers: a collision relay to a tutorial lesson, per-frame wind and inertia
 * deformation of cloth meshes, a flight preview driver, procedural trail meshes, and
 * foot-to-ground contact sensing. FlightClothWind clones a readable mesh once, then rebuilds every
 * vertex in LateUpdate from the rest positions, using strengths, inertia and time read from its
 * WizardAppearance owner. FootGroundContact builds a point cloud of the foot and finds its lowest
 * point along a normal. It raycasts for the surface under that point and tracks lift and touch
 * state, so each lift yields at most one landing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torrinex {

public sealed class StakesTutorialContact : MonoBehaviour
{
    internal FirstSteps lesson;
    /// <summary>
    /// A null lesson makes collisions a no-op.
    /// </summary>
    private void OnCollisionEnter(Collision collision) => lesson?.NoteTutorialCollision(collision);
}

/// <summary>
/// Order 150 makes this LateUpdate run after scripts with lower execution order in the same frame.
/// </summary>
[DefaultExecutionOrder(150)]
public sealed class FlightClothWind : MonoBehaviour
{
    public WizardAppearance owner;
    private Mesh mesh, rest;
    private Vector3[] vertices, deformed;
    private Vector2[] uv;
    private float bottom, height;
    private bool wasMoving, freeAtTop, robeCloth, sleeveCloth;
    /// <summary>
    /// Case-insensitive substring test, plus two exact names; for example "Robe_Left" becomes
    /// "robe_left", contains "robe" and returns true.
    /// </summary>
    public static bool IsCloth(string meshName)
    {
        string name = meshName.ToLowerInvariant();
        foreach (string part in new[] { "skirt", "hood", "robe", "collar", "hems", "cuff", "jacket", "drape", "cloak", "sash", "tails", "queueton", "ponge" })
            if (name.Contains(part)) return true;
        return name == "haut" || name == "cape_gilet";
    }
    public Mesh RestMesh { get => rest; private set => rest = value; }
    private void Start() => Initialize();
    public void Initialize()
    {
        // Once the clone exists, repeat calls from Start or other callers do nothing.
        if (mesh) return;
        MeshFilter filter = GetComponent<MeshFilter>();
        // Vertices cannot be read from a missing or unreadable mesh, so the component disables
        // itself and LateUpdate stops running.
        if (!filter.sharedMesh || !filter.sharedMesh.isReadable) { enabled = false; return; }
        RestMesh = filter.sharedMesh;
        // Deforming a clone leaves the shared asset untouched; RestMesh keeps the original for
        // callers.
        mesh = Instantiate(RestMesh);
        mesh.name += "_FlightWind";
        filter.sharedMesh = mesh;
        mesh.MarkDynamic();
        // These flags come from the GameObject name, not the mesh name.
        freeAtTop = name.ToLowerInvariant().Contains("hood");
        robeCloth = name.ToLowerInvariant().Contains("robe");
        sleeveCloth = name.ToLowerInvariant().Contains("sash");
        // Rest positions are kept apart from the output array, so each frame's offsets start from
        // rest and never accumulate.
        vertices = mesh.vertices;
        uv = mesh.uv;
        deformed = new Vector3[vertices.Length];
        bottom = mesh.bounds.min.y;
        // The 0.01 floor keeps a flat mesh from dividing by zero.
        height = Mathf.Max(0.01f, mesh.bounds.size.y);
    }
    private void LateUpdate() => Sample();
    public void Sample()
    {
        if (!mesh || !owner) return;
        float strength = Mathf.Max(owner.FlightWindStrength, owner.FallWindStrength);
        bool inertia = owner.ClothInertia.sqrMagnitude > 0.0000001f;
        // wasMoving allows one extra pass after motion stops; with zero strength and near-zero
        // inertia that pass writes vertices back close to rest.
        if (strength <= 0f && !inertia && !wasMoving) return;
        Transform visual = owner.VisualBody;
        Matrix4x4 local = transform.worldToLocalMatrix, toVisual = local * visual.localToWorldMatrix;
        // Robe height is measured in visual-body space, so the 0.25 to 1.1 band follows the body
        // rather than the mesh bounds.
        Matrix4x4 fromRest = robeCloth ? visual.worldToLocalMatrix * transform.localToWorldMatrix : Matrix4x4.identity;
        Vector3 pull = toVisual.MultiplyVector(owner.ClothInertia), wind = local.MultiplyVector(Vector3.up);
        float time = owner.FlightWindTime, fallStrength = owner.FallWindStrength;
        bool sleevePoints = sleeveCloth && uv.Length == vertices.Length;
        for (int i = 0; i < vertices.Length; i++)
        {
            Vector3 vertex = vertices[i];
            Vector3 point = robeCloth ? fromRest.MultiplyPoint3x4(vertex) : vertex;
            // Example: with bottom 0 and height 2, y 0.5 gives 0.25; for a robe, y 0.675 gives
            // (0.675 - 0.25) / 0.85 = 0.5.
            float amount = Mathf.Clamp01((point.y - (robeCloth ? 0.25f : bottom)) / (robeCloth ? 0.85f : height));
            if (sleevePoints) amount = Mathf.Clamp01(uv[i].y);
            // Sleeves peak mid-length (amount 0.5 gives 1, the ends give 0), hoods are free at the
            // top and other cloth at the bottom; amount 0.25 gives free 0.75, so motion is scaled
            // by 0.5625.
            float free = sleeveCloth ? Mathf.Sin(amount * Mathf.PI) : freeAtTop ? amount : 1f - amount;
            float phase = time * 11f + point.y * 9f + point.x * 5f;
            Vector3 motion = new Vector3(Mathf.Sin(phase) * 0.035f, -0.025f, Mathf.Cos(phase * 0.8f) * 0.045f) * free * free * strength;
            // Robe flutter is built in visual-body space, so it is carried into mesh space like
            // pull.
            if (robeCloth) motion = toVisual.MultiplyVector(motion);
            motion += pull * free * free;
            // World up, taken into mesh space, lifts the cloth during falls; hoods get a smaller
            // base lift than other cloth.
            motion += wind * ((freeAtTop ? 0.025f : 0.11f) + Mathf.Sin(phase * 0.73f) * 0.035f) * free * free * fallStrength;
            deformed[i] = vertex + motion;
        }
        mesh.vertices = deformed;
        mesh.RecalculateBounds();
        // Bounds are recomputed so culling matches the deformed shape, and normals so lighting
        // does.
        mesh.RecalculateNormals();
        wasMoving = strength > 0f | inertia;
    }
    private void OnDestroy()
    {
        if (!mesh) return;
        // Deferred Destroy is unavailable outside play mode, so DestroyImmediate is used there.
        if (Application.isPlaying) Destroy(mesh);
        else DestroyImmediate(mesh);
    }
}

public sealed class WizardFlightPreview : MonoBehaviour
{
    public WizardAppearance appearance;
    /// <summary>
    /// Unscaled time keeps the preview moving while timeScale is zero.
    /// </summary>
    private void LateUpdate() { if (appearance) appearance.PoseFlightPreview(Time.unscaledTime); }
}

public static class FlightTrailArt
{
    public static Mesh Mesh(string style)
    {
        // Styles other than "cone" and "bladeGlow" fall back to the shard mesh.
        if (style != "cone" && style != "bladeGlow") return EmberControlParticles.CreateShard();
        List<Vector3> vertices = new();
        List<int> triangles = new();
        // Each triangle gets its own three vertices, so RecalculateNormals yields flat-shaded
        // faces.
        void Triangle(Vector3 a, Vector3 b, Vector3 c)
        {
            int i = vertices.Count; vertices.Add(a); vertices.Add(b); vertices.Add(c);
            triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 2);
        }
        // The shape is built twice, in the XY and YZ planes, so it reads from more viewing angles.
        foreach (bool crossed in new[] { false, true })
        {
            Vector3 Point(float angle, float radius) => crossed
                ? new Vector3(0f, Mathf.Sin(angle) * radius, Mathf.Cos(angle) * radius)
                : new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, 0f);
            int segments = style == "cone" ? 10 : 20;
            for (int i = 0; i < segments; i++)
            {
                float a = i * Mathf.PI * 2f / segments, b = (i + 1) * Mathf.PI * 2f / segments;
                // Radii alternate at shared angles (even indices 0.5, odd 0.22), so the
                // ten-triangle fan forms a five-pointed star in each plane.
                if (style == "cone") Triangle(Vector3.zero, Point(a, i % 2 == 0 ? 0.5f : 0.22f), Point(b, i % 2 == 0 ? 0.22f : 0.5f));
                else
                {
                    // Two triangles per segment fill a ring between radii 0.37 and 0.5.
                    Triangle(Point(a, 0.5f), Point(a, 0.37f), Point(b, 0.5f));
                    Triangle(Point(b, 0.5f), Point(a, 0.37f), Point(b, 0.37f));
                }
            }
        }
        Mesh mesh = new() { name = style + "_Trail" };
        mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
        return mesh;
    }
}

public sealed class FootGroundContact
{
    // Ground skin is measured along the surface normal: positive clearance means the sole is above it.
    private const float TouchSkin = 0.006f;
    /// <summary>
    /// Touching starts at 6 mm, but a new landing needs the foot to rise above 12 mm first; the gap
    /// keeps small jitter from re-triggering landings.
    /// </summary>
    private const float LiftSkin = 0.012f;
    private readonly Transform foot;
    private readonly Vector3[] vertices;
    private readonly RaycastHit[] hits = new RaycastHit[16];
    /// <summary>
    /// Shared by all instances, so SyncTransforms runs at most once per frame.
    /// </summary>
    private static int syncedFrame = -1;
    private bool initialized, lifted;
    private float clearance = float.PositiveInfinity;
    public Vector3 Point { get; private set; }
    public float Clearance => clearance;
    public bool Touching => Clearance <= TouchSkin;
    public FootGroundContact(Transform foot)
    {
        this.foot = foot;
        List<Vector3> points = new();
        foreach (MeshFilter filter in foot.GetComponentsInChildren<MeshFilter>())
        {
            Mesh mesh = filter.sharedMesh;
            Renderer renderer = filter.GetComponent<Renderer>();
            if (!mesh || !renderer || !renderer.enabled) continue;
            Matrix4x4 toFoot = foot.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            if (mesh.isReadable) foreach (Vector3 vertex in mesh.vertices) points.Add(toFoot.MultiplyPoint3x4(vertex));
            else
            {
                Bounds bounds = mesh.bounds;
                // The bits of i pick the sign on each axis; for example, i = 5 (binary 101) gives
                // the corner (+x, -y, +z).
                for (int i = 0; i < 8; i++) points.Add(toFoot.MultiplyPoint3x4(bounds.center + Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            }
        }
        vertices = points.ToArray();
    }
    public Vector3 Sole(Vector3 normal)
    {
        Matrix4x4 world = foot.localToWorldMatrix;
        // dot(M p, n) equals dot(p, Mᵀ n), so projecting local points onto this direction ranks
        // them by world depth along normal without transforming every point.
        Vector3 direction = world.transpose.MultiplyVector(normal);
        float low = float.PositiveInfinity;
        Vector3 local = Vector3.zero;
        foreach (Vector3 point in vertices)
        {
            float depth = Vector3.Dot(point, direction);
            if (depth < low) { low = depth; local = point; }
        }
        return world.MultiplyPoint3x4(local);
    }
    public void AlignSole(Transform target)
    {
        if (vertices.Length == 0) return;
        Vector3 normal = target.up;
        Vector3 contact = target.TransformPoint(new Vector3(0f, -0.13f, 0f));
        // The foot moves only along the normal, putting its extreme sole point on the plane 0.13
        // below the target.
        foot.position += normal * Vector3.Dot(contact - Sole(normal), normal);
    }
    public bool Surface(Vector3 sole, Vector3 normal, out Vector3 point)
    {
        // Syncing first lets raycasts see transforms moved earlier this frame, such as by
        // AlignSole.
        if (syncedFrame != Time.frameCount) { Physics.SyncTransforms(); syncedFrame = Time.frameCount; }
        point = sole;
        float best = float.PositiveInfinity;
        // Starting 0.15 above the sole and casting 0.3 covers surfaces up to 0.15 on either side
        // of it.
        int count = Physics.RaycastNonAlloc(sole + normal * 0.15f, -normal, hits, 0.3f, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = hits[i];
            // Hits angled more than 60 degrees from the normal are skipped, as are colliders under
            // a WizardMotor or Ember; the nearest remaining hit wins.
            if (hit.distance >= best || Vector3.Dot(hit.normal, normal) < 0.5f || hit.collider.GetComponentInParent<WizardMotor>() || hit.collider.GetComponentInParent<Ember>()) continue;
            best = hit.distance;
            point = hit.point;
        }
        return float.IsFinite(best);
    }
    public bool Sample(Vector3 normal, bool allow, bool reset)
    {
        Vector3 soleContact = Sole(normal);
        // Clearance is signed: a negative value means the sole is below the surface, and it is
        // infinite when no usable surface is hit.
        clearance = vertices.Length == 0 || !Surface(soleContact, normal, out Vector3 surface) ? float.PositiveInfinity : Vector3.Dot(soleContact - surface, normal);
        Point = float.IsFinite(clearance) ? soleContact - normal * clearance : soleContact;
        bool touching = Touching;
        // The first call, or a reset, only records the state and never reports a landing.
        if (!initialized || reset) { initialized = true; lifted = !touching; return false; }
        if (clearance > LiftSkin) lifted = true;
        if (!touching) return false;
        // Clearing lifted means one landing per lift; when allow is false the landing is used up
        // without being reported.
        bool landing = lifted && allow;
        lifted = false;
        return landing;
    }
}

}
