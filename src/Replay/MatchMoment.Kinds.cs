namespace Torrinex
{
    public sealed partial class MatchMoment
    {
        // The kinds MatchReport and MatchExperience award under, as the replay reads them.
        public const string Goal = "Goal";
        public const string Save = "Save";
        /// <summary>A knockdown: the knockout the replay marks on its timeline.</summary>
        public const string SmashKo = "knockdown";
        /// <summary>A body deflection of the Ember: a body hit in the soundtrack.</summary>
        public const string Bump = "deflection";
    }
}
