using System.Collections.Generic;
using System.Globalization;

namespace Torrinex
{
    // Text of the trial chamber and the tutorial duel (Cutscene). S(key) reads the "commons." table.
    // N and M are named by codes: a plain stand-in for a hidden-string table, they read the one fixed placeholder of
    // caa.eei (eei.standin.cs).
    public static class Loc
    {
        public const string N = global::caa.eei.Placeholder;
        public const string M = global::caa.eei.Placeholder;
        public static readonly CultureInfo Culture = CultureInfo.InvariantCulture;
        public const string Dash = "";

        public const string SkipHintGamepad = "Hold B to skip";
        public const string SkipHintKeyboard = "Hold Esc to skip";
        public const string TutorialSecondTitle = "The Duel";
        public const string TutorialFirstCaption = "First to score wins";
        public const string TutorialSecondCaption = "Your turn";
        public const string TutorialFirstLine = "Score once to win. Catch the ember, then cast it through the ring.";
        public const string TutorialSecondLine = "That's the duel. Let's see it again.";
        public const string TutorialTimeoutLine = "Well played. The court is yours.";
        public const string TutorialGuideTitle = "Try again";
        public const string TutorialCoachBody = "Catch the ember first, then turn to face the ring before you cast.";
        public const string TutorialCoachAction = "Try again";
        // Analytics values beside "restart", "closed" and "match_ended".
        public const string TutorialMenu = "menu";
        public const string TutorialAbandon = "abandoned";
        // A CourtAudio accolade kind, as MatchReport names its moments.
        public const string TutorialAcclaim = "Hat trick";

        public static class Language
        {
            public static readonly string Goal = global::caa.eei.aNe();
            public const string IntoRingSuffix = " into the ring · ";
            public const string GoalScoresSeparator = "   ";
            public const string BallCountSeparator = " – ";
            public const string GoalYeahSuffix = " scores!";
            public const string WizardNumber = "Wizard ";
            // PlayerPrefs key suffix read back as Key(index) + ".Cleared".
            public const string StorageCleared = ".Cleared";

            public const string TrackImpact = "Impact ";
            public const string TrackImpactArrow = " → ";
            public const string TrackThreshold = "enough to pass";
            public const string TrackBelow = "below the mark";
            public const string TrackFieldMiss = "Outside the field";
            public const string TrackRelease = "Released";
            public const string TrackHeld = "Far enough";
            public const string TrackShort = "Too short";
            public const string TrackNewBest = "NEW BEST";
            public const string TrackPractice = "PRACTICE DONE";
            public const string TrackPassed = "PASSED";
            public const string TrackMiss = "MISSED";
            public const string TrackMissedRings = "Missed the rings";
            public const string TrackWentOff = "The ember left the chamber";
            public const string TrackStakes = "Out of bounds — stakes reset";
            public const string TrackShortDrop = "Dropped short";
            public const string TrackTimeUp = "TIME";
            public const string TrackStalled = "Play stalled — positions reset";
            public const string TrackStalledTeam = "Team stalled — positions reset";
            public const string TrackWizardSeat = "A WIZARD";
            public const string TrackLeft = " LEFT THE MATCH";
            // The forfeit cue starts with its prefix and never with Goal.
            public const string TrackForfeitPrefix = "FORFEIT";
            public const string TrackForfeit = "FORFEIT POINT";
            public const string TrackMercyFinal = "-point lead · mercy rule";
            public const string TrackSparkGone1 = "Spark lost by ";
            public const string TrackSparkGone2 = "";
            public const string TrackHeat1 = "";
            public const string TrackHeat2 = " overheated";
            public const string TrackDeflect = "Deflected by ";
            public const string TrackStole1 = "";
            public const string TrackStole2 = " stole the ember";
            public const string TrackCatch = "Caught by ";
            // MatchExperience.StakesEvent kinds.
            public const string TrackWhiff = "whiff";
            public const string TrackBrokeHold = "strike-break";
            public const string TrackReceived = "strike-hit";
            public const string TrackWhiffSep = " · ";
            public const string TrackFumble = "Hold broken · ";
            public const string TrackClean = "Clean strike · ";
        }

