using System.Collections.Generic;

namespace Torrinex
{
    // Match mode names and labels (MatchModes, MatchLabel), the HUD connection label (MatchHudStatus) and the
    // trial chamber's units and object names (S(key)).
    public static class Language
    {
        public const string Empty = "";
        public const string Format = "0.#";
        public const string Times = "v";
        public const string MatchLabelSep = " · ";

        public const string ModeRanked = "Ranked ";
        public const string ModeRankedOneVOne = "Ranked 1v1";
        public const string ModeRankedTwoVTwo = "Ranked 2v2";
        public const string ModeRankedThreeVThree = "Ranked 3v3";
        public const string ModeFriendlyCup = "Friendly Cup";
        public const string ModeQuickMatch = "Quick Match ";
        public const string ModeQuickMatchOneVOne = "Quick Match 1v1";
        public const string ModeQuickMatchTwoVTwo = "Quick Match 2v2";
        public const string ModePartyMatch = "Party Match ";
        public const string ModePartyMatchLabel = "Party Match";
        public const string ModePrivate = "Private Match ";
        public const string ModePrivateMatch = "Private Match";
        public const string ModeBots = "Sparring";
        public const string ModeBotsLabel = "Sparring ";
        public const string ModeBots1v1 = " against bots";
        public const string ModeBotIs = "Sparring against a ";
        public const string ModeBotOpponent = " bot";
        public const string ModeSparring = "Sparring";
        public const string MatchDifficultyOpen = " · ";
        public const string ModeLocal = "Local Play";
        public const string ModeLocalPlay = "Local Play ";
        public const string ModeTraining = "Training";
        public const string ModePractice = "Practice";
        public const string ModeCrossPlatformParty = "Cross-Platform Party";
        public const string MatchFriendly = "Friendly Match";
        public const string MatchFreePlay = "Free Play";

        public const string RewardReasonTrainingMatches = "Training matches don't earn rewards.";
        public const string RewardReasonLocalMatches = "Local matches don't earn rewards.";
        public const string RewardReasonSparringMatches = "Matches with bots don't earn rewards.";
        public const string RewardReasonSignedInAccounts = "Only signed-in accounts earn rewards.";
        public const string RewardReasonPlayFabRecords = "Rewards are kept with your PlayFab records.";

        public const string HudBotConnection = "BOT";
        public const string HudHostConnection = "HOST";
        public const string HudPingMs = " ms";
        public const string HudPingUnknown = "— ms";

        private static readonly Dictionary<string, string> Table = new Dictionary<string, string>
        {
            ["dist.unit.cm"] = "m",
            ["hp.unit.s"] = "s",
            ["unit.p"] = "pts",
            ["trial.ceiling"] = "Ceiling",
            ["trial.far-wall"] = "Far Wall",
            ["trial.flank"] = "Flank Wall",
            ["trial.frame"] = "Backboard Frame",
            ["trial.glass"] = "Backboard",
            ["trial.glyph"] = "Guard Glyph",
            ["trial.goal.lintel"] = "Goal Lintel",
            ["trial.goal.ring"] = "Goal Ring Segment",
            ["trial.guard"] = "Guard",
            ["trial.heat.dish"] = "Heat Dish",
            ["trial.heat.gem"] = "Heat Gem",
            ["trial.heat.recess"] = "Heat Recess",
            ["trial.inlay"] = "Inlay",
            ["trial.jamb"] = "Door Jamb",
            ["trial.lane"] = "Lane Line",
            ["trial.peg"] = "Ring Peg",
            ["trial.rise"] = "Hoop Post",
            ["trial.seam"] = "Ceiling Seam",
            ["trial.shield.plate"] = "Shield Plate",
            ["trial.shield.wall"] = "Shield Wall",
            ["trial.slope"] = "Ramp",
            ["trial.square"] = "Target Square",
            ["trial.step"] = "Step",
            ["trial.support"] = "Support",
            ["trial.ward"] = "Goal Ward",
        };

        public static string S(string key) => Table.TryGetValue(key, out var text) ? text : key;
    }
}
