using System.Collections.Generic;
using System.Globalization;

namespace Torrinex
{
    // The game's general text table: menus (leaderboard, profile, shop, settings, results), the match stats HUD,
    // the replay restore service, the wizard skin presets and the tutorial yard (Onboarding).
    //
    // Onboarding reads Strings through `using static Torrinex.Strings`. A using static directive imports the members
    // and nested types declared on the type itself, not inherited ones, so only the act names Onboarding reads bare
    // are declared on Strings; everything else is declared on StringsTable, which Strings inherits. Callers still
    // write Strings.X, but names such as Time and DateTime do not collide with UnityEngine.Time and System.DateTime
    // inside Onboarding.
    //
    // The Keyed entries (hashed keys) and the members named by codes (Bf, Ii) are a plain stand-in for a hidden-string
    // table: their text is not in the project, so each reads the one fixed placeholder of caa.eei (eei.standin.cs).
    public sealed class Strings : StringsTable
    {
        private Strings() { }

        public const string FindYourSpark = "Find Your Spark";
        public const string TheSparkWalk = "The Spark Walk";
        public const string Yield = "Yield";
        public const string bonusRound = "Bonus Round";
        public const string WaitBelow = "Wait below it, then jump and catch it in the air.";
    }

    public abstract class StringsTable
    {
        private protected StringsTable() { }

        // Keyed text (WorldText, WizardSkin).
        private static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>
        {
            // WorldText: a depth-tested text shader in Resources, Unity's built-in font, the material name.
            ["hana_collector_9680467e"] = global::caa.eei.Placeholder,
            ["hana_collector_05d2511d"] = global::caa.eei.Placeholder,
            ["hana_collector_58c1f704"] = global::caa.eei.Placeholder,
            ["hana_collector_3fb93e02"] = global::caa.eei.Placeholder,
            // WizardSkin: the separator WizardSkin.TryParse splits on, and the preset names.
            ["hana_collector_333b17c3"] = global::caa.eei.Placeholder,
            ["hana_collector_1d0257cd"] = global::caa.eei.Placeholder,
            ["hana_collector_55479a81"] = global::caa.eei.Placeholder,
            ["hana_collector_17102f2d"] = global::caa.eei.Placeholder,
            ["hana_collector_bfb8d219"] = global::caa.eei.Placeholder,
            ["hana_collector_b7f6efa4"] = global::caa.eei.Placeholder,
            ["hana_collector_a2b62112"] = global::caa.eei.Placeholder,
            ["hana_collector_0abd1f1d"] = global::caa.eei.Placeholder,
            ["hana_collector_04ec9b77"] = global::caa.eei.Placeholder,
        };

        public static string Get(string key) => Keyed.TryGetValue(key, out var text) ? text : key;

        // The localised text for key, or the English fallback when the table has none.
        public static string Text(string key, string fallback) => Keyed.TryGetValue(key, out var text) ? text : fallback;

        // Formats.
        public static readonly CultureInfo Culture = CultureInfo.InvariantCulture;
        public const string Bf = global::caa.eei.Placeholder;
        public const string P2 = "0.00";
        public const string RealFormat = "0.#";
        public const string DateTime = "d MMM yyyy, HH:mm";
        public const string DateOnly = "d MMM yyyy";
        public const string ReignDateTime = "d MMM yyyy, HH:mm";
        // The shop day key, compared from one day to the next.
        public const string storeDate = "yyyy-MM-dd";

        // Separators and small pieces.
        public const string Empty = "";
        public const string slash = "";
        public const string Slash = "/";
        public const string Dash = " — ";
        public const string Dot = ". ";
        public const string Period = ".";
        public const string ColonSpace = ", ";
        public const string Separator = ", ";
        public const string SeparatorSpace = " ";
        public const string ScoreSeparator = " ";
        public const string FieldSeparator = " in the Forest, ";
        public const string listSeparator = ", ";
        public const string percent = "%";
        public const string BulletedItem = "•";
        public const string Checkmark = "✓ ";
        public const string EmptyBox = "—";
        public const string End = " games";

