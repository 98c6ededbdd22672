/*
 * Runs the duel side of a trial room: kickoff countdowns, goal detection, the match clock, and the
 * victory showcase that follows a finished match. It also handles the landing and record-keeping
 * of single-player trials. Each host tick goes through SimulateHostDuel, which calls UpdateDuel
 * and then stores the ember position in previousEmber; the next tick's goal tests sweep from that
 * stored position. Scoring goes through AwardDuelPoint, which sets duelResetAt; UpdateDuel then
 * holds play until that time and either concludes a deciding match or restages the kickoff. After
 * the match finishes, TrackFlaunt drives the victory spotlight, and the emote and celebration
 * methods only act while it is flaunting.
 */
using UnityEngine;

namespace Torrinex
{
    /// <summary>Owns the offline kickoff, goals, and match result.</summary>
    public sealed partial class TrialChamber : MonoBehaviour
    {
        /// <summary>
        /// True in the gap between a decided duel finishing and the spotlight starting. That covers
        /// the finish not being seen yet, and the six seconds after TrackFlaunt first sees it,
        /// which is how long a networked client waits for the host's window. It turns false once
        /// the flaunt is skipped or ended, or once the spotlight starts.
        /// </summary>
        public bool WaitingForVictory
        {
            get
            {
                return Duel && Match.Finished && Match.Winner >= 0
                    && !skipFlaunt && !spotlightEnded && !victorySpotlight.Started
                    && (!sawFinish || VictoryClock < victoryWaitUntil);
            }
        }

        public bool HoldingForVictory
        {
            get { return Flaunting || WaitingForVictory; }
        }

        /// <summary>
        /// Zero whenever the spotlight is not flaunting; otherwise the spotlight works out the
        /// remaining time from VictoryClock.
        /// </summary>
        public float OutcomeHoldRemaining
        {
            get
            {
                return Flaunting
                    ? victorySpotlight.Remaining(VictoryClock) : 0f;
            }
        }

        /// <summary>
        /// Maps the motor to its seat and asks the spotlight whether that seat won. Always false
        /// outside the flaunt.
        /// </summary>
        public bool VictoryWinner(WizardMotor motor)
        {
            return Flaunting && victorySpotlight.Winner(world.SeatOf(motor));
        }
        /// <summary>
        /// Returns the first wizard in world.Wizards order that the spotlight reports as a winner,
        /// or null when not flaunting or when no wizard matches.
        /// </summary>
        public WizardMotor FlauntWinner
        {
            get
            {
                if (Flaunting) foreach (WizardMotor wizard in world.Wizards)
                        if (VictoryWinner(wizard)) return wizard;
                return null;
            }
        }
        public bool FreezesForFlaunt(WizardMotor motor)
        {
            return Flaunting && !VictoryWinner(motor);
        }
        /// <summary>
        /// Outputs stay at a zero position and identity rotation, and the method returns false,
        /// until TrackFlaunt has placed the participants on their first flaunting tick.
        /// </summary>
        public bool VictoryCamera(out Vector3 position, out Quaternion rotation)
        {
            position = default(Vector3); rotation = Quaternion.identity;
            if (!Flaunting || !spotlightPlaced) return false;
            victorySpotlight.CameraPose(Origin, out position, out rotation);
            return true;
        }
        /// <summary>
        /// Only read when TrackFlaunt first sees the finish, so it must be set before the match
        /// ends. ResetFlaunt clears it again.
        /// </summary>
        public void SkipNextFlaunt() { skipFlaunt = true; }
        /// <summary>
        /// Marks the spotlight ended, which stops TrackFlaunt after its finish handling and makes
        /// WaitingForVictory false. It also drops per-seat imported playbacks and cached emote
        /// menus and detaches every view from the spotlight. The spotlight state itself is not
        /// cleared here; ResetFlaunt does that.
        /// </summary>
        public void EndFlaunt()
        {
            spotlightEnded = true;
            foreach (var playback in victoryImported)
                playback?.Clear();
            System.Array.Clear(victoryChoices, 0, victoryChoices.Length);
            if (world?.Wizards != null)
                foreach (WizardMotor wizard in world.Wizards)
                    if (wizard?.view != null) { wizard.view.Spotlight = null; wizard.view.EndVictoryCamera(); }
        }
        /// <summary>
        /// Returns every flaunt flag and the wait deadline to their pre-finish values, so the next
        /// finished match starts the sequence from the beginning.
        /// </summary>
        void ResetFlaunt()
        {
            EndFlaunt(); victorySpotlight.Clear();
            sawFinish = skipFlaunt = spotlightPlaced = spotlightEnded = false;
            victoryWaitUntil = 0;
        }
        /// <summary>
        /// Per-tick victory sequence. While no duel is finished, any leftover state from an earlier
        /// finish is reset. On the first finished tick it records the finish, sets a six-second
        /// deadline and completes the match report. A networked host then publishes the window,
        /// while an offline game begins the spotlight at once with epoch 0. Skipped or winnerless
        /// matches end immediately.
        /// </summary>
        void TrackFlaunt()
        {
            if (!Duel || !Match.Finished)
            {
                if (sawFinish || victorySpotlight.Started) ResetFlaunt();
                return;
            }
            if (!sawFinish)
            {
                sawFinish = true;
                victoryWaitUntil = VictoryClock + 6;
                if (skipFlaunt || Match.Winner < 0)
                {
                    EndFlaunt();
                    return;
                }
                var score = world.GetComponent<MatchExperience>();
                score?.Complete();
                if (world.Networked)
                {
                    if (OnlineRoom.Instance.IsHost)
                        OnlineRoom.Instance.PublishVictoryWindow(
                            Match.Winner, world.FieldMaskFromSimulation());
                }
                else
                {
                    victorySpotlight.Begin(new VictorySpotlight.Window
                    {
                        winner = Match.Winner,
                        participants = world.FieldMaskFromSimulation(),
                        startedAt = VictoryClock
                    }, 0, VictoryClock,
                        world.Seats);
                }
            }
            // Once ended, later ticks do nothing more until a new match resets the flaunt.
            if (spotlightEnded) return;
            // A networked spotlight starts from the host's window only for a watcher or once the
            // local report is complete. The window's winner must also equal the local
            // Match.Winner, so a window naming a different result is never started.
            if (!victorySpotlight.Started && world.Networked
                && OnlineRoom.Instance.TryVictoryWindow(out var hostWindow)
                && (OnlineRoom.Instance.IsWatcher
                    || world.GetComponent<MatchExperience>()?.Report?.complete == true)
                && hostWindow.winner == Match.Winner)
            {
                victorySpotlight.Begin(hostWindow, OnlineRoom.Instance.MatchEpoch,
                    VictoryClock, world.Seats);
            }
            // With no spotlight yet, the flaunt gives up at the deadline. For example, a finish
            // first seen at clock 100 ends at 106.
            if (!victorySpotlight.Started)
            {
                if (VictoryClock >= victoryWaitUntil) EndFlaunt();
                return;
            }
            // A spotlight that started but is no longer flaunting, for example because its time
            // has run out, is closed through EndFlaunt so views and cached choices are cleared.
            if (!Flaunting)
            {
                EndFlaunt();
                return;
            }

            // Polls every seat each tick and feeds any cue received online into the spotlight.
            if (world.Networked)
                for (int presentationSeat = 0; presentationSeat < world.Seats;
                     presentationSeat++)
                    if (OnlineRoom.Instance.TryVictoryCue(
                        presentationSeat, out var cue))
                        victorySpotlight.AcceptCue(cue, VictoryClock);

            // One-time placement: closes the menu, then moves each participating wizard to its
            // seat anchor and turns it to face along Vector3.back.
            if (!spotlightPlaced)
            {
                spotlightPlaced = true;
                if (world.Menu.IsOpen) world.Menu.Close();
                foreach (WizardMotor wizard in world.Wizards)
                {
                    int seat = world.SeatOf(wizard);
                    if (Teams.Occupied(victorySpotlight.Current.participants, seat))
                    {
                        wizard.ResetTo(victorySpotlight.Anchor(seat, Origin));
                        wizard.Face(wizard.transform.position + Vector3.back);
                    }
                }
                world.Ember.RestoreConcentration();
            }
            // Runs on every flaunting tick, including the placement tick.
            world.Ember.RestoreConcentration();
        }

