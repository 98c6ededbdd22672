/*
 * Scores a landing at the moment of contact. Evaluate combines the body's tilt from the surface
 * normal, the approach speed into the surface and the spin rate into a quality in [0,1]. From that
 * quality it derives how much travel speed survives and a recovery amount, and returns them with
 * the raw measurements in an immutable result that Clean and Grade classify.
 */
using UnityEngine;

namespace Torrinex
{
    public readonly struct FreestyleLandingResult
    {
        public readonly float quality;
        public readonly float speedRetention;
        public readonly float recovery;
        public readonly float tilt;
        public readonly float impactSpeed;
        public readonly float spin;
        public readonly float travelSpeed;
        public bool Clean => recovery <= 0f;
        /// <summary>
        /// Recovery is zero only when quality is at least 0.85, so Clean means quality ≥ 0.85.
        /// Below that, quality of 0.5 or more grades Skid and anything lower grades Stumble.
        /// </summary>
        public string Grade => !Clean ? (quality >= 0.5f ? "Skid" : "Stumble") : "Clean";

        public FreestyleLandingResult(float quality, float retention, float recovery, float tilt, float impact,
            float spin, float speed)
        {
            this.quality = quality;
            speedRetention = retention;
            this.recovery = recovery;
            this.tilt = tilt;
            impactSpeed = impact;
            this.spin = spin;
            travelSpeed = speed;
        }
    }

    // A landing is judged at the contact, relative to the contact surface's
    // normal and velocity.
    public static class FreestyleLanding
    {
        public const float MaximumRecovery = 0.2f;
        public const float MinimumSpeedRetention = 0.7f;

        public static FreestyleLandingResult Evaluate(Quaternion body, Vector3 angularVelocity,
            Vector3 velocity, Vector3 normal, Vector3 surfaceVelocity)
        {
            normal = normal.sqrMagnitude > 0.001f ? normal.normalized : Vector3.up;
            var relative = velocity - surfaceVelocity;
            float tilt = Vector3.Angle(body * Vector3.up, normal);
            float impact = Mathf.Max(0f, -Vector3.Dot(relative, normal));
            float spin = angularVelocity.magnitude;

            float attitude = Mathf.InverseLerp(15f, 100f, tilt);
            float speed = Mathf.InverseLerp(8f, 22f, impact);
            float spinBlame = Mathf.InverseLerp(1f, 5.5f, spin) * 0.65f;
            // Each factor is 0 below its lower bound and 1 above its upper bound, and spin can
            // cost at most 0.65. Example: a tilt of 57.5° gives attitude 0.5, and impact 8 with
            // spin 1 cost nothing, so quality is 0.5. Badness is then (0.5−0.15)/0.85 ≈ 0.41,
            // retention ≈ 0.88 and recovery ≈ 0.08.
            float quality = (1f - attitude) * (1f - speed) * (1f - spinBlame);
            float badness = Mathf.InverseLerp(0.15f, 1f, 1f - quality);
            float retention = Mathf.Lerp(1f, MinimumSpeedRetention, badness);
            return new FreestyleLandingResult(quality, retention, MaximumRecovery * badness, tilt, impact, spin,
                Vector3.ProjectOnPlane(relative, normal).magnitude);
        }
    }
}