        // Replay restore service: object and folder names, HTTP headers, and the notes it stops its queue on,
        // which are the ReplayRestorer's own notes (a dead sign-in; a restore paused because a game started).
        public const string ReplayRestoreService = "Replay Restore Service";
        public const string ReplayDownloadsFolder = "RestoredReplays";
        public const string HeaderContentType = "Content-Type";
        public const string ContentTypeJson = "application/json";
        public const string HeaderPlayFabTicket = "X-Authorization";
        public const string HeaderRetryAfter = "Retry-After";
        public const string HeaderCachePragma = "Pragma";
        public const string CachePragmaNoCache = "no-cache";
        public const string HeaderRange = "Range";
        public const string RangePrefix = "bytes=";
        public const string RangeSuffix = "-";
        public const string ReplayRestoreSignedOut = "Sign in to restore your uploaded matches.";
        public const string ReplayRestoreAccountChanged = "The account changed while the request was running.";
        public static string ReplayRestoreFailed => global::caa.eei.Zx();
        public static string ReplayRestoreBusyGame => global::caa.eei.bhn();

        // Match stats HUD (LiveMatchStatsHud) and local bot team labels.
        public static class Time
        {
            public const string StatsTimed = "MATCH STATS";
            public const string StatName = "Wizard";
            public const string StatScore = "Score";
            public const string StatPoints = "Points";
            public const string StatGoals = "Goals";
            public const string StatAssists = "Assists";
            public const string StatSaves = "Saves";
            public const string StatPing = "Ping";
            public const string StatLoss = "Loss";
            public const string Blue = "BLUE";
            public const string Red = "RED";
            public const string PointSuffix = " point";
            public const string PointsSuffix = " points";
            public const string Bot = "bot";
            public const string Local = "local";
            public const string PercentSign = "%";
            // What ControlBindings.Label returns for an action with no binding.
            public const string Unbound = "None";
            public const string HoldStatsPrefix = "Hold ";
            public const string HoldStatsSuffix = " for match stats";
            public const string StatsClientHint = "Ping and loss are measured between you and the host.";
            public const string StatsPeerHint = "Ping and loss are measured between the players.";
            public const string StatsBindingPrefix = " · hold ";
            public const string StatsBindingSuffix = " to keep this open";
            public const string TeamSizeSeparator = "v";
        }
        public const string Wizard = "Wizard ";

        // Settings (GameMenu.5, ControllerSettings).
        public const string settings = "Settings";
        public const string back = "back to the settings";
        public const string Change = "Press ";
        public const string SettingsTrySave = " to keep or undo these settings";
        public const string SettingsTryStart = "Try These Settings";
        public const string Changes = " changes · configuration ";
        public const string ChangesEmpty = "No Saved Settings";
        public const string ChangesEmptyText = "Settings are recorded here each time you change them.";
        public const string SettingsUnchanged = "current";
        public const string Page = "Page";
        public const string ControlApprovalLine = " has to agree to the new controls first.";
        public const string TeammateSingular = "teammate";
        public const string TeammatePlural = "teammates";

