/*
 * Pins this object each late update to the hand's position in presentation's local space,
 * resetting local rotation and scale.
 */
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// Order 200 runs LateUpdate after default-order scripts.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class CosmeticImplementGrip : MonoBehaviour
    {
        public Transform hand;
        public Transform presentation;

        public void Sample()
        {
            if (hand == null || presentation == null) return;
            transform.localPosition = presentation.InverseTransformPoint(hand.position);
            transform.localRotation = Quaternion.identity;
            transform.localScale = Vector3.one;
        }

        void LateUpdate() => Sample();
    }
}
