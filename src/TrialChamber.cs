/*
 * Runs the trial chamber. A trial index from 0 to 23 maps to a kind and a tier, and the class
 * checks availability and unlocks, keeps per-index bests and cleared flags under a key that
 * depends on the ruleset, and each frame updates heat flags, retries, timeouts and pass checks.
 * FixedUpdate follows the ember between physics steps and spots releases, ring, hoop and goal
 * crossings and landings by testing the segment from previousEmber to the current position, so
 * every path has to store previousEmber before it returns. An attempt starts either when a release
 * is detected or when an impulse event arrives; both set shot and attemptBegan, which Elapsed, the
 * replay window and the fail checks read.
 */
using System;
using System.Linq;
using UnityEngine;
namespace Torrinex {
	public sealed partial class TrialChamber : UnityEngine.MonoBehaviour
	{
		public string Feedback { get { return feedback; } private set { feedback = value; } }
		public bool Duel { get { return duel; } private set { duel = value; } }
		/// <summary>
		/// True for the whole of a duel, and also when the current trial index equals
		/// ArenaFreePlayIndex.
		/// </summary>
		public bool Arena { get { return Duel || Current == ArenaFreePlayIndex; } }
		public string LocalBotName { get { return localBotName; } private set { localBotName = value; } }

		/// <summary>
		/// Seat 1 gets LocalBotName, and seats 2 up to the array length read localBotNames, with a
		/// null entry turned into an empty string. Seat 0, negative seats and out-of-range seats
		/// get an empty string, so SeatLabel falls back to the numbered label for them.
		/// </summary>
		public string LocalBotNameFor(int seat) {
			return seat == 1 ? LocalBotName : (seat > 1 && seat < localBotNames.Length ? localBotNames[seat] ?? "" : "");
		}

		/// <summary>
		/// Only offline games whose second player is a bot get names. When the learned opponent is
		/// active, seat 1 gets the fixed demo name; otherwise it gets a pick seeded by its previous
		/// name. Each later seat picks from the name claimed just before it.
		/// </summary>
		private void NameLocalBot() {
			if (world.SecondPlayer != SecondPlayerMode.Bot || world.Networked) {
				return;
			}
			LocalBotName = LearnedOpponent.ActiveIn(world) ? BotNames.DeterministicForDemo : BotNames.Pick(LocalBotName);
			string claimed = LocalBotName;
			for (int seat = 2; seat < world.Seats; seat++) {
				string candidate;
				int guard = 0;
				// The pick is repeated up to 20 times while the candidate already appears in
				// localBotNames, a candidate equal to LocalBotName ends the loop, and after 20
				// tries the last candidate is kept as it is. Entries are not cleared first, so
				// names left from an earlier call also count as taken.
				do {
					candidate = BotNames.Pick(claimed);
				} while (++guard < 20 && (System.Array.IndexOf(localBotNames, candidate) >= 0 && candidate != LocalBotName));
				localBotNames[seat] = claimed = candidate;
			}
		}
		public UnityEngine.Transform DuelGoalFrame(int player) { return duelGoalFrames[player]; }
		/// <summary>
		/// A frame that is assigned wins. Otherwise the goal sits off Origin at height
		/// DuelGoalRadius + 0.4, at z +28 for player 0 and z -20 for any other player; with a
		/// radius of 2 that gives Origin + (0, 2.4, 28) for player 0.
		/// </summary>
		public UnityEngine.Vector3 DuelGoal(int player) {
			return duelGoalFrames[player] != null ? duelGoalFrames[player].position : Origin + new UnityEngine.Vector3(0f, DuelGoalRadius + 0.4f, player == 0 ? 28f : -20f);
		}
		public float DuelGoalRadius { get { return duelGoalRadius; } private set { duelGoalRadius = value; } }
		/// <summary>
		/// The team size is captured at reset time, so the kickoffs that follow use the size that
		/// was active then.
		/// </summary>
		private void ResetKickoffSequence() { kickoffFormation = 0; kickoffTeamSize = ActiveTeamSize; }

		/// <summary>
		/// Outside the arena, seat 0 uses wizardSpawn and seat 1 uses duelSpawn2, and each later
		/// seat moves right by 2.5 per seat beyond 1; seat 3, for example, lands 5 units right of
		/// duelSpawn2.
		/// </summary>
		private UnityEngine.Vector3 SeatSpawn(int seat) { return Arena ? ArenaSpawn(seat) : (seat == 1 ? duelSpawn2 : (seat == 0 ? wizardSpawn : (duelSpawn2 + UnityEngine.Vector3.right * (2.5f * (seat - 1))))); }