        // Leaderboard, rating history, grimoire.
        public const string Leaderboard = "Leaderboard";
        public const string CasualQueue = "Casual";
        public const string CompetitiveQueue = "Competitive";
        public const string CompetitiveQueueV2 = "Competitive II";
        public const string GettingStandings = "Getting the standings...";
        public const string StandingsFromSimulation = " standings, from the rating simulation";
        public const string StandingsFromLastMatch = "Standings as of the last rated match";
        public const string StandingsType = "Standings";
        public const string CurrentStandings = "the current standings of this queue";
        public const string AllStandings = "every ranked player";
        public const string Via = "";
        public const string BracketResults = " results";
        public const string WinsCountTowardStanding = "Every rated match counts toward your first standing.";
        public const string MedalRank = "#";
        public const string UnrankedStanding = "Unranked";
        public const string Win = " win · ";
        public const string Wins = " wins · ";
        public const string Loss = " loss";
        public const string Losses = " losses";
        public const string YouMark = " (you)";
        public const string Champion = " ♛";
        public const string CurrentSov = "sovereign";
        public const string NobodyInSimulation = "Nobody in the ";
        public const string SimulationPeriod = " simulation yet.";
        public const string NobodyOnTheBoardYet = "Nobody on the board yet.";
        public const string PlayAnyRankedQueue = "Play any ranked queue to appear here.";
        public const string Grimoire = "Grimoire";
        public const string OneSovereignKept = "one sovereign kept";
        public const string NoSovereignsKept = "no sovereigns yet";
        public const string SovereignsKept = " sovereigns kept";
        public const string RatingHistory = "Rating History";
        public const string ReadRecentChanges = "your recent rating changes";
        public const string Loading = "Loading...";
        public const string TryAgain = "Try Again";
        public const string OfflineLeaderboard = "The leaderboard could not be reached.";
        public const string OfflineHistory = "Your rating history could not be reached.";
        public const string GettingMatches = "Getting your matches...";
        public const string RecentRatedMatches = "Your most recent rated matches";
        public const string CurrentQueue = "the queue these matches were played in";
        public const string NoRatedMatchesYet = "No Rated Matches Yet";
        public const string FinishOneOfTheseQueues = "Finish a match in one of these queues.";
        public const string Won = "Won";
        public const string Lost = "Lost";
        public const string PlacedFull = "after ";
        public const string NewestRatedMatches = "Newer Matches";
        public const string OlderRatedMatches = "Older Matches";
        public const string AllReignsRetained = "Every sovereign who held the crown, and for how long.";
        public const string OrderedBy = "Order";
        public const string LatestFirst = "Latest first";
        public const string LongestFirst = "Longest reign first";
        public const string NoSovereignsYet = "No Sovereigns Yet";
        public const string FirstWinnerAppearsHere = "The first ranked champion appears here.";
        public const string Reigning = " ♛";
        public const string FirstCrowned = "First crowned ";
        public const string Reign = " reign";
        public const string Reigns = " reigns";
        public const string HistoryIncompleteIfNeeded = "";
        public const string Open = "Open";
        public const string UnknownSovereign = "Unknown Sovereign";
        public const string ReignNotFound = "This sovereign is no longer on the board.";
        public const string HeldFor = " in all, over ";
        public const string ReignHeld = " reign";
        public const string ReignsHeld = " reigns";
        public const string UnbrokenReign = ", still reigning";
        public const string ReignEnded = "";
        public const string CurrentReign = " (current)";
        public const string CrownedPrevious = "Crowned ";
        public const string UntilNow = ", still holding the crown.";
        public const string Until = " until ";
        public const string NoCompleteHistoryYet = "No Reigns Recorded";
        public const string CrownHasntChanged = "The crown has not changed hands yet.";
        public const string Previous = "earlier reigns";
        public const string SomePastReignsMissing = " Some older reigns are missing.";
        public const string DayShort = "d ";
        public const string HourSuffix = "h";
        public const string HourShort = "h ";
        public const string MinuteShort = "m";
        public const string UnderMinute = "under a minute";
        // The sovereign's crown, as SpecialEntitlements names it.
        public const string SovereignCrown = SpecialEntitlements.SovereignHat;
        public const string GrimoireCard = "Grimoire Card";
        public const string DragToRotate = "Drag to turn the crown. Hold the top spot to wear it.";
        public const string LastMatchChampion = "Champion Card";
        public const string ChampionHeading = "CHAMPION";
        public const string CurrentRating = "Rating ";
        public const string TheirSkin = "Their look, as they last played.";
        public const string ChampionPreview = "Champion Preview";

