/*
 * Computes the closest point, squared-then-true distance and a unit normal from a query point to a
 * triangle mesh, with an inside/outside sign for solids. The constructor welds vertices, drops
 * degenerate triangles, checks closure and winding for solids, accumulates vertex and edge normals
 * and builds a median-split bounding-volume tree. SolidUnion meshes with several disconnected
 * shells become one child instance per shell. Sample walks the tree nearest child first and tests
 * faces with a region-based closest-point routine. QueryBatch flattens one or more instances into
 * native arrays plus a tree over components, and QueryKernel repeats the same search there so it
 * can run in a Burst job.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// Exact, CPU-only distance queries against a bounded triangle soup.
    /// Geometry is immutable; concurrent queries are safe after construction.
    /// Inside/outside sign is opt-in and only meaningful for closed 2-manifolds.
    /// </summary>
    public sealed class WearableMeshDistance
    {
        /// <summary>
        /// Selects how the constructor validates and signs. Solid and SolidUnion must be closed
        /// with every edge shared by exactly two oppositely wound faces, and they report negative
        /// distances inside. TwoSidedSheet accepts open meshes and always reports non-negative
        /// distances.
        /// </summary>
        public enum Surface
        {
            Solid,
            TwoSidedSheet,
            /// <summary>
            /// Same checks as Solid, but disconnected shells are split into separate child
            /// instances whose results are combined by taking the smallest signed distance.
            /// </summary>
            SolidUnion,
        }

        /// <summary>
        /// Result of one query. Inside the searches, distance holds a squared value; only the final
        /// step replaces it with the true distance, negated for points inside a solid.
        /// </summary>
        public struct Hit
        {
            public float distance;
            public Vector3 point;
            public Vector3 normal;
            /// <summary>
            /// Index into the sorted face array, not the caller's triangle list, because degenerate
            /// triangles are dropped and BuildNode reorders faces. It is -1 when nothing was hit,
            /// and it can be passed back as the hint of the next query.
            /// </summary>
            public int triangle;
            /// <summary>
            /// 1 when the closest point lies strictly inside the face rather than on an edge or
            /// vertex; it decides whether the face normal is kept or replaced by the
            /// point-to-surface direction.
            /// </summary>
            internal int faceInterior;
        }

        internal struct Face
        {
            public Vector3 a, b, c, n;
            /// <summary>
            /// Vertex pseudo-normals na, nb and nc, and edge pseudo-normals nab, nbc and nca, used
            /// as the sign reference when the closest point falls on that vertex or edge.
            /// </summary>
            public Vector3 na, nb, nc, nab, nbc, nca;
            public Bounds bounds;
            /// <summary>
            /// Indices of the welded points, used to look up shared vertex and edge normals.
            /// </summary>
            public int ia, ib, ic;
        }

        /// <summary>
        /// Tree node over a range of the face array; count &gt; 0 marks a leaf, and count == 0
        /// marks an inner node whose left and right are list indices.
        /// </summary>
        private struct Node
        {
            public Bounds bounds;
            public int start, count;
            public int left, right;
        }

        private struct Edge
        {
            /// <summary>
            /// Number of faces using this undirected edge, which must be 2 for a solid.
            /// </summary>
            public int count;
            /// <summary>
            /// Sum of +1 for each use from the lower to the higher point index and -1 for the
            /// reverse; consistently wound closed meshes cancel to 0.
            /// </summary>
            public int winding;
            /// <summary>
            /// Unnormalised sum of the adjacent face normals.
            /// </summary>
            public Vector3 normal;
        }

        /// <summary>
        /// One mesh or shell inside a QueryBatch: its local tree root, its slice of the shared face
        /// array and whether results are signed.
        /// </summary>
        internal struct QueryComponent
        {
            public int root;
            public int start, count;
            public int solid;
        }

        /// <summary>
        /// Flattened node with min/max corners, so Burst code avoids Bounds; leaf ranges index
        /// faces in per-component trees and componentOrder in the top-level tree.
        /// </summary>
        internal struct QueryNode
        {
            public Vector3 min, max;
            public int start, count;
            public int left, right;

            /// <summary>
            /// Clamps the per-axis gap between point and box at zero, so a point inside the box
            /// gets 0.
            /// </summary>
            public float DistanceSquared(Vector3 p)
            {
                return Vector3.Max(Vector3.Max(min - p, p - max), Vector3.zero).sqrMagnitude;
            }

            public bool Contains(Vector3 p)
            {
                return p.x >= min.x && p.y >= min.y && p.z >= min.z &&
                       p.x <= max.x && p.y <= max.y && p.z <= max.z;
            }
        }

        /// <summary>
        /// Owns persistent native copies of one or more meshes; Dispose must be called, and every
        /// QueryKernel obtained from it becomes invalid afterwards.
        /// </summary>
        public sealed class QueryBatch : IDisposable
        {
            private NativeArray<Face> geometry;
            private NativeArray<QueryNode> tree;
            private NativeArray<QueryComponent> parts;
            private NativeArray<int> componentOrder;
            private readonly int componentRoot;

            /// <summary>
            /// Appends each component's faces and nodes to shared lists, shifting indices by the
            /// current list sizes. Leaf nodes also get shifted left/right values, but leaves never
            /// read them.
            /// </summary>
            internal QueryBatch(IEnumerable<WearableMeshDistance> sources)
            {
                if (sources == null) throw new ArgumentNullException("sources");
                var faces = new List<Face>();
                var nodes = new List<QueryNode>();
                var roots = new List<QueryComponent>();
                foreach (var source in sources)
                {
                    if (source == null) throw new ArgumentException("sources must not contain null", "sources");
                    // A SolidUnion instance contributes its child shells; any other instance
                    // contributes itself.
                    foreach (var component in source.components ?? new WearableMeshDistance[] { source })
                    {
                        var faceBase = faces.Count;
                        var nodeBase = nodes.Count;
                        faces.AddRange(component.faces);
                        foreach (var node in component.nodes)
                            nodes.Add(new QueryNode
                            {
                                min = node.bounds.min,
                                max = node.bounds.max,
                                start = faceBase + node.start,
                                count = node.count,
                                left = nodeBase + node.left,
                                right = nodeBase + node.right,
                            });
                        // Component start offsets rise in insertion order, which the binary search
                        // in QueryKernel.Sample relies on.
                        roots.Add(new QueryComponent
                        {
                            root = nodeBase,
                            start = faceBase,
                            count = component.faces.Length,
                            solid = component.solid ? 1 : 0,
                        });
                    }
                }
                if (roots.Count == 0) throw new ArgumentException("Mesh has no valid triangles", "sources");
                var order = new List<int>();
                for (int i = 0; i < roots.Count; i++) order.Add(i);
                // Builds a top-level tree over components, appended after all per-component nodes;
                // start/count index the order list, and leaves hold up to two components.
                int Build(int start, int count)
                {
                    var nb = nodes[roots[order[start]].root];
                    var min = nb.min;
                    var max = nb.max;
                    for (int j = start + 1; j < start + count; j++)
                    {
                        nb = nodes[roots[order[j]].root];
                        min = Vector3.Min(min, nb.min);
                        max = Vector3.Max(max, nb.max);
                    }
                    int index = nodes.Count;
                    var node = new QueryNode { min = min, max = max, start = start, count = count };
                    nodes.Add(node);
                    if (count > 2)
                    {
                        var size = max - min;
                        // Chooses the longest axis, preferring x, then y on ties.
                        int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
                        order.Sort(start, count, Comparer<int>.Create(delegate(int left, int right)
                        {
                            var nl = nodes[roots[left].root];
                            var nr = nodes[roots[right].root];
                            // Compares summed min+max, which is twice the box centre, on that
                            // axis; equal centres fall back to component index so the order is
                            // deterministic.
                            int result = (nl.min[axis] + nl.max[axis]).CompareTo(nr.min[axis] + nr.max[axis]);
                            return result == 0 ? left.CompareTo(right) : result;
                        }));
                        // Example: 5 components split into 2 and 3; the 3 split again into 1 and
                        // 2.
                        int split = count / 2;
                        node.left = Build(start, split);
                        node.right = Build(start + split, count - split);
                        node.count = 0;
                        nodes[index] = node;
                    }
                    return index;
                }
                componentRoot = Build(0, order.Count);
                // If any allocation fails, already created arrays are released before rethrowing.
                try
                {
                    geometry = new NativeArray<Face>(faces.ToArray(), Allocator.Persistent);
                    tree = new NativeArray<QueryNode>(nodes.ToArray(), Allocator.Persistent);
                    parts = new NativeArray<QueryComponent>(roots.ToArray(), Allocator.Persistent);
                    componentOrder = new NativeArray<int>(order.ToArray(), Allocator.Persistent);
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Each result's existing triangle value is used as the hint for its point, so callers
            /// should fill results with -1 or with the previous hits before calling.
            /// </summary>
            public void Sample(NativeArray<Vector3> points, NativeArray<Hit> results)
            {
                if (!geometry.IsCreated) throw new ObjectDisposedException("QueryBatch");
                if (!points.IsCreated || !results.IsCreated || points.Length != results.Length)
                    throw new ArgumentException("points and results must have equal length");
                for (int i = 0; i < points.Length; i++)
                    if (!IsFinite(points[i]) || points[i].sqrMagnitude > 1e12f) throw new ArgumentException("points must be finite, at most 1e6 metres from origin");
                // Run executes the parallel-for job synchronously on the calling thread.
                new QueryJob { query = AsReadOnly(), points = points, results = results }.Run(points.Length);
            }

            /// <summary>
            /// Returns a struct that shares, not copies, the native arrays.
            /// </summary>
            public QueryKernel AsReadOnly()
            {
                if (!geometry.IsCreated) throw new ObjectDisposedException("QueryBatch");
                return new QueryKernel(geometry, tree, parts, componentOrder, componentRoot);
            }

            /// <summary>
            /// IsCreated checks make repeated calls and partially built batches harmless.
            /// </summary>
            public void Dispose()
            {
                if (geometry.IsCreated) geometry.Dispose();
                if (tree.IsCreated) tree.Dispose();
                if (parts.IsCreated) parts.Dispose();
                if (componentOrder.IsCreated) componentOrder.Dispose();
            }
        }

        /// <summary>
        /// Strict float mode keeps Burst from reordering float operations, and high precision keeps
        /// full-accuracy math functions.
        /// </summary>
        [BurstCompile(FloatMode = FloatMode.Strict, FloatPrecision = FloatPrecision.High, CompileSynchronously = true)]
        private struct QueryJob : IJobParallelFor
        {
            [ReadOnly] public QueryKernel query;
            [ReadOnly] public NativeArray<Vector3> points;
            public NativeArray<Hit> results;

            public void Execute(int index)
            {
                results[index] = query.Sample(points[index], results[index].triangle);
            }
        }

        /// <summary>
        /// Read-only view of a QueryBatch's arrays that can be copied into jobs; it mirrors the
        /// managed search of WearableMeshDistance.
        /// </summary>
        public readonly struct QueryKernel
        {
            [ReadOnly] private readonly NativeArray<Face> faces;
            [ReadOnly] private readonly NativeArray<QueryNode> nodes;
            [ReadOnly] private readonly NativeArray<QueryComponent> components;
            [ReadOnly] private readonly NativeArray<int> componentOrder;
            private readonly int componentRoot;

            internal QueryKernel(
                NativeArray<Face> faces,
                NativeArray<QueryNode> nodes,
                NativeArray<QueryComponent> components,
                NativeArray<int> componentOrder,
                int componentRoot)
            {
                this.faces = faces;
                this.nodes = nodes;
                this.components = components;
                this.componentOrder = componentOrder;
                this.componentRoot = componentRoot;
            }

            /// <summary>
            /// Takes a global face index as hint, seeds the best result with the full result of the
            /// hint's component, then walks the component tree. Ties go to the lower global face
            /// index.
            /// </summary>
            public Hit Sample(Vector3 p, int hint = -1)
            {
                var best = new Hit { distance = float.PositiveInfinity, triangle = -1 };
                int hintedComponent = -1;

                // The hint identifies the component, so it can never be closer
                // than that component's exact result. Consequently the global
                // search may safely prune the hinted component while retaining
                // the same lowest-index tie-break as an exhaustive scan.
                if (hint >= 0 && hint < faces.Length)
                {
                    // Binary search over components by face range to find the one owning the hint.
                    int low = 0;
                    int high = components.Length - 1;
                    while (low <= high)
                    {
                        int mid = (low + high) / 2;
                        var comp = components[mid];
                        if (hint < comp.start) high = mid - 1;
                        else if (hint >= comp.start + comp.count) low = mid + 1;
                        else
                        {
                            hintedComponent = mid;
                            best = Query(comp, p, hint);
                            break;
                        }
                    }
                }

                // Holds node indices still to visit; it is fixed-size, so the tree depth must stay
                // within its capacity.
                var stack = new FixedList128Bytes<int>();
                stack.Add(componentRoot);
                while (stack.Length > 0)
                {
                    int ni = stack[stack.Length - 1];
                    stack.Length--;
                    var node = nodes[ni];
                    // Distance here is already the signed true value, not squared.
                    if (!WithinBestDistance(node, p, best.distance)) continue;
                    if (node.count > 0)
                    {
                        for (int i = node.start; i < node.start + node.count; i++)
                        {
                            int componentIndex = componentOrder[i];
                            // The hinted component was fully searched above.
                            if (componentIndex == hintedComponent) continue;
                            var comp = components[componentIndex];
                            // Cheaper test on the component's root box before running its full
                            // search.
                            if (!WithinBestDistance(nodes[comp.root], p, best.distance)) continue;
                            var hit = Query(comp, p, -1);
                            // Example: best -0.02 (inside one shell) against hit 0.3 keeps -0.02,
                            // so the smallest signed value wins, as for a union of solids.
                            if (hit.distance < best.distance || (hit.distance == best.distance && hit.triangle < best.triangle))
                                best = hit;
                        }
                        continue;
                    }
                    int left = node.left;
                    int right = node.right;
                    // Pushes the nearer child last so it is popped first and tightens the bound
                    // sooner.
                    if (nodes[left].DistanceSquared(p) > nodes[right].DistanceSquared(p)) { int t = left; left = right; right = t; }
                    stack.Add(right);
                    stack.Add(left);
                }
                return best;
            }

            /// <summary>
            /// A negative best means the point is inside some solid; only components whose box
            /// contains the point can then give a smaller value, since an outside component is
            /// positive.
            /// </summary>
            private static bool WithinBestDistance(QueryNode node, Vector3 point, float best)
            {
                return best < 0 ? node.Contains(point) : node.DistanceSquared(point) <= best * best;
            }

            /// <summary>
            /// Same search as WearableMeshDistance.Sample on one component; best.distance stays
            /// squared until the square root after the loop.
            /// </summary>
            private Hit Query(QueryComponent component, Vector3 p, int hint)
            {
                var best = new Hit { distance = float.PositiveInfinity, triangle = -1 };
                if (hint >= 0) Consider(hint, p, ref best);
                var stack = new FixedList128Bytes<int>();
                stack.Add(component.root);
                while (stack.Length > 0)
                {
                    int ni = stack[stack.Length - 1];
                    stack.Length--;
                    var node = nodes[ni];
                    // Both sides are squared distances here.
                    if (node.DistanceSquared(p) > best.distance) continue;
                    if (node.count > 0)
                    {
                        for (int i = node.start; i < node.start + node.count; i++) Consider(i, p, ref best);
                        continue;
                    }
                    int left = node.left;
                    int right = node.right;
                    if (nodes[left].DistanceSquared(p) > nodes[right].DistanceSquared(p)) { int t = left; left = right; right = t; }
                    stack.Add(right);
                    stack.Add(left);
                }
                float distance = Mathf.Sqrt(best.distance);
                var delta = p - best.point;
                // For solids, a closest point whose normal faces away from the point marks the
                // point as inside. Example: delta (0,0,-0.1) against normal (0,0,1) gives a dot of
                // -0.1, so the sign is -1.
                float sign = component.solid != 0 && Vector3.Dot(delta, best.normal) < 0 ? -1 : 1;
                best.distance = distance * sign;
                // Face hits keep the face normal, turned toward the point for sheets. Edge and
                // vertex hits use the unit direction from surface to point, negated inside so it
                // faces outward. The 1e-8 guard keeps the pseudo-normal when the point lies on the
                // surface.
                if (best.faceInterior != 0)
                {
                    if (component.solid == 0 && Vector3.Dot(delta, best.normal) < 0)
                        best.normal = -best.normal;
                }
                else if (distance > 1e-8f)
                    best.normal = delta * (sign / distance);
                return best;
            }

            private void Consider(int fi, Vector3 p, ref Hit best)
            {
                var q = faces[fi];
                Vector3 c, n;
                bool faceInterior;
                c = ClosestPoint(p, q, out n, out faceInterior);
                float d = (p - c).sqrMagnitude;
                // Equal distances keep the lower face index, so the hint seed never changes which
                // face wins.
                if (d < best.distance || (d == best.distance && fi < best.triangle))
                {
                    best.distance = d;
                    best.point = c;
                    best.normal = n;
                    best.triangle = fi;
                    best.faceInterior = faceInterior ? 1 : 0;
                }
            }
        }
        private readonly Face[] faces;
        private readonly Node[] nodes;
        /// <summary>
        /// Non-null only for SolidUnion meshes with more than one shell; then faces and nodes stay
        /// null and every query is forwarded.
        /// </summary>
        private readonly WearableMeshDistance[] components;
        private readonly Bounds compoundBounds;
        private readonly bool solid;

        /// <summary>
        /// Wraps this single instance, or its shells, into a new batch the caller must dispose.
        /// </summary>
        public QueryBatch CreateBatch()
        {
            return new QueryBatch(new[] { this });
        }

        public static QueryBatch CreateBatch(IEnumerable<WearableMeshDistance> sources)
        {
            return new QueryBatch(sources);
        }

        /// <summary>
        /// Root node bounds for a single mesh, union of shell bounds for a compound.
        /// </summary>
        public Bounds Bounds { get { return components == null ? nodes[0].bounds : compoundBounds; } }
        public int TriangleCount { get { return components == null ? faces.Length : components.Sum(c => c.TriangleCount); } }
        /// <summary>
        /// Sums fixed per-face and per-node byte counts, recursing into shells; compounds add a
        /// small constant plus a per-shell amount.
        /// </summary>
        public int DataBytes { get { return components == null ? faces.Length * 156 + nodes.Length * 40 : 24 + components.Length * 8 + components.Sum(c => c.DataBytes); } }

        /// <summary>
        /// Each invalid input throws InvalidDataException with a localised message.
        /// </summary>
        public WearableMeshDistance(Vector3[] vertices, int[] triangles, Surface surface)
        {
            // Limits are 3 to 131072 vertices and up to 65536 triangles, with an index count that
            // is a multiple of three.
            if (vertices == null || triangles == null || vertices.Length < 3 ||
                vertices.Length > 131072 || triangles.Length < 3 || triangles.Length % 3 != 0 ||
                triangles.Length > 196608)
                throw new InvalidDataException(Localisation.Text("3073"));
            solid = surface == Surface.Solid || surface == Surface.SolidUnion;
            if (!solid && surface != Surface.TwoSidedSheet)
                throw new InvalidDataException(Localisation.Text("3074"));
            // Welds positions that round to the same 1e-5 grid cell: 0.000012 and 0.0000104 both
            // give key 1, so both map to the first point seen. The 100-unit limit keeps scaled
            // coordinates well inside int range.
            var remap = new int[vertices.Length];
            var vertexKeys = new Dictionary<Vector3Int, int>();
            var points = new List<Vector3>();
            for (int i = 0; i < vertices.Length; i++)
            {
                var v = vertices[i];
                if (!IsFinite(v) || v.magnitude > 100) throw new InvalidDataException(Localisation.Text("3075"));
                var key = new Vector3Int(Mathf.RoundToInt(v.x * 100000), Mathf.RoundToInt(v.y * 100000), Mathf.RoundToInt(v.z * 100000));
                if (!vertexKeys.TryGetValue(key, out int j)) { j = points.Count; points.Add(v); vertexKeys.Add(key, j); }
                remap[i] = j;
            }
            // Undirected 3D edge = unordered pair of canonical points.
            var edges = new Dictionary<(int, int), Edge>();
            var vertexNormals = new Vector3[points.Count];
            // Union-find over welded points; faces sharing a point end up in the same shell.
            var parents = Enumerable.Range(0, points.Count).ToArray();
            var built = new List<Face>();
            double signedVolume = 0;
            for (int ti = 0; ti < triangles.Length; ti += 3)
            {
                for (int k = 0; k < 3; k++) if (triangles[ti + k] < 0 || triangles[ti + k] >= vertices.Length) throw new InvalidDataException(Localisation.Text("3076"));
                int ia = remap[triangles[ti]], ib = remap[triangles[ti + 1]], ic = remap[triangles[ti + 2]];
                var a = points[ia]; var b = points[ib]; var c = points[ic];
                var cross = Vector3.Cross(b - a, c - a);
                // Skips triangles that collapse after welding or whose doubled area is below 1e-9;
                // their points are not linked and their edges are not counted.
                if (ia == ib || ib == ic || ic == ia || cross.sqrMagnitude < 1e-18f) continue;
                var n = cross / Mathf.Sqrt(cross.sqrMagnitude);
                var bounds = new Bounds(a, Vector3.zero); bounds.Encapsulate(b); bounds.Encapsulate(c);
                built.Add(new Face { a = a, b = b, c = c, n = n, bounds = bounds, ia = ia, ib = ib, ic = ic });
                // Links the face's three points into one set.
                parents[Find(ib)] = Find(ia);
                parents[Find(ic)] = Find(ia);
                // Sum of signed tetrahedra from the origin to each face gives the enclosed volume,
                // positive when faces wind outward.
                signedVolume += Vector3.Dot(a, Vector3.Cross(b, c)) / 6f;
                // Weights each face normal by its corner angle in degrees, so thin slivers
                // contribute little to vertex normals.
                vertexNormals[ia] += n * Vector3.Angle(b - a, c - a);
                vertexNormals[ib] += n * Vector3.Angle(a - b, c - b);
                vertexNormals[ic] += n * Vector3.Angle(a - c, b - c);
                Add(ia, ib, n); Add(ib, ic, n); Add(ic, ia, n);
            }
            if (built.Count == 0) throw new InvalidDataException(Localisation.Text("3077"));
            // Checked on the whole mesh before splitting, so every shell of a SolidUnion must
            // already be closed and consistent.
            if (solid && edges.Any(e => e.Value.count != 2 || e.Value.winding != 0))
                throw new InvalidDataException(Localisation.Text("3078"));
            var groups = built.GroupBy(Root).ToArray();
            // Each shell is rebuilt as a separate Solid instance and re-checked, re-oriented and
            // given its own tree; the parent keeps only the shells and their combined bounds.
            if (surface == Surface.SolidUnion && groups.Length > 1)
            {
                components = groups.Select(Make).ToArray();
                var sourceBounds = components[0].Bounds;
                foreach (var component in components) sourceBounds.Encapsulate(component.Bounds);
                compoundBounds = sourceBounds;
                return;
            }
            // Divergence theorem orientations use origin tetrahedra rather than
            // an arbitrary ray. Inward-facing solids (e.g. reflected scans) are
            // the converse orientation, re-oriented without changing geometry.
            float global = solid && signedVolume < 0 ? -1 : 1;
            // Every face, vertex and edge normal is flipped by the same factor, so inward-wound
            // solids become outward; sheets are never flipped.
            faces = built.ToArray();
            for (int i = 0; i < faces.Length; i++)
            {
                var f = faces[i];
                f.n *= global;
                f.na = vertexNormals[f.ia].normalized * global;
                f.nb = vertexNormals[f.ib].normalized * global;
                f.nc = vertexNormals[f.ic].normalized * global;
                // The lookup always succeeds because every kept face added its three edges.
                var e = edges[EdgeKey(f.ia, f.ib)]; f.nab = e.normal.normalized * global;
                e = edges[EdgeKey(f.ib, f.ic)]; f.nbc = e.normal.normalized * global;
                e = edges[EdgeKey(f.ic, f.ia)]; f.nca = e.normal.normalized * global;
                faces[i] = f;
            }
            var nlist = new List<Node>();
            // Builds the tree and reorders faces in place; from here on face indices follow the
            // sorted order.
            BuildNode(nlist, 0, faces.Length);
            nodes = nlist.ToArray();

            // Find with path halving: each visited point is pointed at its grandparent, keeping
            // later lookups short.
            int Find(int vertex)
            {
                for (; parents[vertex] != vertex; vertex = parents[vertex]) parents[vertex] = parents[parents[vertex]];
                return vertex;
            }

            void Add(int from, int to, Vector3 normal)
            {
                var edgeKey = EdgeKey(from, to);
                edges.TryGetValue(edgeKey, out Edge edge);
                edge.count++;
                // Example: face (0,1,2) adds +1 to edge (0,1), and a neighbour (1,0,3) adds -1,
                // giving winding 0 with count 2.
                edge.winding += from < to ? 1 : -1;
                edge.normal += normal;
                edges[edgeKey] = edge;
            }

            int Root(Face face)
            {
                return Find(face.ia);
            }

            // Renumbers one shell's welded points densely and rebuilds it from scratch as a Solid
            // mesh.
            WearableMeshDistance Make(IGrouping<int, Face> group)
            {
                var shellIndices = new Dictionary<int, int>();
                var shellPoints = new List<Vector3>();
                var shellTriangles = new List<int>();
                foreach (var face in group)
                {
                    foreach (var vertex in new[] { face.ia, face.ib, face.ic })
                    {
                        if (!shellIndices.TryGetValue(vertex, out int index))
                        {
                            index = shellPoints.Count;
                            shellIndices.Add(vertex, index);
                            shellPoints.Add(points[vertex]);
                        }
                        shellTriangles.Add(index);
                    }
                }
                return new WearableMeshDistance(shellPoints.ToArray(), shellTriangles.ToArray(), Surface.Solid);
            }
        }

        /// <summary>
        /// Median split along the longest axis of the range's bounds, sorting by face-box centre;
        /// ranges of six or fewer faces stay leaves. Example: 13 faces split into 6 and 7, and the
        /// 7 split into 3 and 4.
        /// </summary>
        private int BuildNode(List<Node> list, int start, int count)
        {
            var bounds = faces[start].bounds;
            for (int i = start + 1; i < start + count; i++) bounds.Encapsulate(faces[i].bounds);
            int index = list.Count;
            var node = new Node { bounds = bounds, start = start, count = count };
            list.Add(node);
            if (count > 6)
            {
                var size = bounds.size;
                int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
                Array.Sort(faces, start, count, Comparer<Face>.Create((a, b) => a.bounds.center[axis].CompareTo(b.bounds.center[axis])));
                int half = count / 2;
                node.left = BuildNode(list, start, half);
                node.right = BuildNode(list, start + half, count - half);
                node.count = 0;
                list[index] = node;
            }
            return index;
        }

        /// <summary>
        /// Rejects non-finite points and points farther than 1e6 from the origin. For compounds,
        /// the hint is an index over concatenated shell faces in shell order.
        /// </summary>
        public Hit Sample(Vector3 p, int hint = -1)
        {
            if (!IsFinite(p) || p.sqrMagnitude > 1e12f) throw new ArgumentException(Localisation.Text("3079"));
            if (components != null)
            {
                var best = new Hit { distance = float.PositiveInfinity, triangle = -1 };
                int offset = 0;
                foreach (var component in components)
                {
                    int count = component.faces.Length;
                    // Uses the same pruning rule as WithinBestDistance, applied to Unity Bounds.
                    if (best.distance < 0 ? !component.Bounds.Contains(p) : component.Bounds.SqrDistance(p) > best.distance * best.distance)
                    {
                        offset += count;
                        continue;
                    }
                    // Translates the global hint into the shell's local index, or passes -1 when
                    // it belongs to another shell.
                    var componentHit = component.Sample(p, hint >= offset && hint < offset + count ? hint - offset : -1);
                    // Strict comparison: on equal signed distances the earlier shell wins, and
                    // local triangle indices are shifted back to global ones.
                    if (componentHit.distance < best.distance) { componentHit.triangle += offset; best = componentHit; }
                    offset += count;
                }
                return best;
            }
            var hit = new Hit { distance = float.PositiveInfinity, triangle = -1 };
            // Seeding with the hinted face tightens pruning from the start; the index tie-break
            // leaves the result unchanged.
            if (hint >= 0 && hint < faces.Length) Consider(hint, p, ref hit);
            Search(0, p, ref hit);
            float distance = Mathf.Sqrt(hit.distance);
            var delta = p - hit.point;
            // Sign and normal rules match QueryKernel.Query.
            float sign = solid && Vector3.Dot(delta, hit.normal) < 0 ? -1 : 1;
            hit.distance = distance * sign;
            if (hit.faceInterior != 0) { if (!solid && Vector3.Dot(delta, hit.normal) < 0) hit.normal = -hit.normal; }
            else if (distance > 1e-8f) hit.normal = delta * (sign / distance);
            return hit;
        }

        /// <summary>
        /// Recursive nearest-child-first descent; best.distance is squared here.
        /// </summary>
        private void Search(int index, Vector3 p, ref Hit best)
        {
            var node = nodes[index];
            // SqrDistance is 0 for points inside the box, so enclosing nodes are never pruned.
            if (node.bounds.SqrDistance(p) > best.distance) return;
            if (node.count == 0)
            {
                int nearA = node.left, nearB = node.right;
                if (nodes[nearA].bounds.SqrDistance(p) > nodes[nearB].bounds.SqrDistance(p))
                { var t = nearA; nearA = nearB; nearB = t; }
                Search(nearA, p, ref best);
                Search(nearB, p, ref best);
                return;
            }
            for (int i = node.start; i < node.start + node.count; i++) Consider(i, p, ref best);
        }

        private void Consider(int fi, Vector3 p, ref Hit best)
        {
            var f = faces[fi];
            Vector3 c, n;
            bool faceInterior;
            c = ClosestPoint(p, f, out n, out faceInterior);
            float d = (p - c).sqrMagnitude;
            if (d < best.distance || (d == best.distance && fi < best.triangle))
            {
                best.distance = d; best.point = c; best.normal = n; best.triangle = fi; best.faceInterior = faceInterior ? 1 : 0;
            }
        }

        /// <summary>
        /// Classifies the point by the triangle's vertex, edge and face regions, in the order a, b,
        /// ab, c, ca, bc, interior. It returns the closest point and the matching normal. Dot
        /// products are in double to reduce cancellation near region borders.
        /// </summary>
        private static Vector3 ClosestPoint(Vector3 p, Face f, out Vector3 normal, out bool faceInterior)
        {
            faceInterior = false;
            var ab = f.b - f.a; var ac = f.c - f.a; var ap = p - f.a;
            double d1 = Dot(ab, ap), d2 = Dot(ac, ap);
            // The point projects behind a along both edges, so vertex a is closest.
            if (d1 <= 0 && d2 <= 0) { normal = f.na; return f.a; }
            var bp = p - f.b; double d3 = Dot(ab, bp), d4 = Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) { normal = f.nb; return f.b; }
            // In the region of edge ab; the parameter d1/(d1-d3) lies in [0,1] along ab.
            if (d1 * d4 - d3 * d2 <= 0 && d1 >= 0 && d3 <= 0) { normal = f.nab; return f.a + ab * (float)(d1 / (d1 - d3)); }
            var cp = p - f.c; double d5 = Dot(ab, cp), d6 = Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) { normal = f.nc; return f.c; }
            if (d5 * d2 - d1 * d6 <= 0 && d2 >= 0 && d6 <= 0) { normal = f.nca; return f.a + ac * (float)(d2 / (d2 - d6)); }
            if (d3 * d6 - d5 * d4 <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) { normal = f.nbc; return f.b + (f.c - f.b) * (float)((d4 - d3) / (d4 - d3 + d5 - d6)); }
            // Interior: the point is projected onto the face plane along the unit face normal.
            normal = f.n; faceInterior = true; return p - f.n * (float)Dot(ap, f.n);
        }

        private static double Dot(Vector3 a, Vector3 b) { return (double)a.x * b.x + (double)a.y * b.y + (double)a.z * b.z; }
        private static bool IsFinite(Vector3 v)
        {
            return float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
        }
        /// <summary>
        /// Orders the pair so both directions of an edge share one dictionary key.
        /// </summary>
        internal static (int, int) EdgeKey(int a, int b) { return a < b ? (a, b) : (b, a); }
    }
}
