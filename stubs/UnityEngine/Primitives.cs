// Stand-in for the Unity engine's built-in primitives (UnityEngine.GameObject.CreatePrimitive, PrimitiveType):
// real cube, sphere, capsule, cylinder, plane and quad meshes in Unity's sizes, with a MeshFilter, a MeshRenderer with
// the default material, and the collider Unity gives each (cylinders get a capsule, planes and quads a mesh collider).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public partial class GameObject
    {
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = Primitives.Mesh(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Primitives.DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = filter.sharedMesh; break;
            }
            return go;
        }
    }

    static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();
        static Material material;
        internal static Material DefaultMaterial
        {
            get
            {
                if (!Object.Alive(material)) material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };
                return material;
            }
        }
        /// <summary>The shared built-in mesh of each type (as in Unity, every primitive of a type shares one mesh).</summary>
        internal static Mesh Mesh(PrimitiveType type)
        {
            if (meshes.TryGetValue(type, out var m) && Object.Alive(m)) return m;
            var b = new Builder();
            switch (type)
            {
                case PrimitiveType.Cube: Cube(b); break;
                case PrimitiveType.Sphere: Sphere(b, 24, 16); break;
                case PrimitiveType.Capsule: Capsule(b, 24, 8, 0.5f, 2f); break;
                case PrimitiveType.Cylinder: Cylinder(b, 24); break;
                case PrimitiveType.Plane: Plane(b, 10, 10f); break;
                case PrimitiveType.Quad: Quad(b); break;
            }
            m = b.Build(type.ToString());
            meshes[type] = m;
            return m;
        }

        sealed class Builder
        {
            public readonly List<Vector3> v = new List<Vector3>();
            public readonly List<Vector3> n = new List<Vector3>();
            public readonly List<Vector2> uv = new List<Vector2>();
            public readonly List<int> t = new List<int>();
            public int Add(Vector3 p, Vector3 normal, Vector2 texcoord) { v.Add(p); n.Add(normal); uv.Add(texcoord); return v.Count - 1; }
            /// <summary>Adds a triangle wound so that it faces along `outward` (Unity: front face normal = Cross(b - a, c - a)).</summary>
            public void Tri(int a, int b, int c, Vector3 outward)
            {
                var face = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
                if (face.sqrMagnitude < 1e-14f) return;
                if (Vector3.Dot(face, outward) >= 0f) { t.Add(a); t.Add(b); t.Add(c); } else { t.Add(a); t.Add(c); t.Add(b); }
            }
            public Mesh Build(string name)
            {
                var m = new Mesh { name = name };
                m.vertices = v.ToArray(); m.normals = n.ToArray(); m.uv = uv.ToArray(); m.triangles = t.ToArray();
                m.RecalculateBounds(); m.RecalculateTangents();
                return m;
            }
        }

        static void Face(Builder b, Vector3 centre, Vector3 normal, Vector3 u, Vector3 v)
        {
            int i0 = b.Add(centre - u - v, normal, new Vector2(0, 0)), i1 = b.Add(centre + u - v, normal, new Vector2(1, 0));
            int i2 = b.Add(centre - u + v, normal, new Vector2(0, 1)), i3 = b.Add(centre + u + v, normal, new Vector2(1, 1));
            b.Tri(i0, i3, i2, normal); b.Tri(i0, i1, i3, normal);
        }
        static void Cube(Builder b)
        {
            var axes = new[] { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left };
            foreach (var n in axes)
            {
                var u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                var v = Vector3.Cross(n, u);
                Face(b, n * 0.5f, n, u * 0.5f, v * 0.5f);
            }
        }
        static void Quad(Builder b) => Face(b, Vector3.zero, Vector3.back, Vector3.right * 0.5f, Vector3.up * 0.5f);
        static void Plane(Builder b, int cells, float size)
        {
            for (int z = 0; z <= cells; z++)
                for (int x = 0; x <= cells; x++)
                    b.Add(new Vector3(size * 0.5f - x * size / cells, 0f, size * 0.5f - z * size / cells), Vector3.up, new Vector2((float)x / cells, (float)z / cells));
            for (int z = 0; z < cells; z++)
                for (int x = 0; x < cells; x++)
                {
                    int i = z * (cells + 1) + x;
                    b.Tri(i, i + 1, i + cells + 1, Vector3.up); b.Tri(i + 1, i + cells + 2, i + cells + 1, Vector3.up);
                }
        }
        static void Sphere(Builder b, int lon, int lat)
        {
            for (int y = 0; y <= lat; y++)
            {
                float theta = Mathf.PI * y / lat;
                for (int x = 0; x <= lon; x++)
                {
                    float phi = 2f * Mathf.PI * x / lon;
                    var n = new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi));
                    b.Add(n * 0.5f, n, new Vector2((float)x / lon, 1f - (float)y / lat));
                }
            }
            Grid(b, 0, lon, lat, i => b.v[i]);
        }
        /// <summary>Triangulates a (lon+1) x (rows+1) vertex grid, facing outward from the axis.</summary>
        static void Grid(Builder b, int start, int lon, int rows, Func<int, Vector3> outward)
        {
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < lon; x++)
                {
                    int i0 = start + y * (lon + 1) + x, i1 = i0 + 1, i2 = i0 + lon + 1, i3 = i2 + 1;
                    var o = outward(i0) + outward(i3);
                    b.Tri(i0, i1, i3, o); b.Tri(i0, i3, i2, o);
                }
        }
        static void Capsule(Builder b, int lon, int capRows, float r, float height)
        {
            float half = height * 0.5f - r;
            int rows = capRows * 2 + 1;
            for (int y = 0; y <= rows; y++)
            {
                // Rows 0..capRows: top hemisphere; capRows+1..rows: bottom hemisphere.
                bool top = y <= capRows;
                float theta = top ? (Mathf.PI * 0.5f) * y / capRows : Mathf.PI * 0.5f + (Mathf.PI * 0.5f) * (y - capRows - 1) / capRows;
                float offset = top ? half : -half;
                for (int x = 0; x <= lon; x++)
                {
                    float phi = 2f * Mathf.PI * x / lon;
                    var n = new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi));
                    var p = n * r + Vector3.up * offset;
                    b.Add(p, n, new Vector2((float)x / lon, (p.y + height * 0.5f) / height));
                }
            }
            Grid(b, 0, lon, rows, i => b.n[i]);
        }
        static void Cylinder(Builder b, int lon)
        {
            for (int y = 0; y <= 1; y++)
                for (int x = 0; x <= lon; x++)
                {
                    float phi = 2f * Mathf.PI * x / lon;
                    var n = new Vector3(Mathf.Cos(phi), 0f, Mathf.Sin(phi));
                    b.Add(n * 0.5f + Vector3.up * (y == 0 ? 1f : -1f), n, new Vector2((float)x / lon, y == 0 ? 1f : 0f));
                }
            Grid(b, 0, lon, 1, i => b.n[i]);
            foreach (var side in new[] { 1f, -1f })
            {
                var normal = Vector3.up * side;
                int centre = b.Add(normal, normal, new Vector2(0.5f, 0.5f));
                int first = b.v.Count;
                for (int x = 0; x <= lon; x++)
                {
                    float phi = 2f * Mathf.PI * x / lon;
                    b.Add(new Vector3(Mathf.Cos(phi) * 0.5f, side, Mathf.Sin(phi) * 0.5f), normal, new Vector2(0.5f + Mathf.Cos(phi) * 0.5f, 0.5f + Mathf.Sin(phi) * 0.5f));
                }
                for (int x = 0; x < lon; x++) b.Tri(centre, first + x, first + x + 1, normal);
            }
        }
    }
}
