using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.InputSystem;
using PlayFab;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        void OpenMemberMenu(PartyService.PartyMember member, RectTransform emblem)
        {
            var party = PartyService.Instance;
            if (party == null || !party.InParty || DialogOpen)
                return;
            var m = party.Members.Find(x => x.id == member.id);
            if (m == null)
                return;
            bool you = m.id == PlayFabAccount.Instance.PlayerId;
            var actions = new List<(string title, string help, Action run)>();
            if (you && party.Away)
                actions.Add((Is.Rejoin, Is.Rejoin, ReturnFromAway));
            if (you)
                actions.Add((Is.PartyChat, Is.PartyChat, OpenPartyChat));
            if (!you)
            {
                if (!party.Friends.Exists(x => x.id == m.id) &&
                    !party.Requests.Exists(x => x.id == m.id))
                    actions.Add((Is.AddFriend, Is.SendRequest, () =>
                        StartCoroutine(party.Request(m.id))));
                actions.Add((Is.Silence, party.ChatMuted(m.id) ?
                    Is.UnmuteHelp : Is.MuteHelp, () => party.SetChatMute(m.id, !party.ChatMuted(m.id))));
            }
            if (you)
                actions.Add((Is.ReportParty, Is.ReportParty, PartyService.Instance.ReportPartyMess));
            if (!you && party.IsLeader)
            {
                actions.Add((Is.MakeLeader, Is.MakeLeader, () =>
                    StartCoroutine(party.Transfer(m.id))));
                actions.Add((Is.RemoveMember, Is.RemoveMember, () =>
                    StartCoroutine(party.Remove(m.id))));
            }
            actions.Add((Is.Close, Is.CloseHelp, CloseDialog));
            float height = 190 + actions.Count * 60;
            string detail = party.LabelOf(m) + (!you && party.IsLeader
                    && party.CannotLead(m) == null ? Is.Nothing :
                !you && party.IsLeader ? Is.Separator + party.CannotLead(m) : Is.Nothing);
            var card = BeginDialog(m.name + (you ? Is.YouSuffix : Is.Nothing),
                detail, CloseDialog, 380f, height, true, true);
            if (emblem != null)
            {
                var panel = (RectTransform)card.parent;
                var spot = panel.InverseTransformPoint(emblem.TransformPoint(
                    new Vector3(emblem.rect.center.x, emblem.rect.yMax, 0f)));
                var mid = panel.rect.center;
                float limit = panel.rect.width / 2f - CollectionCardHeight - 24f;
                card.pivot = new Vector2(.5f, 0f);
                card.anchoredPosition = new Vector2(Mathf.Clamp(spot.x - mid.x,
                    -limit, limit), spot.y - mid.y + 14f);
            }
            Button first = null;
            float at = 136f;
            foreach (var action in actions)
            {
                var row = DialogButton(card, action.title, action.help,
                    24f, at, 332f, action.run);
                var line = row.GetComponentInChildren<Text>();
                line.alignment = TextAnchor.MiddleLeft;
                line.rectTransform.offsetMin = new Vector2(20f,
                    line.rectTransform.offsetMin.y);
                if (first == null)
                    first = row;
                at += 60f;
            }
            dialogFocus.Focus(first);
        }
        void AddPersonalRange(int index)
        {
            Range(PersonalControls.Labels[index], PersonalControls.Hints[index],
                () => world.LocalWizard.view.Settings.controls.Get(index),
                value =>
                {
                    world.LocalWizard.view.Settings.controls.Set(index, value);
                    world.LocalWizard.view.ApplySettings();
                }, PersonalControls.Minimum[index], PersonalControls.Maximum[index],
                PersonalControls.Step[index], Is.Nothing,
                index == 4 ? Is.AltFormat : Is.ValueFormat);
        }
        void AddChaseLookSpeed() =>
            Range(Is.LookSpeed, Is.LookSpeedHelp, () => world.LocalWizard.view.Settings.chase.swivelSpeed,
                value =>
                {
                    world.LocalWizard.view.Settings.chase.Set(6, value);
                    world.LocalWizard.view.ApplySettings();
                }, 1f, 10f, 0.1f, Is.Nothing, Is.ValueFormat);
        void BuildCamera(ref string title, ref string sub)
        {
            title = Is.Camera;
            sub = Is.CameraSubtitle;
            var camera = world.LocalWizard.view.Settings;
            var combat = !world.tuning.freestyle;
            if (combat)
            {
                Section(Is.OrbitSection);
                for (int i = 0; i <= 5; i++)
                {
                    int index = i;
                    Range(CameraPreferences.Labels[index], CameraHint(index),
                        () => camera.Get(index), value =>
                        {
                            camera.Set(index, value);
                            world.LocalWizard.view.ApplySettings();
                        }, CameraPreferences.Minimum[index],
                        CameraPreferences.Maximum[index],
                        CameraPreferences.Step[index], Is.Nothing, Is.ValueFormat);
                }
                Choice(Is.TreeTitle, Is.TreeHelp,
                    () => camera.tree ? Is.TreeShown : Is.TreeHidden,
                    _ =>
                    {
                        camera.tree = !camera.tree;
                        world.LocalWizard.view.ApplySettings();
                    });
            }
            Section(combat ? Is.ChaseOrbitSection : Is.ChaseSection);
            for (int i = 0; i < FreestyleChasePreferences.Labels.Length; i++)
            {
                if (i == 6) continue;
                int index = i;
                Range(FreestyleChasePreferences.Labels[index],
                    FreestyleChasePreferences.Hints[index],
                    () => camera.chase.Get(index), value =>
                    {
                        camera.chase.Set(index, value);
                        world.LocalWizard.view.ApplySettings();
                    }, FreestyleChasePreferences.Minimum[index],
                    FreestyleChasePreferences.Maximum[index],
                    FreestyleChasePreferences.Step[index],
                    FreestyleChasePreferences.Units[index], Is.ValueFormat);
            }
            if (PlayerAccess.IsAdmin)
                Add(Is.CameraTuning, Is.CameraTuningHelp, OpenCameraTuning, Is.AdminTag);
            Add(Is.PersonalControls, Is.PersonalControlsHelp, MotionWizard,
                Is.Nothing);
            Add(Is.ResetCamera, Is.ResetCameraHelp, () =>
            {
                camera.Reset();
                world.LocalWizard.view.ApplySettings();
                BuildPage();
            }, Is.Nothing);
        }
        void BuildCameraTuning(ref string title, ref string sub)
        {
            title = Is.CameraTuning;
            sub = Is.CameraTuningSubtitle;
            var view = world.LocalWizard.view;
            Section(Is.ProfileSection);
            Choice(Is.ProfileTitle, Is.ProfileHelp,
                () => view.CameraProfile == WizardCameraProfile.Builtin ?
                      Is.Builtin : Is.Prefab,
                _ => view.SetCameraProfile(view.CameraProfile ==
                    WizardCameraProfile.Builtin ?
                    WizardCameraProfile.Prefab : WizardCameraProfile.Builtin));
            AddFollowRange(8);
            AddFollowRange(9);
            Section(Is.FollowSection);
            Choice(Is.PoseTitle, Is.PoseHelp,
                () => view.PrefabCameraPose == WizardCameraProfile.Builtin ?
                      Is.BuiltinPose : Is.PrefabPose,
                _ => view.SetPrefabCameraPose(view.PrefabCameraPose ==
                    WizardCameraProfile.Builtin ?
                    WizardCameraProfile.Prefab : WizardCameraProfile.Builtin));
            for (int i = 0; i <= 6; i++)
                AddFollowRange(i);
            Section(Is.SwordSection);
            Choice(Is.SwordPoseTitle, Is.SwordPoseHelp,
                () => view.SwordCameraPose == WizardCameraProfile.Builtin ?
                      Is.BuiltinPose : Is.PrefabPose,
                _ => view.SetSwordCameraPose(view.SwordCameraPose ==
                    WizardCameraProfile.Builtin ?
                    WizardCameraProfile.Prefab : WizardCameraProfile.Builtin));
            AddFollowRange(7);
#if LEFT_OUT_UNKNOWN // WearableRig has no mount cycling: CanCycleMount stands nowhere
            Choice(Is.MountTitle, Is.MountHelp, () => Is.MountValue,
                _ => world.LocalWizard.rig.CanCycleMount());
#endif
            Section(Is.PitchSection);
            Choice(Is.PitchTitle, Is.PitchHelp, () =>
                    view.BuiltinPitchDirection > 0 ? Is.PitchNormal : Is.PitchInverted,
                _ => view.SetBuiltinPitchDirection(-view.BuiltinPitchDirection));
            Section(Is.ResetSection);
            Add(Is.ResetTuning, Is.ResetTuningHelp, ResetCameraTuning, Is.Nothing);
        }
        void AddFollowRange(int index)
        {
            var view = world.LocalWizard.view;
            Range(CameraFollowPreferences.Labels[index],
                CameraFollowPreferences.Hints[index],
                () => view.Follow.Get(index), value => view.Follow.Set(index, value),
                CameraFollowPreferences.Minimum[index],
                CameraFollowPreferences.Maximum[index],
                CameraFollowPreferences.Step[index],
                CameraFollowPreferences.Units[index], Is.ValueFormat);
        }
        void BuildConnectionLine(ref string title, ref string sub)
        {
            title = Is.PersonalControls;
            sub = Is.PersonalControlsSubtitle;
            for (int i = 2; i < PersonalControls.Labels.Length; i++)
                AddPersonalRange(i);
            Add(Is.ResetControls, Is.ResetControlsHelp, () => Confirm(Is.ConfirmResetTitle, Is.ConfirmResetText,
                () =>
                {
                    var controls = world.LocalWizard.view.Settings.controls;
                    var defaults = new CameraPreferences();
                    for (int i = 2; i < PersonalControls.Labels.Length; i++)
                        controls.Set(i, defaults.controls.Get(i));
                    world.LocalWizard.view.ApplySettings();
                    BuildPage();
                }), Is.Nothing);
        }
        void TickPlayerOverview()
        {
            var account = PlayFabAccount.Instance;
            if (!PlayerAccess.IsAdmin ||
                (overviewContext != null && overviewContext != account.Context))
            {
                bool had = playerOverview != null;
                playerOverview = null;
                overviewError = Is.Nothing;
                overviewContext = null;
                overviewPage = 0;
                if (had && IsOpen && Page == MenuPage.PlayerOverview)
                    BuildPage();
            }
            if (IsOpen && Page == MenuPage.PlayerOverview &&
                PlayerAccess.IsAdmin && !overviewLoading &&
                Time.unscaledTime >= nextOverviewPoll)
                RefreshPlayerOverview();
        }
        async void RefreshPlayerOverview()
        {
            var account = PlayFabAccount.Instance;
            overviewLoading = true;
            nextOverviewPoll = Time.unscaledTime + 300f;
            if (IsOpen && Page == MenuPage.PlayerOverview)
                BuildPage();
            string error = Is.Nothing;

            try
            {
                if (!account.SignedIn) await account.RestoreAsync();
                if (!PlayerAccess.IsAdmin)
                    throw new InvalidOperationException(Is.NotAdmin);
                var response = await CommunitySocial.Read<CommunitySocial.Overview>(Game.Text.PlayerLocationModeration());
                bool changed = playerOverview == null ||
                    playerOverview.observedAt != response.observedAt ||
                    playerOverview.players.Length !=
                        response.players.Length ||
                    overviewError != null;
                playerOverview = response;
                overviewReceivedAt = Time.realtimeSinceStartupAsDouble;
                overviewContext = account.Context;
                if (changed &&
                    IsOpen && Page == MenuPage.PlayerOverview)
                    BuildPage();
            }
            catch (Exception caught)
            {
                Debug.LogWarning(
                    Is.OverviewFailed + PlayFabAccount.Friendly(caught));
                error = !account.SignedIn && account.RestoreNotice.Length > 0 ? account.RestoreNotice : Is.OverviewUnavailable;
            }
            finally
            {
                if (Application.isPlaying)
                {
                    overviewLoading = false;
                    overviewError = error;
                    if (IsOpen && Page == MenuPage.PlayerOverview)
                        BuildPage();
                }
            }
        }
        void BuildPlayerOverview(ref string title, ref string sub)
        {
            title = Is.OverviewTitle;
            var players = playerOverview?.players ??
                Array.Empty<CommunitySocial.Player>();
            bool stale = playerOverview != null &&
                Time.realtimeSinceStartupAsDouble - overviewReceivedAt >= 90d;
            sub = playerOverview == null ?
                overviewError.Length > 0 ? overviewError : Is.OverviewLoading :
                (stale ? Is.Stale : players.Count(p => p.online) + Is.Online) +
                Is.Divider + players.Length + Is.Players +
                (playerOverview.status == Is.OkStatus ? Is.Nothing :
                    Is.StatusWarning);
            int pages = Math.Max(1, (players.Length + 5 - 1) / 5);
            overviewPage = Mathf.Clamp(overviewPage, 0, pages - 1);
            foreach (var p in players.Skip(overviewPage * 5).Take(5))
                AddRow(new Row
                {
                    title = p.name,
                    description = Is.IdPrefix + p.id + Is.StatusPrefix +
                        (stale ? Is.Unknown : p.status) + Is.StatusSuffix,
                    value = () => p.online ? Is.Online : Is.Offline
                });
            if (pages > 1)
                Choice(Is.Page, Is.PageHelp,
                    () => Is.PagePrefix + (overviewPage + 1) + Is.PageSeparator + pages,
                    delta => overviewPage =
                        Mathf.Clamp(overviewPage + delta, 0, pages - 1));
            Add(overviewError.Length > 0 ? Is.Retry : Is.Refresh,
                Is.RefreshHelp, () =>
                {
                    overviewPage = 0;
                    if (!PlayerAccess.IsAdmin)
                        BuildPage();
                    else if (Time.unscaledTime >= nextOverviewPoll)
                        RefreshPlayerOverview();
                    else
                        StartCoroutine(RefreshWhenCooled());
                }, overviewLoading ? Is.Loading : Is.Nothing, overviewLoading);
        }
        void BuildPlayerSearch(ref string title, ref string sub)
        {
            string owner = PlayFabAccount.Instance.PlayerId ?? Is.Nothing;
            if (owner != playerSearchOwner)
            {
                playerSearchOwner = owner;
                playerSearchRevision++;
                playerSearchBusy = false;
                playerSearchQuery = Is.Nothing;
                playerSearchResults = Array.Empty<CommunitySocial.Identity>();
                roomCodeNotice = Is.Nothing;
            }
            title = Is.FindPlayers;
            sub = string.IsNullOrEmpty(roomCodeNotice) ? Is.FindPlayersHelp : roomCodeNotice;
            Add(Is.EnterCode, Is.EnterCodeHelp, EditRoomCode, Is.Nothing);
            Add(playerSearchBusy ? Is.Searching : Is.Search, Is.Nothing,
                () => SearchPlayers(enteredRoomCode),
                Is.Nothing, playerSearchBusy);
            if (playerSearchQuery.Length == 0)
                return;
            foreach (var p in playerSearchResults)
            {
                var party = PartyService.Instance;
                var known = party?.Friends.Find(x => x.id == p.id);
                var incoming = party?.Requests.Find(x => x.id == p.id);
                string status = incoming != null ? Is.AcceptRequest : known == null ? Is.SendRequest :
                    party.IsConfirmed(p.id) ? Is.Friends : Is.Pending;
                Add(p.name, status + Is.Divider + playerSearchQuery, () => StartCoroutine(party.Request(p.id)),
                    status, known != null && !party.IsConfirmed(p.id));
            }
        }