		public int ActiveTeamSize { get { return Teams.ActiveTeamSize(world.FieldMaskFromSimulation()); } }

		/// <summary>
		/// Park spots lie 4 units apart along x, one for each seat.
		/// </summary>
		public UnityEngine.Vector3 ParkSpot(int seat) { return Origin + WizardMotor.ParkOffset + UnityEngine.Vector3.right * (4f * seat); }

		/// <summary>
		/// The delay never drops below 3.5 seconds, whatever the tuning value.
		/// </summary>
		public float GoalResetDelay { get { return UnityEngine.Mathf.Max(3.5f, world.tuning.duelGoalResetDelay); } }

		/// <summary>
		/// A wizard without a seat is labelled as seat 0. Networked team matches use match names
		/// and offline team matches use bot names for seats above 0; everything else becomes
		/// "WIZARD n", where n is seat + 1. Nicknames are shown in upper case.
		/// </summary>
		private string SeatLabel(WizardMotor who) {
			int seat = world.SeatOf(who);
			if (seat < 0) {
				seat = 0;
			}
			string nick = world.Networked && world.TeamMatch ? MatchNames(seat) : world.TeamMatch && seat > 0 ? LocalBotNameFor(seat) : "";
			return !string.IsNullOrEmpty(nick) ? nick.ToUpperInvariant() : "WIZARD " + (seat + 1);
		}

		/// <summary>
		/// Indices come in groups of three, so Kind is index / 3 and Tier is index % 3, with a
		/// negative Current clamped to 0. For example, index 13 gives kind 4 and tier 1, and index
		/// 24 gives kind 8.
		/// </summary>
		public TrialKind Kind { get { return (TrialKind)(UnityEngine.Mathf.Max(Current, 0) / 3); } }
		public int Tier { get { return UnityEngine.Mathf.Max(Current, 0) % 3; } }
		public float Elapsed {
			get {
				// Casting trials count from attemptBegan and read 0 until a shot sets it, while an
				// attemptBegan below zero means no attempt yet; other trials count from started.
				if (CastingTrial) return attemptBegan < 0f ? 0f : UnityEngine.Mathf.Max(0f, UnityEngine.Time.time - attemptBegan);
				return UnityEngine.Mathf.Max(0f, UnityEngine.Time.time - started);
			}
		}
		/// <summary>
		/// Every kind whose enum value is at or below Impact counts as a casting trial, and tier 2
		/// of those is cast from the elevated footing.
		/// </summary>
		public bool CastingTrial { get { return Active && (int)Kind <= (int)TrialKind.Impact; } }
		public bool ElevatedCasting { get { return CastingTrial && Tier == 2; } }
		public bool RejectedCast { get { return rejectedCast; } private set { rejectedCast = value; } }

		/// <summary>
		/// The replay window never starts before the trial began. It opens 3 s before the attempt
		/// in casting trials, 1 s before the wizard attempt in wizard trials, and covers only the
		/// last 20 s otherwise.
		/// </summary>
		public float ReplayStartTime {
			get {
				if (CastingTrial) return UnityEngine.Mathf.Max(started, attemptBegan - 3f);
				if (IsWizardTrial) return UnityEngine.Mathf.Max(started, wizardStarted - 1f);
				return UnityEngine.Mathf.Max(started, UnityEngine.Time.time - 20f);
			}
		}
		/// <summary>
		/// A rejected cast is never worth a replay and a passed one always is. Otherwise casting
		/// needs a shot that has lasted at least 1 s, wizard trials need a started attempt with
		/// height above 2, a checkpoint or reach above 3, and other trials need a peak height above
		/// 2.
		/// </summary>
		public bool ReplayWorthy { get { return !RejectedCast && (Passed || (CastingTrial ? shot && Elapsed >= 1f : (IsWizardTrial ? WizardAttemptStarted && (PeakHeight > 2f || RaceCheckpoint > 0 || FurthestReach > 3f) : PeakHeight > 2f))); } }

