/*
 * Runs the three wizard trials (height jump, plank jump and platform climb race) inside the trial
 * chamber. It builds each room, follows an attempt frame by frame, decides pass or fail, and draws
 * the readout. BuildWizardRoom lays out the room; for the race it fills racePlatforms and
 * raceRunes, which UpdateWizardTrial reads to advance RaceCheckpoint and PaintRace recolours.
 * UpdateWizardTrial arms an attempt once the wizard stands on solid ground and starts it on
 * lift-off or on crossing the plank edge. It ends the attempt through EndWizardAttempt, which may
 * reset a weak false start instead. DrawWizardTrial only reads the heights, reach, checkpoint and
 * run time these methods leave behind.
 */
using System.Collections.Generic; using UnityEngine;
namespace Torrinex {
    public sealed partial class TrialChamber : MonoBehaviour {
        public static readonly string[] Names = new string[] { "Precision Marks", "Tidal Channel", "Star Forge", "Echo Field", "Storm Gauntlet", "Convergence Dome", "Beacon Lattice", "Crossover" };
        public static readonly string[] Tiers = new string[] { "Novice", "Adept", "Master" };
        /// <summary>
        /// World-space anchor for the wizard trials: plank height, race targets, the fall limit and
        /// the 480 m wander radius are all measured from this point.
        /// </summary>
        public static readonly Vector3 Origin = new Vector3(0, 0, 110);
        static readonly Color Pass = new Color(.5f, 1, .8f);
        static readonly string[] ReadoutPrefixes = new string[] { "", "", "", "", "", "", "", "", "", "", "", "", "" };
        /// <summary>
        /// Parallel per-slot arrays, all of length 12, so a slot index must stay below 12 in every
        /// one of them.
        /// </summary>
        readonly TrialChamber.CommonsNotice[] personalNotices = TrialChamber.CreatePersonalNotices(); readonly bool[] personalHeld = new bool[12]; readonly bool[] personalCast = new bool[12]; readonly int[] personalRings = new int[12];
        readonly System.Collections.Generic.Dictionary<WizardMotor, Vector3> practiceVisitors = new System.Collections.Generic.Dictionary<WizardMotor, Vector3>();
        readonly System.Collections.Generic.Dictionary<Camera, float> skyViewRanges = new System.Collections.Generic.Dictionary<Camera, float>();
        /// <summary>
        /// Relies on enum order: every TrialKind at or after WizardHeight counts as a wizard trial.
        /// </summary>
        public bool IsWizardTrial => Active && Kind >= TrialKind.WizardHeight;
        public bool WizardAttemptStarted { get => wizardAttemptStarted; private set => wizardAttemptStarted = value; }
        /// <summary>
        /// Zero before the attempt starts, live elapsed time while it runs, and the value frozen in
        /// wizardFinalTime once Finished is set.
        /// </summary>
        public float WizardRunTime => WizardAttemptStarted ? (Finished ? wizardFinalTime : Time.time - wizardStarted) : 0;
        public int RaceCheckpoint { get => raceCheckpoint; private set => raceCheckpoint = value; }
        public int RacePlatformCount => racePlatforms.Count;
        /// <summary>
        /// Top centre of the next platform's collider bounds. After the last checkpoint it falls
        /// back to TargetPoint.
        /// </summary>
        public Vector3 RaceNextPoint => RaceCheckpoint < racePlatforms.Count
                ? racePlatforms[RaceCheckpoint].bounds.center + Vector3.up * racePlatforms[RaceCheckpoint].bounds.extents.y : TargetPoint;
        /// <summary>
        /// Indexed by Tier: 0 gives 24, 1 gives 36, 2 gives 60. A Tier outside 0 to 2 throws.
        /// </summary>
        public float PlankHeight => new float[] { 24, 36, 60 }[Tier];
        /// <summary>
        /// The take-off line sits 10 m ahead of Origin at plank height, so Tier 1 puts it at (0,
        /// 36, 120).
        /// </summary>
        public Vector3 PlankEdge => Origin + new Vector3(0, PlankHeight, 10);
        public float FurthestReach { get => furthestReach; private set => furthestReach = value; }
        int pendingSlot = -1; string headingName = "North"; string headingMark = "E"; readonly string[] localBotNames = new string[6];
        public readonly int[] DuelScore = new int[2];
        public readonly DuelMatch Match = new DuelMatch();
        readonly Transform[] duelGoalFrames = new Transform[2]; float duelGoalDepth = 5.2f;
        public readonly System.Collections.Generic.List<EnergyWell> Wells = new System.Collections.Generic.List<EnergyWell>();
        float duelResetAt = -1;
        int kickoffTeamSize = 1;
        float attemptBegan = -1;
        readonly List<(Vector3 center, float radius, bool gate)> rings = new List<(Vector3 center, float radius, bool gate)>();
        int attemptRound = 1;
        /// <summary>
        /// 24 slots, matching the 8 names times the 3 tiers, indexed by Current. A best of 0 means
        /// no best is drawn.
        /// </summary>
        readonly float[] best = new float[24]; readonly bool[] cleared = new bool[24];
        readonly VictorySpotlight victorySpotlight = new VictorySpotlight();
        readonly VictoryImportedPlayback[] victoryImported = new VictoryImportedPlayback[6];
        readonly VictoryEmoteChoices[] victoryChoices = new VictoryEmoteChoices[6];
        float kickoffUntil = -1; float clockWaitUntil = -1;
        readonly List<Transform> replayArenaArt = new List<Transform>();
        float finishedAt = -1; int steadyFrame = -1; readonly List<ScoringRing> extraRings = new List<ScoringRing>(); readonly List<UnityEngine.Collider> racePlatforms = new List<UnityEngine.Collider>(); readonly List<Renderer> raceRunes = new List<Renderer>();
        /// <summary>
        /// Clears all attempt state. The datum defaults to just above the floor, and previousWizard
        /// is re-seeded so the next plank-edge crossing test compares two fresh frames rather than
        /// a stale position.
        /// </summary>
        void ResetWizardAttempt() {
            WizardAttemptStarted = wizardReady = wizardAirborne = false; wizardStarted = wizardFinalTime = FurthestReach = 0; RaceCheckpoint = 0;
            heightDatum = Origin.y + .12f; previousWizard = world.Wizard.transform.position;
        }
        /// <summary>
        /// The guard keeps a second trigger from restarting the clock mid-attempt.
        /// </summary>
        void StartWizardAttempt() {
            if (WizardAttemptStarted) return;
            ClearResult(); WizardAttemptStarted = true; wizardStarted = Time.time;
            Feedback = Kind == TrialKind.ClimbRace ? Loc.S("commons.tr_race_cue") : Loc.S("commons.tr_tak_cue");
        }
        void EndWizardAttempt(bool pass, float score, string message) {
            // A failed non-plank attempt that peaked under 1.5 m and reached no platform counts as
            // a fumble: it is reset with a push-off prompt instead of being recorded. For example,
            // a 1.2 m hop in the height trial resets. A failed plank attempt is always recorded.
            if (!pass && Kind != TrialKind.PlankJump && PeakHeight < 1.5f && RaceCheckpoint == 0) {
                ResetWizardAttempt(); ClearResult(); PeakHeight = 0; Feedback = Loc.S("commons.push_off"); return;
            }
            // The time is captured before Finish, because once Finished is set WizardRunTime
            // returns wizardFinalTime.
            wizardFinalTime = WizardRunTime; Finish(pass, score, message);
        }
        void UpdateWizardTrial() {
            if (Finished) return;
            // Standing on an ember does not count as grounded, so it cannot arm an attempt or end
            // a flight.
            var wizard = world.Wizard; var pos = wizard.transform.position; bool grounded = wizard.OnSolidGround && !wizard.OnEmber;
            // Each grounded frame before the start arms the attempt. In the height trial it also
            // re-bases heightDatum to the wizard's current height, so height is measured from
            // where the wizard last stood.
            if (!WizardAttemptStarted && grounded) { wizardReady = true; if (Kind == TrialKind.WizardHeight) heightDatum = pos.y; }
            if (wizardReady && !WizardAttemptStarted) {
                if (Kind == TrialKind.PlankJump) {
                    // Detects the frame where z crosses the edge and interpolates the crossing
                    // point. With the previous z at 119.5, the current z at 120.5 and the edge at
                    // 120, t is 0.5. The start counts only if the crossing is within 2.25 m of
                    // centre and no more than 0.5 m below the plank top; otherwise it is a miss.
                    if (previousWizard.z <= PlankEdge.z && pos.z > PlankEdge.z) {
                        float t = (PlankEdge.z - previousWizard.z) / (pos.z - previousWizard.z);
                        Vector3 edge = Vector3.Lerp(previousWizard, pos, t);
                        if (Mathf.Abs(edge.x - Origin.x) <= 2.25f && edge.y >= PlankEdge.y - .5f) StartWizardAttempt();
                        else EndWizardAttempt(false, 0, Loc.S("commons.tr_plank_miss"));
                    }
                    // Dropping 0.8 m below the plank top before crossing the edge ends the attempt
                    // as a fall.
                    if (!WizardAttemptStarted && pos.y < PlankEdge.y - .8f) EndWizardAttempt(false, 0, Loc.S("commons.tr_plank_fell"));
                }
                else if (!grounded && pos.y > heightDatum + .3f) StartWizardAttempt();
            }
            // The plank trial measures height from the chamber floor, the others from the datum.
            // Negative values clamp to 0.
            CurrentHeight = Mathf.Max(0, pos.y - (Kind == TrialKind.PlankJump ? Origin.y : heightDatum));
            var velocity = wizard.Velocity;
            LiveSpeed = velocity.magnitude;
            // Updated every frame, even before the start, so the edge-crossing test always
            // compares consecutive frames.
            previousWizard = pos;
            if (!WizardAttemptStarted || Finished) return;
            PeakHeight = Mathf.Max(PeakHeight, CurrentHeight);
            FlightTime = WizardRunTime;
            // Latches, so landing ends an attempt only after the wizard has actually been in the
            // air.
            if (!grounded) wizardAirborne = true;
            if (Kind == TrialKind.PlankJump) {
                LiveDistance = HorizontalPlankDistance(pos, PlankEdge);
                FurthestReach = Mathf.Max(FurthestReach, LiveDistance);
                // A local z of 10 plus the reach lines the marker up with the plank edge, which
                // sits 10 m ahead of Origin.
                if (reachMarker != null) reachMarker.localPosition = new Vector3(0, .04f, 10 + FurthestReach);
            } else if (Kind == TrialKind.WizardHeight && peakMarker != null) peakMarker.localPosition = new Vector3(-9, PeakHeight + .12f, 4);
            // Only the platform at index RaceCheckpoint is checked, so platforms must be reached
            // in order. Each one refills the ember to full concentration capacity, and reaching
            // the last one passes with the run time as the score.
            if (Kind == TrialKind.ClimbRace && RaceCheckpoint < racePlatforms.Count && wizard.StandingOn(racePlatforms[RaceCheckpoint])) {
                RaceCheckpoint++; PaintRace(); wizard.ember.GiveEnergy(wizard, world.tuning.ConcentrationCapacity);
                ShowCrossingCue(Loc.S("commons.tr_platform") + RaceCheckpoint + Loc.S("commons.tr_of") + RacePlatformCount + Loc.S("commons.tr_in") + WizardRunTime.ToString(Loc.N) + Loc.S("commons.s_exclaim_r"), 2.5f);
                if (RaceCheckpoint == RacePlatformCount) { EndWizardAttempt(true, WizardRunTime, Loc.S("commons.tr_the_platforms")); return; }
            }
            // On landing, the height trial passes if PeakHeight reaches Goal and the plank trial
            // if FurthestReach does. A race landing ends the attempt only if it is back near the
            // floor (below Origin.y + 0.5), so landing on a platform continues the race.
            if (grounded && wizardAirborne) {
                if (Kind == TrialKind.WizardHeight) EndWizardAttempt(PeakHeight >= Goal, PeakHeight, Loc.S("commons.tr_tallest") + PeakHeight.ToString(Loc.N) + Loc.S("commons.tr_height_hit"));
                else if (Kind == TrialKind.PlankJump) EndWizardAttempt(FurthestReach >= Goal, FurthestReach, Loc.S("commons.tr_furthest") + FurthestReach.ToString(Loc.N) + Loc.S("commons.tr_reached_tail") + LiveDistance.ToString(Loc.N) + Loc.S("commons.tr_short"));
                else if (pos.y < Origin.y + .5f) EndWizardAttempt(false, 0, Loc.S("commons.tr_fell") + RaceCheckpoint + Loc.S("commons.tr_of") + RacePlatformCount + Loc.S("commons.tr_platforms_stop"));
            }
            if (Finished) return;
            // Hard limits: 180 s, 3 m below Origin, or 480 m horizontally from Origin. At these
            // limits the race always fails, while the other trials pass if their measure reached
            // Goal.
            if (WizardRunTime >= 180 || pos.y < Origin.y - 3 || Vector3.ProjectOnPlane(pos - Origin, Vector3.up).magnitude > 480)
                EndWizardAttempt(Kind != TrialKind.ClimbRace && (Kind == TrialKind.WizardHeight ? PeakHeight : Kind == TrialKind.PlankJump ? FurthestReach : 0) >= Goal,
                    Kind == TrialKind.WizardHeight ? PeakHeight : (Kind == TrialKind.PlankJump ? FurthestReach : 0), WizardRunTime >= 180 ? Loc.S("commons.time_out") : Loc.S("commons.tr_wandered"));
        }

