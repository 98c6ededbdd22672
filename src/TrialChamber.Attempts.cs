/*
 * Runs the attempt lifecycle of a trial chamber, covering duel scoring events, the possession
 * status text, menu choices, entering and leaving courses, recovering and retrying, and building
 * each course's room. Choose and OpenReplayCourt go through EnterCourt, which sets Current, Duel
 * and FreePlay before Build reads them to lay out geometry, view distances, spawns and per-attempt
 * state. Leave and ClearRoom undo Build, and RestoreView puts back the fog and far clip that Build
 * saved. Duel events return early on network replicas and during simulation replay, so only the
 * authoritative instance reports them.
 */
namespace Torrinex
{

public sealed partial class TrialChamber : UnityEngine.MonoBehaviour
{
    // A stake crossing is handed to the match experience, and the cue names who did it.
    public void RegisterStakes(WizardMotor who, string kind)
    {
        // Nothing is reported outside a duel, on a network replica, while replaying, or when no
        // wizard is given. Any kind other than the two stake kinds still reaches MatchExperience
        // but shows no cue.
        if (!Duel || world.NetworkReplica || NetworkSimulation.Replaying || who == null) return;
        world.GetComponent<MatchExperience>()?.StakesEvent(who, kind);
        if (kind == stakeOwn) ShowCrossingCue("YOUR STAKE — +1 · " + SeatLabel(who), 1.2f);
        if (kind == stakeTarget) ShowCrossingCue("THEIR STAKE — +1 · " + SeatLabel(who), 1.2f);
    }
    // A shove that downs the target counts as a knockdown for the shover.
    public void RegisterShove(WizardMotor shover, WizardMotor target)
    {
        // A shove always shows a cue: a downed target reads "KNOCKED DOWN — <seat> UP", and a
        // standing one reads "BLOCKED · <seat> KEPT POSSESSION".
        if (!Duel || world.NetworkReplica || NetworkSimulation.Replaying) return;
        if (target.Downed) world.GetComponent<MatchExperience>()?.Knockdown(shover);
        ShowCrossingCue((target.Downed ? "KNOCKED DOWN — " : "BLOCKED · ") + SeatLabel(target)
                        + (target.Downed ? " UP" : " KEPT POSSESSION"), 2.5f);
    }
    public void RegisterHit(WizardMotor victim, WizardMotor thrower)
    {
        // Hits are also ignored whenever duelResetAt is positive. EnterCourt sets it to -1.
        if (!Duel || duelResetAt > 0f || world.NetworkReplica || NetworkSimulation.Replaying) return;
        int throwerTeam = world.TeamOf(victim);
        // A self-hit credits no knockdown.
        if (thrower != victim) world.GetComponent<MatchExperience>()?.Knockdown(thrower);
        ShowCrossingCue("HIT · " + SeatLabel(victim) + " UP", 2.5f);
        // A point is scored only when duelHitScores is on and the hit is not friendly. Outside
        // team matches every hit counts; in team matches it counts when there is no thrower or the
        // thrower's team differs from the victim's.
        if (world.tuning.duelHitScores && (!world.TeamMatch || thrower == null || world.TeamOf(thrower) != throwerTeam))
        {
            // Outside team matches the label names the scoring wizard: victim team 0 gives "WIZARD
            // 2" and team 1 gives "WIZARD 1".
            AwardDuelPoint(1 - throwerTeam,
                world.TeamMatch ? "HIT · " + SeatLabel(victim) : "FROZEN EMBER HIT · WIZARD " + (2 - throwerTeam),
                1, false);
        }
    }

    /// <summary>
    /// Every duel reset moves to the next kickoff formation, unlike a first kickoff placement.
    /// </summary>
    void ResetDuelPositions() => PlaceDuelKickoff(advanceFormation: true);

    // Parked wizards wait on their park spot; the others go back to their seats.
    void PlaceDuelKickoff(bool advanceFormation)
    {
        // The formation cycles through four values, so 3 wraps to 0.
        if (advanceFormation) kickoffFormation = (kickoffFormation + 1) % 4;
        NetworkRoundReset++;
        for (int slot = 0; slot < world.Wizards.Length; slot++)
        {
            var wizard = world.Wizards[slot];
            // Parked and active wizards use different spots, so a parked seat stays out of play
            // across resets.
            if (wizard.Parked) wizard.Park(ParkSpot(slot));
            else wizard.ResetTo(SeatSpawn(slot));
        }
        // The ember restarts at rest, 1.5 m up and 4 m forward of Origin. Build uses the same
        // point for arena courses.
        world.Ember.Teleport(Origin + new UnityEngine.Vector3(0, 1.5f, 4f), UnityEngine.Vector3.zero);
        world.Ember.RestoreConcentration();
        foreach (var wizard in world.Wizards)
            wizard.GetComponent<WizardBot>()?.ResetDecisions();
        BeginKickoff();
    }