		/// <summary>
		/// The release line is 4 units past Origin on z, and CarryDistance measures from the same
		/// line.
		/// </summary>
		public float ReleaseLineZ { get { return Origin.z + 4f; } }
		private float LandingHeight { get { return landingFloor != null ? landingFloor.bounds.max.y : Origin.y; } }
		/// <summary>
		/// On the elevated tier the depth sits 12 below the top of the landing floor and is never
		/// shallower than -12. A floor at 5 gives min(-12, -7) = -12, and a floor at -3 gives -15.
		/// </summary>
		public float EmberRecoveryDepth { get { return ElevatedCasting ? UnityEngine.Mathf.Min(-12f, LandingHeight + -12f) : -12f; }}
		public bool ImpulsePractice { get { return world.tuning.ImpulsePull; } }
		/// <summary>
		/// Valid ids run from 0 to 23. The Stakes scheme also drops groups 4 and 5, so id 14 (14 /
		/// 3 = 4) is unavailable there.
		/// </summary>
		public static bool IsAvailable(ControlScheme scheme, int id) { return id >= 0 && id < 24 && (scheme != ControlScheme.Stakes || (id / 3 != 4 && id / 3 != 5)); }
		public bool Available(int id) { return IsAvailable(Ruleset.SchemeOf(world.tuning), id); }
		/// <summary>
		/// Returns 24 when no later index is available, which is one past the last valid trial.
		/// </summary>
		public int NextTrial(int current) { for (int next = current + 1; next < 24; next++) { if (Available(next)) { return next; } } return 24; }
		public bool PracticeOnly(int id) { return IsPractice(Ruleset.SchemeOf(world.tuning), id); }
		/// <summary>
		/// The Impulse scheme makes every trial practice, while Freestyle and Stakes make only
		/// group 5 (ids 15–17) practice.
		/// </summary>
		public static bool IsPractice(ControlScheme scheme, int id) { return scheme == ControlScheme.Impulse || ((scheme == ControlScheme.Freestyle || scheme == ControlScheme.Stakes) && id / 3 == 5); }
		public bool PracticeTrial { get { return PracticeOnly(Current); } }
		/// <summary>
		/// Crown heights are 4, 7 and 10 m for tiers 0, 1 and 2, and the required bounces are tier
		/// + 1, or none in impulse practice.
		/// </summary>
		public static float AscentHeight(int id) { return 4f + (id % 3) * 3f; }
		public int AscentRequiredJumps(int id) { return ImpulsePractice ? 0 : (id % 3) + 1; }
		/// <summary>
		/// Counts ember jumps since the startingBounces snapshot and clamps the result at 0, in
		/// case the counter is lower than that snapshot.
		/// </summary>
		public int AscentJumps { get { return UnityEngine.Mathf.Max(0, world.Wizard.EmberJumps - startingBounces); } }
		public string AscentInstructions(int id) {
			return AscentRequiredJumps(id) != 0 ? "Jump off the Ember " + AscentRequiredJumps(id) + (AscentRequiredJumps(id) == 1 ? " time" : " times") + " while rising. Reach the " + AscentHeight(id) + "m crown and settle on it for one second." : "Rise above the " + AscentHeight(id) + "m crown and settle on it for one second.";
		}
		public string AscentProgress { get { return (AscentRequiredJumps(Current) > 0 ? "Bounces " + AscentJumps + "/" + AscentRequiredJumps(Current) + " · " : "") + "Crown " + AscentHeight(Current) + "m · Best " + FormatScore(Current, best[Current]); } }
		/// <summary>
		/// Shows nothing once the trial is finished and HOLD once enough bounces are in. Before
		/// that it shows RETURN when the wizard is off the ember and REBOUND when on it.
		/// </summary>
		public string AscentStep { get { return Finished ? "" : (AscentJumps >= AscentRequiredJumps(Current) ? "HOLD" : (!world.Wizard.OnEmber ? "RETURN" : "REBOUND")); } }

		/// <summary>
		/// Group 5 under freestyle practice gets fixed text and group 4 gets the ascent
		/// instructions. Any other id gets text only in impulse practice and null otherwise.
		/// </summary>
		public string TrialDescription(int id) {
			if (PracticeOnly(id) && id / 3 == 5 && world.tuning.freestyle) {
				return "Fist flick to Recall, double-tap the action button for a free extra double jump; no scores or unlocks";
			} else if (id / 3 == 4) {
				return AscentInstructions(id);
			}
			return ImpulsePractice ? PracticeInstructions(id) : null;
		}