        // Profile, court goals, daily court.
        public const string Profile = "Profile";
        public const string Level = "Level ";
        public const string Career = "Career";
        public const string Match = "your match record and rewards";
        public const string CourtGoals = "Court Goals";
        public const string Training = "Court Secrets";
        public const string ReplayLibrary = "Replay Library";
        public const string SeeTheMatchesYourDevice = "the matches saved on this device";
        public const string SeeCommunityStandings = "the community standings";
        public const string DailyCourt = "Daily Court";
        public const string SignInForTodaysChallenge = "Sign in for today's challenge.";
        public const string GettingTodaysChallenge = "Getting today's challenge...";
        public const string DailyCourtUnavailable = "Today's challenge is not available in this build.";
        public const string ScoredForTodaysSeed = "Your best today: ";
        public const string AttemptForTodaysSeed = "You tried today's challenge. ";
        public const string NoAttemptForTodaysSeed = "Not tried yet. ";
        public const string BrowseCourtGoalsForFriends = "Be the first to play it today.";
        public const string BrowseCourtGoalsFriends = "Friends who played: ";
        public const string TodaysLead = " Today's lead: ";
        public const string InToday = " played today";
        public const string WithinGrimoires = "";
        public const string Play = "play";
        public const string OpenDaily = "open";
        public const string MemoryFields = "";
        public const string InTheKingdom = " in the Kingdom";
        public const string MainGoalCommaEasy = " · easy ";
        public const string ComaRegular = ", regular ";
        public const string ComaHard = ", hard ";
        public const string Golden = ", golden goal";
        public const string GoldenStay = " (done)";
        public const string ForCraftingAndTrial = ".";
        public const string Memory = "Court";
        public const string SwitchFields = "switch between the Forest and the Kingdom";
        public const string Done = "Done: ";
        public const string Mine = "Yours: ";
        public const string NotAttempted = "Not attempted.";
        public const string SharedSeedNoScore = "Practice only: no shared scores.";
        public const string Leader = "Leader: ";
        public const string YouTag = " (you)";
        public const string ReadingLeader = "Reading the leader...";
        public const string AvailableThrough = "Scores open when this trial is published.";
        public const string Yours = "yours";
        public const string ThisWeek = "This Week";
        public const string Twelve = "Twelve secrets are hidden in the courts.";
        public const string ForYourCurrentServer = " found in the Forest";

        // Results and replays (Presentation/GameMenu, Leaderboard).
        public const string MatchReplayUnavailable = "This match's replay is not available.";
        public const string ReplayInvalid = "Replay Unreadable";
        public const string ReplayCorrupt = "This replay file is damaged and cannot be played.";

        // Campaign shop (GameMenu.Shop).
        public const string apparelHatSlot = "hat";
        public const string apparelRobeSlot = "chest";
        public const string apparelEffectsSlot = "trail";
        public const string ShopHat = "hat";
        public const string ShopRobe = "robe";
        public const string ApparelArt = "Loading the art...";
        public const string ApparelSaving = "Save ";
        public const string buy = " sparks with the set";
        public const string Ii = global::caa.eei.Placeholder;
        public const string megacancel = "Back";
        public const string close = "CampaignClose";
        public const string ConfigurationPreview = "preview sparks";
        public const string virtualSuffix = "sparks";
        public const string OpenMoneyShop = "Get Sparks";
        public const string store = "Store";
        public const string RulesRefresh = "⟳";
        public const string SalonTitle = "The Salon";
        public const string ApparelIntro = "This season's outfits. Buy a piece, or the whole set for less.";
        public const string WardrobeComplete = "You own the whole set";
        public const string PaidSetComplete = "The complete set";
        public const string MoreAvailable = "Complete the set";
        public const string currentSetOwned = "You own every piece of this set.";
        public const string currentSetUnavailable = "Every piece, at the set price";
        public const string ApparelIncluded = " of 3 pieces owned";
        public const string CollectionOwned = "Owned";
        public const string ApparelEmpty = "Buy the Set";
        public const string ApparelAdd = "Buy the Rest";
        public const string PreviewWithGold = "Preview: purchases use preview sparks and nothing real is charged.";
        public const string OutfitGoldTransfer = "Sparks are bought in the store and spent here.";
        public const string ApparelIncludesSubtitle = "Includes";
        public const string ApparelRotates = "The salon's outfits change with the season.";
        public const string apparelWear = "CampaignWear";
        public const string FinishSetting = "Wear It";
        public const string apparelBuyOutfit = "CampaignBuyOutfit";
        public const string BuyMoney = "Buy for";
        public const string BuyCurrenciesInStore = "CampaignStore";
        public const string unchanged = "Nothing was bought.";
        public const string apparelOwned = "OWNED";
        public const string ShopEquipped = "Now wearing it.";
        public const string ShopUnchanged = "Nothing changed.";
        public const string ShopBought = "Bought. It is in your wardrobe.";
        public const string buyCredits = "You need ";
        public const string configurationCma = " more sparks.";
        public const string UnavailableNow = "This outfit is not on sale right now.";
        public const string confirmStore = "The store did not confirm the purchase. Check your wardrobe before trying again.";
        public const string PaidSet = "Buy the Set?";
        public const string RemainingPieces = "Buy the Rest?";
        public const string Five = "3 pieces";
        public const string PiecesSuffix = " pieces";
        public const string ItemsFor = " for ";
        public const string virtualCredits = " sparks";
        public const string WillHave = ". You will have ";

