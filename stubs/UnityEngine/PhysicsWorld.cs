// Stand-in for the Unity engine's physics solver (PhysX inside UnityEngine): the shape geometry behind Physics.cs
// (ray, sweep, overlap and penetration tests) and the simple rigid-body step with its collision and trigger messages.
// Approximate by design: bodies are pushed out of what they touch with a restitution/friction velocity response and
// no rotational coupling; meshes are their triangles against spheres and rays, their bounds against boxes and capsules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Geometry
    {
        internal enum Kind { None, Sphere, Capsule, Box, Mesh }

        internal struct Shape
        {
            public Kind kind;
            public Vector3 c, a, b, half;
            public float r;
            public Quaternion rot;
            public Vector3[] verts;
            public int[] tris;
            public Vector3[] triMin, triMax; // each triangle's box, where the collider keeps them
            public TriangleGrid grid;        // and the triangles by grid cell

            public static Shape Sphere(Vector3 c, float r) => new Shape { kind = Kind.Sphere, c = c, a = c, b = c, r = Mathf.Abs(r), rot = Quaternion.identity };
            public static Shape Segment(Vector3 p0, Vector3 p1, float r) => new Shape { kind = Kind.Capsule, c = (p0 + p1) * 0.5f, a = p0, b = p1, r = Mathf.Abs(r), rot = Quaternion.identity };
            internal static Shape Capsule(Pose3 pose, Vector3 center, float radius, float height, int direction)
            {
                var axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
                var s = Collider.Abs(pose.s);
                float axisScale = direction == 0 ? s.x : direction == 2 ? s.z : s.y;
                float radScale = direction == 0 ? Mathf.Max(s.y, s.z) : direction == 2 ? Mathf.Max(s.x, s.y) : Mathf.Max(s.x, s.z);
                var c = pose.p + pose.r * Vector3.Scale(center, pose.s);
                float r = Mathf.Abs(radius) * radScale;
                float h = Mathf.Max(0f, Mathf.Abs(height) * axisScale * 0.5f - r);
                var w = pose.r * axis;
                return new Shape { kind = Kind.Capsule, c = c, a = c - w * h, b = c + w * h, r = r, rot = pose.r };
            }
            public static Shape Box(Vector3 c, Quaternion rot, Vector3 half) => new Shape { kind = Kind.Box, c = c, rot = rot, half = Collider.Abs(half) };

            public bool Round => kind == Kind.Sphere || kind == Kind.Capsule;
            public Shape AsBox() => kind == Kind.Mesh ? new Shape { kind = Kind.Box, c = c, rot = rot, half = half } : this;
            public Shape Moved(Vector3 d) { var s = this; s.c += d; s.a += d; s.b += d; if (verts != null) s.verts = verts.Select(v => v + d).ToArray(); s.triMin = s.triMax = null; s.grid = null; return s; }
            // A lower bound of the squared distance from p to triangle k (0 when its box is unknown).
            float TriangleFloor(int k, Vector3 p)
            {
                if (triMin == null) return 0f;
                var q = Vector3.Max(triMin[k], Vector3.Min(p, triMax[k]));
                return (p - q).sqrMagnitude;
            }
            public Vector3 Center => c;
            public float MinSize => Round ? Mathf.Max(r, 1e-3f) : Mathf.Max(Mathf.Min(half.x, Mathf.Min(half.y, half.z)), 1e-3f);

            public Bounds Bounds
            {
                get
                {
                    switch (kind)
                    {
                        case Kind.Sphere: case Kind.Capsule:
                        {
                            var bb = new Bounds(a, Vector3.zero); bb.Encapsulate(b); bb.Expand(2f * r); return bb;
                        }
                        case Kind.Box: case Kind.Mesh:
                        {
                            var ax = rot * new Vector3(half.x, 0, 0); var ay = rot * new Vector3(0, half.y, 0); var az = rot * new Vector3(0, 0, half.z);
                            var e = new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x), Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y), Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
                            return new Bounds(c, e * 2f);
                        }
                        default: return new Bounds(c, Vector3.zero);
                    }
                }
            }

            /// <summary>Signed distance from p to a box (negative inside).</summary>
            public float BoxDistance(Vector3 p)
            {
                var l = Quaternion.Inverse(rot) * (p - c);
                var q = new Vector3(Mathf.Abs(l.x) - half.x, Mathf.Abs(l.y) - half.y, Mathf.Abs(l.z) - half.z);
                var outside = Vector3.Max(q, Vector3.zero).magnitude;
                return outside + Mathf.Min(Mathf.Max(q.x, Mathf.Max(q.y, q.z)), 0f);
            }

            public bool SphereContact(Vector3 p, float rad, out Vector3 normal, out float depth)
            {
                normal = Vector3.up; depth = float.NegativeInfinity;
                switch (kind)
                {
                    case Kind.Sphere: case Kind.Capsule:
                    {
                        var q = ClosestOnSegment(p, a, b);
                        var d = p - q; float dist = d.magnitude;
                        normal = dist > 1e-6f ? d / dist : (rot * Vector3.up);
                        depth = r + rad - dist;
                        return true;
                    }
                    case Kind.Box: return BoxContact(p, rad, out normal, out depth);
                    case Kind.Mesh:
                    {
                        if (verts == null || tris == null || tris.Length < 3) return BoxContact(p, rad, out normal, out depth);
                        float best = float.PositiveInfinity; Vector3 bestQ = p, bestN = Vector3.up;
                        // With a grid, only the triangles within the sphere's reach are read: beyond it there is no contact.
                        var near = grid?.Near(p - Vector3.one * rad, p + Vector3.one * rad);
                        if (near != null) best = rad * rad;
                        int count = near?.Count ?? tris.Length / 3;
                        for (int j = 0; j < count; j++)
                        {
                            int i = 3 * (near != null ? near[j] : j);
                            if (TriangleFloor(i / 3, p) >= best) continue;
                            Vector3 v0 = verts[tris[i]], v1 = verts[tris[i + 1]], v2 = verts[tris[i + 2]];
                            var q = ClosestOnTriangle(p, v0, v1, v2);
                            float d2 = (p - q).sqrMagnitude;
                            if (d2 < best) { best = d2; bestQ = q; bestN = Vector3.Cross(v1 - v0, v2 - v0); }
                        }
                        if (float.IsPositiveInfinity(best) || (near != null && bestQ == p && best == rad * rad)) return false;
                        float dist = Mathf.Sqrt(best);
                        var fn = bestN.normalized;
                        normal = dist > 1e-6f ? (p - bestQ) / dist : fn;
                        depth = rad - dist;
                        return true;
                    }
                }
                return false;
            }
            bool BoxContact(Vector3 p, float rad, out Vector3 normal, out float depth)
            {
                var inv = Quaternion.Inverse(rot);
                var l = inv * (p - c);
                var q = new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z));
                var diff = l - q;
                float dist = diff.magnitude;
                if (dist > 1e-6f) { normal = rot * (diff / dist); depth = rad - dist; return true; }
                // Inside: leave through the nearest face.
                float dx = half.x - Mathf.Abs(l.x), dy = half.y - Mathf.Abs(l.y), dz = half.z - Mathf.Abs(l.z);
                Vector3 n; float inside;
                if (dx <= dy && dx <= dz) { n = new Vector3(l.x >= 0 ? 1 : -1, 0, 0); inside = dx; }
                else if (dy <= dz) { n = new Vector3(0, l.y >= 0 ? 1 : -1, 0); inside = dy; }
                else { n = new Vector3(0, 0, l.z >= 0 ? 1 : -1); inside = dz; }
                normal = rot * n; depth = rad + inside;
                return true;
            }

            public Vector3 Closest(Vector3 p)
            {
                switch (kind)
                {
                    case Kind.Sphere: case Kind.Capsule:
                    {
                        var q = ClosestOnSegment(p, a, b); var d = p - q;
                        return d.magnitude <= r ? p : q + d.normalized * r;
                    }
                    case Kind.Box:
                    {
                        var l = Quaternion.Inverse(rot) * (p - c);
                        var q = new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z));
                        return c + rot * q;
                    }
                    case Kind.Mesh:
                    {
                        if (verts == null || tris == null || tris.Length < 3) return AsBox().Closest(p);
                        float best = float.PositiveInfinity; Vector3 bestQ = p;
                        for (int i = 0; i + 2 < tris.Length; i += 3)
                        {
                            if (TriangleFloor(i / 3, p) >= best) continue;
                            var q = ClosestOnTriangle(p, verts[tris[i]], verts[tris[i + 1]], verts[tris[i + 2]]);
                            float d2 = (p - q).sqrMagnitude;
                            if (d2 < best) { best = d2; bestQ = q; }
                        }
                        return bestQ;
                    }
                }
                return c;
            }

            public bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
            {
                t = 0; n = Vector3.zero;
                switch (kind)
                {
                    case Kind.Sphere: case Kind.Capsule:
                        if (!RayCapsule(o, d, a, b, r, out t)) return false;
                        if (t < 0f || t > max) return false;
                        var hp = o + d * t; var q = ClosestOnSegment(hp, a, b);
                        n = (hp - q).normalized;
                        return true;
                    case Kind.Box: case Kind.Mesh:
                    {
                        if (kind == Kind.Mesh && verts != null && tris != null && tris.Length >= 3) return RayMesh(this, o, d, max, false, out t, out n, out _);
                        var inv = Quaternion.Inverse(rot);
                        var lo = inv * (o - c); var ld = inv * d;
                        float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1; float sign = 0;
                        for (int i = 0; i < 3; i++)
                        {
                            float oi = lo[i], di = ld[i], h = half[i];
                            if (Mathf.Abs(di) < 1e-9f) { if (oi < -h || oi > h) return false; continue; }
                            float t1 = (-h - oi) / di, t2 = (h - oi) / di;
                            float near = Mathf.Min(t1, t2), far = Mathf.Max(t1, t2);
                            if (near > tmin) { tmin = near; axis = i; sign = di > 0 ? -1f : 1f; }
                            if (far < tmax) tmax = far;
                            if (tmin > tmax) return false;
                        }
                        if (axis < 0 || tmin < 0f || tmin > max) return false; // starting inside is not a hit, as in Unity
                        t = tmin;
                        var ln = Vector3.zero; ln[axis] = sign;
                        n = rot * ln;
                        return true;
                    }
                }
                return false;
            }
        }

        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a; float l2 = ab.sqrMagnitude;
            if (l2 < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2);
        }
        /// <summary>Closest points between segments p1-q1 and p2-q2 (Ericson, Real-Time Collision Detection 5.1.9).</summary>
        internal static void ClosestSegments(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r), s, t;
            if (a <= 1e-12f && e <= 1e-12f) { c1 = p1; c2 = p2; return; }
            if (a <= 1e-12f) { s = 0; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f) { t = 0; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                    s = denom > 1e-12f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t;
        }
        /// <summary>Closest point on a triangle (Ericson 5.1.5).</summary>
        internal static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && (d4 - d3) >= 0f && (d5 - d6) >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }
        /// <summary>First entry of a ray into a capsule (a sphere when a == b); false when the origin is inside.</summary>
        internal static bool RayCapsule(Vector3 ro, Vector3 rd, Vector3 pa, Vector3 pb, float r, out float t)
        {
            t = 0;
            if ((ro - ClosestOnSegment(ro, pa, pb)).sqrMagnitude < r * r) return false;
            Vector3 ba = pb - pa, oa = ro - pa;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, rd), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(rd, oa), oaoa = Vector3.Dot(oa, oa);
            float best = float.PositiveInfinity;
            float qa = baba - bard * bard;
            if (baba > 1e-12f && qa > 1e-9f)
            {
                float qb = baba * rdoa - baoa * bard, qc = baba * oaoa - baoa * baoa - r * r * baba, h = qb * qb - qa * qc;
                if (h >= 0f)
                {
                    float tt = (-qb - Mathf.Sqrt(h)) / qa, y = baoa + tt * bard;
                    if (y > 0f && y < baba && tt >= 0f) best = tt;
                }
            }
            foreach (var centre in new[] { pa, pb })
            {
                var oc = ro - centre;
                float b = Vector3.Dot(rd, oc), c = Vector3.Dot(oc, oc) - r * r, h = b * b - c;
                if (h >= 0f) { float tt = -b - Mathf.Sqrt(h); if (tt >= 0f && tt < best) best = tt; }
            }
            if (float.IsPositiveInfinity(best)) return false;
            t = best;
            return true;
        }
        internal static bool RayMesh(Shape s, Vector3 o, Vector3 d, float max, bool twoSided, out float t, out Vector3 n, out int triangle)
        {
            t = float.PositiveInfinity; n = Vector3.zero; triangle = -1;
            if (s.verts == null || s.tris == null) return false;
            var v = s.verts; var tr = s.tris;
            for (int i = 0; i + 2 < tr.Length; i += 3)
            {
                Vector3 v0 = v[tr[i]], v1 = v[tr[i + 1]], v2 = v[tr[i + 2]];
                Vector3 e1 = v1 - v0, e2 = v2 - v0;
                var face = Vector3.Cross(e1, e2);
                float facing = Vector3.Dot(d, face);
                if (!twoSided && facing >= 0f) continue;
                var pv = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, pv);
                if (Mathf.Abs(det) < 1e-12f) continue;
                float inv = 1f / det;
                var tv = o - v0;
                float u = Vector3.Dot(tv, pv) * inv;
                if (u < 0f || u > 1f) continue;
                var qv = Vector3.Cross(tv, e1);
                float w = Vector3.Dot(d, qv) * inv;
                if (w < 0f || u + w > 1f) continue;
                float dist = Vector3.Dot(e2, qv) * inv;
                if (dist < 0f || dist > max || dist >= t) continue;
                t = dist; triangle = i / 3;
                n = face.normalized; if (facing > 0f) n = -n;
            }
            return triangle >= 0;
        }

        /// <summary>A mesh's triangles sorted into a uniform grid of cells over its bounds.</summary>
        internal sealed class TriangleGrid
        {
            readonly Vector3 min, cell; readonly int nx, ny, nz;
            readonly List<int>[] cells; readonly int[] seen; int pass;
            readonly List<int> found = new List<int>();
            public TriangleGrid(Vector3[] triMin, Vector3[] triMax, Bounds b)
            {
                min = b.min;
                var size = Vector3.Max(b.size, Vector3.one * 1e-3f);
                float step = Mathf.Max(Mathf.Max(size.x, Mathf.Max(size.y, size.z)) / 24f, 0.25f);
                nx = Mathf.Max(1, Mathf.CeilToInt(size.x / step)); ny = Mathf.Max(1, Mathf.CeilToInt(size.y / step)); nz = Mathf.Max(1, Mathf.CeilToInt(size.z / step));
                cell = new Vector3(size.x / nx, size.y / ny, size.z / nz);
                cells = new List<int>[nx * ny * nz];
                seen = new int[triMin.Length];
                for (int k = 0; k < triMin.Length; k++)
                {
                    Cell(triMin[k], out int x0, out int y0, out int z0); Cell(triMax[k], out int x1, out int y1, out int z1);
                    for (int x = x0; x <= x1; x++) for (int y = y0; y <= y1; y++) for (int z = z0; z <= z1; z++)
                        (cells[(x * ny + y) * nz + z] ??= new List<int>()).Add(k);
                }
            }
            void Cell(Vector3 p, out int x, out int y, out int z)
            {
                x = Mathf.Clamp((int)Mathf.Floor((p.x - min.x) / cell.x), 0, nx - 1);
                y = Mathf.Clamp((int)Mathf.Floor((p.y - min.y) / cell.y), 0, ny - 1);
                z = Mathf.Clamp((int)Mathf.Floor((p.z - min.z) / cell.z), 0, nz - 1);
            }
            /// <summary>The triangles in the cells that the box lo..hi touches (the list is reused by the next call).</summary>
            public List<int> Near(Vector3 lo, Vector3 hi)
            {
                found.Clear(); pass++;
                var max = min + Vector3.Scale(cell, new Vector3(nx, ny, nz));
                if (hi.x < min.x || hi.y < min.y || hi.z < min.z || lo.x > max.x || lo.y > max.y || lo.z > max.z) return found;
                Cell(lo, out int x0, out int y0, out int z0); Cell(hi, out int x1, out int y1, out int z1);
                for (int x = x0; x <= x1; x++) for (int y = y0; y <= y1; y++) for (int z = z0; z <= z1; z++)
                {
                    var list = cells[(x * ny + y) * nz + z];
                    if (list == null) continue;
                    foreach (var k in list) if (seen[k] != pass) { seen[k] = pass; found.Add(k); }
                }
                return found;
            }
        }

        static readonly Vector3[] noAxes = new Vector3[0];
        /// <summary>The direction to move shape a out of shape b and how far (negative when apart, where known).</summary>
        internal static bool Penetration(Shape a, Shape b, out Vector3 dir, out float depth)
        {
            dir = Vector3.zero; depth = float.NegativeInfinity;
            if (a.kind == Kind.None || b.kind == Kind.None) return false;
            if (a.kind == Kind.Sphere) return b.SphereContact(a.c, a.r, out dir, out depth);
            if (b.kind == Kind.Sphere)
            {
                if (!a.SphereContact(b.c, b.r, out var n, out depth)) return false;
                dir = -n; return true;
            }
            if (a.kind == Kind.Capsule) return CapsuleVs(a, b, out dir, out depth);
            if (b.kind == Kind.Capsule)
            {
                if (!CapsuleVs(b, a, out var n, out depth)) return false;
                dir = -n; return true;
            }
            return BoxBox(a.AsBox(), b.AsBox(), out dir, out depth);
        }
        static bool CapsuleVs(Shape cap, Shape other, out Vector3 dir, out float depth)
        {
            dir = Vector3.zero; depth = float.NegativeInfinity;
            if (other.kind == Kind.Capsule || other.kind == Kind.Sphere)
            {
                ClosestSegments(cap.a, cap.b, other.a, other.b, out var p, out var q);
                var d = p - q; float dist = d.magnitude;
                dir = dist > 1e-6f ? d / dist : Vector3.up; depth = cap.r + other.r - dist;
                return true;
            }
            Vector3 best;
            if (other.kind == Kind.Box)
            {
                // The signed distance to a box is convex along the segment: a ternary search finds the deepest point.
                float lo = 0f, hi = 1f;
                for (int i = 0; i < 40; i++)
                {
                    float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                    if (other.BoxDistance(Vector3.Lerp(cap.a, cap.b, m1)) <= other.BoxDistance(Vector3.Lerp(cap.a, cap.b, m2))) hi = m2; else lo = m1;
                }
                best = Vector3.Lerp(cap.a, cap.b, (lo + hi) * 0.5f);
                return other.SphereContact(best, cap.r, out dir, out depth);
            }
            bool any = false;
            for (int i = 0; i <= 8; i++)
            {
                var p = Vector3.Lerp(cap.a, cap.b, i / 8f);
                if (other.SphereContact(p, cap.r, out var n, out var dp) && dp > depth) { depth = dp; dir = n; any = true; }
            }
            return any;
        }
        static bool BoxBox(Shape a, Shape b, out Vector3 dir, out float depth)
        {
            Vector3[] ua = { a.rot * Vector3.right, a.rot * Vector3.up, a.rot * Vector3.forward };
            Vector3[] ub = { b.rot * Vector3.right, b.rot * Vector3.up, b.rot * Vector3.forward };
            var t = b.c - a.c;
            var axes = new List<(Vector3 axis, float bias)>();
            for (int i = 0; i < 3; i++) axes.Add((ua[i], 1f));
            for (int i = 0; i < 3; i++) axes.Add((ub[i], 1f));
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) axes.Add((Vector3.Cross(ua[i], ub[j]), 1.05f)); // edges: slightly disfavoured
            bool found = false; float best = float.PositiveInfinity; Vector3 bestDir = Vector3.up; float bestRaw = 0f;
            foreach (var (raw, bias) in axes)
            {
                float len = raw.magnitude;
                if (len < 1e-6f) continue;
                var axis = raw / len;
                float ra = Mathf.Abs(Vector3.Dot(ua[0], axis)) * a.half.x + Mathf.Abs(Vector3.Dot(ua[1], axis)) * a.half.y + Mathf.Abs(Vector3.Dot(ua[2], axis)) * a.half.z;
                float rb = Mathf.Abs(Vector3.Dot(ub[0], axis)) * b.half.x + Mathf.Abs(Vector3.Dot(ub[1], axis)) * b.half.y + Mathf.Abs(Vector3.Dot(ub[2], axis)) * b.half.z;
                float dist = Vector3.Dot(t, axis);
                float overlap = ra + rb - Mathf.Abs(dist);
                float score = overlap >= 0f ? overlap * bias : overlap;
                if (!found || score < best) { found = true; best = score; bestRaw = overlap; bestDir = dist > 0f ? -axis : axis; }
            }
            dir = bestDir; depth = bestRaw;
            return found;
        }

        /// <summary>Moves a shape along a direction until it first touches the collider.</summary>
        internal static bool SweepShape(Shape shape, Vector3 d, float max, Collider target, out float t, out Vector3 normal, out Vector3 point)
        {
            t = 0; normal = -d; point = Vector3.zero;
            var other = target.ShapeAt(target.WorldPose);
            if (other.kind == Kind.None) return false;
            if (Penetration(shape, other, out _, out var startDepth) && startDepth > 0f) return true; // initial overlap: distance 0, as in Unity
            if (shape.kind == Kind.Sphere && other.Round)
            {
                var grown = other; grown.r += shape.r;
                if (!grown.Ray(shape.c, d, max, out t, out normal)) return false;
                point = shape.c + d * t - normal * shape.r;
                return true;
            }
            // March along the part of the path that reaches the target's bounds, then refine by bisection.
            var sb = shape.Bounds; var tb = target.bounds;
            tb.Expand(Collider.MaxAbs(sb.size) + 1e-3f);
            if (!tb.IntersectRay(new Ray(shape.c, d), out var enter)) return false;
            float t0 = Mathf.Max(0f, enter), t1 = max;
            if (float.IsInfinity(t1)) { var far = tb.center + d * tb.extents.magnitude * 2f; t1 = Vector3.Dot(far - shape.c, d); }
            if (t0 > t1) return false;
            float step = Mathf.Max(shape.MinSize * 0.3f, (t1 - t0) / 4000f);
            float prev = t0, hitT = -1f;
            for (float s = t0; ; s += step)
            {
                if (s > t1) s = t1;
                if (Penetration(shape.Moved(d * s), other, out _, out var dep) && dep > 0f) { hitT = s; break; }
                prev = s;
                if (s >= t1) break;
            }
            if (hitT < 0f) return false;
            float lo = prev, hi = hitT;
            for (int i = 0; i < 20; i++)
            {
                float mid = (lo + hi) * 0.5f;
                if (Penetration(shape.Moved(d * mid), other, out _, out var dep) && dep > 0f) hi = mid; else lo = mid;
            }
            t = lo;
            var moved = shape.Moved(d * hi);
            Penetration(moved, other, out var n, out _);
            normal = n == Vector3.zero ? -d : n;
            point = other.Closest(moved.c);
            return true;
        }
    }

    public static partial class Physics
    {
        sealed class Contact
        {
            public Collider self, other;
            public Vector3 point, normal, impulse, relativeVelocity;
            public float separation;
        }
        static readonly Dictionary<int, HashSet<(Collider, Collider)>> collisionPairs = new Dictionary<int, HashSet<(Collider, Collider)>>();
        static readonly Dictionary<int, HashSet<(Collider, Collider)>> triggerPairs = new Dictionary<int, HashSet<(Collider, Collider)>>();

        static float Combine(float a, float b, PhysicsMaterialCombine ca, PhysicsMaterialCombine cb)
        {
            int P(PhysicsMaterialCombine c) => c == PhysicsMaterialCombine.Maximum ? 3 : c == PhysicsMaterialCombine.Multiply ? 2 : c == PhysicsMaterialCombine.Minimum ? 1 : 0;
            var mode = P(ca) >= P(cb) ? ca : cb;
            return mode == PhysicsMaterialCombine.Maximum ? Mathf.Max(a, b) : mode == PhysicsMaterialCombine.Minimum ? Mathf.Min(a, b) : mode == PhysicsMaterialCombine.Multiply ? a * b : (a + b) * 0.5f;
        }
        static readonly PhysicsMaterial defaultMaterial = new PhysicsMaterial("Default");

        /// <summary>One simulation step of the given physics scene (0 = the default one).</summary>
        internal static void Step(float dt, int handle)
        {
            if (dt <= 0f) return;
            var bodies = Rigidbody.all.Where(b => b.Live && b.PhysicsHandle == handle).ToArray();
            var colliders = Collider.all.Where(c => c.Live && c.PhysicsHandle == handle).ToArray();
            var owner = colliders.ToDictionary(c => c, c => c.attachedRigidbody);

            // Integrate.
            var before = new Dictionary<Rigidbody, Vector3>();
            foreach (var b in bodies)
            {
                before[b] = b.transform.position;
                if (b.isKinematic || b.Sleeping) continue;
                b.Integrate(dt);
            }

            // Locked joints keep their anchors together.
            foreach (var j in Object.FindObjectsByType<Joint>(FindObjectsSortMode.None))
            {
                if (!j.LinearLocked) continue;
                var body = j.GetComponent<Rigidbody>();
                if (body == null || !body.Dynamic || body.PhysicsHandle != handle) continue;
                var target = j.connectedBody != null ? j.connectedBody.transform.TransformPoint(j.connectedAnchor) : j.connectedAnchor;
                var delta = target - body.transform.TransformPoint(j.anchor);
                body.transform.position += delta;
                if (before.TryGetValue(body, out var start)) body.V = (body.transform.position - start) / dt;
            }

            // Contacts: push dynamic bodies out of what they touch, with bounce and friction.
            var contacts = new List<Contact>();
            foreach (var body in bodies)
            {
                if (!body.Live || !body.detectCollisions) continue;
                bool touching = false;
                foreach (var mine in colliders)
                {
                    if (mine.isTrigger || owner[mine] != body) continue;
                    foreach (var other in Candidates(mine, handle, mine.bounds))
                    {
                        if (other.isTrigger || !owner.TryGetValue(other, out var otherBody) || otherBody == body) continue;
                        if (Ignored(mine, other)) continue;
                        if (otherBody != null && !otherBody.detectCollisions) continue;
                        bool otherDynamic = otherBody != null && otherBody.Dynamic && !otherBody.Sleeping;
                        // A pair of dynamic bodies is resolved once, by the first of them.
                        if (otherBody != null && otherBody.Dynamic && Array.IndexOf(bodies, otherBody) < Array.IndexOf(bodies, body) && !otherBody.Sleeping) continue;
                        if (body.isKinematic && !otherDynamic) continue;
                        var a = mine.ShapeAt(mine.WorldPose); var bShape = other.ShapeAt(other.WorldPose);
                        if (!Geometry.Penetration(a, bShape, out var n, out var depth)) continue;
                        float offset = mine.contactOffset + other.contactOffset;
                        if (depth <= -offset) continue;
                        touching = true;
                        var vOther = otherBody != null ? otherBody.V : Vector3.zero;
                        var rel = body.V - vOther;
                        float vn = Vector3.Dot(rel, n);
                        Vector3 impulse = Vector3.zero;
                        if (depth > 0f)
                        {
                            if (body.Dynamic && !body.Sleeping)
                            {
                                float share = otherDynamic ? otherBody.mass / (body.mass + otherBody.mass) : 1f;
                                body.transform.position += body.FilterMove(n * depth * share);
                                if (otherDynamic) otherBody.transform.position -= otherBody.FilterMove(n * depth * (1f - share));
                            }
                            else if (otherDynamic) otherBody.transform.position -= otherBody.FilterMove(n * depth);
                        }
                        if (vn < 0f)
                        {
                            var ma = mine.sharedMaterial ?? defaultMaterial; var mb = other.sharedMaterial ?? defaultMaterial;
                            float e = -vn >= bounceThreshold ? Combine(ma.bounciness, mb.bounciness, ma.bounceCombine, mb.bounceCombine) : 0f;
                            float mu = Combine(ma.dynamicFriction, mb.dynamicFriction, ma.frictionCombine, mb.frictionCombine);
                            float jn = -(1f + e) * vn;                   // change of relative normal speed
                            var vt = rel - n * vn; float vtLen = vt.magnitude;
                            var dv = n * jn;
                            if (vtLen > 1e-6f) dv -= vt / vtLen * Mathf.Min(vtLen, mu * jn);
                            bool selfMoves = body.Dynamic && !body.Sleeping;
                            float selfShare = selfMoves ? (otherDynamic ? otherBody.mass / (body.mass + otherBody.mass) : 1f) : 0f;
                            if (selfMoves) { body.V += dv * selfShare; body.ApplyConstraints(); }
                            if (otherDynamic) { otherBody.V -= dv * (1f - selfShare); otherBody.ApplyConstraints(); }
                            impulse = dv * (selfMoves ? body.mass * selfShare : 0f) + (otherDynamic ? dv * otherBody.mass * (1f - selfShare) : Vector3.zero);
                        }
                        var point = bShape.Closest(a.Center);
                        contacts.Add(new Contact { self = mine, other = other, point = point, normal = n, impulse = impulse, relativeVelocity = rel, separation = -depth });
                    }
                }
                // Rest: slow bodies in contact fall asleep; a sleeping body with nothing under it wakes.
                if (body.Dynamic)
                {
                    float energy = 0.5f * (body.V.sqrMagnitude + body.W.sqrMagnitude);
                    if (touching && energy < body.sleepThreshold) { if (++body.restSteps > 25 && !body.Sleeping) body.Sleep(); }
                    else if (!touching && body.Sleeping) body.WakeUp();
                    else if (!touching || energy >= body.sleepThreshold) body.restSteps = 0;
                }
            }

            SendCollisionMessages(handle, contacts);
            UpdateTriggers(handle, colliders, owner);
        }

        static void SendCollisionMessages(int handle, List<Contact> contacts)
        {
            if (!collisionPairs.TryGetValue(handle, out var previous)) collisionPairs[handle] = previous = new HashSet<(Collider, Collider)>();
            var now = new HashSet<(Collider, Collider)>();
            var byPair = new Dictionary<(Collider, Collider), List<Contact>>();
            foreach (var c in contacts)
            {
                var key = (c.self, c.other);
                if (!byPair.TryGetValue(key, out var list)) byPair[key] = list = new List<Contact>();
                list.Add(c);
                now.Add(key);
            }
            if (!invokeCollisionCallbacks) { collisionPairs[handle] = now; return; }
            foreach (var kv in byPair)
            {
                string message = previous.Contains(kv.Key) ? "OnCollisionStay" : "OnCollisionEnter";
                Deliver(kv.Key.Item1, kv.Key.Item2, message, kv.Value, false);
                Deliver(kv.Key.Item2, kv.Key.Item1, message, kv.Value, true);
            }
            foreach (var gone in previous.Where(p => !now.Contains(p)).ToArray())
            {
                var empty = new List<Contact>();
                if (Object.Alive(gone.Item1) && Object.Alive(gone.Item2))
                {
                    Deliver(gone.Item1, gone.Item2, "OnCollisionExit", empty, false);
                    Deliver(gone.Item2, gone.Item1, "OnCollisionExit", empty, true);
                }
            }
            collisionPairs[handle] = now;
        }
        static void Deliver(Collider self, Collider other, string message, List<Contact> contacts, bool reversed)
        {
            if (!Object.Alive(self) || !Object.Alive(other)) return;
            var c = new Collision
            {
                m_Collider = other, m_Self = self,
                m_RelativeVelocity = reversed ? -(contacts.FirstOrDefault()?.relativeVelocity ?? Vector3.zero) : contacts.FirstOrDefault()?.relativeVelocity ?? Vector3.zero,
                m_Impulse = contacts.Aggregate(Vector3.zero, (s, x) => s + x.impulse) * (reversed ? -1f : 1f),
                m_Contacts = contacts.Select(x => new ContactPoint { m_Point = x.point, m_Normal = reversed ? -x.normal : x.normal, m_Impulse = reversed ? -x.impulse : x.impulse, m_Separation = x.separation, m_This = self, m_Other = other }).ToArray(),
            };
            Send(self, message, c);
        }

        static void UpdateTriggers(int handle, Collider[] colliders, Dictionary<Collider, Rigidbody> owner)
        {
            if (!triggerPairs.TryGetValue(handle, out var previous)) triggerPairs[handle] = previous = new HashSet<(Collider, Collider)>();
            var now = new HashSet<(Collider, Collider)>();
            foreach (var trigger in colliders)
            {
                if (!trigger.isTrigger) continue;
                var tShape = trigger.ShapeAt(trigger.WorldPose);
                var tb = trigger.bounds;
                foreach (var other in colliders)
                {
                    if (ReferenceEquals(other, trigger)) continue;
                    var rbT = owner[trigger]; var rbO = owner[other];
                    if (rbT == null && rbO == null) continue;                 // Unity needs a body on one side
                    if (rbT != null && rbT == rbO) continue;
                    if (other.isTrigger && other.GetInstanceID() < trigger.GetInstanceID()) continue; // trigger pairs once
                    if (Ignored(trigger, other) || !tb.Intersects(other.bounds)) continue;
                    if (Geometry.Penetration(tShape, other.ShapeAt(other.WorldPose), out _, out var depth) && depth > 0f) now.Add((trigger, other));
                }
            }
            foreach (var pair in now)
            {
                string message = previous.Contains(pair) ? "OnTriggerStay" : "OnTriggerEnter";
                Send(pair.Item1, message, pair.Item2);
                Send(pair.Item2, message, pair.Item1);
            }
            foreach (var gone in previous.Where(p => !now.Contains(p)).ToArray())
            {
                if (!Object.Alive(gone.Item1) || !Object.Alive(gone.Item2)) continue;
                Send(gone.Item1, "OnTriggerExit", gone.Item2);
                Send(gone.Item2, "OnTriggerExit", gone.Item1);
            }
            triggerPairs[handle] = now;
        }

        // ---- messages, found by name on the MonoBehaviours (private ones too) ----
        static readonly Dictionary<(Type, string), MethodInfo> messageMethods = new Dictionary<(Type, string), MethodInfo>();
        static MethodInfo MessageMethod(Type type, string name)
        {
            if (messageMethods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && !x.ContainsGenericParameters && x.GetParameters().Length <= 1);
            messageMethods[(type, name)] = m;
            return m;
        }
        /// <summary>Sends the message to the collider's object and, if different, its body's object (disabled behaviours too, as in Unity).</summary>
        static void Send(Collider self, string message, object argument)
        {
            if (!Object.Alive(self) || self.gameObject == null) return;
            var targets = new List<GameObject> { self.gameObject };
            var rb = self.attachedRigidbody;
            if (rb != null && rb.gameObject != self.gameObject) targets.Add(rb.gameObject);
            foreach (var go in targets)
            {
                if (!go.activeInHierarchy) continue;
                foreach (var mb in go.GetComponents<MonoBehaviour>())
                {
                    var m = MessageMethod(mb.GetType(), message);
                    if (m == null) continue;
                    var ps = m.GetParameters();
                    if (ps.Length == 1 && argument != null && !ps[0].ParameterType.IsInstanceOfType(argument)) continue;
                    try
                    {
                        var result = m.Invoke(mb, ps.Length == 0 ? null : new[] { argument });
                        if (result is IEnumerator routine && mb.isActiveAndEnabled) mb.StartCoroutine(routine);
                    }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                }
            }
        }
    }
}
