using UnityEngine;

namespace Torrinex {
    // The law WizardMotor obeys whenever the body stands on a surface. It is pure -- no Time.deltaTime,
    // no Physics, no allocation -- so the settle behaviour it encodes can be proved off any frame rate.
    public static class SurfaceMotion {
        // Entering a surface needs a deliberately steep answer; keeping one needs less. The gap is the
        // hysteresis that stops a body at the boundary flickering between riding and floating.
        public const float GripEnterDegrees = 50f;
        /// <summary>
        /// These are compared against a normal's up component. GripEnter = cos 50° ≈ 0.643 and
        /// GripExit = cos 55° ≈ 0.574.
        /// </summary>
        public const float GripExitDegrees = 55f;
        /// <summary>
        /// Declared static readonly rather than const because Mathf.Cos is not a constant
        /// expression.
        /// </summary>
        public static readonly float GripEnter = Mathf.Cos(GripEnterDegrees * Mathf.Deg2Rad);
        public static readonly float GripExit = Mathf.Cos(GripExitDegrees * Mathf.Deg2Rad);

        public const float RideFromRun = 0.95f;
        public const float RideToFloor = 0.978f;

        public const float EnterSpeed = 9f;
        public const float PeelSpeed = 4f;
        public const float Steepness = 1.2f;
        public const float StickBase = 0.5f;
        public const float StickSteep = 1f;
        public const float StickMoving = 0.25f;
        public const float UprightTurn = 540f;
        public const float UprightTurnAfterJump = 110f;
        public const float HoldMargin = 0.25f;
        public const float Settle = 0.1f;
        public const float Regrip = 0.3f;
        public const float Drive = 12f;
        public const float Friction = 16f;
        public const float Turn = 2.5f;

        // Geometry the loop needs to be safe to call. BodyRadius is the true sphere centre-to-feet gap,
        // Skin the penetration tolerated before a contact counts, and Snap/Land how far each kind of
        // surface may shorten the fall in one frame.
        public const float BodyRadius = 0.885f;
        public const float Skin = 0.02f;
        public const float Snap = 0.2f;
        public const float Land = 0.2f;

        // Headroom the cosmetic limbs may borrow beyond the foot probe's reach before the body yields.
        public const float CosmeticAllowance = 0.15f;
        // Extra the probe will measure past its own reach; the body pays it back as headroom.
        public const float FootAllowance = 0.08f;

        // Test-only fault the suite must be able to recognise. Real frames never set it.
        public static int InjectedFault;
    }

    /// <summary>
    /// Pure helpers for steep-surface landings, surface state flags and the forward axis on a
    /// surface.
    /// </summary>
    public static class SurfaceLandingRules {
        // A steep surface takes a landing only when the body approaches it and already leans toward it within the tuned angle.
        public static bool Accepts(MagicTuning tuning, Quaternion body, Vector3 normal, Vector3 approach, bool glide) {
            // A near-zero normal (sqrMagnitude under 0.5) is refused before Normalize. A normal
            // whose raw y reaches GripEnter (about 0.643, within 50° of up) is not steep and is
            // refused here.
            if (!tuning.SurfaceLandings || normal.sqrMagnitude < 0.5f || normal.y >= SurfaceMotion.GripEnter) {
                return false;
            }
            normal.Normalize();
            // Approach is not normalized, so the 0.05 tolerance is in its own units. A body moving
            // away from the surface is refused, while a grazing approach still passes.
            if (Vector3.Dot(approach, normal) > 0.05f) {
                return false;
            }
            // The base angle is clamped to 0–80°. A glide can only widen it, up to 150°, and never
            // narrows it.
            float allowed = Mathf.Clamp(tuning.surfaceLandingAngle, 0f, 80f);
            if (glide && tuning.surfaceGlideLandings) {
                allowed = Mathf.Max(allowed, Mathf.Clamp(tuning.surfaceGlideLandingAngle, 0f, 150f));
            }
            // For example, 60° requires body-up · normal ≥ 0.5, and 150° accepts down to about
            // −0.866. The 1e-5 keeps an exact match at the limit from failing to rounding.
            return Vector3.Dot(body * Vector3.up, normal) >= Mathf.Cos(allowed * Mathf.Deg2Rad) - 1e-5f;
        }

        /// <summary>
        /// Bit 64 outranks 16, which outranks 32. For example, flags 48 (16|32) read as Riding.
        /// </summary>
        public static SurfaceState ReadState(byte flags) {
            if ((flags & 64) != 0) {
                return SurfaceState.Landed;
            }
            if ((flags & 16) != 0) {
                return SurfaceState.Riding;
            }
            return (flags & 32) != 0 ? SurfaceState.Footing : SurfaceState.Air;
        }

        public static Vector3 Forward(Vector3 cameraForward, Vector3 cameraUp, Vector3 normal, Vector3 bodyForward) {
            Vector3 forward = Vector3.ProjectOnPlane(cameraForward, normal);
            // A sqrMagnitude of 0.04 is a length of 0.2. A camera looking nearly along the normal
            // falls back to its up vector.
            if (forward.sqrMagnitude < 0.04f) {
                forward = Vector3.ProjectOnPlane(cameraUp, normal);
            }
            if (forward.sqrMagnitude < 1e-5f) {
                forward = Vector3.ProjectOnPlane(bodyForward, normal);
            }
            if (forward.sqrMagnitude < 1e-5f) {
                // The last resort crosses the normal with an axis it is not near-parallel to, so
                // the result is not zero.
                forward = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.right);
            }
            return forward.normalized;
        }
    }
}
