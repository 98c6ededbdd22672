/*
 * Drives the party chat panel and the rotation and ranked-queue menus of the game menu. The chat
 * code syncs buttons and status text whenever it is called, and rebuilds message rows only when
 * the party's chat revision changes. The Build methods add menu rows and store a pipe-joined
 * snapshot string of the party state. The matching Refresh methods compare a fresh snapshot with
 * the stored one, rebuild the page only when it differs and no dialog is open, and then restore
 * focus by row title. The rotation surface helpers create the board controls, and cleanup destroys
 * the board and resets its focus list.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        /// <summary>
        /// Closes the dialog when the player has no party or has left it; otherwise updates the
        /// controls for the service's failed and pending chat state.
        /// </summary>
        private void UpdatePartyChat()
        {
            // Returns early when the panel's content or status label has not been created.
            if (partyChatContent == null || partyChatStatus == null)
            {
                return;
            }
            PartyService party = PartyService.Instance;
            if (party == null || !party.InParty)
            {
                CloseDialog();
                return;
            }
            // Reads whether Retry was visible before this update, so focus moves only when the
            // failed state flips, not on every call.
            bool repair = partyChatRetry.gameObject.activeSelf;
            partyChatRetry.gameObject.SetActive(party.ChatFailed);
            partyChatDiscard.gameObject.SetActive(party.ChatFailed);
            partyChatWrite.gameObject.SetActive(!party.ChatFailed);
            partyChatWrite.interactable = !party.ChatPending;
            if (repair != party.ChatFailed)
            {
                dialogFocus.Focus(party.ChatFailed ? partyChatRetry : partyChatWrite);
            }
            // Status priority: a wait countdown while a send is pending, not failed and seconds >
            // 0; then the local validation message; then the service notice. Example: pending, not
            // failed, 3 seconds gives "Wait 3 seconds.".
            partyChatStatus.text = party.ChatPending && !party.ChatFailed && party.ChatWaitSeconds > 0
                ? "Wait " + party.ChatWaitSeconds + " seconds."
                : partyChatValidation.Length > 0 ? partyChatValidation : party.ChatNotice;
            if (partyChatRevision != party.ChatRevision)
            {
                // Storing the revision before rebuilding means each revision change causes exactly
                // one rebuild here.
                partyChatRevision = party.ChatRevision;
                party.ReadChat();
                // Keeps the view pinned to the newest messages if the list was empty or the scroll
                // position was within 2% of the bottom; ScrollRect's vertical position 0 is the
                // bottom.
                bool followEnd = partyChatContent.childCount == 0 || partyChatScroll.verticalNormalizedPosition <= .02f;
                float previousScroll = partyChatContent.anchoredPosition.y;
                foreach (Transform child in partyChatContent)
                {
                    Component item = child;
                    // Destroy only takes effect at the end of the frame, so each old row is
                    // deactivated first to hide it right away.
                    item.gameObject.SetActive(false);
                    Destroy(item.gameObject);
                }
                // y is the running top offset of the next entry, starting one gap down.
                float y = CollectionGap;
                foreach (PartyService.ChatLine line in party.ChatLines)
                {
                    // Lines from muted players are skipped entirely and take no space.
                    if (party.ChatMuted(line.player)) continue;
                    string who = line.player == PlayFabAccount.Instance.PlayerId ? "You" : line.name;
                    // at holds milliseconds since the Unix epoch; a value of zero or less leaves
                    // the time blank. "g" is the short local date and time.
                    string when = line.at > 0
                        ? DateTimeOffset.FromUnixTimeMilliseconds((long)line.at).ToLocalTime().ToString("g")
                        : "";
                    Text title = Label(partyChatContent, who + "  " + when + (line.status.Length > 0 ? "  " + line.status : ""), 18f, y, 976f, 26f, 17, Muted, true, TextAnchor.MiddleLeft);
                    // Rich text is off so markup typed in chat is shown literally.
                    title.supportRichText = false;
                    float titleHeight = 28f;
                    Text message = Label(partyChatContent, line.text, 18f, y + titleHeight, 976f, 50f, 21, Paper);
                    message.supportRichText = false;
                    message.horizontalOverflow = HorizontalWrapMode.Wrap;
                    message.verticalOverflow = VerticalWrapMode.Truncate;
                    // The message grows to its wrapped preferred height plus 4, with a minimum of
                    // 50. Example: preferred 80 gives 84, so y advances by 28 + 84 + gap.
                    float messageHeight = Mathf.Max(50f, message.preferredHeight + 4f);
                    message.rectTransform.sizeDelta = new Vector2(976f, messageHeight);
                    y += titleHeight + messageHeight + CollectionGap;
                }
                // If y never moved, no line was drawn (no lines or all muted), so a placeholder is
                // shown instead.
                if (y == CollectionGap)
                    Label(partyChatContent, "No messages yet", 24f, 40f, 968f, 90f, 24, Muted, false, TextAnchor.MiddleLeft);
                // Content is at least 348 tall, the same height subtracted below to get the scroll
                // range.
                partyChatContent.sizeDelta = new Vector2(1016f, Mathf.Max(348f, y));
                // Example: y = 500 gives maxScroll 152. The view then either jumps to the end or
                // keeps its old offset clamped into the new range.
                float maxScroll = Mathf.Max(0f, partyChatContent.sizeDelta.y - 348f);
                partyChatContent.anchoredPosition = new Vector2(0f, followEnd
                    ? maxScroll
                    : Mathf.Clamp(previousScroll, 0f, maxScroll));
            }
        }
        /// <summary>
        /// Does nothing without a party or while a send is pending. Gamepad-hint mode uses the menu
        /// keyboard; otherwise a dialog with an input field is built.
        /// </summary>
        private void ComposePartyChat()
        {
            PartyService party = PartyService.Instance;
            if (party == null || !party.InParty || party.ChatPending) return;
            partyChatValidation = "";
            if (gamepadHints)
            {
                // The keyboard stores the trimmed text as the draft, the listener refreshes the
                // empty-message warning as the user types, and Back returns to the chat.
                OpenMenuKeyboard("Message", party.ChatDraft, false, value => party.ChatDraft = value.Trim(), false, 160, "Type, then press Send.");
                dialogKeyboardField.onValueChanged.AddListener(value => partyChatValidation = value.Trim().Length == 0 ? "Write a message before sending." : "");
                dialogBack = OpenPartyChat;
                return;
            }
            RectTransform d = BeginDialog("Message", "Type, then press Send.", OpenPartyChat, 900f, 380f, true);
            InputField input = CredentialInput(d, "Message", 150f, "", false, _ => partyChatValidation = "");
            RectTransform inputRect = (RectTransform)input.transform;
            inputRect.anchoredPosition = new Vector2(32f, -150f);
            inputRect.sizeDelta = new Vector2(836f, 56f);
            // Every child Text, including the placeholder, is widened to sit inside the 836-wide
            // field.
            foreach (Text text in input.GetComponentsInChildren<Text>())
                text.rectTransform.sizeDelta = new Vector2(808f, 56f);
            input.contentType = InputField.ContentType.Standard;
            input.characterLimit = 160;
            // Loads the saved draft without firing change notifications.
            input.SetTextWithoutNotify(party.ChatDraft);
            DialogButton(d, "Back", "Return to messages.", 32f, 260f, 390f, BackDialog);
            Button send = DialogButton(d, "Send", "Send this message.", 450f, 260f, 418f, Submit);
            // The Send button and the dialog's submit input both run the same Submit.
            dialogSubmit = Submit;
            dialogUseController = UseController;
            dialogFocus.Focus(send);
            input.ActivateInputField();
            // Trims the field into the draft. If it is empty, sets a warning and goes back. If
            // SendChat accepts the raw field text, clears the warning and reopens the chat; if it
            // refuses, rebuilds the page.
            void Submit() { party.ChatDraft = input.text.Trim(); if (party.ChatDraft.Length == 0) { partyChatValidation = "Write a message before sending."; BackDialog(); } else if (party.SendChat(input.text)) { partyChatValidation = ""; OpenPartyChat(); } else BuildPage(); }
            // Saves the untrimmed text as the draft before switching input mode, so the typing
            // survives the switch.
            void UseController() { party.ChatDraft = input.text; GameManager.Instance?.handheld.UseController(); }
        }
        /// <summary>
        /// Creates a 560×44 label whose bottom edge sits at bottom, lets long names overflow
        /// sideways, ignores raycasts, and adds a dark one-pixel outline.
        /// </summary>
        private RectTransform FloatingName(RectTransform owner, string value, float bottom)
        {
            const float height = 44f;
            Text text = Label(owner, value, 0f, bottom - height, 560f, height, 26, MenuArt.Surface, true, TextAnchor.LowerCenter);
            text.raycastTarget = false;
            text.supportRichText = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            Outline outline = text.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(.02f, .10f, .14f, 1f);
            outline.effectDistance = new Vector2(1f, -1f);
            return text.rectTransform;
        }
        /// <summary>
        /// Sets the pivot at image height 615.7895 of 650, shifts the art 280 right and down by the
        /// frame offset, then scales it uniformly.
        /// </summary>
        private static void FitHeadroom(RectTransform art)
        {
            float scale = 1.2459016f;
            float imageY = 615.7895f;
            float frameY = 607.3771f;
            art.pivot = new Vector2(.5f, 1f - imageY / 650f);
            art.anchoredPosition += new Vector2(280f, -frameY);
            art.localScale = Vector3.one * scale;
        }
        /// <summary>
        /// Uses the same scale to map an image y to a frame y. At 615.7895 it returns 607.3771, and
        /// each image unit beyond that adds 1.2459016.
        /// </summary>
        private static float HeadroomFrameY(float imageY)
        {
            float scale = 1.2459016f;
            return 607.3771f + (imageY - 615.7895f) * scale;
        }
        /// <summary>
        /// Non-editors only see an info row. Every choice reads and writes Rotation.mode, and Apply
        /// returns to the rotation page.
        /// </summary>
        private void BuildRotationRules(PartyService party, ref string title, ref string sub)
        {
            title = "Rotation rules";
            sub = "Choose how this Ranked, Squad, or Custom Play session is refreshed.";
            PartyRotation review = party.Rotation;
            if (!party.RotationCanEdit)
            {
                Info("You are on the team", "Only the current leader can change how the next refresh is decided.", "");
                return;
            }
            Choice("Cycle", "Add new players, then put finishers behind waiting players.", () => party.Rotation.mode, value => party.SetRotationMode(value));
            Choice("Challengers", "A losing team moves unless other teams are waiting. A tie moves behind waiting players.", () => party.Rotation.mode, value => party.SetRotationMode(value));
            Choice("Off", "Start the team that is currently waiting. New players wait.", () => party.Rotation.mode, value => party.SetRotationMode(value));
            Choice("Progressive KO", "When all four finish a round, remove the team that became least ready and start it behind waiting players.", () => party.Rotation.mode, value => party.SetRotationMode(value));
            Choice("Judges", "Designated judges choose the finishing team; an unjudged round follows the automatic rule above.", () => party.Rotation.mode, value => party.SetRotationMode(value));
            Add("Apply next round", "", () => Page = MenuPage.Rotation, "");
        }
        /// <summary>
        /// Sets the queue-page flag and the title, notice and cancel snapshot that
        /// RefreshRankedQueuePage compares against.
        /// </summary>
        private void BuildRankedQueuePage(PartyService party, ref string title, ref string sub)
        {
            rankedQueuePage = true;
            queuePageState = party.SearchTitle + "|" + party.MatchmakingNotice + "|" + party.CanCancelMatchmaking;
            title = party.SearchTitle;
            sub = party.MatchmakingNotice + (party.Searching ? "  " + SearchClock(party.SearchSeconds) : "");
            Add("Tips", "How an exact four-player queue is sorted", () => Page = MenuPage.QueueTips, "", false);
            if (party.Searching) Add("Refresh now", "Re-run party sorting and validate fresh PlayFab profiles.", party.RestartMatchmakingNow, "", false);
            // Leaving is offered only when cancelling is allowed; otherwise an info row points to
            // the other modes.
            if (party.CanCancelMatchmaking) Add("Leave queue and party", "Return to the main menu as one player.", Discard, "", false);
            else Info("Online play is still available", "Casual, Play With Friends, and Custom Play remain available on the main menu.", "");
        }
        private void RefreshRankedQueuePage(PartyService party)
        {
            string status = party.SearchTitle + "|" + party.MatchmakingNotice + "|" + party.CanCancelMatchmaking;
            // Rebuilds only when the snapshot changed and no dialog is open, then refocuses the
            // previously selected title if it still exists.
            if (status != queuePageState && !DialogOpen)
            {
                string focus = SelectedTitle;
                BuildPage();
                int index = rows.FindIndex(row => row.title == focus);
                if (index >= 0) Focus(index);
            }
            // The subtitle is rewritten on every call, so the search clock advances without a
            // rebuild.
            subtitle.text = party.MatchmakingNotice + (party.Searching ? "  " + SearchClock(party.SearchSeconds) : "");
        }
        private void BuildRotationPage(PartyService party, OnlineRoom room, ref string title, ref string sub)
        {
            PartyRotation rotation = party.Rotation;
            title = "Rotation";
            sub = rotation.notice.Length > 0 ? rotation.notice : party.RotationExplanation;
            rotationPageState = RotationMenuState(party);
            bool edit = party.RotationCanEdit;
            // Swap mode applies only while the user can edit: it lists every other playing or
            // waiting player, and choosing one swaps the two.
            if (rotationSwapFrom != null && edit)
            {
                string first = rotationSwapFrom;
                title = "Switch " + (party.Member(first)?.name ?? "Player");
                sub = "Choose another player to swap places.";
                foreach (string id in rotation.playing.Concat(rotation.waiting).Where(candidate => candidate != first))
                    Add(party.Member(id)?.name ?? "Player", party.RotationLabel(id), () => party.SwapRotationMembers(first, id), "", false);
                Add("Stand down", "Both players will wait.", () => rotationSwapFrom = null, "", false);
                return;
            }
            // Clearing the swap source here drops swap mode when edit rights were lost.
            rotationSwapFrom = null;
            AddRotationWaitingAction(party);
            // The assignment phase, a running round and an idle leader view are exclusive
            // branches; idle non-leaders get none of them.
            if (rotation.phase == PartyService.RotationAssignmentPhase)
            {
                if (party.IsLeader) Add("Start with empty spaces", "People who have not chosen stay behind.", party.NextRotationRound, "", false);
                else Info("Waiting for " + party.LeaderName, "Leader " + party.LeaderName + " will send people to take empty spaces Team 1 and Team 2.", "Waiting");
            }
            else if (rotation.Running)
            {
                Info("Round " + rotation.round, party.RotationExplanation, rotation.phase == PartyService.RotationPlayingPhase ? "Playing" : "Finished");
                if (OnlineRoom.Active && room.WorldReady && room.Phase == RoomPhase.Playing)
                    Add(room.IsWatcher ? "Watching" : "Return to game", party.RotationExplanation, Close, "", false);
            }
            else if (party.IsLeader)
            {
                bool ready = party.CanStartRotationRound;
                // A non-zero countdownAt means the countdown is running, so Pause replaces Start.
                // Start is locked when the teams are not ready.
                if (rotation.countdownAt > 0) Add("Pause starting", "Round " + rotation.round + "   " + party.RotationCountdown + " seconds left   ", party.PauseRotationCountdown, "", false);
                else Add("Start round", ready ? "Begin the " + 10 + " second countdown." : "Teams need four players. Extra players wait their turn.", party.StartRotationRound, rotation.LineupLabel, !ready);
                Choice("Normal", "Web classic map order.", () => party.Rotation.map, value => party.SetRotationMap(value));
                Choice("Custom", "Include custom Web/editor state.", () => party.Rotation.map, value => party.SetRotationMap(value));
            }
            foreach (int team in new[] { 0, 1 })
            {
                Section(Teams.TeamName(team));
                // A member that cannot be found is passed as seat -1 to TeamOf.
                foreach (string id in rotation.playing.Where(player => team == Teams.TeamOf(party.Member(player)?.seat ?? -1)))
                    AddRotationMember(party, id, edit);
            }
            if (rotation.queued.Length > 0)
            {
                Section("Next group");
                foreach (string id in rotation.queued) AddRotationMember(party, id, edit);
            }
            // Players still choosing are hidden from Waiting, and waiting rows are never editable.
            string[] waiting = rotation.waiting.Where(id => party.Member(id)?.state != PartyService.ChoosingState).ToArray();
            if (waiting.Length > 0)
            {
                Section("Waiting");
                foreach (string id in waiting) AddRotationMember(party, id, false);
            }
            // Locked once the party has 12 members.
            Add("Add another player", "Friends can join until the party has " + 12 + " players.", OpenFriends, "", party.Members.Count >= 12);
            if (party.IsLeader && !rotation.Running && party.Members.Count <= 12)
                Add("Return to a squad", "Leave and roster pauses while this round finishes.", party.StopRotation, "", false);
            Add("How rounds are chosen", "Review the rules for the next refresh.", () => Page = MenuPage.RotationRules, "", false);
        }
        private void AddRotationMember(PartyService party, string id, bool edit)
        {
            // Editing also requires at least one playing or queued player other than this one.
            // Example: playing = [id] and queued empty makes Any false, so the row is locked.
            edit &= party.Rotation.playing.Concat(party.Rotation.queued).Any(current => current != id);
            string name = party.Member(id)?.name ?? "Player";
            string status = party.RotationLabel(id);
            // The value column is blank on mobile. The action toggles the selection, then either
            // redraws the rotation surface in manage mode or re-resolves the selected index by
            // title and rebuilds.
            AddRow(new Row { title = name, value = () => Application.isMobilePlatform ? "" : rotationSelected == id ? "Selected" : "Select", description = edit ? "Select this person, then select where they should sit." : status, locked = !edit, action = edit ? () => { GameManager.Instance?.menuFeedback.PlayMove(); rotationSelected = rotationSelected == id ? null : id; if (rotationManage) { BuildRotationSurface(party); return; } SelectedIndex = rows.FindIndex(row => row.title == SelectedTitle); BuildPage(); } : null });
        }
        private void AddRotationWaitingAction(PartyService party)
        {
            // A null party or a false flag both skip the row.
            if (party?.CanChooseRotationWaiting != true) return;
            // Storing the snapshot during build keeps RefreshRotationWaitingAction from rebuilding
            // straight away.
            rotationChoicePageState = RotationMenuState(party);
            bool waiting = party.WantsRotationWaiting;
            // Pending overrides the current waiting or playing state.
            string state = party.RotationWaitingPending
                ? "Pending"
                : (waiting ? "Waiting" : "Playing");
            Add("Resign until next team request",
                "Stop being asked for a team until you check in again.",
                () => party.SetRotationWaiting(!waiting),
                state, false);
        }
        private void RefreshRotationWaitingAction(PartyService party)
        {
            // Runs only while rotation is active, no dialog is open, and the page is WatchResult,
            // or Pause when the player is a watcher.
            if (party?.RotationActive != true || (Page != MenuPage.WatchResult && (Page != MenuPage.Pause || OnlineRoom.Instance?.IsWatcher != true)) || DialogOpen)
                return;
            string state = RotationMenuState(party);
            if (state == rotationChoicePageState) return;
            string selected = SelectedTitle;
            rotationChoicePageState = state;
            BuildPage();
            int index = rows.FindIndex(row => row.title == selected);
            if (index >= 0) Focus(index, false);
        }
        private void ChooseRotationSwap(PartyService party, string id)
        {
            // BuildRotationPage sees the source on rebuild and enters swap mode.
            rotationSwapFrom = id;
            BuildPage();
        }
        private static string RotationMenuState(PartyService party)
        {
            // Any change to the listed flags, revision, phase, leadership, or any member's id,
            // name, connection or state changes this string. Member fields are joined without
            // separators, so it is only used for comparison.
            return party.CanEndInterruptedRotation + "|" + party.CanRejoinRotation + "|" + party.RotationTeamRequestPending + "|" + party.WantsRotationWaiting + "|" + party.RotationWaitingPending + "|" + party.Rotation.revision + "|" + party.Rotation.phase + "|" + party.IsLeader + "|" + string.Join("|", party.Members.Select(m => m.id + m.name + m.connected + m.state));
        }
        private void RefreshRotationPage(PartyService party)
        {
            string state = RotationMenuState(party);
            // Skips while unchanged or while a dialog is open.
            if (state == rotationPageState || DialogOpen) return;
            // Rebuilding resets the scroll view; preserve the reading position and the focused action.
            string selected = SelectedTitle;
            float previous = content.anchoredPosition.y;
            BuildPage();
            int index = rows.FindIndex(row => row.title == selected);
            if (index >= 0) Focus(index, false);
            // Clamps the old offset to the new range. Example: content 900 with a 600 viewport
            // gives [0, 300], so an old offset of 450 becomes 300.
            content.anchoredPosition = new Vector2(0f, Mathf.Clamp(previous, 0f, Mathf.Max(0f, content.sizeDelta.y - scroll.viewport.rect.height)));
        }
        private void CleanupRotationSurface()
        {
            // Destroys the board and clears the focus list. Selection and manage mode survive only
            // while the page is still Room.
            if (rotationSurface !=null) { rotationSurface.SetActive(false); UnityEngine.Object.Destroy(rotationSurface); } rotationSurface=null; rotationFocus=null;
            if (Page != MenuPage.Room) { rotationManage=false; rotationSelected=null; }
        }
        private bool TryBuildRotationSurface() {
            PartyService party=PartyService.Instance;
            // Builds only on the Room page with rotation active and no matchmaking; if an online
            // room is active, it must be a rotation room. Returns whether the board was built.
            if (Page!=MenuPage.Room||party?.RotationActive!=true||party.MatchmakingActive||(OnlineRoom.Active&&!OnlineRoom.Instance.RotationRoom)) return false;
            BuildRotationSurface(party); return true;
        }
        /// <summary>
        /// Label on the rotation board, Paper colored by default, with rich text off and vertical
        /// overflow allowed.
        /// </summary>
        private Text RotationText(string value,float x,float y,float width,float height,int size=22,bool bold=false,Color? color=null){var text=Label(rotationBoard,value,x,y,width,height,size,color??Paper,bold);text.supportRichText=false;text.verticalOverflow=VerticalWrapMode.Overflow;return text;}
        /// <summary>
        /// 48-high button that is teal when selected and shows a bold check only for selected
        /// choices. Disabled buttons get Muted text. Every button is added to rotationFocus, which
        /// must be non-null because cleanup sets it to null.
        /// </summary>
        private Button RotationButton(string key,string value,float x,float y,float width,Action action,bool selected=false,bool enabled=true,bool choice=false){var button=Button(Rect(key,rotationBoard,x,y,width,48),selected&&choice?value+" <b>✓</b>":value,action,20);button.image.color=selected?Teal:new Color(.92f,.92f,.85f);button.GetComponentInChildren<Text>().color=selected?MenuArt.Surface:Paper;button.interactable=enabled;if(!enabled)button.GetComponentInChildren<Text>().color=Muted;rotationFocus.Add(button);return button;}
    }
}
