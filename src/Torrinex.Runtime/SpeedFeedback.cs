/*
 * Turns a measured speed into two intensities from 0 to 1. Amount grows with sustained speed, and
 * Surge with sharp acceleration at moderate speed. Step smooths the speed, derives acceleration
 * from it and eases both values toward their targets. FieldOfView and Blur mix the two into extra
 * camera widening and blur.
 */
using UnityEngine;

namespace Torrinex
{
    public sealed class SpeedFeedback
    {
        public float Amount { get; private set; }
        public float Surge { get; private set; }
        /// <summary>
        /// At full Amount and Surge this adds 15.5 to the field of view and 0.113 blur.
        /// </summary>
        public float FieldOfView => 12f * Amount + 3.5f * Surge;
        public float Blur => 0.095f * Amount + 0.018f * Surge;
        float speed, amountVelocity, surgeVelocity;
        bool seeded;

        public void Reset()
        {
            speed = Amount = Surge = amountVelocity = surgeVelocity = 0;
            seeded = false;
        }

        public void Step(float measuredSpeed, float dt)
        {
            // Skips non-finite input and zero or negative steps, so no division by zero or NaN
            // reaches the smoothed state.
            if (!float.IsFinite(measuredSpeed) || !float.IsFinite(dt) || dt <= 0) return;
            measuredSpeed = Mathf.Max(0, measuredSpeed);
            // The first sample seeds the smoothed speed, so the first acceleration is zero.
            if (!seeded)
            {
                speed = measuredSpeed;
                seeded = true;
            }
            var previous = speed;
            // Exponential smoothing with a 0.12 s time constant.
            speed = Mathf.Lerp(speed, measuredSpeed, 1f - Mathf.Exp(-dt / 0.12f));
            var acceleration = (speed - previous) / dt;
            // Example: a settled speed of 14 gives InverseLerp 0.5 and SmoothStep 0.5, which with
            // no surge widens the view by 6.
            var targetAmount = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(6, 22, speed));
            var targetSurge = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(3, 24, acceleration)) * Mathf.SmoothStep(0, 1, Mathf.InverseLerp(6, 14, speed));
            var amount = Amount;
            var surge = Surge;
            // Values rise with a 0.24 s smooth time and fall with a slower 0.38 s.
            Amount = Mathf.SmoothDamp(amount, targetAmount, ref amountVelocity, targetAmount > amount ? 0.24f : 0.38f, float.PositiveInfinity, dt);
            Surge = Mathf.SmoothDamp(surge, targetSurge, ref surgeVelocity, targetSurge > surge ? 0.24f : 0.38f, float.PositiveInfinity, dt);
        }
    }

    public sealed class SpeedTarget : MonoBehaviour { }
}
