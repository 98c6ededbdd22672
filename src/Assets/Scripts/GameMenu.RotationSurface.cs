/*
 * Builds and runs the party rotation screen, plus the party chip strip in the menu footer.
 * BuildRotationSurface destroys any earlier surface and hides the main panel. It then draws the
 * team rows, queue, status lines and action buttons from PartyService.Rotation, stores a
 * RotationMenuState fingerprint and restores focus. UpdateRotationSurface rebuilds only when that
 * fingerprint differs, rewrites the countdown line on every call, and routes back, direction and
 * confirm input into rotationFocus. Manage mode (rotationManage) and the two-click
 * rotationSelected choice are changed only by handlers that then rebuild, so the screen always
 * matches those fields. RefreshPartyStrip likewise rebuilds its chips only when a text fingerprint
 * of the party changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PlayFab;
using PlayFab.ClientModels;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

#pragma warning disable CS0108

namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        private void BuildRotationSurface(PartyService party)
        {
            // Focus is matched by GameObject name at the end of the rebuild, so the name of the
            // focused control is read before its surface is destroyed.
            string previous = rotationFocus?.Current?.name;
            if (rotationSurface != null)
            {
                // Unity's Destroy takes effect only at the end of the frame, so the old surface is
                // deactivated first to stop it drawing or taking input for the rest of this frame.
                rotationSurface.SetActive(false);
                Destroy(rotationSurface);
            }
            // The main menu panel stays hidden while the rotation surface is shown.
            panel.gameObject.SetActive(false);
            rotationFocus = new MenuFocusGroup(false);
            // Backdrop stretched over the whole menu surface with a faint tint; the 1240 by 806
            // board is then centred on it by anchoring and pivoting at the middle.
            rotationSurface = Rect("RotationSurface", surface.transform, 0f, 0f, 0f, 0f).gameObject;
            Stretch(rotationSurface.transform as RectTransform);
            rotationSurface.AddComponent<Image>().color = new Color(0.02f, 0.1f, 0.12f, 0.20f);
            rotationBoard = Rect("RotationBoard", rotationSurface.transform, 0f, 0f, 1240f, 806f);
            rotationBoard.anchorMin = rotationBoard.anchorMax = rotationBoard.pivot = new Vector2(0.5f, 0.5f);
            rotationBoard.anchoredPosition = Vector2.zero;
            MenuArt.Panel(rotationBoard, MenuArt.Surface);

            PartyRotation r = party.Rotation;
            string localPlayer = PlayFabAccount.Instance.PlayerId;
            // Manage mode is cleared for anyone who is neither party leader nor online host, so a
            // leftover true value cannot show editing controls to other players.
            if (!party.IsLeader && !(OnlineRoom.Active && OnlineRoom.Instance.IsHost)) rotationManage = false;
            RotationText(rotationManage ? LimitFourLocalization.RotationManage() : LimitFourLocalization.RotationTitle(),
                32f, 22f, 700f, 54f, 38, true);
            // The active room's host name appears only while a round runs or the scoreboard shows
            // and a host id is set; an unknown member also yields null, which selects the waiting
            // text.
            string activeHost = (r.Running || r.phase == LimitFourLocalization.RotationScoreboard()) && r.host.Length > 0 ? party.Member(r.host)?.name : null;
            RotationText((party.IsLeader ? LimitFourLocalization.PartyAdminQueueOne() : party.LeaderName + LimitFourLocalization.PartyAdminQueueTwo())
                + " · " + party.Members.Count + LimitFourLocalization.RotationPlayersSuffix(), 34f, 78f, 730f, 34f, 19, false, Muted);
            RotationText(activeHost == null ? LimitFourLocalization.RotationActiveRoomWaiting()
                : LimitFourLocalization.RotationActiveRoomPrefix() + activeHost,
                740f, 78f, 466f, 34f, 18, false, Muted);

            if (rotationManage)
            {
                // Team size buttons for 1 to 3 players, 114 apart (x 32, 146, 260); the current
                // size is highlighted and choosing one also leaves manage mode.
                for (int size = 1; size <= 3; size++)
                {
                    // A C# for-loop variable is one variable shared by every closure, so without
                    // this copy each button would pass the final value 4.
                    int chosen = size;
                    RotationButton(LimitFourLocalization.RotationSize() + size, size + " " + size, 32 + (size - 1) * 114, 126f, 100f,
                        () => { rotationManage = false; rotationSelected = null; party.SetRotationSize(chosen); },
                        r.teamSize == size, party.RotationCanEdit, true);
                }
                RotationButton(LimitFourLocalization.RotationCourt(), ArenaFields.Name(ArenaFields.Clamp(r.field)), 390f, 126f, 300f,
                    () => OpenRotationFieldMenu(), false, party.RotationCanEdit);
                RotationButton(LimitFourLocalization.HomeRules(), LimitFourLocalization.HomeRules(), 716f, 126f, 230f, () => OpenRotationRulesMenu(), false, party.RotationCanEdit);
            }
            else
            {
                RotationText(r.LineupLabel + " · " + ArenaFields.Name(ArenaFields.Clamp(r.field)) + LimitFourLocalization.RotationTransitionHint(),
                    34f, 126f, 800f, 40f, 24, true);
                // CourtSeat is negative for a player not on court; the join-next button is offered
                // only to a seated player during team selection.
                int mine = r.CourtSeat(localPlayer);
                if (mine >= 0 && r.phase == LimitFourLocalization.RotationTeamSelection())
                {
                    // Seats interleave teams as slot * 2 + team (see the seat lookup below), so
                    // the low bit is the player's team: seat 3 is team 1, making otherTeam 0.
                    int otherTeam = 1 - (mine & 1);
                    RotationButton(LimitFourLocalization.PartyAdminJoinNext(), LimitFourLocalization.PartyAdminJoinNextOne()
                        + Teams.TeamName(otherTeam), 950f, 126f, 258f,
                        () => party.ChooseNextTeam(otherTeam), false, party.CanChooseRotationTeam(otherTeam));
                }
                else RotationText(LimitFourLocalization.RotationReadLineup(), 950f, 130f, 250f, 36f, 20, false, Muted);
            }

            // Side 0 draws team 1 in the upper row at y 188, and side 1 draws team 0 below it at y
            // 320.
            for (int side = 0; side < 2; side++)
            {
                int team = side == 0 ? 1 : 0;
                float y = 188f + side * 132f;
                Color teamColor = team == 1 ? new Color(0.16f, 0.35f, 0.55f) : new Color(0.58f, 0.28f, 0.10f);
                MenuArt.Panel(Rect(Teams.TeamName(team) + LimitFourLocalization.RotationTeamRow(), rotationBoard, 32f, y, 1176f, 108f),
                    team == 1 ? new Color(0.88f, 0.93f, 0.97f) : new Color(0.98f, 0.92f, 0.82f), false);
                RotationText(Teams.TeamName(team), 50f, y + 10f, 150f, 30f, 20, true, teamColor);
                // The 982-unit row is split evenly across slots: a team size of 3 gives about 327
                // units per slot.
                float width = 982f / r.teamSize;
                for (int physical = 0; physical < r.teamSize; physical++)
                {
                    int slot = physical;
                    // Finds who plays in this slot's seat: slot 2 of team 1 is seat 5.
                    // FirstOrDefault yields null when no playing id has that seat.
                    string id = r.playing.FirstOrDefault(seated => r.Seat(seated) == slot * 2 + team);
                    float x = 206f + physical * width;
                    // Empty or sidelined seats get a placeholder and skip the rider tile.
                    if (id == null || r.sidelined.Contains(id))
                    {
                        // In manage mode, an empty seat becomes a move target only when a player
                        // is selected and the rotation allows moving them to this team.
                        if (id == null && rotationManage && rotationSelected != null && r.CanMoveToTeam(rotationSelected, team))
                        {
                            RotationButton(LimitFourLocalization.RotationMove() + team, LimitFourLocalization.RotationMoveUnfilled(),
                                x, y + 25f, width - 22f, () => MoveRotationToTeam(team), false, true);
                        }
                        else
                        RotationText(id == null ? r.bots > 0 ? LimitFourLocalization.RotationSparring() + SparringOpponents.Label(SparringOpponents.Clamp(r.bots - 1))
                                : LimitFourLocalization.RotationOpenSeat() : LimitFourLocalization.PartyAdminOnBreak(),
                            x, y + 25f, width - 20f, 48f, 23, false, Muted);
                        continue;
                    }
                    PartyService.PartyMember rider = party.Member(id);
                    string name = rider?.name ?? LimitFourLocalization.PartyMemberFallback();
                    bool self = id == localPlayer;
                    // The note takes the first matching status in order: on break, left the match
                    // (no member record or Lost state), stepping out (not participating), this
                    // device, then ready.
                    string note = r.sidelined.Contains(id) ? LimitFourLocalization.RotationBreak()
                        : rider == null || party.StateOf(rider) == PartyMemberState.Lost ? LimitFourLocalization.RotationLeftMatch()
                        : !r.Participating(id) ? LimitFourLocalization.RotationSteppingOut()
                        : self ? LimitFourLocalization.RotationThisDevice()
                        : LimitFourLocalization.RotationReady();
                    // In manage mode each rider is a selectable button. Best-fit sizing shrinks
                    // long names from 23 down to 16 rather than overflowing the tile.
                    if (rotationManage)
                    {
                        Text riderTile = RotationButton(LimitFourLocalization.RotationSelect() + id, name,
                            x, y + 13f, width - 22f, () => SelectRotationPlayer(id), rotationSelected == id, true).GetComponentInChildren<Text>();
                        riderTile.resizeTextForBestFit = true;
                        riderTile.resizeTextMinSize = 16;
                        riderTile.resizeTextMaxSize = 23;
                    }
                    else
                    {
                        // The read-only name uses its team's colour and shrinks between 26 and 17.
                        Text riderName = RotationText(name, x, y + 14f, width - 24f, 40f, 26, true, team == 1 ? new Color(0.16f, 0.35f, 0.55f) : new Color(0.58f, 0.28f, 0.10f));
                        riderName.resizeTextForBestFit = true;
                        riderName.resizeTextMinSize = 17;
                        riderName.resizeTextMaxSize = 26;
                    }
                    RotationText(note, x, y + 64f, width - 24f, 30f, 17, false, Muted);
                }
            }

            RotationText(LimitFourLocalization.RotationNextUp() + (r.queued.Length == 0 ? LimitFourLocalization.RotationNobodyQueued()
                : " · " + r.queued.Length), 34f, 464f, 650f, 34f, 23, true);
            // The count adds participating waiting players to sidelined ones, which is the same
            // set the watching dialog lists.
            RotationButton(LimitFourLocalization.SpectateLabel(), LimitFourLocalization.SpectateWaitingCount()
                + (r.waiting.Count(rider => r.Participating(rider)) + r.sidelined.Length), 968f, 460f, 240f,
                OpenRotationWatching, false, true);
            // Queued players fill a grid six per row, 196 apart, rows 50 apart: place 7 lands at x
            // 230, y 558.
            for (int place = 0; place < r.queued.Length; place++)
            {
                string id = r.queued[place];
                // Each entry is prefixed with its 1-based queue position.
                string name = (place + 1) + LimitFourLocalization.PartyAdminQueuedSuffix() + (party.Member(id)?.name ?? LimitFourLocalization.PartyMemberFallback());
                float x = 34 + place % 6 * 196;
                float y = 508 + place / 6 * 50;
                if (rotationManage)
                {
                    Text queuedName = RotationButton(LimitFourLocalization.RotationSelect() + id, name, x, y, 180f,
                        () => SelectRotationPlayer(id), rotationSelected == id, true).GetComponentInChildren<Text>();
                    queuedName.resizeTextForBestFit = true;
                    queuedName.resizeTextMinSize = 13;
                    queuedName.resizeTextMaxSize = 18;
                }
                else
                {
                    // The flag that headings pass to RotationText is set here only for the local
                    // player's own queue entry.
                    Text queuedName = RotationText(name, x, y + 6f, 180f, 36f, 18, id == localPlayer);
                    queuedName.resizeTextForBestFit = true;
                    queuedName.resizeTextMinSize = 13;
                    queuedName.resizeTextMaxSize = 18;
                }
            }
            if (r.queued.Length == 0) RotationText(LimitFourLocalization.RotationQueueEmpty(), 34f, 518f, 890f, 36f, 19, false, Muted);

            // With a selection in manage mode, the status line becomes a move prompt. Otherwise
            // the status Text is kept in rotationCountdownText so UpdateRotationSurface can
            // refresh it without a rebuild.
            if (rotationManage && !string.IsNullOrEmpty(rotationSelected))
            {
                string selected = rotationSelected;
                RotationText(LimitFourLocalization.RotationMoving() + (party.Member(selected)?.name ?? LimitFourLocalization.PartyMemberFallback()) + LimitFourLocalization.RotationChoosePlace(),
                    34f, 614f, 870f, 40f, 18, false, Muted);
                // Moving is enabled for a seated player while the rotation is editable, or when
                // the online room can make the selected account a casual spectator.
                bool moveSelected = (party.RotationCanEdit && r.Seat(selected) >= 0)
                    || (OnlineRoom.Active && OnlineRoom.Instance.CanMakeCasualSpectator(selected));
                RotationButton(LimitFourLocalization.RotationMoveSelect(), LimitFourLocalization.RotationMoveSelect(), 968f, 608f, 240f,
                    () => MoveRotationPlayer(selected), false, moveSelected);
            }
            else rotationCountdownText = RotationText(RotationRoundStatus(party), 34f, 614f, 1168f, 42f, 20, false, Muted);

            // Both wait and sit-out buttons set the same flag, and the one matching the current
            // value is highlighted.
            bool wants = party.WantsRotationWaiting;
            RotationButton(LimitFourLocalization.RotationWaitOrSpectate(), LimitFourLocalization.RotationWaitOrSpectate(), 34f, 680f, 150f, () => party.SetWantsRotationWaiting(true), wants, true, true);
            RotationButton(LimitFourLocalization.RotationSitOut(), LimitFourLocalization.RotationSitOut(), 194f, 680f, 150f, () => party.SetWantsRotationWaiting(false), !wants, true, true);
            // The eligibility line takes the first case that applies: on break while wanting to
            // wait, pending, watching until the round ends, court closing, not waiting, a queue
            // position above 0, the scoreboard, and otherwise the team of the player's court seat.
            string eligibility = wants && r.sidelined.Contains(localPlayer) ? LimitFourLocalization.RotationBreaksReturnAfter() : party.RotationWaitingPending
                ? LimitFourLocalization.RotationWaitingPending() : party.RotationWatchingAfterRound
                ? LimitFourLocalization.RotationFinishRoundNext() : party.RotationWatchingTransition
                ? LimitFourLocalization.RotationCourtClosing() : !wants ? LimitFourLocalization.RotationNotWaiting()
                : r.WaitPosition(localPlayer) > 0
                ? LimitFourLocalization.RotationWaitingNumber() + r.WaitPosition(localPlayer) + LimitFourLocalization.RotationNextFromQueue()
                : r.phase == LimitFourLocalization.RotationScoreboard() ? LimitFourLocalization.RotationCourtAfterScoreboard()
                : LimitFourLocalization.RotationCourtPrefix() + Teams.TeamName(r.CourtSeat(localPlayer) & 1);
            RotationText(eligibility, 34f, 738f, 640f, 32f, 18, false, Muted);

            if (rotationManage)
            {
                // Reveals the party code for a while, then tells the world so anything showing the
                // code can update.
                RotationButton(LimitFourLocalization.RotationHideRoom(), "Tab",
                    1048f, 680f, 160f, () => { party.RevealCodeTemporarily(); world.NotifyPartyCodeChanged(); }, false, true);
                // Invites are offered only below 12 members, the same cap the footer strip uses.
                RotationButton(LimitFourLocalization.PartyAddFriends(), LimitFourLocalization.PartyAddFriends(), 710f, 680f, 180f,
                    () => OpenFriends(), false, party.Members.Count < 12);
                RotationButton(LimitFourLocalization.RotationDone(), LimitFourLocalization.RotationDone(), 894f, 738f, 160f, () => { rotationManage = false; rotationSelected = null; BuildRotationSurface(PartyService.Instance); }, false);
                // An interrupted rotation offers a retry-start button that ends it. Otherwise the
                // leader can close the room only while no round is running and the party has at
                // most 12 members.
                if (party.CanEndInterruptedRotation)
                    RotationButton(LimitFourLocalization.RotationCloseRoom(), LimitFourLocalization.RotationRetryStart(),
                        710f, 738f, 180f, () => party.EndRotation(), false);
                else if (party.IsLeader && !r.Running && party.Members.Count <= 12)
                    RotationButton(LimitFourLocalization.RotationCloseRoom(), LimitFourLocalization.RotationCloseRoom(),
                        710f, 738f, 180f, party.StopRotation, false);
            }
            else
            {
                // Manage mode is offered under the same leader-or-host rule that clears it above.
                if (party.IsLeader || (OnlineRoom.Active && OnlineRoom.Instance.IsHost))
                    RotationButton(LimitFourLocalization.RotationManage(), LimitFourLocalization.RotationManage(),
                        714f, 680f, 222f, () => { rotationManage = true; rotationSelected = null; BuildRotationSurface(PartyService.Instance); });
                // The main action slot shows one choice in order: return to the running match
                // screen, rejoin the party room, the leader's round control, and otherwise a text
                // line.
                if (r.Running && OnlineRoom.Playing && OnlineRoom.Instance.WorldReady)
                    RotationButton(LimitFourLocalization.RotationShowCourtside(), OnlineRoom.Instance.IsWatcher
                        ? LimitFourLocalization.RotationScreenReady() : LimitFourLocalization.RotationShowScreenAgain(), 950f, 680f, 258f, Close, true);
                else if (party.CanRejoinRotation)
                    RotationButton(LimitFourLocalization.RotationJoinCourtside(), LimitFourLocalization.RotationJoinCourtside(), 950f, 680f, 258f, party.ResumePartyRoom, true);
                else if (party.IsLeader && !r.Running)
                {
                    // A pending countdown or advance timer counts as paused: the button then calls
                    // PauseRotationCountdown and stays enabled. On the scoreboard it starts the
                    // next match; otherwise it needs CanStartRotationRound.
                    bool paused = r.countdownAt > 0 || r.advanceAt > 0;
                    string action = paused ? LimitFourLocalization.RotationContinue()
                        : r.phase == LimitFourLocalization.RotationScoreboard() ? LimitFourLocalization.ScoreboardNextMatch()
                        : LimitFourLocalization.RotationStart();
                    RotationButton(action, action, 950f, 680f, 258f, paused ? new Action(party.PauseRotationCountdown)
                        : r.phase == LimitFourLocalization.RotationScoreboard() ? new Action(party.NextRotationRound) : new Action(party.StartRotationRound),
                        true, paused || r.phase == LimitFourLocalization.RotationScoreboard() || party.CanStartRotationRound);
                }
                else RotationText(r.Running ? LimitFourLocalization.RotationActiveRoom()
                    : party.LeaderName + LimitFourLocalization.RotationPausedByLeader(), 950f, 685f, 258f, 50f, 18, false, Muted);
                RotationButton(LimitFourLocalization.PartyAdminLeaveRoom(), LimitFourLocalization.Back(), 1048f, 738f, 160f, BackFromRotationSurface);
            }
            // Stored so UpdateRotationSurface can detect changes that need a rebuild.
            rotationSurfaceState = RotationMenuState(party);
            navigation.Reset();
            // Unity brings canvas layout up to date immediately, so the new controls have their
            // layout before focus is assigned.
            Canvas.ForceUpdateCanvases();
            // Return focus to the control that had it before the rebuild, else to the first usable one.
            UnityEngine.UI.Button[] buttons = rotationSurface.GetComponentsInChildren<UnityEngine.UI.Button>();
            // Only an interactable button with the old name can take focus back; otherwise the
            // first interactable one does, and with none the focus group picks its own first
            // entry.
            UnityEngine.UI.Button first = buttons.FirstOrDefault(button => button.name == previous && button.interactable);
            if (first == null)
                first = buttons.FirstOrDefault(button => button.interactable);
            if (first != null) rotationFocus.Focus(first); else rotationFocus.First();
        }

        private void OpenRotationWatching()
        {
            PartyService party = PartyService.Instance;
            // The null-conditional comparison returns early both when there is no party service
            // and when no rotation is active.
            if (party?.RotationActive != true) return;
            string[] watchers = party.Rotation.waiting.Where(party.Rotation.Participating).Concat(party.Rotation.sidelined).ToArray();
            RectTransform panel = BeginDialog(LimitFourLocalization.SpectateQueueTitle(), LimitFourLocalization.SpectateQueueMessage(), null, 900f, 500f);
            // Names are laid out in two columns 420 apart, rows 38 apart. Rich text is off because
            // names are player-entered.
            for (int i = 0; i < watchers.Length; i++)
                Label(panel, party.Member(watchers[i])?.name ?? LimitFourLocalization.PartyMemberFallback(), 32f + i % 2 * 420f, 180f + i / 2 * 38f, 390f, 34f, 22, Paper, false, TextAnchor.UpperLeft).supportRichText = false;
            if (watchers.Length == 0) Label(panel, LimitFourLocalization.SpectateQueueEmpty(), 32f, 180f, 780f, 40f, 22, Muted, false, TextAnchor.UpperLeft);
            DialogButton(panel, LimitFourLocalization.SpectateHideScreen(), LimitFourLocalization.PartyCloseList(), 622f, 405f, 246f, CloseDialog);
            // Dialog focus starts on its first control so it can be used without a pointer.
            dialogFocus.First();
        }

        // Lets the host of a casual party match send a seated player to the stands.
        private void OpenCasualSpectatorMenu()
        {
            OnlineRoom room = OnlineRoom.Instance;
            // Only the host of a running casual party match may open this; hangouts, match rooms,
            // quick rooms and finished matches are excluded.
            if (!OnlineRoom.Active || !room.IsHost || !room.PartyRoom || room.Hangout || room.Phase != RoomPhase.Playing
                || world.Trials.Match.Finished || room.MatchRoom || room.Quick) return;
            RectTransform dialog = BeginDialog("Move to spectators", "Choose a player to watch from the stands.", null, 900f, 500f);
            int shown = 0;
            // Seats that cannot become spectators are skipped. `shown` counts only listed players,
            // so the two-column grid has no gaps: the third listed player sits at x 32, y 242.
            for (int seat = 0; seat < room.SeatCount; seat++)
            {
                // account and name are declared inside the loop body, so each button's closure
                // keeps its own seat's values.
                string account = room.CasualPlayerAccount(seat);
                if (!room.CanMakeCasualSpectator(account)) continue;
                string name = room.PlayerName(seat);
                DialogButton(dialog, "CasualSpectator" + seat, name, 32 + shown % 2 * 420, 180 + shown / 2 * 62, 390f,
                    () => ConfirmCasualSpectator(account, name));
                shown++;
            }
            if (shown == 0) Label(dialog, "No player can be moved right now.", 32f, 180f, 800f, 65f, 22, Muted, false, TextAnchor.UpperLeft);
            DialogButton(dialog, "CloseCasualSpectators", LimitFourLocalization.PartyCloseList(), 622f, 405f, 246f, CloseDialog);
            dialogFocus.First();
        }

        private string RotationRoundStatus(PartyService party)
        {
            PartyRotation r = party.Rotation;
            // Status sources in priority order: a local stop explanation, the round countdown, the
            // advance countdown, the scoreboard notice, any other notice, the joining timer, the
            // playing phase, and finally the leader's readiness.
            if (party.RotationLocallyStopped) return party.RotationExplanation;
            if (r.countdownAt > 0)
                return "Round " + r.round + " starts in " + party.RotationCountdown + "s";
            if (r.advanceAt > 0)
                return "Next round in " + party.RotationCountdown + "s";
            if (r.phase == LimitFourLocalization.RotationScoreboard())
                return r.notice + (party.IsLeader ? " Start the next match when ready." : " — " + party.LeaderName + " starts the next match.");
            if (!string.IsNullOrEmpty(r.notice))
                return r.notice + (r.phase == LimitFourLocalization.RotationTeamSelection() && party.IsLeader && !party.CanStartRotationRound
                    ? " — " + StartBlocker(party) : "");
            if (r.phase == "joining")
            {
                int secondsLeft = party.RotationJoiningSecondsLeft;
                // The joining time shows as minutes and two-digit seconds: 125 becomes "2:05".
                // Zero or less omits the timer.
                return "Players are joining" + (secondsLeft > 0 ? " (" + secondsLeft / 60 + ":" + (secondsLeft % 60).ToString("00") + ")" : "");
            }
            if (r.phase == "playing")
                return "Round " + r.round + " is being played";
            if (!party.IsLeader) return party.LeaderName + " will start the next round";
            if (!party.CanStartRotationRound) return StartBlocker(party);
            return "Ready to start";
        }

        private static string StartBlocker(PartyService party)
        {
            PartyRotation r = party.Rotation;
            // Reasons are checked in order: an empty court first, then whether a round could begin
            // at all, and otherwise a generic wait.
            if (r.playing.Length == 0) return "No players are on court";
            if (!r.CanBeginRound(null)) return "Both teams need players";
            return "Waiting for players";
        }

        // Let a host two-click swap or move queued, waiting, playing, and sidelined riders.
        private void SelectRotationPlayer(string id)
        {
            PartyService party = PartyService.Instance;
            // A second click on a player the rotation allows swapping with the current selection
            // swaps them and clears the selection. Otherwise clicking the selected player
            // deselects them and any other player becomes selected. Either way the surface
            // rebuilds.
            if (rotationSelected != null && party.RotationCanEdit && party.Rotation.CanSwap(rotationSelected, id))
            {
                party.SwapRotationPlayers(rotationSelected, id);
                rotationSelected = null;
            }
            else rotationSelected = rotationSelected == id ? null : id;
            BuildRotationSurface(party);
        }

        private void BackFromRotationSurface()
        {
            // Back first leaves manage mode and stays on the rotation screen.
            if (rotationManage) { rotationManage = false; rotationSelected = null; BuildRotationSurface(PartyService.Instance); }
            else
            {
                OnlineRoom online = OnlineRoom.Instance;
                if (OnlineRoom.Active && online.RotationRoom && online.WorldReady)
                {
                    RoomPhase phase = online.Phase;
                    // Inside an online rotation room that is playing or concluded, a finished
                    // match goes to the spectator result page for watchers or the room page for
                    // players; an unfinished one closes the menu back to the match.
                    if (phase == RoomPhase.Playing || phase == RoomPhase.Concluded)
                    {
                        if (world.Trials.Match.Finished) ShowRoot(online.IsWatcher ? MenuPage.SpectatorResult : MenuPage.Room);
                        else Close();
                        return;
                    }
                }
                // Every other case returns to the home page.
                ShowRoot(MenuPage.Home);
            }
        }

        private bool UpdateRotationSurface()
        {
            // Returning false tells the caller this surface is not showing, so the caller handles
            // the frame itself.
            if (rotationSurface == null || Page != MenuPage.Room) return false;
            // Once the rotation stops, the whole page is rebuilt and the frame counts as handled.
            PartyService party = PartyService.Instance; if (party?.RotationActive != true) { BuildPage(); return true; }
            // A full rebuild happens only when the menu-state fingerprint differs from the one
            // stored at build time.
            if (RotationMenuState(party) != rotationSurfaceState) BuildRotationSurface(party);
            // The countdown text is rewritten on every call, so the seconds tick without a
            // rebuild.
            if (rotationCountdownText != null) rotationCountdownText.text = RotationRoundStatus(party);
            if (Keyboard.current?.escapeKey.wasPressedThisFrame == true || MenuNavigation.Back) { BackFromRotationSurface(); return true; }
            Vector2Int direction = navigation.Read(true, true);
            // Directional input moves focus and plays the move sound when a sound source exists.
            if (direction != Vector2Int.zero) { rotationFocus.Move(direction); sound?.MenuMove(); }
            if (MenuNavigation.Confirm) rotationFocus.Activate();
            return true;
        }

        public bool RotationActionForChecks(string name)
        {
            // Looks up a button by GameObject name on the current surface, focuses it and runs its
            // click handlers directly. It returns false when the surface is absent or no name
            // matches.
            var button = rotationSurface?.GetComponentsInChildren<UnityEngine.UI.Button>().FirstOrDefault(candidate => candidate.name == name);
            if (button == null) return false;
            rotationFocus.Focus(button);
            button.onClick.Invoke();
            return true;
        }

        /// <summary>
        /// True while the footer strip holds any chip, including the invite button.
        /// </summary>
        public bool PartyStripShown => partyChips.Count > 0;

        // Rebuild only when the party actually changes.
        private void RefreshPartyStrip()
        {
            PartyService party = PartyService.Instance;
            // The strip shows only with an open menu, a signed-in party member and a visible
            // panel, and not while the tutorial or account prompt is required.
            bool show = IsOpen && party != null && party.InParty && PlayFabAccount.Instance.SignedIn
                && panel != null && panel.gameObject.activeInHierarchy && !TutorialGate.Required && !AccountRequired;
            // The fingerprint is "0" when hidden. Otherwise it is "1", the page and leader flag,
            // then "|" with id, name and label for each member in party order, so any change there
            // triggers a rebuild.
            System.Text.StringBuilder state = new System.Text.StringBuilder(show ? "1" : "0");
            if (show)
            {
                state.Append(Page).Append(party.IsLeader);
                foreach (PartyService.PartyMember member in party.Members)
                    state.Append('|').Append(member.id).Append(member.name).Append(party.LabelOf(member));
            }
            string fingerprint = state.ToString();
            if (fingerprint == partyStripState) return;
            partyStripState = fingerprint;

            // The focused chip's index is remembered, since the chips are about to be replaced by
            // new objects.
            UnityEngine.UI.Button kept = footerFocus.Current;
            int keptAt = kept != null ? partyChips.IndexOf(kept) : -1;
            foreach (UnityEngine.UI.Button chip in partyChips) footerFocus.Remove(chip);
            foreach (GameObject piece in partyChipObjects)
                if (piece != null) Destroy(piece);
            partyChips.Clear();
            partyChipObjects.Clear();
            if (!show)
            {
                // If focus sat on a chip that is now gone, it returns to the menu's current row
                // selection.
                if (keptAt >= 0 && rows.Count > 0) Focus(Selection, true);
                return;
            }

            List<PartyService.PartyMember> members = new List<PartyService.PartyMember>(party.Members);
            // The leader always leads; riders alphabetise after it.
            members.Sort((first, second) =>
            {
                // Booleans order false before true. Comparing second-is-leader to first-is-leader
                // puts the leader first (-1), and other members fall back to ordinal name order.
                int leaderFirst = ReferenceEquals(party.Leader, second).CompareTo(ReferenceEquals(party.Leader, first));
                return leaderFirst != 0 ? leaderFirst : string.CompareOrdinal(first.name, second.name);
            });
            bool invitable = members.Count < 12;
            // Up to four members get wide 148-unit chips with names; more get 52-unit initial
            // chips.
            bool expanded = members.Count <= 4;
            float chipWidth = expanded ? 148f : 52f;
            // The strip ends exactly at ChipRight. With three wide chips and an invite button, the
            // width is 3 × 156 + 52 - 8 = 512: three chips with 8-unit gaps plus the 44-unit
            // invite button.
            float width = members.Count * (chipWidth + 8f) + (invitable ? 52f : 0f) - 8f;
            float x = ChipRight - width;
            foreach (PartyService.PartyMember member in members)
            {
                bool self = member.id == PlayFabAccount.Instance.PlayerId;
                bool isLeader = ReferenceEquals(party.Leader, member);
                RectTransform chip = Rect("friend-" + member.name, panel, x, ChipTop, chipWidth, ChipHeight);
                partyChipObjects.Add(chip.gameObject);
                UnityEngine.UI.Button hit = Button(chip, "", () => OpenFriends(), 16);
                hit.image.color = MenuArt.Inset;
                PartyMemberState memberState = party.StateOf(member);
                RectTransform dot = Rect("state-dot", chip, 12f, 15f, 10f, 10f);
                // The dot is green-style OnlineDot when together, BusyDot when away, and
                // OfflineDot otherwise; it ignores raycasts so clicks reach the chip.
                MenuArt.Panel(dot, memberState == PartyMemberState.Together ? OnlineDot : memberState == PartyMemberState.Away
                    ? BusyDot : OfflineDot, false).raycastTarget = false;
                // Wide chips cut names longer than 11 characters to 10 plus an ellipsis; narrow
                // chips show the first letter in upper case.
                string label = expanded ? (member.name.Length > 11 ? member.name.Substring(0, 10) + "…" : member.name)
                    : member.name.Substring(0, 1).ToUpperInvariant();
                // The name area is narrower on the leader's chip to leave room for the "L" badge.
                Text nameText = Label(chip, label, 28f, 0f, chipWidth - (isLeader ? 52 : 36), ChipHeight, 16, MenuArt.Text, self, TextAnchor.MiddleLeft);
                nameText.raycastTarget = false;
                // Display names are player-entered text; show any markup literally.
                nameText.supportRichText = false;
                if (isLeader) Label(chip, "L", chipWidth - 26f, 0f, 20f, ChipHeight, 15, MenuArt.Gold, true, TextAnchor.MiddleCenter).raycastTarget = false;
                footerFocus.AddTeal(hit);
                partyChips.Add(hit);
                x += chipWidth + 8f;
            }
            if (invitable)
            {
                RectTransform add = Rect("invite-friend", panel, x, ChipTop, 44f, ChipHeight);
                partyChipObjects.Add(add.gameObject);
                UnityEngine.UI.Button inviteButton = Button(add, "＋", () => OpenFriends(), 22);
                inviteButton.image.color = MenuArt.Inset;
                footerFocus.AddTeal(inviteButton);
                partyChips.Add(inviteButton);
            }
            if (liveNotice != null) liveNotice.text = "";
            // Focus returns to the chip at the same index if it still exists. Otherwise, if a chip
            // had focus, it moves back to the menu selection.
            if (keptAt >= 0 && keptAt < partyChips.Count) footerFocus.Focus(partyChips[keptAt]);
            else if (keptAt >= 0 && rows.Count > 0) Focus(Selection, true);
        }
    }
}