		/// <summary>
		/// The tier is clamped first, so a tier of 5 reads 75.
		/// </summary>
		public static float DistanceGoal(int tier) { return new float[] { 20f, 45f, 75f }[UnityEngine.Mathf.Clamp(tier, 0, 2)]; }
		/// <summary>
		/// Kinds that have no table here have a goal of 0.
		/// </summary>
		public static float GoalFor(TrialKind kind, int tier) {
			tier = UnityEngine.Mathf.Clamp(tier, 0, 2);
			switch (kind) {
			case TrialKind.Distance: return DistanceGoal(tier);
			case TrialKind.PlankJump: return new float[] { 60f, 120f, 180f }[tier];
			case TrialKind.WizardHeight: return new float[] { 6f, 12f, 20f }[tier];
			case TrialKind.Impact: return new float[] { 8f, 14f, 20f }[tier];
			default: return 0f;
			}
		}
		/// <summary>
		/// Practice trials have a goal of 0.
		/// </summary>
		public float Goal { get { return PracticeTrial ? 0f : GoalFor(Kind, Tier); } }
		/// <summary>
		/// Tier is always 0 to 2 here, because Current is clamped to at least 0 before the modulo.
		/// </summary>
		public float LaneHalfWidth { get { return new float[] { 300f, 14f, 7f }[Tier]; } }
		public float LiveDistance { get { return liveDistance; } private set { liveDistance = value; } }
		public float PeakHeight { get { return peakHeight; } private set { peakHeight = value; } }
		public float CurrentHeight { get { return currentHeight; } private set { currentHeight = value; } }
		public float LiveSpeed { get { return liveSpeed; } private set { liveSpeed = value; } }
		public float WizardDistance { get { return wizardDistance; } private set { wizardDistance = value; } }
		public float FlightTime { get { return flightTime; } private set { flightTime = value; } }
		public float AttemptBest { get { return attemptBest; } private set { attemptBest = value; } }
		public bool NewRecord { get { return newRecord; } private set { newRecord = value; } }
		public string ResultMessage { get { return resultMessage; } private set { resultMessage = value; } }
		public bool HasResult { get { return !string.IsNullOrEmpty(ResultMessage); } }
		public bool TrackingCast { get { return Active && Kind == TrialKind.Distance && flightActive; } }
		/// <summary>
		/// True during an active distance trial once a shot exists, or in non-arena free play while
		/// a practice cast is running; the &amp;&amp; operators bind before ||.
		/// </summary>
		public bool ShowingDistanceFlight { get { return Active && (Kind == TrialKind.Distance && (shot)) || FreePlay && !Arena && practiceCast; }}
		/// <summary>
		/// The intro is fully visible while paused and hidden as soon as an attempt, a hold or a
		/// result exists. Otherwise it fades linearly from 1 to 0 between 3 and 5 seconds of
		/// Elapsed, so 4 seconds gives 0.5.
		/// </summary>
		public float IntroOpacity { get {
			if (world.Input.Paused) {
				return 1f;
			}
			if (shot || WizardAttemptStarted || world.Ember.Held || HasResult) {
				return 0f;
			}
			return UnityEngine.Mathf.Clamp01((5f - Elapsed) / 2f);
		} }
		/// <summary>
		/// A landing at Origin.z + 30 gives 26, and anything short of the release line gives 0.
		/// </summary>
		public static float CarryDistance(UnityEngine.Vector3 landing) { return UnityEngine.Mathf.Max(0f, landing.z - Origin.z - 4f); }
		public UnityEngine.Vector3 TargetPoint { get { return targetPoint; } private set { targetPoint = value; } }
		public float Aperture { get { return aperture; } private set { aperture = value; } }
		public UnityEngine.Rigidbody ReplayBody { get { return guard; } }
		public int RingPasses { get { return ringPasses; } private set { ringPasses = value; } }
		public int FreePlayGoals { get { return freePlayGoals; } private set { freePlayGoals = value; } }
		public float LastGoalSpeed { get { return lastGoalSpeed; } private set { lastGoalSpeed = value; } }
		public int LastFreePlayGoalSide { get { return lastFreePlayGoalSide; } private set { lastFreePlayGoalSide = value; } }
		public int LastFreePlayGoalPoints { get { return lastFreePlayGoalPoints; } private set { lastFreePlayGoalPoints = value; } }
		private static UnityEngine.Color Surface { get { return new UnityEngine.Color(CourtStyle.Ink.r, CourtStyle.Ink.g, CourtStyle.Ink.b, 0.98f); } }
		/// <summary>
		/// In batch mode or with the audit flag, records are neither loaded nor saved, and they are
		/// not reset when the account changes.
		/// </summary>
		private bool ephemeral {
			get { return UnityEngine.Application.isBatchMode || System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "--trial-audit") >= 0; }
		}
		/// <summary>
		/// The first tier of each group, and any practice trial, is open as soon as it is
		/// available; higher tiers need the previous index cleared, so index 7 needs 6. The % 3
		/// test stops index 0 from reading cleared[-1].
		/// </summary>
		public bool Unlocked(int index) { return Available(index) && (PracticeOnly(index) || index % 3 == 0 || cleared[index - 1]); }
		/// <summary>
		/// When the signed-in player id changes, with null treated as empty, the bests are wiped
		/// and reloaded. recordOwner is set before RefreshVersionBests runs, so that method's own
		/// call back into here returns at once instead of wiping again.
		/// </summary>
		private void EnsureRecordOwner() {
			if (ephemeral || recordOwner == (PlayFabAccount.Instance.PlayerId ?? "")) return;
			recordOwner = PlayFabAccount.Instance.PlayerId ?? "";
			System.Array.Clear(best, 0, best.Length);
			RefreshVersionBests();
		}
		/// <summary>
		/// Checks the owner first, so bests from a previous account are never returned.
		/// </summary>
		public float Best(int index) { EnsureRecordOwner(); return best[index]; }
		/// <summary>
		/// Only record sets 0 to 4 are read; any other set, or ephemeral mode, gives 0.
		/// </summary>
		public float PreviousBest(int index, int set) {
			if (ephemeral || set < 0 || set > 4) return 0f;
			return TrialRecordSet.Read(Key(index), set);
		}
		public bool Cleared(int index) { return cleared[index]; }
		/// <summary>
		/// The prefix comes from the first tuning flag that matches, checked in order from impulse
		/// practice through purist, or is empty when none matches. Then "Trial-" is appended for
		/// indices 0–2 and "Practice-" for the rest, followed by the index, so Stakes with index 5
		/// gives "Practice-Stakes-Practice-5".
		/// </summary>
		private string Key(int index) { return ImpulsePractice ? "Practice-Impulse-" + index : (world.tuning.stakes ? "Practice-Stakes-" : (world.tuning.impulse ? "Impulse-" : (world.tuning.hearth ? "Practice-Classic-" : (world.tuning.intercept ? "Practice-Levitate-" : (world.tuning.freestyle ? "Practice-Freestyle-" : (world.tuning.purist ? "Practice-Purist-" : "")))))) + (index < 3 ? "Trial-" : "Practice-") + index; }