    /// <summary>
    /// Builds the local player's one-line status. The first matching case wins, in three groups: no
    /// possession rules, a loose ember, and an owned ember.
    /// </summary>
    public string PossessionStatus
    {
        get
        {
            var E = world.Ember;
            // Without possession rules there are three modes. Impulse pull shows intent and catch
            // distance, void fire shows fixed text, and otherwise heat load and hand burn are
            // shown.
            if (!E.PossessionRules)
            {
                if (E.ImpulsePull) {
                    float distance = UnityEngine.Vector3.Distance(E.Body.position, world.LocalWizard.ForceAnchor);
                    // Intent is the local reserve as a percentage (0.42 shows "42%"). Inside
                    // CatchRadius the distance is replaced by "AT CATCH". The suffix only appears
                    // when there is a second wizard.
                    return "PUSH-PULL · " + (E.Reserve(world.LocalWizard) * 100f).ToString("F0") + "% INTENT · " +
                        (distance < world.tuning.CatchRadius ? "AT CATCH" : "TO CATCH " + distance.ToString("F1") + "M") +
                        (world.Second != null ? " · " + (E.CasterOf(world.Second)?.Held == true ? "HELD" : E.Held ? "SHOVED" : "READY") : "");
                }
                if (!E.HeatResource) return "VOID FIRE · SPEED IS THE RESOURCE · RELEASE DRAINS ONLY CONCENTRATION";
                float remaining = E.HandBurnRemaining(world.LocalWizard);
                return "HEAT LOAD · " + (E.Heat * 100f).ToString("F0") + "% · " + (remaining > 0f ? "BURNING " + remaining.ToString("F1") + "S" : E.TooHotToHold ? "TOO HOT TO TAKE OVER" : "");
            }
            // For a loose ember the checks run in priority order: downed, teammate lockout, return
            // protection, dead shot clock, too fast, too far, then the catch-mode hints.
            if (E.Owner == null) {
                if (world.LocalWizard.Downed) return "DOWNED · UP " + world.LocalWizard.DownedRemaining.ToString("F1") + "S";
                float remaining = E.LockoutRemaining(world.LocalWizard);
                if (remaining > 0f) return "TEAMMATE CATCH HELD · " + remaining.ToString("F1") + "S";
                float catchRemaining = E.CatchLockRemaining(world.LocalWizard);
                if (catchRemaining > 0f) return "RETURN PROTECTED · " + catchRemaining.ToString("F1") + "S";
                if (E.ClockExpiredFor(world.LocalWizard)) return "SHOT CLOCK DEAD · NO CATCH";
                // A duelCatchMaxSpeed of zero or less turns the speed check off.
                if (world.tuning.duelCatchMaxSpeed > 0f && E.Speed > world.tuning.duelCatchMaxSpeed)
                    return "TOO FAST TO CATCH · " + E.Speed.ToString("F0") + " · " +
                        (world.tuning.duelDeflectEnabled ? ControlBindings.Label(GameAction.Stop, world.LocalInput.UsingGamepad) + " DEFLECTS" : "RELAX THE STROKE");
                float touch = E.TouchDistance(world.LocalWizard);
                // Past duelLooseCatchRange the range is shown. A TouchDistance of 999 or more
                // reads "MOVING AWAY" instead of a number.
                if (world.tuning.duelLooseCatchRange > 0f && touch > world.tuning.duelLooseCatchRange) return "SEEK LONGER · " +
                    (touch < 999f ? touch.ToString("F1") + "M" : "MOVING AWAY") + " ALONG THE LINE · HOLD WITHIN " + world.tuning.duelLooseCatchRange.ToString("F1") + "M";
                if (E.CatchWindow)
                    return "HOLD " + ControlBindings.Label(GameAction.Pull, world.LocalInput.UsingGamepad) + " · RELATIVE " + E.RelativeSpeed(world.LocalWizard).ToString("F0") + " MPS";
                if (E.TimedCatches) return "HOLD " + ControlBindings.Label(GameAction.Pull, world.LocalInput.UsingGamepad) + " TO DRAG IT IN";
                return "BRAKE TO SOFT CATCH · " + (world.tuning.duelCatchRequiresBrake ? ControlBindings.Label(GameAction.Stop, world.LocalInput.UsingGamepad) + " HELD" : "AUTOMATIC");
            }
            if (world.LocalWizard.Downed) return "DOWNED · UP " + world.LocalWizard.DownedRemaining.ToString("F1") + "S";
            // Networked play never names bots or a second local player; any shot other than the
            // local wizard's is "RIVAL SHOT".
            string control = world.Networked ? (E.Owner == world.LocalWizard ? "YOUR SHOT" : "RIVAL SHOT") :
                (E.Owner == world.LocalWizard ? "YOUR SHOT" : world.SecondPlayer == SecondPlayerMode.Bot ? "BOT SHOT" : "PLAYER 2 SHOT");
            // The screen text appears only when touch steals and a positive protect radius are
            // both tuned on.
            string protection = world.tuning.duelStealByTouch && world.tuning.duelProtectRadius > 0f
                ? (E.Exposed ? "SCREENED · CUT THROUGH IT" : "SCREENED FROM RIVALS")
                : "";
            // The challenge hint is shown only to a non-owner facing an exposed, timed-catch ember
            // when touch steals are on. The three suffixes are, in order: remaining claim lock,
            // not enough energy, or the key to hold.
            if (E.TimedCatches && E.Owner != world.LocalWizard && E.Exposed && world.tuning.duelStealByTouch)
            {
                float denied = E.CatchLockRemaining(world.LocalWizard);
                protection += denied > 0 ? " · CLAIM HELD " + denied.ToString("F1") + "S" :
                    E.EnergyOf(world.LocalWizard) < world.tuning.duelChallengeCost
                        ? " · CHALLENGE NEEDS " + world.tuning.duelChallengeCost.ToString("F0") + " ENERGY"
                        : " · HOLD " + ControlBindings.Label(GameAction.Pull, world.LocalInput.UsingGamepad) + " TO CHALLENGE";
            }
            // When duelHoldLimit is positive, the owner's remaining hold time is appended.
            return control + " · " + protection +
                (world.tuning.duelHoldLimit > 0f ? " · " + E.HoldRemaining.ToString("F1") + "S" : "");
        }
    }