        private static readonly Dictionary<string, string> Table = new Dictionary<string, string>
        {
            ["commons.m"] = " m",
            ["commons.s"] = " s",
            ["commons.s_exclaim_r"] = " s!",
            ["commons.app_of"] = " of ",
            ["commons.finished"] = "Finished",
            ["commons.push_off"] = "Push off to start",
            ["commons.time_out"] = "Time is up",
            ["commons.tr_best_distance"] = "Best Distance Line",
            ["commons.tr_best_readout"] = "Best: ",
            ["commons.tr_cast_mark"] = "Cast Mark",
            ["commons.tr_distance_label"] = "Distance ",
            ["commons.tr_distance_line"] = "Distance Line",
            ["commons.tr_drift_cue"] = "Drift Cue",
            ["commons.tr_fell"] = "Fell after platform ",
            ["commons.tr_flight_label"] = " · flight ",
            ["commons.tr_furthest"] = "Furthest reach ",
            ["commons.tr_furthest_reach_mark"] = "Furthest Reach Mark",
            ["commons.tr_gauge_post"] = "Gauge Post",
            ["commons.tr_guideRail"] = "Guide Rail",
            ["commons.tr_height_hit"] = " m high",
            ["commons.tr_height_is"] = " is ",
            ["commons.tr_height_left"] = " · height ",
            ["commons.tr_height_readout"] = "Height ",
            ["commons.tr_in"] = " in ",
            ["commons.tr_landing_ground"] = "Landing Ground",
            ["commons.tr_launch_block"] = "Launch Block",
            ["commons.tr_launch_dais"] = "Launch dais · ",
            ["commons.tr_launch_plate"] = "Launch Plate",
            ["commons.tr_level_ember_stops_10"] = " m · the ember stops at 10 m",
            ["commons.tr_mark"] = "Height Mark",
            ["commons.tr_of"] = " of ",
            ["commons.tr_personal_best"] = "Personal Best Mark",
            ["commons.tr_plank_fell"] = "Fell off the plank",
            ["commons.tr_plank_launch"] = "Plank Launch Line",
            ["commons.tr_plank_miss"] = "Missed the plank",
            ["commons.tr_plank_runway"] = "Plank Runway",
            ["commons.tr_plank_speed_prompt"] = "Build speed along the plank, then jump from the end",
            ["commons.tr_platform"] = "Platform ",
            ["commons.tr_platforms_stop"] = " platforms",
            ["commons.tr_practice_check"] = " · practice",
            ["commons.tr_race_banner"] = "CLIMB",
            ["commons.tr_race_cue"] = "Climb the platforms",
            ["commons.tr_race_machine_prompt"] = "Climb from platform to platform as fast as you can",
            ["commons.tr_race_machines"] = ". ",
            ["commons.tr_race_platform"] = "Race Platform ",
            ["commons.tr_race_rune"] = "Race Rune ",
            ["commons.tr_race_tapering"] = "Race Pillar",
            ["commons.tr_reached_tail"] = " m, landed at ",
            ["commons.tr_roof_floor_l"] = "Roof Floor",
            ["commons.tr_saved_target"] = "Target Line",
            ["commons.tr_short"] = " m",
            ["commons.tr_start_prompt"] = "Jump to start",
            ["commons.tr_supportPost"] = "Support Post",
            ["commons.tr_tak_cue"] = "Go as high as you can",
            ["commons.tr_tallest"] = "Highest point ",
            ["commons.tr_target"] = "Target ",
            ["commons.tr_target_bar"] = "Target Bar",
            ["commons.tr_target_goal"] = " · target ",
            ["commons.tr_the_platforms"] = "Every platform reached",
            ["commons.tr_wandered"] = "Wandered off",
            ["commons.tr_wizardry_label"] = " · height ",
            ["commons.tr_wizardry_mark"] = "Peak Height Mark",
        };

        public static string S(string key) => Table.TryGetValue(key, out var text) ? text : key;
    }
}
