/*
 * Selects the sparring opponent's difficulty, maps it to fixed tuning values, and computes where
 * and at what angle to throw. Selected resolves the difficulty in order: the session value, then a
 * command-line argument, then the saved preference, with batch or transient runs falling back to
 * Adept. Select writes the session value and persists it only in interactive, non-transient runs.
 * SparringFallback overrides the session value temporarily and remembers the prior one for End to
 * restore. Intercept and ShotElevation are pure calculations on vectors and speeds.
 */
using System;
using UnityEngine;

namespace Torrinex
{
    /// <summary>Tuning values that shape how a sparring opponent plays.</summary>
    public readonly struct SparringStyle
    {
        public readonly float Reaction;
        public readonly float ThinkInterval;
        public readonly float Wander;
        public readonly float Prediction;
        public readonly float Windup;
        public readonly float AimDot;
        public readonly float ThrowSpeed;
        public readonly float BlockChance;
        public readonly float ChallengeChance;
        public readonly float DefendDistance;
        public readonly float SprintDistance;

        public SparringStyle(float reaction, float think, float wander, float prediction, float windup,
                             float aimDot, float throwSpeed, float block, float challenge, float defend, float sprint)
        {
            Reaction = reaction;
            ThinkInterval = think;
            Wander = wander;
            Prediction = prediction;
            Windup = windup;
            AimDot = aimDot;
            ThrowSpeed = throwSpeed;
            BlockChance = block;
            ChallengeChance = challenge;
            DefendDistance = defend;
            SprintDistance = sprint;
        }
    }

    /// <summary>Difficulty selection and aiming helpers for sparring opponents.</summary>
    public static class SparringOpponents
    {
        /// <summary>
        /// Preference key for the saved difficulty, read with a default of 1 (Adept).
        /// </summary>
        private const string Key = "Torrinex.SparringDifficulty.v1";
        private const string DifficultyArgument = "-sparring-difficulty";
        private const string TransientArgument = "-transient";

        /// <summary>
        /// Maps any integer into 0–3, so the switches below only ever see the four defined levels.
        /// </summary>
        public static SparringDifficulty Clamp(int value)
            => (SparringDifficulty)Mathf.Clamp(value, 0, 3);

        /// <summary>
        /// Stepping backward adds 3, which equals −1 modulo 4, so the cycle wraps. For example, 0
        /// backward gives 3, and 3 forward gives 0.
        /// </summary>
        public static SparringDifficulty Cycle(SparringDifficulty value, int direction)
            => (SparringDifficulty)(((int)Clamp((int)value) + (direction < 0 ? 3 : 1)) % 4);

        /// <summary>
        /// The session's difficulty, else one given on the command line, else the
        /// saved preference; batch and transient runs default to Adept.
        /// </summary>
        public static SparringDifficulty Selected
        {
            get
            {
                if (GameSession.SessionDifficulty.HasValue)
                    return Clamp((int)GameSession.SessionDifficulty.Value);
                string[] args = Environment.GetCommandLineArgs();
                // The flag must be followed by a value. The parse ignores case, and Enum.TryParse
                // also accepts numeric text, so "7" parses and is then clamped to 3.
                int index = Array.IndexOf(args, DifficultyArgument);
                if (index >= 0 && index + 1 < args.Length
                    && Enum.TryParse(args[index + 1], true, out SparringDifficulty parsed))
                    return Clamp((int)parsed);
                // The saved preference is consulted only outside batch mode and when -transient is
                // absent.
                if (!Application.isBatchMode && Array.IndexOf(args, TransientArgument) < 0)
                    return Clamp(PlayerPrefs.GetInt(Key, 1));
                // Batch and transient runs with neither a session value nor an argument always get
                // Adept.
                return SparringDifficulty.Adept;
            }
        }

        public static void Select(SparringDifficulty difficulty)
        {
            // Clamped before storing, so the session value and the preference stay within range.
            difficulty = Clamp((int)difficulty);
            GameSession.SessionDifficulty = difficulty;
            // Repeats the conditions Selected uses, so runs that ignore the preference also never
            // write it.
            if (Application.isBatchMode
                || Array.IndexOf(Environment.GetCommandLineArgs(), TransientArgument) >= 0)
                return;
            PlayerPrefs.SetInt(Key, (int)difficulty);
            PlayerPrefs.Save();
        }

        public static string Label(SparringDifficulty difficulty)
        {
            switch (Clamp((int)difficulty))
            {
                case SparringDifficulty.Apprentice: return "Apprentice";
                case SparringDifficulty.Adept: return "Adept";
                case SparringDifficulty.Expert: return "Expert";
                // After clamping, the only remaining value is the fourth level.
                default: return "Master";
            }
        }