        /// <summary>
        /// Zero before the edge. Lateral drift counts only beyond 2 m either side. For example, a
        /// point 5 m to the side and 30 m out gives sqrt(3² + 30²), about 30.15.
        /// </summary>
        public static float HorizontalPlankDistance(Vector3 point, Vector3 edge) => point.z < edge.z ? 0
            : new Vector2(Mathf.Max(0, Mathf.Abs(point.x - edge.x) - 2), point.z - edge.z).magnitude;

        /// <summary>
        /// The markers are cleared first so a rebuild never moves stale objects. The plank room
        /// gets a long floor centred far downrange and returns after BuildPlank; the race returns
        /// after BuildRace; only the height trial reaches the gauge code.
        /// </summary>
        void BuildWizardRoom() {
            peakMarker = reachMarker = null; guard = null; castingTerrace = null; bool plank = Kind == TrialKind.PlankJump;
            landingFloor = Box(Loc.S("commons.tr_landing_ground"), new Vector3(0, -.6f, plank ? 745 : 28), new Vector3(plank ? 300 : 90, 1.2f, plank ? PlankFloorLength : 130), world.stone, true).GetComponent<UnityEngine.Collider>();
            if (plank) { BuildPlank(); return; }
            Box(Loc.S("commons.tr_launch_plate"), new Vector3(0, -.2f, 0), new Vector3(8, .64f, 8), world.stoneLight);
            Box(Loc.S("commons.tr_cast_mark"), new Vector3(0, .135f, 0), new Vector3(4, .02f, .14f), world.trim[0], false);
            if (Kind == TrialKind.ClimbRace) { BuildRace(); return; }
            foreach (float x in new float[] { -9, 9 }) {
                Box(Loc.S("commons.tr_gauge_post"), new Vector3(x, 20, 4), new Vector3(.2f, 36, .2f), world.stoneLight, false);
                // A tick every 2 m up to 40 m, with a wide tick and a label at every multiple of
                // 10.
                for (int h = 2; h <= 40; h += 2) {
                    Box(Loc.S("commons.tr_mark"), new Vector3(x, h + .12f, 4), new Vector3(h % 10 == 0 ? 2 : .8f, .07f, .12f), world.moss, false);
                    if (h % 10 == 0) WorldLabel(h + Loc.S("commons.m"), new Vector3(x, h + .55f, 3.8f), .11f);
                }
                // Practice rooms show no target bar or target label.
                if (!PracticeTrial) Box(Loc.S("commons.tr_target_bar"), new Vector3(x, Goal + .12f, 4), new Vector3(3, .13f, .2f), world.trim[0], false);
                if (!PracticeTrial) WorldLabel(Loc.S("commons.tr_target") + Goal + Loc.S("commons.m"), new Vector3(x, Goal + .65f, 3.8f), .09f);
            }
            peakMarker = Box(Loc.S("commons.tr_wizardry_mark"), new Vector3(-9, .14f, 4), new Vector3(3.3f, .1f, .24f), world.emberMaterial, false).transform;
            // The personal-best bar is drawn only when a best above zero exists for this slot.
            if (best[Current] > 0) Box(Loc.S("commons.tr_personal_best"), new Vector3(9, best[Current] + .12f, 4), new Vector3(3.3f, .1f, .25f), world.water, false);
        }
        void BuildRace() {
            // 6 + Tier platforms, shrinking by 0.6 m per tier. Each rise is 2 + 0.6·i + 0.6·Tier,
            // so Tier 0 gives heights 2, 4.6, 7.8, 11.6, 16 and 21. The platforms alternate sides
            // at x = ±2.7, 6 m apart in z.
            float y = 0, size = 5 - Tier * .6f;
            for (int i = 0; i < 6 + Tier; i++) {
                y += 2 + i * .6f + Tier * .6f;
                var p = new Vector3((i % 2 == 0 ? -1 : 1) * 2.7f, y, 7 + i * 6);
                // Each box is centred 0.35 m below p and is 0.7 m thick, so its collider top sits
                // exactly at p.y, which is where RaceNextPoint aims.
                racePlatforms.Add(Box(Loc.S("commons.tr_race_platform") + (i + 1), p + Vector3.down * .35f, new Vector3(size, .7f, size), world.stoneLight).GetComponent<UnityEngine.Collider>());
                ShapeKit.Frustum(Loc.S("commons.tr_race_tapering"), room.transform, p + Vector3.down * 1.2f, .25f, size * .45f, .6f, world.stone, 4);
                raceRunes.Add(Box(Loc.S("commons.tr_race_rune") + (i + 1), p + Vector3.up * .025f, new Vector3(size * .75f, .025f, .18f), world.trim[0], false).GetComponent<Renderer>());
                WorldLabel((i + 1) + Loc.S("commons.tr_race_machines") + y.ToString("0.#") + Loc.S("commons.m"), p + new Vector3(0, .8f, -size / 2), .1f);
                // Overwritten on each pass, so TargetPoint ends up at the last platform.
                TargetPoint = Origin + p;
            }
            RaceCheckpoint = 0; PaintRace(); WorldLabel(Loc.S("commons.tr_race_banner"), TargetPoint - Origin + new Vector3(0, 2, 0), .16f);
        }
        /// <summary>
        /// Cleared runes turn green, the current one gold and later ones blue-grey. Setting a
        /// property block per renderer recolours each rune on its own.
        /// </summary>
        void PaintRace() {
            var block = new MaterialPropertyBlock();
            for (int i = 0; i < raceRunes.Count; i++) {
                block.SetColor("_BaseColor", i < RaceCheckpoint ? new Color(.3f, 1, .65f) : i == RaceCheckpoint ? new Color(1, .75f, .2f) : new Color(.4f, .5f, .65f));
                raceRunes[i].SetPropertyBlock(block);
            }
        }
        void BuildPlank() {
            float top = PlankHeight;
            Box(Loc.S("commons.tr_launch_block"), new Vector3(0, top - .5f, -8), new Vector3(12, 1, 10), world.stoneLight);
            Box(Loc.S("commons.tr_roof_floor_l"), new Vector3(0, top - .35f, 3.5f), new Vector3(4, .7f, 13f), world.stoneLight);
            foreach (float x in new float[] { -1, 1 }) {
                Box(Loc.S("commons.tr_supportPost"), new Vector3(x * 4.5f, (top - 1) / 2, -10), new Vector3(1.5f, top - 1, 1.5f), world.stone);
                Box(Loc.S("commons.tr_guideRail"), new Vector3(x * 1.94f, top + .025f, 3.5f), new Vector3(.08f, .025f, 13f), world.trim[0], false);
            }
            Box(Loc.S("commons.tr_plank_runway"), new Vector3(0, top + .025f, 9.95f), new Vector3(4, .025f, .13f), world.trim[0], false);
            Box(Loc.S("commons.tr_plank_launch"), new Vector3(0, top + .025f, 6), new Vector3(.15f, .025f, 3), world.trim[0], false);
            foreach (float x in new float[] { -1, 1 }) Box(Loc.S("commons.tr_drift_cue"), new Vector3(x * .35f, top + .025f, 7.3f), new Vector3(.13f, .025f, 1), world.trim[0], false).transform.localRotation = Quaternion.Euler(0, -x * 45, 0);
            // Distance lines every 10 m up to 400 m, then every 50 m. Signs go every 20 m below
            // 400 m, then every 100 m. All are offset by 10 to start at the plank edge.
            for (int t = 10; t <= PlankReach; t += t < 400 ? 10 : 50) {
                Box(Loc.S("commons.tr_distance_line"), new Vector3(0, .022f, 10 + t), new Vector3(240, .018f, .08f), world.moss, false);
                if (t < 400 ? t % 20 == 0 : t % 100 == 0) DistanceSign(10 + t, false, t);
            }
            if (!PracticeTrial) Box(Loc.S("commons.tr_saved_target"), new Vector3(0, .05f, 10 + Goal), new Vector3(240, .02f, .2f), world.trim[0], false);
            if (!PracticeTrial) DistanceSign(10 + Goal, true, Goal);
            reachMarker = Box(Loc.S("commons.tr_furthest_reach_mark"), new Vector3(0, .04f, 10), new Vector3(220, .012f, .15f), world.emberMaterial, false).transform;
            if (best[Current] > 0) Box(Loc.S("commons.tr_best_distance"), new Vector3(0, .07f, 10 + best[Current]), new Vector3(240, .016f, .2f), world.water, false);
            // The spawn point sits on the launch block, 18 m behind the edge, just above its top.
            wizardSpawn = Origin + new Vector3(0, top + .08f, -8);
            WorldLabel(Loc.S("commons.tr_launch_dais") + top.ToString() + Loc.S("commons.tr_level_ember_stops_10"), new Vector3(0, top + 1.6f, 10), .14f);
        }
        /// <summary>
        /// Labels are parented to the room and placed in room-local coordinates.
        /// </summary>
        void WorldLabel(string label, Vector3 local, float size) {
            var text = new GameObject(label); text.transform.SetParent(room.transform, false); text.transform.localPosition = local;
            WorldText.Make(text, label, size, new Color(1, .86f, .61f));
        }