        /// <summary>
        /// Re-anchors each participant every tick; the flag passed is true for seats that did not
        /// win.
        /// </summary>
        internal void ConstrainVictoryPlayers()
        {
            if (!Flaunting || !spotlightPlaced) return;
            foreach (WizardMotor wizard in world.Wizards)
            {
                int seat = world.SeatOf(wizard);
                if (Teams.Occupied(victorySpotlight.Current.participants, seat))
                    wizard.AnchorVictory(victorySpotlight.Anchor(seat, Origin),
                        !victorySpotlight.Winner(seat));
            }
        }

        /// <summary>
        /// Returns null for a non-winner, while the menu is open, or online when the motor is not
        /// the local wizard or the player is only watching. Otherwise it returns a per-seat cached
        /// menu, which is rebuilt when Current reports that the shop inventory or account revision
        /// has changed.
        /// </summary>
        internal VictoryEmoteChoices VictoryChoices(WizardMotor motor)
        {
            if (!VictoryWinner(motor) || world.Menu.IsOpen
                || (world.Networked && (motor != world.LocalWizard
                    || OnlineRoom.Watching)))
                return null;
            int seat = world.SeatOf(motor);
            var inventory = OddmentStore.Current;
            int revision = PlayFabAccount.Instance.Revision;
            VictoryEmoteChoices choices = victoryChoices[seat];
            if (choices == null || !choices.Current(inventory, revision))
                victoryChoices[seat] = choices =
                    new VictoryEmoteChoices(inventory, revision);
            return choices;
        }
        /// <summary>
        /// False when no menu is available for this motor.
        /// </summary>
        internal bool NextVictoryEmotes(WizardMotor motor)
        {
            return VictoryChoices(motor)?.Next() ?? false;
        }
        /// <summary>
        /// A choice with classic &gt;= 0 plays a built-in emote by that index. Any other choice
        /// plays an imported celebration by id. An empty or unavailable slot returns false.
        /// </summary>
        internal bool PlayVictoryChoice(WizardMotor motor, int slot)
        {
            var choices = VictoryChoices(motor);
            var choice = choices?.At(slot);
            if (choices == null || !choices.Available(choice)) return false;
            return choice.classic >= 0
                ? PlayVictoryEmote(motor, choice.classic)
                : PlayVictoryCelebration(
                    motor, choice.id, OddmentStore.Current);
        }

