/*
 * Rebuilds the whole menu for the current Page value. It first redirects Page away from pages that
 * the player's access or the networked state rule out. Next it tears down the rows and side
 * surfaces left from the previous page. It then either hands off to a dedicated builder that
 * returns early, or fills the shared rows list through Add, Choice, Range, Section and Info inside
 * one large switch, with builders reporting the heading through heroTitle and heroSubtitle passed
 * by ref. Afterwards rows are stacked using their gaps, header texts are set, a busy spinner may
 * be added, and Selection is clamped and focused.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        /// <summary>
        /// Single entry point for redrawing a page, run in a fixed order: access redirects,
        /// teardown, early-return builders, the page switch, then vertical layout, header text and
        /// focus. Callers set Page, and argument for pages that read it, before calling. The
        /// early-return paths skip the shared layout, header and focus steps at the end of this
        /// method.
        /// </summary>
        void BuildPage()
        {
            // Both start empty, so a case that never assigns them leaves the heading and subtitle
            // blank; delegated builders receive them by ref and may overwrite either one.
            string heroTitle = "", heroSubtitle = "";
            // Tuning and configuration pages fall back to Settings when
            // PlayerAccess.CanTune(world) is false. This runs before the networked and admin
            // checks, so a player without tuning rights lands on Settings here and the later
            // checks no longer match.
            if (!PlayerAccess.CanTune(world) && (Page == MenuPage.Physics || Page == MenuPage.PhysicsValues || Page == MenuPage.PracticeStats || Page == MenuPage.ConfigurationRelease || Page == MenuPage.ConfigurationHistory || Page == MenuPage.GameRules || Page == MenuPage.SettingsHistory)) Page = MenuPage.Settings;
            // In a networked world the release and history pages are replaced by Admin. For a
            // networked non-admin with tuning rights, ConfigurationRelease becomes Admin here, and
            // the next check then turns Admin into Settings.
            if (world.Networked && (Page == MenuPage.ConfigurationRelease || Page == MenuPage.ConfigurationHistory || Page == MenuPage.SettingsHistory)) Page = MenuPage.Admin;
            // Admin-only pages, including Admin itself and the sound and camera tuning pages, send
            // non-admins to Settings.
            if (!PlayerAccess.IsAdmin && (Page == MenuPage.RulesetPicker || Page == MenuPage.Admin || Page == MenuPage.CameraTuning || Page == MenuPage.SoundMixer || Page == MenuPage.SoundSlot || Page == MenuPage.SoundGroup || Page == MenuPage.SoundTuning || Page == MenuPage.SoundReview || Page == MenuPage.AdminUtilities || Page == MenuPage.PlayerOverview))
                Page = MenuPage.Settings;
            // FreestyleCamera has no case of its own below; it is always built as the Camera page.
            if (Page == MenuPage.FreestyleCamera) Page = MenuPage.Camera;
            // For non-admins the local scheme is reset to the default on every rebuild, so any
            // scheme-dependent text or rows below only follow a chosen scheme for admins.
            if (!PlayerAccess.IsAdmin) localScheme = GameConfiguration.DefaultScheme;
            // While an account is required, any page that is not an account page is replaced by
            // Account.
            if (AccountRequired && !AccountPage)
            {
                Page = MenuPage.Account;
                // The back history is cleared so there is no earlier page to return to, and the
                // selection starts at the first row.
                history.Clear();
                Selection = 0;
            }
            // Leaving Career clears the flag, so it reads false the next time the Career page is
            // built.
            if (Page != MenuPage.Career) careerRefreshed = false;
            // The typed password is wiped on every rebuild of a page that is not the account form,
            // so it does not survive navigation away from it.
            if (!AccountForm) accountPassword = string.Empty;
            // EnsureSurface runs before the surface's CanvasGroup is read below, and CloseDialog
            // runs before any new rows are added.
            EnsureSurface();
            CloseDialog();
            UpdateDestination();
            // Records the admin state this build was made with.
            shownAdmin = PlayerAccess.IsAdmin;
            // The main panel is hidden only for Oddments here; ShopTryOnPause hides it separately
            // in its own early-return branch.
            panel.gameObject.SetActive(Page != MenuPage.Oddments);
            navigation.Reset();
            // Stamps the frame on which this page was opened.
            openedFrame = Time.frameCount;
            // Restores full opacity on the surface before the new page is shown.
            surface.GetComponent<CanvasGroup>().alpha = 1f;
            // Children are deactivated before Destroy because Unity only destroys them at the end
            // of the frame; deactivating hides them at once and keeps them out of this frame's
            // layout.
            foreach (Transform child in content) { child.gameObject.SetActive(false); Destroy(child.gameObject); }
            // The entry animation plays only when the page actually changes; rebuilding the same
            // page, for example after a value change, does not animate again. fadedPage remembers
            // the last animated page.
            if (Page != fadedPage) { UiMotion.Enter(panel, 0.16f, 10f); fadedPage = Page; }
            // Entering Syrinoring without an active casting surface calls PrepareHallVisit first,
            // before the old casting surface is destroyed on the next line.
            if (Page == MenuPage.Syrinoring && (castingSurface == null || !castingSurface.activeInHierarchy)) PrepareHallVisit();
            // Each extra surface follows the same deactivate, destroy and null pattern. Setting
            // the field to null makes later null checks see the surface as gone immediately,
            // instead of only after Unity's deferred destruction.
            if (castingSurface != null) { castingSurface.SetActive(false); Destroy(castingSurface); castingSurface = null; }
            CleanupRotationSurface();
            CleanupCollection(true);
            CleanupShopNotice();
            // The notice signature is cleared together with the notice object below, so the two
            // stay in step.
            castingNoticeSignature = "";
            if (castingNotice != null) { Destroy(castingNotice); castingNotice = null; }
            CleanupShop(true);
            if (collectorSurface != null) { collectorSurface.SetActive(false); Destroy(collectorSurface); collectorSurface = null; }
            if (leaderboardSurface != null) { leaderboardSurface.SetActive(false); Destroy(leaderboardSurface); leaderboardSurface = null; }
            // Rows from the previous page are dropped, and any pending section header and gap are
            // reset so they do not carry over into the first row of the new page.
            rows.Clear();
            nextSection = null;
            nextGap = 0f;
            // The list scrolls back to the top, and its velocity is zeroed so leftover scroll
            // inertia does not move the new page.
            content.anchoredPosition = Vector2.zero;
            scroll.velocity = Vector2.zero;
            // Leaving Display discards the unsaved graphics draft.
            if (Page != MenuPage.Display) graphicsDraft = null;
            // The physics editor is marked open only on the two physics pages and closed on every
            // other page.
            world.Physics.Open = Page == MenuPage.Physics || Page == MenuPage.PhysicsValues;
            // The rotation surface gets the first claim on the page; when it builds, nothing else
            // on this page is built.
            if (TryBuildRotationSurface()) return;
            // Collection and Oddments both refresh the wardrobe on open, Collection with true and
            // Oddments with false.
            if (Page == MenuPage.Collection) { BuildCollection(); RefreshWardrobeOnOpen(true); return; }
            if (Page == MenuPage.Syrinoring) { BuildSyrinoring(); return; }
            if (Page == MenuPage.DuelResults) { BuildPostMatch(); return; }
            if (Page == MenuPage.MatchReplay) { BuildMatchReplay(); return; }
            if (Page == MenuPage.MatchHighlights) { BuildMatchHighlights(); return; }
            // Any pending shop confirmation is cleared before Oddments is built.
            if (Page == MenuPage.Oddments) { shopConfirm = false; BuildOddments(); RefreshWardrobeOnOpen(false); return; }
            // The panel is hidden here as well, because the earlier panel check only covers
            // Oddments.
            if (Page == MenuPage.ShopTryOnPause) { panel.gameObject.SetActive(false); BuildShopTryOnPause(); return; }
            // Each case either delegates to a builder that receives the hero strings by ref, or
            // adds rows inline. Rows appear in the order of their Add, Choice and Range calls.
            switch (Page)
            {
                case MenuPage.Gifts: BuildGiftPage(ref heroTitle, ref heroSubtitle); break;
                case MenuPage.MmrHistory: BuildMmrHistory(ref heroTitle, ref heroSubtitle); break;
                case MenuPage.Leaderboard: BuildLeaderboardPage(ref heroTitle, ref heroSubtitle); break;
                case MenuPage.ReplayExport: BuildReplayExport(ref heroTitle, ref heroSubtitle); break;
                case MenuPage.GrimoireEntry: BuildGrimoireEntry(ref heroTitle, ref heroSubtitle); break;
                case MenuPage.Grimoire: BuildGrimoirePage(ref heroTitle, ref heroSubtitle); break;
                case MenuPage.Friends: BuildFriendsPage(ref heroTitle, ref heroSubtitle); break;
                case MenuPage.Profile: BuildProfilePage(ref heroTitle, ref heroSubtitle); break;
                case MenuPage.Career: BuildCareerPage(ref heroTitle, ref heroSubtitle); break;
                case MenuPage.CourtSecrets: BuildCourtSecretsPage(ref heroTitle, ref heroSubtitle); break;
                case MenuPage.CourtGoalsPage: BuildGoalTracksPage(ref heroTitle, ref heroSubtitle); break;
                case MenuPage.ReplayLibrary: BuildReplayLibrary(ref heroTitle, ref heroSubtitle); break;
                case MenuPage.ReplayFilters: BuildReplayFilters(ref heroTitle, ref heroSubtitle); break;
                case MenuPage.ManageReplays: BuildManageReplays(ref heroTitle, ref heroSubtitle); break;
                case MenuPage.ReplayRestore: BuildReplayRestore(ref heroTitle, ref heroSubtitle); break;
                case MenuPage.Account:
                case MenuPage.AccountLogIn:
                case MenuPage.AccountCreate:
                case MenuPage.AccountRecovery:
                case MenuPage.AccountEmail: BuildAccountPage(ref heroTitle, ref heroSubtitle); break;
                case MenuPage.Journey: BuildJourneyPage(ref heroTitle, ref heroSubtitle); break;
                case MenuPage.Home:
                    // The return-to-match row is added only while a match is running, so it leads
                    // the Home list when present.
                    if (MatchRunning) Add(HomeSupport.ReturnMatchTitle, HomeSupport.ReturnMatchDetail, ReturnToMatch);
                    // Watching live duels is offered only to the host of a party room that is
                    // playing an unfinished match and is not a hangout, rotation, match or quick
                    // room.
                    if (OnlineRoom.Active && OnlineRoom.Instance.IsHost
                        && OnlineRoom.Instance.PartyRoom && !OnlineRoom.Instance.Hangout
                        && OnlineRoom.Instance.Phase == RoomPhase.Playing && !world.Trials.Match.Finished
                        && !OnlineRoom.Instance.RotationRoom && !OnlineRoom.Instance.MatchRoom
                        && !OnlineRoom.Instance.Quick)
                        Add(HomeSupport.WatchLiveDuelsTitle, HomeSupport.WatchLiveDuelsDetail,
                            OpenCasualSpectatorMenu);
                    if (PartyService.Instance != null && PartyService.Instance.Away)
                        Add("Rejoin Party", PartyService.Instance.LeaderName + " · " + PartyService.Instance.Where + TrainingCourses.Support.Dash, RejoinParty);
                    if (WaitingPartyRoom) Add("Waiting Court", "", ReturnToWaitingPartyRoom);
                    // Placement state is refreshed before Placing and Remaining are read for the
                    // Play row's badge.
                    RankedPlacement.Refresh(false);
                    // While configuration is loading or the tutorial gate is checking, the Play
                    // row shows a waiting label. The trailing bool is true in the same cases,
                    // which is the flag locked rows pass elsewhere.
                    Add(ConfigurationLoading ? "Starting Shadow Wizard" : TutorialGate.Checking ? "Preparing Court" : "Play",
                        "",
                        OnPlayChosen,
                        RankedPlacement.Placing ? "ranked placement · " + RankedPlacement.Remaining + " left" : "",
                        ConfigurationLoading || TutorialGate.Checking);
                    Add("Training", "", OnTrainingChosen);
                    Add("Syrinoring · Casting Hall", "critique Casts, review examples, and vote",
                        ResumeSyrinoring);
                    Add("Grimoire", "",
                        Grimoire);
                    Add("Collection", "",
                        OnCollectionChosen);
                    // The Gifts row shows a "new" badge and the count only when NewGifts is above
                    // zero.
                    Add("Gifts", "",
                        CourtGifts, NewGifts > 0 ? "new" : "", false, NewGifts);
                    Add("Settings",
                        "",
                        OnSettingsChosen);
                    Add(Strings.Profile, "", OnProfileChosen);
                    Add("Credits",
                        "Torrinex and the people who helped shape it",
                        OnCreditsChosen);
                    Add("Exit Game",
                        "",
                        OnQuitChosen);
                    // Remembers which release revision the Home page was built against.
                    renderedReleaseRevision = releaseUpdate.Revision;
                    break;
                case MenuPage.Play:
                    heroTitle = HomeSupport.PlayTitle;
                    // Subtitle precedence: the online room error, but only when the online flow
                    // started from Play; otherwise the party status; otherwise the placement
                    // progress. Each later line is filled only while the subtitle is still empty.
                    heroSubtitle = onlineOrigin == MenuPage.Play ? OnlineRoom.Get().Error : "";
                    var play = PartyService.Instance;
                    // A leader sees where the party is waiting, and a member sees whom they are
                    // following. When either line is set, the placement text below is skipped.
                    if (string.IsNullOrEmpty(heroSubtitle) && play != null && play.InParty)
                        heroSubtitle = play.IsLeader
                            ? HomeSupport.WaitingForPartyPrefix + play.Where + "."
                            : play.LeaderName + HomeSupport.FollowingPartyFragment;
                    RankedPlacement.Refresh(false);
                    if (string.IsNullOrEmpty(heroSubtitle) && RankedPlacement.Placing)
                        heroSubtitle = RankedPlacement.MatchLabel + HomeSupport.PlacementFragment
                            + RankedPlacement.Placement + HomeSupport.MatchesFragment;
                    AddFindMatch();
                    Add(TrainingCourses.TrainingSupport.Duel, TrainingCourses.TrainingSupport.DuelDetail, OnDuelSetupChosen, "");
                    // Creating, searching for or watching parties is offered only when not in a
                    // party; party members see only the match and duel rows.
                    if (PartyService.Instance == null || !PartyService.Instance.InParty)
                    {
                        Add(HomeSupport.CreatePartyTitle, HomeSupport.CreatePartyDetail,
                            CreatePartyRoom);
                        Add(HomeSupport.SearchPartyTitle, HomeSupport.SearchPartyDetail,
                            FindPartyRoom);
                        Add(HomeSupport.WatchPartyTitle, HomeSupport.WatchPartyDetail,
                            OnWatchChosen);
                    }
                    break;
                case MenuPage.Online:
                case MenuPage.JoinRoom:
                case MenuPage.Room:
                case MenuPage.CreateRoom:
                case MenuPage.Watch:
                case MenuPage.WatchResult:
                case MenuPage.WatchCode:
                case MenuPage.AddFriend:
                case MenuPage.PartyRules: BuildNetworkPage(ref heroTitle, ref heroSubtitle); break;
                case MenuPage.DuelSetup:
                    heroTitle = "Local Duel";
                    // A learned-opponent selection is cleared when that opponent is no longer
                    // allowed, so the rows below never show the learned opponent while it is
                    // unavailable.
                    if (duelLearned && !LearnedOpponent.Allowed) duelLearned = false;
                    Choice("Opponent", "a sparring bot" + (LearnedOpponent.Allowed ? ", the learned wizard" : "") + " or a second player on the second controller.", DuelOpponentLabel, CycleDuelOpponent);
                    // Team size and sparring difficulty only apply to a normal bot opponent, not
                    // to the learned wizard or a second player.
                    if (duelOpponent == SecondPlayerMode.Bot && !duelLearned) Choice("Bot team size", "players per side in the selected ruleset.", DuelBotTeamsLabel, CycleDuelBotTeams);
                    if (duelOpponent == SecondPlayerMode.Bot && !duelLearned)
                    {
                        // The row variable is declared before Choice so the cycle lambda can
                        // capture it. It is filled in right after Choice has appended the row, so
                        // the lambda can update that row's hint once the difficulty changes.
                        var difficultyRow = null as Row;
                        Choice("Sparring opponent", SparringOpponents.Description(duelDifficulty),
                            () => SparringOpponents.Label(duelDifficulty), i =>
                        {
                            // Any input below zero cycles backward; zero and positive inputs cycle
                            // forward.
                            duelDifficulty = SparringOpponents.Cycle(duelDifficulty,
                                i < 0 ? -1 : 1);
                            if (difficultyRow != null)
                                difficultyRow.hint.text = SparringOpponents.Description(duelDifficulty);
                        });
                        // Choice appends its row last, so the final element of rows is the
                        // difficulty row just created.
                        difficultyRow = rows[rows.Count - 1];
                    }
                    // The argument is true only for a bot opponent with more than one player per
                    // side.
                    if (!duelLearned) FieldChoice(duelOpponent == SecondPlayerMode.Bot && duelTeamSize > 1);
                    Add("Start Duel", "Impulse, Stakes, or Freestyle", StartDuel);
                    break;
                case MenuPage.Training:
                    heroTitle = "Training";
                    AddDailyCourtRow();
                    // Non-admins always see the Impulse subtitle, since their scheme is reset to
                    // the default at the top of this method. Admins see the name of the chosen
                    // scheme.
                    heroSubtitle = !PlayerAccess.IsAdmin ? "Impulse training" : localScheme == ControlScheme.Stakes ? "Stakes practice" : localScheme == ControlScheme.Freestyle ? "Freestyle practice" : localScheme.ToString();
                    if (!PlayerAccess.IsAdmin)
                    {
                        // For non-admins the Practice Yard row depends on Onboarding supporting
                        // the scheme; admins go through the FirstSteps check instead.
                        if (Onboarding.Supports(localScheme)) Add("Practice Yard", TutorialRowText(), OnPracticeYardChosen, TutorialRowBadge());
                    }
                    else if (FirstSteps.Supports(localScheme))
                    {
                        if (localScheme == ControlScheme.Stakes) Add("Practice Yard", TutorialRowText(), OnPracticeYardChosen, TutorialRowBadge());
                        else Add("First Steps", localScheme == ControlScheme.Stakes ? "the full Stakes lesson" : localScheme == ControlScheme.Freestyle ? "momentum in space" : "the basic controls", FirstSteps.Open, FirstSteps.IsCompleted(localScheme, TrainingCourse.Basics) ? HomeSupport.Completed : localScheme == ControlScheme.Stakes ? "Stakes" : localScheme == ControlScheme.Freestyle ? "Freestyle" : "Impulse");
                    }
                    Add("Lessons & Tips", localScheme == ControlScheme.Impulse ? "revisit controls and first successful rounds" : "review the lesson and core ideas", Lessons);
                    Add("Free Play", "relaxed practice world", OnFreePlayChosen);
                    // The Trials hint reads as personal challenges for non-admins or for schemes
                    // FirstSteps supports, and as sandboxes otherwise.
                    Add("Trials", FirstSteps.Supports(localScheme) || !PlayerAccess.IsAdmin ? "personal spell challenges" : "Trial sandboxes", OnTrialsChosen);
                    break;
                case MenuPage.YardComplete:
                    heroTitle = TrainingCourses.TrainingSupport.YardComplete;
                    // The subtitle depends on whether the last finished yard track was the
                    // advanced one.
                    heroSubtitle = Onboarding.LastTrack == Onboarding.Track.Advanced ? TrainingCourses.Support.ScholarYardDone : TrainingCourses.TrainingSupport.YardDone;
                    Add(TrainingCourses.TrainingSupport.RestartYard, TrainingCourses.TrainingSupport.RestartYardDetail, Yard, "");
                    Add(TrainingCourses.TrainingSupport.Training, TrainingCourses.TrainingSupport.TrainingCompletionDetail, OnTrainingChosen, "");
                    Section(HomeSupport.WhereNow);
                    // Entering the scholar yard is suggested only after the basic track.
                    if (Onboarding.LastTrack == Onboarding.Track.Basic) Add(TrainingCourses.TrainingSupport.EnterScholarYard, TrainingCourses.TrainingSupport.EnterScholarYardDetail, OnOnboardingRequestChosen, "");
                    Add(TrainingCourses.TrainingSupport.Wizards, TrainingCourses.TrainingSupport.WizardsDetail, OnPlayChosen, "");
                    Add(TrainingCourses.TrainingSupport.Duel, TrainingCourses.TrainingSupport.DuelDetail, OnDuelSetupChosen, "");
                    // An empty section title starts a new group with no visible heading.
                    Section("");
                    Add("Grimoire", "", Grimoire, "");
                    break;
                case MenuPage.Welcome: BuildWelcome(ref heroTitle, ref heroSubtitle); break;
                case MenuPage.PracticeYard:
                    heroTitle = "Practice Yard";
                    heroSubtitle = TrainingCourses.TrainingSupport.PracticeProgress;
                    // done counts completed acts, and refinementOpen marks the advanced yard as
                    // finished.
                    int done = Onboarding.ActsCompleted; bool refinementOpen = Onboarding.AdvancedDone;
                    Section(TrainingCourses.TrainingSupport.Situations);
                    string focusedTitle;
                    // Example: done 0 gives the start title, and 4 or more gives all complete.
                    // done 2 continues with act 3, and so does done 3, because Mathf.Min caps the
                    // act number at 3.
                    if (done == 0) { focusedTitle = HomeSupport.StartPracticeTitle; }
                    else if (done >= 4) { focusedTitle = TrainingCourses.TrainingSupport.AllCompleteTitle; }
                    else
                    {
                        focusedTitle = TrainingCourses.TrainingSupport.Continue + Mathf.Min(done + 1, 3).ToString() + HomeSupport.WithFragment + Onboarding.ActName(Mathf.Min(done + 1, 3)).ToLowerInvariant();
                    }
                    // Detail text: the focused text for 0 or 4 and up, the core-completion text
                    // for exactly 3, and the resume text for 1 or 2. The tuples list each act with
                    // its situation count: four, four and one. An act's rows get the Complete
                    // badge once done reaches that act.
                    Add(focusedTitle, done == 0 || done >= 4 ? TrainingCourses.TrainingSupport.FocusedPracticeDetail : done>=3?TrainingCourses.TrainingSupport.CoreCompletionDetail:TrainingCourses.TrainingSupport.ResumeFocusedDetail, PlayOnboardingSituation, done >= 4 ? TrainingCourses.TrainingSupport.Complete : ""); foreach((int act,int count) in new[]{(1,4),(2,4),(3,1)})
                    {
                        Section(TrainingCourses.TrainingSupport.Situations + act + TrainingCourses.Support.Dash + Onboarding.ActName(act));
                        // s is copied into situation because a for loop reuses one variable across
                        // iterations; without the copy, every lambda would see the final value of
                        // s.
                        for(int s=0;s<count;s++) { int situation=s; Add(Onboarding.SituationTitles[act-1][s],TrainingCourses.TrainingSupport.ChoosePath,()=>PlayPracticeSituation(act,situation),done >= act ? TrainingCourses.TrainingSupport.Complete : ""); }
                    }
                    Section(TrainingCourses.TrainingSupport.Duels);
                    // The duel row completes at done 4. The refinement rows use act 3's titles at
                    // indices 1 to 3, since the act 3 loop above only shows index 0. These rows
                    // are badged Complete once the advanced yard is done.
                    Add(Onboarding.SituationTitles[3][0], TrainingCourses.TrainingSupport.RedFiresDetail, OnOnboardingMatchChosen, done >= 4 ? TrainingCourses.TrainingSupport.Complete : ""); Section(TrainingCourses.Support.ScholarYard); Add(refinementOpen?TrainingCourses.Support.ScholarYardComplete:TrainingCourses.Support.Locked, TrainingCourses.TrainingSupport.CoreAcrossWorlds, OnOnboardingRequestChosen, refinementOpen?TrainingCourses.TrainingSupport.Complete:""); {for(int s=1;s<4;s++) { int situation=s; Add(Onboarding.SituationTitles[2][s],TrainingCourses.TrainingSupport.ChoosePath,()=>PlayRefinementSituation(situation),refinementOpen?TrainingCourses.TrainingSupport.Complete:""); }} break;
                // One section per TrainingCourse enum value, labelled Start for Basics. Only each
                // course's first row uses a scheme-specific body and carries a badge, which is
                // Completed when done and, for a non-basic course that is not done, the locked
                // text. k copies i for the lambda. Choosing a row requests lesson k, then launches
                // the basic or advanced tutorial chamber.
                case MenuPage.TrainingLessons: heroTitle = FirstSteps.LessonHeading; heroSubtitle = localScheme.ToString(); foreach (TrainingCourse c in Enum.GetValues(typeof(TrainingCourse))) { bool b=c==TrainingCourse.Basics; Section(b?"Start":TrainingCourses.TrainingSupport.NextCourse); string[] t=FirstSteps.Titles(localScheme,c); for(int i=0;i<t.Length;i++) { int k=i; string body=i>0?TrainingCourses.TrainingSupport.LessonBody:b?HomeSupport.Begin:localScheme==ControlScheme.Stakes?HomeSupport.OpenStakes:localScheme==ControlScheme.Freestyle?HomeSupport.OpenFreestyle:HomeSupport.OpenImpulse; Add(t[i],body,()=>{FirstSteps.RequestLesson(k);Launch(b?TrialChamber.TutorialIndex:TrialChamber.AdvancedTutorialIndex);},i==0&&FirstSteps.IsCompleted(localScheme,c)?HomeSupport.Completed:i==0&&!b?FirstSteps.LessonLocked:""); } } break;
                // Continuing to further lessons is offered only after the Basics course; replaying
                // the finished lesson is always offered.
                case MenuPage.TrainingComplete: heroTitle = world.GetComponent<FirstSteps>().CourseTitle + FirstSteps.CompleteHeadingSuffix; if (world.GetComponent<FirstSteps>().Course == TrainingCourse.Basics) Add(FirstSteps.ContinueLessons, world.tuning.stakes ? HomeSupport.NextStakesDetail : world.tuning.freestyle ? FirstSteps.NextFreestyleTip : FirstSteps.NextImpulseTip, FirstSteps.NextLesson); Add(FirstSteps.ReplayLesson, FirstSteps.ReplayLessonDetail, ReplayFinishedLesson); break;
                case MenuPage.FreePlay:
                    heroTitle = HomeSupport.FreePlayTitle;
                    // Each yard's detail ends with its CourtGoals line.
                    Add(HomeSupport.KingsYardTitle, HomeSupport.KingsYardMenuDetail + CourtGoals.Line(ArenaField.Kingdom), OnKingdomFieldChosen);
                    Add(HomeSupport.QueensYardTitle, HomeSupport.QueensYardMenuDetail + CourtGoals.Line(ArenaField.Forest), OnForestFieldChosen, "new");
                    Add(HomeSupport.ObserveDemonsTitle, "Watch a long-distance Hoop demonstration", ObserveDemons, HomeSupport.LockedDebug); Add(HomeSupport.HighSkyTitle, HomeSupport.HighSkyDetail, OpenSkyLeaderboard);
                    HoopChoice(); TimeOfDayChoice();
                    // The energy and heat options are editable unless this is a shared commons
                    // where editing is not allowed; in that case an information row explains why
                    // they are not shown.
                    if (!world.Trials.SharedCommons || world.Trials.CanEditFreePlayOptions) { InfiniteEnergyChoice(); HeatChoice(); }
                    else Info(HomeSupport.SettingsTitle, HomeSupport.CommonsSettingsNote, HomeSupport.CommonsSettingsDetail);
                    break;
                case MenuPage.DeleteReplay: BuildDeleteReplays(ref heroTitle, ref heroSubtitle); break;
                case MenuPage.Trials:
                    heroTitle = "Trials";
                    EnsureTrialVersions();
                    heroSubtitle = CurrentTrialVersion + TrainingCourses.Support.Dash + HomeSupport.ChooseTrial;
                    // Each discipline owns three consecutive trial ids, one per tier, starting at
                    // d * 3; for example, discipline 2 covers ids 6, 7 and 8. A discipline is
                    // skipped when its first tier is unavailable.
                    for (int d = 0; d < DisciplineTitles.Length; d++)
                    {
                        // Copied for the lambda, because d changes as the loop runs.
                        int discipline = d;
                        if (!world.Trials.Available(d * 3)) continue;
                        int cleared = 0;
                        // Counts cleared tiers. Practice-only disciplines show a practice badge
                        // instead of that count.
                        for (int i = 0; i < 3; i++) if (world.Trials.Cleared(d * 3 + i)) cleared++;
                        // The fallback description is used when the trial reports none.
                        Add(DisciplineTitles[d], world.Trials.TrialDescription(d * 3) ?? DisciplineDescriptions[d],
                            () => OpenTrialDiscipline(discipline),
                            world.Trials.PracticeOnly(d * 3) ? HomeSupport.PracticeBadge : cleared + HomeSupport.TierProgressSuffix);
                    }
                    Add(TrainingCourses.Support.Best721, HomeSupport.Best721Detail, OnTrialBestRunsChosen, "");
                    break;
                case MenuPage.TrialRanks:
                    // argument is the discipline index chosen on the Trials page.
                    heroTitle = DisciplineTitles[argument]; EnsureTrialVersions(); heroSubtitle = CurrentTrialVersion + TrainingCourses.Support.Dash + HomeSupport.ChooseTier;
                    for (int i = 0; i < 3; i++)
                    {
                        // Tier i of the discipline has id argument * 3 + i, and its best score is
                        // formatted for display.
                        int id = argument * 3 + i; bool open = world.Trials.Unlocked(id); string score = world.Trials.FormatScore(id, world.Trials.Best(id));
                        // Open tiers show the version, best score and goal, with a practice goal
                        // for practice-only trials. Locked tiers name the previous tier as the one
                        // to clear, carry a Locked badge, and pass the locked flag.
                        Add(TrialChamber.Tiers[i], (world.Trials.TrialDescription(id) ?? DisciplineDescriptions[argument]) + TrainingCourses.Support.Newline + (open ? TrainingCourses.Support.Reach + CurrentTrialVersion + TrainingCourses.Support.Best + score + TrainingCourses.Support.Goal + (world.Trials.PracticeOnly(id)?HomeSupport.PracticeGoal:TrialGoal(id)) : TrainingCourses.Support.Clear + TrialChamber.Tiers[i-1] + HomeSupport.FirstSuffix), ()=>OpenTrialChamber(id), !open?"Locked":world.Trials.PracticeOnly(id)?HomeSupport.PracticeBadge:world.Trials.Cleared(id)?HomeSupport.Cleared:"", !open);
                    }
                    // Practice-only disciplines get no record row, and the earlier-versions row
                    // appears only when older versions exist.
                    if (!world.Trials.PracticeOnly(argument * 3)) Add(TrainingCourses.Support.Record, TrainingCourses.Support.Running + CurrentTrialVersion + TrainingCourses.Support.RecordBreak, OnTrialLeaderboardChosen);
                    if (EarlierTrialVersions().Count > 0) Add(HomeSupport.EarlierVersionsTitle, HomeSupport.EarlierVersionsDetail, OpenTrialHistory);
                    break;
                case MenuPage.TrialHistory:
                    BuildTrialHistory(ref heroTitle, ref heroSubtitle);
                    break;
                case MenuPage.TrialBestRuns:
                    BuildTrialBestRuns(ref heroTitle, ref heroSubtitle);
                    break;
                case MenuPage.SkyLeaderboard:
                    BuildSkyLeaderboard(ref heroTitle, ref heroSubtitle);
                    break;
                case MenuPage.TrialLeaderboard:
                    BuildTrialLeaderboard(ref heroTitle, ref heroSubtitle);
                    break;
                    
                case MenuPage.Settings:
                    heroTitle = "Settings";
                    // Application.version is Unity's application version string.
                    heroSubtitle = HomeSupport.SettingsSubtitle + Application.version;
                    AddReleaseSettings();
                    Add("Preferences", HomeSupport.PreferencesDetail, Preferences);
                    Add(HomeSupport.ControlSetupTitle, HomeSupport.ControlSetupDetail,
                        OnControlsChosen);
                    Add("Camera", "how the camera follows your wizard", OnCameraChosen);
                    Add(HomeSupport.DisplayTitle, "screen, resolution and quality", OnDisplayChosen);
                    Add("Audio", "sound device and volumes", OnAudioChosen);
                    Add(HomeSupport.ProfileAccountTitle, HomeSupport.ProfileAccountDetail,
                        OnAccountChosen);
                    Add(HomeSupport.ResultsGiftsTitle, HomeSupport.ResultsGiftsDetail, Career);
                    Add(HomeSupport.CompetitiveSetupTitle, HomeSupport.CompetitiveSetupDetail,
                        OnPhysicsChosen);
                    Add("Preferences", PlayerAccess.IsAdmin ? HomeSupport.InterfaceAdminDetail : HomeSupport.InterfaceDetail,
                        OnInterfaceChosen);
                    Add("Privacy", HomeSupport.PrivacyDetail, OnPrivacyChosen);
                    AddRestorePreviousSettings();
                    // Only admins get the row that leads to the Convocations page.
                    if (PlayerAccess.IsAdmin)
                        Add(HomeSupport.CreateEditAdminsTitle, HomeSupport.CreateEditAdminsDetail,
                            OnAdminChosen, HomeSupport.ConvocationsBadge);
                    break;
                case MenuPage.Interface:
                    heroTitle = "Preferences";
                    // For the list settings, a positive input moves forward; zero and negative
                    // inputs move back.
                    Choice("Display Names", HomeSupport.DisplayNamesChoiceDetail, () => DisplayNames.Labels[DisplayNames.Setting], i => DisplayNames.Cycle(i>0));
                    Choice("Alerts", HomeSupport.AlertsDetail, () => AlertPreferences.Labels[AlertPreferences.Setting], i => AlertPreferences.Cycle(i > 0));
                    Choice(HomeSupport.KeepAwakeTitle, HomeSupport.KeepAwakeDetail,
                        () => KeepAwake.Labels[KeepAwake.Setting],
                        i => KeepAwake.Setting = (KeepAwake.Options)((((int)KeepAwake.Setting + (i > 0 ? 1 : -1)) % 3 + 3) % 3));
                    Choice(HomeSupport.BugReportsTitle, HomeSupport.BugReportsDetail, () => BugReportPreferences.Labels[BugReportPreferences.Setting], i => BugReportPreferences.Cycle(i > 0));
                    if (PlayerAccess.IsAdmin)
                    {
                        Choice(HomeSupport.DiagnosticsTitle, HomeSupport.DiagnosticsDetail, () => DiagnosticsMode.Labels[DiagnosticsMode.Setting], i => DiagnosticsMode.Cycle(i>0));
                    }
                    // Controller aim ranges from 0.5 to 5 in steps of 0.1.
                    Range("Controller Aim", HomeSupport.ControllerAimDetail, () => world.ControllerAimSensitivity, v => world.ControllerAimSensitivity = v, 0.5f, 5f, 0.1f, "", Value);
                    BuildNameTagRows();
                    break;
                case MenuPage.Admin:
                    heroTitle = "Convocations";
                    heroSubtitle = "what your Court plays, how it plays, and who keeps it";
                    Add("All Convocations", "every named convocation · create or edit", Convocations);
                    Add(HomeSupport.ArenaPresetsTitle, HomeSupport.ArenaPresetsDetail, Arena);
                    {
                        // While tuning is locked here, the publish, history, reset-to-previous and
                        // new-player rows below are disabled and show a busy badge.
                        bool lockedHere = PlayerAccess.TuningLocked(world);
                        Add("Leave Convocation", HomeSupport.LeaveConvocationDetail, SaveConfigurationPublish,
                            world.Networked ? HomeSupport.LeaveConvocationBusy : "", world.Networked || lockedHere);
                        Add(HomeSupport.ConvocationHistoryTitle, HomeSupport.ConvocationHistoryDetail,
                            OpenConfigurationHistory, SettingsHistory.Entries.Count + "/" + SettingsHistory.Capacity, world.Networked || lockedHere);
                        Add(HomeSupport.SettingsHistoryTitle, HomeSupport.SettingsHistoryDetail, OnSettingsHistoryChosen,
                            lockedHere ? HomeSupport.ConvocationBusy : "", lockedHere);
                        Add(HomeSupport.PhysicsDefaultsTitle, HomeSupport.PhysicsDefaultsDetail, OnResetPhysicsChosen);
                        Add(HomeSupport.ServerConvocationTitle,
                            world.Networked && !lockedHere
                                ? HomeSupport.ServerConvocationEnabledDetail : HomeSupport.ServerConvocationLockedDetail,
                            CommitConfiguration,
                            lockedHere ? HomeSupport.ConvocationBusy :
                            world.Networked ? HomeSupport.UpdatingConvocation : HomeSupport.ServerConvocationUnavailable, lockedHere);
                        // A networked admin sees the server's ruleset name as a fixed row with no
                        // action. Otherwise the scheme can be chosen locally.
                        if (world.Networked && PlayerAccess.IsAdmin) Add(TrainingCourses.Support.BotDefinition, HomeSupport.ServerRulesetDetail, null, world.tuning.rulesetName, true);
                        else SchemeChoice();
                        Add(HomeSupport.SimulateNewPlayerTitle,
                            HomeSupport.NewPlayerExperiencesDetail,
                            SimulateFirstContact, lockedHere ? HomeSupport.ConvocationBusy : HomeSupport.ServerConvocationUnavailable, lockedHere);
                    }
                    Choice("Internet-Relayed Duels", "route region-accepted duels when a path is short",
                        () => BeaconDuel.Labels[BeaconDuel.Setting],
                        i => BeaconDuel.Setting = (BeaconDuel.Options)((((int)BeaconDuel.Setting + (i > 0 ? 1 : -1)) % 3 + 3) % 3));
                    Add(HomeSupport.PlayerToolsTitle, HomeSupport.PlayerToolsDetail, OnAdminUtilitiesChosen);
                    break;
                case MenuPage.PlayerOverview: BuildPlayerOverview(ref heroTitle, ref heroSubtitle); break;
                case MenuPage.AdminUtilities:
                    heroTitle = HomeSupport.PlayerToolsTitle;
                    heroSubtitle = TutorialGate.Previewing ? HomeSupport.FirstContactRunning : HomeSupport.LocalTutorialArchives;
                    if (TutorialGate.Previewing) AddUndoNewPlayerPreview();
                    Add(HomeSupport.ResetTutorialRecordsTitle, HomeSupport.ResetTutorialRecordsDetail,
                        ResetTutorial, "", TutorialGate.Previewing || OnlineRoom.Active);
                    break;
                case MenuPage.Privacy:
                    heroTitle = "Privacy";
                    heroSubtitle = HomeSupport.PrivacySubtitle;
                    Choice("Lead Audience", HomeSupport.LeadAudienceDetail, () => LeadAudience.Labels[LeadAudience.Setting], i => LeadAudience.Cycle(i>0));
                    Choice(HomeSupport.DisplayNamesChoiceTitle, HomeSupport.DisplayNamesPrivacyDetail,
                        () => NameAudience.Labels[NameAudience.Setting], i => NameAudience.Cycle(i > 0));
                    Choice(HomeSupport.PartyInvitesTitle, HomeSupport.PartyInvitesDetail,
                        () => PartyInvites.Labels[PartyInvites.Setting],
                        i => PartyInvites.Setting = (PartyInvites.Options)(((int)PartyInvites.Setting + (i > 0 ? 1 : -1) + 3) % 3));
                    Add(HomeSupport.BlockedPlayersTitle, HomeSupport.BlockedPlayersDetail, () => OpenBlockedPlayersMenu(), "");
                    Add(HomeSupport.AllowlistsTitle, HomeSupport.AllowlistsPrivacySummary, OpenAllowlists, "");
                    break;
                case MenuPage.Credits:
                    heroTitle = "Credits";
                    // Credit rows have no action, so choosing them does nothing.
                    Add("Torrinex", HomeSupport.CreditsThanks, null, "");
                    Add("Founded by", HomeSupport.FounderCredit, null, "");
                    Add("Creative Direction", HomeSupport.CreativeDirectionCredit, null, "");
                    break;
                case MenuPage.Bindings:
                    BuildBindings(ref heroTitle, ref heroSubtitle);
                    break;
                case MenuPage.Camera: BuildCamera(ref heroTitle, ref heroSubtitle); break;
                case MenuPage.CameraTuning: BuildCameraTuning(ref heroTitle, ref heroSubtitle); break;
                case MenuPage.ConnectionLine:
                    BuildConnectionLine(ref heroTitle, ref heroSubtitle);
                    break;
                case MenuPage.Controls:
                    heroTitle = HomeSupport.ControlSetupTitle;
                    Add(HomeSupport.BindButtonsTitle, HomeSupport.BindButtonsDetail, OnBindingsChosen);
                    Add(HomeSupport.Sensitivity, HomeSupport.SensitivityDetail, OnSensitivityChosen);
                    Choice(HomeSupport.AutomaticAssistTitle, HomeSupport.AutomaticAssistDetail, () => SoftLockAssist.Labels[SoftLockAssist.Setting], i => SoftLockAssist.Cycle(i>0));
                    Choice(HomeSupport.VibrationTitle, HomeSupport.VibrationDetail, () => ControllerRumble.Labels[ControllerRumble.Setting], i => ControllerRumble.Cycle(i > 0));
                    Choice(HomeSupport.ConnectionLineTitle, HomeSupport.ConnectionLineDetail, () => ConnectionLine.Labels[ConnectionLine.Setting], i => ConnectionLine.Cycle(i > 0));
                    Choice(HomeSupport.InputOverlayTitle, HomeSupport.InputOverlayDetail, () => InputOverlay.Labels[InputOverlay.Setting], i => InputOverlay.Cycle(i>0));
                    // The Choice row keeps cycling the overlay option, but its confirm action is
                    // replaced so choosing the row opens the overlay page.
                    rows[rows.Count - 1].action = OnInputOverlayChosen;
                    Add(HomeSupport.UseControllerLayoutTitle, HomeSupport.UseControllerLayoutDetail, OnGuideFromControlsChosen);
                    Add("Trials", "personal spell challenges", OnTrialsChosen);
                    break;
                case MenuPage.InputOverlay:
                    BuildInputOverlay(ref heroTitle, ref heroSubtitle);
                    break;
                case MenuPage.Sensitivity:
                    // Freestyle adds its own look and range rows, and each scheme lists the camera
                    // preference indices it shows, in display order. An index is skipped if it has
                    // no label or if its maximum is not above its minimum. Each setter writes the
                    // value and reapplies the local wizard's view settings immediately. The
                    // display mode is inverted for 11, per side for 6, 8, 9 and 13, and a plain
                    // value for other indices of 6 and above.
                    heroTitle = HomeSupport.Sensitivity; if (world.tuning.freestyle) { AddChaseLookSpeed(); AddPersonalRange(0); AddPersonalRange(1); } var indices = world.tuning.freestyle ? new[] { 6, 13, 8, 9 } : new[] { 7, 12, 6, 13, 10, 11, 8, 9 }; foreach (int index in indices) { int i=index; if (i >= CameraPreferences.Labels.Length || CameraPreferences.Maximum[i] <= CameraPreferences.Minimum[i]) continue; var camera = world.LocalWizard.view.Settings; Range(CameraPreferences.Labels[i], CameraHint(i), ()=>camera.Get(i), v=>{ camera.Set(i,v); world.LocalWizard.view.ApplySettings(); }, CameraPreferences.Minimum[i], CameraPreferences.Maximum[i], CameraPreferences.Step[i], "", i==11?HomeSupport.InvertedValue:i==6||i==8||i==9||i==13?HomeSupport.PerSideValue:i>=6?Value:HomeSupport.NormalValue); } Add(HomeSupport.PreviewTitle, HomeSupport.PreviewDetail, OnFreePlayChosen); break;
                case MenuPage.SoundReview:
                    heroTitle = HomeSupport.ReviewChanges;
                    // With unpublished edits, the subtitle shows their count and either the
                    // private preview version or that a preview is being created. Otherwise it
                    // names the published mix.
                    heroSubtitle = sound.LocalSoundEdits.Count != 0
                        ? sound.LocalSoundEdits.Count + HomeSupport.UnpublishedSoundNoteSuffix
                            + (sound.SoundReviewReady ? HomeSupport.PrivatePreviewFragment + sound.SoundReviewVersion : HomeSupport.CreatingPreview)
                        : HomeSupport.SoundMixSameAsPublished + sound.SoundMixName;
                    BuildSoundReview();
                    break;
                case MenuPage.SoundMixer:
                    heroTitle = HomeSupport.SoundMix;
                    heroSubtitle = sound.SoundMixName;
                    BuildSoundMixer();
                    break;
                case MenuPage.SoundGroup:
                    heroTitle = soundGroup;
                    heroSubtitle = sound.SoundMixName;
                    BuildSoundGroup();
                    break;
                case MenuPage.SoundTuning:
                    heroTitle = soundTuning;
                    heroSubtitle = SoundLibrary.Definition(soundSlot).label;
                    BuildSoundTuning();
                    break;
                case MenuPage.SoundSlot:
                    heroTitle = SoundLibrary.Definition(soundSlot).label;
                    heroSubtitle = soundSlot;
                    BuildSoundSlot();
                    break;
                case MenuPage.Audio:
                    heroTitle = "Audio";
                    Choice("Sound device", HomeSupport.ListCheckedWhenSettingsOpen, () => sound.Device, i=>sound.CycleDevice(i>0));
                    // Both volumes range from 0 to 100 in steps of 5 percent.
                    Range("Duel sounds", HomeSupport.DuelSoundsAudioDetail, ()=>sound.Sfx, v=>sound.Sfx=v, 0, 100, 5, HomeSupport.Percent, HomeSupport.NormalValue);
                    Range("Spell sounds", HomeSupport.SpellSoundsAudioDetail, ()=>sound.Spell, v=>sound.Spell=v, 0, 100, 5, HomeSupport.Percent, HomeSupport.NormalValue);
                    break;
                case MenuPage.Display:
                    heroTitle = HomeSupport.DisplayTitle;
                    heroSubtitle = GraphicsStatus();
                    BuildGraphicsRows();
                    break;
                // pages sets the display order of the physics categories. Each is skipped unless
                // its tuning flag is on: 20 and above need stakes, 14 and 15 need intercept, 16 to
                // 18 need hearth, 19 needs impulse, and 13 needs freestyle. Since && binds tighter
                // than ||, each clause stands alone. A section header precedes the first category
                // of each group, and each row opens its category in the physics lab.
                case MenuPage.Physics: heroTitle = HomeSupport.CompetitiveSetupTitle; heroSubtitle = TrainingCourses.TrainingSupport.ConvocationPrefix + world.ConfigurationVersion; if (world.Networked) Add(HomeSupport.ArenaPresetTitle, HomeSupport.ArenaPresetDetail, null, HomeSupport.ArenaPresetBadge, false); int[] pages = {20,21,22,23,24,25,19,16,17,18,14,15,0,2,7,12,9,13,3,4,10,8,5,6,11}; for(int p=0;p<pages.Length;p++) { int k=pages[p]; if(k>=20&&!world.tuning.stakes||(k==14||k==15)&&!world.tuning.intercept||k>=16&&k<=18&&!world.tuning.hearth||k==19&&!world.tuning.impulse||k==13&&!world.tuning.freestyle) continue; if(k==20) Section(HomeSupport.StakesSettings); if(k==19) Section(HomeSupport.ImpulseSettings); if(k==16) Section(HomeSupport.HearthSettings); if(k==14) Section(HomeSupport.InterceptSettings); if(k==0) Section(HomeSupport.WizardMovementSettings); if(k==9) Section(HomeSupport.EssenceHoldSettings); if(k==3) Section(HomeSupport.HopBoostingSettings); if(k==8) Section(HomeSupport.HoopSettings); Add(PhysicsLab.CategoryName(k, world.tuning.freestyle), HomeSupport.OpenSlidersPrefix + PhysicsLab.CategoryName(k, world.tuning.freestyle).ToLowerInvariant() + HomeSupport.SettingsSuffix, ()=>world.physicsLab.Open(k)); } Add(HomeSupport.GameRulesTitle, HomeSupport.GameRulesDetail, GameRules); break;
                // The subtitle names the adopted ruleset when it applies now, or the scheme being
                // selected otherwise.
                case MenuPage.RulesetPicker: heroTitle = TrainingCourses.Support.BotDefinition; heroSubtitle = rulesetAppliesNow?TrainingCourses.TrainingSupport.AdoptedPrefix+world.tuning.rulesetName+TrainingCourses.TrainingSupport.AdoptedSuffix:TrainingCourses.TrainingSupport.SelectingPrefix+RulesetLabel(localScheme)+TrainingCourses.Support.Dash; BuildRulesetPicker(); break;
                case MenuPage.SettingsHistory:
                    heroTitle = HomeSupport.SettingsHistoryTitle;
                    // A pending history notice replaces the default subtitle.
                    heroSubtitle = string.IsNullOrEmpty(settingsHistoryNotice)
                        ? HomeSupport.TechnicalHistoryLimit : settingsHistoryNotice;
                    BuildSettingsHistory();
                    break;
                case MenuPage.ConfigurationRelease:
                    heroTitle = HomeSupport.ReviewChanges;
                    heroSubtitle = HomeSupport.ComparingToConfigurationPrefix + configurationBase;
                    BuildConfigurationRows();
                    break;
                case MenuPage.ConfigurationHistory:
                    heroTitle = HomeSupport.ConvocationHistoryTitle;
                    heroSubtitle = HomeSupport.OldestChangesFirst;
                    BuildConfigurationHistory();
                    break;
                case MenuPage.GameRules:
                    heroTitle = HomeSupport.GameRulesTitle;
                    heroSubtitle = TrainingCourses.TrainingSupport.ConvocationPrefix + world.ConfigurationVersion;
                    // Match clock: 30 to 1800 s in steps of 30. Round end: 0 to 15 s in steps of
                    // 0.5. Overtime: 30 to 600 s in steps of 15.
                    Range(HomeSupport.MatchClock, HomeSupport.MatchClockDetail, () => world.Trials.Match.Length, v => world.Trials.Match.Length = v, 30, 1800, 30, HomeSupport.Seconds, HomeSupport.NormalValue);
                    Range(HomeSupport.RoundEnd, HomeSupport.RoundEndDetail, () => world.Trials.Match.RoundEnd, v => world.Trials.Match.RoundEnd = v, 0, 15, 0.5f, HomeSupport.Seconds, HomeSupport.NormalValue);
                    Range(HomeSupport.Overtime, HomeSupport.OvertimeRuleDetail, () => world.Trials.Match.OvertimeLength, v => world.Trials.Match.OvertimeLength = v, 30, 600, 15, HomeSupport.Seconds, HomeSupport.NormalValue);
                    break;
                // argument is the physics category and is also stored as the physics page.
                // Category 0 adds gravity and intensity sliders whose setters clamp to 0 to 1
                // again. Row 143 cycles a direction. Row 99 cycles quality forward with +1 and
                // backward with +2 mod 3, which avoids negative remainders. Toggle rows flip their
                // value, and choosing one requests a physics change for that row. Other rows are
                // ranges, with row 13 limited to 100 in steps of 1 and row 10 shown inverted.
                case MenuPage.PhysicsValues: heroTitle = PhysicsLab.CategoryName(argument, world.tuning.freestyle); heroSubtitle = argument==13?HomeSupport.PhysicsFieldConfigured:HomeSupport.DangerousPhysicsConfirm; world.Physics.Page=argument; if(argument==0){Range(HomeSupport.PlayerGravity,HomeSupport.PlayerGravityDetail,()=>world.whiteGravityGlide.GravityScale,v=>world.whiteGravityGlide.GravityScale=Mathf.Clamp(v,0,1),0,1,.05f,"",HomeSupport.NormalValue);Range(HomeSupport.BrightIntensity,HomeSupport.BrightIntensityDetail,()=>world.whiteGravityGlide.BrightIntensity,v=>world.whiteGravityGlide.BrightIntensity=Mathf.Clamp(v,0,1),0,1,.05f,"",HomeSupport.NormalValue);} foreach(int i in PhysicsLab.CategoryRows(argument, world.tuning.freestyle)) { int k=i; if(k==143) Choice(PhysicsLab.Label(k, false),PhysicsLab.Hint(k, false),()=>PhysicsLab.TravelName(world.tuning.travelingHoopDirection),v=>world.tuning.cycleMovingHoopDirection(v>0)); else if(k==99) Choice(PhysicsLab.Label(k, world.tuning.freestyle),PhysicsLab.Hint(k, world.tuning.freestyle),()=>PhysicsLab.QualityName(world.tuning.travelingHoopQuality),v=>world.tuning.travelingHoopQuality=(TravelingHoopQuality)(((int)world.tuning.travelingHoopQuality+(v>0?1:2))%3)); else if(PhysicsLab.IsToggle(k)) { Choice(PhysicsLab.Label(k, world.tuning.freestyle),PhysicsLab.Hint(k, world.tuning.freestyle),()=>PhysicsLab.ToggleText(k),v=>PhysicsLab.SetToggle(k,PhysicsLab.Get(k)==0));rows[rows.Count-1].action=()=>RequestPhysicsChange(new[]{k},HomeSupport.ChangeTechnicalSetting);} else Range(PhysicsLab.Label(k, world.tuning.freestyle),PhysicsLab.Hint(k, world.tuning.freestyle),()=>world.physicsLab.Value(k),v=>world.physicsLab.SetValue(k,v,false),PhysicsLab.Minimum[k],k==13?100:PhysicsLab.Maximum[k],k==13?1:PhysicsLab.Step[k],PhysicsLab.Unit(k),k==10?HomeSupport.InvertedValue:HomeSupport.NormalValue);} break;
                case MenuPage.PracticeStats:
                    heroTitle = HomeSupport.ProgressionSpeedTitle;
                    heroSubtitle = HomeSupport.ProgressionSpeedDetail;
                    // When progression scaling is off, all three sliders show the disabled hint
                    // but stay adjustable.
                    var statsHint = world.tuning.progressionScaling ? HomeSupport.SchemeValue : HomeSupport.ProgressionDisabledDetail;
                    // Each progression level ranges from 0 to 100 in steps of 5 percent.
                    Range(HomeSupport.ProgressionHeight, statsHint, ()=>world.tuning.heightLevel,v=>world.tuning.setHeightLevel(v),0,100,5,HomeSupport.Percent,HomeSupport.NormalValue);
                    Range(HomeSupport.ProgressionMovement, statsHint, ()=>world.tuning.movementLevel,v=>world.tuning.setMovementLevel(v),0,100,5,HomeSupport.Percent,HomeSupport.NormalValue);
                    Range(HomeSupport.ProgressionMana, statsHint, ()=>world.tuning.manaLevel,v=>world.tuning.setManaLevel(v),0,100,5,HomeSupport.Percent,HomeSupport.NormalValue);
                    Add(HomeSupport.ResetTitle, HomeSupport.ResetDetail, ResetStats); break;
                // Stakes controls use their own guide. Otherwise the freestyle tips come first,
                // then one information row per GameAction value, tagged with its binding action,
                // and a closing roll row. None of these rows has an action.
                case MenuPage.Guide: heroTitle = TrainingCourses.TrainingSupport.ControllerLayoutTitle; Add(HomeSupport.BindButtonsTitle, TrainingCourses.TrainingSupport.BindingsRedirect, () => OnBindingsChosen()); if (world.tuning.StakesControls) BuildStakesGuide(); else { if(world.tuning.freestyle) Add(TrainingCourses.TrainingSupport.SmallAdjustments,TrainingCourses.TrainingSupport.SmallAdjustmentsDetail,null,"",false); if(world.tuning.freestyle) Add(TrainingCourses.TrainingSupport.FreeAirRoll,TrainingCourses.TrainingSupport.FreeAirRollPrefix+ControlBindings.Hint(GameAction.FreeAirRoll)+TrainingCourses.TrainingSupport.RollLeft+ControlBindings.Hint(GameAction.RollLeft)+TrainingCourses.TrainingSupport.RollRight+ControlBindings.Hint(GameAction.RollRight)+TrainingCourses.TrainingSupport.Surge+ControlBindings.Hint(GameAction.Surge)+TrainingCourses.TrainingSupport.UsingControls,null,"",false); if(world.tuning.freestyle) Add("Browse and map buttons", "Open the full custom layout and limit each function to one button.",null,"",false); foreach (GameAction a in Enum.GetValues(typeof(GameAction))) {Add(ControlBindings.ActionName(a,world.tuning.ImpulsePull,world.tuning.freestyle),ControlBindings.Hint(a),null,"",false);rows[rows.Count-1].bindingAction=a;} Add(TrainingCourses.TrainingSupport.RollCannonTitle, world.tuning.ImpulsePull?TrainingCourses.TrainingSupport.RollCannonImpulse:TrainingCourses.TrainingSupport.RollCannonDefault,null,"",false);} break;
                case MenuPage.Pause:
                    // Spectators get the network page instead of the normal pause menu.
                    if (OnlineRoom.Watching) { BuildNetworkPage(ref heroTitle, ref heroSubtitle); break; }
                    heroTitle = "Pause";
                    heroSubtitle = ActivityName();
                    var lesson = world.GetComponent<FirstSteps>();
                    var study = world.GetComponent<Onboarding>();
                    Add(HomeSupport.ContinueTitle, "", Close);
                    // Standing down is offered only in a rotation room while the party's rotation
                    // is active.
                    if (OnlineRoom.Active && OnlineRoom.Instance.RotationRoom && (PartyService.Instance?.RotationActive ?? false))
                        Add(TrainingCourses.Support.PauseStand, HomeSupport.PauseStandDetail, RotationStandDown);
                    if (PartyService.Instance != null && PartyService.Instance.Away)
                        Add("Rejoin Party", PartyService.Instance.LeaderName + " · " + PartyService.Instance.Where + HomeSupport.RejoinPrefix, RejoinParty);
                    // During the onboarding duel, each restart option abandons the duel before
                    // starting something else.
                    if (OnboardingMatch.Active != null)
                    {
                        Add("Repeat Duel", "another real first duel", () => { OnboardingMatch.Active?.Abandon(); PlayOnboardingSituation(); });
                        Add(HomeSupport.ActOneResultsTitle, HomeSupport.ActOneResultsDetail, () => { OnboardingMatch.Active?.Abandon(); world.BeginLocalPlay(ActOneResults.Story); });
                        Add("Settings", "any settings you use now stay for your Hoop Duel", OnSettingsChosen);
                        Add(TrainingCourses.TrainingSupport.Home, HomeSupport.ReturnHomeDetail, ReturnHome);
                    }
                    else
                    {
                        if (study.Active)
                        {
                            // Skipping or restarting a phase picks the next page from whether the
                            // study finished, heals everyone, stamps the skip with unscaled time
                            // so a paused timescale does not affect it, and schedules a rebuild.
                            Add(HomeSupport.SkipRestartTitle, HomeSupport.SkipRestartDetail, () => {
                                    Page = study.Finished ? MenuPage.PracticeYard : MenuPage.Training;
                                PlayerMotion.HealAll();
                                lastPhaseSkip = Time.unscaledTime;
                                RebuildSoon(); });
                            Add(HomeSupport.PracticeYardTitle, HomeSupport.PracticeYardDetail, ReturnHome);
                        }
                        else if (lesson.Active)
                        {
                            Add(HomeSupport.RestartLessonTitle, HomeSupport.RestartLessonDetail, () => { lesson.RetryLesson(); Close(); });
                            Add(HomeSupport.ReplayLesson, HomeSupport.ReplayLessonDetail, Lessons);
                            // The Basics course returns to First Steps; any other course goes to
                            // the Practice Yard.
                            Add(HomeSupport.FirstStepsTitle, TrainingCourses.TrainingSupport.ChooseAnotherTraining, () => { if (lesson.Course == TrainingCourse.Basics) FirstSteps.Open(); else OnPracticeYardChosen(); });
                        }
                        else if (!world.Networked)
                        {
                            Add("Restart", "Hoop / spell positions reset in place", Restart);
                            if (world.Trials.Active)
                                Add("Choose Another Trial", "return from this sandbox to Trials", OpenTrials);
                        }
                        if (world.Trials.CanEditFreePlayOptions) { InfiniteEnergyChoice(); HeatChoice(); }
                        Add(HomeSupport.SettingsTitle, HomeSupport.PauseSettingsDetail, OnSettingsChosen);
                        // The exit row follows a precedence chain: report the lesson, stay and
                        // spectate when leaving keeps the team playing, leave an unfinished duel
                        // with its penalty text, leave a finished or free-play game, or go home
                        // when offline.
                        if (lesson.Active)
                            Add(HomeSupport.ReportLessonTitle, HomeSupport.ReportLessonDetail, ReportLesson);
                        else if (world.Networked && OnlineRoom.Instance.LeavingKeepsTeamPlaying)
                            Add("Stay & Spectate", "Freestyle keeps the room running — a seat opens for the first to join", OnLeaveRoomChosen);
                        else if (world.Networked && !world.Trials.Match.Finished && !OnlineRoom.Instance.FreePlay)
                            Add(HomeSupport.LeaveDuelTitle, LeavePenaltyText, OnLeaveRoomChosen);
                        else if (world.Networked)
                            Add("Leave Game", HomeSupport.LeaveGameDetail, OnLeaveRoomChosen);
                        else Add(HomeSupport.HomeTitle, HomeSupport.HomePauseDetail, ReturnHome);
                    }
                    break;
                case MenuPage.Results:
                    var trials = world.Trials;
                    // Title precedence is new record, then practice complete, then passed, then
                    // failed.
                    heroTitle = trials.NewRecord ? HomeSupport.NewRecord : trials.PracticeTrial ? HomeSupport.PracticeComplete : trials.Passed ? HomeSupport.TrialPassed : HomeSupport.TrialFailed;
                    heroSubtitle = ActivityName();
                    // A passed trial offers the next trial while the next id is below 24, and
                    // otherwise the return to Trials; a failed trial just offers Return.
                    Add(trials.Passed ? trials.NextTrial(trials.Current) < 24 ? HomeSupport.NextTrial : TrainingCourses.Support.ReturnToTrials : "Return", trials.ResultMessage, TrialVictoryReturn, "");
                    // A clean-run replay is offered only for passed trials.
                    if (trials.Passed) Add(HomeSupport.ReplayCleanRunTitle, HomeSupport.ReplayCleanRunDetail, WatchTrialReplay);
                    Add("Trial Chamber", "attempt again", () => Launch(trials.Current));
                    break;
            }
            float topY = 0f;
            // Each row's top is the end of the previous row plus its own gap. For example, gaps of
            // 0 and 20 put the tops at 0 and RowStride + 20.
            foreach (var row in rows) { row.top = topY + row.gap; topY = row.top + RowStride; }
            // The content height is the stacked total less 8, floored at zero so a page with no
            // rows has zero height.
            content.sizeDelta = new Vector2(0, Mathf.Max(0, topY - 8f)); heading.text = heroTitle; subtitle.text = heroSubtitle;
            breadcrumb.text = Breadcrumb();
            LayoutPage();
            LayoutNetworkPage();
            // The spinner is a child of the panel rather than of the content, so the content
            // teardown above does not remove it; it is found by name and destroyed on every build.
            var checkRect = panel.Find("AccountLoading");
            if (checkRect != null) { checkRect.gameObject.SetActive(false); Destroy(checkRect.gameObject); }
            // Shown while an account page is working or the account service is busy, and always on
            // Journey.
            if (AccountPage && (accountWorking || PlayFabAccount.Instance.Busy) || Page == MenuPage.Journey)
            {
                Graphic spinner = Rect("AccountLoading", panel, 72f, 183f, 22f, 22f).gameObject.AddComponent<ShopLoadingSpinner>();
                spinner.color = Teal;
                spinner.raycastTarget = false;
                // The subtitle is moved right and resized to make room beside the spinner.
                subtitle.rectTransform.anchoredPosition = new Vector2(106f, -181f);
                subtitle.rectTransform.sizeDelta = new Vector2(680f, 50f);
            }
            RefreshHomeCharacter();
            BuildReleaseCard();
            ReadShopDiscovery();
            BuildShopNotice();
            // Keeps the old selection when it is still in range, otherwise clamps it to the last
            // row. For example, 7 with five rows becomes 4, and an empty page gives 0.
            Selection = Mathf.Clamp(Selection, 0, Mathf.Max(0, rows.Count - 1));
            for (int i = 0; i < rows.Count; i++) BuildRow(rows[i], i);
            // Canvases are updated before Focus so the new rows have their final layout when the
            // selection is focused and scrolled into view.
            Canvas.ForceUpdateCanvases();
            Focus(Selection, true);
            UpdateFooter();
        }
    }
}