		/// <summary>
		/// Subscribes to impulse events and, unless ephemeral, loads the version bests and cleared
		/// flags for all 24 indices. An ephemeral session boots the menu only when an activity is
		/// pending.
		/// </summary>
		private void Start()
		{
			world.Ember.ImpulseApplied += OnImpulseApplied;
			for (int index = 0; index < 24; index++) {
				if (!ephemeral) {
					best[index] = TrialRecordSet.Read(TrialVersion.Of(world), index);
					cleared[index] = UnityEngine.PlayerPrefs.GetInt(Key(index) + ".Cleared", 0) == 1; } }
			if (!ephemeral || GameSession.PendingActivity != null) world.Menu.Boot();
		}
		/// <summary>
		/// Each index keeps whichever of its stored best and the current version's record Better
		/// chooses.
		/// </summary>
		public void RefreshVersionBests() {
			if (ephemeral) return;
			EnsureRecordOwner();
			TrialVersion current = TrialVersion.Of(world);
			for (int index = 0; index < 24; index++) best[index] = TrialRecordSet.Better(index, best[index], TrialRecordSet.Read(current, index));
		}

		public void OpenMenu() { world.Menu.OpenTrials(); }
		/// <summary>
		/// When there is no menu, input is captured again instead.
		/// </summary>
		public void CloseMenu() { if (world.Menu != null) { world.Menu.Close(); } else { world.Input.Capture(true); } }

		public bool HeatFree { get { return room != null && !FreePlay && !Duel && !world.TutorialActive && Current >= 0 && Current < 24; } }

