namespace Torrinex
{
    // Text and object names of the party rotation board (GameMenu.4). The first argument of RotationButton is the
    // button's object name; the second is its label.
    public static class LimitFourLocalization
    {
        // Rotation phases the board tests r.phase against.
        public static string RotationScoreboard() => PartyRotation.Resolving;
        public static string RotationTeamSelection() => PartyRotation.Open;

        // Object names.
        public static string RotationSize() => "RotationSize";
        public static string RotationCourt() => "RotationCourt";
        public static string HomeRules() => "Rules";
        public static string PartyAdminJoinNext() => "RotationNextTeam";
        public static string RotationTeamRow() => "Row";
        public static string RotationMove() => "RotationMove";
        public static string RotationSelect() => "RotationSelect";
        public static string SpectateLabel() => "RotationWatching";
        public static string RotationMoveSelect() => "Move player";
        public static string RotationWaitOrSpectate() => "Wait";
        public static string RotationSitOut() => "Sit out";
        public static string RotationHideRoom() => "RotationRevealCode";
        public static string PartyAddFriends() => "Add friends";
        public static string RotationDone() => "Done";
        public static string RotationCloseRoom() => "End rotation";
        public static string RotationManage() => "Manage party";
        public static string RotationShowCourtside() => "RotationCourtside";
        public static string RotationJoinCourtside() => "Rejoin the match";
        public static string PartyAdminLeaveRoom() => "RotationBack";
        public static string SpectateHideScreen() => "CloseRotationWatching";

        // Labels and notes.
        public static string RotationTitle() => "PARTY ROTATION";
        public static string PartyAdminQueueOne() => "You lead this party";
        public static string PartyAdminQueueTwo() => " leads this party";
        public static string RotationPlayersSuffix() => " players";
        public static string RotationActiveRoomWaiting() => "No match room yet";
        public static string RotationActiveRoomPrefix() => "Match hosted by ";
        public static string RotationTransitionHint() => " · winners stay on, the queue plays next";
        public static string PartyAdminJoinNextOne() => "Next round: join ";
        public static string RotationReadLineup() => "Lineup for this round";
        public static string RotationMoveUnfilled() => "Move here";
        public static string RotationSparring() => "Bot: ";
        public static string RotationOpenSeat() => "Open seat";
        public static string PartyAdminOnBreak() => "On a break";
        public static string PartyMemberFallback() => "Player";
        public static string RotationBreak() => "Sitting out a round";
        public static string RotationLeftMatch() => "Left the match";
        public static string RotationSteppingOut() => "Stepping out";
        public static string RotationThisDevice() => "You";
        public static string RotationReady() => "Ready";
        public static string RotationNextUp() => "Next up";
        public static string RotationNobodyQueued() => " · nobody queued";
        public static string SpectateWaitingCount() => "Watching: ";
        public static string PartyAdminQueuedSuffix() => ". ";
        public static string RotationQueueEmpty() => "Nobody is waiting. Choose Wait to queue for the next free seat.";
        public static string RotationMoving() => "Moving ";
        public static string RotationChoosePlace() => ": choose a seat, or move them to the queue.";
        public static string RotationBreaksReturnAfter() => "You are sitting out and return after this round.";
        public static string RotationWaitingPending() => "Joining the queue...";
        public static string RotationFinishRoundNext() => "Finish this round; you wait for the next one.";
        public static string RotationCourtClosing() => "The match is closing...";
        public static string RotationNotWaiting() => "You are sitting out. Choose Wait to queue for a seat.";
        public static string RotationWaitingNumber() => "You are number ";
        public static string RotationNextFromQueue() => " in the queue.";
        public static string RotationCourtAfterScoreboard() => "Round over. Seats change for the next match.";
        public static string RotationCourtPrefix() => "You play for ";
        public static string RotationRetryStart() => "End interrupted round";
        public static string RotationScreenReady() => "Watch the match";
        public static string RotationShowScreenAgain() => "Back to the match";
        public static string RotationContinue() => "Continue";
        public static string ScoreboardNextMatch() => "Next match";
        public static string RotationStart() => "Start round";
        public static string RotationActiveRoom() => "A round is being played";
        public static string RotationPausedByLeader() => " starts the next round";
        public static string Back() => "Back";
        public static string SpectateQueueTitle() => "WATCHING";
        public static string SpectateQueueMessage() => "Party members waiting for a seat or sitting out this round.";
        public static string SpectateQueueEmpty() => "Nobody is watching.";
        public static string PartyCloseList() => "Close";
    }
}
