using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// Runtime secondary motion for one already-imported prop. The prop's
    /// attachment socket already includes the wearer's scaled root trajectory,
    /// so this component contributes only object-local action: a spin around a
    /// declared axis, a relaxed downward hang, or a compact wind vane. Timing
    /// is supplied by the caller through Sample.
    /// </summary>
    public sealed class CosmeticSecondaryMotion : MonoBehaviour
    {
        public enum Kind { AxisSpin, GravityHang, AirflowVane }
        public Kind kind;
        public Vector3 axis = Vector3.up;
        public float degreesPerSecond = 25f;
        public float response = 7f;

        private Quaternion rest;
        private Vector3 previousPosition;
        private float previousTime;
        private bool ready;

        /// <summary>
        /// The first call only records rest rotation and a baseline, so it reports no travel.
        /// </summary>
        public void Sample(float time)
        {
            if (!ready)
            {
                rest = transform.localRotation;
                previousPosition = transform.position;
                previousTime = time;
                ready = true;
            }
            // A step is capped at 0.1 s and never negative, so a stall or a clock stepping back
            // cannot fling the prop.
            var delta = Mathf.Clamp(time - previousTime, 0f, 0.1f);
            var travel = delta > 0f ? (transform.position - previousPosition) / delta : Vector3.zero;
            if (kind == Kind.AxisSpin)
            {
                // The angle comes from absolute time rather than accumulation: 25 degrees per
                // second at time 4 is 100 degrees past rest.
                transform.localRotation = rest * Quaternion.AngleAxis(time * degreesPerSecond, axis.normalized);
            }
            else if (kind == Kind.GravityHang)
            {
                // Hang along gravity, swung back slightly by wearer travel.
                // The 0.5 cap keeps a sprint from tilting the hang too far.
                var carried = Vector3.ClampMagnitude(travel * 0.08f, 0.5f);
                // travel is in world units per second: 5 per second carries 0.4.
                var goal = Quaternion.FromToRotation(Vector3.down, (Vector3.down - carried).normalized);
                // Exponential smoothing keeps the approach independent of frame rate: response 7
                // over 1/60 s closes about 11% of the gap.
                transform.rotation = Quaternion.Slerp(transform.rotation, goal, 1f - Mathf.Exp(-response * delta));
            }
            else
            {
                // A vane turns toward the horizontal travel direction; vertical
                // movement is ignored, and a still body keeps the current line.
                var horizontal = Vector3.ProjectOnPlane(travel, transform.parent != null ? transform.parent.up : Vector3.up);
                // Below 0.01 units per second the vane holds its line.
                if (horizontal.sqrMagnitude > 0.0001f)
                {
                    var goal = Quaternion.LookRotation(horizontal, transform.parent != null ? transform.parent.up : Vector3.up);
                    transform.rotation = Quaternion.Slerp(transform.rotation, goal, 1f - Mathf.Exp(-response * delta));
                }
            }
            previousPosition = transform.position;
            previousTime = time;
        }

        /// <summary>
        /// Unscaled time keeps props moving while timeScale is zero; a repeated Sample at the same
        /// time leaves hang and vane unchanged.
        /// </summary>
        private void LateUpdate() { Sample(Time.unscaledTime); }
    }
}
