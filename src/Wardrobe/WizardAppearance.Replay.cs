using System.Linq;
using UnityEngine;

namespace Torrinex
{
    public partial class WizardAppearance
    {
        /// <summary>This wizard's whole pose for a replay frame; positions are relative to the arena origin.</summary>
        public ReplayPose CaptureReplayPose()
        {
            var limbs = Wardrobe != null ? Wardrobe.CaptureReplayLimbs() : null;
            var pose = new ReplayPose
            {
                position = transform.position - TrialChamber.Origin,
                rotation = transform.rotation,
                bodyPosition = VisualBody != null ? VisualBody.localPosition : Vector3.zero,
                bodyRotation = VisualBody != null ? VisualBody.localRotation : Quaternion.identity,
                bodyScale = VisualBody != null ? VisualBody.localScale : Vector3.one,
                limbs = limbs,
                articulated = limbs != null,
                leftHand = targets[0] != null ? targets[0].localPosition : LeftHandRest,
                rightHand = targets[1] != null ? targets[1].localPosition : RightHandRest,
                leftFoot = targets[2] != null ? targets[2].localPosition : LeftFootRest,
                rightFoot = targets[3] != null ? targets[3].localPosition : RightFootRest,
                leftFootRotation = targets[2] != null ? targets[2].localRotation : Quaternion.identity,
                rightFootRotation = targets[3] != null ? targets[3].localRotation : Quaternion.identity,
                headRotation = Quaternion.identity,
                leftWrist = Quaternion.identity,
                rightWrist = Quaternion.identity,
                clothInertia = Vector3.ClampMagnitude(ClothInertia, 0.1f),
                fallWindStrength = Mathf.Clamp01(FallWindStrength),
                windStrength = Mathf.Clamp01(FlightWindStrength),
                windTime = FlightWindTime
            };
            if (Wardrobe != null)
            {
                pose.headRotation = Wardrobe.HeadRotation;
                pose.gaze = Wardrobe.Gaze;
                pose.effort = Wardrobe.Effort;
                pose.delight = Wardrobe.Delight;
                pose.blink = Wardrobe.BlinkAmount;
                pose.glare = Wardrobe.Glare;
                var arms = Wardrobe.Presentation.GetComponentsInChildren<CosmeticPoseLimb>().Where(l => !l.foot && l.Wrist != null);
                foreach (var arm in arms)
                    if (arm.right) pose.rightWrist = arm.Wrist.localRotation;
                    else pose.leftWrist = arm.Wrist.localRotation;
            }
            return pose;
        }

        /// <summary>Shows the pose between two recorded frames.</summary>
        public void ApplyReplayPose(ReplayPose a, ReplayPose b, float t)
        {
            transform.SetLocalPositionAndRotation(Vector3.Lerp(a.position, b.position, t), Quaternion.Slerp(a.rotation, b.rotation, t));
            ClothInertia = Vector3.Lerp(a.clothInertia, b.clothInertia, t);
            FlightWindStrength = Mathf.Lerp(a.windStrength, b.windStrength, t);
            FallWindStrength = Mathf.Lerp(a.fallWindStrength, b.fallWindStrength, t);
            FlightWindTime = Mathf.Lerp(a.windTime, b.windTime, t);
            if (VisualBody == null) return;
            targets[2].localRotation = Quaternion.Slerp(a.leftFootRotation, b.leftFootRotation, t);
            targets[3].localRotation = Quaternion.Slerp(a.rightFootRotation, b.rightFootRotation, t);
            var head = a.articulated || b.articulated ? Quaternion.Slerp(a.headRotation, b.headRotation, t) : Quaternion.identity;
            Wardrobe?.Expression(Vector2.Lerp(a.gaze, b.gaze, t), Mathf.Lerp(a.effort, b.effort, t),
                Mathf.Lerp(a.delight, b.delight, t), Mathf.Lerp(a.glare, b.glare, t));
            Apply(Vector3.Lerp(a.bodyPosition, b.bodyPosition, t), Quaternion.Slerp(a.bodyRotation, b.bodyRotation, t), head,
                Vector3.Lerp(a.leftHand, b.leftHand, t), Vector3.Lerp(a.rightHand, b.rightHand, t),
                Vector3.Lerp(a.leftFoot, b.leftFoot, t), Vector3.Lerp(a.rightFoot, b.rightFoot, t));
            VisualBody.localScale = Vector3.Lerp(a.bodyScale, b.bodyScale, t);
            if (Wardrobe == null) return;
            Wardrobe.ApplyReplayLimbs(a.limbs, b.limbs, t);
            if (a.articulated || b.articulated)
            {
                foreach (var arm in Wardrobe.Presentation.GetComponentsInChildren<CosmeticPoseLimb>().Where(l => !l.foot && l.Wrist != null))
                    arm.Wrist.localRotation = arm.right
                        ? Quaternion.Slerp(a.rightWrist, b.rightWrist, t)
                        : Quaternion.Slerp(a.leftWrist, b.leftWrist, t);
                Wardrobe.AnimateFace(FlightWindTime, true, Mathf.Lerp(a.blink, b.blink, t));
            }
        }

        /// <summary>A hurt wizard's face in a replay: strain rises and delight drains with the injury (0..1).</summary>
        public void ApplyReplayInjury(float injury)
        {
            if (Wardrobe == null) return;
            injury = Mathf.Clamp01(injury);
            Wardrobe.Expression(Wardrobe.Gaze, Mathf.Max(Wardrobe.Effort, injury), Wardrobe.Delight * (1f - injury), Wardrobe.Glare);
        }
    }
}
