using UnityEngine;
using UnityEngine.UI;

namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        public bool IsOpen { get; private set; }
        /// <summary>True while page-entrance eases can still move rows or leave them faded: gameplay input,
        /// ball control, and utility drones must stay frozen (menu input itself is unaffected and applies instantly).</summary>
        public bool BlocksGameplay => AccountRequired || IsOpen || Time.frameCount <= blockedUntil;
        /// <summary>A saga already exists, so the pause menu may abandon it.</summary>
        public bool HasSession { get; private set; }

        /// <summary>A friend's party row: status line plus direct actions.</summary>
        float Person(string key, string name, string status, Color dot, bool leader,
                     (string, System.Action)? first, (string, System.Action)? second, float y)
        {
            var row = Rect(name, trayContent, CollectionGap, y, 420f, TrayRow);
            var rowButton = row.gameObject.AddComponent<Button>();
            var rowImage = MenuArt.Panel(row, Color.clear);
            rowButton.targetGraphic = rowImage;
            System.Action primaryAct = first?.Item2;
            if (primaryAct != null) rowButton.onClick.AddListener(() => primaryAct());
            Dot(row, 14f, 28f, dot);
            float actions = 0f;
            foreach (var action in new[] { first, second })
                if (action != null) actions += (action.Value.Item1.Length == 1 ? 38 : action.Value.Item1.Length * 9 + 26) + 8;
            float nameW = Mathf.Max(90f, 372f - actions);
            var who = Label(row, name, 36f, 7f, nameW, 24f, 18, MenuArt.Text, true, TextAnchor.MiddleLeft);
            who.raycastTarget = false;
            who.supportRichText = false;
            if (leader) Label(row, LangText.Get("ui.pod.954ed71ce728"), 36f + who.preferredWidth + 6f, 7f, 24f, 24f, 16, MenuArt.Gold, true, TextAnchor.MiddleLeft).raycastTarget = false;
            Label(row, status, 36f, 30f, nameW, 20f, 15, MenuArt.Muted, false, TextAnchor.MiddleLeft).raycastTarget = false;
            var x = CollectionGap + 408f;
            Button secondButton = null;
            foreach (var action in new[] { second, first })
            {
                if (action == null) continue;
                var pair = action.Value;
                var small = pair.Item1.Length == 1;
                var w = small ? 38 : pair.Item1.Length * 9 + 26;
                x -= w;
                if (action.Equals(second))
                    MenuArt.Panel(Rect(pair.Item1 + "Plate", trayContent, x, y + 10f, w, 36f), MenuArt.Inset).raycastTarget = false;
                var button = Button(Rect(pair.Item1, trayContent, x, y + 10f, w, 36f), pair.Item1, pair.Item2, small ? 18 : 15);
                x -= 8f;
                button.image.color = MenuArt.Inset;
                if (action.Equals(second)) trayFocus.Add(button);
                if (action.Equals(second)) { trayKeys[button] = key + LangText.Get("ui.key.0232c3c17932"); secondButton = button; }
            }
            Register(rowButton, key);
            // Interactable only while some action exists; the focus selector above still skips the row entirely.
            if (primaryAct == null) rowButton.interactable = second != null;
            // Without a greeting action, disclosing the controls replaces it as the row's continue gesture.
            if (primaryAct == null && secondButton != null)
            {
                var disclose = second;
                var only = secondButton;
                System.Action toggle = () => { disclose.Value.Item2(); trayFocus.Focus(only); };
                rowButton.onClick.AddListener(() => toggle());
            }
            return y + TrayRow + 2f;
        }

#if LEFT_OUT_UNREFERENCED // nothing calls AddPartyFriend, and it needs SocialIdAddFallback and PartyMember.invite, which stand nowhere
        async System.Threading.Tasks.Task AddPartyFriend(PartyService.PartyMember member)
        {
            if (!SocialIdAddFallback.Supported)
            {
                PartyNote(LangText.Get("ui.pod.4fc51730fb46"), LangText.Get("ui.pod.913a0f7064f6"));
                return;
            }

            var credential = SocialIdAddFallback.FriendCodeFrom(member.invite);
            if (credential == null)
            {
                PartyNote(LangText.Get("ui.pod.7e76f479ec10"), LangText.Get("ui.pod.913a0f7064f6"));
                return;
            }

            PartyNote(LangText.Get("ui.pod.8ef3f10f53c3") + member.name + LangText.Get("ui.pod.eaa3faeb990b"), LangText.Get("ui.pod.913a0f7064f6"));
            var message = await PartyService.Instance.AddFriend(credential);
            bool added = message == null;
            PartyNote(added ? member.name + LangText.Get("ui.pod.5a587be954ce")
                            : LangText.Get("ui.pod.337fc29a1802") + member.name + " yet: " + message,
                      LangText.Get("ui.pod.913a0f7064f6"));
        }
