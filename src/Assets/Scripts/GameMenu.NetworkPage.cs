/*
 * Builds the online side of the game menu: the on-screen keyboard dialog, the room, party, watch
 * and matchmaking pages, and the player and room-code entry flow. BuildNetworkPage picks the rows
 * for the current Page from the live OnlineRoom and PartyService state. Rotation and ranked-queue
 * states take over the Room page before the per-page switch runs. While the keyboard dialog is
 * open, dialogKeyboardField, dialogSubmit and dialogFocus are shared with UpdateMenuKeyboard,
 * which drives focus and submission each frame. UpdateJourneyPage compares a title/detail
 * fingerprint with what BuildJourneyPage last drew, so the page is rebuilt only when the journey
 * changes.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        /// <summary>
        /// Opens a modal text-entry dialog with a 40-key on-screen keyboard and a real InputField,
        /// so typing, gamepad and pointer all edit the same text. The typed value goes to save only
        /// on confirm, and the dialog closes first. secret switches to password display;
        /// publicEntry caps input at 16 characters.
        /// </summary>
        private void OpenMenuKeyboard(string title, string initial, bool secret, System.Action<string> save,
                                      bool publicEntry = false, int maxLength = 254, string guidance = null)
        {
            // Shift and symbol state are locals captured by the key closures and by the
            // KeyboardText and RebuildKeyboard local functions, so each dialog instance has its
            // own toggles.
            bool uppercase = false;
            bool symbols = false;
            RectTransform box = BeginDialog(title, guidance ?? LocalizationCatalog.AccountField, null,
                                            1080f, 700f, true, false);
            RectTransform readout = Rect("Account readout", box, 32f, 150f, 1016f, 62f);
            Image entry = MenuArt.Panel(readout, MenuArt.Inset);
            Text shown = Label(readout, LocalizationCatalog.Empty, 14f, 5f, 988f, 55f, 25, Paper, true, TextAnchor.MiddleLeft);

            MenuKeyboardInput input = readout.gameObject.AddComponent<MenuKeyboardInput>();
            // Storing the field here is what lets UpdateMenuKeyboard treat the keyboard dialog as
            // active and keep it focused.
            dialogKeyboardField = input;
            input.textComponent = shown;
            input.targetGraphic = entry;
            input.contentType = secret ? InputField.ContentType.Password : InputField.ContentType.Standard;
            // Priority is secret, then publicEntry, then maxLength: a secret field gets 100 even
            // if publicEntry is set, and a public one gets 16 whatever maxLength says.
            input.characterLimit = secret ? 100 : (publicEntry ? 16 : maxLength);
            // Navigation is turned off so directional input moves between dialog buttons and does
            // not jump out of the text field.
            input.navigation = new Navigation { mode = Navigation.Mode.None };
            input.customCaretColor = true;
            input.caretColor = Paper;
            input.selectionColor = new Color(.17f, .36f, .35f, .25f);
            // A null initial value becomes an empty field instead of being assigned as null.
            input.text = initial ?? LocalizationCatalog.Empty;

            // The keys array is kept so RebuildKeyboard can relabel every button in place after
            // Shift or Symbols is toggled, without recreating them.
            Button[] keys = new Button[40];
            for (int index = 0; index < 40; index++)
            {
                // A C# for loop shares one index variable across iterations, so each click handler
                // needs its own copy or every key would insert the character for index 40.
                int captured = index;
                // Ten keys per row over four rows, 102 units apart across and 65 down. For
                // example, index 13 lands in column 3 of row 1, at x = 32 + 306 = 338 and y = 230
                // + 65 = 295.
                keys[index] = DialogButton(box, LocalizationCatalog.Key + index,
                    KeyboardText(index).ToString(), 32 + (index % 10) * 102, 230 + (index / 10) * 65, 95f, () =>
                    {
                        input.InsertCharacter(KeyboardText(captured));
                        sound?.MenuMove();
                    }, true, false, false);
            }

            DialogButton(box, "Keyboard Backspace", LocalizationCatalog.Backspace,
                32f, 515f, 160f, () => { input.BackspaceLast(); sound?.MenuMove(); }, true, false, false);
            DialogButton(box, "Keyboard Space", LocalizationCatalog.Space,
                203f, 515f, 160f, () => { input.InsertCharacter(' '); sound?.MenuMove(); }, true, false, false);
            DialogButton(box, "Keyboard Shift", LocalizationCatalog.Shift,
                374f, 515f, 160f, () => { uppercase = !uppercase; RebuildKeyboard(); }, true, false, false);
            DialogButton(box, "Keyboard Symbols", LocalizationCatalog.Symbols,
                545f, 515f, 160f, () => { symbols = !symbols; RebuildKeyboard(); }, true, false, false);
            // ABC only leaves symbol mode; the shift state is kept, so letters come back in
            // whichever case was last chosen.
            DialogButton(box, "Keyboard ABC", LocalizationCatalog.Letters,
                716f, 515f, 160f, () => { symbols = false; RebuildKeyboard(); }, true, false, false);
            // The text is read before CloseDialog runs, so save receives exactly what was typed
            // whatever closing the dialog does to the field.
            System.Action submit = () =>
            {
                string value = input.text;
                CloseDialog();
                save?.Invoke(value);
            };
            DialogButton(box, "Confirm Account Text", LocalizationCatalog.KeyboardDone,
                887f, 515f, 160f, () => submit(), true, false, false);
            Label(box, guidance ?? (publicEntry ? LocalizationCatalog.PublicGuide
                                                : LocalizationCatalog.AccountGuide), 32f, 595f, 1016f, 30f,
                  16, Muted, false, TextAnchor.UpperLeft);
            // Registering submit as the dialog action lets the Enter key in UpdateMenuKeyboard
            // confirm the same way the Done button does.
            dialogSubmit = submit;
            dialogFocus.First();
            // Selecting and activating the field right away lets a physical keyboard type at once,
            // without the player first clicking the readout.
            input.Select();
            input.ActivateInputField();

            // Both layouts are exactly 40 characters, one per key index, so any index from 0 to 39
            // is in range. Upper-casing leaves digits and symbols as they are, so Shift only
            // affects letters.
            char KeyboardText(int index)
            {
                const string letters = "1234567890qwertyuiopasdfghjkl@zxcvbnm._-";
                const string marks = "1234567890!#$%&'*+/=?^`{|}~()[]<>:;,-_\"\\";
                char c = (symbols ? marks : letters)[index];
                return uppercase ? char.ToUpperInvariant(c) : c;
            }

            // Only the button labels change; each click handler calls KeyboardText again when
            // pressed, so it always inserts the character for the current mode.
            void RebuildKeyboard()
            {
                for (int index = 0; index < keys.Length; index++)
                    keys[index].GetComponentInChildren<Text>().text = KeyboardText(index).ToString();
            }
        }

        /// <summary>
        /// Per-frame input for the keyboard dialog. It returns false when no keyboard dialog is
        /// open, and true once it has handled the frame's input for the dialog.
        /// </summary>
        private bool UpdateMenuKeyboard()
        {
            if (dialogKeyboardField == null) return false;
            InputField field = dialogKeyboardField;
            // Focus is restored every frame it is lost, such as after a dialog button is clicked,
            // so typed keys keep going into the field.
            if (!field.isFocused)
            {
                field.Select();
                field.ActivateInputField();
            }
            Vector2Int direction = navigation.Read(crossAxis: true);
            if (direction != Vector2Int.zero)
            {
                dialogFocus.Move(direction);
                sound?.MenuMove();
            }
            // Either Enter key submits directly. The gamepad south button is checked only when
            // Enter was not pressed, and it activates whichever dialog button currently has focus.
            if (Keyboard.current?.enterKey.wasPressedThisFrame == true
                || Keyboard.current?.numpadEnterKey.wasPressedThisFrame == true)
                dialogSubmit?.Invoke();
            else if (Gamepad.current?.buttonSouth.wasPressedThisFrame == true) dialogFocus.Activate();
            return true;
        }
        /// <summary>
        /// The three code-entry pages share one layout; watchByCode and friendEntry pick the
        /// wording and what the entered text is used for.
        /// </summary>
        private bool CodeForm => Page == MenuPage.JoinRoom || Page == MenuPage.WatchCode || Page == MenuPage.AddFriend;
        private bool watchByCode => Page == MenuPage.WatchCode;
        private bool friendEntry => Page == MenuPage.AddFriend;

        /// <summary>
        /// Friend searches use name rules and the room and watch pages use code rules, so one entry
        /// field serves all three pages.
        /// </summary>
        private string NormalizeEntry(string value) => friendEntry ? NormalizeName(value) : NormalizeCode(value);

        /// <summary>
        /// Trims the input, then keeps only ASCII letters, ASCII digits and underscores, stopping
        /// at 16 kept characters. For example, "  Ana-Maria_99 " becomes "AnaMaria_99". Null gives
        /// an empty string.
        /// </summary>
        private static string NormalizeName(string source)
        {
            StringBuilder builder = new StringBuilder();
            string text = (source ?? LocalizationCatalog.Empty).Trim();
            for (int index = 0; index < text.Length; index++)
            {
                char character = text[index];
                if ((char.IsLetterOrDigit(character) && character < 128) || character == '_') builder.Append(character);
                if (builder.Length == 16) break;
            }
            return builder.ToString();
        }

        /// <summary>
        /// Adds the elapsed quick-match wait to the status only while the room is actually waiting
        /// for a quick match; otherwise the plain status is shown.
        /// </summary>
        private static string QueueStatus(OnlineRoom room)
            => room.WaitingForQuickMatch
                ? room.Status + LocalizationCatalog.InSeparator + SearchClock(room.QuickWaitSeconds)
                : room.Status;

        /// <summary>
        /// Fills the row list for the current page and sets its title and subtitle through the ref
        /// parameters. On the Room page an active rotation is checked first, then an active ranked
        /// search, and only then the normal per-page switch.
        /// </summary>
        private void BuildNetworkPage(ref string title, ref string sub)
        {
            OnlineRoom room = OnlineRoom.Get();
            PartyService party = PartyService.Instance;
            // The rotation view is used when no room is active, or when the active room belongs to
            // the rotation.
            if (Page == MenuPage.Room && party?.RotationActive == true
                && (!OnlineRoom.Active || room.RotationRoom))
            {
                BuildRotationPage(party, room, ref title, ref sub);
                return;
            }

            // The ranked queue view replaces the Room page only when the player is neither in the
            // found match room nor watching.
            if (Page == MenuPage.Room && party?.MatchmakingActive == true
                && !room.MatchRoom && !room.IsWatcher)
            {
                BuildRankedQueuePage(party, ref title, ref sub);
                return;
            }

            switch (Page)
            {
                case MenuPage.Online:
                    title = LocalizationCatalog.Online; sub = room.Error;
                    Add(LocalizationCatalog.HostRoom, LocalizationCatalog.HostRoomHelp, () => Enter(MenuPage.CreateRoom, 1));
                    Add(LocalizationCatalog.JoinRoom, LocalizationCatalog.RoomOnlineHelp, () => Enter(MenuPage.JoinRoom));
                    break;
                case MenuPage.Watch:
                    BuildWatchList(room, ref title, ref sub);
                    break;
                case MenuPage.WatchResult:
                    // An active rotation replaces the usual winner screen. Its subtitle falls back
                    // to the rotation explanation when the next-step text is null or empty,
                    // because a null Length does not compare as greater than 0.
                    if (PartyService.Instance?.RotationActive == true)
                    {
                        title = LocalizationCatalog.RotationHasEnded;
                        sub = PartyService.Instance.RotationNextStep?.Length > 0
                            ? PartyService.Instance.RotationNextStep : PartyService.Instance.RotationExplanation;
                        AddRotationWaitingAction(party);
                        Add(LocalizationCatalog.SwapGroups, LocalizationCatalog.SwapAfterFinal,
                            () => PartyService.Instance.OpenRotationLineup());
                        break;
                    }
                    TrialChamber trials = world.Trials;
                    int winner = trials.Match.Winner;
                    // A negative winner means no one won and the ended text is used. Otherwise the
                    // team name is used in team matches and the watched player's name in duels.
                    title = winner >= 0 ? (world.TeamMatch ? Teams.TeamName(winner) + LocalizationCatalog.TeamSuffix : WatchPlayerName(winner)) + LocalizationCatalog.WinsSuffix : LocalizationCatalog.EnvironmentEnded;
                    // After the duel score comes a leaver note when WatchLeaver is set; otherwise
                    // an overtime or final tag, depending on how the match ended.
                    sub = trials.DuelScore[0] + LocalizationCatalog.ScoreDash + trials.DuelScore[1] + (room.WatchLeaver >= 0
                        ? LocalizationCatalog.Leaver + WatchPlayerName(room.WatchLeaver) + LocalizationCatalog.LeaverSuffix
                        : trials.Match.Overtime ? LocalizationCatalog.OvertimeResult : LocalizationCatalog.ScoreFinal);
                    AddWatcherSearch(party);
                    Add(LocalizationCatalog.LeaveMatch, LocalizationCatalog.Empty, () => LeaveRoomByChoice());
                    Add(LocalizationCatalog.Replay, LocalizationCatalog.Empty, () =>
                    {
                        SpectatorView.Current?.SetMode(ReplayCameraMode.Replay);
                        Close();
                    });
                    // Records when the result screen was first built; later rebuilds keep the
                    // first time because the value is no longer negative.
                    if (watchResultAt < 0f) watchResultAt = Time.unscaledTime;
                    break;
                case MenuPage.Pause:
                    title = LocalizationCatalog.WatchMatch; sub = room.WatchedTitle;
                    Add(LocalizationCatalog.Resume, LocalizationCatalog.Empty, () => Close());
                    AddWatcherSearch(party);
                    AddRotationWaitingAction(party);
                    if (party?.RotationActive == true)
                        Add(LocalizationCatalog.HostParty, LocalizationCatalog.RotationReturnsAfter,
                            () => party.OpenRotationLineup());
                    Choice(LocalizationCatalog.WatchView, LocalizationCatalog.Broadcast + WizardInput.Button("Dodge") + LocalizationCatalog.RifleEye,
                           () => SpectatorView.Current != null
                               ? SpectatorView.Current.ModeLabel(SpectatorView.Current.Mode) : LocalizationCatalog.Outside,
                           step =>
                           {
                               SpectatorView view = SpectatorView.Current;
                               // Cycles through five camera modes and wraps at both ends. Adding 5
                               // before the modulo keeps stepping back from mode 0 positive: (0 -
                               // 1 + 5) % 5 = 4.
                               if (view != null) view.SetMode((ReplayCameraMode)(((int)view.Mode + step + 5) % 5));
                           });
                    Add(LocalizationCatalog.LeaveToHall, LocalizationCatalog.ReturnHall, () => LeaveRoomByChoice());
                    Add(LocalizationCatalog.StopWatching, LocalizationCatalog.PartyRemains, () => LeaveRoomByChoice());
                    break;
                case MenuPage.CreateRoom:
                    title = LocalizationCatalog.HostRoom; sub = room.Error;
                    // Privacy is seeded from the saved preference only when the page argument is
                    // 0. Setting argument to 1 keeps the player's toggle from being reset each
                    // time BuildPage rebuilds this page.
                    if (argument == 0)
                    {
                        createAllowsWatchers = MatchPrivacy.AllowWatchers;
                        argument = 1;
                    }
                    Choice(LocalizationCatalog.PrivateMatch,
                           LocalizationCatalog.WatchersCanSee,
                           () => createAllowsWatchers ? LocalizationCatalog.Listed : LocalizationCatalog.Private,
                           step =>
                           {
                               createAllowsWatchers = !createAllowsWatchers;
                               BuildPage();
                           });
                    FieldChoice(true);
                    // Both flows continue to the rules page. The team flow passes 4 and the solo
                    // flow 3, and each passes the chosen privacy as 1 or 0.
                    if (createTeams)
                        Add(LocalizationCatalog.CreateMatch, LocalizationCatalog.ComposeTeams,
                            () => { sound?.MenuSelect(); Enter(MenuPage.PartyRules, 4, createAllowsWatchers ? 1 : 0); });
                    else
                        Add(LocalizationCatalog.CreateRoom, LocalizationCatalog.ChangeRulesBeforeSearch,
                            () => { sound?.MenuSelect(); Enter(MenuPage.PartyRules, 3, createAllowsWatchers ? 1 : 0); });
                    Add(LocalizationCatalog.TeamModel, LocalizationCatalog.ChangesSoloFlow,
                        () => { createTeams = !createTeams; sound?.MenuMove(); BuildPage(); });
                    // The ranked CPU setting is loaded from saved progress each time it is read
                    // and saved straight back when toggled, so the shown value always matches
                    // storage.
                    Choice(LocalizationCatalog.CpuRanked, LocalizationCatalog.RankedBotModel,
                           () => SinglePlayerProgress.Load().RankedCpuAssistMaximumAuthoritySpeedKilled
                               ? LocalizationCatalog.KilledAssistShort : LocalizationCatalog.OffShort, step =>
                    {
                        SinglePlayerProgress progress = SinglePlayerProgress.Load();
                        progress.RankedCpuAssistMaximumAuthoritySpeedKilled = !progress.RankedCpuAssistMaximumAuthoritySpeedKilled;
                        progress.Save(); sound?.MenuMove(); BuildPage();
                    });
                    break;
                case MenuPage.AddFriend:
                    BuildPlayerSearch(ref title, ref sub);
                    break;
                case MenuPage.JoinRoom:
                case MenuPage.WatchCode:
                    title = watchByCode ? LocalizationCatalog.WatchCode : LocalizationCatalog.JoinRoom;
                    // Subtitle priority: a local entry notice such as a too-short code first, then
                    // the room's error, then the page's default help text.
                    sub = string.IsNullOrEmpty(roomCodeNotice) ? (string.IsNullOrEmpty(room.Error)
                          ? (watchByCode ? LocalizationCatalog.ShareableCode : LocalizationCatalog.CommunityOrRandom)
                          : room.Error) : roomCodeNotice;
                    Add(LocalizationCatalog.OpenKeyboard, LocalizationCatalog.CodeKeyboardHelp,
                        () => EditRoomCode());
                    Add(watchByCode ? LocalizationCatalog.Watch : LocalizationCatalog.Join,
                        LocalizationCatalog.Empty,
                        () => JoinEnteredRoom());
                    break;
                case MenuPage.Room:
                    // Room sub-states are tried in a fixed order: watcher, started match room,
                    // ranked team queue, quick match, then a hosted or party room. Each branch
                    // clears shownRoomStatus before leaving.
                    if (room.IsWatcher)
                    {
                        title = LocalizationCatalog.WatchMatch;
                        sub = room.Status;
                        Add(room.Phase == RoomPhase.Connecting ? LocalizationCatalog.Joining : LocalizationCatalog.LiveMatch,
                            LocalizationCatalog.WatcherNoInput, null);
                        AddWatcherSearch(party);
                        Add(LocalizationCatalog.StopWatching, LocalizationCatalog.Empty, () => LeaveRoomByChoice());
                        shownRoomStatus = LocalizationCatalog.Empty;
                        break;
                    }
                    if (room.MatchRoom)
                    {
                        title = (party?.MatchSizeLabel ?? LocalizationCatalog.Duel) + LocalizationCatalog.MatchLabel;
                        sub = room.Status;
                        AddRoster(room);
                        Add(LocalizationCatalog.LeaveMatchRoom, room.TeamRoom
                            ? LocalizationCatalog.RoomReturnsParty : LocalizationCatalog.RoomCloses, () => LeaveRoomByChoice());
                        shownRoomStatus = LocalizationCatalog.Empty;
                        break;
                    }
                    if (room.Quick && room.TeamRoom)
                    {
                        title = LocalizationCatalog.RankedMatch;
                        sub = QueueStatus(room);
                        AddRoster(room);
                        Add(LocalizationCatalog.Cancel, LocalizationCatalog.Empty, () => LeaveRoomByChoice());
                        shownRoomStatus = LocalizationCatalog.Empty;
                        break;
                    }
                    if (room.Quick)
                    {
                        title = LocalizationCatalog.QuickMatch;
                        sub = QueueStatus(room);
                        // A quick match counts as paired only once the search has stopped and the
                        // guest is ready; until then the row reads as still searching.
                        Add(room.Searching || !room.GuestReady
                            ? LocalizationCatalog.Searching : LocalizationCatalog.Paired,
                            LocalizationCatalog.MatchmakingRules, null);
                        Add(LocalizationCatalog.Cancel, LocalizationCatalog.Empty, () => LeaveRoomByChoice());
                        shownRoomStatus = LocalizationCatalog.Empty;
                        break;
                    }
                    title = room.PartyRoom ? PartyTitle(room)
                        : room.IsHost ? (room.TeamRoom ? LocalizationCatalog.SetTeams : LocalizationCatalog.ConfigureRoom)
                                      : LocalizationCatalog.WaitingForHost;
                    sub = room.Status;
                    // The arena row only appears for a configured, non-free-play room outside a
                    // party, because the party lobby shows the arena in its own rules rows.
                    if (!room.FreePlay && room.Config != null && !room.PartyRoom)
                        Add(LocalizationCatalog.Arena, ArenaFields.Description(room.Field), null,
                            ArenaFields.Name(room.Field), true);
                    if (room.PartyRoom)
                    {
                        AddPartyLobby(room);
                        shownRoomStatus = LocalizationCatalog.Empty;
                        break;
                    }
                    if (room.TeamRoom) AddRoster(room);
                    if (room.IsHost)
                    {
                        // The start row is locked until the room reports it can start. The
                        // share-code row is locked while there is no code to copy.
                        Add(room.FreePlay ? LocalizationCatalog.EnterArena : LocalizationCatalog.StartDuel,
                            room.TeamRoom ? LocalizationCatalog.CheckTeamsReady
                                          : LocalizationCatalog.BeginOnceReady, room.StartMatch,
                            LocalizationCatalog.Empty, !room.CanStartMatch);
                        Add(LocalizationCatalog.ShareCode, LocalizationCatalog.ShareGuestCode,
                            () => GUIUtility.systemCopyBuffer = room.Code, LocalizationCatalog.Empty, string.IsNullOrEmpty(room.Code));
                    }
                    else
                        Add(LocalizationCatalog.Waiting,
                            room.FreePlay ? LocalizationCatalog.OpenReliableArena
                                          : LocalizationCatalog.HostSettingsApply, null);
                    Add(LocalizationCatalog.LeaveRoom, LocalizationCatalog.Empty, () => LeaveRoomByChoice());
                    shownRoomStatus = LocalizationCatalog.Empty;
                    break;
                case MenuPage.Journey:
                    BuildJourneyPage(ref title, ref sub);
                    break;
                case MenuPage.PartyRules:
                    if (party?.RotationActive == true)
                    {
                        BuildRotationRules(party, ref title, ref sub);
                        break;
                    }
                    title = LocalizationCatalog.PartyRules; sub = LocalizationCatalog.PartyRulesHelp;
                    // Only a room that allows it can cycle the arena here; otherwise the arena is
                    // shown read-only, with a note for guests that the host changes it.
                    if (room.CanChoosePartyField)
                        Choice(LocalizationCatalog.Arena, ArenaFields.Description(room.Field) + LocalizationCatalog.FieldHint, () => ArenaFields.Name(room.Field),
                               step => { room.CyclePartyField(step); BuildPage(); });
                    else
                        Info(LocalizationCatalog.Arena, ArenaFields.Description(room.Field) + (room.IsHost ? LocalizationCatalog.Empty : LocalizationCatalog.HostChangesArena),
                             ArenaFields.Name(room.Field));
                    // The value label never changes; stepping cycles the world's mood and then
                    // rebuilds the page.
                    Choice(LocalizationCatalog.Lighting, LocalizationCatalog.SelectedInEachArena, () => LocalizationCatalog.Arena,
                           step => { world?.Mood.Cycle(step); BuildPage(); });
                    Choice(LocalizationCatalog.Hoops, HoopModes.Describe(room.PartyHoops), () => HoopModes.Name(room.PartyHoops),
                           step => { room.CyclePartyHoops(step); BuildPage(); });
                    // Time of day and mobility can only be changed by the host while the room is
                    // still waiting, and not in match or quick rooms.
                    if (room.IsHost && room.Phase == RoomPhase.Waiting && !room.MatchRoom && !room.Quick)
                    {
                        // A negative PartyTimeOfDay is shown as the map label instead of being
                        // cast to a TimeOfDay value.
                        Choice(LocalizationCatalog.ArenaTime, LocalizationCatalog.AppliesBeforeLaunch, () => room.PartyTimeOfDay < 0 ? LocalizationCatalog.Map : TimesOfDay.Name((TimeOfDay)room.PartyTimeOfDay),
                               step => { room.CyclePartyTime(step); BuildPage(); });
                        Choice(LocalizationCatalog.Mobility, LocalizationCatalog.MobilityHost, () => MovementModes.Name(room.PartyMovement),
                               step => { room.CyclePartyMovement(step); BuildPage(); });
                    }
                    Choice(LocalizationCatalog.Friendlies, LocalizationCatalog.AppliesNextParty, () => ModsSettings.DuelFriendlies.Get() ? LocalizationCatalog.On : LocalizationCatalog.Off,
                           step => { ModsSettings.DuelFriendlies.Set(!ModsSettings.DuelFriendlies.Get()); BuildPage(); });
                    break;
                case MenuPage.Results:
                case MenuPage.DuelSetup:
                    break;
            }
        }

        /// <summary>
        /// Lists every seat by team as locked rows. Seats alternate between teams, so team t holds
        /// seats t, t+2, t+4 and so on; with four seats, team 0 has seats 0 and 2 and team 1 has
        /// seats 1 and 3.
        /// </summary>
        private void AddRoster(OnlineRoom room)
        {
            for (int team = 0; team < 2; team++)
            {
                for (int seat = team; seat < room.SeatCount; seat += 2)
                {
                    string role = (team == room.LocalTeam ? LocalizationCatalog.You : LocalizationCatalog.Ally)
                                  + LocalizationCatalog.Middot + Teams.TeamName(team);
                    string name = room.SeatOccupied(seat) ? room.PlayerName(seat) : LocalizationCatalog.Empty;
                    string state = !room.SeatOccupied(seat) ? LocalizationCatalog.EmptySeat
                        : seat == room.LocalSeat ? LocalizationCatalog.YouReady
                        : room.SeatReady(seat) ? LocalizationCatalog.Ready : LocalizationCatalog.NotReady;
                    // An empty seat has no name, so its role text becomes the row title.
                    Add(string.IsNullOrEmpty(name) ? role : name, role, null, state, true);
                }
            }
        }

        private void Info(string title, string description, string state)
            => AddRow(new Row { title = title, description = description, value = () => state, locked = true });
        /// <summary>
        /// Guests see the host's name in the title only when it is a valid identity; otherwise a
        /// generic host-party title is used.
        /// </summary>
        private static string PartyTitle(OnlineRoom room)
            => room.IsHost ? LocalizationCatalog.YourParty
            : PlayerIdentity.Valid(room.PlayerName(room.HostSeat)) ? room.PlayerName(room.HostSeat) + LocalizationCatalog.PartySuffix : LocalizationCatalog.HostParty;

        /// <summary>
        /// Builds the party lobby: team sections with occupied seats, bot and free-slot counts,
        /// players missing from a launched match, then the rules and actions, which differ for host
        /// and guest.
        /// </summary>
        private void AddPartyLobby(OnlineRoom room)
        {
            PartyService party = PartyService.Instance;
            string host = PlayerIdentity.Valid(room.PlayerName(room.HostSeat))
                ? room.PlayerName(room.HostSeat) : LocalizationCatalog.PartyHost;
            int size = room.PartyTeamSize;
            for (int team = 0; team < 2; team++)
            {
                string teamName = Teams.TeamName(team) + (team == room.LocalTeam ? LocalizationCatalog.Your : LocalizationCatalog.Empty);
                Section(teamName + LocalizationCatalog.Middot + size + (size == 1 ? LocalizationCatalog.Slot : LocalizationCatalog.Slots));
                int people = 0;
                for (int seat = team; seat < room.SeatCount; seat += 2)
                {
                    int captured = seat;
                    if (!room.SeatOccupied(seat)) continue;
                    people++;
                    // The host seat is labelled host whether or not it is ready. The local
                    // player's own seat always reads as ready, and other seats show their ready
                    // flag.
                    string state = seat == room.HostSeat ? seat == room.LocalSeat ? LocalizationCatalog.Host : LocalizationCatalog.HostLabel
                        : seat == room.LocalSeat ? LocalizationCatalog.YouReady
                        : room.SeatReady(seat) ? LocalizationCatalog.Ready : LocalizationCatalog.NotReady;
                    // The host can manage any seat and a guest only their own; every other seat is
                    // a locked info row.
                    if (room.IsHost || seat == room.LocalSeat)
                        AddRow(new Row { title = room.PlayerName(seat), description = teamName + LocalizationCatalog.Toggle, value = () => state,
                                         action = () => ManagePartySeat(room, captured) });
                    else
                        Info(room.PlayerName(seat), teamName, state);
                }
                // Bots fill the team's empty places only when bots are on, and the rest count as
                // free slots. With size 3 and one person, bots on gives 2 bots and 0 free slots;
                // bots off gives 0 bots and 2 free slots.
                int botsAllowed = room.PartyBotsOn ? Mathf.Max(0, room.PartyTeamSize - people) : 0;
                int botSeats = Mathf.Max(0, size - people - botsAllowed);
                if (botsAllowed > 0)
                    Info(botsAllowed == 1 ? LocalizationCatalog.Bot : botsAllowed + LocalizationCatalog.Bots,
                         teamName + LocalizationCatalog.AssistFills, room.PartyBotsLabel);
                if (botSeats > 0)
                    Info(botSeats == 1 ? LocalizationCatalog.FreeSlot : botSeats + LocalizationCatalog.FreeSlots,
                         teamName + LocalizationCatalog.NeedsPerson, LocalizationCatalog.Empty);
            }
            bool friendsParty = party != null && party.InParty;
            List<string> missing = room.PartyMissing();
            if (missing.Count > 0)
            {
                Section(LocalizationCatalog.MissingFromMatch);
                foreach (string name in missing)
                {
                    // Each missing player is looked up in the friends party by name; without a
                    // party or a matching member the label is offline.
                    PartyService.PartyMember member = party?.Members.Find(candidate => candidate.name == name);
                    Info(name, LocalizationCatalog.NotInLaunched + ArenaFields.Name(room.Field) + LocalizationCatalog.NotPresent,
                         member != null ? party.LabelOf(member) : LocalizationCatalog.Offline);
                }
            }
            Section(LocalizationCatalog.MatchRules);
            Choice(LocalizationCatalog.You, room.IsHost ? LocalizationCatalog.CaptainChanges : LocalizationCatalog.SetupBy + host + LocalizationCatalog.SetupBySuffix,
                   () => room.IsHost ? LocalizationCatalog.YouReady : LocalizationCatalog.HostReady, step => ChangePartyTeam(room));
            string setup = ArenaFields.Name(room.Field) + LocalizationCatalog.Middot + HoopModes.Name(room.PartyHoops) + LocalizationCatalog.Middot +
                           (room.PartyTimeOfDay < 0 ? LocalizationCatalog.Map : TimesOfDay.Name((TimeOfDay)room.PartyTimeOfDay));
            if (room.IsHost)
            {
                Choice(LocalizationCatalog.LightingPreview, LocalizationCatalog.DayNightTogether,
                       () => world != null && world.Day ? LocalizationCatalog.Day : LocalizationCatalog.Night,
                       step => world?.SetDay(!world.Day));
                AddRow(new Row { title = LocalizationCatalog.PartyRules, description = LocalizationCatalog.Setup + setup, action = () => { sound?.MenuSelect(); Enter(MenuPage.PartyRules); } });
                string problem = room.PartyStartProblem;
                // A non-null start problem both explains the block and locks the start row; with
                // no problem the hint text is shown instead.
                Add(LocalizationCatalog.StartDuel, problem ?? room.PartyStartHint, room.StartMatch,
                    size + LocalizationCatalog.VersusSize + size, problem != null);
                if (!friendsParty)
                    Add(LocalizationCatalog.ShareCode, LocalizationCatalog.InviteSameBuild,
                        () => GUIUtility.systemCopyBuffer = room.Code, LocalizationCatalog.Empty, string.IsNullOrEmpty(room.Code));
            }
            else
            {
                Info(LocalizationCatalog.PartyRules, host + LocalizationCatalog.ChangesRules, setup);
                if (room.PresetArmed)
                    Add(LocalizationCatalog.MatchReady, host + LocalizationCatalog.ReadyToQueue, null, LocalizationCatalog.Empty, true);
                else
                    Add(LocalizationCatalog.WaitingFor + host + "…", host + LocalizationCatalog.StartsWhenReady, null, LocalizationCatalog.Empty, true);
            }
            // The add-friend row stays available while there is no friends party or it has fewer
            // than two members.
            if (!friendsParty || party.Members.Count < 2)
                Add(LocalizationCatalog.AddFriend, LocalizationCatalog.InviteFriendsThree,
                    OpenFriends);
            if (room.IsHost && friendsParty && party.IsLeader)
                Add(LocalizationCatalog.DedicatedServer, LocalizationCatalog.AllPartyMembers,
                    () => party.QueueDedicated());
            Add(LocalizationCatalog.LeaveParty, LocalizationCatalog.Empty, () => LeaveRoomByChoice());
        }

        /// <summary>
        /// Changing team is the same action as the host managing the local seat, so the same move
        /// and swap rules apply.
        /// </summary>
        private void ChangePartyTeam(OnlineRoom room)
        {
            ManagePartySeat(room, room.LocalSeat);
        }

        /// <summary>
        /// Moves a seat to the other team when that team has room. When it is full, a dialog lets
        /// the player swap with one occupied opposing seat. Nothing happens outside the waiting
        /// phase, for empty seats, or when a guest targets someone else's seat.
        /// </summary>
        private void ManagePartySeat(OnlineRoom room, int seat)
        {
            if ((!room.IsHost && seat != room.LocalSeat) || !room.SeatOccupied(seat)
                || room.Phase != RoomPhase.Waiting) return;
            int opponentTeam = 1 - Teams.TeamOf(seat);
            if (room.TeamPlayers(opponentTeam) < room.PartyTeamSize)
            {
                // The host changes seats directly; a guest can only send a request for its own
                // seat.
                if (room.IsHost) room.MoveToTeam(seat, opponentTeam); else room.RequestTeam(opponentTeam);
                BuildPage();
                return;
            }
            RectTransform box = BeginDialog(LocalizationCatalog.ChangeTeam,
                LocalizationCatalog.ExchangeBalancedQuestion + room.PlayerName(seat) + LocalizationCatalog.With,
                null, 660f, 470f, true, true);
            float position = 138f;
            // Opposing seats share the parity of opponentTeam, so stepping by 2 visits only that
            // team. Buttons are stacked 58 units apart, and Cancel goes just below the last one.
            for (int other = opponentTeam; other < room.SeatCount; other += 2)
            {
                if (!room.SeatOccupied(other)) continue;
                int captured = other;
                DialogButton(box, LocalizationCatalog.ExchangeWith + other, LocalizationCatalog.WithPrefix + room.PlayerName(other),
                             32f, position, 596f, () =>
                {
                    if (room.IsHost) room.SwapParty(seat, captured); else room.RequestTeamSwap(captured);
                    CloseDialog();
                    BuildPage();
                }, true, false, false);
                position += 58f;
            }
            DialogButton(box, LocalizationCatalog.ExchangeCancel, LocalizationCatalog.Cancel, 32f, position, 596f, CloseDialog, true, false, false);
            dialogFocus.First();
        }

        /// <summary>
        /// Joins every party member's label, each prefixed with '|'; two members give "|A|B".
        /// Outside a party the result is empty.
        /// </summary>
        private static string PartyLabels()
        {
            PartyService party = PartyService.Instance;
            if (party == null || !party.InParty) return LocalizationCatalog.Empty;
            StringBuilder builder = new StringBuilder();
            foreach (PartyService.PartyMember member in party.Members)
                builder.Append('|').Append(party.LabelOf(member));
            return builder.ToString();
        }

        /// <summary>
        /// Shows the current party journey, or a way back to the hall when there is none.
        /// shownJourney is recorded so UpdateJourneyPage can detect when a rebuild is needed.
        /// </summary>
        private void BuildJourneyPage(ref string title, ref string sub)
        {
            PartyService party = PartyService.Instance;
            PartyService.Journey journey = party?.CurrentJourney;
            if (journey == null)
            {
                title = LocalizationCatalog.Party;
                sub = LocalizationCatalog.Empty;
                shownJourney = LocalizationCatalog.Empty;
                Add(LocalizationCatalog.BackToHall, LocalizationCatalog.Empty, () => ShowRoot(MenuPage.Home));
                return;
            }

            title = journey.title;
            sub = JourneyLine(party, journey);
            shownJourney = journey.title + LocalizationCatalog.Mark + journey.detail;
            if (party.CanCancelMatchmaking)
                Add(LocalizationCatalog.CancelSearch, LocalizationCatalog.KeepsParty, () => party.CancelMatchmaking());
            Add(LocalizationCatalog.Hall, LocalizationCatalog.Cancellable, () => party.LeaveToMenu());
            if (journey.canLeave)
                Add(LocalizationCatalog.LeaveParty, LocalizationCatalog.Empty, () => party.LeaveToMenu());
        }

        private static string JourneyLine(PartyService party, PartyService.Journey journey)
        {
            // The clock is added only after five seconds, so very short steps show just the detail
            // text.
            return party.JourneySeconds < 5f ? journey.detail
                : journey.detail + LocalizationCatalog.ClockSeparator + SearchClock(party.JourneySeconds);
        }

        /// <summary>Advance searching/loading labels without rebuilding the page on each repaint.</summary>
        private void UpdateJourneyPage()
        {
            // Nothing is done on other pages or while a dialog is open, so an open dialog is never
            // rebuilt underneath the player.
            if (Page != MenuPage.Journey || DialogOpen) return;
            PartyService party = PartyService.Instance;
            PartyService.Journey journey = party?.CurrentJourney;
            if (journey == null)
            {
                // Once the journey ends, the player goes back to the home page, but only if no
                // online room has taken over.
                if (!OnlineRoom.Active) ShowRoot(MenuPage.Home);
                return;
            }

            // Same fingerprint as BuildJourneyPage stores in shownJourney; a difference means the
            // title or detail changed and the rows may be different.
            string fingerprint = journey.title + LocalizationCatalog.Mark + journey.detail;
            if (fingerprint != shownJourney)
            {
                // The rebuild restores focus to the row with the same title, so a change in search
                // state does not move the player's cursor.
                string selected = SelectedTitle;
                BuildPage();
                int index = rows.FindIndex(row => row.title == selected);
                if (index >= 0) Focus(index, true);
                return;
            }

            string line = JourneyLine(party, journey);
            // Between rebuilds only the subtitle is refreshed, which keeps the running clock
            // current without rebuilding the rows.
            if (subtitle.text != line) subtitle.text = line;
        }

        /// <summary>
        /// Normalizes whatever was entered and acts on it. Friend names need at least 2 characters
        /// and go to a player search; room codes need at least 4 and go to a join or a watch. When
        /// the entry is too short, the notice is shown and the keyboard reopens.
        /// </summary>
        private void JoinEnteredRoom()
        {
            // The live field text is used when a field exists, otherwise the stored entry, so the
            // keyboard-dialog path works without the inline field.
            enteredRoomCode = NormalizeEntry(roomCodeField != null ? roomCodeField.text : enteredRoomCode);
            if (friendEntry)
            {
                if (enteredRoomCode.Length < 2)
                {
                    roomCodeNotice = LocalizationCatalog.NameTooShort;
                    subtitle.text = roomCodeNotice;
                    EditRoomCode();
                    return;
                }
                codeEditing = false;
                if (roomCodeField != null) roomCodeField.DeactivateInputField();
                SearchPlayers(enteredRoomCode);
                return;
            }
            if (enteredRoomCode.Length < 4)
            {
                roomCodeNotice = LocalizationCatalog.CodeTooShort;
                subtitle.text = roomCodeNotice;
                EditRoomCode();
                return;
            }
            roomCodeNotice = LocalizationCatalog.Empty;
            codeEditing = false;
            if (roomCodeField != null) roomCodeField.DeactivateInputField();
            if (watchByCode) OnlineRoom.Get().WatchByCode(world, enteredRoomCode);
            else OnlineRoom.Get().Join(world, enteredRoomCode);
        }
        public void ConfirmWatchDuringSearch(System.Action watch)
        {
            ConfirmDialog(LocalizationCatalog.WatchWhileSearching, LocalizationCatalog.SearchContinues,
                          watch, LocalizationCatalog.WatchNow);
        }

        private string WatcherSearchState(PartyService party)
        {
            // The search title joined with the cancel flag records the state the watcher search
            // row was built from.
            return party?.MatchmakingActive == true
                ? party.SearchTitle + LocalizationCatalog.Mark + party.CanCancelMatchmaking
                : LocalizationCatalog.Empty;
        }

        /// <summary>
        /// Adds a queue row for watchers and players while a ranked search is running, and records
        /// the state it was built from in watcherSearchState.
        /// </summary>
        private void AddWatcherSearch(PartyService party)
        {
            watcherSearchState = WatcherSearchState(party);
            if (party?.MatchmakingActive != true) return;
            AddRow(new Row
            {
                title = party.CanCancelMatchmaking
                    ? LocalizationCatalog.KeepSearching + party.MatchSizeLabel + LocalizationCatalog.QueueAtEnd
                    : LocalizationCatalog.MatchQueue,
                tag = party.Searching ? LocalizationCatalog.SearchingTag : LocalizationCatalog.Empty,
                value = () => LocalizationCatalog.Queue,
                description = party.SearchTitle + LocalizationCatalog.ConnectionStays,
                locked = !party.CanCancelMatchmaking,
                action = () =>
                {
                    // When the search can be cancelled it is cancelled at once; otherwise the
                    // player must confirm leaving the queue first.
                    if (party.CanCancelMatchmaking) party.CancelMatchmaking();
                    else ConfirmDialog(LocalizationCatalog.LeaveQueue,
                                       LocalizationCatalog.LeaveNowOrWatch,
                                       () => party.CancelMatchmaking());
                }
            });
        }
    }
}