    // --- Menus: M trial options ---
    public void Choose(int index, bool closeMenu = true)
    {
        // Without a required account no option runs; the menu prompts for one instead.
        if (GameMenu.AccountRequired) { world.Menu?.RequireAccount(); return; }
        if (index == SoundIndex) { world.GetComponent<CourtAudio>().ToggleMute(); return; }
        if (index == RulesetIndex)
        {
            // Moves the ruleset one step on from the scheme of the current tuning, keeps it for
            // the session, and reloads to apply it.
            GameSession.SessionScheme = Ruleset.Cycle(Ruleset.SchemeOf(world.tuning), 1);
            Ruleset.Select(GameSession.SessionScheme.Value);
            Ruleset.Reload(); return;
        }
        if (index == PlayersIndex)
        {
            // The second player cycles through three modes, so mode 2 wraps to 0.
            Ruleset.SelectSecondPlayer((SecondPlayerMode)(((int)world.SecondPlayer + 1) % 3)); Ruleset.Reload();
            return;
        }
        if (index == AdvancedTutorialIndex) { world.GetComponent<FirstSteps>().Begin(TrainingCourse.Advanced); return; }
        if (index == TutorialIndex) { world.GetComponent<Onboarding>().Begin(); return; }
        // Rejects negative indices and indices above CourtyardIndex other than the duel and arena
        // free play. Indices under 24 must be available and either unlocked or today's daily
        // trial.
        if (index < 0 || ((index > CourtyardIndex && index != DuelIndex && index != ArenaFreePlayIndex) || (index < 24 && (!Available(index) || (!Unlocked(index) && DailyCourt.Today?.trial != index))))) return;
        // Choosing the courtyard enters course 24, which EnterCourt treats as free play.
        EnterCourt(index == CourtyardIndex ? 24 : index, closeMenu);
    }

    // Replay-into-place: enter the course with no menu to close and without
    // beginning a new leaderboard attempt.
    bool openingReplay;
    /// <summary>
    /// openingReplay is raised only while EnterCourt runs, so Build skips TrialLeaderboards.Begin.
    /// The finally block lowers it even if entering throws.
    /// </summary>
    internal void OpenReplayCourt(int index)
    {
        if (GameMenu.AccountRequired || !Available(index)) return;
        // Any running leaderboard attempt is cancelled before the replay course is rebuilt.
        TrialLeaderboards.Cancel();
        openingReplay = true;
        try { EnterCourt(index, false); }
        finally { openingReplay = false; }
    }

