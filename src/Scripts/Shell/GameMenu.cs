/*
 * Builds the admin sound-tuning pages, the review and publishing of local sound edits, a timed
 * sparring offer, the rules guide, and the trial best-run, history and leaderboard pages of the
 * menu. Each Build method fills the current page with rows through Add, Range, Choice, Section and
 * AddRow. The getters and setters of those rows read and write the shared `sound` object and menu
 * fields such as soundSlot, soundTuning, trialRunsPage and trialHistoryVersion. The async void
 * handlers await sound or indexing work, copy SoundsStatus and SoundsBusy into shownSoundStatus
 * and shownSoundBusy, and call Refresh only if the page showing the result is still open. Trial
 * pages pair locally indexed runs with versions from TrialRecordSet and a cloud history that is
 * dropped whenever the account revision changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.Networking;
using UnityEngine.UI;
using Unity.Services.Core;
using Unity.Services.Multiplayer;
using Unity.Services.Authentication;
using Netcode = Unity.Netcode;
using Inference = Unity.InferenceEngine;

namespace Torrinex {
    using C = Localization;

    public sealed partial class GameMenu : MonoBehaviour {
        // --- In-game sound tuning ---
        // Admin-only; previews go through CourtAudio's audition voice.

        private void BuildSoundSlot() {
            // Non-admins get an empty slot page, and the status snapshot below is skipped for them
            // too.
            if (!PlayerAccess.IsAdmin)
                return;
            // Records the status text and busy flag this page was built with; every sound builder
            // and handler here keeps the same pair up to date.
            shownSoundStatus = sound.SoundsStatus;
            shownSoundBusy = sound.SoundsBusy;
            var definition = SoundLibrary.Definition(soundSlot);
            // Loop slots get an extra section header, and the same suffix test decides further
            // down whether the runtime group is offered.
            if (soundSlot.EndsWith(C.SoundLoop))
                Section(C.SoundLoopHandling);
            // When sound.Clip returns null for the slot, the listen row is tagged as having no
            // file and is also locked, so no audition can start without a clip.
            Add(C.SoundListen, C.SoundListenHint,
                () => sound.Audition(soundSlot),
                sound.Clip(soundSlot) == null ? C.SoundNoFile : C.SoundListenTag, sound.Clip(soundSlot) == null);
            Add(C.SoundListenStop, C.SoundListenStopHint,
                () => sound.StopAudition(),
                C.Empty);
            // The mix row's hint is the live status text followed by the hint, and the row is
            // locked while sound work is in flight.
            Add(C.SoundMix, sound.SoundsStatus + C.SoundMixHint, OpenSoundReview,
                C.SoundMixTag, sound.SoundsBusy);
            // Gain is shown as a percent. A stored gain of 1.2 reads 120, and picking 150 passes
            // 1.5 to TestLevel. The range runs from 0 to 200 in steps of 5.
            Range(C.SoundVolume, C.SoundVolumeHint,
                () => sound.Gain(soundSlot) * 100f,
                v => sound.TestLevel(soundSlot, v / 100f),
                0f, 200f, 5f, C.Percent, C.Modified);
            // The step direction is ignored, so either arrow flips between bundled playback and
            // the other source.
            Choice(C.SoundPlayback, C.SoundPlaybackHint,
                () => sound.UsingBundled(soundSlot) ? C.SoundBundled : C.SoundSounds,
                _ => sound.TestBundled(soundSlot, !sound.UsingBundled(soundSlot)));
            // Adds one row per distinct group with at least one field that IsTunable allows for
            // this slot. The runtime group is offered only for loop slots. Picking a row stores
            // the group in soundTuning, which BuildSoundTuning reads.
            foreach (var group in SoundLibrary.Events.fields.Where(f =>
                    SoundEventProfile.IsTunable(soundSlot, f.name)).Select(f => f.group).Distinct())
                if (group != C.SoundRuntime
                    || soundSlot.EndsWith(C.SoundLoop))
                    Add(group, C.SoundToHear + group.ToLowerInvariant() + C.SoundProfilesHint,
                        () => { soundTuning = group; Navigate(MenuPage.SoundTuning); }, C.Empty);
            // Reuses soundTuning with the SoundRig marker, so the tuning page shows
            // listener-position controls instead of profile fields.
            Add(C.SoundRig, C.SoundRigEntryHint,
                () => {
                    soundTuning = C.SoundRig;
                    Navigate(MenuPage.SoundTuning);
                }, C.Empty);
            Add(C.SoundFaq, C.SoundFaqHint,
                () => Application.OpenURL(C.WikiUrl), C.Empty);
        }

        /// <summary>
        /// Rig settings are written straight to `sound`. Profile fields always go through
        /// EditSoundProfile. Either branch ends with the same listen and stop rows.
        /// </summary>
        private void BuildSoundTuning() {
            if (soundTuning == C.SoundRig) {
                Range(C.SoundRigDistance, C.SoundRigHint,
                    () => sound.AuditionDistance,
                    v => sound.AuditionDistance = v,
                    0f, 100f, 1f, C.RigMetres, C.Modified);
                // Angle runs from -180 to 180 in steps of 5 degrees, so both sides of the listener
                // can be reached.
                Range(C.SoundRigAngle, C.SoundRigAngleHint,
                    () => sound.AuditionAngle, v => sound.AuditionAngle = v,
                    -180f, 180f, 5f, C.Degrees, C.Modified);
                Range(C.SoundRigSpeed, C.SoundRigSpeedHint,
                    () => sound.AuditionSpeed, v => sound.AuditionSpeed = v,
                    0f, 60f, 1f, C.SoundRigSpeedUnit, C.Modified);
                // The direction is ignored; each press toggles between the player and the other
                // listener.
                Choice(C.SoundRigListener, C.SoundRigListenerHint,
                    () => sound.AuditionOther ? C.SoundRigOther : C.SoundRigYou,
                    _ => sound.AuditionOther = !sound.AuditionOther);
            } else {
                if (soundTuning == C.SoundSelection) {
                    Choice(C.SoundSelectionTitle, C.SoundSelectionHint,
                        () => sound.Profile(soundSlot).selection, d => {
                            // Cycles through the three modes in the direction d. From "sequence"
                            // with d = -1 the index is (0 - 1 + 3) % 3 = 2, giving "weighted". A
                            // stored mode not in the list gives IndexOf -1, so d = 1 lands on
                            // index 0.
                            var order = new[] { "sequence", "shuffle", "weighted" }; EditSoundProfile(p => p.selection = order[(Array.IndexOf(order, p.selection) + d + order.Length) % order.Length]);
                        });
                }
                if (soundTuning == C.SoundOffScreen) {
                    // Any rolloff other than smart becomes smart, and smart becomes inverse.
                    Choice(C.SoundOffScreenTitle, C.SoundOffScreenHint, () => sound.Profile(soundSlot).rolloff,
                        _ => EditSoundProfile(p => p.rolloff = p.rolloff == C.SoundSmart ? C.SoundInverse : C.SoundSmart));
                }
                // Each slider edits only fields of the chosen group that are tunable for this
                // slot. A change goes through EditSoundProfile rather than into the profile
                // returned by Profile.
                foreach (var field in SoundLibrary.Events.fields.Where(f =>
                    f.group == soundTuning && SoundEventProfile.IsTunable(soundSlot, f.name)))
                    Range(field.label, field.hint,
                        () => sound.Profile(soundSlot).Get(field.name),
                        v => EditSoundProfile(p => p.Set(field.name, v)),
                        field.min, field.max, field.step, field.unit, C.Modified);
            }
            // Unlike the slot page, this listen row keeps the normal tag when no clip exists, but
            // it is still locked then.
            Add(C.SoundListen, C.SoundListenProfileHint,
                () => sound.Audition(soundSlot),
                C.SoundListenTag, sound.Clip(soundSlot) == null);
            Add(C.SoundListenStop, C.SoundListenStopHint,
                () => sound.StopAudition(),
                C.Empty);
        }

        /// <summary>
        /// Applies the change to the result of Clone, repairs the ranges, and only then hands the
        /// profile to TestProfile.
        /// </summary>
        private void EditSoundProfile(Action<SoundEventProfile> change) {
            var profile = sound.Profile(soundSlot).Clone();
            change(profile);
            // Keeps each maximum at or above its minimum: pitchMin 1.2 with pitchMax 1.0 gives
            // pitchMax 1.2. Distance and speed need a 0.1 gap, so minDistance 5 with maxDistance 3
            // gives maxDistance 5.1.
            profile.pitchMax = Mathf.Max(profile.pitchMin, profile.pitchMax);
            profile.gainMax = Mathf.Max(profile.gainMin, profile.gainMax);
            profile.maxDistance = Mathf.Max(profile.minDistance + 0.1f, profile.maxDistance);
            profile.speedMax = Mathf.Max(profile.speedMin + 0.1f, profile.speedMax);
            sound.TestProfile(soundSlot, profile);
        }

        /// <summary>
        /// Being async void, it can serve directly as a menu action. Failures are caught and logged
        /// here because no caller awaits it.
        /// </summary>
        private async void OpenSoundReview() {
            try {
                shownSoundStatus = sound.SoundsStatus;
                shownSoundBusy = sound.SoundsBusy;
                await sound.RefreshSoundReview();
            } catch (Exception error) {
                UnityEngine.Debug.LogWarning($"[Sounds] {error.Message}");
            }
            finally {
                // Rebuilds only if the review page is still open and no load or save is running.
                // Otherwise the page the player moved to stays as it is.
                if (Page == MenuPage.SoundReview && !sound.SoundsBusy && !sound.SoundSavePending)
                    Refresh();
            }
        }

        private void BuildSoundReview() {
            shownSoundStatus = sound.SoundsStatus;
            shownSoundBusy = sound.SoundsBusy;
            var edits = sound.LocalSoundEdits;
            // Counts distinct slots, not edits: three edits spread over two slots give 2.
            var events = edits.Select(e => e.slot).Distinct().Count();
            var conflicts = sound.SoundDraftConflictCount;
            // A notice set by a save, a load or the change queue takes precedence over the live
            // status text until it is replaced.
            var notice = soundReviewNotice ?? sound.SoundsStatus;
            // Picks the label in this order: busy with a save pending → saving locally; busy
            // otherwise → publishing; idle with a save pending → retry; otherwise → publish all.
            var save = sound.SoundsBusy ? sound.SoundSavePending ? C.SoundLocalSaving : C.SoundPublishing
                : sound.SoundSavePending ? C.SoundPublishRetry : C.SoundPublishAll;
            // The row is always locked while busy. When idle, a pending save keeps it usable;
            // otherwise it needs a ready review and at least one edit.
            Add(save, notice, () => SaveAllSoundEdits(), sound.SoundsBusy ? C.SoundMixBusy
                    : events + C.SoundChanges,
                sound.SoundsBusy || (!sound.SoundSavePending && (!sound.SoundReviewReady || edits.Count == 0)));
            Add(C.SoundRefresh, notice + C.SoundReviewRefreshHint, OpenSoundReview,
                C.SoundOpenReview, sound.SoundsBusy || sound.SoundSavePending);
            Add(C.SoundHelp, C.SoundHelpHint,
                () => Application.OpenURL(C.WikiUrl), C.Empty);
            if (edits.Count == 0)
                Add(C.SoundNoLocalChanges, notice + C.SoundReviewEmptyHint, null, C.Empty);
            foreach (var group in edits.GroupBy(e => e.slot)) {
                Section(SoundLibrary.Definition(group.Key).label);
                foreach (var current in group) {
                    // A value committed elsewhere since this draft was made is a conflict.
                    var saved = sound.SoundReviewReady ? sound.SoundSavedValue(current) : current.before;
                    var committed = sound.SoundReviewReady && saved != current.before && saved != current.after;
                    // The two values are formatted once and shared by the row's value lambda and
                    // its description.
                    string oldValue = current.Display(saved), newValue = current.Display(current.after);
                    AddRow(new Row {
                        title = current.label, tag = C.Empty,
                        value = () => oldValue + " → " + newValue,
                        description = SoundLibrary.Definition(current.slot).label + C.SoundReviewDetail
                            + (sound.SoundReviewReady ? C.SoundCommittedNow : C.SoundCheckingCommitted)
                            + oldValue + C.SoundReviewNow + newValue
                            + (committed ? C.SoundMixConflictDetail : saved == current.after ? C.SoundAlreadyCommitted : C.Empty)
                            + C.SoundReviewDetailEnd,
                        locked = sound.SoundsBusy || sound.SoundSavePending,
                        action = () => { soundReviewNotice = C.SoundOpeningQueue; OpenChangeQueue(current.slot); }
                    });
                }
            }
        }

        /// <summary>
        /// After PublishSound finishes, its status becomes the review notice and the review page is
        /// rebuilt if it is still open. On failure the error is only logged, so the notice keeps
        /// its previous value.
        /// </summary>
        private async void SaveAllSoundEdits() {
            try {
                await sound.PublishSound(null);
                soundReviewNotice = sound.SoundsStatus;
                shownSoundStatus = sound.SoundsStatus;
                shownSoundBusy = sound.SoundsBusy;
                if (Page == MenuPage.SoundReview)
                    Refresh();
            } catch (Exception error) {
                UnityEngine.Debug.LogWarning($"[Sounds] {error.Message}");
            }
        }

        /// <summary>
        /// Does nothing while busy or for non-admins. Unsaved local edits or a pending save route
        /// the load through a confirmation dialog whose confirm action runs LoadSoundMix.
        /// </summary>
        private void ReloadSoundMix(bool draft) {
            if (sound.SoundsBusy || !PlayerAccess.IsAdmin) return;
            if (sound.LocalSoundEdits.Count > 0 || sound.SoundSavePending) {
                ConfirmDialog(C.SoundReloadLocalProtection, C.SoundReloadLocalProtectionHint,
                    () => LoadSoundMix(draft), C.SoundContinueAnyway);
                return;
            }
            LoadSoundMix(draft);
        }

        private async void LoadSoundMix(bool draft) {
            try {
                await sound.LoadSoundMix(draft);
                soundReviewNotice = sound.SoundsStatus;
                shownSoundStatus = sound.SoundsStatus;
                shownSoundBusy = sound.SoundsBusy;
                // && binds tighter than ||. Any conflict opens the review refresh; a draft load
                // does so only when no save is pending. Otherwise the mode or review page is
                // rebuilt, unless a confirmation is showing.
                if (sound.SoundDraftConflictCount > 0 || draft && !sound.SoundSavePending)
                    OpenSoundReview();
                else if (!Confirmation && Page is MenuPage.SoundMode or MenuPage.SoundReview)
                    Refresh();
            } catch (Exception error) {
                UnityEngine.Debug.LogWarning($"[Sounds] {error.Message}");
            }
        }

        /// <summary>
        /// Joins the found text, the whole seconds and the unit text; 7 gives the found text, then
        /// 7, then the seconds text.
        /// </summary>
        private static string SparringCountdownText(int seconds) => C.SparringMatchFound + seconds + C.Seconds;

        /// <summary>Present a quiet sparring match found behind the title menu. It starts automatically
        /// when the countdown runs out; closing the dialog declines it.</summary>
        private void TickSparringOffer() {
            var party = PartyService.Instance;
            if (party == null) return;
            // While the dialog is up, each tick checks in order. A dialog closed by the player
            // declines. An offer that is no longer possible closes the dialog without declining.
            // An expired countdown closes it and accepts with the ready notice.
            if (sparringDialog) {
                if (!DialogOpen) { sparringDialog = false; party.DeclineSparring(); return; }
                if (!party.SparringOfferPossible) { sparringDialog = false; CloseDialog(); return; }
                // Counts 10 seconds of unscaled time from ShowSparringOffer, so a changed time
                // scale does not slow it. Shown at 100.0 and now at 103.2 leaves 6.8, and the
                // label shows 7.
                var left = 10f - (Time.unscaledTime - sparringShownAt);
                if (left <= 0f) { sparringDialog = false; CloseDialog(); party.AcceptSparring(world, C.SparringReadyNotice); return; }
                var seconds = Mathf.CeilToInt(left);
                // The label text is rewritten only when the whole-second value changes, not on
                // every tick.
                if (seconds != sparringShownCount && sparringCountdown != null) {
                    sparringShownCount = seconds;
                    sparringCountdown.text = SparringCountdownText(seconds);
                }
                return;
            }
            // The offer waits until nothing demands the player: not during the account wall, a field
            // form, a dialog, match playback or results, or the bindings page.
            if (!IsOpen || DialogOpen || AccountRequired || CodeForm) return;
            switch (Page) {
                case MenuPage.MatchReplay or MenuPage.MatchHighlights or MenuPage.WatchResult
                or MenuPage.Bindings or MenuPage.DuelResults: return;
            }
            // Even with the menu free, the dialog opens only when the party reports that an offer
            // is due.
            if (!party.SparringOfferDue) return;
            ShowSparringOffer(party);
        }

        private void ShowSparringOffer(PartyService party) {
            // The dialog's close callback declines. The buttons below clear sparringDialog before
            // closing, so the tick does not decline a second time.
            var panel = BeginDialog(C.SparringTitle, C.SparringText, () => party.DeclineSparring(), 840f, 420f, true, true);
            sparringShownAt = Time.unscaledTime;
            // Starts at the ceiling of the full 10 seconds, so the first tick with ten seconds
            // left does not rewrite the label.
            sparringShownCount = Mathf.CeilToInt(10f);
            sparringCountdown = Label(panel, SparringCountdownText(sparringShownCount), 32f, 196f, 776f, 34f, 20, Paper, false, TextAnchor.UpperLeft);
            // A manual accept passes only world, while the timed accept in the tick also passes
            // the ready notice.
            var accept = DialogButton(panel, C.SparringAccept, C.SparringAccept, 32f, 300f, 360f,
                () => { sparringDialog = false; CloseDialog(); party.AcceptSparring(world); },
                true, false, false);
            DialogButton(panel, C.SparringBackToMenu, C.SparringDecline, MenuRowWidth, 300f, 392f,
                () => { sparringDialog = false; CloseDialog(); party.DeclineSparring(); },
                true, true, false);
            // Focus starts on the accept button.
            dialogFocus.Focus(accept);
            // Set only after the dialog is fully built, so the tick starts watching the dialog
            // from its next call.
            sparringDialog = true;
        }

        /// <summary>Play the sparring match against an apprentice bot.</summary>
        public void StartSparringFallback() {
            // A true result from RequireAccount stops the launch before any sparring state is set.
            if (RequireAccount()) return;
            SparringFallback.Begin();
            HasSession = true;
            Ruleset.Select(localScheme);
            // Sets the bot on the second player to apprentice difficulty, if that player exists.
            if (world.Second != null) world.Second.GetComponent<WizardBot>()?.Configure(SparringDifficulty.Apprentice);
            // Clears settings that other modes may have left, so the launch is a
            // one-player-per-side duel against a bot.
            LearnedOpponent.Requested = false;
            GameSession.LocalSoloVersusTeam = false;
            GameSession.LocalTeamSize = 1;
            GameSession.Launch(world, TrialChamber.DuelIndex, localScheme, SecondPlayerMode.Bot);
        }

        /// <summary>Leave the sandbox and go search for people.</summary>
        private void FindMatchAfterSparring() {
            // Ends the sparring sandbox and returns home before the team search, with Play
            // recorded as the page to come back to.
            SparringFallback.End();
            ReturnHome();
            onlineOrigin = MenuPage.Play;
            FindTeamMatch(false, 1);
        }

        private void BuildStakesGuide() {
            // Each rule text splices in the current binding through ControlBindings.Hint, so the
            // guide follows rebinding.
            string Key(GameAction a) => ControlBindings.Hint(a);
            // Admins get a direct lesson launch; everyone else is sent to the practice yard page.
            if (PlayerAccess.IsAdmin) {
                Add(C.ChamberMechanics, C.LearnMechanicsHint,
                    () => { FirstSteps.RequestLesson(); Launch(26); }, C.Empty);
            } else {
                Add(C.LearnTheBasics, C.LearnBasicsHint,
                    () => Navigate(MenuPage.PracticeYard), C.Empty);
            }
            Add(C.StakesRuleMobility,
                C.StakesRuleMobilityText1 + Key(GameAction.Jump) + C.StakesRuleMobilityText2 + Key(GameAction.Surge) + C.StakesRuleMobilityText3,
                null, C.Empty);
            Add(C.StakesRuleBall,
                C.StakesRuleBallText1 + Key(GameAction.Pull) + C.StakesRuleBallText2 + Key(GameAction.Stop) + C.StakesRuleBallText3 + Key(GameAction.Focus) + C.StakesRuleBallText4,
                null, C.Empty);
            Add(C.StakesRuleSupport, C.StakesRuleSupportText, null, C.Empty);
            Add(C.StakesRuleEvasion, C.StakesRuleEvasionText1 + Key(GameAction.Dash) + C.StakesRuleEvasionText2,
                null, C.Empty);
            Add(C.StakesRuleStrike, C.StakesRuleStrikeText1 + Key(GameAction.Strike) + C.StakesRuleStrikeText2,
                null, C.Empty);
            Add(C.StakesRuleRecovery,
                C.StakesRuleRecoveryText1 + Key(GameAction.RollLeft) + C.StakesRuleRecoveryText2 + Key(GameAction.FreeAirRoll) + C.StakesRuleRecoveryText3,
                null, C.Empty);
            // The format text is assembled from three tuning switches: how goals count, whether
            // scoring needs a margin, and the fixed resource sentence.
            Add(C.StakesRuleFormat,
                (world.tuning.StakesCarryGoals ? C.StakesGoalsCarry : C.StakesGoalsOwn)
                + (world.tuning.StakesNoMinimumDistance ? C.StakesScoreImmediately
                    : C.StakesClickScoresMargin)
                + C.StakesPrimaryResourceHeadPosition,
                null, C.Empty);
            Add(C.StakesRuleHazards, C.StakesRuleHazardsText + (world.tuning.StakesHeat ? C.StakesHeatText : C.StakesNoHeatText),
                null, C.Empty);
        }

        // --- Trials ---
        // Every "play it again" the menu offers is re-earned at the version
        // you are playing now; runs from other versions are left behind with
        // an honest count. The identity is scheme PLUS version, so scores
        // of one version are never compared with records of another.
        private string TrialScheme => GameConfiguration.SchemeName(Ruleset.SchemeOf(world.tuning));
        /// <summary>
        /// Relists runs for the current scheme on every call and starts indexing runs that lack a
        /// summary. trialRunsTried holds paths whose indexing returned null, so those are not
        /// retried.
        /// </summary>
        private List<TrialRunEntry> TrialRuns() {
            trialRuns = TrialRunIndex.List(TrialScheme);
            var pending = trialRuns.Where(e => e.summary == null && !trialRunsTried.Contains(e.path))
                .Select(e => e.path).ToList();
            if (pending.Count > 0 && !trialRunsIndexing) IndexTrialRuns(pending);
            return trialRuns;
        }
        /// <summary>
        /// Indexes paths one at a time, each on a worker thread through Task.Run. The history page
        /// is rebuilt at the start so its checking note shows, and again after the final relist.
        /// trialRunsIndexing stops a second pass from starting meanwhile.
        /// </summary>
        private async void IndexTrialRuns(List<string> paths) {
            trialRunsIndexing = true;
            if (Page == MenuPage.TrialHistory) Refresh();
            foreach (var path in paths)
                if (await System.Threading.Tasks.Task.Run(() => TrialRunIndex.Index(path)) == null) trialRunsTried.Add(path);
            trialRunsIndexing = false;
            trialRuns = TrialRunIndex.List(TrialScheme);
            if (Page == MenuPage.TrialHistory) Refresh();
        }
        /// <summary>
        /// Returns the first distinct run whose summary has this trial and exactly the version's
        /// stored score. Legacy versions (version &lt; 0) match on record set instead of version
        /// identity.
        /// </summary>
        private TrialRunEntry BestRun(IEnumerable<TrialRunEntry> runs, int trial, TrialVersion version) =>
            TrialRunIndex.Distinct(runs, version.scheme).FirstOrDefault(e => e.summary != null
                && e.summary.trial == trial && e.summary.score == version.scores[trial]
                && (version.version < 0 ? e.summary.recordSet == version.recordSet : e.summary.Version.Same(version)));
        /// <summary>
        /// trial / 3 picks the discipline and trial % 3 the tier: trial 7 gives discipline 2, tier
        /// 1.
        /// </summary>
        private string TrialName(int trial) => DisciplineTitles[trial / 3] + C.Dash + TrialChamber.Tiers[trial % 3];
        /// <summary>
        /// An unparsable createdUtc shows the unavailable text instead of throwing.
        /// </summary>
        private static string RunDate(TrialRunSummary s) =>
            DateTimeOffset.TryParse(s.createdUtc, out var c) ? c.ToLocalTime().ToString("ddd d MMM yyyy, HH:mm")
                : C.DateUnavailable;
        private void BuildTrialBestRuns(ref string title, ref string sub) {
            title = C.TrialBestRunsTitle;
            // Prefers the stored version matching the current world, so its recorded scores are
            // used, and falls back to a freshly built one.
            var current = TrialRecordSet.Versions.versions.FirstOrDefault(v => v.Same(TrialVersion.Of(world))) ?? TrialVersion.Of(world);
            var runs = TrialRuns();
            var eligible = new List<(int id, TrialRunEntry entry)>();
            // Scans at most 24 trials, and fewer if there are fewer disciplines, keeping available
            // trials that have a matching run.
            for (var trial = 0; trial < 24 && trial / 3 < DisciplineTitles.Length; ++trial) {
                if (!world.Trials.Available(trial)) continue;
                var run = BestRun(runs, trial, current);
                if (run != null) eligible.Add((trial, run));
            }
            // Counts every summarized run of the scheme, not only the ones shown.
            var count = TrialRunIndex.Distinct(runs, current.scheme).Count(e => e.summary != null);
            sub = current.Label + C.BestRunsHistorySeparator + (trialRunsIndexing ? C.CheckingRuns : C.Empty);
            // Ceiling division at 5 rows a page: 11 runs give (11 + 4) / 5 = 3 pages, and 0 runs
            // still give 1. The clamp keeps a stale page index valid after the list shrinks.
            var pages = Mathf.Max(1, (eligible.Count + 5 - 1) / 5);
            trialRunsPage = Mathf.Clamp(trialRunsPage, 0, pages - 1);
            foreach (var item in eligible.Skip(trialRunsPage * 5).Take(5)) {
                var (id, entry) = item;
                var s = entry.summary;
                var version = s.Version;
                var score = world.Trials.FormatScore(id, s.score);
                AddRow(new Row {
                    title = TrialName(id),
                    value = () => version.Label + C.Dash + score,
                    tag = C.RunTag,
                    description = C.BestRunDetail + version.Label + C.BestRunDetailValue + score
                        + C.BestRunDetailRecorded + RunDate(s) + C.BestRunDetailLength + TimeLabel(s.duration) + C.BestRunDetailEnd,
                    action = () => WatchSavedRun(id, version, () => Navigate(MenuPage.TrialBestRuns)) });
            }
            if (eligible.Count == 0)
                Add(C.NoBestRunsTitle, C.NoBestRunsText, null, C.Empty);
            if (pages > 1) Choice(C.Page, C.Empty, () => (trialRunsPage + 1) + C.Slash + pages,
                d => trialRunsPage = (trialRunsPage + pages + d) % pages);
            if (count > 0)
                Add(count + (count == 1 ? C.ReplaySingular : C.ReplayPlural) + C.RunsNotSet,
                    C.RunsNotSetDetail, null, C.Empty);
        }
        /// <summary>
        /// A read error is logged and handled like a missing run, with an unavailable dialog. On
        /// success trialBoardVersion is set to the run's version before playback starts, and back
        /// is handed on to PlayReplay.
        /// </summary>
        private void WatchSavedRun(int id, TrialVersion version, Action back) {
            TrialRun run = null;
            trialRunNotice = C.Empty;
            try { run = TrialReplays.LoadLocal(version.scheme, id, true, version); }
            catch (Exception error) { UnityEngine.Debug.LogWarning(C.ReplayReadFailed + error.Message); }
            if (run == null)
                Confirm(C.ReplayUnavailableTitle, C.ReplayUnavailableText, () => { });
            else { trialBoardVersion = version; StartCoroutine(PlayReplay(run, id, back)); }
        }

        private string CurrentTrialVersion => TrialVersion.Of(world).Label;

        /// <summary>
        /// Drops cached cloud versions and errors when the account revision changes. A load starts
        /// only with nothing cached, no load running, no recorded error, and a signed-in account,
        /// so an error blocks automatic reloads.
        /// </summary>
        private void EnsureTrialVersions() {
            if (trialVersionsRevision != PlayFabAccount.Instance.Revision) {
                trialVersions = null;
                trialVersionsError = null;
                trialVersionsRevision = PlayFabAccount.Instance.Revision;
            }
            if (trialVersions == null && !trialVersionsLoading && trialVersionsError == null
                && PlayFabAccount.Instance.SignedIn) loadTrialVersions();
        }
        // The versions come from TrialLeaderboards.History, through the loader that keeps them.
        private void LoadTrialVersions() => loadTrialVersions();
        /// <summary>
        /// Clears the chosen version so the history page opens on its newest entry for the
        /// discipline in argument.
        /// </summary>
        private void OpenTrialHistory() {
            trialHistoryVersion = null;
            Navigate(MenuPage.TrialHistory, argument);
            EnsureTrialVersions();
        }
        /// <summary>
        /// Merges local and cloud versions through a JSON round trip. A legacy record set counts if
        /// any of the discipline's three trials has a legacy score in it.
        /// </summary>
        private List<TrialVersion> EarlierTrialVersions() => EarlierTrialVersions(
            TrialVersion.Of(world), argument, TrialRecordSet.ParseVersions(TrialRecordSet.MergeVersions(
                JsonUtility.ToJson(TrialRecordSet.Versions), JsonUtility.ToJson(trialVersions ?? new TrialVersionHistory()))),
            set => Enumerable.Range(argument * 3, 3).Any(id => world.Trials.HasLegacyScore(id, set)));
        /// <summary>
        /// Keeps modern versions sharing the current record set, scheme and legacy record set.
        /// Since all share one record set, they end up ordered by version, newest first. Legacy
        /// entries follow for sets 4 down to 0 that legacyScored accepts, each with version -1.
        /// </summary>
        public static List<TrialVersion> EarlierTrialVersions(TrialVersion current, int discipline,
            TrialVersionHistory saved, Func<int, bool> legacyScored) {
            // Only a modern sibling of the current scheme and impersonation path is comparable.
            var result = saved.versions.Where(v => v.recordSet == current.recordSet && v.version >= 0 && v.scheme == current.scheme
                    && GameConfiguration.LegacyRecordSet(v.scheme) == GameConfiguration.LegacyRecordSet(current.scheme))
                .OrderByDescending(v => v.recordSet).ThenByDescending(v => v.version).ToList();
            for (var set = 4; set >= 0; --set) if (legacyScored(set))
                result.Add(new TrialVersion { scheme = current.scheme, version = -1, recordSet = set });
            return result;
        }
        /// <summary>
        /// Legacy set 4 is labelled as the previous records, and any other legacy set as earlier
        /// records.
        /// </summary>
        private static string HistoryLabel(TrialVersion v) => v.version < 0
            ? v.recordSet == 4 ? C.PreviousRecords : C.EarlierRecords : v.Label;
        private void BuildTrialHistory(ref string title, ref string sub) {
            title = C.TrialHistoryTitle;
            EnsureTrialVersions();
            sub = DisciplineTitles[argument] + C.HistorySub;
            var versions = EarlierTrialVersions();
            if (trialVersionsLoading) Add(C.CheckingCloudHistoryTitle, C.CheckingCloudHistoryDetail, null, C.Empty);
            if (!PlayFabAccount.Instance.SignedIn) Add(C.CloudHistoryUnavailable, C.SignInToReviewPriorVersions, () => Navigate(MenuPage.PlayerAccount), C.Empty);
            if (trialVersionsError != null) Add(C.RetrievalFailed, trialVersionsError, LoadTrialVersions, C.Empty);
            if (versions.Count == 0) {
                if (!trialVersionsLoading)
                    Add(C.NoEarlierVersions, C.YourScores + DisciplineTitles[argument] + C.MatchHistoryUnavailableText, null, C.Empty);
                return;
            }
            // The list is rebuilt each time, so the selection is kept by matching record set and
            // version rather than by reference. It falls back to the newest entry.
            trialHistoryVersion = versions.FirstOrDefault(v => trialHistoryVersion != null
                && v.recordSet == trialHistoryVersion.recordSet && v.version == trialHistoryVersion.version) ?? versions[0];
            if (versions.Count > 1)
                Choice(C.Scheme, C.PriorVersionsSavedWithNewest + CurrentTrialVersion + ")",
                    () => HistoryLabel(trialHistoryVersion), d => trialHistoryVersion =
                        versions[(versions.IndexOf(trialHistoryVersion) + versions.Count + d) % versions.Count]);
            else sub = DisciplineTitles[argument] + C.Dash + HistoryLabel(trialHistoryVersion) + C.HistorySub;
            var selected = trialHistoryVersion;
            var runs = TrialRuns();
            // Covers the discipline's three tiers, so argument 2 gives trials 6, 7 and 8. Tiers
            // without a positive score are skipped, and legacy versions never offer a replay.
            for (var i = 0; i < 3; ++i) {
                var id = argument * 3 + i;
                var score = selected.version < 0 ? world.Trials.PreviousBest(id, selected.recordSet)
                    : selected.scores[id];
                if (score <= 0) continue;
                var run = selected.version >= 0 ? BestRun(runs, id, selected) : null;
                var version = selected;
                AddRow(new Row { title = TrialChamber.Tiers[i],
                    value = () => world.Trials.FormatScore(id, version.version < 0
                        ? world.Trials.PreviousBest(id, version.recordSet) : version.scores[id]),
                    tag = run != null ? C.RunTag : C.Empty,
                    action = run != null ? () => WatchSavedRun(id, version, () => Navigate(MenuPage.TrialHistory)) : null,
                    description = selected.version < 0 ? C.OldRecordHistoricalDetail
                        : C.BestRunDetail + selected.Label + C.BestRunHistoryDetailSeparator + CurrentTrialVersion
                    + ")" + (run != null ? C.ReplayAvailableSuffix : C.Empty) });
            }
            // Only modern versions get a leaderboard, opened on the discipline's first trial.
            if (selected.version >= 0)
                Add(C.LeaderboardForVersionTitle,
                    C.LeaderboardForVersionDetail + selected.Label + C.LeaderboardForVersionDetailEnd,
                    () => OpenTrialLeaderboard(argument * 3, selected),
                    C.Empty);
        }
        /// <summary>
        /// Resets the board id, page and data before navigating, so no rows from an earlier board
        /// show while the new one loads. The version defaults to the current world.
        /// </summary>
        private void OpenTrialLeaderboard(int id, TrialVersion version = null) {
            trialBoardVersion = version ?? TrialVersion.Of(world);
            trialBoardId = id; trialBoardPage = 0; trialBoard = null;
            Navigate(MenuPage.TrialLeaderboard, id / 3);
            loadTrialLeaderboard();
        }
        // The board comes from TrialLeaderboards.Board, through the loader that guards the request.
        private void LoadTrialLeaderboard() => loadTrialLeaderboard();
    }
}
