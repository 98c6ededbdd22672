/*
 * Handles the rows of the game menu: each row action either moves between menu pages, starts a
 * mode through Launch, or reads and changes a setting. Chooser rows take a step of +1 or -1 and
 * wrap around a fixed set of values. Toggle rows flip a flag on the local wizard's view settings
 * and then call ApplySettings so the change takes effect. Slider rows convert between the 0 to 100
 * scale the rows use and the 0 to 1 fractions that are stored. Actions that destroy or give up
 * something go through Confirm and do their work only in its callback.
 */
using System;
using PlayFab.ClientModels;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Torrinex {
public sealed partial class GameMenu : MonoBehaviour {
   /// <summary>
   /// Uses unscaled time, so the recorded moment is not affected by Time.timeScale changes such as
   /// a paused or slowed game.
   /// </summary>
   void MarkCastingExit() {
      castingExitAt = Time.unscaledTime;
   }
   /// <summary>
   /// Appends the goals line on its own line only when CourtGoals returns text, so a field without
   /// one gets no trailing newline.
   /// </summary>
   internal static string FieldDescription(ArenaField f) {
      string line = CourtGoals.Line(f);
      return ArenaFields.Description(f) + (line.Length > 0 ? "\n" + line : "");
   }
   void OnRoomChosen() { ShowRoot(MenuPage.Room); }
   void OnPlayChosen() { Navigate(MenuPage.Play); }
   void OnTrainingChosen() { Navigate(MenuPage.Training); }
   void OnCollectionChosen() { wardrobeEntry = "Collection"; OpenCollection(); }
   void OnOddmentsChosen() { wardrobeEntry = "Oddments"; OpenOddments(); }
   void OnProfileChosen() { Navigate(MenuPage.Profile); }
   void OnSettingsChosen() { Navigate(MenuPage.Settings); }
   void OnQuitChosen() { Confirm("Quit", "Close Torrinex?", Quit); }
   /// <summary>
   /// Sets the origin page before navigating and clears any old room error so a stale message does
   /// not show on the Online page.
   /// </summary>
   void OnOnlineChosen() {
      onlineOrigin = MenuPage.Online;
      OnlineRoom.Get().ClearError();
      Navigate(MenuPage.Online);
   }
   void OnDuelSetupChosen() { Navigate(MenuPage.DuelSetup); }
   void OnWatchChosen() { OnlineRoom.Get().ClearError(); Navigate(MenuPage.Watch); }
   string DuelOpponentLabel() {
      return duelOpponent == SecondPlayerMode.Gamepad ? "2nd player · controller" : duelLearned ? "Sparring: learned" : "Sparring: baseline";
   }
   /// <summary>
   /// Cycles through three choices in the order 0 baseline sparring, 1 learned sparring, 2
   /// controller. Adding 2 mod 3 is one step back. From controller (2), going forward gives (2+1)%3
   /// = 0. When learned sparring is not allowed, step 1 is skipped in the direction of travel: from
   /// 0 going forward, 1 becomes 2, and from 2 going back, 1 becomes 0. Both fields are written
   /// from the final order, and the page is rebuilt to show the new label.
   /// </summary>
   void CycleDuelOpponent(int d) {
      int order = ((duelOpponent == SecondPlayerMode.Gamepad ? 2 : duelLearned ? 1 : 0) + (d < 0 ? 2 : 1)) % 3;
      if (order == 1 && !LearnedOpponent.Allowed)
         order = d < 0 ? 0 : 2;
      duelOpponent = order == 2 ? SecondPlayerMode.Gamepad : SecondPlayerMode.Bot;
      duelLearned = order == 1;
      BuildPage();
   }
   string DuelBotTeamsLabel() { return LocalBotTeams.Label(duelBotTeams); }
   /// <summary>
   /// Wraps over five team options, where adding 4 is one step back (0 becomes 4). The team size is
   /// set from the chosen option each time so the two values always agree.
   /// </summary>
   void CycleDuelBotTeams(int d) {
      duelBotTeams = (duelBotTeams + (d < 0 ? 4 : 1)) % 5;
      duelTeamSize = LocalBotTeams.Size(duelBotTeams);
      BuildPage();
   }
   string DuelDifficultyLabel() { return SparringOpponents.Label(duelDifficulty); }
   void OnPracticeYardChosen() { Navigate(MenuPage.PracticeYard); }
   void OnPracticeYardFromTrainingChosen() { Navigate(MenuPage.PracticeYard); }
   /// <summary>
   /// Requests the lesson before Launch, so it is already set when the launch runs.
   /// </summary>
   void OnFirstLessonChosen() { FirstSteps.RequestLesson(0); Launch(26); }
   void OnTrialsChosen() { Navigate(MenuPage.Trials); }
   void OnFreePlayChosen() { Navigate(MenuPage.FreePlay); }
   void OnGuideChosen() { Navigate(MenuPage.Guide); }
   /// <summary>
   /// Resets the root to Home and moves to Play before the party's solo search starts, so the menu
   /// is on the Play page while it runs.
   /// </summary>
   void OnSoloMatchFromHomeChosen() { ShowRoot(MenuPage.Home); Navigate(MenuPage.Play); OnlineRoom.Get().FindSoloMatchFromParty(world); }
   /// <summary>
   /// Takes the same steps as choosing Play and then Online, including setting the origin and
   /// clearing errors, and then opens the CreateRoom page on top of them.
   /// </summary>
   void OnCreateRoomFromHomeChosen() { ShowRoot(MenuPage.Home); Navigate(MenuPage.Play); onlineOrigin = MenuPage.Online; OnlineRoom.Get().ClearError(); Navigate(MenuPage.Online); Navigate(MenuPage.CreateRoom); }
   void OnOnboardingLessonChosen() { Onboarding.Request(3, 1); Launch(26); }
   void OnFreePlayFromHomeChosen() { ShowRoot(MenuPage.Home); Navigate(MenuPage.Training); Navigate(MenuPage.FreePlay); }
   void OnTrialsFromHomeChosen() { ShowRoot(MenuPage.Home); Navigate(MenuPage.Training); Navigate(MenuPage.Trials); }
   void OnHomeChosen() { ShowRoot(MenuPage.Home); }
   /// <summary>
   /// When RequireAccount returns true, the handler stops without selecting a ruleset or starting
   /// anything.
   /// </summary>
   void OnOnboardingMatchChosen() {
      if (RequireAccount())
         return;
      // The session flag and ruleset are set before the onboarding match starts.
      HasSession = true;
      Ruleset.Select(localScheme);
      OnboardingMatch.Start(world);
   }
   void OnOnboardingRequestChosen() {
      Onboarding.Request(3, 1);
      Launch(26);
   }
   void OnFirstLessonFieldChosen() {
      FirstSteps.RequestLesson(0);
      Launch(31);
   }
   void OnFreePlayRootChosen() { ShowRoot(MenuPage.FreePlay); }
   void OnKingdomFieldChosen() { GameSession.SessionField = ArenaField.Kingdom; Launch(32); }
   void OnForestFieldChosen() { GameSession.SessionField = ArenaField.Forest; Launch(32); }
   void OnPracticeLaunchChosen() { Launch(24); }
   void OnTrialBestRunsChosen() { Navigate(MenuPage.TrialBestRuns); }
   void OnTrialLeaderboardChosen() { OpenTrialLeaderboard(argument * 3, null); }
   void OnAccountChosen() { Navigate(MenuPage.Account); }
   void OnControlsChosen() { Navigate(MenuPage.Controls); }
   void OnCameraChosen() { Navigate(MenuPage.Camera); }
   void OnDisplayChosen() { Navigate(MenuPage.Display); }
   void OnAudioChosen() { Navigate(MenuPage.Audio); }
   void OnInterfaceChosen() { Navigate(MenuPage.Interface); }
   void OnPrivacyChosen() { Navigate(MenuPage.Privacy); }
   void OnAdminChosen() { Navigate(MenuPage.Admin); }
   string ReducedMotionLabel() { return world.LocalWizard.view.Settings.reducedMotion ? "On" : "Off"; }
   /// <summary>
   /// The direction argument is ignored, so stepping either way flips the value. ApplySettings must
   /// follow each change for it to take effect.
   /// </summary>
   void ToggleReducedMotion(int d) {
      world.LocalWizard.view.Settings.reducedMotion = !world.LocalWizard.view.Settings.reducedMotion;
      world.LocalWizard.view.ApplySettings();
   }
   string FreePlayGoalsLabel() { return world.LocalWizard.view.Settings.freePlayGoals ? "On" : "Off"; }
   void ToggleFreePlayGoals(int a) {
      world.LocalWizard.view.Settings.freePlayGoals = !world.LocalWizard.view.Settings.freePlayGoals;
      world.LocalWizard.view.ApplySettings();
   }
   string GoalSpeedUnitLabel() { return world.LocalWizard.view.Settings.goalSpeedMph ? "mph" : "Raw"; }
   void ToggleGoalSpeedUnit(int a) {
      world.LocalWizard.view.Settings.goalSpeedMph = !world.LocalWizard.view.Settings.goalSpeedMph;
      world.LocalWizard.view.ApplySettings();
   }
   float StrikeVectorScaleValue() { return world.LocalWizard.view.Settings.strikeVectorScale; }
   /// <summary>
   /// The value is clamped before it is stored, so out-of-range slider input never reaches the
   /// settings.
   /// </summary>
   void ChangeStrikeVectorScale(float v) {
      world.LocalWizard.view.Settings.strikeVectorScale = CameraPreferences.ClampStrikeVectorScale(v);
      world.LocalWizard.view.ApplySettings();
   }
   void OnPlayerOverviewChosen() { nextOverviewPoll = 0; Navigate(MenuPage.PlayerOverview); }
   void OnCameraTuningChosen() { Navigate(MenuPage.CameraTuning); }
   void OnSettingsHistoryChosen() { Navigate(MenuPage.SettingsHistory); }
   void OnGameRulesChosen() { Navigate(MenuPage.GameRules); }
   void OnSoundMixerChosen() { Navigate(MenuPage.SoundMixer); }
   void OnPhysicsChosen() { Navigate(MenuPage.Physics); }
   void OnPracticeStatsChosen() { Navigate(MenuPage.PracticeStats); }
   void OnAdminUtilitiesChosen() { Navigate(MenuPage.AdminUtilities); }
   void OnResetPreferencesChosen() {
      // The reset runs only in the Confirm callback. Afterwards the session flag is cleared and
      // the menu returns to Home.
      Confirm("Reset preferences", "Restore the options that ship with the game? All settings, aims and custom scores return to their defaults.", () => {
         TutorialGate.Preview();
         HasSession = false;
         ShowRoot(MenuPage.Home);
      });
   }
   void OnCreditsChosen() { Navigate(MenuPage.Credits); }
   void OnBindingsChosen() { Navigate(MenuPage.Bindings); }
   void OnInputOverlayChosen() { Navigate(MenuPage.InputOverlay); }
   string RumbleLabel() { return world.LocalWizard.view.Settings.rumble ? "On" : "Off"; }
   void ToggleRumble(int d) {
      world.LocalWizard.view.Settings.rumble = !world.LocalWizard.view.Settings.rumble;
      world.LocalWizard.view.ApplySettings();
   }
   /// <summary>
   /// Any value above 1 reads as Full.
   /// </summary>
   string ShakeLabel() {
      switch (world.LocalWizard.view.Settings.shake) {
      case 0: return "Off";
      case 1: return "Low";
      default: return "Full";
      }
   }
   void CycleShake(int d) {
      // Adding 3 before the modulo keeps the result non-negative when stepping back: 0 with d = -1
      // gives (0 - 1 + 3) % 3 = 2, which is Full.
      world.LocalWizard.view.Settings.shake = (world.LocalWizard.view.Settings.shake + d + 3) % 3;
      world.LocalWizard.view.ApplySettings();
   }
   string InvertYLabel() { return world.LocalWizard.view.Settings.invertY ? "On" : "Off"; }
   void ToggleInvertY(int d) {
      world.LocalWizard.view.Settings.invertY = !world.LocalWizard.view.Settings.invertY;
      world.LocalWizard.view.ApplySettings();
   }
   void OnSensitivityChosen() { Navigate(MenuPage.Sensitivity); }
   void OnGuideFromControlsChosen() { Navigate(MenuPage.Guide); }
   string SoundLabel() { return sound.Muted ? "Muted" : "On"; }
   void ToggleSoundMute(int d) { sound.ToggleMute(); }
   /// <summary>
   /// Levels are stored as fractions and shown as percentages: 0.5 shows as 50, and a slider value
   /// of 50 is stored as 0.5.
   /// </summary>
   float MusicLevelValue() { return sound.MusicLevel * 100f; }
   void ChangeMusicLevel(float v) { sound.SetMusicLevel(v / 100f); }
   float EffectsLevelValue() { return sound.EffectsLevel * 100f; }
   void ChangeEffectsLevel(float v) { sound.SetEffectsLevel(v / 100f); }
   void OnResetPhysicsChosen() {
      // Rebuilds the page after the reset so the physics sliders show the default values.
      Confirm("Reset physics", "Restore the play physics and stakes to their game defaults?", () => { world.Physics.ResetDefaults(); BuildPage(); });
   }
   float DuelMatchSecondsValue() { return world.tuning.duelMatchSeconds; }
   /// <summary>
   /// SetGameRules takes all three rules at once, so the two frictions are passed at their current
   /// values. Seconds are rounded to a whole number, so 90.6 becomes 91.
   /// </summary>
   void ChangeDuelMatchSeconds(float v) { world.Physics.SetGameRules(world.tuning.emberDynamicFriction, world.tuning.emberStaticFriction, Mathf.RoundToInt(v)); }
   float GoalReplayExtraLeadValue() { return world.tuning.goalReplayExtraLead; }
   /// <summary>
   /// SetSessionRules likewise takes both values, so the one not being changed is passed at its
   /// current value.
   /// </summary>
   void ChangeGoalReplayExtraLead(float v) { world.Physics.SetSessionRules(v, world.tuning.partyInviteSeconds); }
   float PartyInviteSecondsValue() { return world.tuning.partyInviteSeconds; }
   void ChangePartyInviteSeconds(float v) { world.Physics.SetSessionRules(world.tuning.goalReplayExtraLead, v); }
   float EmberDynamicFrictionValue() { return world.tuning.emberDynamicFriction; }
   void ChangeEmberDynamicFriction(float v) { world.Physics.SetGameRules(v, world.tuning.emberStaticFriction, world.tuning.duelMatchSeconds); }
   float EmberStaticFrictionValue() { return world.tuning.emberStaticFriction; }
   void ChangeEmberStaticFriction(float v) { world.Physics.SetGameRules(world.tuning.emberDynamicFriction, v, world.tuning.duelMatchSeconds); }
   float ConcentrationValue() { return world.tuning.concentration * 100f; }
   /// <summary>
   /// Without tuning access the slider change is dropped. Otherwise stats are put into preview
   /// before the percentage is stored as a fraction, so 75 becomes 0.75. The two handlers below
   /// follow the same pattern.
   /// </summary>
   void ChangeConcentration(float v) {
      if (!PlayerAccess.CanTune(world))
         return;
      world.Progress.PreviewStats = true;
      world.tuning.concentration = v / 100f;
   }
   float AirtimeMasteryValue() { return world.tuning.airtimeMastery * 100f; }
   void ChangeAirtimeMastery(float v) {
      if (!PlayerAccess.CanTune(world))
         return;
      world.Progress.PreviewStats = true;
      world.tuning.airtimeMastery = v / 100f;
   }
   float FireResistanceValue() { return world.tuning.fireResistance * 100f; }
   void ChangeFireResistance(float v) {
      if (!PlayerAccess.CanTune(world))
         return;
      world.Progress.PreviewStats = true;
      world.tuning.fireResistance = v / 100f;
   }
   /// <summary>
   /// Rebuilds the page so the stat sliders show the restored earned values.
   /// </summary>
   void OnRestoreEarnedStatsChosen() { world.Progress.RestoreEarnedStats(); BuildPage(); }
   void OnMatchBindingsChosen() { Navigate(MenuPage.Bindings); }
   void OnMatchRoomChosen() { ShowRoot(MenuPage.Room); }
   /// <summary>
   /// Closes the menu before restarting the duel match.
   /// </summary>
   void OnRestartDuelChosen() { Close(); world.Trials.RestartDuelMatch(); }
   /// <summary>
   /// Abandons the onboarding match first, then returns home and opens the PracticeYard page.
   /// </summary>
   void OnAbandonOnboardingChosen() {
      OnboardingMatch.Active.Abandon();
      ReturnHome();
      Navigate(MenuPage.PracticeYard);
   }
   void OnMatchSettingsChosen() { Navigate(MenuPage.Settings); }
   void OnRoomSettingsChosen() { Navigate(MenuPage.Settings); }
   /// <summary>
   /// The leave-penalty text is added to the prompt, and leaving happens only if the player
   /// confirms.
   /// </summary>
   void OnLeaveRoomChosen() { Confirm("Leave room", "Step away from this room? " + LeavePenaltyText, LeaveRoomByChoice); }
   /// <summary>
   /// The ranked forfeit goes through OnlineRoom only after the player confirms.
   /// </summary>
   void OnForfeitChosen() { Confirm("Forfeit", "Concede this ranked match? " + LeavePenaltyText, () => { OnlineRoom.Instance.ForfeitMatch(); }); }
}
}