    /// <summary>
    /// Tears down the previous activity (analytics, match archive, both tutorials) before
    /// switching.
    /// </summary>
    void EnterCourt(int index, bool closeMenu)
    {
        ResetFlaunt();
        GameAnalytics.EndActivity("trial");
        world.GetComponent<MatchExperience>()?.Archive(false);
        world.GetComponent<FirstSteps>()?.Exit(); world.GetComponent<Onboarding>()?.Exit();
        // A result survives only when the same course is entered again.
        if (index != Current) ClearResult();
        // Entering the courtyard leaves the room and puts both wizards and the ember back, without
        // building anything.
        if (index == CourtyardIndex)
        {
            Leave();
            world.Wizard.ResetPosition(); world.Second?.ResetPosition(); world.Ember.Recall(false, true);
            if (closeMenu) CloseMenu();
            return;
        }
        // Current, Duel and FreePlay must be set before Build, which reads them to choose the
        // layout.
        Current = index;
        Duel = index == DuelIndex;
        FreePlay = index == 24 || Arena;
        if (Duel) NameLocalBot();
        DuelScore[0] = DuelScore[1] = 0;
        // -1 marks these timers as idle for the new course.
        duelResetAt = kickoffUntil = clockWaitUntil = -1f;
        world.Ember.EndSuspension();
        Match.Reset(world.tuning.duelMatchSeconds);
        ResetKickoffSequence();
        Build();
        if (closeMenu) CloseMenu();
        // The match experience and kickoff begin only after Build has placed the wizards and
        // ember.
        if (Duel) world.GetComponent<MatchExperience>()?.Begin();
        if (Duel) BeginKickoff();
    }

    // Falling out of a course is not a trial. Free-play courses are endless; after
    // a distance cast the wizard is put back while the measurement goes on. Other
    // attempts restart.
    public bool RecoverFallenWizard(WizardMotor wizard)
    {
        // False tells the caller this chamber did not handle the fall: it belongs to another
        // wizard, a duel or an arena.
        if (wizard != world.Wizard || Duel || Arena) return false;
        if (FreePlay)
        {
            // In free play a practice flight restart takes priority. Otherwise the wizard returns
            // to spawn, and previousPracticeWizard is set to the spawn to match the teleport.
            if (RestartPracticeFlight(wizard, true)) return true;
            wizard.ResetTo(wizardSpawn);
            wizard.view.RecenterAfterTeleport();
            previousPracticeWizard = wizardSpawn;
            return true;
        }
        // Outside an active attempt the fall is not handled here.
        if (!Active) return false;
        // A distance trial with an accepted cast keeps running; every other case restarts the
        // attempt.
        if (Kind == TrialKind.Distance && shot && !RejectedCast)
        {
            wizard.ResetTo(wizardSpawn);
            wizard.view.RecenterAfterTeleport();
        }
        else Retry();
        return true;
    }

    // --- Actions: R retries, J recalls ---
    public void Retry()
    {
        // Retry goes to the first match in order: onboarding, then the lesson course, then a duel
        // restart, and only then a rebuild of an existing room.
        if (world.GetComponent<Onboarding>().Active) { world.GetComponent<Onboarding>().Retry(); return; }
        if (world.GetComponent<FirstSteps>().Active) { world.GetComponent<FirstSteps>().RetryLesson(); return; }
        if (Duel) { RestartDuelMatch(); return; }
        if (room != null) Build();
    }

    // Recall restarts the attempt; inside the casting area the wizard keeps its place
    // and facing. R stays the quick repeat-without-moving.
    public bool RecallAndRetry()
    {
        if (!Active) return false;
        // Position and rotation are captured before Build, because Build moves the wizard back to
        // spawn.
        var position = world.Wizard.transform.position;
        var rotation = world.Wizard.transform.rotation;
        // Ascent and wizard trials always restart from spawn; other trials keep the spot only
        // inside the casting area.
        bool keepTransform = Kind != TrialKind.Ascent && !IsWizardTrial && WizardInsideCastingArea;
        ClearResult(); Build();
        if (keepTransform)
        {
            world.Wizard.ResetTo(position); world.Wizard.transform.rotation = rotation;
            // The ember is recalled and the view recentred after the wizard is put back at its
            // captured spot.
            world.Ember.Recall(false, true); world.Wizard.view.RecenterAfterTeleport();
        }
        return true;
    }

    void ClearRoom()
    {
        if (room == null) return;
        extraRings.Clear();
        // Deactivating first hides the room at once, since Unity's Destroy takes effect at the end
        // of the frame.
        room.SetActive(false);
        Destroy(room);
        // The ring, platform and rune lists held children of the room, so they are emptied with
        // it.
        room = null; rings.Clear(); racePlatforms.Clear(); raceRunes.Clear();
    }
    public void Leave()
    {
        ResetFlaunt();
        // Without a room only the flaunt state is reset; the rest assumes a built course.
        if (room == null) return;
        Presentation?.ResetAttempt();
        RestoreView();
        ClearRoom();
        FreePlay = Duel = false; Current = -1;
        Wells.Clear(); clockWaitUntil = -1f;
        if (world.Ember != null) world.Ember.EndSuspension();
        ClearResult();
        // Course and grip lesson components are turned off so neither runs over the courtyard.
        if (world.Course != null) world.Course.enabled = false; if (world.GripLesson != null) world.GripLesson.enabled = false;
    }
    void RestoreView()
    {
        RestorePracticeSkyVisibility();
        // Fog and far clip are restored only if Build extended them. Clearing the flag stops a
        // later call from reapplying stale saved values.
        if (!extendedView) return;
        UnityEngine.RenderSettings.fogStartDistance = savedFogStart;
        UnityEngine.RenderSettings.fogEndDistance = savedFogEnd;
        if (world != null && world.Wizard != null && world.Wizard.view != null)
        {
            var camera = world.Wizard.view.GetComponent<UnityEngine.Camera>();
            if (camera != null) camera.farClipPlane = savedFarClip;
        }
        extendedView = false;
    }
    /// <summary>
    /// Restores the view and unsubscribes from the ember's ImpulseApplied event when this component
    /// is destroyed.
    /// </summary>
    void OnDestroy() { RestoreView(); if (world != null && world.Ember != null) world.Ember.ImpulseApplied -= OnImpulseApplied; }