#endif

        void OpenFriendActions(PartyService.Friend friend)
        {
            var party = PartyService.Instance;
            if (party == null) return;
            bool canInvite = TutorialGate.SocialAllowed(world) && party.CanRequestParty(friend);
            bool canChallenge = TutorialGate.SocialAllowed(world) && party.IsOnline(friend.id)
                && party.SameGameVersion(friend.id) && !party.IsInvited(friend.id);
            int lines = 2 + (canInvite ? 1 : 0) + (canChallenge ? 1 : 0);
            var panel = BeginDialog(friend.name, party.StatusOf(friend), CloseDialog, 660f, 166f + 58f * lines, true, true);
            float y = 138f;
            if (canInvite) { DialogButton(panel, LangText.Get("ui.pod.27ce7a8004e8"), LangText.Get("ui.pod.27ce7a8004e8"), 32f, y, 596f, () => ConfirmPartyInvite(friend)); y += 58f; }
            if (canChallenge) { DialogButton(panel, LangText.Get("ui.pod.bfc2d1050fd1"), LangText.Get("ui.pod.e5a676660659"), 32f, y, 596f, () => OpenDuelSetup(friend)); y += 58f; }
            DialogButton(panel, LangText.Get("ui.pod.1386d511072e"), LangText.Get("ui.pod.1386d511072e"), 32f, y, 596f, () => ConfirmRemoveFriend(friend)); y += 58f;
            DialogButton(panel, LangText.Get("ui.pod.9dbbd8099aef"), LangText.Get("ui.pod.9cfce59dbda0"), 32f, y, 596f, CloseDialog);
            dialogFocus.First();
        }

        void ConfirmRemoveFriend(PartyService.Friend friend) =>
            ConfirmDialog(LangText.Get("ui.pod.853e66c27ca1") + friend.name + "?", LangText.Get("ui.pod.6e9465710d10"), () => RemoveFriend(friend), LangText.Get("ui.pod.1386d511072e"));

        void ReviewPartyJoinRequest(PartyService.PartyJoinRequest request)
        {
            var party = PartyService.Instance;
            if (party == null) return;
            bool approved = request.status == PartyService.PartyJoinRequest.StatusApproved;
            var panel = BeginDialog(request.name + " wants in", approved ? "Squad approved — tap to enter." : LangText.Get("ui.pod.60cd1b16d188"), CloseDialog, 660f, 390f, true, true);
            float y = 138f;
            if (!approved) { DialogButton(panel, "Approve", LangText.Get("ui.pod.3a77a133889b"), 32f, y, 596f, () => { _ = party.RespondToJoinRequest(request.id, approved: true); CloseDialog(); }); y += 58f; }
            DialogButton(panel, LangText.Get("ui.pod.c888e59f475d"), approved ? LangText.Get("ui.pod.489f79ec0e54") : LangText.Get("ui.pod.d3f79218c781"), 32f, y, 596f, () => { _ = party.RespondToJoinRequest(request.id, approved: false); CloseDialog(); }); y += 58f;
            DialogButton(panel, LangText.Get("ui.pod.1aefe6a7b1b5"), LangText.Get("ui.pod.bf43ac68b5fe"), 32f, y, 596f, CloseDialog);
            dialogFocus.First();
        }

        async System.Threading.Tasks.Task InviteFromTray(PartyService.Friend friend)
        {
            var party = PartyService.Instance;
            if (party == null || DialogOpen) return;
            PartyNote(LangText.Get("ui.pod.9ed39b25fd3c") + friend.name + "…");
            bool sent = await party.Invite(friend);
            PartyNote(sent ? friend.name + LangText.Get("ui.pod.2a1639a734ff") : LangText.Get("ui.pod.78ed7f154b0a") + friend.name + LangText.Get("ui.pod.2eedeeb6d8fd"));
        }

        /// <summary>Small aftermath note — invites and outcomes deserve telling, not demanding dismissal.</summary>
        internal void PartyNote(string said, string title = "Party")
        {
            if (string.IsNullOrEmpty(said) || DialogOpen) return;
            var panel = BeginDialog(title, said, CloseDialog, 940f, 240f, true, false);
            dialogFocus.Focus(DialogButton(panel, LangText.Get("ui.pod.8570112d4e80"), LangText.Get("ui.pod.8570112d4e80"), 32f, 150f, 876f, CloseDialog));
        }

        void LeaveRoomByChoice()
        {
            PartyService.Instance?.StepAwayFromPartyRoom();
            OnlineRoom.Instance?.LeaveRoom();
        }

        void RejoinParty()
        {
            PartyService.Instance?.ResumePartyRoom();
            Debug.Log(LangText.Format("ui.pod.8e5e957b2290", OnlineRoom.Active ? OnlineRoom.Instance.Phase.ToString() : LangText.Get("ui.pod.fa063a226134"), HasSession));
            if (OnlineRoom.Active) OnlineRoom.Instance.LeaveRoom();
            else if (HasSession) ReturnHomeForMatch();
        }

        public void LeaderMustStay()
        {
            var party = PartyService.Instance;
            if (party == null || DialogOpen) return; // Refusals are silent while a dialog already shows.
            if (!IsOpen) Pause();
            var next = party.Members.Find(m => m.id != party.PartyId);
            var panel = BeginDialog(LangText.Get("ui.pod.5b191942793c"), next != null ? next.name + LangText.Get("ui.pod.8d9be07aba01") : LangText.Get("ui.pod.c4c7a4452cae"), CloseDialog, 940f, 300f, true, false);
#if LEFT_OUT_UNKNOWN // Hangout (the party hangout scene) stands nowhere
            if (next != null) DialogButton(panel, LangText.Get("ui.pod.5e04ce221da8"), LangText.Get("ui.pod.ab69c9f76eb5") + next.name + ".", 32f, 172f, 430f, () => { _ = Hangout.LeaveToGameplay(); _ = HasSession ? party.HandOffLeadership(next) : party.LeaveAndEnd(); CloseDialog(); });
#else
            if (next != null) DialogButton(panel, LangText.Get("ui.pod.5e04ce221da8"), LangText.Get("ui.pod.ab69c9f76eb5") + next.name + ".", 32f, 172f, 430f, () => { _ = HasSession ? party.HandOffLeadership(next) : party.LeaveAndEnd(); CloseDialog(); });
#endif
            var cancel = DialogButton(panel, LangText.Get("ui.pod.9465cfb702fc"), LangText.Get("ui.pod.59504187fdee"), next != null ? 478 : 32, 172f, next != null ? 430 : 876, CloseDialog);
            dialogFocus.Focus(cancel);
        }

        void KeepTrayFocusVisible()
        {
            if (trayFocus?.Current == null || trayContent == null || trayViewport == null) return;
            var focused = (RectTransform)trayFocus.Current.transform;
            if (!focused.IsChildOf(trayContent)) return;
            if (focused.parent != trayContent) focused = (RectTransform)focused.parent;
            float roomTop = -focused.anchoredPosition.y;
            float roomBottom = roomTop + focused.sizeDelta.y;
            float viewH = trayViewport.rect.height;
            // Anchored content, not the elastic scroll normalizer, defines visible bounds.
            float y = trayContent.anchoredPosition.y;
            if (roomTop - 8f < y) y = Mathf.Max(0f, roomTop - 8f);
            else if (roomBottom + 8f > y + viewH) y = roomBottom + 8f - viewH;
            trayContent.anchoredPosition = new Vector2(0f, Mathf.Clamp(y, 0f, Mathf.Max(0f, trayContent.rect.height - viewH)));
        }

        void RefreshTrayChip()
        {
            var party = PartyService.Instance;
            bool wanted = TutorialGate.FriendsAllowed && IsOpen && tray == null && party != null
                && PlayFabAccount.Instance.SignedIn && panel != null
                && panel.gameObject.activeInHierarchy && !DialogOpen;
            string state = wanted
                ? party.OnlineCount + ":" + (party.Requests.Count + party.JoinRequests.Count +
                  (party.JoinRequested?.status == PartyService.PartyJoinRequest.StatusApproved ? 1 : 0)) + ":"
                  + (party.PendingInvite != null) + ":" + Page : "";
            if (state == trayChipState && (trayChip != null) == wanted) return;
            trayChipState = state;
            if (trayChip != null) { Destroy(trayChip); trayChip = null; }
            if (!wanted) return;
            int actionable = party.Requests.Count + party.JoinRequests.Count +
                (party.JoinRequested?.status == PartyService.PartyJoinRequest.StatusApproved ? 1 : 0) +
                (party.PendingInvite != null ? 1 : 0);
            float badgeW = (party.OnlineCount > 0 ? Mathf.Max(24, party.OnlineCount.ToString().Length * 10 + 14) + 6 : 0) +
                           (actionable > 0 ? Mathf.Max(24, actionable.ToString().Length * 10 + 14) + 6 : 0);
            float w = 168f + badgeW;
            var chip = Rect(LangText.Get("ui.pod.2fd076b087c4"), panel, 1552f - w, 30f, w, 48f);
            trayChip = chip.gameObject;
            Button(chip, LangText.Get("ui.pod.ab8d830c6985"), OpenTray, 17).image.color = MenuArt.Surface;
            MenuArt.Frame(chip, 0.6f);
            Label(chip, LangText.Get("ui.pod.e7cf35296555"), 18f, 0f, 90f, 48f, 18, MenuArt.Primary, true, TextAnchor.MiddleLeft).raycastTarget = false;
            float x = 104f;
            if (party.OnlineCount > 0) Badge(chip, ref x, party.OnlineCount.ToString(), OnlineDot);
            if (actionable > 0) Badge(chip, ref x, actionable.ToString(), MenuArt.Gold);
            var hint = Label(chip, LangText.Get("ui.pod.e54c0c6cb964"), w - 18f - 32f, 0f, 32f, 48f, 14, MenuArt.Text, false, TextAnchor.MiddleCenter);
            hint.raycastTarget = false;
            hint.gameObject.AddComponent<MenuPromptStrip>();
        }

        void Badge(RectTransform parent, ref float x, string text, Color color)
        {
            var badge = Rect(LangText.Get("ui.pod.539b14a18f7f"), parent, x, 12f, Mathf.Max(24, text.Length * 10 + 14), 24f);
            MenuArt.Panel(badge, color).raycastTarget = false;
            Label(badge, text, 0f, 0f, badge.sizeDelta.x, 24f, 14, Color.white, true, TextAnchor.MiddleCenter).raycastTarget = false;
            x += badge.sizeDelta.x + 6f;
        }

        public MenuPage Page { get; private set; }
        /// <summary>Flat index into rows — clusters only provide headings and concealment.</summary>
        public int Selection { get; private set; }
        public int RowCount => rows.Count;    // For screenshot tooling.
        public int Argument => argument;       // So rebuilds keep pager position.
        public string SelectedTitle => rows.Count > Selection ? rows[Selection].title : LangText.Get("ui.pod.fa063a226134");
        public string SelectedTag => rows.Count > Selection ? rows[Selection].tag ?? LangText.Get("ui.pod.fa063a226134") : LangText.Get("ui.pod.fa063a226134"); // Diagnostics: a row's action identity, not its title.
        public bool ActivateRow(string title)
        {   // Diagnostics: press a row by title, firing its real action.
            var row = rows.Find(r => r.title == title);
            row?.action.Invoke();
            return row != null;
        }
        public Canvas Canvas { get; private set; }          // For screenshot tooling.
        public UnityEngine.UI.ScrollRect Scroller => scroll; // So tooling can drive the recipe cards.

        float RowHeight => AccountFieldRows ? 88 : Page == MenuPage.Hangout ? 56 : Page == MenuPage.Guide || Page == MenuPage.Bindings || Page == MenuPage.Career ? 48 : 64;
        float RowStride => RowHeight + 8f;
        bool WideMenuFields => rows.Exists(row => row.bindingAction.HasValue) || AccountFieldRows;

        public void Initialize(Courtyard owner)
        {
            world = owner;
            sound = world.GetComponent<CourtAudio>();
            settingsTry = pendingSettingsTry;
            pendingSettingsTry = null;
            duelPurist = world.tuning.purist;
            localScheme = Ruleset.SchemeOf(world.tuning);
            duelOpponent = Ruleset.SecondPlayer == SecondPlayerMode.Gamepad ? SecondPlayerMode.Gamepad : SecondPlayerMode.Bot;
            duelDifficulty = SparringOpponents.Selected;
            duelLearned = duelOpponent == SecondPlayerMode.Bot && LearnedOpponent.Requested;
        }

        // ---- lifecycle -----------------------------------------------------

        public static bool ConfigurationLoading { get; private set; }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetConfigurationCheck() { configurationChecked = false; ConfigurationLoading = false; }

        public async void Boot()
        {
            if (!configurationChecked)
            {
                configurationChecked = true;
                ConfigurationLoading = true;
                await GameConfiguration.Refresh();
                ConfigurationLoading = false;
            }
            BootReady();
        }

        void BootReady()
        {
            OddmentEquipment.BindLocal(world);
            if (RequireAccount()) return;
            if (GameSession.PendingActivity.HasValue)
            {
                // Returning from a trial run: drop into the book so it reads as Victory or result, not a fresh match.
                int record = GameSession.PendingActivity.Value;
                GameSession.PendingActivity = null;
                if (GameSession.PendingPhysics != null)
                { world.Physics.Import(GameSession.PendingPhysics); GameSession.PendingPhysics = null; }
                if (PlayerAccess.CanTune(world) && GameSession.PendingPracticeStats.HasValue)
                {
                    Vector3 p = GameSession.PendingPracticeStats.Value;
                    // Before choosing: selection applies the real progression normally.
                    world.Progress.PreviewStats = true;
                    world.tuning.concentration = p.x;
                    world.tuning.airtimeMastery = p.y;
                    world.tuning.fireResistance = p.z;
                    GameSession.PendingPracticeStats = null;
                }
                OnlineRoom.Instance?.PrepareWorld(world);
                HasSession = true;
                world.Trials.Choose(record, true);
                if (GameSession.PendingHome) { GameSession.PendingHome = false; HasSession = false; bool stayWatching = OnlineRoom.Instance != null && OnlineRoom.Instance.ReturnToWatchList; if (stayWatching) OnlineRoom.Instance.ReturnToWatchList = false; ShowRoot(stayWatching ? MenuPage.WatchHangout : string.IsNullOrEmpty(OnlineRoom.Instance?.Error) ? MenuPage.Hangout : MenuPage.Online); }
                else OnlineRoom.Instance?.WorldLoaded(world);
                RestorePendingMenuLocation();
                return;
            }
            world.Trials.Choose(TrialChamber.DuelIndex, true);
            HasSession = false;
            ShowRoot(MenuPage.Home);
        }

        // ---- showing and paging ---------------------------------------------

        public void Pause()
        {
            if (IsOpen || world == null || world.Trials.PresentationBusy
                || world.Trials.HoldingForVictory) return;   // No abandoning a padlocked result.
            if (SettingsTryActive) { ReturnToSettings(); return; }
            HasSession = true;
            ShowRoot(ShopTryOnActive ? MenuPage.ShopTryOnPause : OnlineRoom.InHangout ? MenuPage.Hangout : MenuPage.Pause);
        }

        public void OpenTrials()
        {
            if (world.Trials.PresentationBusy) return; // No forfeiting a settle or a decision.
            HasSession = true;
            ShowRoot(MenuPage.Pause);
            Navigate(MenuPage.Trials);
        }

        public void OpenSettings()
        {
            if (!IsOpen) Pause();
            Navigate(MenuPage.Settings);
        }
        /// <summary>Jump to a page; the stack records the way back.</summary>
        public void ShowRoot(MenuPage page)
        {
            if (page != Page && !AccountRequired && GuardGraphics(() => ShowRoot(page))) return;
            if (JourneyPage(page))
            {
                page = MenuPage.Journey;
                OnlineRoom.Instance?.ClearError();
            }
            if (TutorialGate.Required && !HasSession && !AccountRequired && !OpenWhileRequired(page))
                page = MenuPage.Welcome;
            if (page == MenuPage.Room) shownRoster = null;
            if (page == MenuPage.Online) page = onlineOrigin;
            if (AccountRequired) page = IsAccountPage(page) ? page : MenuPage.LogIn;
            else if (ShopTryOnActive) page = MenuPage.ShopTryOnPause;
            EnsureSurface();
            if (!IsOpen) SaveCamera();
            IsOpen = true;
            world.LocalInput.Capture(false);
            surface.SetActive(true);
            history.Clear();
            if (!HasSession && !AccountRequired)
                // Rooted entry loads every ancestor, even single-child chains, so empty back replays the path.
                foreach (var parent in RootParents(page))
                    history.Push(new Location { page = parent, selectedTitle = EntryTitle(parent, page) });
            Page = page;
            argument = 0;
            Selection = 0;
            BuildPage();
        }

        /// <summary>Which page the back-stack shows beneath another.</summary>
        public static MenuPage? Parent(MenuPage page) => page switch
        {
            MenuPage.Play or MenuPage.Training or MenuPage.Settings or MenuPage.Oddments or MenuPage.Syrinoring or MenuPage.Collection or MenuPage.Friends or MenuPage.Profile => MenuPage.Home,
            MenuPage.DuelSetup or MenuPage.Online or MenuPage.Watch => MenuPage.Play,
            MenuPage.JoinRoom or MenuPage.CreateRoom => MenuPage.Online,
            MenuPage.WatchCode => MenuPage.Watch,
            MenuPage.FreePlay or MenuPage.Trials or MenuPage.Guide or MenuPage.TrainingComplete or MenuPage.TrainingLessons => MenuPage.Training,
            MenuPage.TrialRanks => MenuPage.Trials,
            MenuPage.DeleteReplay => MenuPage.ManageReplays,
            MenuPage.TrialLeaderboard or MenuPage.TrialHistory => MenuPage.TrialRanks,
            MenuPage.Career or MenuPage.ReplayLibrary or MenuPage.Gifts or MenuPage.Leaderboard
                or MenuPage.CourtSecrets or MenuPage.CourtGoalsPage => MenuPage.Profile,
            MenuPage.MatchReplay or MenuPage.MatchHighlights or MenuPage.ManageReplays or MenuPage.ReplayFilters => MenuPage.ReplayLibrary,
            MenuPage.TrialBestRuns => MenuPage.Trials,
            MenuPage.SkyLeaderboard => MenuPage.FreePlay,
            MenuPage.ReplayRestore => MenuPage.ManageReplays,
            MenuPage.Grimoire or MenuPage.MmrHistory => MenuPage.Leaderboard,
            MenuPage.GrimoireEntry => MenuPage.Grimoire,
            MenuPage.ReplayExport => MenuPage.ReplayLibrary,
            MenuPage.Camera or MenuPage.Controls or MenuPage.Audio or MenuPage.Display or MenuPage.Account or MenuPage.Interface or MenuPage.Privacy or MenuPage.Admin => MenuPage.Settings,
            MenuPage.AccountLogIn or MenuPage.AccountCreate or MenuPage.AccountRecovery or MenuPage.AccountEmail => MenuPage.Account,
            MenuPage.Bindings or MenuPage.Sensitivity or MenuPage.InputOverlay => MenuPage.Controls,
            MenuPage.FreestyleCamera or MenuPage.ConnectionLine => MenuPage.Camera,
            MenuPage.Credits => MenuPage.Privacy,
            MenuPage.SoundTuning => MenuPage.SoundSlot,
            MenuPage.SoundSlot => MenuPage.SoundGroup,
            MenuPage.SoundGroup or MenuPage.SoundReview => MenuPage.SoundMixer,
            MenuPage.Physics or MenuPage.PracticeStats or MenuPage.ConfigurationRelease or MenuPage.GameRules or MenuPage.SettingsHistory or MenuPage.RulesetPicker or
            MenuPage.CameraTuning or MenuPage.SoundMixer or MenuPage.AdminUtilities or MenuPage.PlayerOverview => MenuPage.Admin,
            MenuPage.PhysicsValues => MenuPage.Physics,
            MenuPage.ConfigurationHistory => MenuPage.ConfigurationRelease,
            MenuPage.AddFriend => MenuPage.Home,
            MenuPage.PartyRules => MenuPage.Room,
            MenuPage.Room => MenuPage.Online,
            _ => null,
        };

        static MenuPage[] RootParents(MenuPage page)
        {
            var chain = new System.Collections.Generic.List<MenuPage>();
            for (var parent = Parent(page); parent.HasValue; parent = Parent(parent.Value))
                chain.Insert(0, parent.Value);
            return chain.ToArray();
        }
    }
}