		/// <summary>
		/// Heat flags and flaunt tracking run even when networked. After that, offline play goes
		/// through early returns in priority order: busy, menu or pause; tutorial; retry; wizard
		/// trials; fall recovery; straying; finished; timeout; area validation; then the impact and
		/// ascent pass checks.
		/// </summary>
		private void Update()
		{
			EnsureRecordOwner();
			bool heatFree = HeatFree || world.TutorialActive || OnboardingMatch.Active != null || (CanUseFreePlayOptions || CasualMatchOptions) && !PracticeHeat;
			// Each wizard and each simulated ember gets the same flag on every frame, so a change
			// takes effect on the next Update.
			foreach (WizardMotor wizard in world.Wizards) if (wizard != null) wizard.ContactHeatOff = heatFree;
			for (int i = 0; i < world.SimulationEmberCount; i++) world.SimulationEmber(i).SharedHeatOff = heatFree;
			TrackFlaunt();
			if (world.Networked) return;
			if (PresentationBusy || MenuOpen) return;
			if (room == null || world.Input.Paused) return;
			if (world.TutorialActive) return;
			// Reset and checkpoint retry every mode except duels.
			if (!Duel && (world.Input.ResetPressed || world.Input.CheckpointPressed)) { Retry(); return; }
			if (IsWizardTrial) return;
			// A wizard more than 2 below Origin on the elevated tier, or more than 5 below
			// otherwise, is recovered rather than failed.
			if (Active && world.Wizard.transform.position.y < Origin.y + (ElevatedCasting ? -2f : -5f)) { RecoverFallenWizard(world.Wizard); return; }
			if (!CastingTrial && !FreePlay && Vector3.Distance(world.Wizard.transform.position, Origin) > 90f) { Retry(); return; }
			if (!Active || Finished) return;
			if (Kind == TrialKind.Ascent) PeakHeight = Mathf.Max(PeakHeight, world.Wizard.transform.position.y - Origin.y);
			if (Elapsed > 120f) { Finish(false, 0f, "THE FLAME DID NOT RESPOND"); return; }
			ValidateCastingArea();
			// An impact passes once a shot landed, the guard exists, the impact speed has reached
			// the goal and the guard has tipped, which means its up axis has a dot product under
			// 0.45 with world up (about 63° or more from vertical).
			if (Kind == TrialKind.Impact && shot && guard != null && impactSpeed >= Goal && Vector3.Dot(guard.transform.up, Vector3.up) < 0.45f) Finish(true, impactSpeed, "PASS");
			{
				if (Kind == TrialKind.Ascent) {
					// Feedback changes only when the bounce count changes, so messages set by
					// other steps are not overwritten every frame.
					if (AscentJumps != shownAscentJumps) {
						shownAscentJumps = AscentJumps;
						if (AscentJumps > 0 && !Finished) {
							Feedback = AscentJumps < AscentRequiredJumps(Current) ? "BOUNCE " + AscentJumps + "/" + AscentRequiredJumps(Current) + "  ·  RISE" : "BOUNCES RECORDED  ·  HOLD";
						}
					}
					Vector3 offset = world.Wizard.transform.position - TargetPoint;
					// Counts as held while on solid ground within 0.2 vertically and 1.65 on x and
					// z of the crown point.
					bool held = world.Wizard.OnSolidGround && Mathf.Abs(offset.y) < .2f && Mathf.Abs(offset.x) < 1.65f && Mathf.Abs(offset.z) < 1.65f;
					// Time accumulates while held and drops to zero the moment the hold breaks, so
					// passing needs more than 0.15 s of unbroken hold.
					settled = held ? settled + Time.deltaTime : 0f;
					if (settled > .15f) { if (AscentJumps >= AscentRequiredJumps(Current)) Finish(true, Elapsed, "PASS"); else Feedback = "HOLD · BOUNCE " + (AscentRequiredJumps(Current) - AscentJumps) + " MORE"; }
				}
			}
		}

