namespace Torrinex
{
    // Text of the watch / room-code pages (GameMenu.Network).
    public static class Txt
    {
        public const string Empty = "";
        public const string CommaSpaceText = ", ";
        // Room codes are typed or dialled letter by letter through this alphabet (no I, O, 0 or 1 to misread).
        public const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        public const string WatchLiveGames = "WATCH LIVE GAMES";
        public const string YourChallengeFor = "Your challenge for ";
        public const string SearchingForLiveGames = "Searching for live games...";
        public const string NoWinnerPartiesAreLive = "No winner parties are live right now.";
        public const string Top = "Top ";
        public const string FromTheLastFiveMinutes = " from the last five minutes";
        public const string OneWinnerPartyIsLifeHasLowStakesOutcomeIsPending = "One winner party is live. Low stakes; the outcome is pending.";
        public const string WinnerPartiesAreLifeHasLowStakesOutcomeIsPending = " winner parties are live. Low stakes; the outcomes are pending.";
        public const string YourChallenge = "Your challenge";
        public const string GameStartIsPending = "The game start is pending.";
        public const string Full = "FULL";
        public const string BlankLineUpperCamera = "\n\n";
        public const string Refresh = "Refresh";
        public const string UpdateTheLiveGameList = "Update the live game list.";
        public const string Back = "Back";
        public const string ReturnToTheMenu = "Return to the menu.";

        public const string EnterTheFourLetterCode = "Enter the four-letter code";
        public const string EnterAFriendName = "Enter a friend's name";

        public const string TwoVsTwo = "2v2";
        public const string Matchmaking = " matchmaking";
        public const string MatchFoundStartingIn = "Match found! Starting in ";
        public const string FindingAMatch = "Finding a match...";
        public const string Room = "Room ";
        public const string CreateAPartyRoomAndChooseTheHostsClickerTimeOfDayAndOutcome = "Create a party room, then choose the hoops, the time of day and the outcome.";
        public const string ChooseShowGamesPreparingOrTimeOfDayTheHostStartsTheParty = "The host is choosing the hoops and the time of day, and starts the party.";
        public const string BlankLineMatchmakingMinimumWithAutomaticBotExpansion = "\n\nMatchmaking waits for the minimum number of players, then fills the empty seats with bots.";
        public const string YouDecideBlankLineFindAMatchMovesYouIntoAPlayfabPartyLobbyWithYourFriends = "You decide.\n\nFind a match moves you into a PlayFab Party lobby with your friends.";
        public const string SelectHostGameToCreateAVoiceEnabledRoom = "Select Host game to create a voice-enabled room.";
        public const string ChooseJoinGameTypeAFriendCodeThenPressEnterOrStart = "Choose Join game, type a friend's code, then press Enter or Start.";
        public const string CancelQueue = "Cancel queue";
        public const string ContinueInVoiceRoom = "Continue in voice room";
        public const string ContinueInPartyLobby = "Continue in party lobby";

        public const string WatchingLiveShowTheScreenMayStallAndDelayShowsTheStreamerShouldTurnOnUnderstandDelayResultReportAbuseMicAndTheAlgorithmHiddenDemoReasoningWhyAnyActiveRuleHelpsTheTableAndEnterAsALeaderToArmItForTheNextRound =
            "Watching live. The picture may stall and runs a little behind the players. Report abuse from the pause menu.";
        public const string ManualBlankLineQuickMatchBlankLineSpeakNaturallyTheTableShowsWhoIsTalking = "Quick match\n\nVoice chat is on: speak naturally, the table shows who is talking.";
        public const string TellTheGuestWhenToOpenPartyAndJoinThenPressConfirmOnGameParty = "Tell your guest to open PlayFab Party and join, then press Confirm to start the game.";
        public const string WhenAvailableOpenTheInviteInPlayfabPartyBeforeJoiningTheGameRoom = "When it arrives, open the invite in PlayFab Party before joining the game room.";

        public const string L2R2ToMoveThroughListsBlankLineSelectSearchOrFriendActionBlankLinePovRightStickToScrollLeftStickOrDpadToNavigateMenus =
            "L2 / R2 to move through lists\nSelect: search or friend action\nRight stick to scroll, left stick or D-pad to navigate menus";
        public const string R1L1ToMoveThroughListsLeftStickToChangeTheLetterX = "R1 / L1 to move through lists, left stick to change the letter, X";
        public const string TabOrLeftStickToMoveThroughListsEnterOrSToJoin = "Tab or left stick to move through lists, Enter or S to join";
    }
}
