using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// Reads the court's own events and decides which goals they tick.
    /// </summary>
    public sealed class GoalTracker
    {
        public readonly ArenaField Field;
        private readonly CourtGoalsRecord record;

        private int strikes, bumps;
        private bool trailedByTwo, began;

        /// <summary>Raised when a goal is completed.</summary>
        public event Action<CourtGoal> Done;

        // When the last held strike and the last dash happened.
        private float lastHeldAt = -100f, lastDashAt = -100f;

        /// <summary>What ticked over this match.</summary>
        public readonly List<CourtGoal> DoneThisMatch = new List<CourtGoal>();

        public GoalTracker(ArenaField field, CourtGoalsRecord record) { Field = field; this.record = record; }

        /// <summary>A match begins. Per-match counts reset; the saved progress does not.</summary>
        public void Begin()
        {
            // The -100 start keeps the dash and held-strike windows shut until one really happens.
            // A catch at time 0 gives 0 - (-100) = 100, which is past both 0.5 and 10.
            strikes = 0; bumps = 0; trailedByTwo = false; lastHeldAt = lastDashAt = -100f;
            DoneThisMatch.Clear();
            began = true;
        }
        public bool Began => began;

        private void Add(CourtGoal g, int amount = 1) { if (record.Add(Field, g, amount)) MarkDone(g); }
        private void AddBit(CourtGoal g, int bit) { if (record.SetBit(Field, g, bit)) MarkDone(g); }
        private void MarkDone(CourtGoal g)
        {
            DoneThisMatch.Add(g);
            Done?.Invoke(g);
        }

        /// <summary>A thing happened to you. Only yours.</summary>
        public void Moment(CourtMoment kind, bool grounded, float time)
        {
            switch (kind)
            {
                case CourtMoment.StrikeSwing: strikes++; break;
                case CourtMoment.StrikeHit: Add(CourtGoal.StrikeConnects); break;
                case CourtMoment.StrikeHeld: lastHeldAt = time; break;
                case CourtMoment.Dash: lastDashAt = time; break;
                case CourtMoment.Bump: bumps++; break;
                case CourtMoment.Catch:
                    if (!grounded) Add(CourtGoal.AirCatch);
                    // One catch can tick both goals. A catch 0.4 s after a dash counts, and
                    // exactly 0.5 s still counts.
                    if (time - lastDashAt <= 0.5f) Add(CourtGoal.DashCatch);
                    break;
            }
        }

        /// <summary>You touched ground. A glide landing counts when it was no crash and the fall was strong enough.</summary>
        public void Landed(bool crashed, bool glideHeld, float fallStrength)
        {
            if (!crashed && glideHeld && fallStrength >= 0.5f) Add(CourtGoal.GlideLanding);
        }

        /// <summary>You made a save.</summary>
        public void Saved() { Add(CourtGoal.FirstSave); }

        public void Scored(bool byMe, bool carried, bool aerial, int myScore, int theirScore, float time)
        {
            // This runs before the byMe return, so goals by the other side can set it. Trailing
            // 0-2 at any point arms Comeback for the rest of the match.
            if (theirScore - myScore >= 2) trailedByTwo = true;
            if (!byMe) return;
            Add(CourtGoal.FirstGoal);
            if (aerial) Add(CourtGoal.AirGoal);
            // A carried goal sets bit 1 and any other own goal sets bit 2, so both kinds are
            // recorded in the saved progress.
            if (carried)
            {
                Add(CourtGoal.CarryGoal);
                AddBit(CourtGoal.CarryAndThrow, 1);
            }
            else
                AddBit(CourtGoal.CarryAndThrow, 2);
            if (time - lastHeldAt <= 10f) Add(CourtGoal.HeldCounterGoal);                              // Within ten seconds of a held strike.
        }

        /// <summary>The match is over. Only a completed match counts; a loss to an expert bot resets the expert streak.</summary>
        public void Finished(MatchOutcome o)
        {
            if (!began) return;
            // Cleared before the complete check, so each Begin allows one Finished. A repeat call
            // or an incomplete match ticks nothing.
            began = false;
            if (!o.complete) return;

            Add(CourtGoal.FiveMatches);
            Add(CourtGoal.TenMatches);
            if (o.human) Add(CourtGoal.HumanMatch);
            bool bot = o.botTier >= 0;
            if (o.won)
            {
                if (bot)
                {
                    Add(CourtGoal.BeatApprentice);
                    // Tiers stack: a win over tier 2 also ticks the Apprentice and Adept goals.
                    if (o.botTier >= 1) { Add(CourtGoal.BeatAdept); Add(CourtGoal.FiveAdeptWins); }
                    if (o.botTier >= 2) { Add(CourtGoal.BeatExpert); Add(CourtGoal.ThreeExpertStreak); }
                }
                if (o.theirScore == 0)
                {
                    Add(CourtGoal.CleanSheet);
                    if (bot && o.botTier >= 1) Add(CourtGoal.AdeptCleanSheet);
                }
                if (trailedByTwo) Add(CourtGoal.Comeback);
                if (strikes == 0) Add(CourtGoal.WinWithoutStrike);
                if (o.human) Add(CourtGoal.FiveHumanWins);
                // Needs no bumps by you this match and zero touches by the other side.
                if (bumps == 0 && o.theirTouches == 0) Add(CourtGoal.Golden);
            }
            else if (bot && o.botTier >= 2 && !record.IsDone(Field, CourtGoal.ThreeExpertStreak))
                record.Set(Field, CourtGoal.ThreeExpertStreak, 0);
        }
    }

    /// <summary>How a match ended for the local wizard: completed, won, against a human or a bot of a tier (-1 for none), the score and the touches the other side made.</summary>
    public struct MatchOutcome
    {
        public bool complete, won, human;
        public int botTier, myScore, theirScore, theirTouches;
    }
}
