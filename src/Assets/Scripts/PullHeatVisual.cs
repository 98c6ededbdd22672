/*
 * Draws heat feedback on a tether line. While the line is held, it tints it, thickens it and
 * ripples it sideways in proportion to a warning level. When a hold ends while overheated, it
 * plays a snapping animation for Duration seconds from the last held hand and ember positions.
 * Each frame's Draw call reads the state that earlier calls stored.
 */
using UnityEngine;

namespace Torrinex
{
    public sealed class PullHeatVisual
    {
        public const float Duration = .48f;
        /// <summary>
        /// Negative infinity means no break is playing: now minus it is infinite, so Breaking stays
        /// false.
        /// </summary>
        float brokeAt = float.NegativeInfinity;
        readonly Gradient gradient = new();
        readonly GradientColorKey[] colors = new GradientColorKey[2];
        readonly GradientAlphaKey[] alphas = new GradientAlphaKey[6];
        bool wasHeld;
        Vector3 oldHand, oldEmber;

        /// <summary>
        /// True for the half-open window from brokeAt up to brokeAt plus Duration.
        /// </summary>
        public bool Breaking(float now) => now >= brokeAt && now - brokeAt < Duration;

        public void Clear()
        {
            wasHeld = false;
            brokeAt = float.NegativeInfinity;
        }

        public void Draw(LineRenderer line, bool enabled, bool held, bool overheated,
            float level, Vector3 hand, Vector3 ember, float now, bool protectedHold = false)
        {
            if (!enabled) { Clear(); return; }
            if (held)
            {
                wasHeld = true;
                oldHand = hand;
                oldEmber = ember;
                brokeAt = float.NegativeInfinity;
                float warning = EmberHeatFeedback.Warning(level);
                Color start = protectedHold ? line.startColor
                    : EmberHeatFeedback.Tint(line.startColor, level, false);
                Color end = protectedHold ? line.endColor
                    : EmberHeatFeedback.Tint(line.endColor, level, false);
                float pulse = EmberHeatFeedback.Pulse(now);
                start.a = Mathf.Max(start.a, warning * (.65f + .2f * pulse));
                end.a = start.a * .85f;
                line.startColor = start;
                line.endColor = end;
                line.widthMultiplier *= 1f + warning * (.3f + .3f * pulse);
                // This is the horizontal perpendicular to the tether. A vertical hand-to-ember
                // span gives a zero cross product, so Vector3.right is used instead.
                var side = Vector3.Cross(ember - hand, Vector3.up).normalized;
                if (side.sqrMagnitude < .01f) side = Vector3.right;
                // Endpoints are skipped so the anchors stay put. The sin(t·π) envelope fades the
                // travelling wave to zero toward both ends.
                for (int i = 1; i < line.positionCount - 1; i++)
                {
                    float t = i / (float)(line.positionCount - 1);
                    line.SetPosition(i, line.GetPosition(i) + side
                        * (Mathf.Sin(t * Mathf.PI) * Mathf.Sin(t * 18f - now * 9f) * .045f * warning));
                }
                return;
            }
            // A break starts only on the first unheld frame after a hold, and only if overheated.
            if (wasHeld && overheated) brokeAt = now;
            wasHeld = false;
            if (!Breaking(now)) return;
            float wear = Mathf.Clamp01((now - brokeAt) / Duration);
            float eased = 1 - Mathf.Pow(1 - wear, 3);
            // At wear .5, eased is .875, so gap is .09 and alpha is .475. The transparent middle
            // from gap to 1−gap widens as the halves pull apart.
            float gap = Mathf.Lerp(.44f, .04f, eased);
            float nearEnd = 1 - gap;
            float alpha = .95f * (1 - wear);
            colors[0] = new GradientColorKey(EmberHeatFeedback.Hot, 0);
            colors[1] = new GradientColorKey(new Color(1, .66f, .25f), 1);
            alphas[0] = new GradientAlphaKey(alpha, 0);
            // The Max and Min clamps keep alpha key times inside 0..1 and in order.
            alphas[1] = new GradientAlphaKey(alpha, Mathf.Max(.001f, gap - .025f));
            alphas[2] = new GradientAlphaKey(0, gap);
            alphas[3] = new GradientAlphaKey(0, nearEnd);
            alphas[4] = new GradientAlphaKey(alpha, Mathf.Min(.999f, nearEnd + .025f));
            alphas[5] = new GradientAlphaKey(alpha, 1);
            gradient.SetKeys(colors, alphas);
            line.colorGradient = gradient;
            line.enabled = true;
            line.positionCount = 33;
            line.widthMultiplier = 1;
            line.startWidth = .07f * (1 - wear);
            line.endWidth = .045f * (1 - wear);
            for (int i = 0; i < line.positionCount; i++)
            {
                float t = i / (float)(line.positionCount - 1);
                // The sin(2πt) offset lifts the first half and drops the second, with the
                // amplitude growing to .22.
                line.SetPosition(i, Vector3.Lerp(oldHand, oldEmber, t)
                    + Vector3.up * (Mathf.Sin(t * Mathf.PI * 2) * .22f * eased));
            }
        }
    }
}
