using System.Collections.Generic;

namespace Torrinex
{
    // Text of the sound tuning, sparring offer, Stakes guide and trial history pages (Scripts/Shell/GameMenu,
    // read there as C), and the keyed notices read through Format(key, args).
    public static class Localization
    {
        public const string Empty = "";
        public const string Dash = " — ";
        public const string Slash = " / ";
        public const string Page = "Page";
        public const string Seconds = " s";

        // Range units and the number format of the tuning sliders.
        public const string Percent = "%";
        public const string RigMetres = " m";
        public const string Degrees = "°";
        public const string SoundRigSpeedUnit = " m/s";
        public const string Modified = "0.##";

        // Sound tuning (admin).
        // Slot ids of looping sounds end with this; groups and rolloff values as in SoundEvents and SoundEventProfile.
        public const string SoundLoop = "-loop";
        public const string SoundRuntime = "Playback";
        public const string SoundSelection = "Selection";
        public const string SoundOffScreen = "Off-screen";
        public const string SoundRig = "Listening Rig";
        public const string SoundSmart = "logarithmic";
        public const string SoundInverse = "linear";
        public const string WikiUrl = "https://wiki.torrinex.example/sound-tuning";
        public const string SoundLoopHandling = "Looping sound";
        public const string SoundListen = "Listen";
        public const string SoundListenHint = "play this sound through the audition voice";
        public const string SoundListenProfileHint = "play the sound with these settings";
        public const string SoundListenTag = "play";
        public const string SoundNoFile = "no file";
        public const string SoundListenStop = "Stop";
        public const string SoundListenStopHint = "stop the sound that is playing";
        public const string SoundMix = "Sound Mix";
        public const string SoundMixHint = " · review and publish your changes";
        public const string SoundMixTag = "review";
        public const string SoundVolume = "Volume";
        public const string SoundVolumeHint = "loudness of this sound, 100% as recorded";
        public const string SoundPlayback = "Recording";
        public const string SoundPlaybackHint = "the published recording or the one bundled with the game";
        public const string SoundSounds = "Published";
        public const string SoundBundled = "Bundled";
        public const string SoundToHear = "how the ";
        public const string SoundProfilesHint = " settings shape this sound";
        public const string SoundRigEntryHint = "where the listener stands while you audition";
        public const string SoundFaq = "Sound Guide";
        public const string SoundFaqHint = "how the sound settings work";
        public const string SoundRigDistance = "Distance";
        public const string SoundRigHint = "how far the sound plays from the listener";
        public const string SoundRigAngle = "Angle";
        public const string SoundRigAngleHint = "the direction the sound comes from";
        public const string SoundRigSpeed = "Speed";
        public const string SoundRigSpeedHint = "how fast the source moves";
        public const string SoundRigListener = "Listener";
        public const string SoundRigListenerHint = "hear it as your wizard or as another player";
        public const string SoundRigYou = "You";
        public const string SoundRigOther = "Another player";
        public const string SoundSelectionTitle = "Variation order";
        public const string SoundSelectionHint = "how the next recording is picked";
        public const string SoundOffScreenTitle = "Distance fall-off";
        public const string SoundOffScreenHint = "how the sound fades with distance";
        public const string SoundLocalSaving = "Saving...";
        public const string SoundPublishing = "Publishing...";
        public const string SoundPublishRetry = "Retry Publishing";
        public const string SoundPublishAll = "Publish All";
        public const string SoundMixBusy = "busy";
        public const string SoundChanges = " events";
        public const string SoundRefresh = "Refresh";
        public const string SoundReviewRefreshHint = " · check the published mix again";
        public const string SoundOpenReview = "refresh";
        public const string SoundHelp = "Help";
        public const string SoundHelpHint = "how publishing sound changes works";
        public const string SoundNoLocalChanges = "No Local Changes";
        public const string SoundReviewEmptyHint = " · change a sound to review it here";
        public const string SoundReviewDetail = ": ";
        public const string SoundCommittedNow = "published ";
        public const string SoundCheckingCommitted = "checking the published value · ";
        public const string SoundReviewNow = ", now ";
        public const string SoundMixConflictDetail = " · changed elsewhere since you started";
        public const string SoundAlreadyCommitted = " · already published";
        public const string SoundReviewDetailEnd = ".";
        public const string SoundOpeningQueue = "Opening the change queue...";
        public const string SoundReloadLocalProtection = "Discard local changes?";
        public const string SoundReloadLocalProtectionHint = "Loading the mix replaces the sound changes you have not published.";
        public const string SoundContinueAnyway = "Continue";

        // Sparring offer.
        public const string SparringTitle = "Sparring Match Found";
        public const string SparringText = "A quiet sparring match is ready. It starts by itself unless you decline.";
        public const string SparringMatchFound = "Starting in ";
        public const string SparringReadyNotice = "Sparring match starting.";
        public const string SparringAccept = "Play now";
        public const string SparringBackToMenu = "SparringDecline";
        public const string SparringDecline = "Back to the menu";