    // ------------------------
    // Course construction
    // ------------------------

    void Build()
    {
        CourtLook.Plan(Origin, false);
        GameAnalytics.BeforeAttemptReset(world);
        // Each rebuild gets a new attempt serial, after analytics has been told the attempt is
        // being reset.
        AnalyticsAttemptSerial++;
        Presentation?.ResetAttempt();
        // Ascent results are cleared on every rebuild outside free play.
        if (!FreePlay && Kind == TrialKind.Ascent) ClearResult();
        RestoreView();
        shot = heldLast = flightActive = false; attemptBegan = -1f;
        RejectedCast = false; Wells.Clear(); ClearRoom();
        // Only arenas use the requested field; every other course uses Court.
        Field = Arena ? RequestedField : ArenaField.Court;
        if (Arena) LocalBotTeams.Apply(world);
        world.transform.Find("Courtyard")?.gameObject.SetActive(false);
        if (world.DistantTowers != null) world.DistantTowers.SetActive(false);
        room = new UnityEngine.GameObject(Arena ? "CourtRoom" : FreePlay ? "PracticeRoom" : "TrialRoom" + Current);
        room.transform.position = Origin;
        if (world.Course != null) world.Course.enabled = false; if (world.GripLesson != null) world.GripLesson.enabled = false;
        bool distance = !FreePlay && Kind == TrialKind.Distance;
        // Distance, wizard, forest and free-play courses push fog and far clip out. Each branch
        // keeps the far clip past the fog end: forest 340 past 300, free play 800 past 700, plank
        // jump 1800 past 1700, others 520 past 440.
        if (distance || IsWizardTrial || ForestArena || FreePlay)
        {
            savedFogStart = UnityEngine.RenderSettings.fogStartDistance;
            savedFogEnd = UnityEngine.RenderSettings.fogEndDistance;
            var camera = world.Wizard.view.GetComponent<UnityEngine.Camera>();
            savedFarClip = camera.farClipPlane;
            if (ForestArena) { UnityEngine.RenderSettings.fogStartDistance = 110f; UnityEngine.RenderSettings.fogEndDistance = 300f; camera.farClipPlane = 340f; }
            else if (FreePlay) { UnityEngine.RenderSettings.fogStartDistance = 280f; UnityEngine.RenderSettings.fogEndDistance = 700f; camera.farClipPlane = 800f; }
            else if (Kind == TrialKind.PlankJump) { UnityEngine.RenderSettings.fogStartDistance = 500f; UnityEngine.RenderSettings.fogEndDistance = 1700f; camera.farClipPlane = 1800f; }
            else { UnityEngine.RenderSettings.fogStartDistance = 180f; UnityEngine.RenderSettings.fogEndDistance = 440f; camera.farClipPlane = 520f; }
            extendedView = true;
        }
        wizardSpawn = Origin + UnityEngine.Vector3.up * 0.18f;
        if (IsWizardTrial) BuildWizardRoom();
        else
        {
            if (CastingTrial)
            {
                // Casting trials land on a 4000 × 8000 m floor, dropped to -24.6 when casting is
                // elevated.
                landingFloor = Box("LandingCourt", new UnityEngine.Vector3(0, ElevatedCasting ? -24.6f : -0.6f, -3500f), new UnityEngine.Vector3(4000, 1.2f, 8000), world.ground).GetComponent<UnityEngine.Collider>();
                castingTerrace = ElevatedCasting ? Box("CastingTerrace", new UnityEngine.Vector3(0, -0.5f, 1f), new UnityEngine.Vector3(14f, 1f, 26f), world.stoneLight).GetComponent<UnityEngine.Collider>() : landingFloor;
                // The boundary line spans twice this half width: 14 m on an elevated terrace, 4000
                // m on the ground.
                float halfCrossLine = ElevatedCasting ? 7 : 2000;
                Box("CastingBoundary", new UnityEngine.Vector3(0, 0.035f, 4f), new UnityEngine.Vector3(halfCrossLine * 2f, 0.025f, 0.22f), world.Craft.Inlay, false);
                foreach (float side in new float[] { -1, 1 })
                {
                    // Sideline markers sit at ±6.7 m when elevated and ±20 m on the ground, both
                    // on the z = 4 boundary.
                    float x = side * (ElevatedCasting ? 6.7f : 20f);
                    Box("CastingSidelineMarker", new UnityEngine.Vector3(x, 0.8f, 4f), new UnityEngine.Vector3(0.18f, 1.6f, 0.18f), world.Craft.Bronze, false);
                    WorldLabel("> X", new UnityEngine.Vector3(x, 2.1f, 4f), 0.11f);
                }
                WorldLabel("FOUL ·44", new UnityEngine.Vector3(0, 0.8f, 4f), 0.1f);
                if (ElevatedCasting)
                {
                    foreach (float side in new float[] { -1, 1 })
                        Box("NarrowCastingFoulLine", new UnityEngine.Vector3(side * 6.9f, 0.035f, 1f),
                            new UnityEngine.Vector3(0.12f, 0.025f, 26f), world.Craft.Bronze, false);
                    WorldLabel("< NARROW · UP", new UnityEngine.Vector3(0, 0.7f, 12f), 0.09f);
                    if (Kind != TrialKind.Distance)
                        Box("CastingGrip", new UnityEngine.Vector3(0, -0.6f, 12 + Tier * 4), new UnityEngine.Vector3(12f, 1.2f, 14f), world.stoneLight);
                }
            }
            else
            {
                // Forest arenas size the floor to the forest field; free play uses an 1800 m
                // square; other trials use a 70 × 120 m floor.
                landingFloor = ForestArena ? Box("ForestFloor", new UnityEngine.Vector3(0, -0.6f, 4f), new UnityEngine.Vector3(ForestField.HalfWidth * 2f + 2f, 1.2f, ForestField.HalfLength * 2f + 2f), Field == ArenaField.Kingdom ? MonolithLook.Enabled ? world.Craft.MonolithFloor : world.Craft.KingdomFloor : world.Craft.ForestFloor).GetComponent<UnityEngine.Collider>() : FreePlay && !Arena ? Box("PracticeEarth", new UnityEngine.Vector3(0, -0.6f, 180), new UnityEngine.Vector3(1800, 1.2f, 1800), world.Craft.PracticeEarth).GetComponent<UnityEngine.Collider>() : Box("ForestFloor", new UnityEngine.Vector3(0, -0.6f, 24f), new UnityEngine.Vector3(70f, 1.2f, 120f), world.ground).GetComponent<UnityEngine.Collider>();
                // Arenas and free play cast from the floor itself; other trials get a start
                // platform.
                castingTerrace = Arena || FreePlay ? landingFloor : Box("StartPlatform", new UnityEngine.Vector3(0, 0.02f, 0), new UnityEngine.Vector3(14f, 0.2f, 8f), world.stoneLight).GetComponent<UnityEngine.Collider>();
            }
            // Runs only for distance trials. Lines fall every 20 m offset by 4 (24, 44 … 404), so
            // each line sits 4 m past the distance it marks.
            for (int line = 1; distance && line <= 20; line++)
            {
                float z = line * 20 + (distance ? 4 : 0);
                if (!FreePlay && Kind == TrialKind.Distance && UnityEngine.Mathf.Approximately(z, Goal + 4f)) continue;
                Box("DistanceLine", new UnityEngine.Vector3(0, 0.02f, z), new UnityEngine.Vector3(UnityEngine.Mathf.Min(55f, LaneHalfWidth * 2f - 0.2f), 0.016f, 0.08f), world.moss, false);
                if (line % 2 == 0) DistanceSign(z, false, z - (distance ? 4f : 0f));
            }
            // Ground trials outside arenas, casting and free play get six post-and-lantern pairs
            // at x = ±32, z = -22 to 68 in 18 m steps.
            for (int i = 0; !Arena && !CastingTrial && !FreePlay && i < 6; i++) foreach (float side in new float[] { -1, 1 })
                {
                    Box("RoadPost", new UnityEngine.Vector3(side * 32f, 6, i * 18 - 22f), new UnityEngine.Vector3(1.5f, 12, 1.5f), world.stoneLight);
                    Box("RoadLantern", new UnityEngine.Vector3(side * 32f, 12, i * 18 - 22f), new UnityEngine.Vector3(3, 0.5f, 3), world.trim[0], false);
                }
            // guard is cleared on every build, and only the impact branch sets it again.
            guard = null;
            if (Arena) BuildDuelCourt();
            else if (FreePlay) BuildPracticeGrounds();
            else if (Kind == TrialKind.Distance)
            {
                // Elevated distance lanes replace the landing floor collider with a 420 m
                // lane-wide court.
                if (ElevatedCasting) landingFloor = Box("LandingCourt", new UnityEngine.Vector3(0, -0.6f, 214), new UnityEngine.Vector3(LaneHalfWidth * 2f, 1.2f, 420), world.stoneLight).GetComponent<UnityEngine.Collider>();
                if (!ImpulsePractice) Box("GoalLine", new UnityEngine.Vector3(0, 0.045f, Goal + 4f), new UnityEngine.Vector3(LaneHalfWidth * 2f, 0.02f, 0.3f), world.trim[0], false);
                if (!ImpulsePractice) DistanceSign(Goal + 4f, true, Goal);
                foreach (float side in new float[] { -1, 1 }) Box("CourtEdge", new UnityEngine.Vector3(side * LaneHalfWidth, 0.04f, 214), new UnityEngine.Vector3(0.13f, 0.02f, 420), world.trim[0], false);
                // The best distance is marked at best + 4, matching the 4 m offset of the lines.
                if (best[Current] > 0f) Box("BestDistanceMark", new UnityEngine.Vector3(0, 0.07f, best[Current] + 4f), new UnityEngine.Vector3(LaneHalfWidth * 2f, 0.015f, 0.18f), world.water, false);
            }
            else if (Kind == TrialKind.Ring || Kind == TrialKind.Hoop)
            {
                // Higher tiers move the target up and out and shrink the aperture. Tier 1 gives
                // (0, 4.5, 16) and an aperture of 1.65.
                TargetPoint = Origin + new UnityEngine.Vector3(0, 3 + Tier * 1.5f, 12 + Tier * 4);
                Aperture = 2.1f - Tier * 0.45f;
                Ring(TargetPoint - Origin, Aperture, Kind == TrialKind.Hoop);
            }
            else if (Kind == TrialKind.Impact) guard = Guard(new UnityEngine.Vector3(0, 1.4f, 12 + Tier * 2), 0.45f + Tier * 0.2f);
            else
            {
                TargetPoint = Origin + new UnityEngine.Vector3(0, AscentHeight(Current), 10 + Tier * 3);
                Box("TargetLedge", TargetPoint - Origin + UnityEngine.Vector3.down * 0.3f, new UnityEngine.Vector3(3.6f, 0.6f, 3.6f), world.stoneLight);
                Box("TargetPad", TargetPoint - Origin + UnityEngine.Vector3.up * 0.025f, new UnityEngine.Vector3(2f, 0.04f, 0.16f), world.trim[0], false);
            }
        }
        // Spatial energy wells come in pairs. Plank watches put them at the plank height, 3.5 m
        // apart to each side at z = -8; other trials put them at ground level at ±6 m and z = -4.
        if (!Arena && !FreePlay && world.tuning.duelSpatialEnergy)
        {
            bool plankWatch = IsWizardTrial && Kind == TrialKind.PlankJump;
            float y = plankWatch ? PlankHeight : 0f;
            float spread = plankWatch ? 3.5f : 6f, z = plankWatch ? -8f : -4f;
            Well(new UnityEngine.Vector3(-spread, y, z), true); Well(new UnityEngine.Vector3(spread, y, z), true);
        }
        DecorateRoom(); TimesOfDay.Lanterns(world.DayLook, room.transform, 1f);
        if (Arena) wizardSpawn = ArenaSpawn(0);
        // The second duel spawn is 20 m ahead of Origin unless the arena supplies one.
        duelSpawn2 = Arena ? ArenaSpawn(1) : Origin + new UnityEngine.Vector3(0, 0.18f, 20);
        world.Wizard.ResetTo(wizardSpawn);
        foreach (var wizard in world.Wizards) wizard.view.ClearReleaseHeightLock();
        // Other slots are either parked or, outside arenas, lined up 2.5 m per slot to the right
        // of spawn, for example slot 2 at 5 m.
        for (int slot = 1; slot < world.Wizards.Length; slot++)
        {
            var wizard = world.Wizards[slot];
            if (wizard.Parked) wizard.Park(ParkSpot(slot));
            else
            {
                wizard.ResetTo(Arena ? SeatSpawn(slot) : wizardSpawn + UnityEngine.Vector3.right * 2.5f * slot);
                wizard.view.RecenterAfterTeleport();
            }
        }
        world.Ember.Recall(false, true);
        if (Arena) world.Ember.Teleport(Origin + new UnityEngine.Vector3(0, 1.5f, 4), UnityEngine.Vector3.zero);
        world.Ember.RestoreConcentration(); world.Coach.ResetAttempt();
        // A leaderboard attempt starts only for active, non-ephemeral courses, and never during a
        // replay entry.
        if (Active && !ephemeral && !openingReplay) TrialLeaderboards.Begin(world, Current);
        world.Wizard.view.RecenterAfterTeleport();
        ResetWizardAttempt();
        // Per-attempt measurements are zeroed after every wizard and the ember are placed. The
        // placement positions become the baselines for tracking ember and practice movement.
        started = UnityEngine.Time.time; settled = impactSpeed = 0f;
        shot = heldLast = Finished = Passed = false; Score = WizardDistance = FlightTime = LiveSpeed = CurrentHeight = LiveDistance = PeakHeight = 0f;
        // AttemptBest starts at the stored best for the course, or 0 when no attempt is active.
        NewRecord = false; AttemptBest = Active ? best[Current] : 0f;
        startingBounces = world.Wizard.EmberJumps;
        previousEmber = world.Ember.Body.position;
        previousPracticeWizard = world.Wizard.transform.position;
        RingPasses = 0; FreePlayGoals = 0; crossingCueUntil = 0f;
        // Feedback starts with the duel hint for the current possession tuning, the free-play
        // label, or the course instructions.
        Feedback = Duel ? (world.tuning.duelExclusivePossession
            ? (world.tuning.duelCatchRequiresBrake ? "CLOSE IN · HOLD TO CATCH · BRAKE TO AVOID BOUNCE" : "CLOSE IN · CATCH-PULSE TO CLAIM") + " · DODGE WITH A GUST"
            : "CLOSE IN · HOLD TO CATCH · PULSE TO FREE · PUSH TO THROW") : FreePlay ? "OPEN PRACTICE" : Instructions();
    }