		/// <summary>
		/// Returns early when the network simulation owns the wizard, on a replica, without a room,
		/// or when paused or in a menu outside online play. Wizard trials and duels are handed off,
		/// and the duel path still records previousEmber.
		/// </summary>
		private void FixedUpdate() {
			using PerformanceAudit.Measurement cost = PerformanceAudit.Measure(8);
			if (NetworkSimulation.Manages(world.Wizard)) return;
			if (world.NetworkReplica || room == null || (!OnlineRoom.Playing && (MenuOpen || world.Input.Paused))) return;
			if (IsWizardTrial) { UpdateWizardTrial(); return; }
			Vector3 position = world.Ember.Body.position;
			if (Duel) { UpdateDuel(position); previousEmber = position; return; }
			if (FreePlay) {
				UpdatePracticeGrounds();
				// Extra rings are checked first and the first crossing scores. The two side goals
				// are tried only when no extra ring scored, and at most one goal counts per step.
				if (Arena && (world.LocalWizard == null || world.LocalWizard.view == null || world.LocalWizard.view.Settings.freePlayGoals)) {
					bool scored = false;
					foreach (ScoringRing extra in extraRings) {
						if (extra != null && CrossesDuelGoal(previousEmber, position, extra.Centre, extra.Normal, extra.radius)) {
							FreePlayGoal(extra.player, extra.points);
							scored = true;
							break;
						}
					}
					for (int side = 0; side < 2; side++) {
						if (!scored && CrossesDuelGoal(previousEmber, position, DuelGoal(side), DuelGoalNormal(side), DuelGoalRadius)) {
							FreePlayGoal(side, 1);
							break;
						}
					}
				}
				// For each ring, Item1 is the centre, Item2 the size and Item3 marks a horizontal
				// hoop whose normal is up. Vertical rings face back and also count when crossed
				// from the other side.
				foreach (var rule in rings) {
					Vector3 normal = rule.Item3 ? Vector3.up : Vector3.back;
					if (CrossesAperture(previousEmber, position, rule.Item1, normal, rule.Item2) || (!rule.Item3 && CrossesAperture(previousEmber, position, rule.Item1, -normal, rule.Item2))) {
						RegisterRingPass(rule.Item3 ? "HOOP" : "RING");
					}
				}
				previousEmber = position;
				return;
			}
			// A held-last-step, not-held-now edge is a release. Impulse practice skips it, because
			// OnImpulseApplied starts attempts there instead.
			if (!ImpulsePractice && heldLast && !world.Ember.Held) {
				if (CastingTrial) StartCastingShot(world.Ember.ReleaseWizardPosition); else { if (!Finished) { ClearResult(); Feedback = "FLIGHT RECORDED"; } shot = true; attemptBegan = Time.time; }
			}
			heldLast = world.Ember.Held;
			// Grabbing the ember again after a shot voids the attempt in every kind except Ascent.
			if (!ImpulsePractice && !Finished && shot && world.Ember.Held && Kind != TrialKind.Ascent) Finish(false, 0f, "HELD AGAIN - ATTEMPT VOID");
			if (!Finished) {
				if (Kind == TrialKind.Ring || Kind == TrialKind.Hoop) {
					Vector3 normal = Kind == TrialKind.Hoop ? Vector3.up : Vector3.back;
					// A crossing before any shot only shows a cue and does not score.
					if (CrossesAperture(previousEmber, position, TargetPoint, normal, Aperture)) {
						if (shot) {
						RegisterRingPass(Kind == TrialKind.Hoop ? "HOOP" : "RING");
						Finish(true, Elapsed, Kind == TrialKind.Hoop ? "HOOP" : "RING");
					} else {
							ShowCrossingCue(ImpulsePractice ? "START BEFORE CROSSING" : "HOLD BEFORE CROSSING", 2.5f); }
					}
				}
			}
			if (TrackingCast) {
				LiveDistance = CarryDistance(position);
				CurrentHeight = Mathf.Max(0f, position.y - Origin.y);
				PeakHeight = Mathf.Max(PeakHeight, CurrentHeight);
				LiveSpeed = world.Ember.Speed;
				WizardDistance = Vector3.Distance(position, world.Wizard.transform.position);
				FlightTime = Time.time - flightStarted;
					// The landing point is interpolated where the path crosses 0.35 above the
					// landing height. With the previous y at height + 1.35 and the current y at
					// height - 0.65, amount is 1 / 2 = 0.5, giving the midpoint.
					if (position.y <= LandingHeight + .35f && previousEmber.y > LandingHeight + .35f) { float amount = (previousEmber.y - LandingHeight - .35f) / (previousEmber.y - position.y); LandCast(Vector3.Lerp(previousEmber, position, amount)); }
			}
			previousEmber = position;
		}
		public bool WizardInsideCastingArea { get { return ReleaseAllowed(world.Wizard.transform.position); } }
		/// <summary>
		/// Only the first call starts the attempt and resets the distance readouts. Every call
		/// still checks the release position and fails the attempt from outside the area.
		/// </summary>
		private void StartCastingShot(Vector3 feet) {
			if (Finished) return;
			if (!shot) {
				ClearResult();
				Feedback = "FLIGHT RECORDED";
				shot = true;
				attemptBegan = Time.time;
				if (Kind == TrialKind.Distance) {
					flightActive = true; flightStarted = Time.time; LiveDistance = 0f; FlightTime = 0f; CurrentHeight = PeakHeight = 0f; LiveSpeed = 0f; WizardDistance = 0f; }
			}
			if (!ReleaseAllowed(feet)) { RejectedCast = true; Finish(false, 0f, "CAST FROM THE FLOOR LINE"); }
		}

