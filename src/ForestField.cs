using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    // Shared arena course: one definition everywhere, so the play volume and the
    // rendered arena always agree.
    public static class ForestField
    {
        // The course is not square; the horizontal half-extents are held separately.
        public static readonly float HalfWidth = 43.717503f; // 29.145 × 1.5
        public static readonly float HalfLength = 54.592503f; // 36.395 × 1.5
        // Play-plane height: the court ceiling scaled by Scale, never below 18u.
        public const float Scale = 1.45f;
        /// <summary>
        /// Worked example: a ceiling of 20 gives 29, while a ceiling of 10 gives 14.5, which is
        /// raised to 18.
        /// </summary>
        public static float Height(float courtCeiling) { return Mathf.Max(18f, courtCeiling * ForestField.Scale); }
        // Render ceiling: the play height, raised where needed so the visible top clears the
        // goal hole (diameter 2·goalRadius) with margin. `Height` stays the play plane.
        public static float CourtHeight(float courtCeiling, float goalRadius) { return Mathf.Max(Height(courtCeiling), goalRadius * 2f + 7f + 1f); }
        public static readonly float GoalOffset = 34.800003f;
        public static readonly float SpawnOffset = 23.2f;
        /// <summary>
        /// The course is shifted along z by CentreZ. Every plan measurement subtracts it before
        /// comparing against the half-extents.
        /// </summary>
        public const float CentreZ = 4f;
        public const float CornerRadius = 16f;
        public const float FloorCurve = 5.5f; // floor bend radius
        public const float CeilingCurve = 7f; // ceiling bend radius
        public static ArenaShape Shape(float height) => new ArenaShape(HalfWidth, HalfLength, CentreZ, CornerRadius, FloorCurve, CeilingCurve, height);
        public static Vector3 Goal(int player, float goalRadius) // the end that player defends; `goalRadius` = hole radius; the lift keeps the disc's lower edge clear of the floor plane
        => new Vector3(0f, goalRadius + 0.4f, CentreZ + (player == 0 ? 1f : -1f) * GoalOffset);
        public static Vector3 Centre => new Vector3(0f, 0f, CentreZ); // dead centre of the play plane

        // Signed distance from a local point to the inset rounded rectangle:
        // negative inside, positive outside.
        public static float PlanDistance(Vector3 local, float inset)
        {
            // The fillet radius shrinks with the inset but is held at 0.01 or more. An inset past
            // CornerRadius still yields a valid distance, with near-square corners.
            float c = Mathf.Max(0.01f, CornerRadius - inset);
            float kx = Mathf.Abs(local.x) - (HalfWidth - inset) + c;
            float kz = Mathf.Abs(local.z - CentreZ) - (HalfLength - inset) + c;
            // At Centre with inset 0, kx = −27.7175 and kz = −38.5925, so this returns −43.7175.
            // That is the distance to the nearer side wall.
            return new Vector2(Mathf.Max(kx, 0f), Mathf.Max(kz, 0f)).magnitude
                 + Mathf.Min(Mathf.Max(kx, kz), 0f) - c;
        }
        public static float WallClearance(Vector3 local, float height)
        {
            float clearance = -PlanDistance(local, 0f);
            float y = local.y, bend = FloorCurve;

            float ceilingBend = CeilingCurve;
            float capY = height - ceilingBend;
            // The ceiling fillet is tested before the floor, so it wins when both could apply. At
            // the wall (clearance 0) with y = height, this gives 7 − √(7² + 7²) ≈ −2.9, which is
            // outside.
            if (y > capY && clearance < ceilingBend)
            return ceilingBend - new Vector2(ceilingBend - clearance, y - capY).magnitude;
            float horizontal = y > capY ? Mathf.Min(clearance, height - y) : clearance;
            if (y >= bend) return Mathf.Min(horizontal, height - y);
            return Mathf.Min(clearance < bend ? bend - new Vector2(bend - clearance, bend - y).magnitude
                                                : new Vector2(clearance - bend, y).magnitude, height - y);
        }

        public static float SurfaceClearance(Vector3 local, float height)
        {
            // Wall clearance, limited by the height above the floor plane.
            return Mathf.Min(WallClearance(local, height), local.y);
        }

        public static Vector3 SurfaceNormal(Vector3 local, float height)
        {
            const float h = 0.01f;
            var n = new Vector3(
                SurfaceClearance(local + Vector3.right * h, height) - SurfaceClearance(local - Vector3.right * h, height),
                SurfaceClearance(local + Vector3.up    * h, height) - SurfaceClearance(local - Vector3.up    * h, height),
                SurfaceClearance(local + Vector3.forward * h, height) - SurfaceClearance(local - Vector3.forward * h, height));
            // The gradient points toward increasing clearance, so this normal faces into the
            // arena. Where the central difference cancels, it falls back to up.
            return n.sqrMagnitude > 1e-10f ? n.normalized : Vector3.up;
        }

        // Wall normal from the wall clearance gradient; where that degenerates it points
        // towards the middle of the arena volume.
        public static Vector3 WallNormal(Vector3 local, float height)
        {
            const float h = 0.01f;
            var n = new Vector3(
                WallClearance(local + Vector3.right * h, height) - WallClearance(local - Vector3.right * h, height),
                WallClearance(local + Vector3.up * h, height) - WallClearance(local - Vector3.up * h, height),
                WallClearance(local + Vector3.forward * h, height) - WallClearance(local - Vector3.forward * h, height));
            return n.sqrMagnitude > 1e-10f ? n.normalized : (new Vector3(0f, height / 2f, CentreZ) - local).normalized;
        }

        public static Vector3 Contain(Vector3 local, float margin, float height)
        {
            // Clamp the height between floor and ceiling bend, then push inside the inset
            // rounded rectangle. `margin` keeps the craft inbounds.
            float inset = FloorCurve + margin;
            // The upper bound leaves the ceiling bend and `margin` clear. The inset below adds
            // FloorCurve, so the point also stays off the floor bend.
            local.y = Mathf.Clamp(local.y, margin, height - CeilingCurve - margin);
            float clearance = PlanDistance(local, inset);
            if (clearance <= 0f) return local; // already contained
            // Step inward across the boundary, re-measuring until contained.
            var seg = new Vector3(-local.x, 0f, CentreZ - local.z);
            for (int k = 0; k < 24 && clearance > 0f; k++)
            {
                // Each step moves by the measured distance plus 0.01 toward the centre axis. There
                // are at most 24 steps, and the result is returned unchecked after the loop.
                local += seg.normalized * (clearance + 0.01f);
                clearance = PlanDistance(local, inset);
            }
            return local;
        }

        static List<(Vector2 point, Vector2 normal)> Outline_SilhouetteAt(int cornerSegments, float segmentLength)
        {
            var silhouette = new List<(Vector2, Vector2)>();
            float c = CornerRadius, innerX = HalfWidth - c, innerZ = HalfLength - c;
            // Corner centres of the rounded rectangle; each fillet is a circular quarter arc.
            Vector2[] C = { new Vector2(innerX, innerZ), new Vector2(-innerX, innerZ), new Vector2(-innerX, -innerZ), new Vector2(innerX, -innerZ) };
            for (int s = 0; s < 4; s++)
            {
                float start = s * 90f;
                // Each corner takes angles from `start` up to, but not including, start + 90°. The
                // straight run that follows supplies that end point, so no point is duplicated.
                for (int i = 0; i < cornerSegments; i++)
                {
                    float angle = (start + 90f * i / cornerSegments) * Mathf.Deg2Rad;
                    var n = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    silhouette.Add((C[s] + n * c, n));
                }
                float end = (start + 90f) * Mathf.Deg2Rad;
                var ne = new Vector2(Mathf.Cos(end), Mathf.Sin(end));
                Vector2 a = C[s] + ne * c, b = C[((s + 1) % 4)] + ne * c;
                // There is always at least one step. At the default 12 segments, the long sides
                // take 10 steps (55.435 / 6) and the short sides 13 (77.185 / 6), giving 94 points
                // in total.
                int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / segmentLength));
                for (int k = 0; k < steps; k++) silhouette.Add((Vector2.Lerp(a, b, (float)k / steps), ne));
            }
            return silhouette;
        }

        public static List<Vector3> Outline(float inset, float y, int cornerSegments = 12)
        {
            // The rounded-rectangle outline, moved inward along each point's normal by
            // `inset`, at height `y`.
            var silhouette = new List<Vector3>();
            foreach ((Vector2 point, Vector2 normal) in Outline_SilhouetteAt(cornerSegments, 6f))
            {
                // Points are moved against the outward normal. The 2D y becomes z, offset by
                // CentreZ.
                Vector2 local = point - normal * inset;
                silhouette.Add(new Vector3(local.x, y, CentreZ + local.y));
            }
            return silhouette;
        }
        public static readonly Vector2[] BodySilhouette = new Vector2[] // half-length 2.3
        {
            new Vector2(0.05f, 0.52f), new Vector2(0.20f, 0.57f), new Vector2(0.35f, 0.60f), new Vector2(0.50f, 0.70f),
            new Vector2(0.70f, 0.68f), new Vector2(0.90f, 0.50f), new Vector2(1.05f, 0.43f), new Vector2(1.20f, 0.34f),
            new Vector2(1.40f, 0.68f), new Vector2(1.60f, 0.34f), new Vector2(1.80f, 0.30f), new Vector2(1.95f, 0.41f),
            new Vector2(2.10f, 0.36f), new Vector2(2.24f, 0.24f), new Vector2(2.30f, 0f),
        };

        // Placement spots on the floor plane; `wall` marks the spots along the side walls.
        public static IEnumerable<(Vector3 point, bool wall)> Wells(bool legacy = true)
        {
            // The legacy set is the default; when it is used, nothing below runs. It yields 18
            // spots, while the other set yields 31.
            if (legacy) { foreach (var w in LegacyWells()) yield return w; yield break; }
            float inset = HalfWidth - 12f, depth = HalfLength - 12f;
            foreach (float x in new[] { -1f, 1f })
            {
                foreach (float z in new[] { -1f, 1f }) yield return (new Vector3(x * inset, 0f, CentreZ + z * depth), true);
                yield return (new Vector3(x * (HalfWidth - 9f), 0f, CentreZ), true);
            }
            foreach (float x in new[] { -12f, 12f })
            for (int i = -3; i <= 3; i++) yield return (new Vector3(x, 0f, CentreZ + i * 12), false);
            for (int i = -3; i <= 3; i++) yield return (new Vector3(0f, 0f, CentreZ + i * 14), false);
            foreach (float x in new[] { -1f, 1f })
            foreach (float z in new[] { -1f, 1f }) yield return (new Vector3(x * 24f, 0f, CentreZ + z * 30f), false);
        }

        static IEnumerable<(Vector3 point, bool wall)> LegacyWells()
        {
            float inset = HalfWidth - 12f, depth = HalfLength - 12f;
            foreach (float x in new[] { -1f, 1f })
            {
                foreach (float z in new[] { -1f, 1f }) yield return (new Vector3(x * inset, 0f, CentreZ + z * depth), true);
                yield return (new Vector3(x * (HalfWidth - 9f), 0f, CentreZ), true);
            }
            foreach (float x in new[] { -1f, 1f })
            {
                yield return (new Vector3(x * 17.4f, 0f, CentreZ), false);
                foreach (float z in new[] { -1f, 1f })
                {
                    yield return (new Vector3(x * 8.7f, 0f, CentreZ + z * 17.4f), false);
                    yield return (new Vector3(x * 24f, 0f, CentreZ + z * 30f), false);
                }
            }
            // These spots sit at z = 47.5 and z = −39.5, behind both goals.
            foreach (float z in new[] { -1f, 1f }) yield return (new Vector3(0f, 0f, CentreZ + z * 43.5f), false);
        }
    }
}