        /// <summary>
        /// Online, the request is only sent for the local, non-watching wizard. Offline, the seat's
        /// playback is created the first time it is needed and started with the current window, the
        /// clock and the wardrobe's look revision. Playback also needs the look to be ready and not
        /// failed.
        /// </summary>
        public bool PlayVictoryCelebration(WizardMotor motor, string id,
            IShopInventory inventory)
        {
            if (motor == null || !VictoryWinner(motor) || world.Menu.IsOpen)
                return false;
            if (world.Networked)
                return motor == world.LocalWizard && !OnlineRoom.Watching
                    && OnlineRoom.Instance.SendVictoryCelebration(id, inventory);
            int seat = world.SeatOf(motor);
            var wardrobe = motor.appearance?.Wardrobe;
            if (!wardrobe) return false;
            return (victoryImported[seat] ??= new VictoryImportedPlayback()).Start(
                id, inventory, victorySpotlight.Current, seat, VictoryClock,
                wardrobe.LookRevision, wardrobe.LookReady && !wardrobe.LookFailed, false);
        }
        /// <summary>
        /// Sampling side of the celebrations. An invalid seat returns false. A motor that is no
        /// longer a winner, or that lacks a wardrobe, has its seat's offline playback cleared.
        /// Online clips come from the room; offline ones come from the seat's local playback, if
        /// any.
        /// </summary>
        internal bool VictoryCelebration(WizardMotor motor,
            out CelebrationClip clip, out float elapsed)
        {
            clip = null; elapsed = 0; int seat = world.SeatOf(motor);
            if (!Teams.ValidSeat(seat)) return false;
            var wardrobe = motor.appearance?.Wardrobe;
            if (!VictoryWinner(motor) || !wardrobe)
            { victoryImported[seat]?.Clear(); return false; }
            if (world.Networked)
                return OnlineRoom.Instance.TryImportedVictory(
                    seat, wardrobe.LookRevision,
                    wardrobe.LookReady && !wardrobe.LookFailed, out clip, out elapsed);
            if (victoryImported[seat] == null) return false;
            return victoryImported[seat].Sample(victorySpotlight.Current, seat,
                VictoryClock, wardrobe.LookRevision,
                wardrobe.LookReady && !wardrobe.LookFailed, out clip, out elapsed);
        }
        /// <summary>
        /// Accepts emote indices 0 to 2 only. Any imported celebration on the seat is cleared
        /// first, so the built-in emote replaces it. Online sends a cue; offline feeds a cue
        /// stamped with VictoryClock straight into the spotlight.
        /// </summary>
        public bool PlayVictoryEmote(WizardMotor motor, int emote)
        {
            if (!VictoryWinner(motor) || world.Menu.IsOpen || emote < 0 || emote >= 3)
                return false;
            victoryImported[world.SeatOf(motor)]?.Clear();
            if (world.Networked)
                return motor == world.LocalWizard && !OnlineRoom.Watching
                    && OnlineRoom.Instance.SendVictoryCue(emote);
            return victorySpotlight.AcceptCue(new VictorySpotlight.Cue
            {
                actor = world.SeatOf(motor), emote = emote, startedAt = VictoryClock
            }, VictoryClock);
        }
        /// <summary>
        /// Reports emote -1 and zero elapsed time when not flaunting or when the seat has no active
        /// cue.
        /// </summary>
        public bool VictoryEmote(WizardMotor motor, out int emote, out float elapsed)
        {
            emote = -1; elapsed = 0;
            if (!Flaunting || !victorySpotlight.TryCue(world.SeatOf(motor),
                    VictoryClock, out var cue, out elapsed)) return false;
            emote = cue.emote; return true;
        }
        /// <summary>
        /// Returns an empty string when there is no report, no names, or when the slot is past the
        /// end of the names array.
        /// </summary>
        string MatchNames(int slot)
        {
            string[] names = world.GetComponent<MatchExperience>()?.Report?.names;
            return names == null || slot >= names.Length ? "" : names[slot];
        }

        /// <summary>
        /// Counts the pass, shows its cue for 2.5 seconds and reports the message through the
        /// ember.
        /// </summary>
        void RegisterRingPass(string message)
        {
            RingPasses++;
            ShowCrossingCue(message, 2.5f);
            world.Ember.Report(message);
        }

