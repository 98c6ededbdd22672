/*
 * Eases a 2D look offset toward a target with a damped spring, stepped in fixed substeps so its
 * motion varies little with frame rate.
 */
using System.Linq;
using UnityEngine;

namespace Torrinex
{
    public sealed class CameraLookSpring
    {
        public Vector2 Offset { get; private set; }
        private Vector2 velocity;
        public void Reset() { Offset = velocity = Vector2.zero; }
        public Vector2 Step(Vector2 target, float deltaTime)
        {
            // At most 0.1 s is simulated per call, which is 24 substeps of 1/240 s; zero or
            // negative time leaves the offset unchanged.
            float remaining = Mathf.Clamp(deltaTime, 0f, .1f);
            float damping = target.sqrMagnitude < .001f ? .65f : .95f;
            const float step = 1f / 240f;
            while (remaining > 0f)
            {
                float dt = Mathf.Min(remaining, step);
                remaining -= dt;
                velocity += ((target - Offset) * 81f - velocity * (2f * damping * 9f)) * dt;
                Offset += velocity * dt;
            }
            return Offset;
        }
    }
}
