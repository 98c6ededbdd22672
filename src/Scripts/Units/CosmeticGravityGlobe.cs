/*
 * Builds a liquid globe at runtime: a lower-hemisphere mesh capped by a flat disc, plus small
 * sphere bubbles, all under one child frame. Initialize creates the frame, mesh and materials
 * once, then poses them through Sample, which levels the frame and loops the bubbles each late
 * update. Created materials and the mesh are tracked so OnDestroy can free them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    public sealed class CosmeticGravityGlobe : MonoBehaviour
    {
        public float radius = 0.16f;
        public Color liquidColor = new Color(0.12f, 0.55f, 0.85f, 0.78f);
        public int bubbleCount = 9;
        public Transform LevelFrame { get; private set; }
        /// <summary>
        /// Degrees between the frame's up axis and world up; reads 180 until Initialize has created
        /// the frame.
        /// </summary>
        public float LevelError => LevelFrame != null ? Vector3.Angle(LevelFrame.up, Vector3.up) : 180f;

        readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        readonly List<Transform> bubbles = new List<Transform>();

        public void Initialize()
        {
            if (LevelFrame != null) return;
            // A leftover frame from an earlier build is removed first, immediately outside play
            // mode, where Destroy cannot be used.
            Transform old = transform.Find("GravityLiquidLevel");
            if (old != null) { if (Application.isPlaying) Destroy(old.gameObject); else DestroyImmediate(old.gameObject); }
            LevelFrame = new GameObject("GravityLiquidLevel").transform;
            LevelFrame.SetParent(transform, false);

            var liquid = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            liquid.SetColor("_BaseColor", liquidColor);
            liquid.SetFloat("_Smoothness", 0.85f);
            owned.Add(liquid);
            Mesh cap = new Mesh { name = "LiquidSurfaceMeniscus" };
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            const int rings = 16, segments = 48;
            for (int ring = 0; ring <= rings; ring++)
            {
                // Latitude runs from 90° to 180°, so the 17 rings cover only the lower hemisphere;
                // each ring repeats its first vertex at segment 48 to close the strip.
                float latitude = 90f * Mathf.Deg2Rad + (ring * Mathf.PI * 0.5f / rings);
                for (int segment = 0; segment <= segments; segment++)
                {
                    float longitude = segment * Mathf.PI * 2f / segments;
                    vertices.Add(new Vector3(Mathf.Cos(longitude) * Mathf.Sin(latitude),
                        Mathf.Cos(latitude), Mathf.Sin(longitude) * Mathf.Sin(latitude)) * radius);
                    if (segment < segments && ring < rings)
                    {
                        int current = ring * (segments + 1) + segment;
                        triangles.AddRange(new[] { current, current + 1, current + segments + 1, current + 1,
                        current + segments + 2, current + segments + 1 });
                    }
                }
            }
            // The centre vertex fans across ring 0, the equator at y = 0, forming the flat liquid
            // surface.
            int centre = vertices.Count;
            vertices.Add(Vector3.zero);
            for (int segment = 0; segment < segments; segment++)
                triangles.AddRange(new[] { centre, segment + 1, segment });
            cap.SetVertices(vertices);
            cap.SetTriangles(triangles, 0);
            cap.RecalculateNormals();
            cap.RecalculateBounds();
            owned.Add(cap);
            var surface = new GameObject("OpticalLiquidMeniscus", typeof(MeshFilter), typeof(MeshRenderer));
            surface.transform.SetParent(LevelFrame, false);
            surface.GetComponent<MeshFilter>().sharedMesh = cap;
            surface.GetComponent<MeshRenderer>().sharedMaterial = liquid;

            var air = new Material(liquid);
            air.SetColor("_BaseColor", new Color(0.65f, 0.9f, 1f));
            owned.Add(air);
            int count = Mathf.Clamp(bubbleCount, 1, 24);
            for (int i = 0; i < count; i++)
            {
                var bubble = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // The collider is removed at once, since Destroy would leave it until the end of
                // the frame.
                DestroyImmediate(bubble.GetComponent<Collider>());
                bubble.name = "TrappedAirBubble";
                bubble.transform.SetParent(LevelFrame, false);
                bubble.GetComponent<MeshRenderer>().sharedMaterial = air;
                bubble.transform.localScale = Vector3.one * radius * 0.08f;
                bubbles.Add(bubble.transform);
            }
            ShapeKit.Layer(LevelFrame.gameObject, 2);
            Sample(0f);
        }

        // Holding the level frame at world identity keeps the liquid upright however the globe turns;
        // the bubbles rise through it on a loop.
        public void Sample(float time)
        {
            // Before the frame exists this builds it instead; Initialize ends with Sample(0), so
            // the bubbles are still placed.
            if (LevelFrame == null) { Initialize(); return; }
            LevelFrame.rotation = Quaternion.identity;
            for (int i = 0; i < bubbles.Count; i++)
            {
                // Each bubble rises from 0.82 to 0.08 of the radius below centre about every 2.2 s
                // (1/0.45), phases offset by 0.137 per index.
                float height = Mathf.Lerp(-radius * 0.82f, -radius * 0.08f,
                    Mathf.Repeat(time * 0.45f + i * 0.137f, 1f));
                // 55% of the cross-section radius keeps bubbles inside: radius 0.16, height -0.08
                // gives sqrt(0.0192) ≈ 0.139, times 0.55 ≈ 0.076.
                float horizontal = Mathf.Sqrt(Mathf.Max(0f, radius * radius - height * height)) * 0.55f;
                float angle = i * 2.399963f; // golden angle: independent, non-lattice cluster
                bubbles[i].localPosition = new Vector3(Mathf.Cos(angle) * horizontal, height,
                    Mathf.Sin(angle) * horizontal);
            }
        }

        void Start() => Initialize();
        /// <summary>
        /// Unscaled time keeps bubbles moving when the time scale is zero.
        /// </summary>
        void LateUpdate() => Sample(Time.unscaledTime);
        void OnDestroy()
        {
            // Assets made with new are not freed with the GameObject.
            foreach (var resource in owned) if (resource != null)
                { if (Application.isPlaying) Destroy(resource); else DestroyImmediate(resource); }
        }
    }
}
