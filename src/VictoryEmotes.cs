/*
 * Maps an emote id and elapsed seconds to a Pose made of a blend weight, body and head vectors and
 * two hand vectors, all computed from closed-form curves of time. Duration bounds each emote, and
 * the reduced-motion flag swaps the animation for fixed hand placements.
 */
using UnityEngine;

namespace Torrinex
{
    // Short, deterministic procedural victory poses.
    public static class VictoryEmotes
    {
        public const int Count = 3;
        /// <summary>
        /// Unknown ids give 0, which Sample treats as nothing to play.
        /// </summary>
        public static float Duration(int id)
        {
            switch (id)
            {
                case 0: return 2.8f;
                case 1: return 3.6f;
                case 2: return 3.2f;
                default: return 0;
            }
        }
        public struct Pose { public float weight; public Vector3 body, head, leftHand, rightHand; }
        public static Pose Sample(int id, float elapsed, bool reducedMotion)
        {
            float duration = Duration(id);
            // Returns an all-zero Pose with weight 0 for unknown ids, for non-finite or negative
            // time, and once elapsed reaches the duration.
            if (duration == 0 || float.IsNaN(elapsed) || float.IsInfinity(elapsed) ||
                elapsed < 0 || elapsed >= duration) return new Pose();
            // Fades in over the first 0.30 s and out over the last 0.55 s; for emote 0 at 2.5 s,
            // the fade-out term is SmoothStep of 0.545, about 0.57. Reduced motion holds full
            // weight.
            float weight = reducedMotion ? 1 :
                Mathf.SmoothStep(0, 1, Mathf.Clamp01(elapsed / 0.30f)) *
                Mathf.SmoothStep(0, 1, Mathf.Clamp01((duration - elapsed) / 0.55f));
            var pose = new Pose { weight = weight };
            // Body and head stay zero; emote 1 keeps the default hand positions.
            if (reducedMotion)
            {
                // Token hand movement only; no bow, lift, spin, roll, or sway.
                pose.leftHand = new Vector3(-0.68f, 1.08f, 0.17f);
                pose.rightHand = new Vector3(0.63f, 1.12f, 0.10f);
                if (id == 0) { pose.leftHand = new Vector3(-0.65f, 0.94f, 0.32f); pose.rightHand = new Vector3(0.40f, 1.02f, 0.24f); }
                if (id == 2) { pose.leftHand = new Vector3(-0.65f, 1.42f, 0.10f); pose.rightHand = new Vector3(0.65f, 1.42f, 0.10f); }
                return pose;
            }
            if (id == 0)
            {
                // Ramps up from 0.15 s to 0.80 s and back down from 1.55 s to 2.35 s.
                float entry = Mathf.SmoothStep(0, 1, Mathf.Clamp01((elapsed - 0.15f) / 0.65f)) *
                    Mathf.SmoothStep(0, 1, Mathf.Clamp01((2.35f - elapsed) / 0.8f));
                pose.body = new Vector3(24 * entry, 0, -3 * entry);
                pose.head = new Vector3(10 * entry, -9 * entry, 0);
                pose.leftHand = new Vector3(-0.72f, 0.95f, 0.32f + 0.12f * entry);
                pose.rightHand = new Vector3(0.35f, 1.08f, 0.28f);
            }
            else if (id == 1)
            {
                // One cycle takes 1.05 s; the two hands move in opposite vertical directions.
                float arm = Mathf.Sin(elapsed * Mathf.PI * 2f / 1.05f);
                float bob = Mathf.Cos(elapsed * Mathf.PI * 2f / 1.05f);
                pose.body = new Vector3(-3f, arm * 10f, -arm * 6f);
                pose.head = new Vector3(-4f, -arm * 9f, arm * 5f);
                pose.leftHand = new Vector3(-0.66f - 0.10f * arm, 1.08f + 0.23f * arm, 0.20f + 0.13f * bob);
                pose.rightHand = new Vector3(0.66f - 0.10f * arm, 1.08f - 0.23f * arm, 0.20f - 0.13f * bob);
            }
            else
            {
                float rise = Mathf.SmoothStep(0, 1, Mathf.Clamp01((elapsed - 0.18f) / 0.42f));
                // Runs exactly two 0.8 s periods between 0.65 s and 2.25 s, so the sine is back at
                // 0 when it switches off and the hands don't jump.
                float pulse = elapsed > 0.65f && elapsed < 2.25f ?
                    Mathf.Sin((elapsed - 0.65f) * Mathf.PI * 2f / 0.8f) * 0.11f : 0;
                pose.body = new Vector3(-6 * rise, 0, 0);
                pose.head = new Vector3(-10 * rise, 0, 0);
                pose.leftHand = new Vector3(-Mathf.Lerp(0.44f, 0.69f, rise), Mathf.Lerp(1.02f, 1.62f, rise) + pulse, 0.13f);
                pose.rightHand = new Vector3(Mathf.Lerp(0.44f, 0.69f, rise), Mathf.Lerp(1.02f, 1.62f, rise) + pulse, 0.13f);
            }
            return pose;
        }
    }
}