        // Tutorial yard (Onboarding): object names, resources and formats.
        public const string ActsCompletedKey = "onboarding.actsCompleted";
        public const string FixturesName = "Onboarding Fixtures";
        public const string FlareName = "Onboarding Flare";
        public const string HudName = "Onboarding HUD";
        public const string CardName = "Onboarding Card";
        public const string CardShadeName = "Card Shade";
        public const string CardPanelName = "Card Panel";
        public const string CardEdgeName = "Card Edge";
        public const string CardButtonRowName = "Card Buttons";
        public const string PlateName = "Plate";
        public const string BannerRuleName = "Banner Rule";
        public const string CueRowName = "Cue Row";
        public const string PromptRowName = "Prompt Row";
        public const string IntroPromptRowName = "Intro Prompts";
        public const string IntroContinueName = "Intro Continue";
        public const string StepDotName = "Step Dot ";
        public const string GlyphNamePrefix = "Glyph ";
        public const string HudFontPath = "Fonts/Graph35-Regular_Lt";
        public const string HudBoldFontPath = "Fonts/Graph35-Heavy_Lt";
        public const string BuiltinFontName = "LegacyRuntime.ttf";
        // Change keys: the HUD is rebuilt only when one of these values changes.
        public const string HudSignatureFormat = "{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}|{11}|{12}|{13}|{14}|{15}";
        public const string HudFadeFormat = "{0}|{1}|{2}|{3}";
        // Why a release would or would not go through the hoop.
        public const string ThroughTooSlowFormat = "too slow or too close: launch {0}, {1:0.0} m to the hoop";
        public const string ThroughShortFormat = "falls {0:0.0} m short after {1:0.00} s (launch {2})";
        public const string ThroughResultFormat = "reaches the hoop after {0:0.00} s, {1:0.0} m high, {2:0.00} m off centre (launch {3})";
        // Log lines.
        public const string ExitLog = "[Onboarding] exit at act ";
        public const string LeftTutorialLog = "[Onboarding] left the tutorial: scheme ";
        public const string FreePlayLogLabel = ", free play ";
        public const string StepLogLabel = ", act ";
        public const string StepSeparator = ".";
        public const string PhaseSeparator = ", phase ";
        public const string PageLogLabel = ", menu ";
        public const string NoMenuLog = "closed";
        public const string StackLogLabel = "\n";
        // TutorialAnalytics pass reasons and the accolade CourtAudio plays for a big finish.
        public const string PassReasonStep = "step";
        public const string PassReasonUp = "faster";
        public const string PassReasonDown = "slower";
        public const string Accolade = "Hat trick";