        /// <summary>
        /// Counts a crossing only when the step starts strictly in front of the plane (positive
        /// distance along normal) and ends on or behind it. The crossing point is interpolated and
        /// must lie within clearance of center. Example: with center at the origin and normal
        /// (0,0,1), a step from z 1 to z -1 gives t = 1/(1+1) = 0.5, the midpoint. Stepping in the
        /// opposite direction never counts.
        /// </summary>
        public static bool CrossesAperture(Vector3 from, Vector3 to,
            Vector3 center, Vector3 normal, float clearance)
        {
            float frontDistance = Vector3.Dot(from - center, normal);
            float backDistance = Vector3.Dot(to - center, normal);
            if (clearance <= 0 || frontDistance <= 0 || backDistance > 0
                || frontDistance - backDistance < 1e-5f) return false;
            Vector3 plane = Vector3.Lerp(from, to,
                frontDistance / (frontDistance - backDistance));
            return Vector3.ProjectOnPlane(plane - center, normal).sqrMagnitude
                <= clearance * clearance;
        }
        /// <summary>
        /// Duel goals use the same one-sided test, with the goal radius as the clearance.
        /// </summary>
        public static bool CrossesDuelGoal(Vector3 from, Vector3 to,
            Vector3 center, Vector3 normal, float radius)
        {
            return CrossesAperture(from, to, center, normal, radius);
        }
        /// <summary>
        /// Records the speed, side and points of a free-play goal and shows the goal cue.
        /// </summary>
        void FreePlayGoal(int player, int points)
        {
            LastGoalSpeed = world.Ember.Speed;
            FreePlayGoals++;
            LastFreePlayGoalSide = player;
            LastFreePlayGoalPoints = points;
            ShowCrossingCue(Loc.Language.Goal, 2.5f);
        }
        /// <summary>
        /// Teleports must call this so the next crossing test sweeps from the new spot and not from
        /// the old one. A tracked shot still in flight, outside Ascent and wizard trials, fails as
        /// missed rings, and all holder and shot state is cleared.
        /// </summary>
        public void EmberRepositioned(Vector3 position)
        {
            previousEmber = position;
            heldLast = false;
            looseFloorContact = false;
            practiceCast = false; practiceHolder = null;
            if (Active && !Finished && shot && Kind != TrialKind.Ascent && !IsWizardTrial)
                Finish(false, 0f, Loc.Language.TrackMissedRings);
            shot = flightActive = false;
        }

        /// <summary>
        /// Free play outside the arena only lands practice casts. Otherwise contacts matter only
        /// after a shot. While a cast is tracked, touching the landing floor or casting terrace
        /// lands it, and any other collider inside the room fails the trial.
        /// </summary>
        public void Contact(Collision collision)
        {
            if (FreePlay && !Arena)
            {
                LandPracticeCast(collision);
                return;
            }
            if (!Active) return;
            if (!shot) return;
            if (TrackingCast && collision.collider.transform.IsChildOf(room.transform))
            {
                if (collision.collider == landingFloor
                    || collision.collider == castingTerrace)
                    LandCast(world.Ember.Body.position);
                else Finish(false, 0f, Loc.Language.TrackWentOff);
            }
            // In Impact trials only collisions with the guard's rigidbody count. The highest
            // relative speed so far is kept and compared against Goal for the feedback text.
            if (Finished || Kind != TrialKind.Impact || guard == null
                || collision.rigidbody != guard) return;
            impactSpeed = Mathf.Max(impactSpeed, collision.relativeVelocity.magnitude);
            Feedback = Loc.Language.TrackImpact
                + impactSpeed.ToString(Loc.Culture)
                + Loc.Language.TrackImpactArrow
                + (impactSpeed >= Goal ? Loc.Language.TrackThreshold
                    : Loc.Language.TrackBelow);

        }

        /// <summary>
        /// A landing is inside when tier 0 ignores the lane, or when it lands within LaneHalfWidth
        /// plus 0.065 of the origin's x. It must also be at least 4 units past the origin's z. It
        /// is far when it reaches Goal minus 0.15; with Goal 10, a carry of 9.9 passes. A landing
        /// outside scores 0.
        /// </summary>
        void LandCast(Vector3 point)
        {
            LiveDistance = CarryDistance(point);
            flightActive = false;
            if (Finished) return;
            bool inside = (Tier == 0 || Mathf.Abs(point.x - Origin.x) <= LaneHalfWidth + .065f)
                && point.z >= Origin.z + 4f;
            bool far = LiveDistance >= Goal - .15f;
            Finish(inside && far,
                inside ? LiveDistance : 0f,
                !inside ? Loc.Language.TrackFieldMiss
                    : ImpulsePractice ? Loc.Language.TrackRelease
                        : far ? Loc.Language.TrackHeld : Loc.Language.TrackShort);
        }

        /// <summary>
        /// Only the first call per attempt has any effect. Ascent, Impact, WizardHeight and
        /// PlankJump rank higher scores as better; the other kinds rank lower scores as better.
        /// Unless ephemeral, the stored record is merged in before comparing. A new record needs a
        /// positive score, plus a pass for the lower-is-better kinds. For example, a best of 12
        /// beaten by a passing 11 is a record, and so is a best of 3 beaten by 3.5 in Impact.
        /// </summary>
        void Finish(bool pass, float score, string message)
        {
            if (Finished) return;
            EnsureRecordOwner();
            Finished = true; Passed = pass; Score = score; Feedback = message;
            bool high = Kind == TrialKind.Ascent || Kind == TrialKind.Impact
                || Kind == TrialKind.WizardHeight || Kind == TrialKind.PlankJump;
            if (!ephemeral) best[Current] = TrialRecordSet.Better(
                Current, best[Current], TrialRecordSet.Read(
                    TrialVersion.Of(world), Current));
            bool newRecord = score > 0
                && (high || pass) && (best[Current] == 0
                    || (high ? score > best[Current] : score < best[Current]));
            NewRecord = newRecord;
            if (newRecord) best[Current] = score;
            ResultMessage = Feedback; resultPassed = pass;
            resultTitle = PracticeTrial
                ? (newRecord ? Loc.Language.TrackNewBest : Loc.Language.TrackPractice)
                : pass ? newRecord ? Loc.Language.TrackNewBest : Loc.Language.TrackPassed
                    : Loc.Language.TrackMiss;
            // Cleared status is only ever set, never unset, by later attempts; practice trials
            // leave it untouched.
            if (!PracticeTrial) cleared[Current] |= pass;
            if (!ephemeral)
            {
                TrialRecordSet.Save(TrialVersion.Of(world), Current, best[Current]);
                if (!PracticeTrial)
                    UnityEngine.PlayerPrefs.SetInt(Key(Current) + Loc.Language.StorageCleared,
                        cleared[Current] ? 1 : 0);
                UnityEngine.PlayerPrefs.Save();
            }
            TrialLeaderboards.Finish(world, Current, score, pass,
                RejectedCast);
            if (ReplayWorthy) Presentation?.FinishAttempt();
        }

