/*
 * Converts an ember's shared heat into visual feedback values. Level normalizes the heat against
 * the release threshold to a 0 to 1 range. The other methods turn that level and a blocked flag
 * into flame stage, height, colour, scale and strand styling, and blocked forces the strongest
 * response.
 */
using UnityEngine;

namespace Torrinex
{
    public static class EmberHeatFeedback
    {
        public static readonly Color Hot = new Color(1f, 0.19f, 0.075f);
        public static readonly Gradient Unbroken = new Gradient();

        public static float Level(Ember ember)
        {
            if (!ember.tuning.StakesHeat) return 0f;
            // The 0.01 floor avoids dividing by zero; heat 3 with release 6 gives 0.5.
            return Mathf.Clamp01(ember.SharedHeat / Mathf.Max(0.01f, ember.tuning.stakesHeatRelease));
        }

        public static int FlameStage(float level, bool blocked)
        {
            if (blocked) return 3;
            // A NaN or infinite level falls to stage 0; level 0.7 gives stage 2.
            if (!float.IsFinite(level) || level < 0.35f) return 0;
            if (level < 0.65f) return 1;
            return level < 0.85f ? 2 : 3;
        }

        public static float FlameHeight(int stage)
        {
            return stage switch
            {
                1 => 0.45f,
                2 => 0.8f,
                > 2 => 1.15f,
                _ => 0f,
            };
        }

        public static float Warning(float level)
        {
            // Zero below level 0.55, eased to 1 at level 1; level 0.775 maps to 0.5.
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 1f, level));
        }

        public static float Pulse(float time)
        {
            // Oscillates between 0 and 1 at 1.4 cycles per second.
            return 0.5f + 0.5f * Mathf.Sin(time * Mathf.PI * 2f * 1.4f);
        }

        public static Color Tint(Color normal, float level, bool blocked)
        {
            return Color.Lerp(normal, Hot, blocked ? 1f : Warning(level));
        }

        public static float Intensity(float level, bool blocked)
        {
            return blocked ? 1f : Warning(level);
        }

        public static float Size(float level, bool blocked, float time)
        {
            // Scale is 1 with no warning, peaking at 1.2 under full intensity.
            return 1f + Intensity(level, blocked) * (0.08f + 0.12f * Pulse(time));
        }

        public static Color PersonalTint(Color normal, float level, bool blocked)
        {
            return Color.Lerp(normal, Color.white, Intensity(level, blocked) * 0.55f);
        }

        public static void ProtectedStrand(LineRenderer line, bool protectedHold, float brightness, float width)
        {
            if (!protectedHold) return;
            var c = new Color(0.45f, 0.85f, 1f, Mathf.Clamp01(brightness) * 0.9f);
            line.startColor = c;
            c.a *= 0.85f;
            line.endColor = c;
            // Widths only grow here, so a wider existing line is kept.
            line.startWidth = Mathf.Max(line.startWidth, width * 1.15f);
            line.endWidth = Mathf.Max(line.endWidth, width * 0.85f);
        }
    }
}