        // FlightBeat holds an Onboarding.Beat name (beat.ToString()), or one of the beats set directly.
        public const string JumpBeat = "Jump";
        public const string AirJumpBeat = "AirJump";
        public const string RiseBeat = "Rise";
        public const string ClimbBeat = "Climb";
        public const string FlyAtHoopBeat = "FlyAtHoop";
        public const string ReleaseBeat = "Release";
        public const string BrakeBeat = "Brake";
        public const string DashBeat = "Dash";
        public const string StretchBeat = "Stretch";
        public const string ReleaseBrakeBeat = "ReleaseBrake";
        public const string IncomingBeat = "Incoming";
        public const string StrikeBeat = "Strike";
        public const string CameraBeat = "Camera";
        // Also the "Catch" beat name and the prompt label for Pull.
        public const string CatchWord = "Catch";

        // Cue words (big) and their notes (small).
        public const string CueNowWord = "NOW";
        public const string CueKeep = "KEEP GOING";
        public const string CueLetGo = "LET GO";
        public const string CueWait = "WAIT";
        public const string CueSteady = "STEADY";
        public const string CuePress = "PRESS";
        public const string CueCoast = "COAST";
        public const string CueJump = "JUMP";
        public const string CueLean = "LEAN IN";
        public const string CueLevelOut = "LEVEL OUT";
        public const string CueLookDown = "LOOK DOWN";
        public const string CueLookUp = "LOOK UP";
        public const string CueStretch = "STRETCH";
        public const string CueTurnAround = "TURN AROUND";
        public const string CueTurnBack = "TURN BACK";
        public const string CueTurnWord = "TURN";
        public const string CueBackToSpot = "BACK TO YOUR SPOT";
        public const string RunNote = "Hold Sprint to run.";
        public const string RunBedNote = "Sprint at the bed.";
        public const string RunGlideNote = "Sprint to build speed for the glide.";
        public const string LetGoBoostNote = "Let go of Sprint.";
        public const string LetGoStickNote = "Let go of the stick and slow down.";
        public const string PressBoostNote = "Press Sprint.";
        public const string StopHereNote = "Stop here.";
        public const string WalkOnNote = "Walk onto the mark.";
        public const string JumpNote = "Jump.";
        public const string AirJumpNote = "Jump again in the air.";
        public const string ForwardNote = "Move toward the hoop.";
        public const string KeepGoingNote = "Keep sprinting.";
        public const string WaitForItNote = "Wait for it to come to you.";
        public const string LetGoFirstNote = "Let go first, then press again.";
        public const string CatchNote = "Pull it in.";
        public const string HoldNote = "Hold Pull to keep it.";
        public const string SwingNote = "Keep holding as it swings round.";
        public const string ReleaseNowNote = "Release it now.";
        public const string ReleaseAimNote = "Aim at the hoop, then release.";
        public const string HoldGlideNote = "Hold Glide.";
        public const string HoldStillNote = "Hold still on the brake.";
        public const string LetGoGlideNote = "Let go of Glide to land.";
        public const string TurnBackNote = "Turn back toward the ember.";
        public const string SlideForwardNote = "Slide forward on the brake.";
        public const string SlideBackNote = "Slide back on the brake.";
        public const string BrakeNote = "Hold Stop to brake.";
        public const string StretchNote = "Stretch out to reach it.";
        public const string ReleaseBrakeNote = "Let go of Stop.";
        public const string ReturnNote = "Pull it back to you.";
        public const string ApproachNote = "Walk up to it.";
        public const string DashNote = "Dash through it.";
        public const string CameraNote = "Move the camera until the hoop is in view.";
        public const string ClimbNote = "Sprint to climb.";
        public const string ClimbHigherNote = "Keep climbing, higher.";
        public const string SkyJumpNote = "Jump off the ground.";
        public const string SkyRiseNote = "Sprint up to meet it.";
        public const string RiseNote = "Sprint to rise.";
        public const string FlightAirJumpNote = "Jump again to stay up.";
        public const string FlightCatchNote = "Pull it in while you fly.";
        public const string LandNote = "Let go and land.";
        public const string SkyLeanNote = "Lean toward the hoop.";
        public const string SkyLevelNote = "Level out under the hoop.";
        public const string FlyNote = "Fly toward the hoop.";
        public const string BackToSpotNote = "Walk back to the glowing spot.";

