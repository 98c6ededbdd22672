/*
 * Builds the capsules a draped garment collides with for a body. An authored WearableSurfaceRecipe
 * on the body is used as is. Otherwise Sources gathers the visible, readable body meshes, each
 * with an anchor transform and a scale. Each mesh is matched first against the loaded
 * WearableContactBake asset, then against WearableConvexContacts; only when neither gives a list
 * is it sampled into points, which are layered, gridded and fitted with vertical capsules per
 * anchor. In play mode, results made without diagnostics are kept in a small static cache. Its key
 * covers every source's geometry, anchor slot and anchor-to-body matrix.
 */
#nullable enable
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// Generates the invisible body geometry that a draping garment can run against.
    /// </summary>
    public static class WearableBodyShell
    {
        /// <summary>
        /// Upper bound on cached results; once it is reached, the oldest inserted key is evicted
        /// first, by insertion order rather than by use.
        /// </summary>
        const int CacheCapacity = 128;

        /// <summary>
        /// Generated shapes per combined source key, with anchors stored as indices so no Transform
        /// is held between calls.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, CachedShape[]> cache = new();
        /// <summary>
        /// Insertion order of cache keys, used only to choose which key to evict.
        /// </summary>
        static readonly System.Collections.Generic.Queue<string> cacheOrder = new();
        /// <summary>
        /// Bake asset loaded lazily in Generate; if loading gives null, the field stays null and
        /// the load is tried again on the next call.
        /// </summary>
        static WearableContactBake? contactBake;

        /// <summary>
        /// Runs at the start of each play session, before scenes load, so cached shapes and the
        /// bake reference from a previous session are dropped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetCache()
        {
            cache.Clear(); cacheOrder.Clear(); contactBake = null;
        }

        /// <summary>
        /// One body mesh to collide with: its filter, the rest-pose mesh, the matrix from the
        /// filter into the anchor's space, the anchor, and the accumulated scale from anchor to
        /// body.
        /// </summary>
        public readonly struct Source
        {
            public readonly MeshFilter filter;
            public readonly Mesh mesh;
            public readonly Matrix4x4 matrix;
            public readonly Transform anchor;
            public readonly float units;
            public Source(MeshFilter filter, Mesh mesh, Matrix4x4 matrix, Transform anchor, float units)
            {
                this.filter = filter; this.mesh = mesh; this.matrix = matrix; this.anchor = anchor; this.units = units;
            }
        }

        /// <summary>
        /// Cache form of a capsule: anchor is the index of the capsule's anchor in the per-call
        /// anchor list, and the capsule's own anchor field is left null.
        /// </summary>
        struct CachedShape
        {
            public int anchor;
            public WearableSurfaceRecipe.Capsule shape;
        }

        /// <summary>
        /// Enumerates lazily, so the hierarchy is walked only when the caller iterates; Generate
        /// copies the results into a list once.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<Source> Sources(Transform body, bool movingFrames = false)
        {
            foreach (MeshFilter filter in body.GetComponentsInChildren<MeshFilter>())
            {
                // Wearables and hangers are visual assets, not person geometry.
                if (filter.GetComponentInParent<CosmeticPoseLimb>() != null
                    || filter.GetComponentInParent<WearableRecipe>() != null
                    || filter.GetComponentInParent<WearableHanger>() != null
                    || filter.GetComponentInParent<WearableContactDecoration>() != null
                    || filter.GetComponentInParent<WearableCurveItem>() != null
                    || filter.sharedMesh == null || !filter.sharedMesh.isReadable) continue;
                // Meshes with no renderer, or a disabled one, are skipped as well, so hiding a
                // body part removes it from the shell.
                Renderer renderer = filter.GetComponent<Renderer>();
                if (renderer == null || !renderer.enabled) continue;

                // Without movingFrames every mesh uses body as anchor. With it, the walk starts at
                // the filter's own transform and stops before body, so the nearest motion-carrying
                // transform wins and a mesh with none keeps body.
                Transform anchor = body;
                if (movingFrames)
                {
                    // A mesh riding a motion component is resolved against that moving frame's own transform.
                    for (Transform cursor = filter.transform; cursor != null && cursor != body; cursor = cursor.parent)
                        if (cursor.GetComponent<ArtStudyMotion>() != null ||
                            cursor.GetComponent<SyrinorKeyframeMotion>() != null ||
                            cursor.GetComponent<OddmentMotion>() != null ||
                            cursor.GetComponent<CosmeticSecondaryMotion>() != null)
                        { anchor = cursor; break; }
                }
                // The rest mesh is what gets hashed and sampled, and the matrix maps it from the
                // filter into the anchor's space.
                Mesh restMesh = WearableFitPose.RestMesh(filter);
                Matrix4x4 matrix = WearableFitPose.RelativeMatrix(filter.transform, anchor);
                // Accumulate the largest axis scale between the anchor and the body.
                float units = 1f;
                // Worked example: scales (2,1,1) on the anchor and (1,0.5,3) on its parent give 2
                // × 3 = 6, and an anchor equal to body leaves units at 1.
                for (Transform cursor = anchor; cursor != null && cursor != body; cursor = cursor.parent)
                {
                    Vector3 cursorScale = cursor.localScale;
                    units *= Mathf.Max(Mathf.Abs(cursorScale.x), Mathf.Max(Mathf.Abs(cursorScale.y), Mathf.Abs(cursorScale.z)));
                }
                yield return new Source(filter, restMesh, matrix, anchor, units);
            }
        }

        /// <summary>
        /// Key hashes this value, so changing it changes every bake key; the 0.0049 limit in Sample
        /// equals this value squared.
        /// </summary>
        public const float SampleSpacing = 0.07f;

        public static System.Collections.Generic.List<WearableSurfaceRecipe.Capsule> Generate(
            Transform body, bool movingFrames = false,
            System.Action<MeshFilter, bool, int, string>? diagnose = null)
        {
            using var hitch = Hitches.Measure("WearableBodyShell.Generate");
            // A null body yields an empty list rather than throwing.
            if (body == null) return new System.Collections.Generic.List<WearableSurfaceRecipe.Capsule>();
            WearableSurfaceRecipe? authored = body.GetComponent<WearableSurfaceRecipe>();
            // An authored recipe replaces all generation: it is validated and its capsules are
            // returned in a new list, so callers can change the list without resizing the
            // component's array.
            if (authored != null)
            {
                authored.ValidateForUse();
                return new System.Collections.Generic.List<WearableSurfaceRecipe.Capsule>(authored.capsules);
            }
            // Sample points for voxel fitting, grouped by anchor so each anchor gets its own
            // layered capsules in its own space.
            var pelvisPoints = new System.Collections.Generic.Dictionary<Transform, System.Collections.Generic.List<Vector3>>();
            var shapes = new System.Collections.Generic.List<WearableSurfaceRecipe.Capsule>();

            var sourceList = new System.Collections.Generic.List<Source>(Sources(body, movingFrames));
            // Distinct anchors in first-seen order; their indices go into the cache key and into
            // cached shapes.
            var contactAnchors = new System.Collections.Generic.List<Transform>();
            var contactKeys = new string[sourceList.Count];
            var keyMaterial = new System.Text.StringBuilder();
            // Each source adds its transient mesh hash, its anchor slot and the anchor-to-body
            // matrix. Moving an anchor relative to the body, or changing which sources share an
            // anchor, therefore yields a different key.
            for (int i = 0; i < sourceList.Count; i++)
            {
                Source source = sourceList[i];
                int anchorIndex = contactAnchors.IndexOf(source.anchor);
                if (anchorIndex < 0) { anchorIndex = contactAnchors.Count; contactAnchors.Add(source.anchor); }
                contactKeys[i] = WearableContactBake.Key(source.mesh, source.matrix, source.units, transient: true);
                keyMaterial.Append(contactKeys[i]).Append(':').Append(anchorIndex).Append(':');
                Matrix4x4 relative = WearableFitPose.RelativeMatrix(source.anchor, body);
                // Round-trip "R" formatting with the invariant culture keeps the text the same for
                // the same float regardless of locale.
                for (int element = 0; element < 16; element++)
                    keyMaterial.Append(relative[element].ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            }
            string key = keyMaterial.ToString();
            // The cache is read only in play mode without diagnostics, the same conditions that
            // guard insertion below. A key missing here is therefore never already present when it
            // is added.
            if (Application.isPlaying && diagnose == null && cache.TryGetValue(key, out CachedShape[] cachedShapes))
            {
                foreach (CachedShape cachedShape in cachedShapes)
                {
                    WearableSurfaceRecipe.Capsule shape = cachedShape.shape;
                    // Stored anchor indices are mapped back to this call's transforms, so a hit
                    // can serve another hierarchy with the same geometry and anchor layout.
                    shape.anchor = contactAnchors[cachedShape.anchor];
                    shapes.Add(shape);
                }
                return shapes;
            }

            if (contactBake == null) contactBake = Resources.Load<WearableContactBake>("WearableContactBake");
            WearableContactBake? transientContactBake = contactBake;
            for (int sourceIndex = 0; sourceIndex < sourceList.Count; sourceIndex++)
            {
                Source source = sourceList[sourceIndex];
                using var filterHitch = Hitches.Measure("WearableBodyShell.Filter." + source.filter.name);
                MeshFilter filter = source.filter;
                Mesh restMesh = source.mesh;
                Matrix4x4 relativeMatrix = source.matrix;
                Transform anchor = source.anchor;
                float sourceUnits = source.units;

                // Prefer baked contacts, then exact convex contacts.  Voxel sampling remains the fallback
                // for geometry both of them reject.
                string? rejection = null;
                System.Collections.Generic.List<WearableSurfaceRecipe.Capsule>? exactShapes = null;
                // Find returns false on a version mismatch or a missing key, and only then are
                // convex contacts tried. An entry recorded as rejected returns true with no
                // shapes, so that mesh goes straight to voxel sampling. The rejection callback is
                // passed only when diagnosing.
                if (transientContactBake == null || !transientContactBake.Find(
                        WearableContactBake.Key(restMesh, relativeMatrix, sourceUnits), anchor, out exactShapes, out rejection))
                    WearableConvexContacts.TryGenerate(restMesh, relativeMatrix, anchor, sourceUnits,
                        out exactShapes, diagnose == null ? null : reason => rejection = reason);
                // Any non-null list from the bake or convex path is taken as the mesh's whole
                // contribution, and the mesh is not sampled.
                if (exactShapes != null) { if (diagnose != null) { diagnose(filter, true, exactShapes.Count, null); } shapes.AddRange(exactShapes); continue; }
                if (diagnose != null) diagnose(filter, false, 0, rejection);
                // Sample the rest mesh into the point bucket of its anchor.
                if (!pelvisPoints.TryGetValue(anchor, out System.Collections.Generic.List<Vector3> points)) pelvisPoints.Add(anchor, points = new System.Collections.Generic.List<Vector3>());
                // Points land in the anchor's space because the matrix maps filter to anchor; the
                // uncapped overload is used, so the point count has no limit.
                Sample(restMesh, relativeMatrix, points);
            }
            foreach (var bucket in pelvisPoints)
            {
                // densityScale is the reciprocal of the anchor-to-body stretch, with the stretch
                // floored at 0.001. A stretch of 2 halves the layer heights in anchor space, so
                // 0.1 and 0.2 become 0.05 and 0.1.
                float bucketStretch = WearableSurfaces.MaximumStretch(WearableFitPose.RelativeMatrix(bucket.Key, body));
                shapes.AddRange(Generate(bucket.Key, bucket.Value, 1f / Mathf.Max(0.001f, bucketStretch)));
            }
            if (Application.isPlaying && diagnose == null)
            {
                // Each capsule's anchor is replaced by its index in contactAnchors, and the stored
                // anchor field is nulled, so the cache holds no Transform.
                var serialised = new CachedShape[shapes.Count];
                for (int shapeIndex = 0; shapeIndex < serialised.Length; shapeIndex++)
                {
                    WearableSurfaceRecipe.Capsule shape = shapes[shapeIndex];
                    int anchorIndex = contactAnchors.IndexOf(shape.anchor);
                    shape.anchor = null!;
                    serialised[shapeIndex] = new CachedShape { anchor = anchorIndex, shape = shape };
                }
                // The queue and the dictionary change together, so their counts stay equal and
                // Dequeue always has a key to remove here.
                if (cache.Count >= CacheCapacity) cache.Remove(cacheOrder.Dequeue());
                cache.Add(key, serialised); cacheOrder.Enqueue(key);
            }
            return shapes;
        }

        /// <summary>
        /// Splits one anchor's points into horizontal layers by height and fits capsule columns in
        /// each layer; an empty point list yields no shapes.
        /// </summary>
        private static System.Collections.Generic.List<WearableSurfaceRecipe.Capsule> Generate(
            Transform body, System.Collections.Generic.List<Vector3> points, float densityScale)
        {
            var shapes = new System.Collections.Generic.List<WearableSurfaceRecipe.Capsule>();
            if (points.Count == 0) return shapes;

            float minimumHeight = float.MaxValue, maximumHeight = float.MinValue;
            foreach (Vector3 point in points)
            { minimumHeight = Mathf.Min(minimumHeight, point.y); maximumHeight = Mathf.Max(maximumHeight, point.y); }

            // The top 0.4 m band is cut into 0.1 m layers, everything below it into 0.2 m layers,
            // all scaled by the anchor's density.
            const float layerHeight = 0.4f, trunkLayerHeight = 0.2f, topLayerHeight = 0.1f;
            // Worked example with densityScale 1 and heights from 0 to 1.0: split is 0.6, there
            // are ceil(0.6 / 0.2) = 3 trunk layers and ceil(0.4 / 0.1) = 4 top layers. A point at
            // y 0.65 gives InverseLerp 0.125, times 4 is 0.5, floored to 0, so it lands in layer
            // 3.
            float split = Mathf.Max(minimumHeight, maximumHeight - layerHeight * densityScale);
            float trunkLayerHeightWorld = trunkLayerHeight * densityScale;
            float topLayerHeightWorld = topLayerHeight * densityScale;
            // The clamps to 1–12 and 1–6 make real layers thicker than nominal on a tall mesh. On
            // a mesh shorter than the top band, split sits at the minimum and the single trunk
            // layer stays empty.
            int trunkLayerCount = Mathf.Clamp(Mathf.CeilToInt((split - minimumHeight) / trunkLayerHeightWorld), 1, 12);
            int topLayerCount = Mathf.Clamp(Mathf.CeilToInt((maximumHeight - split) / topLayerHeightWorld), 1, 6);
            int rawLayerCount = trunkLayerCount + topLayerCount;
            var layers = new System.Collections.Generic.List<Vector3>[rawLayerCount];
            for (int index = 0; index < rawLayerCount; index++) layers[index] = new System.Collections.Generic.List<Vector3>();
            foreach (Vector3 point in points)
            {
                // Points exactly at split go to the top band, and the Min keeps the highest point
                // in the last layer instead of one past it.
                int layer = point.y < split
                    ? Mathf.Min(trunkLayerCount - 1, Mathf.FloorToInt(Mathf.InverseLerp(minimumHeight, split, point.y) * trunkLayerCount))
                    : trunkLayerCount + Mathf.Min(topLayerCount - 1, Mathf.FloorToInt(Mathf.InverseLerp(split, maximumHeight, point.y) * topLayerCount));
                layers[layer].Add(point);
            }
            // The nominal layer height, not the actual one, becomes the XZ cell size for that
            // layer's columns.
            for (int layer = 0; layer < rawLayerCount; layer++)
                shapes.AddRange(GenerateColumns(body, layers[layer], (layer < trunkLayerCount ? trunkLayerHeight : topLayerHeight) * densityScale));

            return shapes;
        }

        // Samples the mesh surface, transformed by the matrix, into points.
        public static void Sample(Mesh mesh, Matrix4x4 matrix, System.Collections.Generic.List<Vector3> points)
            => Sample(mesh, matrix, points, int.MaxValue);

        /// <summary>
        /// Returns false as soon as one more leaf would push the list past maximumPoints; points
        /// already added stay in the list.
        /// </summary>
        public static bool Sample(Mesh mesh, Matrix4x4 matrix, System.Collections.Generic.List<Vector3> points, int maximumPoints)
        {
            // Triangles are split along their longest edge until every edge is within the sample spacing.
            const float areaVoxelArea = 0.0049f;

            // Recursion also stops at depth 9, which allows up to 512 leaves per source triangle.
            // Squared lengths are compared with 0.0049, which means edges longer than 0.07 are
            // split.
            bool Visit(Vector3 a, Vector3 b, Vector3 c, int depth)
            {
                float x = (b - a).sqrMagnitude, y = (c - b).sqrMagnitude, z = (a - c).sqrMagnitude;
                if (depth < 9 && Mathf.Max(x, Mathf.Max(y, z)) > areaVoxelArea)
                {
                    if (x >= y && x >= z)
                    {
                        Vector3 mid = (a + b) * .5f;
                        // The && stops the recursion once a half fails, so a full list ends the
                        // whole walk.
                        return Visit(a, mid, c, depth + 1) && Visit(mid, b, c, depth + 1);
                    }
                    if (y >= z)
                    {
                        Vector3 mid = (b + c) * .5f;
                        return Visit(a, b, mid, depth + 1) && Visit(a, mid, c, depth + 1);
                    }
                    else
                    {
                        Vector3 mid = (c + a) * .5f;
                        return Visit(a, b, mid, depth + 1) && Visit(mid, b, c, depth + 1);
                    }
                }
                // Each leaf adds its three corners and its centroid, so shared corners repeat. The
                // list can reach maximumPoints exactly: with a limit of 10, a list of 6 grows to
                // 10 and the next leaf fails.
                if (points.Count > maximumPoints - 4) return false;
                points.Add(a); points.Add(b); points.Add(c); points.Add((a + b + c) / 3f);
                return true;
            }

            Vector3[] vertices = mesh.vertices;
            // Vertices are moved into the matrix's space once, before subdivision;
            // MultiplyPoint3x4 ignores the matrix's projective row.
            for (int i = 0; i < vertices.Length; i++) vertices[i] = matrix.MultiplyPoint3x4(vertices[i]);
            int[] tri = mesh.triangles;
            for (int i = 0; i < tri.Length; i += 3)
                if (!Visit(vertices[tri[i]], vertices[tri[i + 1]], vertices[tri[i + 2]], 0)) return false;
            return true;
        }

        /// <summary>
        /// Grids one layer in XZ over its own bounds, at most 16 × 16 cells, and fits one capsule
        /// per non-empty cell.
        /// </summary>
        private static System.Collections.Generic.List<WearableSurfaceRecipe.Capsule> GenerateColumns(Transform body, System.Collections.Generic.List<Vector3> points, float cellSize)
        {
            var shapes = new System.Collections.Generic.List<WearableSurfaceRecipe.Capsule>();
            if (points.Count == 0) return shapes;

            Bounds bounds = new Bounds(points[0], Vector3.zero);
            foreach (Vector3 p in points) bounds.Encapsulate(p);

            // Split the layer into an XZ grid of cells, each fitted with its own capsule.
            int gridX = Mathf.Clamp(Mathf.CeilToInt(bounds.size.x / cellSize), 1, 16);
            int gridZ = Mathf.Clamp(Mathf.CeilToInt(bounds.size.z / cellSize), 1, 16);
            var cells = new System.Collections.Generic.List<Vector3>[gridX * gridZ];
            for (int i = 0; i < cells.Length; i++) cells[i] = new System.Collections.Generic.List<Vector3>();
            foreach (Vector3 p in points)
            {
                // The cell index is x + z × gridX, and each Min keeps points on the max edge of
                // the bounds in the last column or row.
                int cell = Mathf.Min(gridX - 1, Mathf.FloorToInt(Mathf.InverseLerp(bounds.min.x, bounds.max.x, p.x) * gridX)) +
                    Mathf.Min(gridZ - 1, Mathf.FloorToInt(Mathf.InverseLerp(bounds.min.z, bounds.max.z, p.z) * gridZ)) * gridX;
                cells[cell].Add(p);
            }

            foreach (System.Collections.Generic.List<Vector3> cell in cells)
                if (cell.Count > 0) shapes.Add(Fit(body, cell));
            return shapes;
        }

        // Fits one vertical capsule around the points.
        internal static WearableSurfaceRecipe.Capsule Fit(Transform anchor, System.Collections.Generic.List<Vector3> points)
        {
            // points must be non-empty; GenerateColumns passes only non-empty cells.
            Bounds bounds = new Bounds(points[0], Vector3.zero);
            foreach (Vector3 p in points) bounds.Encapsulate(p);
            Vector3 centre = bounds.center;
            // The 5 mm floor keeps the radius above zero even when all points share one horizontal
            // position.
            float radialExtent = 0.005f;
            foreach (Vector3 p in points) radialExtent = Mathf.Max(radialExtent, new Vector2(p.x - centre.x, p.z - centre.z).magnitude);

            // Insetting both ends by the radial extent brings the caps to about the bounds. For
            // heights 0 to 0.2 and radial extent 0.05, the segment runs from 0.05 to 0.15. When
            // the half height is smaller, both ends meet at the centre height and the capsule is a
            // sphere.
            float inset = Mathf.Min(radialExtent, bounds.extents.y);
            Vector3 start = new Vector3(centre.x, bounds.min.y + inset, centre.z);
            Vector3 end = new Vector3(centre.x, bounds.max.y - inset, centre.z);
            float radius = radialExtent;
            // Grow the radius until every sample is inside the capsule.
            foreach (Vector3 p in points) radius = Mathf.Max(radius, DistanceToSegment(p, start, end));
            // A fixed 6 mm margin is added after the radius already covers every sample.
            const float paddingWorld = 6e-3f;
            return new WearableSurfaceRecipe.Capsule
            {
                anchor = anchor, a = start, b = end, radius = radius + paddingWorld
            };
        }

        /// <summary>
        /// Projects p onto the segment and clamps the parameter to 0..1; a segment with squared
        /// length at most 1e-7 is treated as the point a.
        /// </summary>
        public static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 segment = b - a;
            float t = segment.sqrMagnitude <= 1e-7f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, segment) / segment.sqrMagnitude);
            return Vector3.Distance(p, a + segment * t);
        }

        // Outside distance along a ray from either hemisphere or the closed cylinder wall.
        public static float RayExit(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, float radius)
        {
            // dx holds the largest exit distance found and starts at 0, so a ray that misses
            // everything returns 0 and the result is never negative.
            float dx = 0f;
            // Solves the ray–sphere quadratic with a leading coefficient of 1, so direction is
            // expected to be unit length; the larger root is where the ray exits.
            void Sphere(Vector3 centre)
            {
                Vector3 offset = origin - centre;
                float bHalf = Vector3.Dot(offset, direction);
                float discriminant = bHalf * bHalf - offset.sqrMagnitude + radius * radius;
                if (discriminant >= 0f) dx = Mathf.Max(dx, -bHalf + Mathf.Sqrt(discriminant));
            }
            Sphere(a);
            Sphere(b);
            Vector3 axis = b - a;
            float axisLength2 = axis.sqrMagnitude;
            // A segment with squared length under 1e-7 is handled by the two end spheres alone.
            if (axisLength2 < 1e-7f) return dx;
            // Splits the offset from a and the direction into a part along the axis, measured in
            // axis lengths, and a part across it. The wall test then becomes a circle test in the
            // plane across the axis.
            Vector3 materialised = origin - a;
            float along = Vector3.Dot(materialised, axis) / axisLength2;
            float rayAlong = Vector3.Dot(direction, axis) / axisLength2;
            Vector3 radial = materialised - axis * along;
            Vector3 radialRay = direction - axis * rayAlong;
            float radialA = radialRay.sqrMagnitude;
            float bHalfRadial = Vector3.Dot(radial, radialRay);
            float radialCOne = radial.sqrMagnitude - radius * radius;
            float radialDiscriminant = bHalfRadial * bHalfRadial - radialA * radialCOne;
            // The roots bound where the infinite cylinder contains the ray, and they are then cut
            // to the stretch where the axial position stays in 0..1. A ray parallel to the axis is
            // either inside that stretch or has no wall hit, and a ray with almost no radial
            // motion skips the wall.
            if (radialA > 1e-7f && radialDiscriminant >= 0f)
            {
                float lower = (-bHalfRadial - Mathf.Sqrt(radialDiscriminant)) / radialA;
                float upper = (-bHalfRadial + Mathf.Sqrt(radialDiscriminant)) / radialA;
                if (Mathf.Abs(rayAlong) > 1e-7f)
                {
                    float alongStart = -along / rayAlong;
                    float alongEnd = (1f - along) / rayAlong;
                    lower = Mathf.Max(lower, Mathf.Min(alongStart, alongEnd));
                    upper = Mathf.Min(upper, Mathf.Max(alongStart, alongEnd));
                }
                else if (along < 0f || along > 1f) return dx;
                if (upper >= lower) dx = Mathf.Max(dx, upper);
            }
            return dx;
        }
    }
}
