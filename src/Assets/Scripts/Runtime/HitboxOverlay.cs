/*
 * Draws debug outlines of a Courtyard's wizards, Ember and duel goals on top of the rendered
 * image, hooked into the render pipeline's end-of-camera event while the component is enabled.
 * Each callback checks the preference toggle and the camera type, lazily builds one shared line
 * material, loads the camera's matrices and opens a single GL.LINES batch. DrawWorld walks the
 * world state and feeds shapes through small primitives, which all end in Line emitting vertex
 * pairs inside that open batch. Collider picks the primitive that matches each collider's type.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Torrinex
{
    // Draws the collision shapes and ranges used by the simulation as GL lines after each game camera
    // has rendered, leaving simulation and motion unchanged.
    [DefaultExecutionOrder(900)]
    public sealed class HitboxOverlay : MonoBehaviour
    {
        static readonly Color Body = new Color(0.2f, 0.9f, 1f, .9f);
        static readonly Color Reach = new Color(1f, .85f, .2f, .75f);
        static readonly Color Hand = new Color(1f, 1f, 1f, .9f);
        static readonly Color EmberOk = new Color(1f, 1f, 1f, .95f);
        static readonly Color EmberFast = new Color(1f, .25f, .2f, .95f);
        static readonly Color Safe = new Color(1f, .3f, .25f, .8f);
        static readonly Color Exposed = new Color(.3f, 1f, .4f, .9f);
        static readonly Color Ring = new Color(1f, .8f, .3f, .95f);
        static readonly Color HoopCollider = new Color(1f, .35f, 1f, .8f);
        /// <summary>
        /// The material is static, so it is created once and shared by every overlay instance.
        /// </summary>
        public Courtyard world; static Material material;
        /// <summary>
        /// Subscribing here and unsubscribing in OnDisable keeps the static pipeline event from
        /// calling a disabled or destroyed component.
        /// </summary>
        void OnEnable() => RenderPipelineManager.endCameraRendering += Draw;
        void OnDisable() => RenderPipelineManager.endCameraRendering -= Draw;
        static Material Lines()
        {
            if (material != null) return material;
            // Shaders are tried in order and the first one found is used.
            var sh = Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (sh == null) { Debug.LogError("Syrinor: hitbox overlay shader is unavailable."); return null; }
            // HideAndDontSave keeps the material out of the hierarchy and out of saved scenes.
            material = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            // Each property is set only if the chosen shader exposes it. ZTest Always lets lines
            // show through geometry, so hidden colliders stay visible.
            if (material.HasProperty("_ZTest")) material.SetInt("_ZTest", (int)CompareFunction.Always);
            if (material.HasProperty("_Cull")) material.SetInt("_Cull", (int)CullMode.Off);
            if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 0);
            return material;
        }
        void Draw(ScriptableRenderContext context, Camera camera)
        {
            // Scene-view, preview and render-texture cameras are skipped, so the overlay appears
            // only on on-screen game cameras.
            if (!HitboxPreference.Enabled || world == null || camera.cameraType != CameraType.Game
                || camera.targetTexture != null) return;
            var mat = Lines(); if (mat == null) return;
            GL.PushMatrix();
            // GL otherwise draws with identity matrices. Loading the camera's projection and view
            // puts world-space vertices in their correct on-screen places.
            GL.LoadProjectionMatrix(camera.projectionMatrix); GL.modelview = camera.worldToCameraMatrix;
            mat.SetPass(0); GL.Begin(GL.LINES);
            // The exception is caught so GL.End and PopMatrix still run and the GL state is not
            // left open.
            try { DrawWorld(); } catch (System.Exception e) { Debug.LogException(e); }
            GL.End(); GL.PopMatrix();
        }
        void DrawWorld()
        {
            var tuning = world.tuning; var ember = world.Ember;
            if (world.Wizards != null)
                foreach (var p in world.Wizards)
                {
                    // Null and inactive wizards are skipped.
                    if (p == null || !p.isActiveAndEnabled) continue;
                    // The wizard's own colliders, drawn as their actual shapes.
                    var myCols = p.GetComponentsInChildren<Collider>();
                    foreach (var c in myCols) Collider(c, Body);
                    var pos = p.transform.position; var anchor = p.ForceAnchor;
                    // Loose-catch range: a cylinder of the catch radius up to the touch height.
                    if (tuning.duelLooseCatchRange > 0f)
                    {
                        float r = tuning.duelLooseCatchRange, touchH = tuning.duelTouchHeight;
                        Circle(pos, Vector3.up, r, Reach); Circle(pos + Vector3.up * touchH, Vector3.up, r, Reach);
                        for (int k = 0; k < 4; k++)
                        {
                            // Four posts at 0, 90, 180 and 270 degrees around Y. With r = 2 the
                            // offsets are (0,0,2), (2,0,0), (0,0,-2) and (-2,0,0).
                            var q = Quaternion.Euler(0f, k * 90f, 0f) * Vector3.forward * r;
                            Line(pos + q, pos + q + Vector3.up * touchH, Reach);
                        }
                    }
                    // Marks ForceAnchor with arms 0.25 long on each side along every world axis.
                    Cross(anchor, .25f, Hand);
                    // Ember protection radius, shown only for the current owner.
                    if (ember != null && ember.Owner == p && tuning.duelStealByTouch && tuning.duelProtectRadius > 0f)
                        Sphere(anchor, tuning.duelProtectRadius, ember.Exposed ? Exposed : Safe);
                }
            // Ember colliders.
            if (ember != null && ember.Body != null)
            {
                // Red while a loose Ember moves faster than the catch speed limit.
                var emberColor = tuning.duelCatchMaxSpeed > 0f && ember.Owner == null && ember.Speed > tuning.duelCatchMaxSpeed ? EmberFast : EmberOk;
                bool any = false;
                foreach (var c in ember.Body.GetComponentsInChildren<Collider>()) { Collider(c, emberColor); any = true; }
                // With no colliders found, a 0.5-radius sphere at the Body's position stands in
                // for the Ember.
                if (!any) Sphere(ember.Body.position, .5f, emberColor);
            }
            var t = world.Trials;
            if (t != null && t.Duel)
                for (int side = 0; side < 2; side++)
                {
                    // Each of the two sides gets a ring in its goal plane.
                    var g = t.DuelGoal(side);
                    var goal = t.DuelGoalNormal(side);
                    // The 2-unit line along the normal shows which way the goal faces.
                    Circle(g, goal, t.DuelGoalRadius, Ring, 40); Line(g, g + goal * 2f, Ring);
                    var frame = t.DuelGoalFrame(side);
                    if (frame != null)
                        foreach (var c in frame.GetComponentsInChildren<Collider>()) Collider(c, HoopCollider);
                }
        }
        // ---- primitives ----
        static void Line(Vector3 a, Vector3 b, Color c) { GL.Color(c); GL.Vertex(a); GL.Vertex(b); }
        static void Cross(Vector3 p, float s, Color c)
        {
            Line(p - Vector3.right * s, p + Vector3.right * s, c);
            Line(p - Vector3.up * s, p + Vector3.up * s, c);
            Line(p - Vector3.forward * s, p + Vector3.forward * s, c);
        }
        static void Circle(Vector3 center, Vector3 normal, float radius, Color c, int segments = 40)
        {
            // A zero or negative radius draws nothing.
            if (radius <= 0f) return;
            // A near-zero normal falls back to world up.
            normal = normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.up;
            // The cross product uses up unless the normal is nearly vertical (|y| ≥ 0.9), which
            // avoids a near-zero result. a and b then span the circle's plane.
            var a = Vector3.Cross(normal, Mathf.Abs(normal.y) < .9f ? Vector3.up : Vector3.right).normalized;
            var b = Vector3.Cross(normal, a);
            var prev = center + a * radius;
            for (int i = 1; i <= segments; i++)
            {
                // i runs up to segments, so the last point lands at 2π and closes the loop. At 40
                // segments each step is 9 degrees.
                float th = i * Mathf.PI * 2f / segments;
                var cur = center + (a * Mathf.Cos(th) + b * Mathf.Sin(th)) * radius;
                Line(prev, cur, c); prev = cur;
            }
        }
        static void Sphere(Vector3 center, float radius, Color c)
        {
            // Three great circles, one on each world axis plane.
            Circle(center, Vector3.up, radius, c); Circle(center, Vector3.right, radius, c); Circle(center, Vector3.forward, radius, c);
        }
        static void Capsule(Vector3 a, Vector3 b, float radius, Color c)
        {
            // Coincident endpoints fall back to world up as the axis.
            var d = b - a; var n = d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.up;
            Circle(a, n, radius, c); Circle(b, n, radius, c);
            var u = Vector3.Cross(n, Mathf.Abs(n.y) < .9f ? Vector3.up : Vector3.right).normalized;
            var v = Vector3.Cross(n, u);
            // Four side lines at quarter turns join the two end circles.
            foreach (var s in new[] { u, -u, v, -v })
                Line(a + s * radius, b + s * radius, c);
            // Full spheres at both ends outline the rounded caps.
            Sphere(a, radius, c); Sphere(b, radius, c);
        }
        static void Collider(Collider collider, Color c)
        {
            // lossyScale is taken as absolute per axis, so mirrored (negative) scale does not
            // shrink the shapes.
            if (collider == null || !collider.enabled) return; var tr = collider.transform; var scale = tr.lossyScale;
            switch (collider)
            {
                case CharacterController cc:
                    // Height is clamped to at least the diameter.
                    float r = cc.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
                    float h = Mathf.Max(cc.height * Mathf.Abs(scale.y), 2f * r);
                    var middle = tr.TransformPoint(cc.center);
                    // For h = 2 and r = 0.5, the cap centres sit 0.5 above and below the middle.
                    var up = Vector3.up * (h / 2f - r);
                    Capsule(middle - up, middle + up, r, c);
                    break;
                // The sphere radius is scaled by the largest axis scale.
                case SphereCollider s: Sphere(tr.TransformPoint(s.center), s.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z))), c); break;
                case CapsuleCollider k:
                    // direction 0, 1 and 2 select the local X, Y and Z axes.
                    var axis = k.direction == 0 ? Vector3.right : k.direction == 1 ? Vector3.up : Vector3.forward;
                    float along = Mathf.Abs(k.direction == 0 ? scale.x : k.direction == 1 ? scale.y : scale.z);
                    float rr = k.radius * (k.direction == 0 ? Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z))
                        : k.direction == 1 ? Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z))
                        : Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y)));
                    float hh = Mathf.Max(k.height * along, 2f * rr);
                    // The axis follows the transform's rotation. For height 3, radius 0.5 and unit
                    // scale, u has length 1.
                    var c0 = tr.TransformPoint(k.center); var u = tr.TransformDirection(axis) * (hh / 2f - rr);
                    Capsule(c0 - u, c0 + u, rr, c);
                    break;
                case BoxCollider b:
                    var H = b.size / 2f;
                    // Corner index bits pick the sign per axis: bit 0 for x, bit 1 for y, bit 2
                    // for z. TransformPoint applies rotation and scale exactly.
                    var local = new Vector3[8];
                    for (int i = 0; i < 8; i++)
                        local[i] = tr.TransformPoint(b.center + new Vector3((i & 1) == 0 ? -H.x : H.x, (i & 2) == 0 ? -H.y : H.y, (i & 4) == 0 ? -H.z : H.z));
                    // Index pairs list the 12 edges. The first four pairs differ in x, the next
                    // four in y and the last four in z.
                    var e = new[] { 0, 1, 2, 3, 4, 5, 6, 7, 0, 2, 1, 3, 4, 6, 5, 7, 0, 4, 1, 5, 2, 6, 3, 7 };
                    for (int i = 0; i < e.Length; i += 2) Line(local[e[i]], local[e[i + 1]], c);
                    break;
                default:
                    // Meshes and other collider types have no cheap exact parametric boundary. Draw
                    // their world bounds instead.
                    var bb = collider.bounds; var ex = bb.extents; var p = bb.center;
                    // Bounds are axis-aligned in world space, so a rotated mesh shows a larger
                    // box. The corner and edge scheme matches the box case.
                    var ps = new Vector3[8];
                    for (int i = 0; i < 8; i++)
                        ps[i] = p + new Vector3((i & 1) == 0 ? -ex.x : ex.x, (i & 2) == 0 ? -ex.y : ex.y, (i & 4) == 0 ? -ex.z : ex.z);
                    var bb8 = new[] { 0, 1, 2, 3, 4, 5, 6, 7, 0, 2, 1, 3, 4, 6, 5, 7, 0, 4, 1, 5, 2, 6, 3, 7 };
                    for (int i = 0; i < bb8.Length; i += 2) Line(ps[bb8[i]], ps[bb8[i + 1]], c);
                    break;
            }
        }
    }
}