        public static string Description(SparringDifficulty difficulty)
        {
            switch (Clamp((int)difficulty))
            {
                case SparringDifficulty.Apprentice: return "Slow to react and rarely blocks.";
                case SparringDifficulty.Adept: return "A steady opponent for practice.";
                case SparringDifficulty.Expert: return "Quick, accurate and hard to get past.";
                default: return "Reads every throw.";
            }
        }

        public static SparringStyle Style(SparringDifficulty difficulty)
        {
            switch (Clamp((int)difficulty))
            {
                case SparringDifficulty.Apprentice:
                    // Arguments follow the constructor order: reaction, think, wander, prediction,
                    // windup, aimDot, throwSpeed, block, challenge, defend, sprint. From
                    // Apprentice to Master, reaction, wander and windup fall, while prediction,
                    // aimDot, block and challenge rise.
                    return new SparringStyle(0.8f, 0.1f, 1.1f, 0f, 1.8f, 0.86f, 0.65f, 0.12f, 0f, 1.35f, 11f);
                case SparringDifficulty.Adept:
                    return new SparringStyle(0.5f, 0.075f, 0.6f, 0.15f, 0.8f, 0.89f, 0.85f, 0.35f, 0.4f, 1f, 6f);
                case SparringDifficulty.Expert:
                    return new SparringStyle(0.28f, 0.05f, 0.25f, 0.4f, 0.4f, 0.94f, 1f, 0.65f, 0.75f, 0.85f, 4f);
                default:
                    return new SparringStyle(0.18f, 0.033f, 0.08f, 0.65f, 0.2f, 0.97f, 1.1f, 0.85f, 1f, 0.75f, 3f);
            }
        }

        /// <summary>
        /// Where a target moving on the ground will be when a throw from self
        /// reaches it, looking at most horizon seconds ahead.
        /// </summary>
        public static Vector3 Intercept(Vector3 self, Vector3 position, Vector3 velocity, float speed, float horizon)
        {
            // Vertical velocity is dropped, so the lead is taken along the ground only.
            velocity.y = 0f;
            // Travel time is horizontal distance divided by speed, with speed floored at 1, then
            // capped by horizon. For example, distance 20, speed 10 and horizon 1.5 give min(1.5,
            // 2) = 1.5 s.
            float time = Mathf.Min(Mathf.Max(0f, horizon),
                Vector3.ProjectOnPlane(position - self, Vector3.up).magnitude / Mathf.Max(1f, speed));
            // The lead offset is capped at 8 units however fast the target moves.
            return position + Vector3.ClampMagnitude(velocity * time, 8f);
        }

        /// <summary>
        /// The low launch angle in degrees that reaches target at the given speed,
        /// or the straight line when it cannot; clamped to ±45°.
        /// </summary>
        public static float ShotElevation(Vector3 from, Vector3 target, float speed, float gravity)
        {
            Vector3 delta = target - from;
            // Horizontal distance is floored at 0.1, so a target directly above or below still
            // gives a defined angle.
            float distance = Mathf.Max(0.1f, new Vector2(delta.x, delta.z).magnitude);
            float speedSquared = speed * speed;
            // This is the discriminant of the projectile-angle equation tan θ = (v² ± √disc) /
            // (g·x). Taking the minus root gives the lower arc. For example, v=10, g=10, x=10, y=0
            // gives disc 0 and atan2(100, 100) = 45°.
            float discriminant = speedSquared * speedSquared
                                 - gravity * (gravity * distance * distance + 2f * delta.y * speedSquared);
            // Falls back to the straight line when gravity is negligible, the target is out of
            // reach (negative discriminant), or speed is 1 or below.
            float angle = gravity > 0.001f && discriminant >= 0f && speed > 1f
                ? Mathf.Atan2(speedSquared - Mathf.Sqrt(discriminant), gravity * distance) * Mathf.Rad2Deg
                : Mathf.Atan2(delta.y, distance) * Mathf.Rad2Deg;
            return Mathf.Clamp(angle, -45f, 45f);
        }
    }

    /// <summary>
    /// Temporarily forces the easiest sparring difficulty and restores the
    /// previous session choice afterwards.
    /// </summary>
    public static class SparringFallback
    {
        /// <summary>
        /// Holds the session difficulty from before Begin, including null when none was set.
        /// </summary>
        private static SparringDifficulty? restoreDifficulty;

        public static bool Active { get; private set; }

        internal static void Begin()
        {
            // Captured only on the first Begin, so a repeated Begin does not overwrite the saved
            // value with Apprentice.
            if (!Active)
                restoreDifficulty = GameSession.SessionDifficulty;
            Active = true;
            GameSession.SessionDifficulty = SparringDifficulty.Apprentice;
        }

        internal static void End()
        {
            // End without a matching Begin changes nothing.
            if (!Active) return;
            Active = false;
            // Restores the captured value, so a prior null returns Selected to its argument or
            // preference lookup.
            GameSession.SessionDifficulty = restoreDifficulty;
            restoreDifficulty = null;
        }
    }
}