    string Instructions()
    {
        if (ImpulsePractice) return PracticeInstructions(Current);
        switch (Kind)
        {
            // Tier 0 distance trials stress the swing; higher tiers name the lane width, for
            // example "HOLD THE 24M LANE" for a half width of 12.
            case TrialKind.Distance: return "CROSS YOUR LINE · " + Goal.ToString() + "M · " + (Tier == 0 ? "SWING IS YOUR MEASURE" : "HOLD THE " + (LaneHalfWidth * 2).ToString() + "M LANE") + " · RECALL IF LOST.";
            case TrialKind.Ring: return "SIGHT THE GATE AND PASS TRUE · FIVE THREADS RETURN.";
            case TrialKind.Hoop: return "SIGHT THE CONVEX HOOP · PASS TRUE.";
            case TrialKind.WizardHeight: return PracticeTrial ? "JUMP AS HIGH AS YOU CAN." : "RIDE UNDER / DRIFT OVER THE MIDDLE BAR " + Goal.ToString() + "M.";
            case TrialKind.ClimbRace: return "TOUCH EVERY LIT CLOCKWISE PLATFORM; REACH THE TOP.";
            case TrialKind.PlankJump: return "JUMP THE " + PlankHeight.ToString() + "M BULWARK, THEN RIDE OVER THE MIDDLE BAR " + Goal.ToString() + "M.";
            case TrialKind.Impact: return "CROSS YOUR LINE; STRIKE THE SEALED BLUE GUARD · " + Goal.ToString() + " · RETURN TO YOUR LINE.";
            default: return AscentInstructions(Current);
        }
    }

