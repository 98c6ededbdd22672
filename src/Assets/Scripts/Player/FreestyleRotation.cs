using UnityEngine;

namespace Torrinex
{
    // The shared freestyle rotation model. Rates are local degrees per second:
    // pitch, yaw, then roll. The rate limiter lags only angular velocity; it
    // cannot turn an airspeed vector by itself and must not create speed.
    public static class FreestyleRotation
    {
        public const float DefaultRate = 315f;

        /// <summary>
        /// Returns a horizontal unit heading that is never zero.
        /// </summary>
        public static Vector3 Heading(Quaternion body, Vector3 previous)
        {
            var forward = body * Vector3.forward;
            var up = body * Vector3.up;
            // A riser never becomes a zero-sized command even on the exact
            // singularity.
            var heading = Vector3.ProjectOnPlane(forward, Vector3.up);
            if (heading.sqrMagnitude < 0.15f * 0.15f)
                heading = Vector3.ProjectOnPlane(up, Vector3.up) * (forward.y < 0f ? 1f : -1f);
            if (heading.sqrMagnitude < 0.0001f)
                heading = Vector3.ProjectOnPlane(previous, Vector3.up);
            return heading.sqrMagnitude >= 0.000001f ? heading.normalized : Vector3.forward;
        }

        // Stepping the integrator at a fixed fidelity makes the result
        // independent of whether this object is rendered at 30 or 120 Hz.
        public static Quaternion Step(Quaternion body, ref Vector3 velocity, Vector2 stick, float rollLeft,
            Vector3 rates, float dt)
        {
            // A non-positive dt leaves both the body and the velocity untouched.
            if (dt <= 0f) return body;
            stick.x = Mathf.Clamp(stick.x, -1f, 1f);
            stick.y = Mathf.Clamp(stick.y, -1f, 1f);
            rollLeft = Mathf.Clamp(rollLeft, -1f, 1f);

            // Reordered from pitch, yaw, roll into the local pitch, roll, yaw layout. A negative
            // rate becomes 0, which locks that axis.
            var limit = new Vector3(Mathf.Max(0f, rates.x), Mathf.Max(0f, rates.z), Mathf.Max(0f, rates.y)) *
                        Mathf.Deg2Rad;
            var input = limit / (DefaultRate * Mathf.Deg2Rad);
            // Local axes are pitch=x, roll=y, yaw=z.
            var target = Vector3.Scale(new Vector3(12.15f * stick.y, 36.08f * rollLeft, -8.92f * stick.x), input);
            // Damping fades as the stick deflects. At full pitch stick, pitch damping is 0, so the
            // rate climbs until the limit clamp stops it.
            var authority = new Vector3(
                2.8f * (1f - Mathf.Abs(stick.y)), 4.47f, 1.89f * (1f - Mathf.Abs(stick.x)));
            // Substeps are never longer than 1/120 s: dt 1/30 runs 4 steps and dt 1/50 runs 3.
            int steps = Mathf.Max(1, Mathf.CeilToInt(dt * 120f));
            float h = dt / steps;
            for (int i = 0; i < steps; i++)
            {
                var local = Quaternion.Inverse(body) * velocity;
                var solved = local + (target - Vector3.Scale(authority, local)) * h;
                // Clamping the per-axis ratios to unit length keeps the combined rate inside the
                // limit ellipsoid. Zero limits are guarded against division.
                solved = Vector3.Scale(Vector3.ClampMagnitude(new Vector3(
                    limit.x > 0f ? solved.x / limit.x : 0f,
                    limit.y > 0f ? solved.y / limit.y : 0f,
                    limit.z > 0f ? solved.z / limit.z : 0f), 1f), limit);
                var after = body * solved;
                // The start and end rates are averaged (trapezoidal), so the rotation does not
                // lead the rate.
                var rotation = (velocity + after) * 0.5f;
                // Locked axes are cleared again in the body frame, so averaging cannot leak turn
                // into them.
                if (limit.x == 0f || limit.y == 0f || limit.z == 0f)
                {
                    var local2 = Quaternion.Inverse(body) * rotation;
                    if (limit.x == 0f) local2.x = 0f;
                    if (limit.y == 0f) local2.y = 0f;
                    if (limit.z == 0f) local2.z = 0f;
                    rotation = body * local2;
                }
                float radians = rotation.magnitude;
                if (radians > 0.000001f)
                    body = (Quaternion.AngleAxis(radians * h * Mathf.Rad2Deg, rotation / radians) * body)
                        .normalized;
                velocity = after;
            }
            return body;
        }

        // Rotating a local transform about its resting pivot must not create
        // airspeed. This is the transform integration formula's constant term.
        public static Vector3 PivotOffset(Quaternion rotation, Vector3 scale, Vector3 pivot)
        {
            // Chosen so that rotation * (scale * pivot) + offset = pivot. Identity rotation with
            // unit scale gives zero.
            return pivot - rotation * Vector3.Scale(scale, pivot);
        }
    }
}
