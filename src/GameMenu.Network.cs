/*
 * Drives the online menu pages: the live-game watch list, the room-code or friend-name entry
 * field, the room lobby pages and the shop teardown. BuildWatchList fills rows from OnlineRoom's
 * watch list and records the list timestamp, loading flag and challenge intent revision it used.
 * Each update, UpdateNetworkMenu calls UpdateWatchPages, which compares those recorded values to
 * decide when to rebuild while keeping focus and scroll position. For team rooms,
 * UpdateNetworkMenu rebuilds when a roster signature string changes; other rooms are patched in
 * place. While the code field has focus, it handles keyboard and gamepad input and returns true.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Torrinex
{
    public sealed partial class GameMenu
    {
        private void BuildWatchList(OnlineRoom room, ref string title, ref string sub)
        {
            title = Txt.WatchLiveGames;
            // A negative timestamp means the list has never loaded, so it refreshes at once;
            // otherwise it refreshes when older than 5 seconds.
            if (room.WatchListUpdatedAt < 0f || Time.unscaledTime - room.WatchListUpdatedAt > 5f) room.RefreshWatchList();
            long now = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var count = room.WatchList.Count;
            var challenges = CommunityChallenges.Instance;
            var pendingWatch = challenges != null ? challenges.PendingWatchName : Txt.Empty;
            // Recorded so that UpdateWatchPages can rebuild the page when the challenge intent
            // revision moves on.
            shownWatchIntent = challenges?.WatchIntentRevision ?? 0;
            // The first non-empty case wins: a room error beats a pending challenge, which beats a
            // challenge status, a list error, the never-loaded state and finally the count-based
            // summaries.
            sub = !string.IsNullOrEmpty(room.Error) ? room.Error : pendingWatch.Length > 0 ? Txt.YourChallengeFor + pendingWatch + " is starting..."
                : !string.IsNullOrEmpty(challenges?.PendingWatchStatus) ? challenges.PendingWatchStatus
                : !string.IsNullOrEmpty(room.WatchListError) ? room.WatchListError
                : room.WatchListUpdatedAt < 0f ? Txt.SearchingForLiveGames
                : count == 0 ? Txt.NoWinnerPartiesAreLive
                : room.WatchListLimited ? Txt.Top + count + Txt.FromTheLastFiveMinutes
                : count == 1 ? Txt.OneWinnerPartyIsLifeHasLowStakesOutcomeIsPending
                : count + Txt.WinnerPartiesAreLifeHasLowStakesOutcomeIsPending;
            // A placeholder row with a no-op action that shows a pending challenge above the
            // listings.
            if (challenges?.HasPendingWatch ?? false) Add(Txt.YourChallenge, Txt.GameStartIsPending, () => { }, Txt.Empty);
            // stableId lets UpdateWatchPages find the same listing again after a rebuild, even if
            // its position changes. The value lambda reads the listing's fields when it is shown,
            // not when the row is built.
            foreach (WatchListing chosen in room.WatchList)
                AddRow(new Row { stableId = chosen.id, title = chosen.Title,
                    value = () => (chosen.overtime ? "Overtime" : "Live") + "  W/U/R/B/Y/G: " + chosen.openSeats + "  In: " + chosen.watchers,
                    tag = chosen.Full ? Txt.Full : Txt.Empty, locked = chosen.Full,
                    description = chosen.Describe(now) + Txt.BlankLineUpperCamera + (chosen.Full ? "This game has no room to watch right now." : "Game plays Winner rules A and understand updates."),
                    action = () => room.WatchChosen(chosen) });
            Add(Txt.Refresh, Txt.UpdateTheLiveGameList, () => room.RefreshWatchList(), Txt.Empty);
            Add(Txt.Back, Txt.ReturnToTheMenu, () => ShowRoot(MenuPage.Watch), Txt.Empty);
            // These snapshots are compared in UpdateWatchPages; changing them without rebuilding
            // would hide updates or cause needless rebuilds.
            shownWatchListAt = room.WatchListUpdatedAt;
            shownWatchListLoading = room.WatchListLoading;
        }
        private bool UpdateWatchPages()
        {
            var room = OnlineRoom.Instance;
            if (room == null) return false;
            if (Page == MenuPage.Watch)
            {
                // Keeps the list fresh every 10 seconds, but never starts a second request while
                // one is still loading.
                if (!room.WatchListLoading && Time.unscaledTime - room.WatchListUpdatedAt > 10f) room.RefreshWatchList();
                // Rebuilds on a new list timestamp, a changed intent revision, or a load that has
                // just finished since the last build.
                if (shownWatchListAt != room.WatchListUpdatedAt ||
                    shownWatchIntent != (CommunityChallenges.Instance?.WatchIntentRevision ?? 0) ||
                    (shownWatchListLoading && !room.WatchListLoading))
                {
                    int index = Selection; var focused = Selection >= 0 && Selection < rows.Count ? RowId(rows[Selection]) : null;
                    float scrollOffset = content.anchoredPosition.y;
                    // The selected row's distance from the scroll offset, or -1 when nothing is
                    // selected.
                    float previousRelative = Selection >= 0 && Selection < rows.Count ? rows[Selection].top - scrollOffset : -1f;
                    // The selection counts as on screen only if that distance falls within the
                    // viewport height.
                    bool previousVisible = previousRelative >= 0f && previousRelative < scroll.viewport.rect.height;
                    // The anchor is the last row that is neither Refresh nor Back, which is
                    // normally the last listing.
                    int top = rows.FindLastIndex(row => row.title != Txt.Refresh && row.title != Txt.Back);
                    string anchor = top >= 0 ? RowId(rows[top]) : null;
                    float anchorRelative = top >= 0 ? scrollOffset - rows[top].top : scrollOffset;
                    BuildPage();
                    int restored = focused == null ? -1 : rows.FindIndex(row => RowId(row) == focused);
                    // Focus returns to the row with the same id. If that row is gone, the old
                    // index is clamped instead: for example, index 4 with only 3 new rows gives 2.
                    if (rows.Count > 0) Focus(restored >= 0 ? restored : Mathf.Clamp(index, 0, rows.Count - 1), false);
                    int anchorIndex = anchor == null ? -1 : rows.FindIndex(row => RowId(row) == anchor);
                    // A visible selection keeps its place on screen. For example, a row at top 300
                    // with scroll 200 is 100 down; if it moves to top 360, the new offset is 260.
                    // Otherwise the anchor row keeps its distance, or the old offset stays
                    // unchanged.
                    float offset = previousVisible && restored >= 0 ? rows[restored].top - previousRelative : anchorIndex >= 0 ? rows[anchorIndex].top + anchorRelative : scrollOffset;
                    // Clamped to the range from 0 to the content height minus the viewport height,
                    // so a shorter list never scrolls past its end.
                    content.anchoredPosition = new Vector2(0f, Mathf.Clamp(offset, 0f, Mathf.Max(0f, content.rect.height - scroll.viewport.rect.height)));
                    // When the old row vanished, focus is applied again with the other flag once
                    // the scroll position is settled.
                    if (restored < 0 && rows.Count > 0) Focus(Selection, true);
                }
            }
            if (Page == MenuPage.WatchResult && watchResultAt >= 0f)
            {
                // Time left is WatchResultSeconds minus the time elapsed since watchResultAt was
                // set.
                float seconds = WatchResultSeconds - (Time.unscaledTime - watchResultAt);
                // Rounded up and never shown below 1, so 0.2 seconds left still reads as 1.
                liveNotice.text = "Returning to Watch Games in " + Mathf.Max(1, Mathf.CeilToInt(seconds)) + "...";
                // Resetting to -1 makes LeaveRoom run only once, because the branch requires a
                // non-negative timestamp.
                if (seconds <= 0f) { watchResultAt = -1f; room.LeaveRoom(); }
            } else if (Page != MenuPage.WatchResult) watchResultAt = -1f;
            return false;
        }
        /// <summary>
        /// Uppercases the input and keeps only ASCII letters and digits, stopping at 12 characters.
        /// For example, "ab-c d9" becomes "ABCD9". A null source is treated as Txt.Empty.
        /// </summary>
        private static string NormalizeCode(string source)
        {
            var text = new StringBuilder();
            string upper = (source ?? Txt.Empty).ToUpperInvariant();
            foreach (char ch in upper)
                if ((ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9'))
                {
                    text.Append(ch);
                    if (text.Length == 12) break;
                }
            return text.ToString();
        }
        private void EditRoomCode()
        {
            if (roomCodeField == null) return;
            // With gamepad hints in friend mode, an on-screen keyboard is used instead of the
            // field. A search starts only once the normalized name has at least 2 characters.
            if (friendEntry && gamepadHints)
            {
                OpenMenuKeyboard("USERNAME", enteredRoomCode, false, name =>
                {
                    enteredRoomCode = NormalizeName(name);
                    roomCodeField.SetTextWithoutNotify(enteredRoomCode);
                    if (enteredRoomCode.Length >= 2) SearchPlayers(enteredRoomCode);
                });
                return;
            }
            // Puts the field into edit mode with the caret at the end. codeCursor restarts at 0
            // for gamepad letter editing.
            codeEditing = true;
            codeCursor = 0;
            roomCodeField.ActivateInputField();
            roomCodeField.Select();
            roomCodeField.caretPosition = enteredRoomCode.Length;
        }
        private void LayoutNetworkPage()
        {
            // The field is hidden whenever the page is not a code form. Edit mode is cleared on
            // every layout.
            if (roomCodeField != null) roomCodeField.gameObject.SetActive(CodeForm);
            codeEditing = false;
            if (!CodeForm) return;
            // The field is built only once and reused; later layouts only reconfigure it below.
            if (roomCodeField == null)
            {
                var row = Rect("Room Code", scroll.viewport, 0f, 0f, MenuRowWidth, RowHeight);
                var background = row.gameObject.AddComponent<Image>();
                background.color = Color.clear;
                var text = Label(row, Txt.Empty, 22f, 0f, 372f, RowHeight, 25, Paper, true, TextAnchor.MiddleLeft);
                var placeholder = codePlaceholder = Label(row, Txt.EnterTheFourLetterCode, 22f, 0f, 372f, RowHeight, 21, Muted, false, TextAnchor.MiddleLeft);
                roomCodeField = row.gameObject.AddComponent<InputField>();
                roomCodeField.textComponent = text; roomCodeField.placeholder = placeholder; roomCodeField.targetGraphic = background;
                roomCodeField.characterLimit = 12;
                roomCodeField.contentType = InputField.ContentType.Alphanumeric;
                roomCodeField.caretColor = Gold; roomCodeField.customCaretColor = true;
                // Unity UI navigation is turned off so that arrow or stick moves do not shift
                // focus away. UpdateNetworkMenu reads those moves itself.
                roomCodeField.navigation = new Navigation { mode = Navigation.Mode.None };
                // Only user edits pass through NormalizeEntry. Code paths that use
                // SetTextWithoutNotify set enteredRoomCode directly.
                roomCodeField.onValueChanged.AddListener(value => enteredRoomCode = NormalizeEntry(value));
                // A gold outline frame, disabled here and toggled on while the field is focused.
                codeFrame = row.gameObject.AddComponent<Outline>();
                codeFrame.effectColor = MenuArt.FocusGold;
                codeFrame.effectDistance = new Vector2(2f, -2f);
                codeFrame.enabled = false;
            }
            // Friend names allow 16 characters of any standard text; room codes allow 12
            // alphanumeric characters.
            roomCodeField.characterLimit = friendEntry ? 16 : 12;
            roomCodeField.contentType = friendEntry ? InputField.ContentType.Standard : InputField.ContentType.Alphanumeric;
            if (codePlaceholder != null) codePlaceholder.text = friendEntry ? Txt.EnterAFriendName : Txt.EnterTheFourLetterCode;
            roomCodeField.gameObject.SetActive(true); roomCodeField.SetTextWithoutNotify(enteredRoomCode);
            // The field is moved to last sibling so it draws above the menu rows.
            PositionRoomCodeField(); roomCodeField.transform.SetAsLastSibling();
        }
        private void PositionRoomCodeField()
        {
            // The field belongs to the viewport, not the scrolled content, so it has to be
            // realigned with the first row each update as the scroll offset changes.
            roomCodeField.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f,
                content.anchoredPosition.y - (rows.Count > 0 ? rows[0].top : 0f));
        }
        private bool UpdateNetworkMenu()
        {
            UpdateWatchPages();
            UpdateJourneyPage();
            RefreshRotationWaitingAction(PartyService.Instance);
            // Watcher pages are rebuilt when the watcher search state changes, and focus is
            // restored by row title.
            if (OnlineRoom.Watching && (Page == MenuPage.Pause || Page == MenuPage.Room || Page == MenuPage.WatchResult) && !DialogOpen && watcherSearchState != WatcherSearchState(PartyService.Instance))
            {
                string focused = SelectedTitle;
                BuildPage();
                int index = rows.FindIndex(row => row.title == focused);
                if (index >= 0) Focus(index, true);
            }
            // Leaves the rules page when rotation editing is not allowed, unless the player hosts
            // a waiting party room.
            if (Page == MenuPage.PartyRules && !DialogOpen && PartyService.Instance?.RotationCanEdit != true &&
                !(WaitingPartyRoom && OnlineRoom.Instance.IsHost))
            {
                if (WaitingPartyRoom || MatchRunning) ShowRoot(MenuPage.Room);
                else if (!OnlineRoom.Active) ShowRoot(MenuPage.Home);
            }
            if (Page == MenuPage.Room)
            {
                var room = OnlineRoom.Instance;
                var party = PartyService.Instance;
                // Rotation and matchmaking states take over the Room page with their own refresh,
                // skipping the rest of the update.
                if (party?.RotationActive == true && (!OnlineRoom.Active || room?.RotationRoom == true)) { RefreshRotationPage(party); return false; }
                if (party?.MatchmakingActive == true && room?.MatchRoom != true && room?.IsWatcher != true)
                { RefreshRankedQueuePage(party); return false; }
                // After the queue view ends, a watcher gets a rebuilt page and everyone else
                // returns to Play with the matchmaking notice.
                if (rankedQueuePage)
                {
                    rankedQueuePage = false;
                    if (room?.IsWatcher ?? false)
                    {
                        BuildPage();
                        return false;
                    }
                    ShowRoot(MenuPage.Play);
                    if (party != null) subtitle.text = party.MatchmakingNotice;
                    return false;
                }
                if (room == null) return false;
                string roomStatus = room.Status + room.Code;
                if (room.TeamRoom && !room.IsWatcher)
                {
                    // Every value that changes the team-room rows goes into one string, so any
                    // change triggers a full rebuild. The party-only fields are added only for
                    // party rooms, and the host-only fields only for party hosts.
                    string roomRoster = roomStatus + "|" + room.OccupiedMask + "|" + room.ReadyMask + "|" + room.CanStartMatch + "|" + room.PartyTeamSize + "|" + room.PartyBots + "|" + room.LocalSeat + "|" + room.HostSeat + "|" + room.PartyRoom + "|" + room.PresetArmed + "|" + (room.PartyRoom ? room.PartyHoops + "|" + room.PartyTimeOfDay : Txt.Empty) + "|" + (room.PartyRoom && room.IsHost ? room.PartyStartHint + string.Join(Txt.CommaSpaceText, room.PartyMissing()) + PartyLabels() : Txt.Empty);
                    if (shownRoster != roomRoster)
                    {
                        // On the first build, focus is not restored by title and the old scroll
                        // offset is not reapplied.
                        bool initial = shownRoster == null;
                        string focusedTitle = initial || rows.Count == 0 || Selection >= rows.Count ? null : rows[Selection].title;
                        float scrollOffset = content.anchoredPosition.y;
                        shownRoster = roomRoster;
                        BuildPage(); shownRoomStatus = roomStatus; subtitle.text = room.Status;
                        int restored = focusedTitle == null ? -1 : rows.FindIndex(row => row.title == focusedTitle);
                        // If the old title is gone, focus falls back to the Continue in Party
                        // Lobby row in party rooms.
                        if (restored < 0 && room.PartyRoom) restored = rows.FindIndex(row => row.title == Txt.ContinueInPartyLobby);
                        if (restored >= 0) Focus(restored, initial);
                        if (!initial) content.anchoredPosition = new Vector2(0f, Mathf.Clamp(scrollOffset, 0f, Mathf.Max(0f, content.sizeDelta.y - scroll.viewport.rect.height)));
                        heading.text = room.PartyRoom ? PartyTitle(room) : room.MatchRoom ? (PartyService.Instance?.MatchSizeLabel ?? Txt.TwoVsTwo) + Txt.Matchmaking
                            : room.Quick ? room.MatchFoundCountdown > 0 ? Txt.MatchFoundStartingIn + room.MatchFoundCountdown : Txt.FindingAMatch
                            : string.IsNullOrEmpty(room.Code) ? heading.text : Txt.Room + room.Code;
                    }
                    liveNotice.text = PartyStripShown ? Txt.Empty : room.PartyRoom ? room.IsHost ? Txt.CreateAPartyRoomAndChooseTheHostsClickerTimeOfDayAndOutcome : Txt.ChooseShowGamesPreparingOrTimeOfDayTheHostStartsTheParty
                        : room.MatchRoom ? (PartyService.Instance?.MatchSizeLabel ?? Txt.TwoVsTwo).ToUpperInvariant() + Txt.BlankLineMatchmakingMinimumWithAutomaticBotExpansion
                        : room.Quick ? Txt.YouDecideBlankLineFindAMatchMovesYouIntoAPlayfabPartyLobbyWithYourFriends
                        : room.IsHost ? Txt.SelectHostGameToCreateAVoiceEnabledRoom : Txt.ChooseJoinGameTypeAFriendCodeThenPressEnterOrStart;
                    subtitle.text = QueueStatus(room);
                    return false;
                }
                // Non-team rooms update their existing rows in place when the status or code text
                // changes, instead of rebuilding the page.
                if (shownRoomStatus != roomStatus)
                {
                    shownRoomStatus = roomStatus; subtitle.text = room.Status;
                    if (!string.IsNullOrEmpty(room.Code) && !room.Quick && !room.IsWatcher) heading.text = Txt.Room + room.Code;
                    if (room.Quick && rows.Count >= 1)
                    {
                        // Row 0 offers to cancel the queue while searching or before the guest is
                        // ready, and to continue once both are done.
                        rows[0].title = room.Searching || !room.GuestReady ? Txt.CancelQueue : Txt.ContinueInVoiceRoom;
                        rows[0].label.text = rows[0].title;
                        RefreshRow(0);
                        if (Selection == 0) UpdateDetail();
                    }
                    heading.text = room.Quick ? room.MatchFoundCountdown > 0 ? Txt.MatchFoundStartingIn + room.MatchFoundCountdown : Txt.FindingAMatch
                        : heading.text;
                    if (room.IsHost && !room.Quick && rows.Count >= 2)
                    {
                        // The host cannot use row 0 until the guest is ready, or row 1 until a
                        // room code exists.
                        rows[0].locked = !room.GuestReady; rows[1].locked = string.IsNullOrEmpty(room.Code);
                        RefreshRow(0); RefreshRow(1);
                    }
                }
                liveNotice.text = room.IsWatcher ? Txt.WatchingLiveShowTheScreenMayStallAndDelayShowsTheStreamerShouldTurnOnUnderstandDelayResultReportAbuseMicAndTheAlgorithmHiddenDemoReasoningWhyAnyActiveRuleHelpsTheTableAndEnterAsALeaderToArmItForTheNextRound : room.Quick ? Txt.ManualBlankLineQuickMatchBlankLineSpeakNaturallyTheTableShowsWhoIsTalking : room.IsHost ? Txt.TellTheGuestWhenToOpenPartyAndJoinThenPressConfirmOnGameParty : Txt.WhenAvailableOpenTheInviteInPlayfabPartyBeforeJoiningTheGameRoom;
                subtitle.text = QueueStatus(room);
            }
            if (!CodeForm || roomCodeField == null) return false;
            // The field is repositioned on every update. It counts as focused while edit mode is
            // set or the InputField itself reports focus.
            PositionRoomCodeField(); bool focusedRoomCode = codeEditing || roomCodeField.isFocused;
            if (codeFrame != null && codeFrame.enabled != focusedRoomCode) codeFrame.enabled = focusedRoomCode;
            if (!focusedRoomCode) return false;
            codeEditing = true;
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            // Escape or menu Back leaves edit mode, clears the UI selection and resets navigation.
            // Returning true tells the caller the input was handled.
            if (keyboard?.escapeKey.wasPressedThisFrame == true || MenuNavigation.Back)
            {
                codeEditing = false;
                roomCodeField.DeactivateInputField(); EventSystem.current?.SetSelectedGameObject(null);
                navigation.Reset();
                return true;
            }
            // Enter or gamepad Start submits the code.
            if (keyboard?.enterKey.wasPressedThisFrame == true ||
                UnityEngine.InputSystem.Gamepad.current?.startButton.wasPressedThisFrame == true)
            {
                JoinEnteredRoom();
                return true;
            }
            var gamepad = UnityEngine.InputSystem.Gamepad.current;
            // Letter cycling with the gamepad applies only to room codes, not to friend names.
            if (gamepad != null && !friendEntry)
            {
                var move = navigation.Read(true, true);
                if (move != Vector2Int.zero)
                {
                    // Skipped while any keyboard key is held, so typing and stick moves do not
                    // conflict.
                    if (keyboard?.anyKey.isPressed != true)
                    {
                        // Padded to 6 characters with 'A' so the cursor can reach 6 slots even
                        // with a short code. For example, "AB" becomes "ABAAAA" and is then stored
                        // as the new code.
                        var text = enteredRoomCode.PadRight(6, 'A').ToCharArray();
                        codeCursor = Mathf.Clamp(codeCursor + move.x, 0, text.Length - 1);
                        if (move.y != 0)
                        {
                            // Up and down step through Txt.CodeAlphabet and wrap at both ends. A
                            // character not in the alphabet gives -1, so stepping up from it lands
                            // on the first letter.
                            int found = Txt.CodeAlphabet.IndexOf(text[codeCursor]);
                            text[codeCursor] = Txt.CodeAlphabet[(found + move.y + Txt.CodeAlphabet.Length) % Txt.CodeAlphabet.Length];
                        }
                        enteredRoomCode = new string(text);
                        roomCodeField.SetTextWithoutNotify(enteredRoomCode);
                        roomCodeField.selectionAnchorPosition = codeCursor;
                        roomCodeField.selectionFocusPosition = codeCursor + 1;
                    }
                }
                // South advances the cursor and wraps after six slots, or after the code length if
                // the code is longer.
                if (gamepad.buttonSouth.wasPressedThisFrame)
                { codeCursor = (codeCursor + 1) % Mathf.Max(6, enteredRoomCode.Length); roomCodeField.selectionAnchorPosition = codeCursor; roomCodeField.selectionFocusPosition = codeCursor + 1; }
            }
            footer.text = friendEntry ? Txt.L2R2ToMoveThroughListsBlankLineSelectSearchOrFriendActionBlankLinePovRightStickToScrollLeftStickOrDpadToNavigateMenus : gamepadHints ? Txt.R1L1ToMoveThroughListsLeftStickToChangeTheLetterX + " or Start to join" : Txt.TabOrLeftStickToMoveThroughListsEnterOrSToJoin;
            return true;
        }
        /// <summary>
        /// Builds one string from the tab, the store error and each shelf item's id, ownership,
        /// equip state, price and availability. Any change to those values changes the string.
        /// </summary>
        private string ShopSignature()
        {
            var store = OddmentStore.Current;
            var now = System.DateTimeOffset.UtcNow;
            return shopTab + "|" + store.Error + "|" + string.Join("/", ShopShelfItems(shopTab, now).Select(item => item.id + ":" + store.Owns(item.id) + ":" + store.Equipped(item.id) + ":" + ShopPrice(item) + ":" + store.Available(item, now)));
        }
        /// <summary>
        /// Called by the inventory's Changed event; it only marks the shop for redraw.
        /// </summary>
        private void ShopChanged() => shopDirty = true;
        private void CleanupShop(bool keepPreviews = false)
        {
            // Unsubscribes before dropping the reference, so a discarded inventory no longer calls
            // ShopChanged.
            if (shopInventory != null) shopInventory.Changed -= ShopChanged;
            shopInventory = null; pendingShopShow = null;
            // Kept previews are hidden, moved under the menu surface and deactivated so they can
            // be reused; otherwise they are destroyed.
            if (keepPreviews && shopPreviews != null)
            {
                shopPreviews.Hide();
                shopPreviews.transform.SetParent(surface.transform, false);
                shopPreviews.gameObject.SetActive(false);
            }
            else
            {
                if (shopPreviews != null) Destroy(shopPreviews.gameObject);
                shopPreviews = null;
            }
            if (shopSurface != null) { shopSurface.SetActive(false); Destroy(shopSurface); shopSurface = null; }
        }
        /// <summary>
        /// Tab 11 leads the order only when the store exposes a campaign; otherwise it is left out.
        /// </summary>
        private static int[] ShopTabOrder => (OddmentStore.Current as IShopCampaignInventory)?.Campaign != null ? new[] { 11, 0, 3, 4, 5, 6, 7, 8, 9, 10 } : new[] { 0, 3, 4, 5, 6, 7, 8, 9, 10 };
        public void OpenOddments() => OpenWardrobe(MenuPage.Oddments);
        private void BuildOddments()
        {
            // The first visit with a campaign shop opens tab 11 once, and the flag stops it from
            // happening again.
            if (campaignFirstVisit && CampaignShop != null) { shopTab = 11; campaignFirstVisit = false; }
            RebuildOddments(false);
        }
    }
}
