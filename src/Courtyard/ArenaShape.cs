using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    /// The bowl arena's shape: a rounded rectangle in plan, and in profile a floor bend, a
    /// straight wall and a ceiling bend. A point on the bowl is named by its run along the
    /// perimeter and its distance along the profile from where the floor starts to bend.
    public readonly struct ArenaShape
    {
        public readonly float halfWidth, halfLength, centreZ, cornerRadius, floorCurve, ceilingCurve, height;

        public ArenaShape(float halfWidth, float halfLength, float centreZ, float cornerRadius, float floorCurve, float ceilingCurve, float height)
        {
            this.halfWidth = halfWidth; this.halfLength = halfLength; this.centreZ = centreZ;
            this.cornerRadius = cornerRadius; this.floorCurve = floorCurve; this.ceilingCurve = ceilingCurve; this.height = height;
        }

        float SideX => 2f * (halfWidth - cornerRadius);
        float SideZ => 2f * (halfLength - cornerRadius);
        public float PerimeterLength => 2f * SideX + 2f * SideZ + 2f * Mathf.PI * cornerRadius;
        public float LowerArcLength => 0.5f * Mathf.PI * floorCurve;
        public float WallLength => Mathf.Max(0f, height - floorCurve - ceilingCurve);
        public float UpperArcLength => 0.5f * Mathf.PI * ceilingCurve;
        public float ProfileLength => LowerArcLength + WallLength + UpperArcLength;

        // The wall line at `run` along the perimeter, with its outward plan normal and its tangent.
        void Plan(float run, out Vector3 point, out Vector3 outward, out Vector3 tangent)
        {
            float quarter = 0.5f * Mathf.PI * cornerRadius;
            float[] lengths = { SideZ, quarter, SideX, quarter, SideZ, quarter, SideX, quarter };
            float total = PerimeterLength;
            run = ((run % total) + total) % total;
            int piece = 0;
            while (piece < 7 && run > lengths[piece]) { run -= lengths[piece]; piece++; }
            float hx = halfWidth - cornerRadius, hz = halfLength - cornerRadius;
            // Pieces: +x side (going +z), corner, +z side (going -x), corner, -x side, corner, -z side, corner.
            int side = piece / 2;
            Vector3[] normals = { Vector3.right, Vector3.forward, Vector3.left, Vector3.back };
            Vector3 n = normals[side], next = normals[(side + 1) % 4];
            Vector3 along = Vector3.Cross(Vector3.up, n) * -1f;
            Vector3 cornerCentre = new Vector3((n.x + next.x) * hx, 0f, centreZ + (n.z + next.z) * hz);
            if (piece % 2 == 0)
            {
                Vector3 start = new Vector3(n.x * halfWidth + (n.x == 0f ? -along.x * hx : 0f), 0f,
                    centreZ + n.z * halfLength + (n.z == 0f ? -along.z * hz : 0f));
                point = start + along * run;
                outward = n;
                tangent = along;
            }
            else
            {
                float angle = run / Mathf.Max(0.0001f, cornerRadius);
                outward = (n * Mathf.Cos(angle) + next * Mathf.Sin(angle)).normalized;
                point = cornerCentre + outward * cornerRadius;
                tangent = Vector3.Cross(Vector3.up, outward) * -1f;
            }
        }

        /// A point on the bowl's inner surface, its normal facing into the arena, the perimeter
        /// tangent, and the profile tangent (up the wall).
        public Vector3 Frame(float run, float along, out Vector3 outward, out Vector3 athwart, out Vector3 side)
        {
            Plan(run, out Vector3 wall, out Vector3 n, out Vector3 tangent);
            athwart = tangent;
            along = Mathf.Clamp(along, 0f, ProfileLength);
            float inset, y;
            if (along <= LowerArcLength)
            {
                float a = along / Mathf.Max(0.0001f, floorCurve);
                inset = floorCurve - floorCurve * Mathf.Sin(a);
                y = floorCurve - floorCurve * Mathf.Cos(a);
                outward = (-n * Mathf.Sin(a) + Vector3.up * Mathf.Cos(a)).normalized;
                side = (n * Mathf.Cos(a) + Vector3.up * Mathf.Sin(a)).normalized;
            }
            else if (along <= LowerArcLength + WallLength)
            {
                inset = 0f;
                y = floorCurve + (along - LowerArcLength);
                outward = -n;
                side = Vector3.up;
            }
            else
            {
                float a = (along - LowerArcLength - WallLength) / Mathf.Max(0.0001f, ceilingCurve);
                inset = ceilingCurve - ceilingCurve * Mathf.Cos(a);
                y = height - ceilingCurve + ceilingCurve * Mathf.Sin(a);
                outward = (-n * Mathf.Cos(a) - Vector3.up * Mathf.Sin(a)).normalized;
                side = (Vector3.up * Mathf.Cos(a) - n * Mathf.Sin(a)).normalized;
            }
            return wall - n * inset + Vector3.up * y;
        }

        // Signed distance from a local point to the plan's rounded rectangle, inset: negative inside.
        float PlanDistance(Vector3 local, float inset)
        {
            float c = Mathf.Max(0.01f, cornerRadius - inset);
            float kx = Mathf.Abs(local.x) - (halfWidth - inset) + c;
            float kz = Mathf.Abs(local.z - centreZ) - (halfLength - inset) + c;
            return new Vector2(Mathf.Max(kx, 0f), Mathf.Max(kz, 0f)).magnitude + Mathf.Min(Mathf.Max(kx, kz), 0f) - c;
        }

        /// How far a local point is from the bowl's walls and ceiling (negative outside).
        public float Clearance(Vector3 local)
        {
            float clearance = -PlanDistance(local, 0f);
            float y = local.y, bend = floorCurve, capY = height - ceilingCurve;
            if (y > capY && clearance < ceilingCurve)
                return ceilingCurve - new Vector2(ceilingCurve - clearance, y - capY).magnitude;
            float horizontal = y > capY ? Mathf.Min(clearance, height - y) : clearance;
            if (y >= bend) return Mathf.Min(horizontal, height - y);
            return Mathf.Min(clearance < bend ? bend - new Vector2(bend - clearance, bend - y).magnitude
                : new Vector2(clearance - bend, y).magnitude, height - y);
        }
    }

    /// Meshes of the bowl arena built from its shape.
    public static class ArenaMesh
    {
        /// The bowl's surface (`walls`: the floor bend, wall and ceiling bend; otherwise the flat
        /// floor inside the bend), lifted `lift` along its normals, about `step` metres between
        /// rows; `roof` closes the top over the court.
        public static Mesh Shell(ArenaShape shape, bool walls, float lift, float step, bool roof, string name)
        {
            step = Mathf.Max(0.25f, step);
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            int columns = Mathf.Max(16, Mathf.CeilToInt(shape.PerimeterLength / step));
            if (walls)
            {
                int rows = Mathf.Max(4, Mathf.CeilToInt(shape.ProfileLength / Mathf.Min(step, 1f)));
                for (int r = 0; r <= rows; r++)
                    for (int c = 0; c <= columns; c++)
                    {
                        float run = shape.PerimeterLength * c / columns, along = shape.ProfileLength * r / rows;
                        Vector3 p = shape.Frame(run, along, out Vector3 n, out _, out _);
                        vertices.Add(p + n * lift); normals.Add(n); uvs.Add(new Vector2(run, along));
                    }
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < columns; c++)
                    {
                        int a = r * (columns + 1) + c, b = a + columns + 1;
                        triangles.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                    }
            }
            if (!walls || roof)
            {
                // A fan from the centre to the ring where the floor (or the roof) meets its bend.
                float along = walls ? shape.ProfileLength : 0f;
                int centre = vertices.Count;
                Vector3 up = walls ? Vector3.down : Vector3.up;
                vertices.Add(new Vector3(0f, walls ? shape.height : 0f, shape.centreZ) + up * lift);
                normals.Add(up); uvs.Add(new Vector2(0f, shape.centreZ));
                for (int c = 0; c <= columns; c++)
                {
                    Vector3 p = shape.Frame(shape.PerimeterLength * c / columns, along, out _, out _, out _);
                    vertices.Add(new Vector3(p.x, walls ? shape.height : 0f, p.z) + up * lift);
                    normals.Add(up); uvs.Add(new Vector2(p.x, p.z));
                }
                for (int c = 0; c < columns; c++)
                    if (walls) triangles.AddRange(new[] { centre, centre + 1 + c, centre + 2 + c });
                    else triangles.AddRange(new[] { centre, centre + 2 + c, centre + 1 + c });
            }
            var mesh = new Mesh { name = name };
            if (vertices.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
