using UnityEngine;

namespace Torrinex
{
    /// The duel's clock and result. When the clock runs out play goes on until the ember lands
    /// (the last play); a tie then goes to overtime, where the next goal decides. A deciding
    /// goal (overtime, mercy, or a tutorial's goal that ends the match) holds the match open
    /// while the goal is celebrated, and Conclude ends it.
    public class DuelMatch
    {
        public const int LastPlayFlag = 1, OvertimeFlag = 2, DecidingFlag = 4, FinishedFlag = 8, MercyFlag = 16;

        public float Length { get; set; } = 180f;
        // Seconds the last play may run before the clock ends it anyway (0 = until the ember lands).
        public float RoundEnd { get; set; }
        public float Elapsed { get; private set; }
        public float OvertimeElapsed { get; private set; }
        public float Remaining => Mathf.Max(0f, Length - Elapsed);
        public bool LastPlay { get; private set; }
        public bool Overtime { get; set; }
        // Seconds overtime may run before the match ends drawn (0 = until a goal).
        public float OvertimeLength { get; set; } = 180f;
        public bool Deciding { get; private set; }
        public bool Finished { get; private set; }
        public bool EndedByMercy { get; private set; }
        public int Winner { get; private set; } = -1;
        // The team whose goal ends the match outright (-1 = off).
        public int GoalEndsMatchFor { get; set; } = -1;
        float lastPlayFor;
        int score0, score1;

        public int Flags =>
            (LastPlay ? LastPlayFlag : 0) | (Overtime ? OvertimeFlag : 0) | (Deciding ? DecidingFlag : 0)
            | (Finished ? FinishedFlag : 0) | (EndedByMercy ? MercyFlag : 0);

        public void Reset(float seconds)
        {
            Length = seconds;
            Elapsed = 0; OvertimeElapsed = 0f; lastPlayFor = 0f;
            LastPlay = Overtime = Deciding = Finished = EndedByMercy = false;
            Winner = -1; score0 = score1 = 0;
        }

        // Advances the clock. True when time is up and play restages: the match was decided on
        // the clock, or a tie goes to overtime.
        public bool Tick(double dt, int score0, int score1, bool landed)
        {
            if (Finished || Deciding) return false;
            this.score0 = score0; this.score1 = score1;
            Elapsed += (float)dt;
            if (Overtime)
            {
                OvertimeElapsed += (float)dt;
                if (OvertimeLength <= 0f || OvertimeElapsed < OvertimeLength) return false;
                End(-1);
                return true;
            }
            if (!LastPlay)
            {
                if (Elapsed < Length) return false;
                LastPlay = true;
                lastPlayFor = 0f;
            }
            lastPlayFor += (float)dt;
            if (!landed && (RoundEnd <= 0f || lastPlayFor < RoundEnd)) return false;
            LastPlay = false;
            if (score0 != score1) End(score0 > score1 ? 0 : 1);
            else Overtime = true;
            return true;
        }

        // A goal for `team` with the scores after it. True when it ends the match at once.
        public bool Goal(int team, int score0, int score1, int mercyMargin)
        {
            if (Finished) return false;
            this.score0 = score0; this.score1 = score1;
            if (LastPlay && score0 != score1) { LastPlay = false; End(score0 > score1 ? 0 : 1); return true; }
            if (Overtime || team == GoalEndsMatchFor) { Winner = team; Deciding = true; return false; }
            if (mercyMargin > 0 && Mathf.Abs(score0 - score1) >= mercyMargin)
            {
                EndedByMercy = true; Winner = score0 > score1 ? 0 : 1; Deciding = true;
            }
            return false;
        }

        public void Conclude()
        {
            if (Finished) return;
            End(Winner >= 0 ? Winner : score0 == score1 ? -1 : score0 > score1 ? 0 : 1);
        }

        // A replica's clock and result from the host's snapshot.
        public void ApplyNetwork(float remaining, float overtimeElapsed, int flags, int winner)
        {
            Elapsed = Mathf.Max(0f, Length - remaining);
            OvertimeElapsed = overtimeElapsed;
            LastPlay = (flags & LastPlayFlag) != 0;
            Overtime = (flags & OvertimeFlag) != 0;
            Deciding = (flags & DecidingFlag) != 0;
            Finished = (flags & FinishedFlag) != 0;
            EndedByMercy = (flags & MercyFlag) != 0;
            Winner = winner;
        }

        public void Forfeit(int winner) { EndedByMercy = false; End(winner); }

        void End(int winner)
        {
            Winner = winner;
            Deciding = LastPlay = false;
            Finished = true;
        }
    }
}