#if LEFT_OUT_DUPLICATE // another copy of SearchPlayers: the build keeps Runtime/GameMenu.ServiceRequests.cs's
        async void SearchPlayers(string query)
        {
            if (query == null || query.Length != 4 || playerSearchBusy ||
                PlayFabAccount.Instance.PlayerId == null)
            {
                roomCodeNotice = Is.InvalidCode;
                if (IsOpen && Page == MenuPage.PlayerSearch)
                    BuildPage();
                return;
            }
            int revision = playerSearchRevision;
            playerSearchBusy = true;
            playerSearchQuery = query;
            roomCodeNotice = Is.Searching;
            if (IsOpen && Page == MenuPage.PlayerSearch)
                BuildPage();
            CommunitySocial.Identity[] found;
            try
            {
                found = await CommunitySocial.Find(PlayFabAccount.Instance.Context, query);
            }
            catch (Exception caught)
            {
                Debug.LogWarning(Is.SearchFailed + PlayFabAccount.Instance.DescribeFailure(caught));
                found = Array.Empty<CommunitySocial.Identity>();
            }
            if (revision != playerSearchRevision)
                return;
            playerSearchResults = found ?? Array.Empty<CommunitySocial.Identity>();
            roomCodeNotice = Is.Found + playerSearchResults.Length + Is.Results;
            playerSearchBusy = false;
            if (IsOpen && Page == MenuPage.PlayerSearch)
                BuildPage();
        }