        public bool PreparingOnlineKickoff
        {
            get
            {
                return world.Networked
                    && (OnlineRoom.Instance?.PreparingKickoff ?? false);
            }
        }

        /// <summary>
        /// Shows a fixed 3 seconds while an online kickoff is still being prepared. Otherwise it is
        /// the time left until kickoffUntil, never below zero. After the go signal kickoffUntil is
        /// -1, so this returns 0.
        /// </summary>
        public float KickoffRemaining
        {
            get
            {
                if (!Duel || Match.Finished) return 0f;
                return PreparingOnlineKickoff
                    ? 3f
                    : Mathf.Max(0f, kickoffUntil - NetworkSimulation.Now);
            }
        }

        internal void ReleasePreparedKickoff()
        {
            if (Duel) BeginKickoff();
        }

        public bool KickoffActive { get { return KickoffRemaining > 0f; } }

        /// <summary>
        /// Kickoffs float the ember only in stakes tuning without impulse, and only while an ember
        /// exists.
        /// </summary>
        bool KickoffFloats
        {
            get
            {
                return world.tuning != null && world.tuning.stakes
                    && !world.tuning.impulse && world.Ember != null;
            }
        }

        /// <summary>
        /// clockWaitUntil holds -1 when there is no wait, so this is true only during an armed wait
        /// while the ember stays suspended.
        /// </summary>
        public bool ClockWaitingForTouch
        {
            get
            {
                return Duel && clockWaitUntil > 0 && world.Ember.Suspended
                    && NetworkSimulation.Now < clockWaitUntil;
            }
        }

        /// <summary>
        /// The countdown lasts 3 seconds, since Mathf.Max(0.1f, 3f) is 3. A floating kickoff
        /// suspends the ember and holds the match clock for up to 5 seconds after the countdown
        /// ends, or until the ember is no longer suspended. Every unparked wizard faces the ember
        /// and resets its view.
        /// </summary>
        void BeginKickoff()
        {
            if (!Duel) return;
            foreach (EnergyWell well in Wells) well.ResetCooldown();
            kickoffUntil = NetworkSimulation.Now + Mathf.Max(0.1f, 3f);
            clockWaitUntil = -1f;
            if (KickoffFloats) { world.Ember.Suspend(); clockWaitUntil = kickoffUntil + 5f; }
            crossingCueUntil = 0f;
            Vector3 ember = world.Ember.Body.position;
            foreach (WizardMotor wizard in world.Wizards) if (!wizard.Parked)
                { wizard.Face(ember); wizard.view.ResetForKickoff(ember); }
        }

