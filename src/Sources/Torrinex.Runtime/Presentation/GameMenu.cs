/*
 * Runs the in-game menu. Navigate pushes the current page, argument, selection and selected row
 * title onto history and rebuilds the page; Back first runs a chain of page-specific exits and
 * only then pops that history. Update drives the menu each frame: background ticks first, then
 * gates for account, results and pause, then a chain of page handlers that can each end the frame,
 * and finally generic row and footer navigation. Opening and closing the menu saves and restores
 * the player camera. LateUpdate moves that camera while it is saved. Pages build their rows
 * through Section, AddRow, Add, Choice and Range, which fill the shared rows list that Focus,
 * Activate and RevealSelection index by Selection.
 */
using PostHog;
using PostHog.Json;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using L = Torrinex.Wording.L;
using System.Buffers;
using UnityEngine.InputSystem;
using System;
using System.Linq;
using Newtonsoft.Json;
using PlayFab;
using PlayFab.ClientModels;
using PlayFab.Json;
using Unity.InferenceEngine;

namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        /// <summary>
        /// Gives the localized label for reaching child from parent, or null when the pair is not
        /// listed. Three Home children (Collection, Syrinoring, Oddments) share the single
        /// wardrobeEntry label. The FreePlay, Trials and TrialRanks arm returns null, the same as
        /// the default arm.
        /// </summary>
        private static string EntryTitle(MenuPage parent, MenuPage child) => parent switch
        {
            MenuPage.Home => child switch
            {
                MenuPage.Play => L.MenuPlay(),
                MenuPage.Training => L.MenuTraining(),
                MenuPage.Profile => L.MenuProfile(),
                MenuPage.Settings => L.MenuSettings(),
                MenuPage.Collection or MenuPage.Syrinoring or MenuPage.Oddments => wardrobeEntry,
                _ => null
            },
            MenuPage.Play => child switch
            {
                MenuPage.Online => L.MenuOnline(),
                MenuPage.DuelSetup => L.MenuDuel(),
                MenuPage.Watch => L.MenuWatch(),
                _ => null
            },
            MenuPage.Training => child switch
            {
                MenuPage.FreePlay => L.MenuFreePlay(),
                MenuPage.Trials => L.MenuTrials(),
                MenuPage.TrainingLessons => L.Lessons(),
                MenuPage.Guide => L.MenuGuide(),
                _ => null
            },
            MenuPage.Settings => child switch
            {
                MenuPage.Account => L.MenuAccount(),
                MenuPage.Admin => L.MenuAdmin(),
                _ => null
            },
            MenuPage.Admin => child switch
            {
                MenuPage.PlayerOverview => L.AdminPlayerOverview(),
                MenuPage.CameraTuning => L.AdminCameraTuning(),
                MenuPage.ConfigurationRelease => L.AdminConfigurationRelease(),
                MenuPage.SettingsHistory => L.AdminSettingsHistory(),
                MenuPage.GameRules => L.SettingRules(),
                MenuPage.AdminUtilities => L.AdminUtilities(),
                _ => null
            },
            MenuPage.FreePlay or MenuPage.Trials or MenuPage.TrialRanks => null,
            _ => null
        };

        /// <summary>
        /// Gates run in a fixed order: graphics guard, account gate, tutorial gate, shop try-on.
        /// Only a page that passes all of them reaches the history push, so a blocked request
        /// leaves history and Selection unchanged.
        /// </summary>
        public void Navigate(MenuPage page, int arg = 0)
        {
            // Skipped when re-opening the current page or while the account gate is active, which
            // is handled just below. The callback passed to GuardGraphics repeats this same call
            // with the same page and argument.
            if (page != Page && !AccountRequired && GuardGraphics(() => Navigate(page, arg)))
            {
                return;
            }
            // While an account is required, only pages accepted by IsAccountPage can be opened;
            // any other request goes to RequireAccount.
            if (AccountRequired && !IsAccountPage(page))
            {
                RequireAccount();
                return;
            }
            // While the tutorial is required, pages that OpenWhileRequired rejects are refused.
            // The Welcome root is shown only when no session is running; during a session the
            // request is simply dropped.
            if (TutorialGate.Required && !OpenWhileRequired(page))
            {
                if (!HasSession)
                {
                    ShowRoot(MenuPage.Welcome);
                }
                return;
            }
            if (ShopTryOnActive)
            {
                ShowRoot(MenuPage.ShopTryOnPause);
                return;
            }
            // The selected row title is stored with the index, so Back can refocus the same row by
            // name even if the rebuilt page orders its rows differently.
            history.Push(new Location { page = Page, argument = argument, selection = Selection, selectedTitle = SelectedTitle });
            Page = page;
            argument = arg;
            // The new page always opens with its first row selected, before BuildPage lays out the
            // rows.
            Selection = 0;
            BuildPage();
            sound?.MenuAccept();
        }

        /// <summary>
        /// Checks run in priority order and the first match wins. Open dialogs, casting, the
        /// graphics and skin guards, the account gate and results or room pages all take over Back
        /// before the history stack is used.
        /// </summary>
        public void Back()
        {
            if (!IsOpen)
            {
                return;
            }
            // Back is ignored while a sign-in is resolving.
            if (PlayFabAccount.Instance.ResolvingSignIn)
            {
                return;
            }
            if (DialogOpen)
            {
                BackDialog();
                return;
            }
            if (Page == MenuPage.Syrinoring && !castingDepartureApproved)
            {
                CastingBack();
                return;
            }
            if (GuardGraphics(Back))
            {
                return;
            }
            if (Page == MenuPage.Collection && GuardSkin(Back))
            {
                return;
            }
            if (AccountRequired)
            {
                if (Page != MenuPage.Account)
                {
                    ShowRoot(MenuPage.Account);
                }
                return;
            }
            // On DuelResults, Back leaves the room only after the post-match lobby is closed;
            // otherwise the press does nothing.
            if (Page == MenuPage.DuelResults)
            {
                if (OnlineRoom.Instance != null && OnlineRoom.Instance.PostLobbyClosed)
                {
                    OnlineRoom.Instance.LeaveRoom();
                }
                return;
            }
            if (Page == MenuPage.WatchResult)
            {
                LeaveRoomByChoice();
                return;
            }
            // Journey and Welcome can't be left with Back; only the back sound plays.
            if (Page == MenuPage.Journey)
            {
                sound?.MenuBack();
                return;
            }
            if (Page == MenuPage.Welcome)
            {
                sound?.MenuBack();
                return;
            }
            // In a party room that is still waiting, Back goes to Home without leaving the room.
            // Any other Room state cancels the search and stays on the page.
            if (Page == MenuPage.Room && WaitingPartyRoom)
            {
                sound?.MenuBack();
                ShowRoot(MenuPage.Home);
                return;
            }
            if (Page == MenuPage.Room)
            {
                OnlineRoom.Instance?.CancelSearch();
                return;
            }
            if (Page == MenuPage.Results)
            {
                // On the trial results page, Back is passed to the presentation as Act(2) instead
                // of changing pages.
                world.Trials.Presentation.Act(2);
                return;
            }
            sound?.MenuBack();
            if (history.Count > 0)
            {
                // Restores the saved page, argument and selection index, then rebuilds. If the
                // saved title still matches a row, focus moves to that row. Otherwise the restored
                // index is kept as is.
                Location prior = history.Pop();
                Page = prior.page;
                argument = prior.argument;
                Selection = prior.selection;
                BuildPage();
                if (!string.IsNullOrEmpty(prior.selectedTitle))
                {
                    int index = rows.FindIndex(row => row.title == prior.selectedTitle);
                    if (index >= 0)
                    {
                        Focus(index, true);
                        return;
                    }
                }
            }
            else
            {
                // With no history left, these fallbacks run in order. A waiting party room returns
                // to the Room page, any session closes the menu, Home during a running match goes
                // back to the match, and any other page resets to Home.
                if (HasSession && WaitingPartyRoom)
                {
                    ShowRoot(MenuPage.Room);
                    return;
                }
                if (HasSession)
                {
                    Close();
                    return;
                }
                if (Page == MenuPage.Home && MatchRunning)
                {
                    ReturnToMatch();
                    return;
                }
                if (Page != MenuPage.Home)
                {
                    ShowRoot(MenuPage.Home);
                }
            }
        }

        /// <summary>
        /// True only for a non-hangout party room in the Waiting phase. In that case MatchRunning
        /// is false, and Back treats Room as a lobby.
        /// </summary>
        private static bool WaitingPartyRoom =>
            OnlineRoom.Active && OnlineRoom.Instance.PartyRoom && !OnlineRoom.Instance.Hangout && OnlineRoom.Instance.Phase == RoomPhase.Waiting;

        /// <summary>
        /// False whenever no party journey exists. With one, Home and Online always qualify. Room
        /// qualifies only while the room's world is not ready yet and the local player is not a
        /// watcher.
        /// </summary>
        private static bool JourneyPage(MenuPage page)
        {
            PartyService party = PartyService.Instance;
            if (party == null || party.CurrentJourney == null)
            {
                return false;
            }
            if (page == MenuPage.Home || page == MenuPage.Online)
            {
                return true;
            }
            return page == MenuPage.Room && OnlineRoom.Active && !OnlineRoom.Instance.WorldReady && !OnlineRoom.Instance.IsWatcher;
        }

        /// <summary>
        /// Closing can be refused by the account gate or the graphics guard; in that case nothing
        /// is torn down. Otherwise the tray and tray chip are destroyed and their references
        /// cleared, the password entry is blanked and the camera is restored. Gameplay input is
        /// then handed back to the player.
        /// </summary>
        public void Close()
        {
            if (RequireAccount())
            {
                return;
            }
            if (GuardGraphics(Close))
            {
                return;
            }
            CloseDialog();
            // The tray is deactivated before Destroy, which only takes effect at the end of the
            // frame. Its focus and key lists are cleared so no stale buttons remain for the next
            // open.
            if (tray != null)
            {
                tray.SetActive(false);
                Destroy(tray);
                tray = null;
                trayFocus = null;
                trayKeys.Clear();
            }
            if (trayChip != null)
            {
                Destroy(trayChip);
                trayChip = null;
                trayChipState = null;
            }
            capturingBinding = null;
            accountPassword = L.Blank();
            careerRefreshed = false;
            IsOpen = false;
            if (surface != null)
            {
                surface.SetActive(false);
            }
            if (replaySurface != null)
            {
                replaySurface.SetActive(false);
            }
            // Cloud settings are notified on every close, so changes made in the menu are picked
            // up once it is shut.
            CloudSettings.NotifyChanged();
            // The camera is restored before physics is unpaused and input is recaptured, so the
            // first gameplay frame already uses the saved view.
            RestoreCamera();
            world.Physics.Open = false;
            world.LocalInput.Capture(true);
            blockedUntil = Time.frameCount + 1;
            // Resets held-direction state so a direction held at close does not repeat when the
            // menu next opens.
            navigation.Reset();
        }

        /// <summary>
        /// Switches the trial chamber back to the duel slot and ends the session. A skipped run
        /// returns to the Training page; a finished run shows TrainingComplete.
        /// </summary>
        public void FinishTraining(bool skipped)
        {
            world.Trials.Choose(TrialChamber.DuelIndex, false);
            HasSession = false;
            ShowRoot(skipped ? MenuPage.Training : MenuPage.TrainingComplete);
        }

        /// <summary>
        /// Activities 0 to 23 must be available for the current control scheme; other values skip
        /// that check. The account gate comes next, and then the tutorial gate, which lets through
        /// only activity 26. Session and ruleset are set just before the launch, so a refused
        /// request changes nothing.
        /// </summary>
        public void Launch(int activity)
        {
            if (activity >= 0 && activity < 24 && !TrialChamber.IsAvailable(localScheme, activity))
            {
                return;
            }
            if (RequireAccount())
            {
                return;
            }
            if (TutorialGate.Required && activity != 26)
            {
                ShowRoot(MenuPage.Welcome);
                return;
            }
            HasSession = true;
            Ruleset.Select(localScheme);
            GameSession.Launch(world, activity, localScheme, SecondPlayerMode.Off);
        }

        /// <summary>
        /// The learned opponent applies only to a bot with duelLearned set. Team size and
        /// solo-versus-team apply only to a bot that is not learned; every other case plays
        /// one-a-side. Example: Bot, not learned, duelTeamSize 3 gives LocalTeamSize 3, and a field
        /// without a bowl is then replaced by Forest.
        /// </summary>
        private void StartDuel()
        {
            if (RequireAccount())
            {
                return;
            }
            HasSession = true;
            Ruleset.Select(localScheme);
            Ruleset.SelectSecondPlayer(duelOpponent);
            SparringOpponents.Select(duelDifficulty);
            if (world.Second != null)
            {
                // Only the second player's WizardBot, if it has one, receives the chosen
                // difficulty.
                world.Second.GetComponent<WizardBot>()?.Configure(duelDifficulty);
            }
            LearnedOpponent.Requested = duelOpponent == SecondPlayerMode.Bot && duelLearned;
            GameSession.LocalSoloVersusTeam = duelOpponent == SecondPlayerMode.Bot && !duelLearned && LocalBotTeams.Solo(duelBotTeams);
            GameSession.LocalTeamSize = duelOpponent == SecondPlayerMode.Bot && !duelLearned ? duelTeamSize : 1;
            if (GameSession.LocalTeamSize > 1 && !ArenaFields.UsesBowl(GameSession.SessionField))
            {
                GameSession.SessionField = ArenaField.Forest;
            }
            // A learned opponent always launches with the Freestyle scheme. Every other duel uses
            // the local scheme.
            GameSession.Launch(world, TrialChamber.DuelIndex, LearnedOpponent.Requested ? ControlScheme.Freestyle : localScheme, duelOpponent);
        }

        /// <summary>
        /// The menu is closed first, and then only the first active mode restarts, in this order:
        /// Onboarding, FirstSteps, trials or free play. With none active, the local wizard, its
        /// ember and every heat target are reset in place.
        /// </summary>
        private void Restart()
        {
            Close();
            if (world.GetComponent<Onboarding>().Active)
            {
                world.GetComponent<Onboarding>().Begin();
                return;
            }
            if (world.GetComponent<FirstSteps>().Active)
            {
                world.GetComponent<FirstSteps>().Begin();
                return;
            }
            if (world.Trials.Active || world.Trials.FreePlay)
            {
                world.Trials.Retry();
                return;
            }
            world.LocalWizard.ResetPosition();
            world.LocalEmber.Recall(false, true);
            foreach (HeatTarget target in world.Targets)
            {
                target.ResetHeat();
            }
        }

        /// <summary>
        /// Does nothing outside a session. With one, it closes the menu and runs the full
        /// ReturnHome teardown.
        /// </summary>
        public void ReturnHomeForMatch()
        {
            if (HasSession)
            {
                Close();
                ReturnHome();
            }
        }

        public void MarkSession()
        {
            HasSession = true;
        }

        internal void ForceHomeForChecks()
        {
            HasSession = false;
            ShowRoot(MenuPage.Home);
        }

        /// <summary>
        /// True for a live, non-watched, non-hangout match. A party room still in the Waiting phase
        /// is not counted as a running match.
        /// </summary>
        public static bool MatchRunning =>
            OnlineRoom.Active && OnlineRoom.Playing && !OnlineRoom.Watching && !OnlineRoom.Instance.Hangout
            && (!OnlineRoom.Instance.PartyRoom || OnlineRoom.Instance.Phase != RoomPhase.Waiting);

        private void ReturnToMatch()
        {
            // HasSession is set before Close, so the closed menu is treated as an in-session pause
            // and Start or Pause can reopen it.
            HasSession = true;
            Close();
        }

        public void ReturnHomeAfterOnboarding()
        {
            Close();
            ReturnHome();
        }

        /// <summary>
        /// Acts 0 to 3 have their own text. Any other count falls to the advanced text, which
        /// depends on whether the advanced part is done.
        /// </summary>
        private static string TutorialRowText() => Onboarding.ActsCompleted switch
        {
            0 => L.TutorialRowAct0(),
            1 => L.TutorialRowAct1(),
            2 => L.TutorialRowAct2(),
            3 => L.TutorialRowAct3(),
            _ => Onboarding.AdvancedDone ? L.TutorialRowAdvancedDone() : L.TutorialRowAdvanced()
        };

        /// <summary>
        /// Zero acts gives a blank badge. Counts 1 to 3 show prefix, count and suffix; for example
        /// 2 gives prefix + "2" + suffix. Four or more shows the advanced badge until AdvancedDone,
        /// then the done badge.
        /// </summary>
        private static string TutorialRowBadge()
        {
            if (Onboarding.ActsCompleted < 4)
            {
                if (Onboarding.ActsCompleted < 1)
                {
                    return L.Blank();
                }
                return L.TutorialBadgePrefix() + Onboarding.ActsCompleted.ToString() + L.TutorialBadgeSuffix();
            }
            if (!Onboarding.AdvancedDone)
            {
                return L.TutorialBadgeAdvanced();
            }
            return L.TutorialBadgeDone();
        }

        /// <summary>
        /// ReturnHome shows the Home root first. Navigate then pushes that page onto history, so
        /// Back from YardComplete lands on Home.
        /// </summary>
        public void ShowYardComplete()
        {
            Close();
            ReturnHome();
            Navigate(MenuPage.YardComplete, 0);
        }

        /// <summary>
        /// Tears down every guided mode and any sparring fallback, and abandons an active
        /// onboarding match. It then resets the trial choice to the duel slot before clearing the
        /// session and showing Home.
        /// </summary>
        private void ReturnHome()
        {
            SparringFallback.End();
            world.GetComponent<FirstSteps>().Exit();
            world.GetComponent<Onboarding>().Exit();
            OnboardingMatch.Active?.Abandon();
            world.Trials.Choose(TrialChamber.DuelIndex, false);
            HasSession = false;
            ShowRoot(MenuPage.Home);
        }

        /// <summary>
        /// Opens a confirmation dialog that uses the standard confirm label.
        /// </summary>
        private void Confirm(string title, string body, Action action)
        {
            ConfirmDialog(title, body, action, L.ConfirmLabel());
        }

        /// <summary>
        /// Physics is flushed and the local view settings are saved before the application quits.
        /// </summary>
        private void Quit()
        {
            world.Physics.Flush();
            world.LocalWizard.view.Settings.Save();
            Application.Quit();
        }

        /// <summary>
        /// Checks each connected gamepad against the Pause binding, so a pad other than
        /// Gamepad.current can also open the menu.
        /// </summary>
        private static bool AnyBoundPadPause()
        {
            foreach (Gamepad pad in Gamepad.all)
            {
                if (ControlBindings.Pressed(GameAction.Pause, null, null, pad, true))
                {
                    return true;
                }
            }
            return false;
        }

        private void Update()
        {
            // Input presentation is polled even before the world exists.
            InputPresentation.Poll();
            if (world == null)
            {
                return;
            }
            // The account gate is enforced when no session is running or the menu is open, unless
            // a match is running. accountGateActive lets the frame after the requirement clears
            // reset the menu to Home once.
            if (AccountRequired && (!HasSession || IsOpen) && !MatchRunning)
            {
                RequireAccount();
            }
            else if (accountGateActive)
            {
                accountGateActive = false;
                ShowRoot(MenuPage.Home);
            }
            // These ticks run every frame whether or not the menu is open.
            world.LocalWizard?.view?.RefreshCameraFollowProfile();
            TickSoundMixer();
            TickPlayerOverview();
            TickReleaseUpdates();
            TickGiftUpdates();
            TickChallengeNotice();
            TickPartyInvite();
            TickSparringOffer();
            if (IsOpen && Page == MenuPage.DuelResults)
            {
                RefreshPostLobby();
            }
            TickForfeitNotice();
            TickCupReferral();
            // When UpdateCloudSettings reports true, the rest of the frame is skipped, including
            // the tutorial gate and all input handling.
            if (UpdateCloudSettings())
            {
                return;
            }
            TickTutorialGate();
            TickDevVictoryNotice();
            TickSyrinoring();
            TickShopDiscovery();
            TickGraphicsConfirmation();
            // The page is rebuilt when admin rights changed since it was built, so admin rows
            // appear or disappear at once.
            if (IsOpen && shownAdmin != PlayerAccess.IsAdmin)
            {
                BuildPage();
            }
            if (IsOpen)
            {
                UpdateMenuInputMode();
            }
            RefreshInputDiagram();
            UpdateSettingsTryHud();
            if (!AccountRequired && UpdateShopTryOn())
            {
                return;
            }
            // Results open only once a local duel has finished, the victory hold has ended and no
            // onboarding match is pending. The menu must also be closed or on Pause. Watchers get
            // WatchResult and players get DuelResults.
            if (HasSession && world.Trials.Duel && world.Trials.Match.Finished && !world.Trials.HoldingForVictory && !OnboardingMatch.Pending
                && (!IsOpen || Page == MenuPage.Pause))
            {
                world.Trials.EndFlaunt();
                ShowRoot(OnlineRoom.Watching ? MenuPage.WatchResult : MenuPage.DuelResults);
            }
            // A results page closes itself when the match is no longer finished, for example after
            // a rematch starts.
            if (IsOpen && (Page == MenuPage.DuelResults || Page == MenuPage.WatchResult) && !world.Trials.Match.Finished)
            {
                Close();
            }
            // While a key binding is being captured, all other menu input is consumed.
            if (UpdateBindingCapture())
            {
                return;
            }
            // Start is read from every connected pad, not only the current one.
            bool startPressed = false;
            foreach (Gamepad pad in Gamepad.all)
            {
                startPressed |= pad.startButton.wasPressedThisFrame;
            }
            bool escapePressed = Keyboard.current?.escapeKey.wasPressedThisFrame ?? false;
            // A busy trial presentation takes over the frame. A replay runs its own update, and
            // otherwise the Results page is forced open.
            if (!AccountRequired && world.Trials.PresentationBusy)
            {
                if (world.Trials.Presentation.Replaying)
                {
                    UpdateReplay();
                    return;
                }
                if (Page != MenuPage.Results || !IsOpen)
                {
                    OpenResults();
                }
            }
            else if (!IsOpen)
            {
                // With the menu closed, only pause requests are handled: the keyboard and mouse
                // binding, any bound pad, Escape, or the gameplay input's paused flag, which is
                // ignored in batch mode. The frame then ends either way.
                if (ControlBindings.Pressed(GameAction.Pause, Keyboard.current, Mouse.current, null, false) || AnyBoundPadPause() || escapePressed
                    || (world.LocalInput.Paused && !Application.isBatchMode))
                {
                    Pause();
                }
                return;
            }
            // Nothing more is handled on the frame the menu opened, because the press that opened
            // it is still reported as pressed this frame.
            if (Time.frameCount == openedFrame)
            {
                return;
            }
            if (Page == MenuPage.ShopTryOnPause && startPressed)
            {
                Close();
                return;
            }
            // From here, each page-specific handler that returns true has consumed the frame's
            // input. Their order sets which one wins when several could react.
            if (UpdateDialog())
            {
                return;
            }
            if (ClearSelectedBinding())
            {
                return;
            }
            if (Page == MenuPage.Syrinoring && castingStoryOpen)
            {
                UpdateSyrinoring();
                return;
            }
            RefreshPartyStrip();
            if (!AccountRequired && UpdateTray())
            {
                return;
            }
            // North button or F5 starts trying settings, only when CanTrySettings allows it.
            if (CanTrySettings && ((Gamepad.current?.buttonNorth.wasPressedThisFrame ?? false) || (Keyboard.current?.f5Key.wasPressedThisFrame ?? false)))
            {
                TrySettings();
                return;
            }
            if (UpdateAccountMenu())
            {
                return;
            }
            UpdateCareerScroll();
            if (detailScroll != null && detail.gameObject.activeSelf && detailScrollHint.gameObject.activeSelf)
            {
                // Overflow is how far the detail text extends past its viewport. Scroll speed is
                // 360 units per second divided by that overflow. Example: overflow 720 and full
                // input at 60 fps move the normalized position by about 0.0083 per frame, about
                // two seconds end to end.
                float overflow = detailBody.rectTransform.sizeDelta.y - detailScroll.viewport.sizeDelta.y;
                float scrollInput = Gamepad.current?.rightStick.y.ReadValue() ?? 0f;
                // The page keys override the stick, and Page Down wins when both keys are held.
                // Input at 0.15 or below is treated as stick drift and ignored.
                if (Keyboard.current?.pageUpKey.isPressed ?? false)
                {
                    scrollInput = 1f;
                }
                if (Keyboard.current?.pageDownKey.isPressed ?? false)
                {
                    scrollInput = -1f;
                }
                if (Mathf.Abs(scrollInput) > 0.15f)
                {
                    detailScroll.verticalNormalizedPosition = Mathf.Clamp01(detailScroll.verticalNormalizedPosition + scrollInput * Time.unscaledDeltaTime * 360f / Mathf.Max(1f, overflow));
                }
            }
            TickWardrobePrefetch();
            if (UpdateSyrinoring())
            {
                return;
            }
            if (UpdateOddments())
            {
                return;
            }
            if (UpdateCollection())
            {
                return;
            }
            RefreshReplayExportPage();
            if (UpdateMatchReplay())
            {
                return;
            }
            if (UpdateMatchHighlights())
            {
                return;
            }
            if (UpdateCollectors())
            {
                return;
            }
            if (UpdateRotationSurface())
            {
                return;
            }
            if (UpdateNetworkMenu())
            {
                return;
            }
            if (escapePressed || MenuNavigation.Back)
            {
                // On Home with the footer focused, Back returns focus to the rows instead of
                // leaving the page.
                if (Page == MenuPage.Home && footerSelected)
                {
                    Focus(Selection, true);
                    return;
                }
                Back();
                return;
            }
            // Start closes an in-session menu, but not on results or room pages or while the code
            // form is open.
            if (startPressed && HasSession && Page != MenuPage.Results && Page != MenuPage.DuelResults && Page != MenuPage.WatchResult && Page != MenuPage.Room && !CodeForm)
            {
                Close();
                return;
            }
            Vector2Int move = navigation.Read(true, true);
            if (move != Vector2Int.zero)
            {
                // Among party chips, up returns to the rows. Left or right moves between chips,
                // and left on the first chip, where focus does not move, also returns to the rows.
                if (footerSelected && partyChips.Contains(footerFocus.Current))
                {
                    if (move.y > 0)
                    {
                        Focus(Selection, true);
                    }
                    else if (move.x != 0)
                    {
                        Button previous = footerFocus.Current;
                        footerFocus.Move(new Vector2Int(move.x, 0));
                        if (footerFocus.Current == previous && move.x < 0)
                        {
                            Focus(Selection, true);
                        }
                        else
                        {
                            sound?.MenuMove();
                        }
                    }
                }
                else if (footerSelected)
                {
                    // On Home, the footer sits to the right of the rows, so left returns to them.
                    // On other pages it sits below: up returns to the selected row and down wraps
                    // to the first row.
                    if (Page == MenuPage.Home)
                    {
                        if (move.x < 0)
                        {
                            Focus(Selection, true);
                        }
                        else
                        {
                            footerFocus.Move(move);
                        }
                    }
                    else if (move.y > 0)
                    {
                        Focus(Selection, true);
                    }
                    else if (move.y < 0)
                    {
                        Focus(0, true);
                        // The navigation reset stops a held direction from repeating straight past
                        // the wrapped row.
                        navigation.Reset();
                    }
                    else if (move.x != 0)
                    {
                        footerFocus.Move(move);
                    }
                }
                else if (Page == MenuPage.Home && move.x > 0)
                {
                    FocusHomeNotice();
                }
                else if (move.y < 0 && Selection == rows.Count - 1)
                {
                    if (partyChips.Count > 0)
                    {
                        footerFocus.Focus(partyChips[0]);
                        sound?.MenuMove();
                    }
                    else if (Page == MenuPage.Home)
                    {
                        FocusHomeNotice();
                    }
                    else
                    {
                        footerFocus.First();
                    }
                }
                else if (move.y > 0 && Selection == 0 && rows.Count > 0)
                {
                    Focus(rows.Count - 1, true);
                    navigation.Reset();
                }
                else if (move.y != 0 && rows.Count > 0)
                {
                    // Up is positive y, so it lowers the index. Example: Selection 3 and down (y =
                    // -1) gives row 4, clamped to the row range.
                    Focus(Mathf.Clamp(Selection - move.y, 0, rows.Count - 1), true);
                }
                else if (rows.Count > 0 && rows[Selection].change != null && !rows[Selection].locked)
                {
                    rows[Selection].change(move.x);
                    RefreshRow(Selection);
                    UpdateDetail();
                    sound?.MenuMove();
                }
            }
            if (MenuNavigation.Confirm)
            {
                // Confirm activates the focused footer button, or else the selected row.
                if (footerSelected)
                {
                    footerFocus.Activate();
                }
                else
                {
                    Activate(Selection);
                }
            }
            if (Page == MenuPage.Results)
            {
                UpdateResultNotice();
            }
            UpdateFooter();
        }

        /// <summary>
        /// Ignored during binding capture, while closed, or for an index outside rows. The move
        /// sound plays only when the index actually changes.
        /// </summary>
        public void Focus(int index, bool reveal = true)
        {
            if (capturingBinding.HasValue)
            {
                return;
            }
            if (!IsOpen || index < 0 || index >= rows.Count)
            {
                return;
            }
            footerSelected = false;
            footerFocus.Clear();
            if (Selection != index)
            {
                Selection = index;
                sound?.MenuMove();
            }
            // Every row is refreshed, not only the new one, so the previously highlighted row
            // loses its highlight.
            for (int i = 0; i < rows.Count; i++)
            {
                RefreshRow(i);
            }
            UpdateDetail();
            if (reveal)
            {
                RevealSelection();
            }
            // Focusing on the trial results page keeps the results presentation held.
            if (Page == MenuPage.Results)
            {
                world.Trials.Presentation.HoldResults();
            }
        }

        /// <summary>
        /// Blocked during binding capture and on the frame a capture ended, so the key that
        /// finished the capture does not also activate a row. The bindingFrame &gt; 0 check keeps
        /// the initial value 0 from blocking frame 0.
        /// </summary>
        public void Activate(int index)
        {
            if (capturingBinding.HasValue || (Time.frameCount == bindingFrame && bindingFrame > 0))
            {
                return;
            }
            if (index < 0 || index >= rows.Count)
            {
                return;
            }
            Focus(index, true);
            Row row = rows[index];
            // Locked rows are focused but play the back sound instead of running their action.
            if (row.locked)
            {
                sound?.MenuBack();
                return;
            }
            if (row.action != null)
            {
                sound?.MenuAccept();
                row.action();
            }
        }

        /// <summary>
        /// Scrolls the least amount needed to show the whole selected row, including a 28-unit
        /// section header above it. Example: view height 400, offset 0 and row top 420 give an
        /// offset of 20 + RowHeight. The result is clamped to between 0 and content height minus
        /// view height.
        /// </summary>
        private void RevealSelection()
        {
            if (scroll == null || rows.Count == 0)
            {
                return;
            }
            Row row = rows[Selection];
            float top = row.top - (string.IsNullOrEmpty(row.section) ? 0 : 28);
            float bottom = row.top + RowHeight;
            float offset = content.anchoredPosition.y;
            float viewHeight = scroll.viewport.rect.height;
            if (top < offset)
            {
                offset = top;
            }
            else if (bottom > offset + viewHeight)
            {
                offset = bottom - viewHeight;
            }
            offset = Mathf.Clamp(offset, 0f, Mathf.Max(0f, content.sizeDelta.y - viewHeight));
            content.anchoredPosition = new Vector2(0f, offset);
        }

        /// <summary>
        /// Runs at most once until RestoreCamera clears cameraSaved, so the first saved state is
        /// never overwritten by menu camera moves. The player view is disabled and its camera made
        /// full-screen. The other player's camera is turned off for split-screen.
        /// </summary>
        private void SaveCamera()
        {
            if (cameraSaved)
            {
                return;
            }
            savedCameraView = world.LocalWizard.view;
            lens = savedCameraView.GetComponent<Camera>();
            savedPosition = lens.transform.position;
            savedRotation = lens.transform.rotation;
            savedFov = lens.fieldOfView;
            savedRect = lens.rect;
            savedView = world.LocalWizard.view.enabled;
            world.LocalWizard.view.ConsumePreview();
            world.LocalWizard.view.enabled = false;
            lens.rect = new Rect(0f, 0f, 1f, 1f);
            // The other wizard is Second, unless the local wizard is Second itself, in which case
            // it is the first wizard.
            WizardMotor other = world.Second != null ? (world.LocalWizard == world.Second ? world.Wizard : world.Second) : null;
            secondLens = other != null ? other.view.GetComponent<Camera>() : null;
            if (secondLens != null)
            {
                savedSecond = secondLens.enabled;
                secondLens.enabled = false;
            }
            cameraSaved = true;
        }

        /// <summary>
        /// If the camera or view was destroyed meanwhile, only the flag is cleared. When
        /// ConsumePreview returns true, the saved position is not written back.
        /// </summary>
        private void RestoreCamera()
        {
            if (!cameraSaved)
            {
                return;
            }
            if (lens == null || savedCameraView == null)
            {
                cameraSaved = false;
                return;
            }
            if (!savedCameraView.ConsumePreview())
            {
                lens.transform.SetPositionAndRotation(savedPosition, savedRotation);
            }
            lens.fieldOfView = savedFov;
            lens.rect = savedRect;
            savedCameraView.enabled = savedView;
            // View settings are reapplied only when the view was enabled before the menu took the
            // camera.
            if (savedView)
            {
                savedCameraView.ApplySettings();
            }
            if (secondLens != null)
            {
                secondLens.enabled = savedSecond;
            }
            cameraSaved = false;
        }

        /// <summary>
        /// Paired with AfterLocalSeatBinding. The camera is restored before seats are rebound and
        /// saved again afterwards from the current local view, but only while the menu is open.
        /// </summary>
        internal void BeforeLocalSeatBinding()
        {
            RestoreCamera();
        }

        internal void AfterLocalSeatBinding()
        {
            if (!IsOpen)
            {
                return;
            }
            SaveCamera();
            world.LocalInput.Capture(false);
        }

        /// <summary>
        /// Drives the saved camera only while the menu is open and not on trial results. Outside
        /// the orbit and hangout cases, the camera is left where it is.
        /// </summary>
        private void LateUpdate()
        {
            if (!IsOpen || !cameraSaved || Page == MenuPage.Results)
            {
                return;
            }
            // Orbit applies when no session is running, on a Room page before play, or while a
            // room is waiting or connecting.
            bool orbit = !HasSession
                || (Page == MenuPage.Room && !OnlineRoom.Playing)
                || (OnlineRoom.Active && (OnlineRoom.Instance.Phase == RoomPhase.Waiting || OnlineRoom.Instance.Phase == RoomPhase.Connecting));
            if (orbit)
            {
                Vector3 center = TrialChamber.Origin + new Vector3(-9f, 3.8f, 10f);
                // HomeHeadroom is used as the orbit speed in degrees per second, wrapped into 0 to
                // 360. SkinRowHeight is used as the orbit field of view.
                float angle = Mathf.Repeat(Time.unscaledTime * HomeHeadroom, 360f);
                Vector3 orbitOffset = Quaternion.Euler(0f, angle, 0f) * new Vector3(24f, 3f, -28f);
                lens.transform.position = center + orbitOffset;
                lens.transform.LookAt(center);
                lens.fieldOfView = SkinRowHeight;
                return;
            }
            if (OnlineRoom.InHangout)
            {
                Transform local = world.LocalWizard.transform;
                Vector3 focus = Vector3.zero;
                int count = 0;
                float spread = 0f;
                foreach (WizardMotor wizard in world.Wizards)
                {
                    // Only unparked wizards within 12 units of the local wizard (144 is 12
                    // squared) are framed. With none found, the camera frames the local wizard.
                    if (!wizard.Parked && (wizard.transform.position - local.position).sqrMagnitude < 144f)
                    {
                        focus += wizard.transform.position;
                        count++;
                    }
                }
                focus = count > 0 ? focus / count : local.position;
                foreach (WizardMotor wizard in world.Wizards)
                {
                    if (!wizard.Parked && (wizard.transform.position - local.position).sqrMagnitude < 144f)
                    {
                        spread = Mathf.Max(spread, Vector3.Distance(wizard.transform.position, focus));
                    }
                }
                Vector3 forward = Vector3.forward;
                Vector3 right = Vector3.Cross(Vector3.up, forward);
                // The camera pulls back, up and to the left as spread grows, so a wider group
                // stays in view.
                Vector3 lookAt = focus + Vector3.up * 1.1f - right * (1.7f + spread * 0.55f);
                Vector3 position = focus - forward * (6f + spread * 1.6f) + Vector3.up * (2f + spread * 0.25f) - right * (HomeHeadroom + spread * 0.3f);
                // Smoothing of 1 - exp(-4 dt) does not depend on frame rate. At 60 fps each frame
                // closes about 6.4% of the remaining gap.
                float blend = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 4f);
                lens.transform.position = Vector3.Lerp(lens.transform.position, position, blend);
                lens.transform.rotation = Quaternion.Slerp(lens.transform.rotation, Quaternion.LookRotation(lookAt - lens.transform.position), blend);
                lens.fieldOfView = Mathf.Lerp(lens.fieldOfView, 50f, blend);
            }
        }

        /// <summary>
        /// Sets the header and top gap for the next added row only: 28 before the first row and 40
        /// between sections.
        /// </summary>
        private void Section(string label)
        {
            nextSection = label;
            nextGap = rows.Count == 0 ? 28 : 40;
        }

        /// <summary>
        /// The pending section and gap are consumed here, so rows added after the first in a
        /// section get neither.
        /// </summary>
        private void AddRow(Row row)
        {
            row.section = nextSection;
            row.gap = nextGap;
            rows.Add(row);
            nextSection = null;
            nextGap = 0f;
        }

        private void Add(string title, string description, Action action, string tag = "", bool locked = false, int unreadCount = 0)
        {
            AddRow(new Row { title = title, description = description, action = action, tag = tag, locked = locked, unreadCount = unreadCount });
        }

        /// <summary>
        /// Confirming a choice row steps it forward by one, the same as pressing right.
        /// </summary>
        private void Choice(string title, string description, Func<string> value, Action<int> change)
        {
            AddRow(new Row
            {
                title = title,
                description = description,
                value = value,
                change = change,
                action = () =>
                {
                    change(1);
                    RefreshRow(Selection);
                    UpdateDetail();
                }
            });
        }

        /// <summary>
        /// Each step adds direction * step and clamps to the range. Example: 0.5 with step 0.1 goes
        /// to 0.6 on right, and 1.0 with max 1 stays 1.0. The shown value uses format and then
        /// unit.
        /// </summary>
        private void Range(string title, string description, Func<float> read, Action<float> write, float min, float max, float step, string unit = "", string format = "0.##")
        {
            AddRow(new Row
            {
                title = title,
                description = description,
                read = read,
                write = write,
                min = min,
                max = max,
                value = () => read().ToString(format) + unit,
                change = direction => write(Mathf.Clamp(read() + direction * step, min, max))
            });
        }

        /// <summary>
        /// For team play, a field without a bowl is replaced by Forest before the row is built.
        /// </summary>
        private void FieldChoice(bool team = false)
        {
            if (team && !ArenaFields.UsesBowl(GameSession.SessionField))
            {
                GameSession.SessionField = ArenaField.Forest;
            }
            // fieldRow is captured by the change callback and set right after Choice adds the row,
            // so the callback sees the field row when it runs. Hoop and time-of-day rows follow
            // the field row.
            Row fieldRow = null;
            Choice(L.SettingField(), FieldDescription(GameSession.SessionField), () => ArenaFields.Name(GameSession.SessionField), direction => ChangeField(direction, team, fieldRow));
            fieldRow = rows[rows.Count - 1];
            HoopChoice();
            TimeOfDayChoice();
        }
    }
}