        // Spoken lines.
        public const string SprintFirst = "Sprint onto the mark first.";
        public const string FaceTheEmber = "Face the ember to catch it.";
        public const string CatchMissed = "It got past you. The next one is coming.";
        public const string CatchMissedFacing = "It got past you. Turn to face it before you pull.";
        public const string DashNow = "Dash now!";
        public const string CaughtInFlight = "Caught in flight!";
        public const string DroppedInFlight = "You dropped it in the air. Hold Pull until you land.";
        public const string LandUpright = "Land on your feet: let go of Sprint before you touch down.";
        public const string SkyShotDropped = "You dropped it. Catch it in the air and shoot before you land.";
        public const string CatchBeforeFlying = "Catch the ember before you take off.";
        public const string ShootFromTheAir = "Shoot it from the air, not from the ground.";
        public const string SkyShotHint = "Jump, catch it at the top, and release toward the hoop.";
        public const string BackToSpot = "Back to your spot.";
        public const string FellOffYard = "You fell off the yard. Back to the start.";
        public const string StrikeNotCatch = "Strike it, don't catch it.";
        public const string StrikeWide = "Struck, but wide of the hoop. Aim first.";
        public const string StrikeMissed = "Missed. Strike as it reaches you.";
        public const string LiftTooLow = "Not high enough. Jump, then sprint to lift yourself.";
        public const string LiftFell = "You fell. Jump and sprint up onto the platform.";

        // Land (success) and Miss (retry) lines.
        public const string CastLanded = "Through the hoop. That's a cast.";
        public const string CastMissed = "Missed the hoop. Aim higher and release again.";
        public const string BrakeLanded = "Stopped with the ember in hand.";
        public const string BrakeMissed = "You slid past. Hold Stop sooner.";
        public const string GlideLanded = "A clean glide and a soft landing.";
        public const string StrikeLanded = "Struck through the hoop!";
        public const string LiftLanded = "Up and on the platform.";
        public const string SkyShotLanded = "A sky shot! Caught and scored in the air.";
        public const string SkyShotMissed = "Missed. Catch it at the top and aim before you release.";

        // Situation names (Onboarding.SituationTitles).
        public const string MarkName = "The Mark";
        public const string BedName = "The Bed";
        public const string CatchName = "The Catch";
        public const string GlideName = "The Glide";
        public const string CastName = "The Cast";
        public const string BrakeName = "The Brake";
        public const string SpringName = "The Spring";
        public const string StrikeName = "The Strike";
        public const string DashName = "The Dash";
        public const string LiftName = "The Lift";
        public const string ColumnName = "The Column";
        public const string SkyShotName = "The Sky Shot";