        /// <summary>
        /// Order matters here. A finished match only re-anchors victory players. Preparation and
        /// the countdown tick the report without counting play time. The go tick clears
        /// kickoffUntil and, in impulse tuning, launches the ember upward at 6. A pending reset
        /// hold blocks goal checks. Rings are tested before the two team goals, and the first
        /// crossing found ends the tick.
        /// </summary>
        void UpdateDuel(Vector3 now)
        {
            if (Match.Finished) { if (!NetworkSimulation.Manages(world.Wizard)) ConstrainVictoryPlayers(); return; }
            if (PreparingOnlineKickoff)
            {
                world.GetComponent<MatchExperience>()?.Tick(
                    Time.fixedDeltaTime, false);
                return;
            }
            if (kickoffUntil > 0)
            {
                if (KickoffActive)
                {
                    world.GetComponent<MatchExperience>()?.Tick(
                        Time.fixedDeltaTime, false);
                    return;
                }
                world.GetComponent<MatchExperience>()?.InitialKickoffGo(kickoffUntil);
                kickoffUntil = -1;
                if (world.tuning.impulse)
                    world.Ember.Teleport(world.Ember.Body.position, Vector3.up * 6f);
            }
            // Drops a clock wait that has expired or whose ember has been released, so it does not
            // linger.
            if (clockWaitUntil > 0 && !ClockWaitingForTouch) clockWaitUntil = -1;
            world.GetComponent<MatchExperience>()?.Tick(Time.fixedDeltaTime, duelResetAt < 0);
            if (duelResetAt > 0)
            {
                if (Time.time < duelResetAt
                    || (world.GoalReplays != null && world.GoalReplays.HoldsKickoff))
                    return;
                // A goal scored while the match is deciding is the win, not a
                // fresh round -- conclude the instant the hold elapses instead
                // of restaging a kickoff.
                if (Match.Deciding) { duelResetAt = -1; Match.Conclude(); return; }
                duelResetAt = -1;
                ResetDuelPositions();
                return;
            }
            // On the last play, once the ember has touched the floor, goal tests are skipped and
            // the clock settles the match.
            if (Match.LastPlay && looseFloorContact)
            { AdvanceDuelClock(); return; }
            Ember ember = world.Ember;
            if (!NetworkSimulation.Manages(world.Wizard)) ConstrainDuelPlayers();
            foreach (ScoringRing ring in extraRings)
            {
                if (ring == null
                    || !CrossesDuelGoal(previousEmber, now, ring.Centre,
                        ring.Normal, ring.radius)) continue;
                // Under possession rules, a carried ring crossing is void unless stakes allow
                // carried goals; the crossing only advances the clock.
                if (ember.PossessionRules && (ember.Held || ember.AnyOtherHeld))
                {
                    if (!world.tuning.StakesCarryGoals)
                    { ShowCrossingCue(Loc.Language.TrackStakes, 2.5f); AdvanceDuelClock(); return; }
                }
                bool carriedRingGoal = ember.PossessionRules && (ember.Held || ember.AnyOtherHeld);
                if (carriedRingGoal) ember.CreditCarrier();
                AwardDuelPoint(ring.player, Loc.Language.Goal + ring.points
                    + Loc.Language.IntoRingSuffix + GoalCredit(ring.player),
                    ring.points, carriedRingGoal);
                return;
            }
            for (int team = 0; team < 2; team++)
            {
                Vector3 normal = DuelGoalNormal(team);
                if (!CrossesDuelGoal(previousEmber, now, DuelGoal(team), normal,
                    DuelGoalRadius)) continue;
                // In tug of war without possession rules, any crossing while the ember is held is
                // void.
                if (!ember.PossessionRules && world.tuning.TugOfWar
                    && (ember.Held || ember.AnyOtherHeld))
                {
                    ShowCrossingCue(Loc.Language.TrackStakes, 2.5f);
                    AdvanceDuelClock();
                    return;
                }
                bool carriedGoal = false;
                if (ember.PossessionRules)
                {
                    carriedGoal = ember.Held || ember.AnyOtherHeld;
                    if (carriedGoal && !world.tuning.StakesCarryGoals)
                    {
                        ShowCrossingCue(Loc.Language.TrackStakes, 2.5f);
                        AdvanceDuelClock();
                        return;
                    }
                    if (carriedGoal) ember.CreditCarrier();
                    // A thrown goal must be released far enough from the goal along z. For
                    // example, with a minimum of 3, a release at z 5 into a goal at z 7 is 2 away,
                    // so it is void.
                    if (!carriedGoal && !world.tuning.StakesNoMinimumDistance
                        && world.tuning.duelMinimumThrowDistance > 0)
                    {
                        float distance = Mathf.Abs(ember.LastReleasePoint.z
                            - DuelGoal(team).z);
                        if (distance < world.tuning.duelMinimumThrowDistance)
                        {
                            ShowCrossingCue(Loc.Language.TrackShortDrop, 2.5f);
                            AdvanceDuelClock();
                            return;
                        }
                    }
                }
                AwardDuelPoint(team, Loc.Language.Goal + GoalCredit(team), 1,
                    carriedGoal);
                return;
            }
            AdvanceDuelClock();
        }

        /// <summary>
        /// Host-side only, during the last play, outside a reset hold, and while nobody holds the
        /// ember. The flag it sets is consumed by AdvanceDuelClock.
        /// </summary>
        public void DuelFloorContact(Collision collision)
        {
            if (!Duel || !Match.LastPlay || world.NetworkReplica || NetworkSimulation.Replaying
                || duelResetAt > 0) return;
            if ((collision.collider != landingFloor && collision.collider != castingTerrace)
                || world.Ember.Held || world.Ember.AnyOtherHeld) return;
            // Count only a top-side landing on the floor colliders.
            for (int contact = 0; contact < collision.contactCount; contact++)
                if (collision.GetContact(contact).normal.y > .5f)
                    looseFloorContact = true;
        }

        /// <summary>
        /// While the kickoff clock waits for a touch, time is frozen and any floor contact is
        /// discarded. Otherwise the contact flag is consumed here. A loose ember also counts as
        /// landed when its bottom lies within 0.001 of a floor's top and its centre is over that
        /// floor. When Match.Tick reports that time is up, positions are reset.
        /// </summary>
        void AdvanceDuelClock()
        {
            if (ClockWaitingForTouch) { looseFloorContact = false; return; }
            bool landed = looseFloorContact; looseFloorContact = false;
            if (!world.Ember.Held && !world.Ember.AnyOtherHeld)
            {
                Bounds ball = world.Ember.GetComponent<Collider>().bounds;
                bool RestingOn(Collider floor)
                {
                    return floor != null
                        && Mathf.Abs(ball.min.y - floor.bounds.max.y) < .001f
                        && floor.bounds.Contains(new Vector3(ball.center.x,
                            floor.bounds.center.y, ball.center.z));
                }
                landed |= RestingOn(landingFloor) || RestingOn(castingTerrace);
            }
            if (Match.Tick(Time.fixedDeltaTime, DuelScore[0], DuelScore[1], landed))
            { ShowCrossingCue(Loc.Language.TrackTimeUp, 2.5f); ResetDuelPositions(); }
        }

        public void ShowForfeitCue()
        {
            ShowCrossingCue(world.TeamMatch
                ? Loc.Language.TrackStalledTeam : Loc.Language.TrackStalled, 2.5f);
        }