        void DrawWizardTrial(float w, float y) {
            bool race = Kind == TrialKind.ClimbRace, plank = Kind == TrialKind.PlankJump;
            Bar(new Rect(w / 2 - 310, y - 8, 620, 152), Surface);
            // The race shows elapsed time. The other trials show the final score once finished,
            // otherwise live distance (plank) or live height.
            string reading = race ? WizardRunTime.ToString(Loc.N) + Loc.S("commons.s") : ((Finished ? Score : plank ? LiveDistance : CurrentHeight).ToString(Loc.M) + Loc.S("commons.m"));
            GUI.Label(new Rect(w / 2 - 240, y, 480, 58), reading, distanceStyle);
            var primary = race ? Loc.S("commons.tr_platform") + RaceCheckpoint + Loc.S("commons.app_of") + RacePlatformCount + Loc.S("commons.tr_height_left") + CurrentHeight.ToString(Loc.M) + Loc.S("commons.m")
                : plank ? Loc.S("commons.tr_distance_label") + FurthestReach.ToString(Loc.M) + Loc.S("commons.tr_wizardry_label") + CurrentHeight.ToString(Loc.M) + Loc.S("commons.m")
                : Loc.S("commons.tr_height_readout") + PeakHeight.ToString(Loc.M) + Loc.S("commons.m") + (PracticeTrial ? Loc.S("commons.tr_practice_check") : Loc.S("commons.tr_target_goal") + Goal + Loc.S("commons.m"));
            GUI.Label(new Rect(w / 2 - 305, y + 59, 610, 26), primary, centered);
            GUI.Label(new Rect(w / 2 - 305, y + 84, 610, 26), Loc.S("commons.tr_best_readout") + FormatScore(Current, best[Current]) + (race ? (RaceCheckpoint < RacePlatformCount ? Loc.S("commons.tr_height_readout") + (RaceCheckpoint + 1) + Loc.S("commons.tr_height_is") + (RaceNextPoint.y - Origin.y).ToString(Loc.M) + Loc.S("commons.m") : Loc.S("commons.finished")) : plank ? (PracticeTrial ? Loc.S("commons.tr_practice_check") : Loc.S("commons.tr_target_goal") + Goal + Loc.S("commons.m")) + Loc.S("commons.tr_flight_label") + FlightTime.ToString(Loc.M) + Loc.S("commons.s") : Loc.S("commons.tr_flight_label") + FlightTime.ToString(Loc.M) + Loc.S("commons.s")), centered);
            if (!WizardAttemptStarted) GUI.Label(new Rect(w / 2 - 300, y + 112, 600, 25), plank ? Loc.S("commons.tr_plank_speed_prompt") : race ? Loc.S("commons.tr_race_machine_prompt") : Loc.S("commons.tr_start_prompt"), centered);
            else {
                // Race progress is the fraction of platforms reached. Practice scales by the
                // larger of the best and the current value, so the bar fills at a new best; for
                // example, a best of 10 and a peak of 6 gives 0.6. Otherwise it scales by Goal.
                // Max(1) prevents division by zero.
                float progress = race ? (float)RaceCheckpoint / Mathf.Max(1, RacePlatformCount) : (plank ? FurthestReach : PeakHeight) / Mathf.Max(1f, PracticeTrial ? Mathf.Max(best[Current], plank ? FurthestReach : PeakHeight) : Goal);
                Bar(new Rect(w / 2 - 200, y + 124, 400, 5), CourtStyle.Shade); Bar(new Rect(w / 2 - 200, y + 124, 400 * Mathf.Clamp01(progress), 5), CourtStyle.Gold);
            }
            if (race && !Finished && RaceCheckpoint < RacePlatformCount) {
                // The next-platform label is drawn only when the point is in front of the camera
                // and inside the central viewport window. Its y position is flipped to GUI space
                // and divided by the screen-height factor, clamped between 0.5 and 2.
                Vector3 marker = world.Wizard.view.GetComponent<Camera>().WorldToViewportPoint(RaceNextPoint + Vector3.up * 1.1f);
                if (marker.z > 0 && marker.x > .04f && marker.x < .96f && marker.y > .12f && marker.y < .7f)
                    GUI.Label(new Rect(marker.x * w - 70, (1 - marker.y) * Screen.height / Mathf.Clamp(Screen.height / 900f, .5f, 2) - 18, 140, 28), Loc.S("commons.tr_platform") + (RaceCheckpoint + 1), centered);
            }
        }

        public sealed class CommonsNotice {
            public uint sequence;
            public byte kind;
            public float value;
            public float until;
        }
    }
}
