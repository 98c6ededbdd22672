namespace Torrinex
{
    // Text of the party card, camera tuning, player search/overview and post-match lobby pages (Runtime/GameMenu.2).
    // DialogButton and PostButton take an object name, then the label.
    public static class Is
    {
        public const string Nothing = "";
        public const string Separator = " · ";
        public const string ListSeparator = ", ";
        public const string Divider = " · ";
        public const string StageSeparator = ":";
        public const string AccoladeSeparator = " · ";

        // Range formats: value shown with ToString(format).
        public const string ValueFormat = "0.0";
        public const string AltFormat = "0.00";

        // Party member card.
        public const string Rejoin = "Rejoin";
        public const string PartyChat = "Party chat";
        public const string AddFriend = "Add friend";
        public const string SendRequest = "Send friend request";
        public const string Silence = "Mute";
        public const string MuteHelp = "Mute their chat";
        public const string UnmuteHelp = "Unmute their chat";
        public const string ReportParty = "Report a problem";
        public const string MakeLeader = "Make leader";
        public const string RemoveMember = "Remove from party";
        public const string Close = "Close";
        public const string CloseHelp = "Close";
        public const string YouSuffix = " (you)";

        // Camera.
        public const string Camera = "Camera";
        public const string CameraSubtitle = "How the camera follows your wizard.";
        public const string OrbitSection = "Orbit";
        public const string LookSpeed = "Look speed";
        public const string LookSpeedHelp = "how fast the camera turns";
        public const string TreeTitle = "Trees";
        public const string TreeHelp = "trees between you and the camera";
        public const string TreeShown = "Shown";
        public const string TreeHidden = "Hidden";
        public const string ChaseOrbitSection = "Chase & Orbit";
        public const string ChaseSection = "Chase";
        public const string CameraTuning = "Camera Tuning";
        public const string CameraTuningHelp = "fine-tune the camera rig";
        public const string AdminTag = "admin";
        public const string PersonalControls = "Personal Controls";
        public const string PersonalControlsHelp = "how your wizard answers the sticks";
        public const string PersonalControlsSubtitle = "These settings stay on this device.";
        public const string ResetCamera = "Reset camera";
        public const string ResetCameraHelp = "put the camera settings back to their defaults";
        public const string CameraTuningSubtitle = "Changes apply at once.";
        public const string ProfileSection = "Profile";
        public const string ProfileTitle = "Camera profile";
        public const string ProfileHelp = "the built-in rig or the prefab rig";
        public const string Builtin = "Built-in";
        public const string Prefab = "Prefab";
        public const string FollowSection = "Follow";
        public const string PoseTitle = "Follow pose";
        public const string PoseHelp = "where the camera sits behind you";
        public const string BuiltinPose = "Built-in";
        public const string PrefabPose = "Prefab";
        public const string SwordSection = "Sword";
        public const string SwordPoseTitle = "Sword pose";
        public const string SwordPoseHelp = "where the camera sits while you swing";
        public const string MountTitle = "Mount";
        public const string MountHelp = "cycle the camera mount";
        public const string MountValue = "Next";
        public const string PitchSection = "Pitch";
        public const string PitchTitle = "Vertical look";
        public const string PitchHelp = "which way up and down turns the camera";
        public const string PitchNormal = "Normal";
        public const string PitchInverted = "Inverted";
        public const string ResetSection = "Reset";
        public const string ResetTuning = "Reset tuning";
        public const string ResetTuningHelp = "put the camera tuning back to its defaults";
        public const string ResetControls = "Reset controls";
        public const string ResetControlsHelp = "put the personal controls back to their defaults";
        public const string ConfirmResetTitle = "Reset controls?";
        public const string ConfirmResetText = "Your personal control settings go back to their defaults.";

        // Player overview (admin).
        public const string NotAdmin = "The player overview is for admins only.";
        public const string OverviewFailed = "Player overview failed: ";
        public const string OverviewUnavailable = "The player overview is unavailable.";
        public const string OverviewTitle = "Players";
        public const string OverviewLoading = "Loading players...";
        public const string Stale = "Out of date";
        public const string Online = " online";
        public const string Offline = "offline";
        public const string Players = " players";
        public const string OkStatus = "ok";
        public const string StatusWarning = " · the list may be incomplete";
        public const string IdPrefix = "ID ";
        public const string StatusPrefix = " · ";
        public const string StatusSuffix = "";
        public const string Unknown = "unknown";
        public const string Page = "Page";
        public const string PageHelp = "show more players";
        public const string PagePrefix = "";
        public const string PageSeparator = " / ";
        public const string Retry = "Retry";
        public const string Refresh = "Refresh";
        public const string RefreshHelp = "load the list again";
        public const string Loading = "loading";

        // Player search.
        public const string FindPlayers = "Find Players";
        public const string FindPlayersHelp = "Enter a player's four-character code.";
        public const string EnterCode = "Enter code";
        public const string EnterCodeHelp = "type the player's code";
        public const string Searching = "Searching...";
        public const string Search = "Search";
        public const string InvalidCode = "Player codes have four characters.";
        public const string SearchFailed = "Player search failed: ";
        public const string Found = "Found ";
        public const string Results = " players";
        public const string AcceptRequest = "Accept request";
        public const string Friends = "Friends";
        public const string Pending = "Pending";

        // Post-match lobby.
        public const string PostLobbyTitle = "Lobby";
        public const string ChatButton = "PostLobbyChat";
        public const string Chat = "Chat";
        public const string ChatClosed = "Chat closed";
        public const string RotationWaiting = "Waiting for the next round...";
        public const string NoMessages = "No messages yet";
        public const string LobbyClosed = "Lobby closed";
        public const string WaitingForLeader = "Waiting for the leader";
        public const string RematchUnavailable = "Rematch unavailable";
        public const string StartWithout = "Start without ";
        public const string Rematch = "Rematch";
        public const string Ready = "Ready";
        public const string Leave = "Leave";
        public const string Vote = "Vote";
        public const string VoteRematch = "Vote rematch";
        public const string BackToParty = "Back to party";
        public const string MainMenu = "Main menu";
        public const string LeaveWithout = "Leave without ";
        public const string Home = "Home";
        public const string TheLeader = "The leader";
        public static string RotationNote => NetworkProtocol.ReturnedToLobbyReason;
        public const string Done = "done";
        public const string RotationEndedTitle = "Round over";
        public const string RotationEndedPrefix = "";
        public const string RotationEndedSuffix = " has gone back to the party room. Follow them?";
        public const string FollowLeader = "FollowLeader";
        public const string StayHere = "StayHere";
        public const string StayHelp = "Stay here";
        public const string ChoseRematch = " chose a rematch";
        public const string ChoseLeave = " chose to leave";
        public const string RematchPrefix = "Play again with ";
        public const string RematchSuffix = "?";
        public const string LeavePrefix = "Leave with ";
        public const string LeaveSuffix = "?";
        public const string Agree = "Agree";
        public const string Singular = " is";
        public const string Plural = " are";
        public const string StillJoining = " still joining";
        public const string ChatTitle = "Message";
        public const string ChatHelp = "Say something to the lobby.";
        public const string MessageField = "Type a message";
        public const string Cancel = "Cancel";
        public const string CancelHelp = "Cancel";
        public const string Send = "Send";
        public const string SendHelp = "Send";

        // Post-match art and object names.
        public const string IconKindFirst = "Damage";
        public const string IconKindSecond = "Defense";
        public const string IconKindSecondAlt = "Saves";
        public const string IconKindThird = "Magic";
        public const string IconArtFirst = "Sword";
        public const string IconArtSecond = "Shield";
        public const string IconArtThird = "Spark";
        public const string IconSuffix = "Icon";
        public const string IconFolder = "Icons/";
        public const string Plate = "Plate";
        public const string Rule = "Rule";
    }
}
