/*
 * Computes a distance-faded pull or push between a point and a hand, and a capped braking force
 * that stops motion in one step while offsetting gravity.
 */
using UnityEngine;

namespace Torrinex
{
    public static class MagicForces
    {
        public static Vector3 Evaluate(Vector3 ember, Vector3 hand, float pull, float push,
                                       float attraction, float repulsion, float radius,
                                       float nearPullRadius = 6f, float nearPullBoost = 2f)
        {
            Vector3 toHand = hand - ember;
            float d = toHand.magnitude;
            // Skips tiny distances to avoid dividing by d.
            if (d < 0.001f || d >= radius || radius <= 0f) return Vector3.zero;
            float falloff = 1f - Mathf.SmoothStep(0f, 1f, d / radius);
            // Near is 1 within distance 1, fading to 0 at nearPullRadius; the default boost of 2
            // triples the pull term up close.
            float near = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1f, Mathf.Max(1.001f, nearPullRadius), d));
            float pullMag = pull * attraction * (1f + Mathf.Max(0f, nearPullBoost) * near);
            return (toHand / d) * (pullMag - push * repulsion) * falloff;
        }

        // Cancels the current velocity over one step and counters gravity,
        // clamped at `maxBraking`.
        public static Vector3 Brake(Vector3 velocity, float gravity, float maxBraking, float dt)
        {
            // Guards the division by dt.
            if (dt <= 0f || maxBraking <= 0f) return Vector3.zero;
            return Vector3.ClampMagnitude(-velocity / dt + Vector3.up * gravity, maxBraking);
        }
    }
}