        /// <summary>
        /// A missing name falls back to the generic seat label; a given name is shown upper-case,
        /// for 3 seconds.
        /// </summary>
        public void ShowSeatLeftCue(string name)
        {
            ShowCrossingCue((string.IsNullOrEmpty(name)
                ? Loc.Language.TrackWizardSeat : name.ToUpperInvariant())
                + Loc.Language.TrackLeft, 3f);
        }

        /// <summary>
        /// The on-screen name credited with a goal for the given side.
        /// </summary>
        string GoalCredit(int team)
        {
            var score = world.GetComponent<MatchExperience>();
            // Outside team matches the team index is also the seat, so the seat's player name is
            // used, falling back to a one-based wizard number.
            if (!world.TeamMatch)
                return score?.PlayerName(team) ?? (Loc.Language.WizardNumber + (team + 1));
            var thrower = world.Ember.LastThrower;
            // Credit the last thrower when they are on the scoring side;
            // otherwise fall back to the side's name.
            if (thrower != null && world.TeamOf(thrower) == team && score != null)
                return score.PlayerName(world.SeatOf(thrower));
            return Teams.TeamName(team) + Loc.Language.GoalYeahSuffix;
        }

        /// <summary>
        /// Online version of a restart: it is allowed while networked and skips analytics, bot
        /// naming and beginning the match report.
        /// </summary>
        public void StartOnlineMatch()
        {
            if (!Duel || world.NetworkReplica) return;
            ResetFlaunt();
            Match.Reset(world.tuning.duelMatchSeconds);
            DuelScore[0] = DuelScore[1] = 0; duelResetAt = -1;
            ResetKickoffSequence();
            PlaceDuelKickoff(false);
        }

        /// <summary>
        /// Offline only. It resets the flaunt before the match and score, and begins the match
        /// report after the kickoff has been placed.
        /// </summary>
        public void RestartDuelMatch()
        {
            if (!Duel || world.NetworkReplica || world.Networked) return;
            ResetFlaunt();
            GameAnalytics.BeforeAttemptReset(world);
            AnalyticsAttemptSerial++;
            NameLocalBot();
            Match.Reset(world.tuning.duelMatchSeconds);
            DuelScore[0] = DuelScore[1] = 0; duelResetAt = -1;
            ResetKickoffSequence();
            PlaceDuelKickoff(false);
            world.GetComponent<MatchExperience>()?.Begin();
        }

        public uint NetworkRoundReset
        {
            get { return networkRoundReset; }
            private set { networkRoundReset = value; }
        }

        /// <summary>
        /// The ember position is read again after UpdateDuel because a goal reset or kickoff launch
        /// can move the ember during the update. Storing that new position keeps the next sweep
        /// from spanning the teleport.
        /// </summary>
        internal void SimulateHostDuel()
        {
            if (!Duel || world.NetworkReplica) return;
            using (PerformanceAudit.Measure(PerformanceAudit.SanctuaryScope.MatchClock))
            {
                Vector3 now = world.Ember.Body.position;
                UpdateDuel(now); previousEmber = world.Ember.Body.position;
            }
        }

        /// <summary>
        /// Delegates to the victory anchors while flaunting. With half-court tuning, the wall sits
        /// 4 units past the origin's z. Team 0 is kept at least 0.4 on the near side and everyone
        /// else 0.4 on the far side. For example, with a wall at 4, a team-0 wizard at 3.8 is
        /// nudged by -0.2 to 3.6.
        /// </summary>
        internal void ConstrainDuelPlayers()
        {
            if (Flaunting) { ConstrainVictoryPlayers(); return; }
            if (!Duel || !world.tuning.duelHalfCourt) return;
            float wall = Origin.z + 4f;
            foreach (WizardMotor wizard in world.Wizards)
            {
                if (wizard.Parked) continue;
                float z = wizard.transform.position.z;
                if (world.TeamOf(wizard) == 0)
                { if (z > wall - .4f) wizard.Nudge(new Vector3(0, 0, wall - .4f - z)); }
                else if (z < wall + .4f) wizard.Nudge(new Vector3(0, 0, wall + .4f - z));
            }
        }

        internal void AwardPointForChecks(int team)
        {
            AwardDuelPoint(team, Loc.Language.TrackForfeit);
        }

        /// <summary>
        /// Ignored on replicas, during replays, and once the match is finished or deciding. Only
        /// cues starting with the goal text record the ember's speed. The mercy margin passed to
        /// Match.Goal is 8 when MercyRule applies and 0 otherwise. Setting duelResetAt starts the
        /// hold that UpdateDuel waits out before concluding or restaging.
        /// </summary>
        internal void AwardDuelPoint(int player, string cue, int points = 1,
            bool carried = false)
        {
            if (world.NetworkReplica || NetworkSimulation.Replaying || Match.Finished || Match.Deciding) return;
            var score = world.GetComponent<MatchExperience>();
            score?.Goal(GoalScorerSeat(player),
                !cue.StartsWith(Loc.Language.TrackForfeitPrefix));
            LastGoalSpeed = cue.StartsWith(Loc.Language.Goal) ? world.Ember.Speed : 0f;
            DuelScore[player] += points;
            world.GetComponent<CourtGoals>()?.Scored(player, GoalScorerSeat(player),
                carried, score != null && score.LastGoalAerial);
            bool ended = Match.Goal(player, DuelScore[0], DuelScore[1],
                MercyRule.Applies(world) ? 8 : 0);
            ShowCrossingCue(cue + Loc.Language.GoalScoresSeparator + DuelScore[0]
                + Loc.Language.BallCountSeparator + DuelScore[1], 2.5f);
            if (ended) ShowCrossingCue(Loc.Language.TrackTimeUp, 2.5f);
            else if (Match.EndedByMercy && Match.Deciding)
                ShowCrossingCue(8 + Loc.Language.TrackMercyFinal, 2.5f);
            world.Ember.Report(cue);
            world.GetComponent<CourtAudio>()?.Result(true, false);
            duelResetAt = Time.time + GoalResetDelay;
        }

