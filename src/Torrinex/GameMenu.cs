/*
 * Runs the frame-by-frame menu logic for the casting hall page, the play page's party and
 * matchmaking rows, the party notice dialogs and the friends tray. UpdateSyrinoring and UpdateTray
 * return true when they have used the frame's input. UpdateSyrinoring checks the hall's phases in
 * a fixed order before plain focus navigation. AddFindMatch and its helpers build the play rows
 * and record a PlayState snapshot. TickPartyInvite compares that snapshot to decide when to
 * rebuild the page in place, and it raises at most one party dialog per tick. The tray is rebuilt
 * whenever the party service's Revision moves past trayRevision.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Unity.InferenceEngine;
using Unity.Services.Authentication;
using Unity.Services.Qos;
using MagicaCloth2;
using PlayFab;
using PlayFab.ClientModels;
using PlayFab.EconomyModels;
using Unity.Services.Core;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        /// <summary>
        /// Runs each frame from UpdateSyrinoring while castingFit is set. It ends fit mode once the
        /// request it is waiting for settles. Otherwise it locks every placement control while a
        /// local save is running or a review is pending, and it rewrites the prompt, the save
        /// button label and the status message to match.
        /// </summary>
        void UpdateCastingFitStatus()
        {
            var casting = Syrinoring.Instance;
            CastingPlacementReply reply = casting.Selected?.placementRequest;
            // Both id checks are needed. A Settled reply that belongs to an earlier request does
            // not match castingFitPendingId, so it cannot end fit mode, and a null pending id
            // matches nothing.
            if (castingFitPendingId != null && reply?.id == castingFitPendingId && reply.status == "Settled")
            {
                // Returning here skips the locking below. The caller then sees castingFit false
                // and ends the frame before the rebuilt page handles any input.
                castingFit = false;
                castingFitPendingId = null;
                BuildSyrinoring();
                if (castingMessage != null) castingMessage.text = "The placement is saved.";
                return;
            }
            bool waiting = reply?.status == "Pending";
            // The lock covers two cases: a save this client is still sending (Busy) and a request
            // the server still holds as Pending.
            bool locked = casting.Busy | waiting;
            if (castingNavigationPrompt != null)
                castingNavigationPrompt.text = locked ? "Waiting for the placement to be confirmed." : "Adjust the placement, then save it.";
            if (castingFitSave != null)
            {
                castingFitSave.interactable = !locked;
                // Waiting takes priority over Busy. When both are true the button reads
                // "Waiting…"; it reads "Saving…" only when Busy is true and the status is not
                // Pending.
                castingFitSave.GetComponentInChildren<Text>().text = waiting ? "Waiting…" : casting.Busy ? "Saving…" : "Save placement";
            }
            // Every adjustment control and the Reset button share one lock, so the placement
            // cannot be nudged while it is being saved or reviewed.
            foreach (var adjustment in castingAdjustments.Keys)
                foreach (var button in adjustment.GetComponentsInChildren<Button>())
                    button.interactable = !locked;
            var reset = castingSurface?.GetComponentsInChildren<Button>().FirstOrDefault(b => b.name == "Reset");
            if (reset != null) reset.interactable = !locked;
            // If locking has disabled the focused control, the focus is cleared and reset with
            // First, so navigation is not left sitting on a dead button.
            if (locked && castingFocus.Current != null && !castingFocus.Current.interactable)
            {
                castingFocus.Clear();
                castingFocus.First();
            }
            // The message is chosen in priority order: pending, rejected, expired, then
            // casting.Error, then an empty string. This runs after the settled branch has
            // returned, so that branch's saved text is never overwritten in the same frame.
            if (castingMessage != null)
                castingMessage.text = waiting ? "The placement is being reviewed."
                    : reply?.status == "Rejected" ? "The placement was declined."
                    : reply?.status == "Expired" ? "The placement request expired."
                    : casting.Error ?? "";
        }

        /// <summary>
        /// Returns false only when the page is not Syrinoring, which lets the caller handle other
        /// pages. On this page it returns true every frame. The branches run in order: exit fade,
        /// hall story, offering, offering controls, ceremony, then approach. Only after these does
        /// the page handle fit mode, back, the text field and focus moves.
        /// </summary>
        bool UpdateSyrinoring()
        {
            if (Page != MenuPage.Syrinoring) return false;
            // A negative castingExitAt means no exit is running. The approach branch sets it when
            // the player confirms leaving at the exit.
            if (castingExitAt >= 0f)
            {
                // Traced example: 0.2 seconds after the exit started, with normal motion, fade is
                // 0.2 / 0.45 ≈ 0.44. With reduced motion the whole fade lasts only 0.12 seconds.
                // SmoothStep eases the shade's alpha, and the hall is left when fade reaches 1.
                float fade = Mathf.Clamp01((Time.unscaledTime - castingExitAt) / (UiMotion.Reduced ? 0.12f : 0.45f));
                if (castingExitShade != null)
                    castingExitShade.color = new Color(0.015f, 0.025f, 0.035f, Mathf.SmoothStep(0f, 1f, fade));
                if (fade >= 1f) LeaveCastingHall();
                return true;
            }
            // Back is read once, from menu navigation or Escape, and the same value is passed to
            // every branch below.
            bool back = MenuNavigation.Back || Keyboard.current?.escapeKey.wasPressedThisFrame == true;
            // The hall story gets the first use of the frame's input. If it takes the input,
            // nothing else on the page reacts.
            if (UpdateHallStory(back)) return true;
            if (castingHall?.Current == SyrinoringHall.Phase.Offering)
            {
                if (back) ConfirmHallDeparture(null);
                else if (MenuNavigation.Confirm) FinishCastingOffering();
                return true;
            }
            // While the offering controls are showing, the page is rebuilt every frame and no
            // other input is handled.
            if (castingOfferingControls != null && castingOfferingControls.activeSelf)
            {
                BuildSyrinoring();
                return true;
            }
            // During the ceremony, input is limited. While receiving, only back is handled.
            // Otherwise Confirm skips the hall's reveal, and the reveal finishes when the hall
            // reports RevealDone, when there is no hall, or after 16.5 seconds as a fallback.
            if (castingCeremony)
            {
                if (castingReceiving)
                {
                    if (back) ConfirmHallDeparture(null);
                    return true;
                }
                float elapsed = Time.unscaledTime - castingRevealAt;
                if (back)
                {
                    ConfirmHallDeparture(null);
                    return true;
                }
                if (MenuNavigation.Confirm) castingHall?.Skip();
                if (castingHall == null || castingHall.RevealDone || elapsed > 16.5f) FinishCastingReveal();
                return true;
            }
            if (castingPage != null && castingHall != null)
            {
                // The page fades out quickly (8 per second) while the hall is arriving and fades
                // in slowly (1.6 per second). A full fade-in therefore takes about 0.625 seconds.
                castingPage.alpha = Mathf.MoveTowards(castingPage.alpha, castingHall.Arriving ? 0 : 1,
                    Time.unscaledDeltaTime * (castingHall.Arriving ? 8f : 1.6f));
                // The page stops taking clicks and focus while the hall is arriving. The sheet
                // slides from −28 px at alpha 0 to its rest position at alpha 1.
                castingPage.blocksRaycasts = castingPage.interactable = !castingHall.Arriving;
                castingSheet.anchoredPosition = new Vector2(-28f * (1f - castingPage.alpha), 0f);
            }
            SetCastingVisitVisibility();
            // In the approach phase the player walks the hall. An object is visited when the hall
            // allows interaction and jump or the book key is pressed; otherwise the visit input is
            // read.
            if (castingHall?.Current == SyrinoringHall.Phase.Approach)
            {
                if (back)
                {
                    ConfirmHallDeparture(null);
                    return true;
                }
                if (castingHall.CanInteract &&
                    (SyrinoringHall.VisitJumpPressed || SyrinoringHall.BookInteractPressed))
                {
                    VisitHallObject();
                    return true;
                }
                castingHall.ReadVisitInput();
                // The exit prompt appears once each time the player reaches the exit. Stepping
                // away clears the flag, so coming back prompts again. Confirming starts the fade
                // on the next frame.
                if (!castingHall.AtExit) castingExitPrompted = false;
                if (castingHall.AtExit && !castingExitPrompted)
                {
                    castingExitPrompted = true;
                    ConfirmHallDeparture(() => castingExitAt = Time.unscaledTime);
                }
                return true;
            }
            // The step is read every frame, whichever branch below ends up using it.
            var step = navigation.Read(true, true);
            if (castingFit)
            {
                UpdateCastingFitStatus();
                // If the status check ended fit mode because the placement settled, the frame ends
                // here.
                if (!castingFit) return true;
            }
            if (back)
            {
                CastingBack();
                return true;
            }
            if (castingInput?.isFocused == true)
            {
                // While the text field has focus, input goes to the field. Only with gamepad hints
                // and a non-zero step is the field released and focus moved to the Confirm button.
                if (!gamepadHints || step == Vector2Int.zero) return true;
                castingInput.DeactivateInputField();
                castingFocus.Focus(castingSurface.GetComponentsInChildren<Button>().FirstOrDefault(b => b.name == "Confirm"));
            }
            if (step != Vector2Int.zero)
            {
                // In fit mode, a horizontal step on an adjustment control is passed to that
                // control's delegate as step.x instead of moving focus. The same Busy and Pending
                // checks as the lock keep it from changing the placement mid-save. Other steps go
                // to the book focus first and fall back to the generic focus move.
                if (castingFit && step.x != 0 && castingFocus.Current != null &&
                    castingAdjustments.TryGetValue(castingFocus.Current, out Action<int> adjust))
                {
                    if (!Syrinoring.Instance.Busy &&
                        Syrinoring.Instance.Selected?.placementRequest?.status != "Pending")
                        adjust(step.x);
                }
                else if (!MoveCastingBookFocus(step)) castingFocus.Move(step);
            }
            if (MenuNavigation.Confirm) castingFocus.Activate();
            if (castingFit) castingHall?.Steer();
            return true;
        }

        /// <summary>
        /// Fills the title and subtitle by reference. With no party service it shows only the
        /// unavailable text; otherwise it adds a sign-in row that opens the Account page.
        /// </summary>
        void BuildFriendsPage(ref string title, ref string sub)
        {
            title = "Friends";
            if (PartyService.Instance == null)
            {
                sub = "Friends are unavailable right now.";
                return;
            }
            sub = "Sign in to keep a friends list and form parties.";
            Add("Sign in", "", () => Navigate(MenuPage.Account));
        }

        /// <summary>
        /// The status string is captured by the value lambda, so the row shows the text given at
        /// the time of the call, not a live value.
        /// </summary>
        void Status(string name, string status, string detail, Action action, string tag, bool locked = false)
        {
            AddRow(new Row
            {
                title = name,
                value = () => status,
                description = detail,
                action = action,
                tag = tag,
                locked = locked
            });
        }

        /// <summary>
        /// Uses the field of the active party room when there is one; otherwise it uses the online
        /// choice derived from the session field.
        /// </summary>
        static string PartyCourt() =>
            ArenaFields.Name(OnlineRoom.Active && OnlineRoom.Instance.PartyRoom
                ? OnlineRoom.Instance.Field
                : ArenaFields.OnlineChoice(GameSession.SessionField, false, 0));

        /// <summary>
        /// Adds a single play row. While matchmaking is active, the row opens the Room page and
        /// shows a search clock only while searching. Otherwise a non-null CannotQueueReason both
        /// replaces the description and locks the row.
        /// </summary>
        void AddTeamSearchEntry()
        {
            var party = PartyService.Instance;
            if (party == null) return;
            if (party.MatchmakingActive)
            {
                Add(party.SearchTitle,
                    party.Searching ? party.MatchmakingNotice + " Select to open the room." : party.MatchmakingNotice,
                    () => ShowRoot(MenuPage.Room),
                    party.Searching ? SearchClock(party.SearchSeconds) : "");
                return;
            }
            string reason = party.CannotQueueReason;
            Add(party.InParty ? "Search as a team" : "Search for a team",
                reason ?? (party.InParty ? "Search with your party." : "Search with wizards who are looking for a team."),
                () => StartTeamSearch(), "", reason != null);
        }

        /// <summary>
        /// Switched between 1 and 2 by the ranked search row, so "teams" means a size of 2.
        /// </summary>
        bool findTeams => findTeamSize > 1;

        /// <summary>
        /// Joins every party value the play page displays with "·" separators, so one string
        /// comparison detects any change. Booleans appear as True or False. SearchSeconds is left
        /// out, so the ticking clock alone does not trigger a rebuild.
        /// </summary>
        static string PlayState(PartyService party) =>
            party.InParty + "·" + party.IsLeader + "·" + party.MatchmakingActive + "·" +
            party.Searching + "·" + party.CannotQueueReason + "·" + party.LeaderName + "·" +
            party.Members.Count + "·" + party.LastPreset + "·" + WaitingPartyRoom + "·" +
            party.SearchTitle + "·" + party.MatchmakingNotice;

        /// <summary>
        /// The start button records that the intro was seen and sets Play as the online origin
        /// before starting the solo match and showing the Room page. Focus starts on that button.
        /// </summary>
        void PlacementIntro()
        {
            int placement = RankedPlacement.Placement;
            var panel = BeginDialog("Ten Ranked Games",
                "Ranked is now on offer. Ten results are needed before the team is ranked. " +
                "Matches before that keep their team colours; games four through ten may be put " +
                "against strong or weak opposition so the result estimates where you stand. " +
                "This is game " + placement + " of the first ten (" + placement + "/10).",
                null, 840f, 420f, true, true);
            Label(panel, "Each Ranked game earns progress and a small reward. Victory brings its title, " +
                            "coins, gold and another booster. A play-off game waits for your answer.",
                32f, 196f, 776f, 34f, 20, Paper);
            DialogButton(panel, "Back", "Cancel", 32f, 300f, 360f, () => CloseDialog());
            var start = DialogButton(panel, "Start Ranked", "Start Ranked", 416f, 300f, 392f, () =>
            {
                RankedPlacement.IntroSeen();
                CloseDialog();
                onlineOrigin = MenuPage.Play;
                OnlineRoom.Get().FindSoloMatchFromParty(world);
                ShowRoot(MenuPage.Room);
            }, true, true);
            dialogFocus.Focus(start);
        }

        /// <summary>
        /// Stores the current PlayState as the page is built, so TickPartyInvite does not rebuild
        /// straight away. The order is: active matchmaking shows only the search entry; being in a
        /// party shows the party rows; otherwise the ranked choice and the teamless duel are shown.
        /// </summary>
        void AddFindMatch()
        {
            var party = PartyService.Instance;
            if (party != null) shownPlayState = PlayState(party);
            if (party != null && party.MatchmakingActive)
            {
                AddTeamSearchEntry();
                return;
            }
            if (party != null && party.InParty)
            {
                AddPartyPlay(party);
                return;
            }
            AddRankedSearchChoice(party);
            Add("Find match as a teamless wizard", "Start a one-versus-one ranked duel.",
                () => OnlineRoom.Get().FindMatch(world, 2, false));
        }

        void AddRankedSearchChoice(PartyService party)
        {
            // The row is declared before it is assigned so the change lambda can capture it and
            // update its tag later.
            Row row = null;
            row = new Row
            {
                title = "Ranked search",
                description = "Play rated matches. Unranked games then require every wizard in the room to choose it again.",
                inlineChoice = true,
                value = () => findTeams ? "Find teams ‹›" : "Find wizards ‹›",
                tag = "One v one",
                change = _ => {
                    // After the flip, findTeams already reflects the new mode. For example, going
                    // from size 1 to 2 sets the tag to "Team" and the preset to FourWizard.
                    findTeamSize = findTeams ? 1 : 2;
                    if (row.tag != null) row.tag = findTeams ? "Team" : "One v one";
                    if (party != null)
                        party.LastPreset = findTeams ? PartyPreset.FourWizard : PartyPreset.OneVsOne;
                },
                action = () => {
                    // Confirming the row uses the current mode: a team search, or a two-player
                    // duel.
                    if (findTeams) StartTeamSearch();
                    else OnlineRoom.Get().FindMatch(world, 2, false);
                }
            };
            AddRow(row);
        }

        void AddPartyPlay(PartyService party)
        {
            // While a rotation runs, the page shows only the leave entry, tagged "N versus N" from
            // the rotation's team size, plus the ranked choice.
            if (party.RotationActive)
            {
                Add("Leave this rotation", party.RotationExplanation,
                    () => StartCoroutine(LeavePartyRotationRoutine()),
                    party.Rotation.teamSize + " versus " + party.Rotation.teamSize);
                AddRankedSearchChoice(party);
                return;
            }
            // Court is a facility choice offered ahead of the match, so it shows in every
            // party state rather than only after the leader's originals have been spent.
            bool waiting = WaitingPartyRoom;
            // WaitingPartyRoom is read once, so the framework row and the "Ask the team" row agree
            // within one build.
            if (waiting)
                Add("Team framework", "Arena: " + PartyCourt() + ". Two or four wizards each; " +
                                            (party.IsLeader ? "team search starts the match." : party.LeaderName + " starts the match."),
                    Result, "");
            // Non-leaders get only the ranked choice after the optional framework row.
            if (!party.IsLeader)
            {
                AddRankedSearchChoice(party);
                return;
            }
            // Others are the party members other than the signed-in player, matched by PlayFab id.
            var others = party.Members.Where(m => m.id != PlayFabAccount.Instance.PlayerId).ToList();
            // The repeat row needs a remembered preset and at most two others. For OneVsOne it
            // also needs exactly one other, so others[0] exists. For example, a OneVsOne preset
            // with two others shows no repeat row.
            if (party.LastPreset != default &&
                (party.LastPreset != PartyPreset.OneVsOne || others.Count == 1) &&
                others.Count <= 2)
                Add("Same setup again",
                    party.LastPreset == PartyPreset.OneVsOne
                        ? "Duel " + others[0].name + "."
                        : "Team search again.",
                    () => RepeatPartySetup(party),
                    party.LastPreset == PartyPreset.OneVsOne ? "1v1" : "Bot " + BotLevel().ToUpperInvariant());
            // Hidden while waiting for a party room. The description depends on the number of
            // others, and the row is locked when there are none.
            if (!waiting)
                Add("Ask the team", others.Count == 0
                        ? "Invite one or two wizards in the social tray, then ask them about a match."
                        : others.Count == 1
                            ? "Ask " + others[0].name + " to play in " + PartyCourt() + "."
                            : "Ask the two mates whether the team may play in " + PartyCourt() + " together.",
                    () => PartyWagerChoice(party),
                    "", others.Count == 0);
            // More than two others means four or more members. The wager row then loses its inline
            // choice and is locked, and its action checks tooMany again.
            bool tooMany = others.Count > 2;
            var wager = new Row
            {
                title = "Wager",
                inlineChoice = !tooMany,
                locked = tooMany,
                description = tooMany
                    ? "A wagered match involves four wizards."
                    : "Your group has " + (others.Count + 1) + (others.Count == 0 ? " wizard" : " wizards") +
                      " to play in " + PartyCourt() + "; an unwagered team game needs every player to choose unwagered.",
                value = () => party.Wagered ? "Wagered" : "Unwagered ‹›",
                change = _ => SetPartyWager(!party.Wagered),
                action = () => {
                    if (!tooMany) SetPartyWager(!party.Wagered);
                }
            };
            AddRow(wager);
            AddRankedSearchChoice(party);
            Add("Find match as a teamless wizard", "Start a one-versus-one ranked duel.",
                () => OnlineRoom.Get().FindMatch(world, 2, false));
        }

        /// <summary>
        /// Returns the text after the last "·" in the opponent label, trimmed, or the whole label
        /// if there is none. For example, "Sparring · Hard" gives "Hard", which the caller shows as
        /// "HARD".
        /// </summary>
        static string BotLevel()
        {
            string label = SparringOpponents.Label(SparringOpponents.Selected);
            int i = label.LastIndexOf('·');
            return i < 0 ? label : label.Substring(i + 1).Trim();
        }

        void StartTeamSearch() => FindTeamMatch(false, 2);

        /// <summary>
        /// Formats seconds as m:ss, with negative values clamped to zero. For example, 125.7
        /// truncates to 125, which gives "2:05".
        /// </summary>
        static string SearchClock(float seconds)
        {
            int s = Mathf.Max(0, (int)seconds);
            return (s / 60) + ":" + (s % 60).ToString("00");
        }

        /// <summary>
        /// Runs while the menu is open. It first keeps the play page in step with the party. It
        /// then closes a stale invite dialog. Finally it raises at most one of these, chosen in
        /// this order: friend request, settled notice, participant change notice, party invite.
        /// </summary>
        void TickPartyInvite()
        {
            var party = PartyService.Instance;
            if (party == null || !IsOpen) return;

            // The play page's only live part is its party state — the roster
            // changing, or a search clock — so when it changes the page is
            // rebuilt in place, keeping focus on the same row. This is what makes
            // signing in (or out) visible without leaving and re-entering the page.
            if (Page == MenuPage.Play && !DialogOpen)
            {
                string state = PlayState(party);
                if (state != shownPlayState)
                {
                    shownPlayState = state;
                    string selected = SelectedTitle;
                    BuildPage();
                    int regained = rows.FindIndex(r => r.title == selected);
                    // The row may be gone after the rebuild, so the focus index
                    // must not address past the rows left.
                    if (regained >= 0) Focus(regained, true);
                }
                else if (party.Searching && rows.Count > 0 && rows[0].title.StartsWith("Searching for"))
                {
                    // With the state unchanged and a search running, only the clock tag on the
                    // first row is updated. The detail panel is refreshed only when that row is
                    // selected.
                    rows[0].tag = SearchClock(party.SearchSeconds);
                    if (Selection == 0) UpdateDetail();
                }
            }

            // An open invite dialog is closed if the pending invite has changed or gone away.
            if (partyInviteDialog && DialogOpen &&
                party.PendingInvite?.lobbyId != shownPartyInvite)
            {
                CloseDialog();
                partyInviteDialog = false;
            }
            // If the dialog was closed some other way, the flag is cleared so the check above does
            // not act on a later dialog.
            if (!DialogOpen) partyInviteDialog = false;
            // No new dialogs appear while social features are blocked or the tray is open.
            if (!TutorialGate.SocialAllowed(world) || tray != null) return;
            // Only the first request is considered. shownRequest stops the same request from being
            // shown twice.
            PartyService.FriendRequest request = party.Requests.Count > 0 ? party.Requests[0] : null;
            // The request is shown only with no dialog and no pending invite, outside the result,
            // replay, highlight and binding pages, and not in an online room unless it is a party
            // room.
            if (request != null && request.id != shownRequest && !DialogOpen &&
                party.PendingInvite == null && !AccountRequired && !CodeForm &&
                Page != MenuPage.DuelResults && Page != MenuPage.WatchResult &&
                Page != MenuPage.MatchReplay && Page != MenuPage.MatchHighlights &&
                Page != MenuPage.Results && Page != MenuPage.Bindings &&
                (!OnlineRoom.Active || OnlineRoom.Instance.PartyRoom))
            {
                shownRequest = request.id;
                var r = request;
                var panel = BeginDialog(r.name + " asks whether your team casts for a table",
                    "The talk writes the humility line: winning brings a title, no "
                        + "penalty to the winner, and the table's gold split among "
                        + "the side that won. Lose and the team's points scatter.",
                    CloseDialog, 940f, 300f);
                var accept = DialogButton(panel, "Accept", "Cast for the table.", 32f, 172f, 430f, () =>
                {
                    CloseDialog();
                    StartCoroutine(party.ResolveRequest(r.id, true));
                });
                DialogButton(panel, "Decline", "Cancel", 478f, 172f, 430f, () =>
                {
                    CloseDialog();
                    StartCoroutine(party.ResolveRequest(r.id, false));
                });
                dialogFocus.Focus(accept);
            }
            else if (party.Notices.Pending("Settled", party.AcceptedRevision) && !DialogOpen && !CodeForm && !AccountRequired &&
                     Page != MenuPage.DuelResults && Page != MenuPage.WatchResult &&
                     Page != MenuPage.MatchReplay && Page != MenuPage.MatchHighlights &&
                     Page != MenuPage.Results && Page != MenuPage.Bindings)
            {
                // Take consumes the notice at this revision, so it is shown only once.
                party.Notices.Take("Settled", party.AcceptedRevision);
                var friend = party.Friends.Find(f => f.id == party.AcceptedWho);
                // The repeat button is offered only when the friend is found, online, on the same
                // game version and not already in the party.
                bool repeat = friend != null && party.IsOnline(friend.id) &&
                              party.SameGameVersion(friend.id) && !party.IsMember(friend.id);
                var panel = BeginDialog(party.AcceptedName + " settled the table.",
                    "Those hours are behind them now.", CloseDialog, 940f, 300f);
                if (repeat)
                {
                    var again = DialogButton(panel, "Table again",
                        "Ask them to cast again.", 32f, 172f, 430f,
                        () => { CloseDialog(); InviteFriend(friend); });
                    DialogButton(panel, "Later", "Not now.", 478f, 172f, 430f, CloseDialog);
                    dialogFocus.Focus(again);
                }
                else
                {
                    // The single button spans the width of both buttons: 32 + 876 ends at 908, the
                    // same right edge as 478 + 430.
                    var close = DialogButton(panel, "Later", "Not now.", 32f, 172f, 876f, CloseDialog);
                    dialogFocus.Focus(close);
                }
            }
            else if (party.Notices.Pending("ParticipantChange", party.LeaderNoticeRevision) && !DialogOpen &&
                     !CodeForm && !AccountRequired &&
                     Page != MenuPage.DuelResults && Page != MenuPage.WatchResult &&
                     Page != MenuPage.MatchReplay && Page != MenuPage.MatchHighlights &&
                     Page != MenuPage.Results && Page != MenuPage.Bindings)
            {
                // The participant notice is consumed the same way, and its only button closes the
                // dialog.
                party.Notices.Take("ParticipantChange", party.LeaderNoticeRevision);
                var sent = BeginDialog(party.LeaderNoticeTitle, party.LeaderNotice,
                    CloseDialog, 940f, 240f);
                var left = DialogButton(sent, "Leave party",
                    "Not now.", 32f, 150f, 876f,
                    CloseDialog);
                dialogFocus.Focus(left);
            }
            else
            {
                var invite = party.PendingInvite;
                // Each invite is shown once per lobby id. shownPartyInvite is recorded so the
                // stale check above can spot a change. Dismissing the dialog declines the invite.
                if (invite != null && !party.Notices.Seen("FriendInvite", invite.lobbyId) &&
                    !DialogOpen &&
                    (!OnlineRoom.Active || OnlineRoom.Instance.PartyRoom) &&
                    !AccountRequired && !CodeForm &&
                    Page != MenuPage.DuelResults && Page != MenuPage.WatchResult &&
                    Page != MenuPage.MatchReplay && Page != MenuPage.MatchHighlights &&
                    Page != MenuPage.Results && Page != MenuPage.Bindings)
                {
                    shownPartyInvite = invite.lobbyId;
                    party.Notices.Take("FriendInvite", invite.lobbyId);
                    var panel = BeginDialog(invite.from + " asks your framework to meet for a match",
                        PartyService.MatchInvitesWaitForRoom ? "Questing first. You will be asked once you are free." :
                        HasSession ? "Join now and be asked whether the server may hold your place while your current match finishes."
                                   : "Join and be asked whether the server may hold your place while one match finishes.", () => StartCoroutine(DeclinePartyInvite(party)), 940f, 300f);
                    partyInviteDialog = true;
                    var join = DialogButton(panel, "Accept", PartyService.MatchInvitesWaitForRoom ? "Keep travelling." : "Meet the wizards now.",
                        32f, 172f, 430f, () => AcceptPartyInvite());
                    DialogButton(panel, "Decline", "Cancel", 478f, 172f, 430f,
                        () => StartCoroutine(DeclinePartyInvite(party)));
                    dialogFocus.Focus(join);
                }
            }
        }

        public bool TrayOpen => tray != null;
        /// <summary>
        /// Pauses the menu first if it is closed, so the tray opens over an open menu.
        /// </summary>
        public void OpenFriends()
        {
            if (!IsOpen) Pause();
            OpenTray();
        }

        /// <summary>
        /// Sends the player to the Friends page when not signed in or when there is no party
        /// service. trayOpenedAt gives UpdateTray a short grace period, so the key press that
        /// opened the tray does not close it again.
        /// </summary>
        void OpenTray()
        {
            if (tray != null || !TutorialGate.FriendsAllowed) return;
            if (!PlayFabAccount.Instance.SignedIn || PartyService.Instance == null)
            {
                Navigate(MenuPage.Friends);
                return;
            }
            PartyService.Instance.EnsureFriends();
            trayOpenedAt = Time.unscaledTime;
            trayFocusKey = null;
            BuildTray();
            sound?.MenuAccept();
        }

        /// <summary>
        /// The tray is deactivated before Destroy so it disappears at once. The focus, key map and
        /// revision are then reset, and the page underneath is rebuilt.
        /// </summary>
        void CloseTray()
        {
            if (tray == null) return;
            tray.SetActive(false);
            Destroy(tray);
            tray = null;
            trayFocus = null;
            trayKeys.Clear();
            trayRevision = -1;
            BuildPage();
        }

        /// <summary>
        /// Returns false only when the tray is closed and not being opened, leaving the input to
        /// the page.
        /// </summary>
        bool UpdateTray()
        {
            RefreshTrayChip();
            var party = PartyService.Instance;
            var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            bool typing = selected != null && selected.GetComponent<InputField>()?.isFocused == true;
            // On the replay and highlight pages the party key cannot open the tray, but it can
            // still close it.
            var playPage = Page == MenuPage.MatchReplay || Page == MenuPage.MatchHighlights;
            // F is ignored while a text field has focus, so it stays ordinary typing there.
            bool partyKey = (Gamepad.current?.selectButton.wasPressedThisFrame == true ||
                             (!typing && Keyboard.current?.fKey.wasPressedThisFrame == true)) &&
                            (tray != null || !playPage);
            if (tray == null)
            {
                if (partyKey && TrayAllowed) { OpenTray(); return true; }
                return false;
            }
            if (!TutorialGate.FriendsAllowed) { CloseTray(); return true; }
            // The tray is rebuilt whenever the party's Revision differs from the one last shown.
            // After more than a second since trayShownAt, it is also rebuilt while a search runs.
            if (party != null && party.Revision != trayRevision) BuildTray();
            if (Time.unscaledTime - trayShownAt > 1f && party != null)
            {
                if (party.Searching || party.MatchmakingActive) BuildTray();
            }
            // For the first 0.05 seconds after opening, the tray takes the frame but ignores
            // input.
            if (Time.unscaledTime - trayOpenedAt < 0.05f) return true;
            if (partyKey || MenuNavigation.Back || Keyboard.current?.escapeKey.wasPressedThisFrame == true)
            {
                CloseTray();
                sound?.MenuBack();
                return true;
            }
            var step = navigation.Read(true, true);
            if (step.y != 0)
            {
                // Vertical steps move the tray focus only vertically and scroll to keep the
                // focused entry in view.
                trayFocus.Move(new Vector2Int(0, step.y));
                sound?.MenuMove();
                KeepTrayFocusVisible();
            }
            else if (step.x != 0 && trayFocus?.Current != null &&
                     trayKeys.TryGetValue(trayFocus.Current, out string disclosedName) &&
                     disclosedName.StartsWith(FoldControlPrefix))
                // A whole-row disclosure honours direction: right always unfolds the
                // group, left always folds it, regardless of its current state.
                ToggleTraySection(disclosedName.Substring(FoldControlPrefix.Length), step.x < 0);
            else if (step.x != 0) TrayStep(step.x);
            if (MenuNavigation.Confirm) trayFocus.Activate();
            return true;
        }

        /// <summary>Left and right move focus between a focused entry and its companion control.</summary>
        void TrayStep(int x)
        {
            // Keys pair as "X" and "X:rank", and 5 is the length of ":rank". Relation:Allow and
            // Relation:Friend pair as a special case. Focus goes to the first interactable control
            // whose key matches the target.
            if (trayFocus?.Current == null || !trayKeys.TryGetValue(trayFocus.Current, out string key)) return;
            string target = x > 0 && !key.EndsWith(":rank") ? key + ":rank" :
                            x < 0 && key.EndsWith(":rank") ? key.Substring(0, key.Length - 5) : null;
            if (key == "Relation:Allow" && x > 0) target = "Relation:Friend";
            else if (key == "Relation:Friend" && x < 0) target = "Relation:Allow";
            if (target == null) return;
            foreach (var item in trayKeys)
                if (item.Value == target && item.Key != null && item.Key.IsInteractable())
                {
                    trayFocus.Focus(item.Key);
                    sound?.MenuMove();
                    KeepTrayFocusVisible();
                    break;
                }
        }

        /// <summary>
        /// The tray opens only with friends allowed, the menu open, its panel active, a party
        /// service present and no dialog showing.
        /// </summary>
        bool TrayAllowed => TutorialGate.FriendsAllowed && IsOpen && panel != null && panel.gameObject.activeInHierarchy &&
                                  PartyService.Instance != null && !DialogOpen;

    }
}