        // Intro cards: eyebrow, title, sentence; then the goal line and the control prompts.
        public const string IntroEyebrowPrefix = "";
        public const string MarkEyebrow = "ACT 1 · STEP 1";
        public const string MarkTitle = "Stand on the mark";
        public const string MarkSentence = "Sprint to the glowing mark, then stop and stand on it.";
        public const string MarkGoal = "Sprint to the mark and stand still on it.";
        public const string MarkPrompt = "Sprint";
        public const string BedEyebrow = "ACT 1 · STEP 2";
        public const string BedTitle = "Onto the bed";
        public const string BedSentence = "Run at the bed and jump to land on it.";
        public const string BedGoal = "Jump onto the bed.";
        public const string BedPrompt = "Jump";
        public const string CatchEyebrow = "ACT 1 · STEP 3";
        public const string CatchTitle = "Catch the ember";
        public const string CatchSentence = "When the ember comes to you, pull it in and hold it.";
        public const string CatchGoal = "Pull the ember in and hold it.";
        public const string CatchPrompt = "Pull";
        public const string GlideEyebrow = "ACT 1 · STEP 4";
        public const string GlideTitle = "Glide";
        public const string GlideSentence = "Sprint off the edge, then glide down to the far side.";
        public const string GlideGoal = "Glide across and land on your feet.";
        public const string GlideSprintPrompt = "Sprint";
        public const string GlidePrompt = "Glide";
        public const string GlideDemoFirstHalf = "Watch: a run-up at full sprint...";
        public const string GlideDemoSecondHalf = "...then a long glide to the far side.";
        public const string CastEyebrow = "ACT 2 · STEP 1";
        public const string CastTitle = "Cast through the hoop";
        public const string CastSentence = "Hold the ember, look up at the hoop, and release.";
        public const string CastGoal = "Aim at the hoop and release the ember through it.";
        public const string CastAimPrompt = "Aim";
        public const string CastPullPrompt = "Hold / release";
        public const string BrakeEyebrow = "ACT 2 · STEP 2";
        public const string BrakeTitle = "Brake";
        public const string BrakeSentence = "Catch the ember on the run, then brake so you keep it.";
        public const string BrakeGoal = "Catch it and brake to a stop.";
        public const string BrakePullPrompt = "Pull";
        public const string BrakeStopPrompt = "Brake";
        public const string SpringEyebrow = "ACT 2 · STEP 3";
        public const string SpringTitle = "Spring";
        public const string SpringSentence = "Brake hard, then let go to spring forward.";
        public const string SpringGoal = "Brake, then spring away.";
        public const string SpringPrompt = "Brake / spring";
        public const string StrikeEyebrow = "ACT 2 · STEP 4";
        public const string StrikeTitle = "Strike";
        public const string StrikeSentence = "Don't catch this one: strike it through the hoop as it reaches you.";
        public const string StrikeGoal = "Strike the ember through the hoop.";
        public const string StrikePrompt = "Strike";
        public const string DashEyebrow = "ACT 3 · STEP 1";
        public const string DashGoal = "Dash through the ember";
        public const string DashSentence = "Dash at the ember to knock it loose.";
        public const string DashPrompt = "Dash";
        public const string LiftEyebrow = "ACT 3 · STEP 2";
        public const string LiftTitle = "Lift";
        public const string LiftSentence = "Jump, then sprint in the air to lift yourself onto the platform.";
        public const string LiftGoal = "Climb onto the platform.";
        public const string LiftSurgePrompt = "Lift";
        public const string JumpPrompt = "Jump";
        public const string ColumnEyebrow = "ACT 3 · STEP 3";
        public const string ColumnTitle = "The column";
        public const string ColumnSentence = "Fly up the column of light, catch the ember at the top, and bring it down.";
        public const string ColumnGoal = "Climb the column and catch the ember.";
        public const string ColumnSurgePrompt = "Climb";
        public const string SkyShotEyebrow = "ACT 3 · STEP 4";
        public const string SkyShotTitle = "Sky shot";
        public const string SkyShotSentence = "Catch the ember in the air and shoot it through the hoop before you land.";
        public const string SkyShotGoal = "Catch in the air and score before you land.";
        public const string SkyPullPrompt = "Catch";
        public const string SkySurgePrompt = "Rise";
        public const string SkyForwardPrompt = "Lean";
        public const string ConfirmControl = "Confirm";
        public const string ContinueLabel = "Continue";
        public const string PointEyebrow = "BONUS";
        public const string PointTitle = "Training target";
        public const string PointSentence = "One more: hit the training target for a bonus point.";
        public const string PointButton = "Try it";

        // Pass banner and pace.
        public const string BannerEyebrowGuided = "GUIDED PASS";
        public const string BannerEyebrowFull = "NEXT PASS";
        public const string BannerTitleGuided = "Slow motion";
        public const string BannerTitleFull = "Full speed";
        public const string BannerCaptionTwoPass = "Once slowly with cues, then at full speed.";
        public const string BannerCaptionGuided = "The cues tell you when. Follow them.";
        public const string BannerCaptionFull = "No cues this time. Do it on your own.";
        public const string SlowMotionLabel = "SLOW MOTION";
    }
}