        /// <summary>
        /// In team matches the last thrower gets the credit only when they are on the scoring team;
        /// otherwise, and in every non-team match, the team index is returned as the seat.
        /// </summary>
        public int GoalScorerSeat(int team)
        {
            if (!world.TeamMatch) return team;
            var thrower = world.Ember.LastThrower;
            return thrower != null && world.TeamOf(thrower) == team
                ? world.SeatOf(thrower) : team;
        }

        /// <summary>
        /// True inside the ward radius of either goal, and only in the arena with the ward enabled
        /// and a positive radius.
        /// </summary>
        public bool InsideWard(Vector3 point)
        {
            return Arena && world.tuning.GoalWard && world.tuning.wardRadius > 0f
                && (Vector3.Distance(point, DuelGoal(0)) < world.tuning.wardRadius
                    || Vector3.Distance(point, DuelGoal(1)) < world.tuning.wardRadius);
        }

        /// <summary>
        /// This and the other Register handlers below do nothing outside duels, on replicas, or
        /// during replays, so each event is shown and counted only once.
        /// </summary>
        public void RegisterWard(WizardMotor who)
        {
            if (!Duel || world.NetworkReplica || NetworkSimulation.Replaying) return;
            ShowCrossingCue(Loc.Language.TrackSparkGone1 + SeatLabel(who)
                + Loc.Language.TrackSparkGone2, 2.5f);
        }

        public void RegisterHeatDrop(WizardMotor who)
        {
            if (!Duel || world.NetworkReplica || NetworkSimulation.Replaying) return;
            world.GetComponent<MatchExperience>()?.HeatDrop(who);
            ShowCrossingCue(Loc.Language.TrackHeat1 + SeatLabel(who)
                + Loc.Language.TrackHeat2, 2.5f);
        }

        public void RegisterDeflect(WizardMotor who)
        {
            if (!Duel || world.NetworkReplica || NetworkSimulation.Replaying) return;
            var score = world.GetComponent<MatchExperience>();
            score?.Deflect(who);
            ShowCrossingCue(Loc.Language.TrackDeflect + SeatLabel(who), 2.5f);
        }

        public void RegisterSteal(WizardMotor thief, WizardMotor victim)
        {
            if (!Duel || world.NetworkReplica || NetworkSimulation.Replaying) return;
            var score = world.GetComponent<MatchExperience>();
            score?.Steal(thief);
            ShowCrossingCue(Loc.Language.TrackStole1 + SeatLabel(thief)
                + Loc.Language.TrackStole2, 2.5f);
        }

        public void RegisterCatch(WizardMotor who)
        {
            if (!Duel || world.NetworkReplica || NetworkSimulation.Replaying) return;
            ShowCrossingCue(Loc.Language.TrackCatch + SeatLabel(who), 1.2f);
        }

        public void RegisterWhiff(WizardMotor who, string reason)
        {
            if (!Duel || world.NetworkReplica || NetworkSimulation.Replaying) return;
            if (world.tuning.stakes) world.GetComponent<MatchExperience>()?.StakesEvent(
                who, Loc.Language.TrackWhiff, reason);
            ShowCrossingCue(Loc.Language.TrackMiss + SeatLabel(who)
                + (string.IsNullOrEmpty(reason)
                    ? "" : Loc.Language.TrackWhiffSep + reason), 1.4f);
        }

        /// <summary>
        /// Has three independent parts. Free play outside the arena arms a personal or practice
        /// cast. An offline casting trial starts a shot for the local wizard while the ember is
        /// free and the game is not paused. Duels log a stakes event and show a fumble or clean
        /// cue.
        /// </summary>
        public void RegisterStrike(WizardMotor who, bool brokeHold)
        {
            if (FreePlay && !Arena && !world.NetworkReplica && !NetworkSimulation.Replaying && who != null)
            {
                if (world.PersonalCommons) ArmPersonalCast(who);
                else ArmPracticeCast(who.transform.position);
            }
            if (!world.Networked && CastingTrial && !ImpulsePractice && who == world.Wizard
                && !world.Ember.Held && !MenuOpen && !world.Input.Paused)
            {
                StartCastingShot(who.transform.position);
                heldLast = false;
            }
            if (!Duel || world.NetworkReplica
                || NetworkSimulation.Replaying) return;
            world.GetComponent<MatchExperience>()?.StakesEvent(who,
                brokeHold ? Loc.Language.TrackBrokeHold : Loc.Language.TrackReceived, null);
            ShowCrossingCue((brokeHold ? Loc.Language.TrackFumble : Loc.Language.TrackClean)
                + SeatLabel(who), 1.2f);
        }
    }
}
