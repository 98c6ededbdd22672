using System;
using UnityEngine;

namespace Torrinex
{
    /// <summary>One wizard's pose in a replay frame: the root relative to the court origin, the
    /// posed body, hands and feet, and when `articulated` the head, wrists, face and cloth state.</summary>
    [Serializable]
    public struct ReplayPose
    {
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 bodyPosition, bodyScale;
        public Quaternion bodyRotation;
        public ReplayLimbPose[] limbs;
        public bool articulated;
        public Vector3 leftHand, rightHand, leftFoot, rightFoot;
        public Quaternion leftFootRotation, rightFootRotation;
        public Quaternion headRotation, leftWrist, rightWrist;
        /// <summary>Iris direction, within the unit circle.</summary>
        public Vector2 gaze;
        /// <summary>Face state, each 0..1.</summary>
        public float effort, delight, blink, glare;
        public Vector3 clothInertia;
        public float fallWindStrength, windTime, windStrength;
    }
}
