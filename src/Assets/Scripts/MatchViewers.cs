/*
 * MatchResultConfirmation turns a ranked match's state and outcome into a report's confirmation,
 * winner, forfeit and score fields, and picks a title string from those same fields.
 * MatchStartGate tracks, for one epoch, which seats in a bitmask of required seats have confirmed,
 * so a start can wait until all of them have.
 */
using System;

namespace Torrinex
{
    public static class MatchResultConfirmation
    {
        public static string Title(MatchReport report, int slot)
        {
            // The confirmation checks come before the outcome and win checks, so a report whose
            // confirmation matches Xb or XC always gets the ox title, whatever its winner.
            if (report == null) return caa.eei.BRb();
            if (report.resultConfirmation == caa.eei.Xb() || report.resultConfirmation == caa.eei.XC()) return caa.eei.ox();
            if (!report.OutcomeConfirmed) return caa.eei.oX();
            // A slot that did not win gets BRC when a winner index of 0 or more is recorded, and
            // yR when winner is negative.
            if (!report.Won(slot)) return report.winner >= 0 ? caa.eei.BRC() : caa.eei.yR();
            return caa.eei.BRc();
        }

        public static bool Apply(MatchReport report, int slot, RankedMatch.State state, bool won, RankedOutcome outcome)
        {
            // The report is left untouched and false is returned when it is incomplete, has no
            // confirmation yet, or its confirmation equals Fc.
            if (report == null || !report.complete || string.IsNullOrEmpty(report.resultConfirmation) || report.resultConfirmation == caa.eei.Fc()) return false;

            string confirmation;
            switch (state)
            {
                case RankedMatch.State.Settled: confirmation = caa.eei.yo(); break;
                case RankedMatch.State.Disputed: confirmation = caa.eei.XC(); break;
                case RankedMatch.State.Void: confirmation = caa.eei.Xb(); break;
                case RankedMatch.State.Offline:
                case RankedMatch.State.Unrated: confirmation = caa.eei.IR(); break;
                default: confirmation = caa.eei.gs(); break;
            }

            // The outcome counts as scored only when it carries exactly two score entries.
            bool scored = outcome != null && outcome.score?.Length == 2;
            int winner, forfeit;
            if (confirmation == caa.eei.yo())
            {
                // The outcome's winner is used only when scored and within -1..1. Otherwise it
                // comes from the slot's team: for team 0 with won false, the winner is 1. Unscored
                // forfeit is then 1 - winner, which gives 0 here.
                if (scored && outcome.winner >= -1 && outcome.winner <= 1) winner = outcome.winner;
                else winner = won ? report.TeamOf(slot) : 1 - report.TeamOf(slot);
                forfeit = scored ? outcome.forfeit : 1 - winner;
            }
            else
            {
                // Any confirmation other than yo clears both winner and forfeit to -1.
                winner = -1;
                forfeit = -1;
            }

            // The change check has to run before the fields are overwritten below.
            bool changed = report.resultConfirmation != confirmation || report.winner != winner || report.forfeit != forfeit;
            report.resultConfirmation = confirmation;
            report.winner = winner;
            report.forfeit = forfeit;
            if (confirmation == caa.eei.yo() && scored)
            {
                changed |= report.score == null || report.score.Length != 2 || report.score[0] != outcome.score[0] || report.score[1] != outcome.score[1];
                // Cloning keeps later edits to outcome.score from reaching the report.
                report.score = (int[])outcome.score.Clone();
            }
            return changed;
        }
    }

    public sealed class MatchStartGate
    {
        public uint Epoch { get; private set; }
        public int Required { get; private set; }
        public int Confirmed { get; private set; }
        public bool Waiting { get; private set; }

        public void Begin(uint epoch, int required)
        {
            Epoch = epoch;
            Required = required;
            Confirmed = 0;
            // Required is a seat bitmask, and zero means nothing to wait for.
            Waiting = required != 0;
        }

        public bool Confirm(uint epoch, int seat, int roster)
        {
            // Stale epochs, a roster mask that differs from Required, seats outside 0..11, and
            // seats not in Required are all rejected. For example, with Required 0b101, seat 1
            // fails. Confirming the same seat twice returns true again with no change.
            if (!Waiting || epoch != Epoch || roster != Required || seat < 0 || seat >= 12 || (Required & 1 << seat) == 0) return false;
            Confirmed |= 1 << seat;
            return true;
        }

        public bool Complete { get { return Waiting && Required != 0 && (Confirmed & Required) == Required; } }
        /// <summary>
        /// True when any required seat bit is absent from the connected mask.
        /// </summary>
        public bool Missing(int connected) { return Waiting && (connected & Required) != Required; }
        public void Clear() { Waiting = false; Required = Confirmed = 0; }
    }
}