		/// <summary>
		/// The feet may be at most 0.05 past the release line. On the elevated tier they must also
		/// lie within 7.05 of Origin on x, no more than 12.05 behind it on z, and no lower than 0.6
		/// below it.
		/// </summary>
		public bool ReleaseAllowed(Vector3 feet) { return feet.z <= ReleaseLineZ + .05f && (!ElevatedCasting || (feet.x >= Origin.x - 7.05f && feet.x <= Origin.x + 7.05f && feet.z >= Origin.z - 12.05f && feet.y >= Origin.y - .6f)); }
		/// <summary>
		/// Acts only before a shot. A wizard dropping 2 below the elevated footing fails the
		/// attempt; otherwise the guidance feedback is refreshed on every frame.
		/// </summary>
		private bool ValidateCastingArea() {
			if (!CastingTrial || shot || Finished) return true;
			if (ElevatedCasting && world.Wizard.transform.position.y < Origin.y - 2f) { RejectedCast = true; Finish(false, 0f, "THAT WAY IS OFF THE FOOTING"); return false; }
			if (ImpulsePractice) { Feedback = WizardInsideCastingArea ? "ARM GRIP HELD  ·  RELEASE BEFORE THE LINE" : "RELEASE INSIDE THE FOOTING"; return true; }
			Feedback = WizardInsideCastingArea ? "HOLD THE GRIP  ·  RELEASE BEFORE THE LINE" : "RELEASE INSIDE THE FOOTING";
			return true;
		}
		/// <summary>
		/// Handles impulse practice only. The release-position check runs even after the attempt
		/// started, so any later impulse from outside the area fails the attempt; the start fields
		/// are set on the first valid impulse alone.
		/// </summary>
		private void OnImpulseApplied(WizardMotor who, ImpulseAction action, Vector3 force) {
			if (!ImpulsePractice || !CastingTrial || Finished || who != world.Wizard || MenuOpen || world.Input.Paused) return;
			if (!ReleaseAllowed(who.transform.position)) { RejectedCast = true; Finish(false, 0f, "MISTIMED - RELEASED BEHIND THE LINE"); return; }
			if (shot) return;
			ClearResult();
			shot = true;
			attemptBegan = Time.time;
			Feedback = "START RECORDED";
			if (Kind == TrialKind.Distance) {
				flightActive = true;
				flightStarted = Time.time;
				LiveDistance = 0f;
				FlightTime = 0f;
				CurrentHeight = 0f;
				PeakHeight = 0f;
				LiveSpeed = 0f;
				WizardDistance = 0f; }
		}
		public string PracticeInstructions(int id) { switch ((TrialKind)(id / 3)) { case TrialKind.Distance: return "Throw the relic far"; case TrialKind.Ring: return "Shape the ring's plane"; case TrialKind.Hoop: return "Shape the hoop through its plane"; case TrialKind.Impact: return "Cast the relic into the back wall by the first goal"; case TrialKind.Ascent: return AscentInstructions(id); case TrialKind.WizardHeight: return "Lift yourself as high as you can"; case TrialKind.ClimbRace: return "Cast the relic up to the marked Wardensign"; default: return "Throw it as long and far as as you can"; } }

		/// <summary>
		/// Uses index 24, one past the normal trials, and builds a fresh empty room at Origin. With
		/// no landing floor, LandingHeight falls back to Origin.y.
		/// </summary>
		public void BeginTutorialArena() {
			Choose(24, true);
			ClearRoom();
			room = new GameObject("Trial room");
			room.transform.position = Origin;
			landingFloor = castingTerrace = null; }
		private void ClearResult() { ResultMessage = null; resultTitle = null; }
		/// <summary>
		/// Bumping NetworkCueId lets observers tell a new cue from an old one even when the text
		/// repeats.
		/// </summary>
		private void ShowCrossingCue(string message, float seconds = 2.5f) { NetworkCueId++; crossingCue = message; crossingCueUntil = Time.time + seconds; world.Ember.Report(message); }
		/// <summary>
		/// True for a cue that starts with any readout prefix, or that ends in " APPROACH" or "
		/// HELD" without containing " OFF ". Empty or null cues are false, and the matching is
		/// ordinal.
		/// </summary>
		public static bool ReadoutCue(string cue) { if (string.IsNullOrEmpty(cue)) { return false; } foreach (var p in ReadoutPrefixes) { if (cue.StartsWith(p, System.StringComparison.Ordinal)) { return true; } } return (cue.EndsWith(" APPROACH", System.StringComparison.Ordinal) || cue.EndsWith(" HELD", System.StringComparison.Ordinal)) && !cue.Contains(" OFF "); }
		/// <summary>
		/// When networked the room's clock is used; otherwise unscaled local time is used, which
		/// ignores the time scale.
		/// </summary>
		private double VictoryClock { get { return world.Networked ? OnlineRoom.Instance.VictoryClock : Time.unscaledTimeAsDouble; } }
		/// <summary>
		/// True only after a finished duel match while the victory spotlight is still running and
		/// has not been ended early.
		/// </summary>
		public bool Flaunting { get { return Duel && Match.Finished && !spotlightEnded && victorySpotlight.Active(VictoryClock); } }
	}
}
