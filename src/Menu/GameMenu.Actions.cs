using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace Torrinex
{
    // The small actions the pages name and nobody had written: row actions, page aliases and their helpers.
    public sealed partial class GameMenu
    {
        // ---------------------------------------------------------------- account gate

        /// <summary>Torrinex is played signed in, with a public player name; until then only the account pages open.</summary>
        public static bool AccountRequired => !PlayFabAccount.Instance.SignedIn || NameRequired;

        /// <summary>Signed in, but the account has no valid public name yet.</summary>
        static bool NameRequired => PlayFabAccount.Instance.SignedIn && !PlayerIdentity.Valid(PlayFabAccount.Instance.PublicName);

        public static bool IsAccountPage(MenuPage page) =>
            page == MenuPage.Account || page == MenuPage.AccountLogIn || page == MenuPage.AccountCreate ||
            page == MenuPage.AccountRecovery || page == MenuPage.AccountEmail;

        bool AccountPage => IsAccountPage(Page);
        bool AccountForm => Page == MenuPage.AccountLogIn || Page == MenuPage.AccountCreate;
        bool NameStep => Page == MenuPage.Account && NameRequired;

        /// <summary>Shows the account pages while the account is required; true when it did (the caller stops there).</summary>
        public bool RequireAccount()
        {
            if (!AccountRequired) return false;
            accountGateActive = true;
            if (IsOpen && AccountPage) return true;
            ShowRoot(MenuPage.Account);
            return true;
        }

        // After an account operation: the page the gate was holding back, and whether the menu still shows.
        bool Visible => IsOpen && surface != null && surface.activeSelf;
        MenuPage RequestedPage => accountGateActive ? MenuPage.Home : Page;

        bool InlineAccountField(Row row) =>
            AccountFieldRows && row.value != null && (row.title == "Email" || row.title == "Password" || row.title == "Wizard Name");

        void EditAccountEmail() => EditAccountText("Email", accountEmail, false, value =>
        {
            accountEmail = value.Trim();
            accountNotice = "";
            BuildPage();
        }, false);

        void EditAccountPassword() => EditAccountText("Password", accountPassword, true, value =>
        {
            accountPassword = value;
            accountNotice = "";
            BuildPage();
        }, false);

        void OpenAccountForm(bool create) => OpenAccountStep(create ? MenuPage.AccountCreate : MenuPage.AccountLogIn);

        void ResetPassword()
        {
            if (string.IsNullOrWhiteSpace(accountEmail))
            {
                accountNotice = "Enter a valid email.";
                BuildPage();
                return;
            }
            string email = accountEmail.Trim();
            RunAccountOperation(() => PlayFabAccount.Instance.ResetPassword(email));
        }

        void ShowAccountError(string message)
        {
            accountNotice = message;
            if (IsOpen) BuildPage();
        }

        void GoSignIn() => Navigate(MenuPage.Account);

        void AuthenticatePlayer() => Navigate(MenuPage.AccountLogIn);

        void SignInPlayFab(MenuPage returnTo, string title, string notice)
        {
            accountNotice = title + ". " + notice;
            Navigate(PlayFabAccount.Instance.SignedIn ? returnTo : MenuPage.AccountLogIn);
        }

        // ---------------------------------------------------------------- page plumbing

        /// <summary>Rebuilds the page shown, keeping the focused row.</summary>
        void Build() => BuildPage();

        void Refresh() => BuildPage();

        /// <summary>Opens a page below this one, then focuses a row on it.</summary>
        void Enter(MenuPage page, int arg = 0, int selection = 0)
        {
            Navigate(page, arg);
            if (selection > 0 && Page == page) Focus(selection);
        }

        void Open(MenuPage page) => ShowRoot(page);

        void OpenPage(MenuPage page) => Navigate(page);

        void SelectRow(int index) => Focus(index);

        int SelectedIndex
        {
            get => Selection;
            set => Selection = Mathf.Max(0, value);
        }

        void SetSelectedTitle(string title)
        {
            int index = rows.FindIndex(row => row.title == title);
            if (index >= 0) Focus(index);
        }

        /// <summary>Rebuilds the page on the next frame, once what an action changed has settled.</summary>
        void RebuildSoon() => StartCoroutine(RebuildNextFrame());

        IEnumerator RebuildNextFrame()
        {
            yield return null;
            if (this != null && IsOpen) BuildPage();
        }

        /// <summary>A choice shown inline on its row: clicking the value steps it.</summary>
        void ApplyInline(int index)
        {
            if (index < 0 || index >= rows.Count || rows[index].locked || rows[index].change == null) return;
            rows[index].change(1);
            RefreshRow(index);
        }

        /// <summary>Keeps the focused row in view after the rows changed size.</summary>
        void ReflowScroll()
        {
            Canvas.ForceUpdateCanvases();
            RevealSelection();
        }

        static string RowId(Row row) => row.stableId ?? row.title;

        // The dialog box BeginDialog put up, if any.
        RectTransform dialog => dialogSurface != null ? dialogSurface.transform.Find("DialogPanel") as RectTransform : null;

        void ShowDialog(string message) => ConfirmDialog("", message, () => { }, "OK");

        /// <summary>A dialog with a status line above its single close button.</summary>
        void OpenDialog(string title, string body, Action back, string status, float width, float height)
        {
            var box = BeginDialog(title, body, back, width, height);
            Label(box, status, 32f, height - 170f, width - 64f, 40f, 17, Muted);
            DialogButton(box, "Close", "Close", 32f, height - 110f, width - 64f, () => { CloseDialog(); back?.Invoke(); }, true, true);
            dialogFocus.First();
        }

        string ConfirmationStrip() => PlayerConfirmation.Pending ? "Waiting for your teammates to confirm…" : "Ask again to send the request to your teammates.";

        void ShowError(string message) => ShowDialog(message);

        void ShowStatus(string message)
        {
            liveNotice.text = message;
            liveNotice.gameObject.SetActive(true);
        }

        /// <summary>Runs a menu change once the current dialog has closed and the frame has ended.</summary>
        void DeferredMenu(Action action) => StartCoroutine(Deferred(action));

        IEnumerator Deferred(Action action)
        {
            CloseDialog();
            yield return null;
            if (this != null) action();
        }

        /// <summary>Keeps the post-match screen from advancing while a report is being sent.</summary>
        void Hold() => lastPhaseSkip = Time.unscaledTime;

        // ---------------------------------------------------------------- home, play and training

        void ReturnToWaitingPartyRoom() => ShowRoot(MenuPage.Room);

        void Grimoire() => Navigate(MenuPage.Grimoire);

        void CourtGifts() => Navigate(MenuPage.Gifts);

        void CreatePartyRoom()
        {
            onlineOrigin = MenuPage.Online;
            OnlineRoom.Get().ClearError();
            Enter(MenuPage.CreateRoom, 1);
        }

        void FindPartyRoom()
        {
            onlineOrigin = MenuPage.Online;
            OnlineRoom.Get().ClearError();
            Navigate(MenuPage.JoinRoom);
        }

        void Lessons() => Navigate(MenuPage.TrainingLessons);

        // The practice yard runs as activity 26, at the act and situation requested.
        void PlayPracticeSituation(int act, int situation)
        {
            Onboarding.Request(act, situation);
            Launch(26);
        }

        void PlayRefinementSituation(int situation) => PlayPracticeSituation(3, situation);

        /// <summary>Continues the yard where it was left: the next act, or the first duel once the acts are done.</summary>
        void PlayOnboardingSituation()
        {
            int done = Onboarding.ActsCompleted;
            if (done >= 3) OnOnboardingMatchChosen();
            else PlayPracticeSituation(done + 1, 0);
        }

        void Yard() => PlayPracticeSituation(1, 0);

        void ReplayFinishedLesson()
        {
            world.GetComponent<FirstSteps>().RetryLesson();
            Close();
        }

        // The hoop demonstration ships only in debug builds; elsewhere the row says so.
        void ObserveDemons() => ConfirmDialog(HomeSupport.ObserveDemonsTitle, "The long-distance hoop demonstration is only in debug builds.", () => { }, "OK");

        void OpenTrialDiscipline(int discipline) => Navigate(MenuPage.TrialRanks, discipline);

        void OpenTrialChamber(int id)
        {
            if (!world.Trials.Unlocked(id)) return;
            Launch(id);
        }

        /// <summary>After a passed trial, on to the next one; otherwise back to the Trials page.</summary>
        void TrialVictoryReturn()
        {
            var trials = world.Trials;
            int next = trials.NextTrial(trials.Current);
            if (trials.Passed && next < 24 && trials.Unlocked(next)) { Launch(next); return; }
            OpenTrials();
        }

        /// <summary>Plays back the run just finished, then returns to its results.</summary>
        void WatchTrialReplay() => WatchSavedRun(world.Trials.Current, TrialVersion.Of(world), () => ShowRoot(MenuPage.Results));

        void ShowTrialBoard() => OpenTrialLeaderboard(trialBoardId, trialBoardVersion);

        // ---------------------------------------------------------------- pause

        void RotationStandDown() => Confirm("Stand down", "Leave this rotation after the current round?", () =>
        {
            PartyService.Instance?.EndRotation();
            BuildPage();
        });

        void ReportLesson()
        {
            Close();
            MenuFeedback.Open();
        }

        // ---------------------------------------------------------------- settings and admin

        void Preferences() => Navigate(MenuPage.Interface);

        void Career() => Navigate(MenuPage.Career);

        void Convocations() => Navigate(MenuPage.ConfigurationHistory);

        void Arena() => Navigate(MenuPage.RulesetPicker);

        void OpenConfigurationHistory() => Navigate(MenuPage.ConfigurationHistory);

        // Publishing goes through the review: it reads the live version, then asks before shipping the draft.
        void CommitConfiguration()
        {
            if (configurationReviewed && !configurationBusy) ReviewConfiguration();
            else SaveConfigurationPublish();
        }

        void SetConfigurationDraft(string payload, string message)
        {
            configurationDraft = payload;
            configurationMessage = message;
            configurationReviewed = true;
            RefreshConfigurationRows();
        }

        void RefreshConfigurationRows()
        {
            if (this != null && IsOpen && Page == MenuPage.ConfigurationRelease) BuildPage();
        }

        void ReviewConfiguration() => Confirm("Publish Draft v" + configurationNext, configurationMessage, () => ConfigurationApply(new ConfigurationPublish
        {
            baseVersion = configurationBase,
            baseRevision = configurationRevision,
            requestId = Guid.NewGuid().ToString("N"),
            payload = configurationDraft,
            note = "Published from the convocation review",
        }));

        void RetryConfigurationShip()
        {
            if (configurationRetry != null) ConfigurationApply(configurationRetry);
        }

        /// <summary>Restores an earlier published version as the live one, after asking.</summary>
        void ShowConfigurationHistory(ConfigurationRelease entry) => Confirm("Restore version " + entry.version,
            entry.publishedAt + " by " + entry.publishedBy + ". " + entry.note, () => ConfigurationApply(new ConfigurationRestore
            {
                baseVersion = configurationBase,
                baseRevision = configurationRevision,
                restoreVersion = entry.version,
                requestId = Guid.NewGuid().ToString("N"),
                note = "Restored version " + entry.version,
            }));

        async void PreviousConfiguration()
        {
            await LoadConfigurationHistory(true);
            ConfigurationRelease previous = configurationHistory.Where(release => release.version < configurationBase)
                .OrderByDescending(release => release.version).FirstOrDefault();
            if (previous != null) ShowConfigurationHistory(previous);
            else { configurationMessage = "No earlier published version."; RefreshConfigurationRows(); }
        }

        async Task LoadConfigurationHistory(bool force)
        {
            if (!force && configurationHistory.Length > 0) return;
            var scheme = Ruleset.SchemeOf(world.tuning);
            try
            {
                var history = await GameConfiguration.Request<ConfigurationHistory>("torrinex.configuration.publish", new ConfigurationPublish(), scheme);
                configurationHistory = history.releases ?? Array.Empty<ConfigurationRelease>();
                foreach (var release in configurationHistory) GameConfiguration.Validate(release);
                var current = GameConfiguration.CurrentFor(scheme);
                configurationBase = current.version;
                configurationRevision = GameConfiguration.Revision(current);
                configurationNext = GameConfiguration.NextVersion(current);
            }
            catch (Exception error)
            {
                configurationMessage = error.Message;
            }
        }

        void SimulateFirstContact() => Confirm("Simulate a new player", "Preview the game as a first-time player? Your records are kept and return when the preview ends.", () =>
        {
            TutorialGate.Preview();
            HasSession = false;
            ShowRoot(MenuPage.Home);
        });

        void ResetTutorial() => Confirm("Reset tutorial records", "Forget the yard acts and the scholar yard finished on this device?", () =>
        {
            PlayerPrefs.DeleteKey(Strings.ActsCompletedKey);
            PlayerPrefs.DeleteKey(Onboarding.AdvancedKey);
            PlayerPrefs.Save();
            BuildPage();
        });

        void ResetStats() => OnRestoreEarnedStatsChosen();

        void ResetCameraTuning() => Confirm("Reset camera tuning", "Restore the built-in camera profile, poses and follow values?", () =>
        {
            var view = world.LocalWizard.view;
            view.SetCameraProfile(WizardCameraProfile.Builtin);
            view.SetPrefabCameraPose(WizardCameraProfile.Builtin);
            view.SetSwordCameraPose(WizardCameraProfile.Builtin);
            var defaults = new CameraFollowPreferences();
            for (int index = 0; index <= 9; index++) view.Follow.Set(index, defaults.Get(index));
            BuildPage();
        });

        void OpenCameraTuning() => Navigate(MenuPage.CameraTuning);

        void GameRules() => OnGameRulesChosen();

        void OpenBlockedPlayersMenu() => Navigate(MenuPage.Friends);

        void OpenAllowlists() => Navigate(MenuPage.Privacy);

        void RequestPhysicsChange(int[] keys, string body) => Confirm(HomeSupport.ChangeTechnicalSetting, body, () =>
        {
            foreach (int key in keys) PhysicsLab.SetToggle(key, PhysicsLab.Get(key) == 0);
            BuildPage();
        });

        void OpenSoundSlot(string id)
        {
            soundSlot = id;
            Navigate(MenuPage.SoundSlot);
        }

        void OpenGrimoireEntry(RankedSovereign sovereign)
        {
            grimoireSelected = sovereign;
            Navigate(MenuPage.GrimoireEntry);
        }

        void RulesetPicked(ControlScheme scheme) => PickRuleset(scheme);

        void ApplyRuleset(ControlScheme scheme)
        {
            localScheme = scheme;
            Ruleset.Select(scheme);
            rulesetAppliesNow = !HasSession;
            BuildPage();
        }

        void RestoreSettings(SettingsSnapshot entry) => Confirm("Restore settings", SettingsHistory.Label(entry), () =>
        {
            string outcome = SettingsHistory.Restore(world, entry);
            settingsHistoryNotice = char.ToUpperInvariant(outcome[0]) + outcome.Substring(1) + ".";
            BuildPage();
        });

        // ---------------------------------------------------------------- online and party

        void ConfirmPartyInvite(PartyService.Friend friend) => Confirm("Invite to party", "Invite " + friend.name + " to your party?", () => InviteFriend(friend));

        async void InviteFriend(PartyService.Friend friend)
        {
            var party = PartyService.Instance;
            if (party == null) return;
            string error = await party.InviteFriend(friend);
            if (this == null || !IsOpen) return;
            if (error != null) ShowError(error);
            BuildPage();
        }

        async void RemoveFriend(PartyService.Friend friend)
        {
            var party = PartyService.Instance;
            if (party == null) return;
            string error = await party.RemoveFriend(friend);
            if (this == null || !IsOpen) return;
            if (error != null) ShowError(error);
            BuildPage();
        }

        void OpenDuelSetup(PartyService.Friend friend)
        {
            CloseDialog();
            Navigate(MenuPage.DuelSetup);
        }

        void AcceptPartyInvite()
        {
            CloseDialog();
            PartyService.Instance?.AcceptInvite();
            partyInviteDialog = false;
        }

        IEnumerator DeclinePartyInvite(PartyService party)
        {
            CloseDialog();
            partyInviteDialog = false;
            party.DeclineInvite();
            yield return null;
            if (this != null && IsOpen) BuildPage();
        }

        IEnumerator LeavePartyRotationRoutine()
        {
            PartyService.Instance?.EndRotation();
            yield return null;
            if (this != null && IsOpen) BuildPage();
        }

        void ReturnFromAway()
        {
            PartyService.Instance?.SetAway(false);
            RejoinParty();
        }

        // Leaves matchmaking and the party together.
        void Discard()
        {
            var party = PartyService.Instance;
            party?.CancelMatchmaking();
            party?.LeaveParty();
            ShowRoot(MenuPage.Home);
        }

        string WatchPlayerName(int seat) => OnlineRoom.Instance != null ? OnlineRoom.Instance.PlayerName(seat) : "";

        /// <summary>The host moves a player from the field to the stands, after asking.</summary>
        void ConfirmCasualSpectator(string account, string name) => Confirm("Move " + name + " to spectators", name + " leaves the field and watches the rest of this game from the stands.", () =>
        {
            var room = OnlineRoom.Instance;
            if (room != null && room.CanMakeCasualSpectator(account)) room.MakeCasualSpectator(account);
        });

        // ---------------------------------------------------------------- wardrobe: collection, shop, casting

        /// <summary>The shared entry of the three wardrobe pages: switching between them does not stack history.</summary>
        void OpenWardrobe(MenuPage page)
        {
            bool inWardrobe = IsOpen && (Page == MenuPage.Collection || Page == MenuPage.Oddments || Page == MenuPage.Syrinoring);
            if (inWardrobe)
            {
                if (Page == page) { BuildPage(); return; }
                Page = page;
                argument = 0;
                Selection = 0;
                BuildPage();
                sound?.MenuAccept();
                return;
            }
            if (IsOpen) Navigate(page);
            else ShowRoot(page);
        }

        /// <summary>The Collection · Oddments · Syrinoring tab bar, built by each page with its own button factory.</summary>
        void WardrobeTabs(Transform parent, Func<string, string, float, float, float, Action, Button> tab)
        {
            var pages = new[] { (MenuPage.Collection, "Collection"), (MenuPage.Oddments, "Oddments"), (MenuPage.Syrinoring, "Syrinoring") };
            float x = 560f;
            foreach (var (page, label) in pages)
            {
                MenuPage target = page;
                tab("Wardrobe.Tab." + page, label + (Page == page ? MenuArt.MarkerOn : MenuArt.MarkerOff), x, WardrobeTabsY, WardrobeTabsX, () =>
                {
                    if (Page != target) OpenWardrobe(target);
                });
                x += WardrobeTabsX + 12f;
            }
        }

        // An action of the details pane: placed in it and focused with its actions (collectionActions).
        Button CollectionPageButton(string title, string description, float x, float width, Action action, bool primary, bool mutation, float y, float height)
        {
            var button = Button(Rect(title, collectionDetails.transform, x, y, width, height), title, action, 20);
            var color = primary ? Teal : Color.clear;
            button.image.color = color;
            button.GetComponentInChildren<Text>().color = primary ? MenuArt.Surface : Paper;
            collectionButtonColors[button] = color;
            if (mutation) collectionMutations.Add(button);
            collectionActions.Add(button);
            if (!string.IsNullOrEmpty(description) && collectionHints != null)
            {
                var hint = button.gameObject.AddComponent<ReplayButtonHint>();
                hint.Hint = description;
                hint.Show = message => collectionHints.text = message;
            }
            return button;
        }

        void ChangeCollectionPage(int step)
        {
            collectionPage = Mathf.Max(0, collectionPage + step);
            RebuildCollection(true);
        }

        void OpenCollectionPage(Button button) => RefreshCollectionHints();

        void RefreshCollectionHints()
        {
            if (collectionHints == null) return;
            collectionHints.text = gamepadHints ? "D-Pad Move  •  A Choose  •  B Back" : "Arrows Move  •  Enter Choose  •  Esc Back";
        }

        void ShowCollectionItem(Oddment item)
        {
            collectionSelected = item?.id;
            BuildCollectionDetails(item);
        }

        async Task OperateCollection(string name, Func<Task<string>> operation)
        {
            if (collectionWorking) return;
            collectionWorking = true;
            collectionNotice = "";
            try
            {
                string error = await operation();
                collectionNotice = string.IsNullOrEmpty(error) ? "" : error;
            }
            catch (Exception error)
            {
                Debug.LogWarning(name + ": " + error.Message);
                collectionNotice = error.Message;
            }
            finally
            {
                collectionWorking = false;
                if (this != null && IsOpen && Page == MenuPage.Collection) RebuildCollection(true);
            }
        }

        // The local library keeps its oddments beside the save, in the player's data folder.
        void OpenOddmentsFolder()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            Application.OpenURL(new Uri(Application.persistentDataPath + Path.DirectorySeparatorChar).AbsoluteUri);
        }

        void ChooseShopTab(int tab)
        {
            shopTab = tab;
            shopSelection = 0;
            RebuildOddments(true);
        }

        void OpenShopCard(int index)
        {
            shopSelection = index;
            SelectShopItem(index);
            InspectShopSelection();
        }

        void MoveShopFocus(Button button) => ScrollShopToFocus(button);

        void ScrollShopToFocus(Button button)
        {
            if (button == null || shopCards == null || !shopCardIndices.TryGetValue(button, out int index)) return;
            shopSelection = index;
        }

        void LoadShop() => RunShopOperation(PlayFabShopInventory.Instance.RefreshAsync);

        void BuildShop(int tab)
        {
            shopTab = tab;
            BuildOddments();
        }

        void BeginShopOperation()
        {
            shopOperationWorking = true;
            if (IsOpen && Page == MenuPage.Oddments) BuildOddments();
        }

        void EndShopOperation()
        {
            shopOperationWorking = false;
            if (this != null && IsOpen && Page == MenuPage.Oddments) BuildOddments();
        }

        void EquipShopItem(Oddment item, bool equip) => RunShopOperation(() => OddmentStore.Current.EquipAsync(item.id, equip));

        void ShowShopMessage(string title, string body) => ConfirmDialog(title, body, () => { }, "OK");

        void StartStoreTransaction() => BeginWallet(null);

        void DeferGoldTransaction(Oddment item) => walletReturnItem = item;

        /// <summary>The items a shop tab shows now: everything released for tab 0, outfits for 1, one equipment slot for 3–10.</summary>
        Oddment[] ShopShelfItems(int tab, DateTimeOffset now)
        {
            var store = OddmentStore.Current;
            return store.Items.Where(item => Released(item, now) && (tab == 0 || tab == 1 && item.costume
                || tab >= 3 && tab <= 10 && item.slot == CollectionSlots[tab - 3])).ToArray();
        }

        static bool Released(Oddment item, DateTimeOffset now) =>
            string.IsNullOrEmpty(item.shopReleasedAt) || DateTimeOffset.TryParse(item.shopReleasedAt, out var at) && at <= now;

        void ReceiveOdd(string id) => CastingOperation(() => Syrinoring.Instance.UseExisting(id));

        // false keeps the placement as it is now; true opens the fit adjustments first.
        void SetCastingPlacement(bool adjust)
        {
            castingFit = adjust;
            if (adjust) BuildSyrinoring();
            else CastingOperation(() => Syrinoring.Instance.Place(castingPlacement));
        }

        void StartCastingReveal() => BeginCastingReveal();

        void StopCastingOffering()
        {
            castingHall?.FinishOffering();
            castingOfferingControls?.SetActive(false);
        }

        void Save() => Syrinoring.Instance.Persist();

        void ToggleVirtualKeyboard(bool open)
        {
            if (castingInput == null) return;
            if (open) { castingInput.Select(); castingInput.ActivateInputField(); }
            else castingInput.DeactivateInputField();
        }

        // ---------------------------------------------------------------- trials and leaderboards

        void BuildTrialLeaderboard(ref string title, ref string sub)
        {
            title = DisciplineTitles[Mathf.Clamp(trialBoardId / 3, 0, DisciplineTitles.Length - 1)] + " · " + TrialChamber.Tiers[trialBoardId % 3];
            sub = trialBoardLoading ? "Loading the board…" : trialBoardError ?? "";
            if (trialBoard == null)
            {
                if (!trialBoardLoading) Add("Retry", "Load the board again", LoadTrialLeaderboard);
                return;
            }
            int rank = 1;
            foreach (var entry in trialBoard.top)
            {
                Info(rank + ". " + entry.name, "", world.Trials.FormatScore(trialBoardId, entry.score));
                rank++;
            }
            if (trialBoard.top.Length == 0) Info("No runs yet", "Be the first on this board.", "");
        }

        // ---------------------------------------------------------------- replays

        void ChoiceList<T>(string name, string about, T[] options, Func<T> get, Action<ReplayFilter, T> set, Func<T, string> label) =>
            FilterChoice(ReplayEntries(out _), name, about, options, get, set, label);

        static string WithCount(string text, int count) => text + " (" + count + ")";

        /// <summary>Plays the match just recorded in the replay player.</summary>
        void StartMatchReplay(MatchReplayData replay)
        {
            if (replay == null) return;
            selectedReplay = replay;
            if (IsOpen) Navigate(MenuPage.MatchReplay);
            else ShowRoot(MenuPage.MatchReplay);
        }

        void OpenReplayLibrary(MatchReplayData replay)
        {
            replayLibraryPage = 0;
            if (IsOpen) Navigate(MenuPage.ReplayLibrary);
            else ShowRoot(MenuPage.ReplayLibrary);
        }

        void UpdateReplayControls()
        {
            if (matchViewer == null || selectedReplay == null) return;
            matchTimeline?.SetValueWithoutNotify(matchViewer.Position);
            if (replayTime != null) replayTime.text = TimeLabel(matchViewer.Position) + " / " + TimeLabel(selectedReplay.Duration);
            if (replayPlayIcon != null)
            {
                replayPlayIcon.symbol = matchViewer.Playing ? ReplayTransportIcon.Symbol.Pause : ReplayTransportIcon.Symbol.Play;
                replayPlayIcon.SetVerticesDirty();
            }
            bool exporting = matchViewer.Exporting;
            if (replaySave != null) replaySave.gameObject.SetActive(!exporting);
            if (replayCancel != null) replayCancel.gameObject.SetActive(exporting);
            if (replayProgress != null) replayProgress.gameObject.SetActive(exporting);
            if (exporting && replayProgressFill != null)
            {
                replayProgressFill.anchorMax = new Vector2(matchViewer.ExportProgress, 1f);
                replayProgressLabel.text = matchViewer.ExportLabel;
                replayProgressPercent.text = Mathf.FloorToInt(matchViewer.ExportProgress * 100f) + "%";
            }
            UpdateReplayClip();
        }

        void UpdateReplayClip()
        {
            if (replayClipRange == null) return;
            replayClipRange.text = replayWholeMatch ? "Whole match · " + TimeLabel(selectedReplay.Duration)
                : TimeLabel(clipIn) + " – " + TimeLabel(clipOut) + " · " + TimeLabel(clipOut - clipIn);
            if (replayClipStart != null) replayClipStart.gameObject.SetActive(!replayWholeMatch);
            if (replayClipEnd != null) replayClipEnd.gameObject.SetActive(!replayWholeMatch);
        }

        void ShowReplayRecording() => ConfirmDialog("Recording", selectedReplay.frames.Any(f => f.hasVisuals)
            ? "This replay keeps every frame with its terrain snapshots."
            : "This replay keeps positions and events; live terrain snapshots were not recorded.", () => { }, "OK");

        void ShowReplayFormatMenu(Button button)
        {
            replayExportFps = replayExportFps == 60 ? 30 : 60;
            button.GetComponentInChildren<Text>().text = replayExportFps + " fps";
            UpdateReplayControls();
        }

        void ShowReplayResolutionMenu(Button button)
        {
            replayExportQuality = (replayExportQuality + 1) % ExportResolutionNames.Length;
            button.GetComponentInChildren<Text>().text = ExportResolutionNames[replayExportQuality];
            UpdateReplayControls();
        }

        void ShowReplayRateMenu(Button button)
        {
            replayExportFps = replayExportFps == 60 ? 30 : 60;
            button.GetComponentInChildren<Text>().text = replayExportFps == 60 ? "High" : "Standard";
            UpdateReplayControls();
        }

        /// <summary>A dark strip behind a group of replay controls.</summary>
        void AddReplayTray(string name, float x, float y, float width, float height)
        {
            var tray = Rect(name, collectorPanel, x, y, width, height);
            MenuArt.Panel(tray, ReplayPanelColor, false).raycastTarget = false;
        }

        Button TransportButton(string name, string label, float x, ReplayTransportIcon.Symbol symbol, Action action, bool primary)
        {
            var button = CollectorButton(name, "", x, 812f, 72f, action, primary);
            var icon = Rect(label, button.transform, 24f, 11f, 24f, 24f).gameObject.AddComponent<ReplayTransportIcon>();
            icon.symbol = symbol;
            icon.color = primary ? MenuArt.Surface : ReplayCream;
            icon.raycastTarget = false;
            return button;
        }

        void Camera(string name, string text, float y, ReplayCameraMode mode)
        {
            var button = CollectorButton(name, text, 28f, y, 424f, () =>
            {
                matchViewer.SetCamera(mode);
                UpdateReplayControls();
            });
            replayCameraChoices.Add((button, text, mode));
        }

        void MotionWizard() => Navigate(MenuPage.ConnectionLine);

        // ---------------------------------------------------------------- career

        /// <summary>A career row: its value on the right, its card in the detail pane while focused.</summary>
        void Hero(string title, string value, Action<RectTransform> card)
        {
            int index = rows.Count;
            while (careerCards.Count < index) careerCards.Add(null);
            careerCards.Add(card);
            AddRow(new Row { title = title, value = () => value, action = () => ShowCareerCard(index) });
        }

        // ---------------------------------------------------------------- release and update

        void RefreshReleaseMenu()
        {
            if (!IsOpen || DialogOpen) return;
            if (Page == MenuPage.Home || Page == MenuPage.Settings) BuildPage();
        }

        /// <summary>A prepared build is installed beside the game: say where, or put it off.</summary>
        void ShowUpdateReady()
        {
            var build = preparedUpdate.Available;
            if (build == null)
            {
                if (privateUpdate.Available != null) ShowPrivateBuild();
                else { releaseUpdate.Notified(); ShowReleaseNotes(releaseUpdate.Available); }
                return;
            }
            var box = BeginDialog("Update ready", "Torrinex " + build.version + " is prepared in " + PreparedPcUpdate.Folder + ". Close the game and start it from there.", CloseDialog, 900f, 360f);
            DialogButton(box, caa.eei.xO(), "Open folder", 32f, 262f, 410f, () =>
            {
                preparedUpdate.Notified();
                Application.OpenURL(new Uri(PreparedPcUpdate.Folder + "/").AbsoluteUri);
            }, true, true);
            DialogButton(box, "Later", "Later", 458f, 262f, 410f, () => { preparedUpdate.Dismiss(); CloseDialog(); RefreshReleaseMenu(); });
            dialogFocus.First();
        }

        void ShowUpdateFailure(string error) => ConfirmDialog("Update failed", string.IsNullOrEmpty(error) ? "The update could not be installed." : error, () => { }, "OK");

        /// <summary>The update dialog: progress while the updater works; CancelUpdate watches it and closes or reports.</summary>
        void ShowUpdateProgress(GameUpdater updater)
        {
            var box = BeginDialog("Updating Torrinex", "The new version downloads, is verified, then replaces this one.", () => CancelUpdate(updater), 840f, 340f);
            var status = Label(box, "", 32f, 150f, 776f, 30f, 18, Muted);
            var track = Rect("Update progress", box, 32f, 194f, 776f, 8f);
            track.gameObject.AddComponent<Image>().color = MenuArt.Line;
            var fill = Rect("Update fill", track, 0f, 0f, 0f, 8f);
            fill.gameObject.AddComponent<Image>().color = Gold;
            var cancel = DialogButton(box, "Cancel update", "Cancel", 32f, 230f, 776f, () => CancelUpdate(updater));
            StartCoroutine(CancelUpdate(dialogSurface, updater, status, fill, cancel));
        }

        void ShowPublicReturn() => OpenRelease(releaseUpdate.Latest, false);

        // ---------------------------------------------------------------- gifts and notices

        void CreateIfPlayable(Action create)
        {
            if (RequireAccount() || HasSession || OnlineRoom.Active) return;
            create?.Invoke();
        }

        void ShareCupReferral()
        {
            GUIUtility.systemCopyBuffer = CupReferral.InviteLink(PlayFabAccount.Instance.PublicName);
            ShowStatus("Link copied.");
        }
    
        // ---------------------------------------------------------------- more actions named by the pages

        const string Value = "0.00";

        // The casting hall's review mode for admins: the hall shows even while Syrinoring is closed to players.
        bool HallReview => PlayerAccess.IsAdmin && Syrinoring.Instance.Save.jobs.Any();

        // The wallet dialog is loading: the same waiting state as any working dialog.
        bool DialogLoading { get => dialogWorking; set => dialogWorking = value; }

        bool Interactable => IsOpen && !DialogOpen;

        // A confirmation dialog is up.
        bool Confirmation => DialogOpen;

        Color SkinWarning => NegativeString;

        void Select(Button opener)
        {
            CloseDialog();
            var focus = Page == MenuPage.Oddments ? shopFocus : collectorFocus;
            if (opener != null) focus?.Focus(opener);
        }

        async Task EnsureShopProfileAsync(int accountRevision)
        {
            if (OddmentStore.Current is PlayFabShopInventory inventory && !inventory.HasData && !inventory.Busy
                && PlayFabAccount.Instance.Revision == accountRevision)
                await inventory.RefreshAsync();
        }

        // Orders live only with the account that placed them: another account starts with none.
        void TryRestoreWalletOrder(PlayFabAccount account, int accountRevision)
        {
            if (walletAccountRevision == accountRevision && !string.IsNullOrEmpty(walletOrderId)) return;
            walletOrderId = null;
            walletCheckoutUrl = null;
            walletRequestKey = null;
            walletPaymentConfirmed = false;
            walletAccountRevision = account.SignedIn ? accountRevision : -1;
        }

        void Buy(Oddment item) => ConfirmShopPurchase(item);

        void Equip(Oddment item) => EquipShopItem(item, true);

        void EditOutfit(Oddment item) => ShowShopItem(item);

        void BeginMenu(MenuPage page)
        {
            if (IsOpen && Page == page) BuildPage();
            else ShowRoot(page);
        }

        /// <summary>The wizard's worn look: preview shelves built for another look are rebuilt.</summary>
        string WardrobeLookSignature()
        {
            var store = OddmentStore.Current;
            string equipped = store?.Profile?.equipped == null ? "" : string.Join(",", store.Profile.equipped.OrderBy(id => id, StringComparer.Ordinal));
            return equipped + "|" + WizardSkin.Saved;
        }

        void ShopStill(RawImage image, Oddment item, int slot, float width) => shopPreviews?.Add(item.id, item, null);

        void ShowCollectorskins(Syrinoring source)
        {
            wardrobeEntry = "Collection";
            collectionTab = 3;
            OpenCollection();
        }

        void SaveSkin()
        {
            WizardSkin.Save(skinDraft);
            skinSaveResult = WizardSkin.Saved.Equals(skinDraft) ? SkinSaveResult.Saved : SkinSaveResult.Failed;
            skinEdited = false;
            collectionPreview?.Wardrobe?.SetSkin(skinDraft);
            if (IsOpen && Page == MenuPage.Collection) RebuildCollection(true);
        }

        void PeekMorePlayers() => Navigate(MenuPage.Friends);

        void SetPartyWager(bool wagered)
        {
            PartyService.Instance?.SetWagered(wagered);
            BuildPage();
        }

        void PartyWagerChoice(PartyService party)
        {
            party.StartPartyMatch(PartyPreset.TogetherVsBots, false);
            BuildPage();
        }

        void RepeatPartySetup(PartyService party)
        {
            party.StartPartyMatch(party.LastPreset, false);
            BuildPage();
        }

        // The waiting court's framework row: opens the room's rules.
        void Result() => Navigate(MenuPage.PartyRules);

        // Leaving the post-match lobby with the party: back to the room the party waits in.
        void Return() => ShowRoot(MenuPage.Room);

        async Task RunPartyChatOperation(Func<Task<string>> operation)
        {
            if (dialogWorking) return;
            dialogWorking = true;
            partyChatValidation = "";
            try { partyChatValidation = await operation() ?? ""; }
            catch (Exception error) { partyChatValidation = error.Message; }
            finally
            {
                dialogWorking = false;
                if (this != null && DialogOpen) UpdatePartyChat();
            }
        }

        void OpenRotationFieldMenu()
        {
            var party = PartyService.Instance;
            if (party == null) return;
            var box = BeginDialog(LimitFourLocalization.RotationCourt(), "", () => BuildRotationSurface(party), 700f, 420f);
            float y = 150f;
            foreach (ArenaField field in new[] { ArenaField.Forest, ArenaField.Kingdom })
            {
                ArenaField chosen = field;
                DialogButton(box, "Court " + field, ArenaFields.Name(field), 32f, y, 636f, () =>
                {
                    CloseDialog();
                    party.SetRotationMap((int)chosen);
                    BuildRotationSurface(party);
                });
                y += 62f;
            }
            dialogFocus.First();
        }

        void OpenRotationRulesMenu() => Navigate(MenuPage.PartyRules);

        void MoveRotationToTeam(int team)
        {
            var party = PartyService.Instance;
            if (party == null || rotationSelected == null) return;
            if (party.RotationCanEdit) party.Rotation.MoveToTeam(rotationSelected, team);
            rotationSelected = null;
            BuildRotationSurface(party);
        }

        void MoveRotationPlayer(string id)
        {
            var party = PartyService.Instance;
            if (party == null) return;
            if (OnlineRoom.Active && OnlineRoom.Instance.CanMakeCasualSpectator(id)) OnlineRoom.Instance.MakeCasualSpectator(id);
            rotationSelected = null;
            BuildRotationSurface(party);
        }

        IEnumerator RefreshWhenCooled()
        {
            while (Time.unscaledTime < nextOverviewPoll) yield return null;
            if (this != null && IsOpen && Page == MenuPage.PlayerOverview) RefreshPlayerOverview();
        }

        void RedrawNeighbors()
        {
            if (!IsOpen) return;
            for (int i = 0; i < rows.Count; i++) RefreshRow(i);
            UpdateDetail();
        }

        void OpenChangeQueue(string slot)
        {
            soundSlot = slot;
            Navigate(MenuPage.SoundSlot);
        }

        // The Chosen-field row: steps through the fields the session allows.
        void ChangeField(int direction, bool team, Row row)
        {
            ArenaField[] fields = team ? new[] { ArenaField.Forest } : new[] { ArenaField.Forest, ArenaField.Kingdom };
            int index = Array.IndexOf(fields, GameSession.SessionField);
            GameSession.SessionField = fields[((index < 0 ? 0 : index) + (direction < 0 ? -1 : 1) + fields.Length) % fields.Length];
            if (row != null)
            {
                row.description = FieldDescription(GameSession.SessionField);
                UpdateDetail();
            }
        }

        void ConfigureCollectionPreview(OddmentPreview preview, int stageIndex, Oddment item, Oddment[] look, WizardAppearance appearance)
        {
            // The card's picture is 208×128; a set shows its pieces together.
            if (preview == null) return;
            preview.Build(item, appearance, stageIndex, false, cardAspect: 208f / 128f, presetLook: look);
        }
    
        // ---------------------------------------------------------------- overloads the callers use

        /// <summary>A button's label text.</summary>
        static string Label(Button button) => button.GetComponentInChildren<Text>()?.text ?? "";

        /// <summary>Casting-sheet text placed anywhere on the sheet.</summary>
        void CastText(string text, float x, float y, float width, float height, int size, bool bold)
        {
            Label(castingSheet, text, x, y, width, height, size, bold ? HallInk : Muted, bold, TextAnchor.UpperLeft).supportRichText = false;
        }

        /// <summary>Shows one controller's button icons in the replay prompts, then returns to the replay.</summary>
        void ShowReplayControllerIcons(int device, bool wasPlaying)
        {
            InputPresentation.Override = device;
            CloseDialog();
            if (matchViewer != null) matchViewer.Playing = wasPlaying;
            UpdateReplayControls();
            if (replayControllerIcons != null) collectorFocus.Focus(replayControllerIcons);
        }

        /// <summary>A release's notes, page by page, with install and later.</summary>
        void ShowReleaseNotes(PublishedGameRelease release)
        {
            if (release == null) return;
            var box = BeginDialog((release.privateBuild ? "Private build " : "Torrinex ") + (string.IsNullOrEmpty(release.label) ? release.version : release.label),
                release.published_at ?? "", CloseDialog, 1080f, 680f);
            var pages = new List<string>();
            string notes = string.IsNullOrEmpty(release.notes) ? "No notes for this release." : release.notes;
            for (int start = 0; start < notes.Length; start += 900) pages.Add(notes.Substring(start, Mathf.Min(900, notes.Length - start)));
            int page = 0;
            var text = Label(box, "", 32f, 150f, 1016f, 380f, 18, Paper, false, TextAnchor.UpperLeft);
            var pageLabel = Label(box, "", 32f, 540f, 300f, 30f, 15, Muted);
            Button previous = null, next = null;
            previous = DialogButton(box, "Release notes previous", "‹", 700f, 534f, 80f, () => page = PreviousReleaseNotesPage(page, text, pages, pageLabel, previous, next));
            next = DialogButton(box, "Release notes next", "›", 792f, 534f, 80f, () => page = NextReleaseNotesPage(page, text, pages, pageLabel, previous, next));
            ShowReleaseNotesPage(text, pages, page, pageLabel, previous, next);
            bool integrated = GameUpdater.Instance != null && (release.privateBuild || release.verified);
            DialogButton(box, caa.eei.xO(), integrated ? "Install now" : "Open downloads", 32f, 596f, 500f, () => { CloseDialog(); BeginRelease(release, integrated); }, true, true);
            DialogButton(box, "Later", "Later", 548f, 596f, 500f, () => DismissRelease(release));
            dialogFocus.First();
        }
    
        /// <summary>Starts a cast: paid, a local test from an earlier job, or an admin's cast without payment.</summary>
        Task CreateCast(SyrinorCommitIntent intent, SyrinorJob source)
        {
            var hall = Syrinoring.Instance;
            if (intent == SyrinorCommitIntent.LocalTest) return hall.StartTest(source?.id);
            if (intent == SyrinorCommitIntent.AdminOverride) return hall.StartWithoutPayment(SyrinorCloud.Profile.quote?.version);
            return hall.Start();
        }

        void RefreshStore() => RunShopOperation(PlayFabShopInventory.Instance.RefreshAsync);

        /// <summary>While Home sits idle, renders the shop's and the collection's previews ahead of a visit.</summary>
        void TickWardrobePrefetch()
        {
            if (AnyInput()) prefetchQuietSince = Time.unscaledTime;
            if (!IsOpen || HasSession || Page != MenuPage.Home || DialogOpen || surface == null) return;
            if (Time.unscaledTime - prefetchQuietSince < 1f) return;
            var store = OddmentStore.Current;
            if (store == null || store.Busy || !string.IsNullOrEmpty(store.Error)) return;
            string look = WardrobeLookSignature();
            if (prefetchedFor != look)
            {
                prefetchedFor = look;
                shopPreviews = PrefetchShelf(shopPreviews, 0.9392857f, ShopShelfItems(0, DateTimeOffset.UtcNow).Take(8), false);
            }
            else if (prefetchedCollectionFor != look)
            {
                prefetchedCollectionFor = look;
                collectionPreviews = PrefetchShelf(collectionPreviews, 1.0566038f, store.Items.Where(item => store.Owns(item.id)).Take(6), true);
            }
        }
    
        /// <summary>Closes a post-match dialog and puts the focus back on the control that opened it.</summary>
        void Back(Button returnTo)
        {
            CloseDialog();
            if (returnTo != null) collectorFocus?.Focus(returnTo);
        }
    
        // A typed name lands in the field before the page is rebuilt around it.
        const float TextEntryRefreshDelay = .25f;

        IEnumerator After(float seconds, Action action)
        {
            yield return new WaitForSecondsRealtime(seconds);
            if (this != null) action();
        }

        void SelectionChanged()
        {
            UpdateDetail();
            UpdateFooter();
        }

        // The daily court's trial, opened from the profile.
        void OpenTrial(int trial) => Launch(trial);

        void FinishReport(string status) => SetPostNotice(status);
    }
}