    /// <summary>
    /// Every box is parented to the room, so ClearRoom destroys it with the course.
    /// </summary>
    UnityEngine.GameObject Box(string name, UnityEngine.Vector3 p, UnityEngine.Vector3 size, UnityEngine.Material material, bool solid = true)
    {
        var box = ShapeKit.Box(name, room.transform, p, size, material, solid);
        // The only edges in the whole yard that snag a wizard are the thin ones you can
        // land on — flight platforms, ledges, climb steps, the bulwark top. Chamfer exactly
        // those, and nothing else.
        if (solid && (name.StartsWith("Platform") || name == "TargetLedge" || name == "Step"
                   || name == "TrialCourt" || name == "PlatformPad" || name == "PlankTop"))
            ShapeKit.BevelPlatform(box);
        return box;
    }
    void DistanceSign(float meters, bool goal, float displayMeters)
    {
        // Over an elevated distance lane the mark rides just inside the lane edge;
        // ground yards keep the 9.5 m marks.
        float x = ElevatedCasting && Kind == TrialKind.Distance ? LaneHalfWidth - 1.15f : 9.5f;
        // Goal signs stand on +x and ordinary signs on -x, so the two kinds never overlap.
        var p = new UnityEngine.Vector3(goal ? x : -x, 0.65f, meters);
        Box("DistancePost", p, new UnityEngine.Vector3(2f, 0.9f, 0.16f), goal ? world.trim[0] : world.stoneLight, false);
        var label = new UnityEngine.GameObject("Distance" + meters + "m");
        label.transform.SetParent(room.transform, false);
        // The label sits 0.115 m behind the post's centre, just beyond its 0.08 m half depth, so
        // the text is not hidden inside the post.
        label.transform.localPosition = p + UnityEngine.Vector3.back * 0.115f;
        WorldText.Make(label, displayMeters + "m", 0.075f, new UnityEngine.Color(0.12f, 0.1f, 0.18f));
    }
}

}
