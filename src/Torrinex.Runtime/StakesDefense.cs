/*
 * Predicts ember motion and bot timing for defence. Forecast steps the ember into a caller's
 * array, Threat scans that path for the first crossing of the goal mouth, and SafeClear chains the
 * two to judge an outgoing clear. LiftTime and Arrival estimate how long a climb or a run takes,
 * and Guard places a cover point between goal and ember. Each simulation uses the shared Step of
 * 0.05 seconds, so sample i lies i times Step seconds ahead.
 */
using UnityEngine;

namespace Torrinex
{
    /// <summary>Stakes Bot defensive tactics. Ember prediction steps gravity, drag and bounce
    /// at a fixed substep.</summary>
    public static class StakesDefense
    {
        /// <summary>Seconds needed to climb by lift; 99 when the climb can't be made.</summary>
        public static float LiftTime(float lift, float velocity, bool grounded, bool flying,
            bool airJump, float energy, MagicTuning t)
        {
            if (lift <= 0) return 0;
            float climbed = 0;
            float gravity = Mathf.Max(1f, t.freestyleGravity);
            // A grounded start begins with a jump. The loop covers at most 60 steps, which is
            // three seconds.
            if (grounded) velocity = t.freestyleJumpSpeed;
            const float step = Step;
            for (int i = 1; i <= 60; i++)
            {
                float seconds = i * step;
                // The air jump is simulated once, 0.2 s in, and from then on thrust applies while
                // energy is at least 1.
                if (!flying && airJump && energy >= 1 && seconds >= 0.2f)
                {
                    velocity = Mathf.Max(velocity, t.freestyleAirJumpSpeed);
                    flying = true;
                }
                velocity += (((flying && energy >= 1) ? t.freestyleThrust : 0f) - gravity) * step;
                climbed += velocity * step;
                if (climbed >= lift) return seconds;
                // Stops early once falling with no flight and no air jump left to climb again.
                if (velocity < 0 && !flying && (!airJump || energy < 1)) break;
            }
            return 99;
        }

        public const float Step = 0.05f;

        /// <summary>Fills the caller-owned tick window and returns the number written. Indices are
        /// fixed-step ticks; sample zero is the present.</summary>
        public static int Forecast(Vector3 position, Vector3 velocity, MagicTuning tuning, float floor, Vector3[] samples)
        {
            // samples must hold at least one element, since index 0 is always written. The return
            // value is always its length.
            samples[0] = position;
            for (int i = 1; i < samples.Length; i++)
            {
                // Velocity is updated before position, and drag divides it rather than subtracting
                // from it.
                velocity += Vector3.down * (tuning.emberGravity * Step);
                velocity /= 1 + Mathf.Max(0, tuning.emberDrag) * Step;
                position += velocity * Step;
                // A step that ends below the floor is mirrored back above it. The vertical speed
                // is then reversed and scaled by bounce, clamped to 0..1.
                if (position.y < floor && velocity.y < 0)
                {
                    position.y = floor + (floor - position.y);
                    velocity.y = -velocity.y * Mathf.Clamp01(tuning.emberBounce);
                }
                samples[i] = position;
            }
            return samples.Length;
        }

        public static int Threat(Vector3[] samples, Vector3 ownGoal, Vector3 outwards, float radius)
        {
            for (int i = 1; i < samples.Length; i++)
            {
                float before = Vector3.Dot(samples[i - 1] - ownGoal, outwards), after = Vector3.Dot(samples[i] - ownGoal, outwards);
                // Only a segment that goes from in front of the goal plane to on or behind it
                // counts.
                if (before <= 0 || after > 0) continue;
                // Interpolates to the plane. Example: before 2 and after -1 put the crossing two
                // thirds of the way along.
                var crossing = Vector3.Lerp(samples[i - 1], samples[i], before / (before - after));
                // The crossing counts if it lies within the radius plus 0.5 of the goal centre,
                // measured sideways. The returned index is the sample after the crossing.
                if (Vector3.ProjectOnPlane(crossing - ownGoal, outwards).magnitude <= radius + 0.5f) return i;
            }
            return -1;
        }

        public static float Arrival(Vector3 delta, Vector3 velocity, Vector3 chest, MagicTuning t, float reach = 0)
        {
            delta.y = velocity.y = chest.y = 0;
            // reach lets the caller stop short of the target.
            float distance = Mathf.Max(0, delta.magnitude - reach);
            if (distance <= 0.01f) return 0;
            var direction = delta.normalized;
            float along = Vector3.Dot(velocity, direction);
            float acceleration = Mathf.Max(0.1f, t.stakesRunAcceleration);
            float braking = Mathf.Max(0.1f, t.stakesBrakeAcceleration);
            float top = Mathf.Max(0.1f, t.stakesRunSpeed);
            float travel = distance;
            // When moving away, adds the time to brake to zero and the distance slid while
            // braking.
            float reverseBrake = along < 0 ? -along / braking : 0;
            travel += along < 0 ? along * along / (2 * braking) : 0;
            // Sideways speed adds 0.15 seconds' worth of its distance.
            travel += Vector3.ProjectOnPlane(velocity, direction).magnitude * 0.15f;
            along = Mathf.Max(0, along);
            float accelTime = Mathf.Max(0, top - along) / acceleration;
            float accelerating = along * accelTime + 0.5f * acceleration * accelTime * accelTime;
            // The target is reached either while still accelerating, solved from d = v t + a t²/2,
            // or after reaching top speed. Example: 10 away from rest, acceleration 10 and top
            // speed 5 take 0.5 s to reach top speed over 1.25, then 1.75 s for the last 8.75, 2.25
            // s in all.
            float time = travel <= accelerating
                ? (Mathf.Sqrt(along * along + 2f * acceleration * travel) - along) / acceleration
                : accelTime + (travel - accelerating) / Mathf.Max(top, along);
            // Facing away adds half the time the turn limit needs for the angle; 90 degrees at a
            // limit of 180 adds 0.25.
            return reverseBrake + time + Vector3.Angle(chest, direction) / Mathf.Max(1, t.stakesTurnLimit) * 0.5f;
        }

        public static Vector3 Guard(Vector3 ember, Vector3 goal, Vector3 outwards, float radius, float floor)
        {
            // Stands out from the goal by 30% of the ember's distance, kept between 4 and 12, and
            // across by 35% of its sideways offset, capped at the radius. Example: an ember 20 out
            // and 10 aside with radius 3 gives depth 6 and side 3.
            float depth = Mathf.Clamp(Vector3.Dot(ember - goal, outwards) * 0.3f, 4, 12);
            var side = Vector3.Cross(Vector3.up, outwards);
            var point = goal + outwards * depth + side * Mathf.Clamp(Vector3.Dot(ember - goal, side) * 0.35f, -radius, radius);
            point.y = floor;
            return point;
        }

        /// <summary>True when the forecast of the outgoing ember never crosses the goal mouth and
        /// it leaves either outwards or well across the goalmouth plane.</summary>
        public static bool SafeClear(Vector3 position, Vector3 outgoing, Vector3 goal, Vector3 outwards,
            float radius, MagicTuning t, Vector3[] scratch, float floor)
        {
            // scratch is overwritten with the forecast.
            Forecast(position, outgoing, t, floor, scratch);
            if (Threat(scratch, goal, outwards, radius) >= 0) return false;
            // The clear must also carry more than 1 along outwards, or have a cross product above
            // 5, which grows with the speed across the outward direction.
            return Vector3.Dot(outgoing, outwards) > 1f || Vector3.Cross(outgoing, outwards).magnitude > 5f;
        }
    }
}
