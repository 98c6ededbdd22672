using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// Exact distance and contact questions about one placed mesh: a closed mesh is a solid (points inside
    /// have a depth), an open one a two-sided sheet.
    /// </summary>
    public sealed class WearableMeshQuery
    {
        readonly WearableMeshDistance distance;
        readonly Vector3[] vertices;
        readonly int[] triangles;
        readonly Bounds[] triangleBounds;
        readonly Bounds bounds;

        /// <summary>True when every edge of the welded mesh joins exactly two triangles.</summary>
        public bool IsClosed { get; }

        public WearableMeshQuery(Mesh mesh, Matrix4x4 localToWorld)
        {
            var local = mesh.vertices;
            vertices = new Vector3[local.Length];
            for (int i = 0; i < local.Length; i++) vertices[i] = localToWorld.MultiplyPoint3x4(local[i]);
            triangles = mesh.triangles;
            IsClosed = Closed(vertices, triangles);
            distance = new WearableMeshDistance(vertices, triangles,
                IsClosed ? WearableMeshDistance.Surface.Solid : WearableMeshDistance.Surface.TwoSidedSheet);
            triangleBounds = new Bounds[triangles.Length / 3];
            for (int t = 0; t < triangleBounds.Length; t++)
            {
                var b = new Bounds(vertices[triangles[t * 3]], Vector3.zero);
                b.Encapsulate(vertices[triangles[t * 3 + 1]]);
                b.Encapsulate(vertices[triangles[t * 3 + 2]]);
                triangleBounds[t] = b;
                if (t == 0) bounds = b;
                else bounds.Encapsulate(b);
            }
        }

        static bool Closed(Vector3[] points, int[] triangles)
        {
            var weld = new Dictionary<Vector3Int, int>();
            int Key(Vector3 v)
            {
                var key = new Vector3Int(Mathf.RoundToInt(v.x * 100000), Mathf.RoundToInt(v.y * 100000), Mathf.RoundToInt(v.z * 100000));
                if (!weld.TryGetValue(key, out int index)) weld.Add(key, index = weld.Count);
                return index;
            }
            var edges = new Dictionary<(int, int), int>();
            for (int t = 0; t + 2 < triangles.Length; t += 3)
                for (int k = 0; k < 3; k++)
                {
                    int a = Key(points[triangles[t + k]]), b = Key(points[triangles[t + (k + 1) % 3]]);
                    if (a == b) continue;
                    var edge = a < b ? (a, b) : (b, a);
                    edges[edge] = edges.TryGetValue(edge, out int uses) ? uses + 1 : 1;
                }
            if (edges.Count == 0) return false;
            foreach (int uses in edges.Values) if (uses != 2) return false;
            return true;
        }

        /// <summary>Distance from the surface; negative inside a closed mesh.</summary>
        public float Distance(Vector3 point) => distance.Sample(point).distance;

        /// <summary>How deep a point lies inside a closed mesh (0 outside or for a sheet).</summary>
        public float Penetration(Vector3 point) => IsClosed ? Mathf.Max(0f, -Distance(point)) : 0f;

        /// <summary>True when an edge of the other placed mesh passes through this mesh's surface.</summary>
        public bool IntersectsSurface(Mesh other, Matrix4x4 localToWorld)
        {
            var local = other.vertices;
            var points = new Vector3[local.Length];
            for (int i = 0; i < local.Length; i++) points[i] = localToWorld.MultiplyPoint3x4(local[i]);
            var tris = other.triangles;
            var seen = new HashSet<(int, int)>();
            for (int t = 0; t + 2 < tris.Length; t += 3)
                for (int k = 0; k < 3; k++)
                {
                    int a = tris[t + k], b = tris[t + (k + 1) % 3];
                    if (!seen.Add(a < b ? (a, b) : (b, a))) continue;
                    if (Crosses(points[a], points[b])) return true;
                }
            return false;
        }

        bool Crosses(Vector3 a, Vector3 b)
        {
            var segment = new Bounds(a, Vector3.zero);
            segment.Encapsulate(b);
            if (!segment.Intersects(bounds)) return false;
            for (int t = 0; t < triangleBounds.Length; t++)
                if (segment.Intersects(triangleBounds[t]) &&
                    SegmentHitsTriangle(a, b, vertices[triangles[t * 3]], vertices[triangles[t * 3 + 1]], vertices[triangles[t * 3 + 2]]))
                    return true;
            return false;
        }

        // Moller-Trumbore restricted to the open segment, so touching endpoints do not count as a crossing.
        static bool SegmentHitsTriangle(Vector3 from, Vector3 to, Vector3 v0, Vector3 v1, Vector3 v2)
        {
            const float Epsilon = 1e-7f;
            var direction = to - from;
            var e1 = v1 - v0;
            var e2 = v2 - v0;
            var p = Vector3.Cross(direction, e2);
            float det = Vector3.Dot(e1, p);
            if (Mathf.Abs(det) < Epsilon) return false;
            float inverse = 1f / det;
            var s = from - v0;
            float u = Vector3.Dot(s, p) * inverse;
            if (u < 0f || u > 1f) return false;
            var q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(direction, q) * inverse;
            if (v < 0f || u + v > 1f) return false;
            float t = Vector3.Dot(e2, q) * inverse;
            return t > 1e-5f && t < 1f - 1e-5f;
        }
    }
}
