/*
 * Gives stateless steering choices for a bot from relative positions and velocities. GroundMove
 * and the two approach tests work in the horizontal plane. They use the constant-braking stopping
 * distance v²/2a to judge whether there is room to speed up. FlightAim turns a wanted facing into
 * clamped stick and roll inputs, and GoalTrajectory checks whether a falling path passes through
 * the goal.
 */
using UnityEngine;

namespace Torrinex
{
    public static class StakesBotTactics
    {
        public static Vector3 GroundMove(Vector3 delta, Vector3 velocity, float speed, float braking)
        {
            delta.y = velocity.y = 0;
            // stop is the speed from which braking halts 0.35 short of the target. Example:
            // braking 8 and 10.35 units away give sqrt(160), about 12.65, so a speed of 10 stays
            // the cap.
            float stop = Mathf.Sqrt(2 * Mathf.Max(1f, braking) * Mathf.Max(0, delta.magnitude - 0.35f));
            float wanted = Mathf.Min(speed, stop);
            // Goes full throttle along the target direction only when it is more than 3 away, the
            // speed is not capped by braking, and the bot already moves within 60 degrees of it.
            // From standstill the normalized velocity is zero, so the correction below runs.
            if (wanted >= speed - 0.01f && delta.magnitude > 3 && Vector3.Dot(velocity.normalized, delta.normalized) > 0.5f)
                return delta.normalized;
            // Otherwise steers by the gap between wanted and current velocity, scaled down and
            // capped to unit length.
            return Vector3.ClampMagnitude((delta.normalized * wanted - velocity) * 0.4f, 1);
        }

        public static bool BoostApproach(Vector3 delta, Vector3 velocity, Vector3 chest, float minimum, float braking)
        {
            delta.y = velocity.y = chest.y = 0;
            // slide is the distance needed to stop from the current speed.
            float slide = velocity.sqrMagnitude / (2 * Mathf.Max(1f, braking));
            // A boost needs room for one and a half slides plus 3 and a facing within about 32
            // degrees of the target. It also needs near standstill or motion within about 37
            // degrees of the target.
            return delta.magnitude > Mathf.Max(minimum, slide * 1.5f + 3)
                && Vector3.Dot(chest.normalized, delta.normalized) > 0.85f
                && (velocity.magnitude < 1 || Vector3.Dot(velocity.normalized, delta.normalized) > 0.8f);
        }

        public static bool DashApproach(Vector3 delta, Vector3 velocity, Vector3 chest, MagicTuning t, bool contact)
        {
            // A dash needs the target at least 1 away and within about 20 degrees of the facing.
            if (delta.sqrMagnitude < 1 || Vector3.Dot(chest.normalized, delta.normalized) < 0.94f) return false;
            float forward = Mathf.Max(0, Vector3.Dot(velocity, chest));
            // Distance covered during the dash, starting from the current forward speed under the
            // dash acceleration.
            float dash = forward * t.stakesDashDuration + 0.5f * t.stakesDashAcceleration * t.stakesDashDuration * t.stakesDashDuration;
            // For contact, the target must lie inside that reach plus 1.6.
            if (contact) return delta.magnitude <= dash + 1.6f && delta.magnitude >= 1;
            float dashSpeed = Mathf.Max(0, Vector3.Dot(velocity, chest)) + t.stakesDashAcceleration * t.stakesDashDuration;
            float brake = dashSpeed * dashSpeed / (2 * Mathf.Max(1f, t.stakesBrakeAcceleration));
            // Otherwise a dash is allowed only with room to dash, brake from the end speed, and
            // have 4 to spare.
            return delta.magnitude > dash + brake + 4;
        }

        public static void FlightAim(Quaternion body, Vector3 spin, Vector3 chest, Vector3 lift, out Vector2 stick, out float roll)
        {
            // Falls back on bad inputs. With no chest it uses the body forward. If the up vector
            // lies along the chest, it tries the body up and then a cross product with world
            // right.
            chest = chest.sqrMagnitude > 0.001f ? chest.normalized : body * Vector3.forward;
            var up = Vector3.ProjectOnPlane(lift, chest);
            if (up.sqrMagnitude < 0.001f) up = Vector3.ProjectOnPlane(body * Vector3.up, chest);
            if (up.sqrMagnitude < 0.001f) up = Vector3.Cross(chest, Vector3.right);
            var local = Quaternion.Inverse(body) * Quaternion.LookRotation(chest, up.normalized);
            local.ToAngleAxis(out float angle, out var axis);
            // Wrapping the angle keeps the shorter rotation, so errors stay within ±180 degrees.
            if (angle > 180) angle -= 360;
            var error = axis * (angle * Mathf.Deg2Rad);
            var turning = Quaternion.Inverse(body) * spin;
            // Each output is a proportional term on the body-local error plus a term from
            // body-local spin, clamped to ±0.8. Stick x responds to error about the local forward
            // axis, stick y about the right axis, and roll about the up axis.
            stick = new Vector2(Mathf.Clamp(-error.z * 2 + turning.z * 0.65f, -0.8f, 0.8f), Mathf.Clamp(error.x * 2 - turning.x * 0.65f, -0.8f, 0.8f));
            roll = Mathf.Clamp(error.y * 0.8f - turning.y * 0.3f, -0.8f, 0.8f);
        }

        /// <summary>True when gravity alone carries the current travel through the goal mouth
        /// within five seconds.</summary>
        public static bool GoalTrajectory(Vector3 position, Vector3 velocity, Vector3 goal, float radius, float gravity)
        {
            if (Mathf.Abs(velocity.z) < 0.01f) return false;
            // Time to reach the goal's z plane at constant horizontal speed; drag is not modelled.
            // Example: z 0 and speed 10 toward a goal at z 20 give 2 seconds and a drop of twice
            // the gravity value.
            float dt = (goal.z - position.z) / velocity.z;
            if (dt <= 0 || dt > 5) return false;
            Vector3 landing = position + velocity * dt + Vector3.down * (0.5f * gravity * dt * dt);
            // The crossing must fall 0.6 inside the radius, with a tolerance of at least 0.1.
            return Vector2.Distance(new Vector2(landing.x, landing.y), new Vector2(goal.x, goal.y))
                < Mathf.Max(0.1f, radius - 0.6f);
        }
    }
}