#endif
        void BuildPostLobby(OnlineRoom room)
        {
            PostCardAt(Is.PostLobbyTitle, 850f, 110f, 650f, 650f);
            PostLabel(Is.PostLobbyTitle, 882f, 132f, 586f, 54f, 34, Paper,
                true);
            postLobbyStatus = PostLabel(Is.Nothing, 882f, 198f, 586f, 70f, 21,
                PostMuted);
            postLobbyRoster = PostLabel(Is.Nothing, 882f, 286f, 586f, 180f, 23,
                Paper);
            postLobbyRoster.supportRichText = false;
            postLobbyRoster.alignment = TextAnchor.UpperLeft;
            PostRule(882f, 478f, 586f);
            postLobbyChat = PostLabel(Is.Nothing, 882f, 494f, 586f,
                176f, 19, Paper);
            postLobbyChat.supportRichText = false;
            postLobbyChat.alignment = TextAnchor.UpperLeft;
            postLobbySend = PostButton(Is.ChatButton, Is.Chat, 882f, 686f, 300f,
                () => ComposePostChat(room));
            RefreshPostLobby();
        }
        void RefreshPostLobby()
        {
            var room = OnlineRoom.Instance;
            if (room == null || !room.PostMatchActive)
                return;
            var lobby = room.PostLobby;
            if (lobby == null) return;
            bool partyRoom = room.PartyRoom;
            if (postLobbyStatus != null)
                postLobbyStatus.text = room.RotationRoom ?
                    (PartyService.Instance?.RotationNextStep is { Length: > 0 } next
                        ? next : PartyService.Instance?.RotationExplanation ??
                            Is.RotationWaiting) :
                    partyRoom ? lobby.PartyStatus(
                        room.PlayerName(room.HostSeat), room.IsHost) + WaitingToJoin(room)
                              : lobby.Status;
            if (postLobbyRoster != null)
                postLobbyRoster.text = lobby.Roster;
            if (postLobbyChat != null)
                postLobbyChat.text = lobby.messages.Length == 0 ?
                    Is.NoMessages : string.Join(Is.Separator, lobby.messages.TakeLast(2));
            if (postLobbyVote != null && !room.RotationRoom)
            {
                bool moveWaiting = partyRoom && !room.IsHost && lobby.closed &&
                    PartyService.Instance != null && PartyService.Instance.InParty;
                postLobbyVote.interactable = room.CanPostRematch || moveWaiting;
                if (!postLobbyVote.interactable && collectorFocus?.Current == postLobbyVote && !DialogOpen)
                    collectorFocus.Focus(postReplayAction);
                string arrived = PostMatchLobby.Short(lobby.Waiting);
                postLobbyVote.GetComponentInChildren<Text>().text = moveWaiting ? Is.Rejoin :
                    lobby.closed ? Is.LobbyClosed : !room.CanPostRematch ? partyRoom ? Is.WaitingForLeader : Is.RematchUnavailable :
                    partyRoom && room.IsHost ?
                        room.PostPick == 1 && lobby.Waiting.Length != 0 ?
                            Is.StartWithout + arrived : Is.Rematch :
                    partyRoom ?
                        room.PostReady ? Is.Ready : room.PostPick == 1 ? Is.Rematch :
                        room.PostPick == 2 ? Is.Leave : Is.Vote :
                    room.PostReady ? Is.Ready : Is.VoteRematch;
                if (postLobbyHome != null)
                    postLobbyHome.GetComponentInChildren<Text>().text = lobby.closed ?
                        PartyService.Instance != null && PartyService.Instance.InParty ? Is.BackToParty : Is.MainMenu :
                        room.PostPick == 2 && lobby.Waiting.Length != 0 ?
                            Is.LeaveWithout + arrived :
                            PartyService.Instance != null && PartyService.Instance.InParty ? Is.BackToParty : Is.Home;
            }
            if (partyRoom && !room.IsHost && !room.RotationRoom)
                AnnouncePartyMove(room, lobby);
            if (postLobbySend != null)
            {
                postLobbySend.interactable = !lobby.closed;
                postLobbySend.GetComponentInChildren<Text>().text =
                    lobby.closed ? Is.ChatClosed : Is.Chat;
            }
        }
        void AnnouncePartyMove(OnlineRoom room, PostMatchLobby lobby)
        {
            string host = room.PlayerName(room.HostSeat);
            if (string.IsNullOrEmpty(host))
                host = Is.TheLeader;
            bool done = lobby.closed && lobby.closedNote == Is.RotationNote;
            string stage = room.MatchEpoch + Is.StageSeparator +
                (done ? Is.Done : lobby.closed ? Is.Nothing : room.PostPick.ToString());
            if (!DialogOpen)
                moveDialog = false;
            else if (moveDialog && (stage != announcedMove || room.PostReady && !done))
            {
                CloseDialog();
                moveDialog = false;
            }
            if (stage == announcedMove || DialogOpen || Page != MenuPage.DuelResults)
                return;
            announcedMove = stage;
            if (done)
            {
                var card = BeginDialog(Is.RotationEndedTitle, Is.RotationEndedPrefix + host + Is.RotationEndedSuffix, () => CloseDialog(), 940f, 300f, true, false);
                var follow = DialogButton(card, Is.FollowLeader, Is.Rejoin, 32f, 172f, 430f, () =>
                {
                    StartCoroutine(PartyService.Instance.RotationMatchEnded());
                });
                DialogButton(card, Is.StayHere, Is.StayHelp, 478f, 172f, 430f, CloseDialog);
                dialogFocus.Focus(follow);
                moveDialog = true;
                return;
            }
            if (lobby.closed || room.PostPick == 0 || room.PostReady)
                return;
            bool home = room.PostPick == 1;
            var move = BeginDialog(home ? host + Is.ChoseRematch :
                host + Is.ChoseLeave, home ?
                Is.RematchPrefix + host + Is.RematchSuffix :
                Is.LeavePrefix + host + Is.LeaveSuffix, () => CloseDialog(),
                940f, 300f, true, false);
            var agree = DialogButton(move, Is.Agree, home ? Is.Rematch : Is.Leave, 32f, 172f, 430f,
                () => StartCoroutine(room.AcceptPartyDecision()));
            DialogButton(move, Is.StayHere, Is.StayHelp, 478f, 172f, 430f, CloseDialog);
            dialogFocus.Focus(agree);
            moveDialog = true;
        }
        static string WaitingToJoin(OnlineRoom room)
        {
            if (room.PostLobbyClosed) return Is.Nothing;
            var missing = room.IsHost ? room.PartyArriving() : null;
            return missing is { Count: > 0 } ? Is.Separator + string.Join(Is.ListSeparator,
                missing) + ((missing.Count == 1) ? Is.Singular : Is.Plural) + Is.StillJoining : Is.Nothing;
        }
        void ComposePostChat(OnlineRoom room)
        {
            if (room.PostLobby == null || room.PostLobby.closed)
                return;
            if (gamepadHints)
            {
                OpenMenuKeyboard(Is.ChatTitle, Is.Nothing, false, room.SendPostChat,
                    false, 160, Is.ChatHelp);
                return;
            }
            var card = BeginDialog(Is.ChatTitle, Is.ChatHelp, null, 900f, 380f, true, false);
            var input = CredentialInput(card, Is.MessageField, 150f, Is.Nothing, false, value => {});
            input.contentType = InputField.ContentType.Standard;
            input.characterLimit = 160;
            Action send = () =>
            {
                room.SendPostChat(input.text);
                CloseDialog();
            };
            DialogButton(card, Is.Cancel, Is.CancelHelp, 32f, 260f, 390f, CloseDialog);
            DialogButton(card, Is.Send, Is.SendHelp, 450f, 260f, 418f, send);
            dialogSubmit = send;
            input.ActivateInputField();
        }
        void SetPostPhase(PostMatchPhase phase)
        {
            postPhase = phase;
            BuildPage();
        }
        void PostCardAt(string name, float x, float y, float width, float height) =>
            MenuArt.Panel(Rect(name, collectorPanel, x, y, width, height),
                PostCard, false).raycastTarget = false;
        void PostIcon(float x, float y, string kind)
        {
            string art = kind == Is.IconKindFirst ? Is.IconArtFirst : kind == Is.IconKindSecond || kind == Is.IconKindSecondAlt ? Is.IconArtSecond :
                kind == Is.IconKindThird ? Is.IconArtThird : kind;
            var themed = Rect(kind + Is.IconSuffix, collectorPanel, x, y, ChipHeight, ChipHeight)
                .gameObject.AddComponent<RawImage>();
            themed.texture = Resources.Load<Texture2D>(Is.IconFolder + art);
            themed.raycastTarget = false;
        }
        Text PostLabel(string text, float x, float y, float width, float height, int size,
            Color color, bool bold = false, TextAnchor align = TextAnchor.MiddleLeft)
        {
            var line = Label(collectorPanel, text, x, y, width, height, size, color, bold, align);
            line.resizeTextForBestFit = true;
            line.resizeTextMinSize = Mathf.Min(16, size);
            line.resizeTextMaxSize = size;
            return line;
        }
        Button PostButton(string name, string text, float x, float y, float width,
            Action action)
        {
            var button = Button(Rect(name, collectorPanel, x, y, width, 52f), text,
                action, 21);
            button.image.color = Color.clear;
            button.GetComponentInChildren<Text>().color = Paper;
            collectorFocus.Add(button);
            return button;
        }
        void PostDialogPanel(RectTransform box)
        {
            box.GetComponent<Image>().color = PostCard;
            var plate = box.Find(Is.Plate);
            if (plate != null) plate.gameObject.SetActive(false);
            dialogSurface.GetComponent<Image>().color = MenuArt.Scrim;
            dialogHints.color = PostMuted;
        }
        void PostDialogButton(RectTransform box, string name, string title,
            float x, float y, float width, Action action)
        {
            var button = Button(Rect(name, box, x, y, width, 52f), title,
                action, 21);
            button.image.color = PostButtonColor;
            dialogFocus.Add(button);
        }
        void PostRule(float x, float y, float width)
        {
            var line = Rect(Is.Rule, collectorPanel, x, y, width, 1f)
                .gameObject.AddComponent<Image>();
            line.color = MenuArt.Line;
            line.raycastTarget = false;
        }
        string PostAccolade(MatchReport report, int slot)
        {
            string raw = report.Accolade(slot);
            int separator = raw.IndexOf(Is.AccoladeSeparator, StringComparison.Ordinal);
            string title = separator < 0 ? raw : raw[..separator];
            return System.Globalization.CultureInfo.InvariantCulture.TextInfo
                .ToTitleCase(title.ToLowerInvariant()) + (separator < 0 ? Is.Nothing :
                Is.Separator + raw[(separator + 5)..]);
        }
    }
}
