/*
 * Builds meshes and GameObjects in code: Unity primitives, a tapered prism, tubes lofted through
 * ring centers, a flat ring, a torus and a beveled block, plus empty sockets and recursive layer
 * setting. Each mesh built here is handed to a GeneratedMeshCleanup component on the object that
 * shows it, and MeshObject is the shared last step for Loft, SoftLoft, RingMesh and Torus.
 * CloneGeneratedVisual copies such an object so that the copy does not share those meshes with its
 * source.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
	public static class ShapeKit
	{
		public const string NeckTag = "NeckTag";
		/// <summary>
		/// Instantiates the source, then gives it its own copy of each distinct mesh held by a
		/// GeneratedMeshCleanup. The first component holding a mesh keeps the copy; later ones
		/// holding the same mesh are set to null, so only one component refers to each copy. A
		/// MeshFilter whose mesh no such component tracked keeps sharing the source's mesh.
		/// </summary>
		public static GameObject CloneGeneratedVisual(GameObject source, Transform parent)
		{
			var root = Object.Instantiate(source, parent, false);
			// Maps each source mesh to its copy, so a mesh used by several children is copied only
			// once.
			var meshes = new Dictionary<Mesh, Mesh>();
			foreach (var cleanup in root.GetComponentsInChildren<GeneratedMeshCleanup>(true))
			{
				var mesh = cleanup.mesh;
				if (mesh == null) continue;
				if (!meshes.TryGetValue(mesh, out var copy))
				{
					copy = Object.Instantiate(mesh);
					meshes.Add(mesh, copy);
					cleanup.mesh = copy;
				}
				else cleanup.mesh = null;
			}
			// Points every MeshFilter that still shows a source mesh at that mesh's copy,
			// including filters on inactive children.
			foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
				if (filter.sharedMesh != null && meshes.TryGetValue(filter.sharedMesh, out var copy)) filter.sharedMesh = copy;
			return root;
		}

		/// <summary>
		/// Unlike Primitive, this keeps the collider unless solid is false.
		/// </summary>
		public static GameObject Box(string name, Transform parent, Vector3 position, Vector3 scale, Material material, bool solid = true)
		{
			return Primitive(name, PrimitiveType.Cube, parent, position, scale, material, solid);
		}

		public static GameObject Primitive(string name, PrimitiveType type, Transform parent, Vector3 position, Vector3 scale, Material material, bool solid = false)
		{
			var obj = GameObject.CreatePrimitive(type);
			obj.name = name;
			obj.transform.SetParent(parent, false);
			obj.transform.localPosition = position;
			obj.transform.localScale = scale;
			obj.GetComponent<Renderer>().sharedMaterial = material;
			// The collider is disabled first because Destroy in play mode only takes effect at the
			// end of the frame. Edit mode needs DestroyImmediate.
			if (!solid)
			{
				var col = obj.GetComponent<Collider>();
				col.enabled = false;
				if (Application.isPlaying) Object.Destroy(col);
				else Object.DestroyImmediate(col);
			}
			return obj;
		}

		/// <summary>
		/// Builds each wedge from four triangles: two side triangles, a bottom fan triangle from
		/// the origin and a top fan triangle from (0, height, 0). No vertex is shared, so every
		/// face is shaded flat. With sides = 7 that gives 28 triangles and 84 vertices.
		/// </summary>
		public static GameObject Frustum(string name, Transform parent, Vector3 position, float bottom, float top, float height, Material material, int sides = 7)
		{
			var vertices = new List<Vector3>();
			var triangles = new List<int>();
			void Triangle(Vector3 a, Vector3 b, Vector3 c)
			{
				int i = vertices.Count;
				vertices.Add(a); vertices.Add(b); vertices.Add(c);
				triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 2);
			}
			for (int k = 0; k < sides; k++)
			{
				// u and v are the wedge's edge angles; with sides = 4 and k = 1 they are 90° and
				// 180°.
				float u = k * Mathf.PI * 2 / sides;
				float v = (k + 1) * Mathf.PI * 2 / sides;
				var b0 = new Vector3(Mathf.Cos(u) * bottom, 0, Mathf.Sin(u) * bottom);
				var b1 = new Vector3(Mathf.Cos(v) * bottom, 0, Mathf.Sin(v) * bottom);
				var t0 = new Vector3(Mathf.Cos(u) * top, height, Mathf.Sin(u) * top);
				var t1 = new Vector3(Mathf.Cos(v) * top, height, Mathf.Sin(v) * top);
				Triangle(b0, t0, b1);
				Triangle(b1, t0, t1);
				Triangle(Vector3.zero, b0, b1);
				Triangle(Vector3.up * height, t1, t0);
			}
			var mesh = new Mesh { name = name + " mesh" };
			mesh.SetVertices(vertices);
			mesh.SetTriangles(triangles, 0);
			mesh.RecalculateNormals();
			mesh.RecalculateBounds();
			var obj = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
			obj.transform.SetParent(parent, false);
			obj.transform.localPosition = position;
			obj.GetComponent<MeshFilter>().sharedMesh = mesh;
			obj.AddComponent<GeneratedMeshCleanup>().mesh = mesh;
			obj.GetComponent<MeshRenderer>().sharedMaterial = material;
			return obj;
		}

		public static Transform Socket(string name, Transform parent, Vector3 position)
		{
			var socket = new GameObject(name).transform;
			socket.SetParent(parent, false);
			socket.localPosition = position;
			return socket;
		}

		/// <summary>
		/// centers and radii are read at the same index and must be the same length. Each ring lies
		/// flat in XZ around its center. Bands between rings and the two end caps use separate
		/// vertices per triangle, so the tube looks faceted.
		/// </summary>
		public static GameObject Loft(string name, Transform parent, Vector3 position,
			Vector3[] centers, float[] radii, Material material, int sides = 8)
		{
			var vertices = new List<Vector3>();
			var triangles = new List<int>();
			void Face(Vector3 a, Vector3 b, Vector3 c)
			{
				int i = vertices.Count;
				vertices.Add(a); vertices.Add(b); vertices.Add(c);
				triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 2);
			}
			Vector3 Point(int ring, int side)
			{
				// The half-step offset puts corners between the axes: with sides = 4 they fall at
				// 45°, 135°, 225° and 315°, so the flat faces face the axes.
				float angle = (side + 0.5f) * Mathf.PI * 2 / sides;
				return centers[ring] + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * radii[ring];
			}
			for (int i = 0; i < centers.Length - 1; i++)
				for (int side = 0; side < sides; side++)
				{
					var a = Point(i, side);
					var b = Point(i, side + 1);
					var c = Point(i + 1, side);
					var d = Point(i + 1, side + 1);
					Face(a, c, b);
					Face(b, c, d);
				}
			for (int side = 0; side < sides; side++)
			{
				Face(centers[0], Point(0, side), Point(0, side + 1));
				int last = centers.Length - 1;
				Face(centers[last], Point(last, side + 1), Point(last, side));
			}
			return MeshObject(name, parent, position, vertices, triangles, material);
		}

		/// <summary>
		/// Every mesh is built as a single submesh, and triangle indices must point into vertices.
		/// </summary>
		public static GameObject MeshObject(string name, Transform parent, Vector3 position,
			List<Vector3> vertices, List<int> triangles, Material material)
		{
			var mesh = new Mesh { name = name };
			mesh.SetVertices(vertices);
			mesh.SetTriangles(triangles, 0);
			mesh.RecalculateNormals();
			mesh.RecalculateBounds();
			var obj = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
			obj.transform.SetParent(parent, false);
			obj.transform.localPosition = position;
			obj.GetComponent<MeshFilter>().sharedMesh = mesh;
			obj.GetComponent<MeshRenderer>().sharedMaterial = material;
			// The generated mesh is handed to GeneratedMeshCleanup along with the object.
			obj.AddComponent<GeneratedMeshCleanup>().mesh = mesh;
			return obj;
		}

		/// <summary>
		/// Ring points are shared by neighbouring triangles, so RecalculateNormals shades the tube
		/// smoothly. folds scales a seven-lobe sine ripple in each radius: folds = 0.1 makes it
		/// vary by ±10%.
		/// </summary>
		public static GameObject SoftLoft(string name, Transform parent, Vector3 position, Vector3[] centers,
			float[] radii, Material material, int sides = 40, float folds = 0f)
		{
			var vertices = new List<Vector3>();
			var triangles = new List<int>();
			for (int ring = 0; ring < centers.Length; ring++)
				for (int side = 0; side < sides; side++)
				{
					float angle = side * Mathf.PI * 2 / sides;
					float radius = radii[ring] * (1f + Mathf.Sin(angle * 7f + .3f) * folds);
					vertices.Add(centers[ring] + new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius));
				}
			for (int ring = 0; ring < centers.Length - 1; ring++)
				for (int side = 0; side < sides; side++)
				{
					// Vertex index is ring * sides + side; the modulo joins the last side back to
					// side 0. With sides = 40, ring 2 side 5 is index 85.
					int a = ring * sides + side, b = ring * sides + ((side + 1) % sides), c = a + sides, d = b + sides;
					triangles.AddRange(new[] { a, c, b, b, c, d });
				}
			// The two cap centers are added after all ring vertices, so ring indices stay
			// unchanged.
			int bottom = vertices.Count; vertices.Add(centers[0]);
			int top = vertices.Count; vertices.Add(centers[centers.Length - 1]);
			for (int side = 0; side < sides; side++)
			{
				triangles.AddRange(new[] { bottom, side, (side + 1) % sides, top, (centers.Length - 1) * sides + ((side + 1) % sides), (centers.Length - 1) * sides + side });
			}
			return MeshObject(name, parent, position, vertices, triangles, material);
		}

		/// <summary>
		/// Builds a flat band in the XY plane from radius - width / 2 to radius + width / 2. With
		/// radius 1 and width 0.2 it spans 0.9 to 1.1. It has sides + 1 vertex pairs, and the last
		/// pair repeats the first angle, so no index wraps.
		/// </summary>
		public static GameObject RingMesh(string name, Transform parent, Vector3 position, float radius, float width, Material material, int sides = 64)
		{
			var vertices = new List<Vector3>();
			var triangles = new List<int>();
			for (int side = 0; side <= sides; side++)
			{
				float angle = side * Mathf.PI * 2 / sides;
				var direction = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0);
				vertices.Add(direction * (radius - width / 2)); vertices.Add(direction * (radius + width / 2));
			}
			// Pair side sits at i and i + 1. Two triangles join it to the next pair at i + 2 and i
			// + 3.
			for (int side = 0; side < sides; side++) { int i = side * 2; triangles.AddRange(new[] { i, i + 1, i + 2, i + 1, i + 3, i + 2 }); }
			return MeshObject(name, parent, position, vertices, triangles, material);
		}

		/// <summary>
		/// The main ring lies in XY and the tube swells along z. Vertex index is u * minor + v, and
		/// both directions wrap with a modulo. The defaults give 72 × 12 = 864 vertices.
		/// </summary>
		public static GameObject Torus(string name, Transform parent, Vector3 position, float radius, float tube, Material material, int major = 72, int minor = 12)
		{
			var vertices = new List<Vector3>();
			var triangles = new List<int>();
			for (int u = 0; u < major; u++)
				for (int v = 0; v < minor; v++)
				{
					float a = u * Mathf.PI * 2 / major, b = v * Mathf.PI * 2 / minor;
					float ring = radius + Mathf.Cos(b) * tube;
					vertices.Add(new Vector3(Mathf.Cos(a) * ring, Mathf.Sin(a) * ring, Mathf.Sin(b) * tube));
					int current = u * minor + v, nextU = ((u + 1) % major) * minor + v, nextV = u * minor + ((v + 1) % minor), diagonal = ((u + 1) % major) * minor + ((v + 1) % minor);
					triangles.AddRange(new[] { current, nextU, nextV, nextV, nextU, diagonal });
				}
			return MeshObject(name, parent, position, vertices, triangles, material);
		}

		/// <summary>
		/// Replaces the box's MeshFilter mesh with an eight-sided shape inside the unit cube, which
		/// suits a Box whose size comes from its transform scale. Any collider on the box keeps its
		/// own shape.
		/// </summary>
		public static void BevelPlatform(GameObject box)
		{
			Vector3[] Ring(float size, float y) => new[]
			{
				new Vector3(-size + .035f, y, -size), new Vector3(size - .035f, y, -size),
				new Vector3(size, y, -size + .035f), new Vector3(size, y, size - .035f),
				new Vector3(size - .035f, y, size), new Vector3(-size + .035f, y, size),
				new Vector3(-size, y, size - .035f), new Vector3(-size, y, -size + .035f)
			};
			var vertices = new List<Vector3>();
			var triangles = new List<int>();
			void Face(Vector3 a, Vector3 b, Vector3 c) { int i = vertices.Count; vertices.Add(a); vertices.Add(b); vertices.Add(c); triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 2); }
			// The top ring (half size .48) sits at y .5, the widest ring (.5) at y .26 and the
			// bottom ring (.47) at y -.5. Each ring cuts its corners by .035.
			var top = Ring(.48f, .5f); var mid = Ring(.5f, .26f); var bottom = Ring(.47f, -.5f);
			for (int i = 0; i < 8; i++)
			{
				int n = (i + 1) % 8;
				// The caps fan out from the top and bottom centers, wound in opposite directions
				// so each faces outward.
				Face(Vector3.up * .5f, top[n], top[i]); Face(Vector3.down * .5f, bottom[i], bottom[n]);
				Face(top[i], top[n], mid[i]); Face(top[n], mid[n], mid[i]);
				Face(mid[i], mid[n], bottom[i]); Face(mid[n], bottom[n], bottom[i]);
			}
			var mesh = new Mesh { name = "Beveled platform" };
			mesh.SetVertices(vertices);
			mesh.SetTriangles(triangles, 0);
			mesh.RecalculateNormals();
			mesh.RecalculateBounds();
			box.GetComponent<MeshFilter>().sharedMesh = mesh;
			box.AddComponent<GeneratedMeshCleanup>().mesh = mesh;
		}

		// Moves an object and all of its children onto one layer.
		public static void Layer(GameObject root, int layer)
		{
			// Recurses once per level of the hierarchy; enumerating the transform also reaches
			// inactive children.
			root.layer = layer;
			foreach (Transform child in root.transform) Layer(child.gameObject, layer);
		}
	}
}