        // Stakes guide.
        public const string ChamberMechanics = "Chamber Mechanics";
        public const string LearnMechanicsHint = "the Stakes lesson in the chamber";
        public const string LearnTheBasics = "Learn the Basics";
        public const string LearnBasicsHint = "practise in the yard";
        public const string StakesRuleMobility = "Moving";
        public const string StakesRuleMobilityText1 = "Jump with ";
        public const string StakesRuleMobilityText2 = ", surge with ";
        public const string StakesRuleMobilityText3 = ".";
        public const string StakesRuleBall = "The Ember";
        public const string StakesRuleBallText1 = "Pull it to you with ";
        public const string StakesRuleBallText2 = ", stop it with ";
        public const string StakesRuleBallText3 = ", and focus with ";
        public const string StakesRuleBallText4 = " to aim.";
        public const string StakesRuleSupport = "Support";
        public const string StakesRuleSupportText = "Teammates can pass the ember and block for each other.";
        public const string StakesRuleEvasion = "Evading";
        public const string StakesRuleEvasionText1 = "Dash out of trouble with ";
        public const string StakesRuleEvasionText2 = ".";
        public const string StakesRuleStrike = "Striking";
        public const string StakesRuleStrikeText1 = "Strike the ember or a rival with ";
        public const string StakesRuleStrikeText2 = ".";
        public const string StakesRuleRecovery = "Recovering";
        public const string StakesRuleRecoveryText1 = "Roll with ";
        public const string StakesRuleRecoveryText2 = " and air-roll with ";
        public const string StakesRuleRecoveryText3 = " to land upright.";
        public const string StakesRuleFormat = "Scoring";
        public const string StakesGoalsCarry = "Goals carry over between rounds. ";
        public const string StakesGoalsOwn = "Each round is scored on its own. ";
        public const string StakesScoreImmediately = "A goal counts from any distance. ";
        public const string StakesClickScoresMargin = "A goal counts only from beyond the margin. ";
        public const string StakesPrimaryResourceHeadPosition = "Your energy shows above your head.";
        public const string StakesRuleHazards = "Hazards";
        public const string StakesRuleHazardsText = "Leaving the court costs the ember. ";
        public const string StakesHeatText = "Heat spots overheat whoever holds the ember too long.";
        public const string StakesNoHeatText = "There is no heat in this ruleset.";

        // Trial best runs and history.
        public const string TrialBestRunsTitle = "Best Runs";
        public const string BestRunsHistorySeparator = " · ";
        public const string CheckingRuns = "checking saved runs...";
        public const string RunTag = "watch";
        public const string BestRunDetail = "Best run on ";
        public const string BestRunDetailValue = ": ";
        public const string BestRunDetailRecorded = ", recorded ";
        public const string BestRunDetailLength = ", lasting ";
        public const string BestRunDetailEnd = ".";
        public const string DateUnavailable = "date unknown";
        public const string NoBestRunsTitle = "No Best Runs Yet";
        public const string NoBestRunsText = "Clear a trial and its best run is saved here.";
        public const string ReplaySingular = " saved run";
        public const string ReplayPlural = " saved runs";
        public const string RunsNotSet = " not best on this version";
        public const string RunsNotSetDetail = "Runs that are not your best stay on this device but are not listed.";
        public const string ReplayReadFailed = "Trial run could not be read: ";
        public const string ReplayUnavailableTitle = "Replay unavailable";
        public const string ReplayUnavailableText = "This run's replay could not be read.";
        public const string SaveCloudVersionsUnavailable = "Earlier trial versions are unavailable.";
        public const string CheckConnection = "Check your connection.";
        public const string VersionHistoryError = "The version history could not be loaded.";
        public const string PreviousRecords = "Previous records";
        public const string EarlierRecords = "Earlier records";
        public const string TrialHistoryTitle = "Earlier Versions";
        public const string HistorySub = " · earlier versions";
        public const string CheckingCloudHistoryTitle = "Checking History";
        public const string CheckingCloudHistoryDetail = "looking up earlier versions of the trials";
        public const string CloudHistoryUnavailable = "History Unavailable";
        public const string SignInToReviewPriorVersions = "sign in to review earlier versions";
        public const string RetrievalFailed = "Could Not Load History";
        public const string NoEarlierVersions = "No Earlier Versions";
        public const string YourScores = "Your scores in ";
        public const string MatchHistoryUnavailableText = " all come from the current version.";
        public const string Scheme = "Version";
        public const string PriorVersionsSavedWithNewest = "earlier versions (the newest is ";
        public const string OldRecordHistoricalDetail = "A record from before versions were tracked.";
        public const string BestRunHistoryDetailSeparator = " (current: ";
        public const string ReplayAvailableSuffix = " · replay saved";
        public const string LeaderboardForVersionTitle = "Leaderboard";
        public const string LeaderboardForVersionDetail = "the best runs on ";
        public const string LeaderboardForVersionDetailEnd = "";

        private static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>
        {
            ["replay.saveFailedDetail"] = "The replay could not be saved: {0}",
        };

        public static string Format(string key, params object[] args) =>
            string.Format(Keyed.TryGetValue(key, out var format) ? format : key, args);
    }
}
