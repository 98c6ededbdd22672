namespace Torrinex
{
    /// A duel ends early once one side leads by the mercy margin, except in the tutorial's
    /// scripted match.
    public static class MercyRule
    {
        public const int Margin = 8;

        public static bool Applies(Courtyard world) =>
            world != null && world.Trials.Duel && world.Trials.Match.GoalEndsMatchFor < 0 && !world.TutorialActive;

        public static bool EndedMatch(MatchReport report) =>
            report != null && report.complete && report.forfeit < 0 && report.score != null && report.score.Length == 2
            && System.Math.Abs(report.score[0] - report.score[1]) >= Margin;
    }
}
