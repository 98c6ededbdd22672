/*
 * Runs the stakes-scheme training yard as a per-frame state machine. Begin builds the yard
 * fixtures and partner, picks the act and step from a pending request or stored progress, and
 * calls Enter. Enter resets each attempt and opens a Reveal phase. Update then moves through
 * Reveal, Play, After or Miss, and Done, handing Play frames to per-act checks that end an attempt
 * through Land, Miss or SoftRetry. Pacing code slows or freezes Time.timeScale at timed beats and,
 * when guided, waits for the matching press before resuming. LateUpdate rebuilds a screen-space
 * HUD whenever a signature of its inputs changes, and Next stores finished acts in PlayerPrefs
 * before offering the first match.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using static Torrinex.Strings;

namespace Torrinex
{
    /// <summary>
    /// The training yard: three acts of short lessons, each shown first by a
    /// partner, then played with cues and, after repeated misses, slowed-down
    /// guidance, ending with the offer of a first match.
    /// </summary>
    [DefaultExecutionOrder(10)]
    public sealed partial class Onboarding : MonoBehaviour
    {
        public const string ProgressKey = "Torrinex.Onboarding.stakes.v1";
        /// <summary>
        /// Set to 1 in PlayerPrefs when the advanced track finishes in Next or when the bonus round
        /// is requested; AdvancedDone reads it back with a default of 0.
        /// </summary>
        public const string AdvancedKey = "Torrinex.Onboarding.stakes.advanced.v1";

        /// <summary>
        /// Glide step distances along z, measured from the yard origin. The wizard gets the Run cue
        /// below GlideAtZ, the lesson can land at or past GlideGateZ, and after a slide the let-go
        /// cue appears at GlideLetGoZ. The two Demo values are passed, offset by the origin's z, to
        /// the partner's glide demonstration.
        /// </summary>
        public const float GlideAtZ = 1f;
        public const float GlideGateZ = 8f;
        public const float GlideLetGoZ = 9.5f;
        public const float GlideDemoTurnZ = -2f;
        public const float GlideDemoLetGoZ = 9.5f;
        /// <summary>
        /// Minimum horizontal speed, in units per second, for a glide to count toward a slide in
        /// UpdateGlideLesson and in SlidingBackward.
        /// </summary>
        public const float SlideSpeed = 4f;
        /// <summary>
        /// Height above the yard origin beyond which a release is flagged as coming from the sky.
        /// </summary>
        public const float SkyHeight = 4f;
        /// <summary>
        /// Distances to the mark in the first step. Holding Sprint within LetGoBoostAt freezes on
        /// the let-go-of-Sprint beat, and steering while still moving within LetGoStickAt freezes
        /// on the let-go-of-the-stick beat.
        /// </summary>
        public const float LetGoBoostAt = 10f;
        public const float LetGoStickAt = 4.6f;
        public const float JumpAtLip = 2.2f;
        /// <summary>
        /// Used twice in the dash step: the wizard starts this far behind the dash mark, and
        /// StepBeat cues Approach until the mark is within this distance.
        /// </summary>
        public const float DashReach = 3.4f;
        public const float LetGoGlideAt = 4.2f;
        /// <summary>
        /// Swung needs at least SwingSweep degrees of turn around the anchor, gathered over at
        /// least SwingSeconds, before the cast step moves from Swing to Release. GuideHeldCast also
        /// waits for the same sweep before it searches for a scoring speed.
        /// </summary>
        public const float SwingSweep = 150f;
        public const float SwingSeconds = 0.45f;
        public const float ReleaseMargin = 1f;
        /// <summary>
        /// Angle in degrees between the horizontal casting direction and the compared direction
        /// beyond which SlidingBackward and FacingBack report a backward turn.
        /// </summary>
        public const float BackwardTurn = 120f;
        /// <summary>
        /// Ember distance from the force anchor at or below which CatchMoment fires, whether or not
        /// the ember is still closing in.
        /// </summary>
        public const float CatchNowAt = 1.3f;

        /// <summary>
        /// Radius of the start spot in act 2 roll steps, returned by SpotRadius; other acts use
        /// 2.6.
        /// </summary>
        const float HoopRadius = 2.4f;
        /// <summary>
        /// Height above the column used for the look-at point of the column step's reveal shot.
        /// </summary>
        const float ColumnShotHeight = 3.2f;
        const float BannerY = 250f;
        /// <summary>
        /// Camera elevation window, in degrees, that the camera-height lesson requires.
        /// UpdateCameraHeightLesson cues Look Down above the high value and Look Up otherwise.
        /// </summary>
        const float CameraAimLow = 12f;
        const float CameraAimHigh = 22f;

        public enum Track { Basic, Advanced }

        /// <summary>
        /// Ordered from slowest to fastest, and SetGuidance relies on that order: a value greater
        /// than the current one counts as a step up. Guided freezes time at beats until the press,
        /// Assisted cues and slows without freezing, and Full turns pacing off.
        /// </summary>
        public enum Pace { Guided, Assisted, Full }

        /// <summary>
        /// Reveal covers the intro card, the demo and the opening camera shot. Play runs the lesson
        /// checks. After holds a landed step before Next. Miss holds a failed attempt for 1.2
        /// seconds before Enter repeats it. Done covers the offered first match and a stopped run.
        /// </summary>
        enum Phase { Reveal, Play, After, Miss, Done }

        /// How a run was entered or left, as TutorialAnalytics reports it.
        static class Entry
        {
            /// <summary>
            /// Default for leaveHow, restored after each Exit.
            /// </summary>
            public const string Unknown = "unknown";
            public const string MidMatch = "mid_match";
            public const string SchemeChanged = "scheme_changed";
        }

        /// The track names TutorialAnalytics reports.
        static class Analytics
        {
            public const string TrackBasic = "basic";
            public const string TrackAdvanced = "advanced";
        }

        static class StoryCopy
        {
            /// <summary>
            /// Filled by LogDelivery in this order: delivery kind, act, step, guidance, phase, then
            /// the requested point, the ember, the ember's active flag, the partner and the wizard,
            /// each position taken relative to the yard origin.
            /// </summary>
            public const string DeliveryFormat = "[Onboarding] {0} delivery at act {1}.{2}, guidance {3}, phase {4}: requested {5}, ember {6} (active {7}), partner {8}, wizard {9}";
        }

        /// <summary>
        /// Cue names for each moment of a lesson. FlightBeat publishes the current one as its
        /// ToString text, and AllowsTutorialAction matches that text against the Strings constants
        /// to decide which controls are live.
        /// </summary>
        enum Beat
        {
            None, Incoming, Jump, AirJump, Climb, Catch, Land, Run, LetGoBoost, LetGoStick,
            Glide, Forward, Hold, Swing, Release, Turn, Dash, KeepGoing, Approach, WalkOn,
            PressBoost, StopHere, HoldGlide, LetGoGlide, TurnBack, SlideBack, SlideForward,
            Brake, Stretch, ReleaseBrake, Return, FlyAtHoop, HoldStill, Rise
        }

        /// <summary>
        /// One row of step titles per act, in step order, plus a last row that holds the bonus
        /// round alone.
        /// </summary>
        public static readonly string[][] SituationTitles =
        {
            new[] { Strings.MarkName, Strings.BedName, Strings.CatchName, Strings.GlideName },
            new[] { Strings.CastName, Strings.BrakeName, Strings.SpringName, Strings.StrikeName },
            new[] { Strings.DashName, Strings.LiftName, Strings.ColumnName, Strings.SkyShotName },
            new[] { bonusRound }
        };

        /// <summary>
        /// Glide step positions relative to the yard origin: where the wizard starts, where the
        /// partner starts its demonstration, and where the partner waits when no demonstration
        /// runs.
        /// </summary>
        public static readonly Vector3 GlideStart = new Vector3(0f, 0f, -7f);
        public static readonly Vector3 GlideDemoStart = new Vector3(-6.5f, 0f, -6f);
        public static readonly Vector3 GlideGuideSpot = new Vector3(-6.5f, 0f, 11.5f);

        /// <summary>
        /// Scene hub for the wizard, ember, input, tuning, menus and trials. It has to be assigned
        /// before Start, which passes it to OnboardingMatch.
        /// </summary>
        public Courtyard world;
        /// <summary>
        /// Reason reported to TutorialAnalytics.RunLeft when the run exits; Update sets it before
        /// leaving on a scheme or mode change.
        /// </summary>
        public string leaveHow = Entry.Unknown;

        /// <summary>
        /// Pending act and step from Request, kept static so that a request made before Begin runs
        /// still applies. -1 means none. Begin clears it after use, and act 4 asks for the bonus
        /// round.
        /// </summary>
        static int requestedAct = -1;
        static int requestedSituation;
        /// <summary>
        /// Shared sprite built once by SoftShade and reused by every plate.
        /// </summary>
        static Sprite softShade;

        bool active;
        Phase phase;
        /// <summary>
        /// Time.time when the current phase began; it is also reset on each delivery. The timeouts
        /// in Update and in the act checks measure from it.
        /// </summary>
        float phaseAt;
        GameObject fixtures;
        PracticeYardLayout yard;
        YardPartner partner;
        /// <summary>
        /// Current line on screen; an empty value hides it. lastLine keeps the last non-empty line,
        /// so clearing the screen does not lose it for readers of LastLine.
        /// </summary>
        string line = "";
        string lastLine = "";
        bool lineIsMiss;
        bool lastLineWasMiss;
        /// <summary>
        /// Run-wide tallies, reset only in Begin: misses counts hard misses and landings counts
        /// landed steps.
        /// </summary>
        int misses;
        int landings;
        /// <summary>
        /// Snapshots of the wizard's and ember's running counters, taken in Enter. Lessons compare
        /// the live counter with these, so only the jumps, catches, hits, dashes and landings made
        /// in this attempt count.
        /// </summary>
        int jumps;
        int airJumps;
        int catchesSeen;
        int strikesAtEntry;
        int dashesAtEntry;
        int landingsAtEntry;
        float sprinted;
        /// <summary>
        /// Seconds the wizard has stood still on the current target; any frame off it, or moving,
        /// resets it to zero.
        /// </summary>
        float stillOnMark;
        float entered;
        /// <summary>
        /// Whether the wizard owned the ember last frame. The rising edge of ownership counts a
        /// catch and the falling edge records a release.
        /// </summary>
        bool ownedLastFrame;
        /// <summary>
        /// Pull state last frame in the catch step, so the range and facing hints fire once per
        /// press rather than every frame.
        /// </summary>
        bool pressWasDown;
        bool rolled;
        bool released;
        bool caughtInFlight;
        int rolls;
        /// <summary>
        /// Ember position at the end of the previous Update; paired with the current position, it
        /// forms the segment tested against the hoops.
        /// </summary>
        Vector3 previousEmber;
        Vector3 releasePoint;
        /// <summary>
        /// Time.time of the last release; Gone treats the throw as over 3 seconds after it.
        /// </summary>
        float releaseAt;
        float afterAt;
        bool demoNow;
        /// <summary>
        /// Step code Act * 10 + Situation whose partner demonstration has already played, so a
        /// repeated attempt of the same step skips the demo. Begin resets it to -1.
        /// </summary>
        int demoShownFor = -1;
        bool slid;
        bool releaseFromSky;
        bool brakedOnce;
        float stretch;
        bool boosted;
        /// <summary>
        /// In the bed step this is false from takeoff until the wizard stands still again short of
        /// z 18, when the jump counters are re-snapshotted for a fresh run-up.
        /// </summary>
        bool nearRearmed;
        /// <summary>
        /// Set when Pull is already held as play starts. Ownership does not count until Pull is let
        /// go or the ember comes within acquire range plus one of the anchor.
        /// </summary>
        bool staleHold;
        float landedFor;
        /// <summary>
        /// Unscaled time of the last Say, used to clear a miss line in roll steps after 3.5
        /// seconds.
        /// </summary>
        float lineAt;
        /// <summary>
        /// When set, the next Enter reports PassStarted with passReason and clears the flag;
        /// EnterGuidance and SetGuidance arm it.
        /// </summary>
        bool startPass;
        string passReason = Strings.PassReasonStep;
        bool pointOffered;
        float pointOfferedAt;
        bool parkedSecondBot;
        /// <summary>
        /// While a guided beat is frozen, beatDone reports when the awaited press has happened, and
        /// beatResumed, if any, runs once when it has.
        /// </summary>
        Func<bool> beatDone;
        Action beatResumed;
        /// <summary>
        /// Time.time when the wizard left the ground, -1 while grounded; the air jump beat can
        /// freeze once this is 0.3 seconds old.
        /// </summary>
        float airborneAt = -1f;
        /// <summary>
        /// Beats that have already frozen, or been passed, in this pass, so each freezes at most
        /// once. ResetMoment clears the set, and NewDelivery frees Catch and Release again for each
        /// new ball.
        /// </summary>
        readonly HashSet<Beat> stoppedThisPass = new HashSet<Beat>();
        /// <summary>
        /// Latched once the catch moment arrives for the incoming ember; cleared when the ember
        /// leaves the acquisition zone or is caught.
        /// </summary>
        bool catchDue;
        /// <summary>
        /// Swing tracking for the cast step: swingFrom is when the swing began (-1 when not
        /// swinging), swingSweep is the signed degrees turned so far, and swingLast is the previous
        /// horizontal arm vector.
        /// </summary>
        float swingFrom = -1f;
        float swingSweep;
        Vector3 swingLast;
        /// <summary>
        /// True when Pull is held before the catch moment, which turns the Incoming cue into a
        /// let-go prompt.
        /// </summary>
        bool heldEarly;
        bool celebrating;
        /// <summary>
        /// Unscaled start time of the current fanfare. UpdateFanfare times the spark waves, the
        /// flare growth, the time-scale restore and the end from it.
        /// </summary>
        float fanfareStartedAt;
        float fanfareSlow;
        /// <summary>
        /// Temporary ring shown with a big fanfare at flareAt; sparkWaves counts the follow-up
        /// bursts already fired.
        /// </summary>
        GameObject flare;
        Vector3 flareAt;
        int sparkWaves;
        bool bigFanfare;
        /// <summary>
        /// Current HUD canvas, destroyed and rebuilt whenever hudSignature changes. hudFaded holds
        /// the step-and-phase key whose fade-in has already played.
        /// </summary>
        GameObject hud;
        Font hudFont;
        Font hudBold;
        string hudSignature;
        string hudFaded;
        /// <summary>
        /// Separate canvas opened by ShowCard, with its own signature so that an identical request
        /// does nothing.
        /// </summary>
        GameObject card;
        string cardSignature;
        /// <summary>
        /// coastedFor sums seconds of fast gliding in the glide step; brakeStillFor sums seconds of
        /// braking near standstill in the brake step.
        /// </summary>
        float coastedFor;
        float brakeStillFor;
        /// <summary>
        /// Intro card state: introUp while it shows, introContinue when ContinueIntro asks to
        /// dismiss, introAt when it opened, introShownFor the step code it has already been shown
        /// for, and introReadyAt the unscaled time from which it can be dismissed, -1 while not yet
        /// known.
        /// </summary>
        bool introUp;
        bool introContinue;
        float introAt;
        int introShownFor = -1;
        float introReadyAt = -1f;
        /// <summary>
        /// Last camera pose from GlideDemoShot. When set, dismissing the intro starts the reveal
        /// from it instead of from the step's RevealPose. shotZ is the smoothed partner depth that
        /// pose follows.
        /// </summary>
        Vector3? shotFrom;
        Vector3 shotAt;
        float shotZ;
        /// <summary>
        /// Feet position from the last frame in the lift step, used to detect crossing the ring's
        /// height upward.
        /// </summary>
        Vector3 previousFeet;
        bool turnedWithoutGlide;
        float peakSpeed;
        /// <summary>
        /// Camera-height lesson and held-cast state, cleared by ResetRails on every Enter.
        /// </summary>
        bool cameraHeightLearned;
        bool cameraLookSeen;
        bool guidedFlightLeant;
        float cameraLookAtEntry;
        float castAngle;
        float castSweep;
        bool castOrbitStarted;
        /// <summary>
        /// Cue contents published through Cue; SetCue sets them together.
        /// </summary>
        GameAction? cueAction;
        string cueWord = Strings.CueNowWord;
        string cueNote = "";
        /// <summary>
        /// Step code whose guidance has been set up; a different code in EnterGuidance means a new
        /// step and restarts guidance. fullMisses counts slips at Full pace toward the step down.
        /// </summary>
        int guidanceFor = -1;
        int fullMisses;
        bool guidedThisStep;
        bool paced;
        /// <summary>
        /// True once the catch or strike moment of the current delivery has been acted on, so it is
        /// not cued again.
        /// </summary>
        bool momentDone;
        /// <summary>
        /// Whether Pull was already held when a catch froze; the freeze then waits for a release
        /// and a fresh press.
        /// </summary>
        bool pullHeldAtFreeze;
        /// <summary>
        /// Press sequence number read when a strike or dash froze; any change afterward counts as
        /// the press.
        /// </summary>
        int strikeAtFreeze;
        Beat frozeOn;
        /// <summary>
        /// float.MaxValue stands for no earlier reading, so the first frame never counts as moving
        /// away or aiming worse.
        /// </summary>
        float previousDistance = float.MaxValue;
        float previousAim = float.MaxValue;
        /// <summary>
        /// Unscaled time at which a pending reroll re-enters the step, -1 when there is none. While
        /// it is set, AwaitingReroll takes over Update.
        /// </summary>
        float rerollAt = -1f;
        /// <summary>
        /// Unscaled time the pass banner was last shown. Because the banner lasts 2.6 seconds, -10
        /// keeps PassBannerShown false at startup.
        /// </summary>
        float passBannerAt = -10f;
        /// <summary>
        /// Flight steps: groundedSince is Time.time of the current landing (-1 while airborne), and
        /// rearmed flips to true once the wizard has stood for 0.25 seconds, so the jump counters
        /// can be re-snapshotted.
        /// </summary>
        float groundedSince = -1f;
        bool rearmed = true;

        public static bool AdvancedDone => PlayerPrefs.GetInt(AdvancedKey, 0) == 1;

        public Track Current { get; private set; }

        public static Track LastTrack { get; private set; }

        /// <summary>
        /// Only act 3 from its second step on belongs to the advanced track: (3, 0) is basic, (3,
        /// 1) is advanced.
        /// </summary>
        public static Track TrackOf(int act, int situation) =>
            act == 3 && situation >= 1 ? Track.Advanced : Track.Basic;

        /// <summary>
        /// Setting Active also sets the static InYard, so other code can ask whether a run is live
        /// without a reference to this instance.
        /// </summary>
        public bool Active { get => active; private set { active = value; InYard = value; } }

        public int Act { get; private set; } = 1;
        public int Situation { get; private set; }

        /// <summary>How many steps the current act runs through.</summary>
        public int SituationCount => Act switch
        {
            1 => 4,
            2 => 4,
            3 => 4,
            _ => 1,
        };

        /// <summary>
        /// Title shown at the top left during play; act 3 shows a different title from its second
        /// step on.
        /// </summary>
        public string ActTitle => Act switch
        {
            1 => FindYourSpark,
            2 => SparkStrings.AssignedLesson,
            3 => Situation == 0 ? TheSparkWalk : Yield,
            _ => bonusRound,
        };

        /// <summary>
        /// Highest basic act stored as finished, 0 when none; Begin starts at the act after it.
        /// </summary>
        public static int ActsCompleted =>
            PlayerPrefs.GetInt(Strings.ActsCompletedKey, 0);

        public static bool InYard { get; private set; }

        /// <summary>
        /// Only records the request. It takes effect at the next Begin, which clamps the step and
        /// clears the request. It also marks the analytics entry as coming from a match.
        /// </summary>
        public static void Request(int act, int situation)
        {
            requestedAct = act;
            requestedSituation = situation;
            TutorialAnalytics.Entry = Entry.MidMatch;
        }

        public static string ActName(int act) => act switch
        {
            1 => FindYourSpark,
            2 => SparkStrings.AssignedLesson,
            3 => TheSparkWalk,
            _ => bonusRound,
        };

        /// <summary>
        /// Only the stakes control scheme runs this yard. Begin hands other schemes to FirstSteps,
        /// and Update leaves when the scheme changes.
        /// </summary>
        public static bool Supports(ControlScheme scheme) =>
            scheme == ControlScheme.Stakes;

        /// <summary>
        /// Catches made in the current attempt, counted on each frame that ownership starts; Enter
        /// resets it.
        /// </summary>
        public int Catches { get; private set; }

        public Vector3 PartnerPosition =>
            partner != null ? partner.motor.transform.position : Vector3.zero;

        public float PartnerDemoElapsed =>
            partner != null ? partner.DemoElapsed : -1f;

        public bool PartnerDemonstrating =>
            partner != null && partner.Demonstrating;

        public bool PartnerMovableAgain =>
            partner == null || partner.motor.Immovable;

        public string PhaseName => phase.ToString();
        public int Misses => misses;
        public int Landings => landings;
        public string LastLine => lastLine;
        public bool LastLineWasMiss => lastLineWasMiss;
        public string Line => line;
        public bool LineIsMiss => lineIsMiss;
        public bool Revealing => phase == Phase.Reveal;
        public int Rolls => rolls;
        public bool Finished => phase == Phase.Done;

        /// <summary>
        /// The yard is built around TrialChamber.Origin; Local turns a yard-relative layout point
        /// into a world point.
        /// </summary>
        Vector3 Origin => TrialChamber.Origin;
        Vector3 Local(Vector3 p) => Origin + p;
        Vector3 HoopCentre => Local(PracticeYardLayout.Hoop);
        Vector3 SkyHoopCentre => Local(PracticeYardLayout.SkyHoop);

        /// <summary>
        /// Hooks the onboarding match to the courtyard once, before any run can launch it.
        /// </summary>
        void Start() => OnboardingMatch.Attach(world);

        public void Begin()
        {
            // When an account is required first, the menu asks for it and no run starts.
            if (GameMenu.AccountRequired)
            {
                world.Menu?.RequireAccount();
                return;
            }

            // Other control schemes get the FirstSteps tutorial instead.
            if (!Supports(Ruleset.SchemeOf(world.tuning)))
            {
                world.GetComponent<FirstSteps>().Begin();
                return;
            }

            // A fresh run always starts from a clean yard. A live run is exited and FirstSteps is
            // stopped. The fixtures are built under one root placed at the yard origin, so Stop
            // can destroy them together.
            if (Active) Exit();
            world.GetComponent<FirstSteps>()?.Exit();
            world.Trials.BeginTutorialArena();
            fixtures = new GameObject(Strings.FixturesName);
            fixtures.transform.position = Origin;
            yard = world.Craft.BuildPracticeYard(fixtures.transform);
            partner = YardPartner.Create(world, Local(PracticeYardLayout.PartnerSpot), world.Wizard.transform);
            // The second wizard is parked out of the way before the run becomes active.
            ParkSecondWizard();
            Active = true;

            // A requested act from 1 to 3 wins over stored progress, with the step clamped to the
            // act's range: Request(2, 9) starts at (2, 3).
            if (requestedAct >= 1 && requestedAct <= 3)
            {
                Act = requestedAct;
                Situation = Mathf.Clamp(
                    requestedSituation, 0, SituationCount - 1);
            }
            else if (requestedAct == 4)
            {
                Act = 3;
                Situation = 0;
                requestedAct = -1;
                phase = Phase.Done;
                Invoke(nameof(GrantAdvancedAndServe), 0.1f);
                return;
            }
            else
            {
                // Without a request, the run resumes at the act after the stored one and starts
                // over at act 1 once all three are done: 0 gives 1, 2 gives 3, 3 gives 1.
                Act = ActsCompleted >= 3 ? 1 : ActsCompleted + 1;
                Situation = 0;
            }

            // The track is fixed by the starting step and kept for the whole run; Next uses it to
            // decide where the run ends.
            var track = TrackOf(Act, Situation);
            LastTrack = track;
            Current = track;
            TutorialAnalytics.Track =
                Current == Track.Advanced ? Analytics.TrackAdvanced : Analytics.TrackBasic;

            // Run-wide state is cleared here rather than in Enter, so demos and intros play again
            // once in a new run and guidance starts from scratch.
            requestedAct = -1;
            misses = 0;
            landings = 0;
            demoShownFor = introShownFor = -1;
            introUp = false;
            shotFrom = null;
            lastLine = "";
            pointOffered = false;
            ResetGuidance();
            world.Wizard.view.Training = null;
            ArrivalCurtain.Dismiss(1.4f);
            TutorialAnalytics.RunStarted(Act, Situation);
            Enter();
        }

        /// <summary>
        /// Starts or restarts an attempt at the current step. It clears per-attempt flags, decides
        /// whether the partner demonstrates, and places the wizard, ember, fixtures and partner. It
        /// then snapshots counters and opens the Reveal phase, with the intro card the first time
        /// the step is entered in this run. It is called by Begin, Next, a Miss timeout, reset
        /// presses, Retry and a due reroll.
        /// </summary>
        void Enter()
        {
            var wizard = world.Wizard;
            var ember = world.Ember;
            line = "";
            lineIsMiss = false;
            Catches = 0;
            rolls = 0;
            rolled = released = caughtInFlight = false;
            pressWasDown = false;
            ResetRails();

            // The partner demonstrates at most once per step per run, and only in the act 1 steps
            // other than the catch, and in the dash step. (1, 2) never gets a demo. A retried (1,
            // 0) skips it because its code 10 is no longer below demoShownFor.
            bool demo = demoShownFor < Act * 10 + Situation && partner != null &&
                (Act == 1 && Situation != 2 || Act == 3 && Situation == 0);
            if (demo) demoShownFor = Act * 10 + Situation;
            demoNow = demo;

            // PartnerPoint reads demoNow, so it is taken after demoNow is set.
            var partnerPoint = PartnerPoint();
            ResetPlayerForAttempt();

            // The ember is hidden and parked at a fixed spot beside the yard. Steps that need it
            // bring it back: the column and sky steps just below and again at play start, the roll
            // and toss steps through the partner.
            ember.gameObject.SetActive(false);
            ember.Teleport(Local(new Vector3(-9.5f, 2.4f, 1.5f)), Vector3.zero);
            ember.RestoreConcentration();

            yard.mark.SetActive(Act == 1 && Situation == 0);
            // In roll steps the far mark marks the start spot instead, scaled to SpotRadius: 2.6 /
            // 2.6 = 1 in act 1, and 2.4 / 2.6, about 0.92, in act 2. It sits 0.02 above the
            // ground.
            yard.farMark.SetActive(Act == 1 && Situation == 1 || RollStep);
            yard.farMark.transform.position =
                Local(RollStep ? StartPoint() : PracticeYardLayout.FarMark) + Vector3.up * 0.02f;
            yard.farMark.transform.localScale = Vector3.one * (RollStep ? SpotRadius / 2.6f : 1f);
            yard.dashMark.SetActive(Act == 3 && Situation == 0);
            yard.dashMark.transform.localScale = Vector3.one;
            yard.column.SetActive(Act == 3 && Situation == 2);
            ConfigureLessonFixtures();

            if (ColumnStep)
            {
                ember.gameObject.SetActive(true);
                ember.Teleport(LessonEmberStart, Vector3.zero);
            }

            if (partner != null)
                PlacePartner(Local(partnerPoint), demo);

            // Pushes the teleports to the physics scene now, so later queries in this frame see
            // the new positions.
            Physics.SyncTransforms();

            world.Input.ClearPullGesture();
            // Baselines for this attempt; the lessons count only increases over them.
            jumps = wizard.Jumps;
            airJumps = wizard.AirJumps;
            catchesSeen = ember.TimedCatchesMade;
            strikesAtEntry = ember.StrikeHits;
            dashesAtEntry = wizard.Dashes;
            landingsAtEntry = wizard.FreestyleLandings;
            sprinted = stillOnMark = 0f;
            boosted = false;
            nearRearmed = true;
            landedFor = 0f;
            // Seeded from the current hold, so an ember already in hand does not count as a new
            // catch on the first frame.
            ownedLastFrame = ember.Owner == wizard && ember.Held;
            previousEmber = ember.Body.position;
            EnterGuidance();

            var (camera, lookAt) = RevealPose();
            // Gameplay input is held back while the reveal plays; the partner's own input stays
            // open so it can demonstrate.
            world.Input.TrainingPromptOpen = true;
            if (partner != null) partner.motor.input.TrainingPromptOpen = false;

            if (demo && Act == 1 && Situation == 0)
                partner.DemoStopOnMark(Local(PracticeYardLayout.Mark),
                    Local(PracticeYardLayout.Mark + new Vector3(-5f, 0f, 1f)));
            if (demo && Act == 1 && Situation == 1)
                partner.DemoCrossBed(Origin.z + 18f,
                    Local(new Vector3(-6.5f, 0f, PracticeYardLayout.BedFar + 3f)));
            if (demo && GlideStep)
                partner.DemoGlide(Local(GlideDemoStart), Origin.z + GlideDemoTurnZ,
                    Origin.z + GlideDemoLetGoZ, Local(GlideGuideSpot));
            if (demo && Act == 3)
                partner.DemoDash(Local(PracticeYardLayout.DashMark), Local(DashGuideSpot),
                    Array.ConvertAll(DashReturnRoute(), p => Local(p)));

            // The intro card appears once per step per run, when the step is first entered.
            introUp = introShownFor != Act * 10 + Situation;
            if (introUp)
            {
                introShownFor = Act * 10 + Situation;
                introAt = Time.unscaledTime;
                // With a demo, the ready time is set in Update once the partner is idle or 16
                // seconds have passed; without one, the card can be dismissed after 1.2 seconds.
                introReadyAt = demo ? -1f : introAt + 1.2f;
                introContinue = false;
            }

            // A 3600-second reveal stays until dismissal replaces it. Otherwise the opening shot
            // lasts 4.8 seconds for the dash demo, 4.2 for other demos, 3.2 in the column steps
            // and 1.6 elsewhere.
            if (introUp)
                wizard.view.Reveal(camera, lookAt, 3600f, true);
            else
                wizard.view.Reveal(camera, lookAt,
                    demo ? (Act == 3 ? 4.8f : 4.2f) : ColumnStep ? 3.2f : 1.6f, false);

            phase = Phase.Reveal;
            phaseAt = Time.time;
            entered = Time.time;
            TutorialAnalytics.StepEntered(Act, Situation);
            // A pass armed by EnterGuidance or SetGuidance is reported once, here, when its first
            // attempt starts.
            if (startPass)
            {
                startPass = false;
                TutorialAnalytics.PassStarted(PassNumber, passReason);
            }
            if (introUp) TutorialAnalytics.IntroShown();
        }

        /// <summary>
        /// Puts the wizard on the step's start point, lifted 0.08, and faces it: along SkyForward
        /// in the sky step, horizontally toward the column in the column step, and along +z
        /// otherwise. The tutorial view is aimed the same way.
        /// </summary>
        void ResetPlayerForAttempt()
        {
            var wizard = world.Wizard;
            var from = StartPoint();
            var facing = SkyShot ? PracticeYardLayout.SkyForward :
                ColumnStep ? Vector3.ProjectOnPlane(PracticeYardLayout.Column - from, Vector3.up).normalized :
                Vector3.forward;
            wizard.ResetTo(Local(from) + Vector3.up * 0.08f);
            wizard.Face(Local(from) + facing);
            wizard.view.ResetTutorialView(Local(from) + facing);
        }

        /// <summary>
        /// Dash step partner positions relative to the yard origin. The demo starts behind and to
        /// the side of the mark. DashReturnRoute lists the waypoints passed to the partner's dash
        /// demo, and DashGuideSpot is where the partner waits when not demonstrating.
        /// </summary>
        public static Vector3 DashDemoStart =>
            PracticeYardLayout.DashMark + new Vector3(-4.5f, 0f, -6.5f);

        public static Vector3[] DashReturnRoute() => new[]
        {
            PracticeYardLayout.DashMark + new Vector3(-4.5f, 0f, -0.5f),
            PracticeYardLayout.DashMark + new Vector3(-4.5f, 0f, -5f),
            PracticeYardLayout.DashMark + new Vector3(-2.5f, 0f, -8f),
            PracticeYardLayout.DashMark + new Vector3(1f, 0f, -7.5f),
            PracticeYardLayout.DashMark + new Vector3(2.8f, 0f, -6f),
        };

        public static Vector3 DashGuideSpot =>
            PracticeYardLayout.DashMark + new Vector3(3.2f, 0f, -2.4f);

        /// <summary>
        /// True for the column step and also for the sky shot step, so both place the ember at
        /// LessonEmberStart; LessonEmberStart picks the launch tray for the sky shot.
        /// </summary>
        bool ColumnStep => Act == 3 && Situation >= 2;

        /// <summary>
        /// Yard-relative start point of each step; the default arm serves the column step (3, 2),
        /// 2.6 units behind the column. The strike step keeps the hoop's x and z but cancels its
        /// height, so the wizard stands on the ground 4.5 units short of it.
        /// </summary>
        Vector3 StartPoint() => (Act, Situation) switch
        {
            (1, 0) => PracticeYardLayout.Start,
            (1, 1) => PracticeYardLayout.Mark,
            (1, 2) => PracticeYardLayout.FarMark,
            (1, 3) => GlideStart,
            (2, 0) => PracticeYardLayout.FarMark,
            (2, 1) => PracticeYardLayout.FarMark,
            (2, 2) => PracticeYardLayout.FarMark,
            (2, 3) => PracticeYardLayout.Hoop + new Vector3(0f, -PracticeYardLayout.Hoop.y, -4.5f),
            (3, 0) => PracticeYardLayout.DashMark + Vector3.back * DashReach,
            (3, 1) => PracticeYardLayout.LiftStart,
            (3, 3) => PracticeYardLayout.SkyStart,
            _ => PracticeYardLayout.Column + Vector3.back * 2.6f,
        };

        /// <summary>
        /// Yard-relative partner spot per step. In the catch step the partner stands 7 units to the
        /// side: PassBehind behind the mark when facing matters, otherwise 1.5 ahead. The bed,
        /// glide and dash steps use a different spot while demonstrating.
        /// </summary>
        Vector3 PartnerPoint() => (Act, Situation) switch
        {
            (1, 0) => PracticeYardLayout.PartnerSpot,
            (1, 1) => demoNow ?
                PracticeYardLayout.Mark + new Vector3(-5f, 0f, -3f) :
                new Vector3(-6.5f, 0f, PracticeYardLayout.BedFar + 3f),
            (1, 2) => PracticeYardLayout.FarMark +
                new Vector3(-7f, 0f, FacingMatters ? -PassBehind : 1.5f),
            (1, 3) => demoNow ? GlideDemoStart : GlideGuideSpot,
            (2, 0) => PracticeYardLayout.FarMark + new Vector3(-6f, 0f, 2f),
            (2, 1) => PracticeYardLayout.FarMark + new Vector3(-6f, 0f, 2f),
            (2, 2) => PracticeYardLayout.FarMark + new Vector3(-6f, 0f, 2f),
            (2, 3) => PracticeYardLayout.Hoop + new Vector3(-7f, -PracticeYardLayout.Hoop.y, -2.5f),
            (3, 0) => demoNow ? DashDemoStart : DashGuideSpot,
            (3, 1) => PracticeYardLayout.LiftStart + new Vector3(3.5f, 0f, 2f),
            (3, 3) => PracticeYardLayout.SkyStart + new Vector3(-4.5f, 0f, 2.5f),
            _ => PracticeYardLayout.Column + new Vector3(-1f, 0f, 3.5f),
        };

        void PlacePartner(Vector3 at, bool demo)
        {
            // Moves the partner to a step's spot and does nothing if it is already within 1 unit.
            // Outside demos it walks when it is on the same side of the bed, less than 16 units
            // away and not below the yard floor. Otherwise it is teleported, and
            // PartnerPlacedDirectly counts it.
            var now = partner.motor.transform.position;
            float distance = Vector3.Distance(now, at);
            if (distance <= 1f) return;
            // In the dash step, a partner still following its route is left alone unless a demo is
            // starting.
            if (!demo && partner.Routing && Act == 3 && Situation == 0) return;

            // Both points are compared with the bed's far edge along z; a walk is allowed only if
            // the move does not cross it.
            bool sameSide = (now.z - Origin.z > PracticeYardLayout.BedFar) ==
                (at.z - Origin.z > PracticeYardLayout.BedFar);
            if (!demo && sameSide && distance < 16f && now.y > Origin.y - 0.3f)
            {
                partner.WalkTo(at);
                return;
            }

            partner.motor.ResetTo(at);
            PartnerPlacedDirectly++;
        }

        /// <summary>
        /// Number of teleports made by PlacePartner since this component was created.
        /// </summary>
        public int PartnerPlacedDirectly { get; private set; }

        (Vector3 camera, Vector3 lookAt) RevealPose() => (Act, Situation) switch
        {
            (1, 0) => (Local(new Vector3(-6.5f, 4.5f, -5f)),
                Local(PracticeYardLayout.Mark + Vector3.up * 0.5f)),
            (1, 1) => (Local(new Vector3(-14f, 4.5f, 15f)),
                Local(new Vector3(-1f, 0.6f, (18f + PracticeYardLayout.BedFar) / 2f))),
            (1, 2) => CatchViewPose(),
            (1, 3) => (Local(new Vector3(-2.5f, 4.2f, -9.6f)),
                Local(new Vector3(0f, 0.8f, 2f))),
            (2, 0) => (Local(PracticeYardLayout.FarMark + new Vector3(5f, 2.6f, -6f)), HoopCentre),
            (2, 1) => (Local(PracticeYardLayout.FarMark + new Vector3(-6f, 3.2f, -7f)),
                Local(PracticeYardLayout.FarMark + new Vector3(3f, 1.2f, 0f))),
            (2, 2) => (Local(PracticeYardLayout.FarMark + new Vector3(-6f, 3.2f, -7f)),
                Local(PracticeYardLayout.FarMark + new Vector3(3f, 1.2f, 0f))),
            (2, 3) => (Local(PracticeYardLayout.Hoop + new Vector3(8f, -1.2f, -9f)),
                HoopCentre + Vector3.down * 1.5f),
            (3, 0) => (Local(PracticeYardLayout.FarMark + new Vector3(8f, 3.8f, -5f)),
                Local(PracticeYardLayout.DashMark * 0.55f + PracticeYardLayout.FarMark * 0.45f + Vector3.up * 1.4f)),
            (3, 1) => (Local(PracticeYardLayout.LiftStart + new Vector3(-7f, 7f, -8f)),
                Local(PracticeYardLayout.LiftRing)),
            (3, 3) => (Local(PracticeYardLayout.SkyStart + new Vector3(6.5f, 4.8f, -7f)),
                Local(PracticeYardLayout.SkyStart + new Vector3(-0.5f, 3f, 7f))),
            _ => (Local(PracticeYardLayout.Column + new Vector3(-11f, 12f, -11f)),
                Local(PracticeYardLayout.Column + new Vector3(-1.5f, ColumnShotHeight, -1f))),
        };

        void Update()
        {
            // Nothing runs while no run is live, the game is paused or a trials menu is open.
            if (!Active || world.Input.Paused || world.Trials.MenuOpen) return;
            // Switching to a scheme this yard does not support, or leaving free play, ends the run
            // with a log line and the scheme_changed reason.
            if (!Supports(Ruleset.SchemeOf(world.tuning)) || !world.Trials.FreePlay)
            {
                leaveHow = Entry.SchemeChanged;
                Debug.Log(Strings.LeftTutorialLog + Ruleset.SchemeOf(world.tuning) +
                    Strings.FreePlayLogLabel + world.Trials.FreePlay +
                    Strings.StepLogLabel + Act + Strings.StepSeparator + Situation +
                    Strings.PhaseSeparator + phase);
                Exit();
                return;
            }

            // The fanfare advances outside Play too, since the After phase waits on it.
            if (celebrating) UpdateFanfare();

            var wizard = world.Wizard;
            var ember = world.Ember;
            var input = world.Input;

            // Slowdowns belong to Play only; every other phase restores normal time if pacing had
            // changed it.
            if (phase != Phase.Play) EndPace();

            switch (phase)
            {
                case Phase.Reveal:
                    if (Act == 3 && Situation == 0) RingDuringDemo();
                    if (introUp)
                    {
                        if (GlideStep) GlideDemoShot(wizard);
                        // Sets the ready time once: 0.6 seconds after the partner has stopped
                        // demonstrating and is free, or once 16 seconds have passed in the phase.
                        if ((partner == null || !partner.Demonstrating && !partner.Busy ||
                             Time.time - phaseAt > 16f) && introReadyAt < 0f)
                            introReadyAt = Time.unscaledTime + 0.6f;
                        // Stays on the card until it is ready and a confirm, Space, the gamepad
                        // south button or ContinueIntro arrives.
                        if (!IntroReady || !introContinue && !MenuNavigation.Confirm &&
                            !(Keyboard.current?.spaceKey.wasPressedThisFrame ?? false) &&
                            !(Gamepad.current?.buttonSouth.wasPressedThisFrame ?? false))
                            return;

                        introContinue = introUp = false;
                        TutorialAnalytics.IntroDismissed(Time.unscaledTime - introAt);
                        // After dismissal the camera eases for 1.4 seconds from the last glide
                        // shot if one was taken, otherwise from the step's pose. phaseAt restarts,
                        // so the demo wait below counts from here.
                        var (from, at) = shotFrom.HasValue ? (shotFrom.Value, shotAt) : RevealPose();
                        wizard.view.Reveal(from, at, 1.4f, Act == 1 && Situation == 2);
                        phaseAt = Time.time;
                        shotFrom = null;
                        return;
                    }
                    // Play waits for the camera reveal to finish and for a demo to end, giving a
                    // demo at most 8 seconds.
                    if (wizard.view.Revealing ||
                        partner != null && partner.Demonstrating && Time.time - phaseAt < 8f)
                        return;
                    input.TrainingPromptOpen = false;
                    phase = Phase.Play;
                    phaseAt = Time.time;
                    OnPlay();
                    return;

                case Phase.After:
                    // Measured in unscaled time, so slow motion does not stretch it: 3.8 seconds
                    // while a fanfare plays, matching the end in UpdateFanfare, 2.8 in the spring
                    // step and 2.4 otherwise.
                    if (Time.unscaledTime - afterAt < (celebrating ? 3.8f : SpringStep ? 2.8f : 2.4f)) return;
                    Next();
                    return;

                case Phase.Miss:
                    if (Time.time - phaseAt < 1.2f) return;
                    Enter();
                    return;

                case Phase.Done:
                    // The match starts on confirm, Jump or Space, but only once the offer has been
                    // up for 0.8 unscaled seconds.
                    if (pointOffered && Time.unscaledTime - pointOfferedAt > 0.8f &&
                        (MenuNavigation.Confirm || world.Input.JumpQueued ||
                         (Keyboard.current?.spaceKey.wasPressedThisFrame ?? false)))
                        PlayPoint();
                    return;
            }

            // Reset or checkpoint restarts the attempt at once, without a miss.
            if (input.ResetPressed || input.CheckpointPressed)
            {
                Enter();
                return;
            }

            // Wizard position relative to the yard. Still means grounded with less than 1.2 units
            // per second of horizontal speed.
            var local = wizard.transform.position - Origin;
            bool still = wizard.OnSolidGround &&
                Vector3.ProjectOnPlane(wizard.Velocity, Vector3.up).magnitude < 1.2f;
            bool holding = ember.Owner == wizard && ember.Held;
            // A stale hold ends when Pull is let go, or when the held ember comes within acquire
            // range plus one of the anchor.
            if (world.Input.Pull <= 0.1f || holding &&
                Vector3.Distance(ember.Body.position, wizard.ForceAnchor) < world.tuning.stakesAcquireRange + 1f)
                staleHold = false;
            bool own = holding && !staleHold;

            // A catch is counted on the frame ownership begins. With timed catches on, the ember's
            // timed catch count must also have risen, so ownership without a new timed catch does
            // not count.
            if (own && !ownedLastFrame && (!ember.TimedCatches || ember.TimedCatchesMade > catchesSeen))
                Catches++;
            catchesSeen = ember.TimedCatchesMade;

            // A release is the frame on which ownership ends with both Pull and Push under 0.025.
            // Its point, its time and whether it came from the sky are kept for the lessons.
            if (ownedLastFrame && !own && input.Pull < 0.025f && input.Push < 0.025f)
            {
                released = true;
                releasePoint = ember.Body.position;
                releaseAt = Time.time;
                // From the sky means above SkyHeight, or airborne and above 2 units.
                releaseFromSky = wizard.transform.position.y - Origin.y > SkyHeight ||
                    !wizard.OnSolidGround && wizard.transform.position.y - Origin.y > 2f;
            }
            ownedLastFrame = own;

            // Scored when the wizard's own released ember crosses the hoop's plane between
            // previousEmber and now, within 2.25 of the centre, with the hoop taken as facing -z.
            bool scored = released && !own && ember.LastThrower == wizard &&
                TrialChamber.CrossesDuelGoal(previousEmber, ember.Body.position, HoopCentre, Vector3.back, 2.25f);

            // In roll steps a miss line clears itself after 3.5 seconds.
            if (RollStep && lineIsMiss && Time.unscaledTime - lineAt > 3.5f) Say("", false);
            // At full pace the roll timing cues are off, so drifting off the spot is reported
            // through the line instead.
            if (AwayFromSpot(wizard) && Guidance == Pace.Full && !lineIsMiss)
                Say(Strings.BackToSpot, true);

            // Each of these can take over the frame: the camera-height lesson, a pending reroll or
            // a frozen timing beat. The lesson checks are then skipped, but previousEmber still
            // advances, so the next hoop test covers only one frame.
            if (UpdateCameraHeightLesson() || AwaitingReroll() || UpdateTiming(wizard, ember, input, own))
            {
                previousEmber = ember.Body.position;
                return;
            }

            switch (Act)
            {
                case 1:
                    UpdateAct1(wizard, ember, input, local, still, own);
                    break;
                case 2:
                    UpdateAct2(wizard, ember, input, local, still, own, scored);
                    break;
                case 3:
                    UpdateAct3(wizard, ember, input, local, still, own, scored);
                    break;
            }

            previousEmber = ember.Body.position;
        }

        /// <summary>
        /// Runs once as Play begins. It starts the step's first delivery and resets the per-play
        /// lesson trackers. In act 2 the ember is tossed to the player in every step except the
        /// strike, unless the camera-height lesson is still pending; that lesson tosses the ember
        /// itself once passed.
        /// </summary>
        void OnPlay()
        {
            cameraLookAtEntry = world.Wizard.view.CastingElevation;
            if (Act == 1 && Situation == 2) RollPast();
            if (Act == 2 && Situation == 3) RollAcrossHoop();
            if (Act == 3 && Situation == 0) SetRing(1f);
            if (ColumnStep)
            {
                world.Ember.gameObject.SetActive(true);
                world.Ember.Teleport(LessonEmberStart, Vector3.zero);
            }
            if (Act == 2 && Situation != 3 && !CameraHeightPending) TossToPlayer();

            slid = brakedOnce = turnedWithoutGlide = false;
            stretch = coastedFor = brakeStillFor = peakSpeed = 0f;
            previousFeet = world.Wizard.transform.position;
            // A Pull already held at this moment is marked stale, so it cannot count as a catch.
            staleHold = world.Input.Pull > 0.1f;
        }

        void UpdateAct1(WizardMotor wizard, Ember ember, WizardInput input, Vector3 local, bool still, bool own)
        {
            switch (Situation)
            {
                case 0:
                {
                    // Sprinting at any moment of the attempt counts; the flag stays set.
                    boosted |= wizard.Sprinting || input.SprintHeld;

                    // On the mark means within 2 units of it horizontally and not below -0.3.
                    bool on = Vector2.Distance(new Vector2(local.x, local.z),
                        new Vector2(PracticeYardLayout.Mark.x, PracticeYardLayout.Mark.z)) < 2f && local.y > -0.3f;
                    // Seconds of standing still on the mark. At 60 frames per second, the
                    // 0.25-second bar below is passed on the 16th still frame.
                    stillOnMark = on && still ? stillOnMark + Time.deltaTime : 0f;

                    // Dropping below -0.6 means leaving the raised mark, which is a hard miss.
                    if (local.y < -0.6f)
                    {
                        Miss("You came off the mark. Stand on it, hold it.");
                        return;
                    }

                    // Lands after a quarter second of standing on the mark, once the attempt has
                    // sprinted.
                    if (stillOnMark > 0.25f && boosted)
                    {
                        if (Practised()) return;
                        Land("Beat locked. Go again: mash Sprint, then stop and stand on the mark until it lands.");
                        return;
                    }

                    // Standing still on the mark for a second without having sprinted prompts
                    // Sprint, but only when no line is showing.
                    if (stillOnMark > 1f && !boosted && string.IsNullOrEmpty(line))
                        Say(Strings.SprintFirst, false);
                    return;
                }

                case 1:
                {
                    // Back on the ground short of z 18 and standing still after a jump, the jump
                    // counters are re-snapshotted so the next run-up starts fresh.
                    bool offMark = wizard.OnSolidGround && local.z < 18f && local.y > -0.3f;
                    if (!wizard.OnSolidGround) nearRearmed = false;
                    else if (offMark && !nearRearmed && still)
                    {
                        jumps = wizard.Jumps;
                        airJumps = wizard.AirJumps;
                        nearRearmed = true;
                    }

                    // Across the line means beyond the bed's far edge by 0.5 and not below -0.3.
                    bool onLine = local.z > PracticeYardLayout.BedFar + 0.5f && local.y > -0.3f;
                    stillOnMark = onLine && still ? stillOnMark + Time.deltaTime : 0f;

                    if (local.y < -0.6f)
                    {
                        // The miss message depends on whether an air jump was used in this
                        // attempt.
                        Miss(wizard.AirJumps > airJumps ?
                            "You stumbled out of the air. The spot is where you dismount." :
                            "You went off the spot. Stop on it this time.");
                        return;
                    }

                    // Standing on the ground across the line completes the step.
                    if (onLine && wizard.OnSolidGround)
                    {
                        if (Practised()) return;
                        Land(wizard.AirJumps > airJumps ?
                            "Beat locked. The air jump carried you and you dismounted there. Run again: Sprint, jump, Sprint, stop." :
                            "Beat locked. Run again: Sprint to the line, jump it, Sprint, stop. No steering in the air.");
                        return;
                    }
                    return;
                }

                case 2:
                {
                    // In the catch step, any catch in the attempt completes it.
                    if (Catches > 0)
                    {
                        if (Practised()) return;
                        Land("Beat locked. Movement cues map to named footwork slots.");
                        return;
                    }

                    bool press = input.Pull > 0.1f;
                    // On each new press while not holding, explains why the catch failed. It
                    // reports facing away when facing matters, the camera looks within 45 degrees
                    // of the ember and the body cone misses it; otherwise it reports being out of
                    // acquire range.
                    if (press && !pressWasDown && !own)
                    {
                        var toEmber = ember.Body.position - wizard.view.transform.position;
                        bool looking = Vector3.Angle(
                            Vector3.ProjectOnPlane(wizard.view.transform.forward, Vector3.up),
                            Vector3.ProjectOnPlane(toEmber, Vector3.up)) < 45f;
                        bool inCone = !world.tuning.StakesCone ||
                            ember.InBodyCone(wizard, world.tuning.stakesAcquireAngle);
                        bool inRange = Vector3.Distance(ember.Body.position, wizard.ForceAnchor) <
                            world.tuning.stakesAcquireRange;
                        if (FacingMatters && looking && !inCone)
                            Say(Strings.FaceTheEmber, true);
                        else if (!inRange)
                            Say("It is settling. Pull to bring it down.", true);
                    }
                    pressWasDown = press;

                    var at = ember.Body.position - Origin;
                    // A roll is lost once the ember passes x 13, slows under 0.4 after 2 seconds,
                    // or falls below -0.6. That is a slip rather than a Miss phase: guidance may
                    // step down, and the next ball is rolled at once.
                    if (rolled && (at.x > 13f ||
                        ember.Speed < 0.4f && Time.time - phaseAt > 2f || at.y < -0.6f))
                    {
                        if (!lineIsMiss)
                            Say(FacingMatters ? Strings.CatchMissedFacing : Strings.CatchMissed, true);
                        Slipped();
                        RollPast();
                    }
                    return;
                }

                case 3:
                    UpdateGlideLesson(wizard, input, local, still);
                    return;
            }
        }

        void UpdateAct2(WizardMotor wizard, Ember ember, WizardInput input, Vector3 local, bool still, bool own, bool scored)
        {
            // Yard-relative ember position; taking hold of the ember clears any miss line.
            var at = ember.Body.position - Origin;
            if (own && lineIsMiss) Say("", false);

            switch (Situation)
            {
                case 0:
                    // A throw through the hoop lands the step with a big fanfare.
                    if (scored)
                    {
                        if (Practised()) return;
                        Fanfare(HoopCentre, true);
                        Land(Strings.CastLanded);
                        return;
                    }
                    // A release that is spent, by settling or 3 seconds passing, without scoring
                    // is a hard miss.
                    if (released && !own && Gone(ember, at))
                    {
                        Miss(Strings.CastMissed);
                        return;
                    }
                    // An ember that has not been taken, once it has settled and 2.5 seconds have
                    // passed in the phase, is tossed again.
                    if (!own && !released && Time.time - phaseAt > 2.5f && Settled(ember, at))
                    {
                        if (!lineIsMiss) Say("It is settling. Pull to bring it down.", true);
                        TossToPlayer();
                    }
                    return;

                case 1:
                    UpdateBrakeLesson(wizard, ember, own, at);
                    return;

                case 2:
                {
                    // While the ember is held and braking, stretch keeps its largest distance from
                    // the anchor.
                    float reach = Vector3.Distance(ember.Body.position, wizard.ForceAnchor);
                    if (own && ember.Braking)
                    {
                        brakedOnce = true;
                        stretch = Mathf.Max(stretch, reach);
                    }
                    // Lands when the brake is let go after braking out to at least SpringStretch
                    // and the ember is back within acquire range; with a maximum swing radius of
                    // 6, stretch must reach 7.
                    if (own && !ember.Braking && brakedOnce && stretch >= SpringStretch &&
                        reach < world.tuning.stakesAcquireRange)
                    {
                        if (Practised()) return;
                        Fanfare(wizard.ForceAnchor, false);
                        Land("You used the line's length.");
                        return;
                    }
                    // Letting go of the ember in this step is a miss; the message depends on
                    // whether a brake had happened.
                    if (released && !own)
                    {
                        Miss(brakedOnce
                            ? "You pulled and let go. Now give it length to release."
                            : "Nothing earned. Hold it out, then let go while stretched.");
                        return;
                    }
                    if (!own && !released && Time.time - phaseAt > 2.5f && Settled(ember, at))
                    {
                        if (!lineIsMiss) Say("It is settling. Pull to bring it down.", true);
                        TossToPlayer();
                    }
                    return;
                }

                case 3:
                {
                    // A strike counts only if the ember's hit count rose since this roll began and
                    // the wizard threw it last. The hoop test allows 2.45 here against 2.25 for a
                    // cast.
                    bool struck = ember.StrikeHits > strikesAtEntry && ember.LastThrower == wizard;
                    if (struck && !own && TrialChamber.CrossesDuelGoal(
                            previousEmber, ember.Body.position, HoopCentre, Vector3.back, 2.45f))
                    {
                        if (Practised()) return;
                        Fanfare(HoopCentre, true);
                        Land(Strings.StrikeLanded);
                        return;
                    }
                    // Catching the ember is the wrong move in this step, so the roll is redone as
                    // a slip.
                    if (own)
                    {
                        Say(Strings.StrikeNotCatch, true);
                        Slipped();
                        RollAcrossHoop();
                        return;
                    }
                    // A roll is lost once the ember passes x 13, 3 seconds after a strike that did
                    // not score, or when it slows under 0.4 after 2 seconds.
                    if (rolled && (at.x > 13f || struck && Time.time - phaseAt > 3f ||
                        ember.Speed < 0.4f && Time.time - phaseAt > 2f))
                    {
                        if (!lineIsMiss) Say(struck ? Strings.StrikeWide : Strings.StrikeMissed, true);
                        Slipped();
                        RollAcrossHoop();
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Scales the dash ring, with a floor of 0.02.
        /// </summary>
        void SetRing(float open)
        {
            if (yard?.dashMark != null)
                yard.dashMark.transform.localScale = Vector3.one * Mathf.Max(0.02f, open);
        }

        void RingDuringDemo() => SetRing(1f);

        void UpdateAct3(WizardMotor wizard, Ember ember, WizardInput input, Vector3 local, bool still, bool own, bool scored)
        {
            var at = ember.Body.position - Origin;
            switch (Situation)
            {
                case 0:
                {
                    // The ring is kept fully open throughout the dash step.
                    SetRing(1f);

                    // On the dash mark means within 2.4 horizontally.
                    bool on = Vector2.Distance(new Vector2(local.x, local.z),
                        new Vector2(PracticeYardLayout.DashMark.x, PracticeYardLayout.DashMark.z)) < 2.4f;
                    // While the wizard is off the mark, not dashing and at run speed or less, the
                    // dash baseline follows the live count. A dash therefore counts only if the
                    // wizard reaches the mark before the dash ends and speed falls back.
                    if (!on && !wizard.Dashing &&
                        Vector3.ProjectOnPlane(wizard.Velocity, Vector3.up).magnitude <= world.tuning.stakesRunSpeed * 1.05f)
                        dashesAtEntry = wizard.Dashes;

                    // A dash made since the baseline, with the wizard now on the mark, lands the
                    // step.
                    if (on && wizard.Dashes > dashesAtEntry)
                    {
                        if (Practised()) return;
                        Fanfare(Local(PracticeYardLayout.DashMark) + Vector3.up * 2.4f, false);
                        Land("Toward, not away, and on it. Good tackle.");
                        return;
                    }

                    if (on && !lineIsMiss) Say(Strings.DashNow, true);
                    if (!on && lineIsMiss) Say("", false);
                    return;
                }

                case 1:
                    UpdateLiftLesson(wizard, local);
                    return;

                case 2:
                {
                    // Until it is caught in flight, a loose ember that drops more than 1.2 or
                    // drifts more than 2.2 sideways from its rest on the column is put back on
                    // top.
                    if (!caughtInFlight && !own && ember.Owner == null)
                    {
                        var rest = LessonEmberStart - Vector3.up * 0.45f;
                        var offset = ember.Body.position - rest;
                        if (offset.y < -1.2f || Vector3.ProjectOnPlane(offset, Vector3.up).magnitude > 2.2f)
                            ember.Teleport(rest + Vector3.up * 0.45f, Vector3.zero);
                    }

                    // Captured means held, with a counted catch, within acquire range plus 1.5.
                    // Aloft means freestyle flight, or airborne above 1 unit.
                    bool captured = own && Catches > 0 &&
                        Vector3.Distance(ember.Body.position, wizard.ForceAnchor) < world.tuning.stakesAcquireRange + 1.5f;
                    bool aloft = wizard.FreestyleFlight || !wizard.OnSolidGround && local.y > 1f;

                    // The first capture made in the air, after 0.3 seconds of play, marks the
                    // catch in flight.
                    if (!caughtInFlight && captured && aloft && Time.time - phaseAt > 0.3f)
                    {
                        caughtInFlight = true;
                        Say(Strings.CaughtInFlight, false);
                        partner?.Cheer(1, 0.25f);
                    }

                    // Losing the ember after catching it in flight is a soft retry, so guidance
                    // does not change.
                    if (caughtInFlight && !own && !released && ember.Owner == null && Time.time - phaseAt > 0.3f)
                    {
                        SoftRetry(Strings.DroppedInFlight);
                        return;
                    }

                    // A freestyle landing after the catch lands the step if its tilt is under 65
                    // degrees; otherwise it is a hard miss.
                    if (caughtInFlight && wizard.FreestyleLandings > landingsAtEntry && wizard.OnSolidGround)
                    {
                        if (wizard.LastLanding.tilt < 65f)
                        {
                            if (Practised()) return;
                            Fanfare(wizard.transform.position + Vector3.up, false);
                            Land("Caught. Managed traversal and ownership locked.");
                            return;
                        }
                        Miss(Strings.LandUpright);
                        return;
                    }

                    // Standing on the ground and holding the ember for 0.4 seconds after the catch
                    // in flight also lands the step.
                    landedFor = caughtInFlight && wizard.OnSolidGround && own ? landedFor + Time.deltaTime : 0f;
                    if (landedFor > 0.4f)
                    {
                        if (Practised()) return;
                        Fanfare(wizard.transform.position + Vector3.up, false);
                        Land("Caught. Managed traversal and ownership locked.");
                        return;
                    }

                    // A catch made from the ground does not count, and the attempt is redone.
                    if (!caughtInFlight && captured && !aloft && wizard.OnSolidGround)
                    {
                        SoftRetry("Caught it, but do it again in the air: jump up to where it is and take it at the top.");
                        return;
                    }

                    // After 20 seconds on the ground without a catch in flight, a hint line
                    // appears.
                    if (!caughtInFlight && Time.time - phaseAt > 20f && wizard.OnSolidGround && !lineIsMiss)
                        Say(SkyShot ? WaitBelow : "Line up under it, jump, and catch it in the air.", true);
                    return;
                }

                case 3:
                {
                    // The sky hoop faces against SkyForward. A shot counts when the wizard holds
                    // the ember in the air above 0.9 and the ember crosses the hoop.
                    var hoop = SkyHoopCentre;
                    bool through = own && !wizard.OnSolidGround && local.y > 0.9f &&
                        TrialChamber.CrossesDuelGoal(previousEmber, ember.Body.position, hoop,
                            -PracticeYardLayout.SkyForward, 2.25f);

                    // Before the first catch, a loose ember is reset to the launch tray, with
                    // tighter bounds of 0.6 down and 1.2 sideways.
                    if (Catches == 0 && !own && ember.Owner == null && !released)
                    {
                        var start = LessonEmberStart;
                        var offset = ember.Body.position - start;
                        if (offset.y < -0.6f || Vector3.ProjectOnPlane(offset, Vector3.up).magnitude > 1.2f)
                            ember.Teleport(start, Vector3.zero);
                    }

                    bool captured = own && Catches > 0 &&
                        Vector3.Distance(ember.Body.position, wizard.ForceAnchor) < world.tuning.stakesAcquireRange + 1.5f;
                    if (captured && !wizard.OnSolidGround && local.y > 1f) caughtInFlight = true;

                    if (through)
                    {
                        if (Practised()) return;
                        Fanfare(hoop, true);
                        Land(Strings.SkyShotLanded);
                        return;
                    }
                    if (released && !own && Gone(ember, at))
                    {
                        Miss(Strings.SkyShotMissed);
                        return;
                    }
                    if (caughtInFlight && !own && !released && ember.Owner == null)
                    {
                        SoftRetry(Strings.SkyShotDropped);
                        return;
                    }
                    // Entering freestyle flight before any catch means the attempt is redone.
                    if (!captured && Catches == 0 && wizard.FreestyleFlight)
                    {
                        SoftRetry(Strings.CatchBeforeFlying);
                        return;
                    }

                    // Landing and holding the ember for 0.6 seconds after catching it in flight
                    // means the shot was not taken from the air, so the attempt is redone.
                    landedFor = caughtInFlight && own && wizard.OnSolidGround ? landedFor + Time.deltaTime : 0f;
                    if (landedFor > 0.6f)
                    {
                        SoftRetry(Strings.ShootFromTheAir);
                        return;
                    }

                    if (Catches == 0 && Time.time - phaseAt > 20f && !lineIsMiss)
                        Say(Strings.SkyShotHint, true);
                    return;
                }
            }
        }

        /// <summary>
        /// Stretch the spring step asks for: the tuning's swing radius clamped to 2..20, plus 1. A
        /// radius of 30 gives 21; a radius of 1 gives 3.
        /// </summary>
        public float SpringStretch => Mathf.Clamp(world.tuning.maximumSwingRadius, 2f, 20f) + 1f;
        public float SpringStretched => stretch;

        /// <summary>
        /// Settled means nearly stopped (under 0.6), fallen below -0.6, or within 0.8 of the far
        /// wall and slower than 3.
        /// </summary>
        bool Settled(Ember ember, Vector3 localEmber) =>
            ember.Speed < 0.6f || localEmber.y < -0.6f ||
            localEmber.z > PracticeYardLayout.Far - 0.8f && ember.Speed < 3f;

        bool Gone(Ember ember, Vector3 localEmber) =>
            Settled(ember, localEmber) || Time.time - releaseAt > 3f;

        /// <summary>
        /// Facing matters only when the body cone is on and narrower than 90 degrees.
        /// </summary>
        public bool FacingMatters =>
            world.tuning.StakesCone && world.tuning.stakesAcquireAngle < 90f;

        /// <summary>
        /// How far behind the mark the partner stands in the catch step: 0.45 of acquire range,
        /// clamped to 0.9..2. A range of 3 gives 1.35.
        /// </summary>
        float PassBehind => Mathf.Clamp(world.tuning.stakesAcquireRange * 0.45f, 0.9f, 2f);

        (Vector3 camera, Vector3 lookAt) CatchViewPose() =>
            (Local(PracticeYardLayout.FarMark + new Vector3(5.5f, 3.3f, -3.5f)),
             Local(PracticeYardLayout.FarMark + new Vector3(-0.7f, 0.8f, 1.6f)));

        void RollPast()
        {
            // Delivers a ball in the catch step. The wizard is reset to the spot, the camera holds
            // the catch view, and the partner rolls the ember along -z at 3.5, from 3.6 ahead of
            // the start and 0.45 up. Counting the roll, restarting phaseAt and clearing released
            // make each delivery a fresh try.
            ResetPlayerForAttempt();
            world.Ember.RestoreConcentration();
            var (camera, lookAt) = CatchViewPose();
            world.Wizard.view.Reveal(camera, lookAt, 3600f, true);
            var roll = Local(StartPoint() + new Vector3(0f, 0.45f, 3.6f));
            partner?.Roll(roll, Vector3.back * 3.5f);
            LogDelivery("past", roll);
            rolled = true;
            rolls++;
            phaseAt = Time.time;
            released = false;
            NewDelivery();
        }

        void RollAcrossHoop()
        {
            // Delivers a ball across the strike step. The ember starts 6 to the side and rolls
            // along +x at 4.5, passing lead ahead of the wizard. With a strike reach of 2, r is
            // 1.5, r² − 0.81 is 1.44 and lead is 1.2; the result is kept within 0.6..2.
            ResetPlayerForAttempt();
            world.Ember.RestoreConcentration();
            float reach = world.tuning.stakesStrikeReach * 0.75f;
            float lead = Mathf.Clamp(Mathf.Sqrt(Mathf.Max(0.36f, reach * reach - 0.81f)), 0.6f, 2f);
            var transition = Local(StartPoint() + new Vector3(-6f, 0.45f, lead));
            partner?.Roll(transition, Vector3.right * 4.5f);
            LogDelivery("across-hoop", transition);
            rolled = true;
            rolls++;
            phaseAt = Time.time;
            released = false;
            // The strike baseline moves to this roll, so hits on an earlier ball do not count.
            strikesAtEntry = world.Ember.StrikeHits;
            previousEmber = world.Ember.Body.position;
            NewDelivery();
        }

        void LogDelivery(string kind, Vector3 requested)
        {
            Debug.Log(string.Format(StoryCopy.DeliveryFormat,
                kind, Act, Situation, Guidance, phase, requested - Origin,
                world.Ember.Body.position - Origin, world.Ember.gameObject.activeSelf,
                PartnerPosition - Origin, world.Wizard.transform.position - Origin));
        }

        void TossToPlayer()
        {
            // Has the partner toss the ember to a point 0.6 ahead of and 1.1 above the wizard,
            // holds an over-the-shoulder camera until the next reveal, and starts a new delivery.
            var wizard = world.Wizard;
            partner?.Toss(wizard.transform.position + wizard.transform.forward * 0.6f + Vector3.up * 1.1f, 1.7f);
            world.Wizard.view.Reveal(
                wizard.transform.position + new Vector3(-6f, 4f, -7f),
                wizard.transform.position + new Vector3(-2f, 1.6f, 1.1f), 3600f, true);
            rolls++;
            phaseAt = Time.time;
            released = false;
            NewDelivery();
        }

        /// <summary>
        /// Pass number reported to analytics: 1 for guided, 2 for assisted, 3 for full.
        /// </summary>
        int PassNumber => Guidance switch
        {
            Pace.Guided => 1,
            Pace.Assisted => 2,
            _ => 3
        };

        float SpotRadius => Act != 2 ? 2.6f : HoopRadius;

        public Vector3 ReleasePoint => releasePoint;

        /// <summary>
        /// Only roll steps have a spot to leave. The spot is the start point, and the horizontal
        /// distance from it is compared with SpotRadius.
        /// </summary>
        bool AwayFromSpot(WizardMotor wizard) =>
            RollStep && Vector3.ProjectOnPlane(
                wizard.transform.position - Local(StartPoint()), Vector3.up).magnitude > SpotRadius;

        void Say(string what, bool miss)
        {
            // Shows a line, styled as a miss when miss is true. An empty string hides the line,
            // while lastLine keeps the previous text.
            lineAt = Time.unscaledTime;
            line = what;
            lineIsMiss = miss;
            if (!string.IsNullOrEmpty(what))
            {
                lastLine = what;
                lastLineWasMiss = miss;
            }
        }

        void Miss(string what)
        {
            // Hard miss: it counts toward Misses and lets Slipped lower the pace. It also holds
            // input and frames the wizard from behind and above; after 1.2 seconds Update
            // re-enters the step.
            misses++;
            Say(what, true);
            phase = Phase.Miss;
            phaseAt = Time.time;
            Slipped();
            world.Input.TrainingPromptOpen = true;
            var at = world.Wizard.transform.position + Vector3.up * 0.9f;
            world.Wizard.view.Reveal(at + new Vector3(-3.5f, 4.2f, -5.5f), at, 1.3f, false);
            TutorialAnalytics.Miss(what, true);
        }

        void SoftRetry(string what)
        {
            // Soft retry: the same hold and camera as a miss, but it is not counted and guidance
            // stays as it is.
            TutorialAnalytics.Miss(what, false);
            Say(what, true);
            phase = Phase.Miss;
            phaseAt = Time.time;
            world.Input.TrainingPromptOpen = true;
            var at = world.Wizard.transform.position + Vector3.up * 0.9f;
            world.Wizard.view.Reveal(at + new Vector3(-3.5f, 4.2f, -5.5f), at, 1.3f, false);
        }

        void Land(string what)
        {
            // Completes the step and starts the After phase's unscaled timer toward Next. Lessons
            // that open a fanfare do so first, so the partner cheer and the lesson sound here play
            // only when no fanfare is running.
            Say(what, false);
            phase = Phase.After;
            phaseAt = Time.time;
            afterAt = Time.unscaledTime;
            landings++;
            if (!celebrating)
            {
                partner?.Cheer(2, 0.25f);
                world.GetComponent<CourtAudio>()?.Lesson();
            }
            TutorialAnalytics.PassCompleted();
            TutorialAnalytics.StepCompleted();
        }

        void Next()
        {
            // The basic track ends at the dash step (3, 0); the advanced track ends at the sky
            // shot (3, 3).
            bool trackEnds = Current == Track.Basic ?
                Act == 3 && Situation == 0 :
                Act == 3 && Situation == 3;
            // Otherwise the run moves to the next step in the act.
            if (!trackEnds && Situation + 1 < SituationCount)
            {
                Situation++;
                Enter();
                return;
            }

            // Progress is stored only outside batch mode. The basic track keeps the highest act
            // reached, so replaying act 1 after act 3 does not lower it.
            if (!Application.isBatchMode)
            {
                if (Current == Track.Basic)
                    PlayerPrefs.SetInt(Strings.ActsCompletedKey, Mathf.Max(ActsCompleted, Act));
                else
                    PlayerPrefs.SetInt(AdvancedKey, 1);
                PlayerPrefs.Save();
                CloudSettings.NotifyChanged();
            }

            // After act 1 or act 2 the run continues into the next act; after act 3 the first
            // match is offered.
            if (Act == 1)
            {
                Act = 2;
                Situation = 0;
                Enter();
                return;
            }
            if (Act == 2)
            {
                Act = 3;
                Situation = 0;
                Enter();
                return;
            }
            if (Act == 3) StartMatch();
        }

        void StartMatch()
        {
            // Ends the lessons: phase Done, line cleared, input held, a wide shot of the yard held
            // for 900 seconds, and the match offer up for Update to accept.
            phase = Phase.Done;
            Say("", false);
            partner?.Cheer(3, 0.1f);
            TutorialAnalytics.PointCardShown();
            pointOffered = true;
            pointOfferedAt = Time.unscaledTime;
            world.Input.TrainingPromptOpen = true;
            world.Wizard.view.Reveal(
                Local(new Vector3(-13f, 11f, PracticeYardLayout.BedFar - 6f)),
                Local(PracticeYardLayout.Hoop + new Vector3(0f, -1.5f, -6f)), 900f, false);
        }

        /// The bonus round asked for directly: the advanced track counts as done and the point is offered.
        void GrantAdvancedAndServe()
        {
            // Invoked 0.1 seconds after Begin; if the run has already ended by then, it does
            // nothing.
            if (!Active) return;
            if (!Application.isBatchMode)
            {
                PlayerPrefs.SetInt(AdvancedKey, 1);
                PlayerPrefs.Save();
                CloudSettings.NotifyChanged();
            }
            StartMatch();
        }

        public bool PointOffered => pointOffered;

        public void PlayPoint()
        {
            // Starts the first match: the curtain closes over 1.1 seconds, then LaunchMatch runs.
            if (!Active) return;
            TutorialAnalytics.PointStarted();
            pointOffered = false;
            ArrivalCurtain.Cover(1.1f, LaunchMatch);
        }

        void LaunchMatch()
        {
            // The curtain callback checks again, since the run may have ended while the curtain
            // closed.
            if (!Active) return;
            Stop();
            OnboardingMatch.Start(world);
        }

        void ParkSecondWizard()
        {
            // Keeps the courtyard's second wizard out of the lessons. Its bot is disabled only if
            // it was running, which parkedSecondBot remembers. Its input is fed neutral values,
            // and it is placed at a fixed corner facing the start.
            var second = world.Second;
            if (second == null) return;
            var bot = second.GetComponent<WizardBot>();
            if (bot != null && bot.enabled)
            {
                bot.enabled = false;
                parkedSecondBot = true;
            }
            second.input?.Feed(Vector2.zero, Vector2.zero, 0f, 0f, false, false, false, false, 0f, false, false, null);
            second.ResetTo(Local(new Vector3(-13f, 0.08f, -7f)));
            second.Face(Local(PracticeYardLayout.Start));
        }

        void UnparkSecondWizard()
        {
            var second = world.Second;
            if (second == null) return;
            var bot = second.GetComponent<WizardBot>();
            // Only a bot that this yard disabled is enabled again.
            if (bot != null && parkedSecondBot) bot.enabled = true;
            parkedSecondBot = false;
        }

        public void Retry()
        {
            // Repeats the current step; ignored once the run is finished. A pending bonus grant is
            // cancelled first.
            if (!Active || phase == Phase.Done) return;
            CancelInvoke(nameof(GrantAdvancedAndServe));
            world.Wizard.view.EndReveal(false);
            Enter();
        }

        public void Exit()
        {
            // Leaves the run from outside. It logs the step, the phase, the open menu page and the
            // call stack, reports the leave reason and resets it, then tears the yard down.
            if (!Active) return;
            CancelInvoke(nameof(GrantAdvancedAndServe));
            ArrivalCurtain.Dismiss(0.25f);
            Debug.Log(Strings.ExitLog + Act + Strings.StepSeparator + Situation +
                Strings.PhaseSeparator + phase + Strings.PageLogLabel +
                (world.Menu != null && world.Menu.IsOpen ? world.Menu.Page.ToString() : Strings.NoMenuLog) +
                Strings.StackLogLabel + Environment.StackTrace);
            TutorialAnalytics.RunLeft(leaveHow);
            leaveHow = Entry.Unknown;
            Stop();
        }

        void Stop()
        {
            // Tears down the run. Fanfare and pacing end first, so time scale is restored. Then
            // the partner is removed, the second wizard released, the fixtures and HUD destroyed,
            // and the ember shown again.
            EndFanfare();
            EndPace();
            Active = false;
            phase = Phase.Done;
            pointOffered = false;
            world.Input.TrainingPromptOpen = false;
            world.Wizard.view.EndReveal(false);
            partner?.Remove();
            partner = null;
            UnparkSecondWizard();
            if (fixtures != null)
            {
                fixtures.SetActive(false);
                Destroy(fixtures);
                fixtures = null;
            }
            world.Ember.gameObject.SetActive(true);
            if (hud != null)
            {
                Destroy(hud);
                hud = null;
            }
        }

        void OnDestroy()
        {
            // Stops only while the world, its input and its ember are still there, since Stop uses
            // them.
            if (Active && world != null && world.Input != null && world.Ember != null)
                Stop();
        }

        bool UpdateStepBeats(WizardMotor wizard, Ember ember, WizardInput input, bool own)
        {
            // Step pacing for the lesson steps that are neither roll steps nor flight steps. It
            // returns true while a guided freeze is waiting, which makes Update skip the lesson
            // checks for that frame.
            CueNow = TurnCue = false;
            // Full pace and a pending reroll turn pacing and beats off.
            if (Guidance == Pace.Full || rerollAt >= 0f)
            {
                EndPace();
                FlightBeat = "";
                return false;
            }

            bool guided = Guidance == Pace.Guided;
            if (AwaitingPress)
            {
                // While frozen, the cue stays and time stays at 0 until the awaited press. A catch
                // freeze with Pull still held from before the freeze asks to let go first.
                if (beatDone != null && !beatDone())
                {
                    ShowStepBeat(frozeOn, wizard, false);
                    if (frozeOn == Beat.Catch && pullHeldAtFreeze) LetGoFirst();
                    SetPace(0f);
                    return true;
                }
                // Once the press happens, the catch close-up ends, the resume action runs once,
                // and time restarts at 0.5 when guided or 0.75 otherwise.
                if (frozeOn == Beat.Catch) wizard.view.EndReveal(true);
                AwaitingPress = false;
                beatResumed?.Invoke();
                beatResumed = null;
                beatDone = null;
                SetPace(guided ? 0.5f : 0.75f);
                return false;
            }

            // Tracks when the wizard left the ground, for the air jump freeze.
            if (wizard.OnSolidGround) airborneAt = -1f;
            else if (airborneAt < 0f) airborneAt = Time.time;

            var (beat, freeze, pace) = StepBeat(wizard, ember, input, own);
            FlightBeat = beat.ToString();
            // A frozen beat stays marked only while it is still the current beat.
            if (beat != frozeOn) frozeOn = Beat.None;

            // A beat that asks to freeze does so once per pass. Guided runs stop time and wait
            // through Await; other paces just record the beat.
            if (freeze && frozeOn != beat && !stoppedThisPass.Contains(beat))
            {
                if (guided)
                {
                    frozeOn = beat;
                    AwaitingPress = true;
                    Freezes++;
                    stoppedThisPass.Add(beat);
                    pullHeldAtFreeze = input.Pull > 0.1f;
                    strikeAtFreeze = input.LocalDashPressSequence;
                    (beatDone, beatResumed) = Await(beat, wizard, ember, input);
                    ShowStepBeat(beat, wizard, false);
                    SetPace(0f);
                    return true;
                }
            }
            if (freeze && !guided) stoppedThisPass.Add(beat);
            if (beat != Beat.None) ShowStepBeat(beat, wizard, freeze);
            // Guided runs use the beat's own pace; other paces go halfway to normal speed, so 0.5
            // becomes 0.75.
            SetPace(guided ? pace : Mathf.Lerp(pace, 1f, 0.5f));
            return false;
        }

        (Beat beat, bool freeze, float pace) StepBeat(WizardMotor wizard, Ember ember, WizardInput input, bool own)
        {
            // Chooses the current beat, whether it should freeze, and the time scale to use.
            var local = wizard.transform.position - Origin;
            float speed = Vector3.ProjectOnPlane(wizard.Velocity, Vector3.up).magnitude;

            // Mark step order: Sprint first, let go of Sprint within LetGoBoostAt, let go of the
            // stick within LetGoStickAt, coast, then stop near the mark. For example, once boosted
            // and 12 from the mark the beat is Run at 0.6; at 8 while holding Sprint, LetGoBoost
            // freezes at 0.5.
            if (Act == 1 && Situation == 0)
            {
                float toMark = Vector2.Distance(new Vector2(local.x, local.z),
                    new Vector2(PracticeYardLayout.Mark.x, PracticeYardLayout.Mark.z));
                bool stickStopped = stoppedThisPass.Contains(Beat.LetGoStick);
                bool steering = input.Move.magnitude > 0.2f;
                if (toMark < 2f)
                {
                    // Within 2 of the mark: while still moving at 1.2 or more with the stick held,
                    // the cue asks to let go; once stopped, an attempt without Sprint asks for it.
                    if (speed >= 1.2f) return (steering ? Beat.StopHere : Beat.None, false, 0.6f);
                    return (boosted ? Beat.None : Beat.PressBoost, false, 1f);
                }
                if (!boosted) return (Beat.Run, false, 1f);
                if (input.SprintHeld && toMark <= LetGoBoostAt) return (Beat.LetGoBoost, true, 0.5f);
                if (toMark > LetGoBoostAt) return (Beat.Run, false, toMark < 16f ? 0.6f : 1f);
                if (steering && speed > 1.5f && toMark <= LetGoStickAt && !stickStopped)
                    return (Beat.LetGoStick, true, 0.5f);
                if (!steering && speed > 0.8f) return (Beat.Glide, false, 0.5f);
                if (steering && toMark > LetGoStickAt) return (Beat.Forward, false, 0.6f);
                return (Beat.WalkOn, false, 1f);
            }

            if (Act == 1 && Situation == 1)
            {
                if (wizard.OnSolidGround && local.z < 18f)
                {
                    // Jump is due from z 15.8 until the wizard has jumped on this run-up.
                    if (local.z >= 15.8f && wizard.Jumps == jumps) return (Beat.Jump, true, 0.5f);
                    return (Beat.Run, false, local.z > 10f ? 0.6f : 1f);
                }
                // After the jump but before an air jump, the air jump freezes once the wizard has
                // been 0.3 seconds aloft or is on the way down.
                if (!wizard.OnSolidGround && wizard.AirJumps == airJumps && wizard.Jumps > jumps)
                    return (Beat.AirJump,
                        airborneAt >= 0f && Time.time - airborneAt >= 0.3f || wizard.Velocity.y <= 0f, 0.5f);
                if (!wizard.OnSolidGround) return (Beat.KeepGoing, false, 0.5f);
                if (local.z < PracticeYardLayout.BedFar + 0.6f) return (Beat.Forward, false, 0.8f);
                return (Beat.None, false, 1f);
            }

            if (GlideStep) return GlideBeat(wizard, input);

            // The cast, brake and spring steps share the catch beats and differ once the ember is
            // held.
            if (Act == 2 && Situation >= 0 && Situation <= 2)
            {
                if (!own)
                {
                    swingFrom = -1f;
                    if (released || !ember.gameObject.activeSelf) return (Beat.None, false, 0.6f);
                    float distance = Vector3.Distance(ember.Body.position, wizard.ForceAnchor);
                    // The catch moment latches inside the acquisition zone and clears when the
                    // ember leaves the zone.
                    if (!ember.InAcquisition(wizard)) catchDue = false;
                    else if (CatchMoment(wizard, ember, distance, world.tuning.stakesAcquireRange)) catchDue = true;
                    previousDistance = distance;
                    heldEarly = !catchDue && input.Pull > 0.1f;
                    // While waiting, time slows to 0.4 once the ember is within 6 units.
                    if (!catchDue) return (Beat.Incoming, false, distance < 6f ? 0.4f : 1f);
                    return (Beat.Catch, true, 0.4f);
                }

                catchDue = false;
                if (input.Pull <= 0.1f) return (Beat.Hold, false, 0.5f);
                // Brake step: while braking, the beat is HoldStill; otherwise Brake freezes.
                if (BrakeStep)
                    return ember.Braking ? (Beat.HoldStill, false, 0.65f) : (Beat.Brake, true, 0.6f);
                // Spring step: stretch out while braking, release the brake once at SpringStretch,
                // then pull back. The brake beat freezes only after 0.4 seconds of play.
                if (SpringStep)
                {
                    float reach = Vector3.Distance(ember.Body.position, wizard.ForceAnchor);
                    if (ember.Braking)
                        return reach < SpringStretch ? (Beat.Stretch, false, 0.6f) : (Beat.ReleaseBrake, true, 0.5f);
                    if (stretch < SpringStretch) return (Beat.Brake, Time.time - phaseAt > 0.4f, 0.5f);
                    return (Beat.Return, false, 0.45f);
                }
                // Cast step: swing until Swung is satisfied; then Release freezes when the release
                // preview would score.
                if (!Swung(wizard, ember))
                {
                    previousAim = float.MaxValue;
                    return (Beat.Swing, false, 0.5f);
                }
                return (Beat.Release, ReleaseMoment(ember), 0.4f);
            }

            if (Act == 3 && Situation == 0)
            {
                // Once a dash has started, the Dash beat is marked done, so it cannot freeze
                // afterward.
                if (wizard.Dashing) stoppedThisPass.Add(Beat.Dash);
                var toMark = Vector3.ProjectOnPlane(
                    Local(PracticeYardLayout.DashMark) - wizard.transform.position, Vector3.up);
                // Turn toward the mark when facing 20 degrees or more away from it. Dash freezes
                // only within DashReach, with the dash ready and the wizard on the ground.
                if (toMark.magnitude < 2.4f || wizard.Dashing) return (Beat.None, false, 0.6f);
                if (Vector3.Angle(Vector3.ProjectOnPlane(wizard.transform.forward, Vector3.up), toMark) >= 20f)
                    return (Beat.Turn, false, 1f);
                if (toMark.magnitude > DashReach) return (Beat.Approach, false, 1f);
                if (!wizard.DashReady) return (Beat.Approach, false, 1f);
                return (Beat.Dash, wizard.OnSolidGround, 0.6f);
            }

            return (Beat.None, false, 1f);
        }

        /// <summary>
        /// Absolute swing angle so far, in degrees.
        /// </summary>
        public float SwingSwept => Mathf.Abs(swingSweep);

        bool Swung(WizardMotor wizard, Ember ember)
        {
            // Arms shorter than 0.35 add no angle. Example: turning 120 degrees every 0.2 seconds
            // passes 150 degrees at 0.25 seconds, but Swung stays false until 0.45 seconds have
            // passed.
            var arm = Vector3.ProjectOnPlane(ember.Body.position - wizard.ForceAnchor, Vector3.up);
            if (swingFrom < 0f)
            {
                swingFrom = Time.time;
                swingSweep = 0f;
                swingLast = arm;
            }
            else if (arm.magnitude > 0.35f)
            {
                if (swingLast.magnitude > 0.35f)
                    swingSweep += Vector3.SignedAngle(swingLast, arm, Vector3.up);
                swingLast = arm;
            }
            return Time.time - swingFrom >= SwingSeconds && Mathf.Abs(swingSweep) >= SwingSweep;
        }

        void LetGoEarly() => SetCue(GameAction.Pull, Strings.CueLetGo, Strings.WaitForItNote);

        void LetGoFirst() => SetCue(GameAction.Pull, Strings.CueLetGo, Strings.LetGoFirstNote);

        public bool AimedAtHoop() => ReleaseMoment(world.Ember);

        bool ReleaseMoment(Ember ember)
        {
            // The release moment needs the preview path to clear the wizard's body and then carry
            // through the hoop.
            if (!ClearOfBody(ember.Body.position, ember.ReleasePreview, world.Wizard)) return false;
            return WouldGoThrough(ember.Body.position, ember.ReleasePreview, out _);
        }

        public bool WouldGoThrough(Vector3 from, Vector3 v, out string why)
        {
            // Steps the preview throw forward at 90 Hz with gravity and linear drag, for up to 2.4
            // seconds or until it nears the ground, and reports the outcome in why. A throw with
            // under 3 of forward speed, or one starting within 0.5 of the hoop's plane or past it,
            // fails at once.
            var hoop = HoopCentre;
            if (v.z < 3f || from.z > hoop.z - 0.5f)
            {
                why = string.Format(Strings.ThroughTooSlowFormat, v, hoop.z - from.z);
                return false;
            }

            // A tuning gravity of zero or less falls back to the size of the physics gravity.
            float gravity = world.tuning.emberGravity > 0f ? world.tuning.emberGravity : Mathf.Abs(Physics.gravity.y);
            float drag = Mathf.Max(0f, world.tuning.emberDrag);
            const float step = 1f / 90f;
            float t = 0f;
            var p = from;
            var velocity = v;
            while (p.z < hoop.z && t < 2.4f)
            {
                velocity += Vector3.down * (gravity * step);
                // Drag divides velocity by 1 + drag × step each tick; at drag 0.9 that divisor is
                // 1.01.
                velocity /= 1f + drag * step;
                p += velocity * step;
                t += step;
                if (p.y < Origin.y + 0.2f) break;
            }

            float height = p.y - Origin.y;
            float off = Vector2.Distance(new Vector2(p.x, p.y), new Vector2(hoop.x, hoop.y));
            if (p.z < hoop.z)
            {
                why = string.Format(Strings.ThroughShortFormat, hoop.z - p.z, t, v);
                return false;
            }
            why = string.Format(Strings.ThroughResultFormat, t, height, off, v);
            // Success needs the throw to reach the plane within 1.9 seconds, more than 1 above the
            // yard floor, and less than about 1.4 from the hoop centre in x and y.
            return t <= 1.9f && height > 1f && off < 1.4000001f;
        }

        public static bool ClearOfBody(Vector3 from, Vector3 v, WizardMotor wizard)
        {
            // Finds where the throw, moving relative to the wizard, comes closest to the anchor
            // within its first 0.5 seconds, and needs that point to be more than 0.9 away. A
            // near-zero relative speed counts as clear.
            var relative = v - wizard.Velocity;
            var toBody = wizard.ForceAnchor - from;
            if (relative.sqrMagnitude < 0.01f) return true;
            // The closest-approach time is clamped to 0..0.5; a throw heading away gives t = 0, so
            // only its starting point is tested.
            float t = Mathf.Clamp(Vector3.Dot(toBody, relative) / relative.sqrMagnitude, 0f, 0.5f);
            return Vector3.Distance(from + relative * t, wizard.ForceAnchor) > 0.9f;
        }

        (Func<bool> done, Action resumed) Await(Beat beat, WizardMotor wizard, Ember ember, WizardInput input)
        {
            // Builds the done test for a frozen beat, plus an optional action to run when the test
            // passes. Beats with no listed test pass on the next check.
            switch (beat)
            {
                case Beat.LetGoBoost:
                    return (() => !input.SprintHeld, null);
                case Beat.LetGoStick:
                    return (() => input.Move.magnitude < 0.2f, null);
                case Beat.Jump:
                case Beat.AirJump:
                    return (() => input.JumpQueued || wizard.JumpBuffered, null);
                // A catch needs Pull to be let go after the freeze and then pressed; on resume,
                // ember.PressedWhileStill is called for the wizard.
                case Beat.Catch:
                    return (() =>
                    {
                        if (input.Pull <= 0.1f) pullHeldAtFreeze = false;
                        return input.Pull > 0.1f && !pullHeldAtFreeze;
                    }, () => ember.PressedWhileStill(wizard));
                case Beat.Release:
                    return (() => input.Pull < 0.025f, null);
                // A dash counts as pressed once the press sequence differs from the value read at
                // the freeze.
                case Beat.Dash:
                    return (() => input.LocalDashPressSequence != strikeAtFreeze, null);
                case Beat.HoldGlide:
                    return (() => input.GlideHeld, null);
                case Beat.LetGoGlide:
                    return (() => !input.GlideHeld, null);
                case Beat.TurnBack:
                    return (() => input.Move.y < -0.5f, null);
                case Beat.Brake:
                    return (() => input.Push > 0.1f, null);
                case Beat.ReleaseBrake:
                    return (() => input.Push <= 0.1f, null);
                default:
                    return (() => true, null);
            }
        }

        void ShowStepBeat(Beat beat, WizardMotor wizard, bool aimed = false)
        {
            // Turns a beat into the on-screen cue: action glyph, word and note. Beats not listed
            // leave the cue as it was.
            switch (beat)
            {
                case Beat.Run:
                    SetCue(GameAction.Surge, Strings.CueKeep,
                        Act == 1 && Situation == 1 ? Strings.RunBedNote : GlideStep ? Strings.RunGlideNote : Strings.RunNote);
                    return;
                case Beat.LetGoBoost:
                    SetCue(GameAction.Surge, Strings.CueLetGo, Strings.LetGoBoostNote);
                    return;
                case Beat.LetGoStick:
                    SetCue(GameAction.Forward, Strings.CueLetGo, Strings.LetGoStickNote);
                    return;
                case Beat.Glide:
                    SetCue(null, Strings.CueCoast, "");
                    return;
                case Beat.PressBoost:
                    SetCue(GameAction.Surge, Strings.CuePress, Strings.PressBoostNote);
                    return;
                case Beat.StopHere:
                    SetCue(GameAction.Forward, Strings.CueLetGo, Strings.StopHereNote);
                    return;
                case Beat.WalkOn:
                    SetCue(GameAction.Forward, Strings.CueKeep, Strings.WalkOnNote);
                    return;
                case Beat.Jump:
                    SetCue(GameAction.Jump, Strings.CueNowWord, Strings.JumpNote);
                    return;
                case Beat.AirJump:
                    SetCue(GameAction.Jump, Strings.CueNowWord, Strings.AirJumpNote);
                    return;
                case Beat.Forward:
                    SetCue(GameAction.Forward, Strings.CueKeep, Strings.ForwardNote);
                    return;
                case Beat.KeepGoing:
                    SetCue(GameAction.Surge, Strings.CueKeep, Strings.KeepGoingNote);
                    return;
                case Beat.Incoming:
                    if (heldEarly)
                    {
                        LetGoEarly();
                        return;
                    }
                    SetCue(GameAction.Pull, Strings.CueWait, Strings.WaitForItNote);
                    return;
                case Beat.Catch:
                    SetCue(GameAction.Pull, Strings.CueNowWord, Strings.CatchNote);
                    return;
                case Beat.Hold:
                    SetCue(GameAction.Pull, Strings.CueKeep, Strings.HoldNote);
                    return;
                case Beat.Swing:
                    SetCue(GameAction.Pull, Strings.CueKeep, Strings.SwingNote);
                    return;
                // Release uses let-go wording only when aimed or frozen; otherwise the cue asks to
                // keep swinging while aiming.
                case Beat.Release:
                    SetCue(GameAction.Pull,
                        aimed || AwaitingPress ? Strings.CueLetGo : Strings.CueKeep,
                        aimed || AwaitingPress ? Strings.ReleaseNowNote : Strings.ReleaseAimNote);
                    return;
                case Beat.Turn:
                    SetCue(null, Strings.CueTurnWord, "");
                    return;
                case Beat.HoldGlide:
                    SetCue(GameAction.FreeAirRoll, Strings.CueKeep, Strings.HoldGlideNote);
                    return;
                case Beat.HoldStill:
                    SetCue(GameAction.Stop, Strings.CueSteady, Strings.HoldStillNote);
                    return;
                case Beat.LetGoGlide:
                    SetCue(GameAction.FreeAirRoll, Strings.CueLetGo, Strings.LetGoGlideNote);
                    return;
                case Beat.TurnBack:
                    SetCue(GameAction.Backward, Strings.CueTurnBack, Strings.TurnBackNote);
                    return;
                case Beat.SlideForward:
                    SetCue(GameAction.FreeAirRoll, Strings.CueSteady, Strings.SlideForwardNote);
                    return;
                case Beat.SlideBack:
                    SetCue(GameAction.FreeAirRoll, Strings.CueSteady, Strings.SlideBackNote);
                    return;
                case Beat.Brake:
                    SetCue(GameAction.Stop, Strings.CueKeep, Strings.BrakeNote);
                    return;
                case Beat.Stretch:
                    SetCue(GameAction.Right, Strings.CueStretch, Strings.StretchNote);
                    return;
                case Beat.ReleaseBrake:
                    SetCue(GameAction.Stop, Strings.CueLetGo, Strings.ReleaseBrakeNote);
                    return;
                case Beat.Return:
                    SetCue(GameAction.Pull, Strings.CueKeep, Strings.ReturnNote);
                    return;
                case Beat.Approach:
                    SetCue(GameAction.Forward, Strings.CueKeep, Strings.ApproachNote);
                    return;
                case Beat.Dash:
                    SetCue(GameAction.Dash, Strings.CueNowWord, Strings.DashNote);
                    return;
            }
        }

        public bool Celebrating => celebrating;

        public bool BigLine => celebrating && bigFanfare;

        void Fanfare(Vector3 at, bool big)
        {
            // Celebrates at a point. A big fanfare gives 28 sparks, a drop to 0.3 time scale, a
            // 3.6-second camera shot and a ring flare facing -z. A small one gives 14 sparks at
            // normal speed.
            celebrating = true;
            bigFanfare = big;
            fanfareStartedAt = Time.unscaledTime;
            flareAt = at;
            sparkWaves = 0;
            var flourishes = world.GetComponent<CourtFlourishes>();
            var courtAudio = world.GetComponent<CourtAudio>();
            if (flourishes != null)
            {
                flourishes.Burst(at, CourtFlourishes.Honey, big ? 28 : 14, big ? 3.2f : 2f);
                flourishes.Ripple(at, Vector3.back, CourtFlourishes.Honey, big ? 3.2f : 2f, big ? 0.9f : 0.5f);
            }
            if (courtAudio != null)
            {
                courtAudio.Result(true, true);
                if (big) courtAudio.Accolade(Strings.Accolade);
            }
            partner?.Cheer(big ? 4 : 2, 0.15f);
            if (big)
            {
                fanfareSlow = Time.timeScale;
                Time.timeScale = 0.3f;
                var camera = at + new Vector3(-8f, 2.5f, -6.5f);
                world.Wizard.view.Reveal(camera, at + new Vector3(-0.5f, -0.8f, -1.5f), 3.6f, true);
                flare = ShapeKit.Torus(Strings.FlareName, fixtures.transform, at - Origin, 2.52f, 0.13f,
                    world.Craft.WarmGlow, 48, 10);
                flare.transform.rotation = Quaternion.LookRotation(Vector3.back);
            }
        }

        void UpdateFanfare()
        {
            // Driven from Update in unscaled time. Extra bursts fire every 0.25 seconds, three for
            // a big fanfare and one for a small one, each 0.4 higher. The flare grows 30 percent
            // over 1.1 seconds and is then destroyed. A big fanfare restores time scale after 1.3
            // seconds, and the fanfare ends at 3.8 seconds.
            float elapsed = Time.unscaledTime - fanfareStartedAt;
            var flourishes = world.GetComponent<CourtFlourishes>();
            if (flourishes != null && sparkWaves < (bigFanfare ? 3 : 1) && elapsed > 0.25f * (sparkWaves + 1))
            {
                sparkWaves++;
                flourishes.Burst(flareAt + Vector3.up * (0.4f * sparkWaves), CourtFlourishes.Honey, 12, 2.4f);
            }
            if (flare != null)
            {
                float grown = Mathf.Clamp01(elapsed / 1.1f);
                flare.transform.localScale = Vector3.one * (1f + 0.3f * grown);
                if (grown >= 1f)
                {
                    Destroy(flare);
                    flare = null;
                }
            }
            if (bigFanfare && elapsed > 1.3f && Time.timeScale < 1f && !world.Input.Paused)
                Time.timeScale = 1f;
            if (elapsed > 3.8f) EndFanfare();
        }

        void EndFanfare()
        {
            // Stops the fanfare and its slow motion, leaving the time scale alone while the game
            // is paused.
            if (!celebrating) return;
            celebrating = false;
            bigFanfare = false;
            if (Time.timeScale < 1f && !world.Input.Paused) Time.timeScale = 1f;
            if (flare != null)
            {
                Destroy(flare);
                flare = null;
            }
        }

        void LateUpdate()
        {
            // Hides the HUD while paused or in a menu. Otherwise it builds a signature from every
            // input the HUD shows and rebuilds the HUD from nothing only when that signature
            // changes.
            bool shown = Active && !world.Input.Paused && !world.Trials.MenuOpen;
            if (hud != null) hud.SetActive(shown);
            if (!shown) return;

            InputPresentation.Poll();
            var device = InputPresentation.Device;
            bool cueUp = phase == Phase.Play && (CueNow || TurnCue);
            bool prompts = phase == Phase.Play && string.IsNullOrEmpty(line) && !cueUp;
            bool banner = PassBannerShown;
            // The device and binding revision are part of the signature, so switching device or
            // rebinding redraws the glyphs.
            string signature = string.Format(Strings.HudSignatureFormat, Act, Situation, phase, device,
                ControlBindings.Revision, line, prompts, BigLine, cueUp, Cue, PaceLabel, pointOffered,
                banner, IntroUp, IntroReady, IntroCaption);
            if (hud != null && signature == hudSignature) return;
            hudSignature = signature;

            if (hud != null)
            {
                hud.SetActive(false);
                Destroy(hud);
            }
            // Fonts load once, falling back to the built-in font, and to the regular font for
            // bold.
            if (hudFont is null)
                hudFont = Resources.Load<Font>(Strings.HudFontPath) ?? Resources.GetBuiltinResource<Font>(Strings.BuiltinFontName);
            if (hudBold is null)
                hudBold = Resources.Load<Font>(Strings.HudBoldFontPath) ?? hudFont;

            // Screen-space overlay scaled against 1600 × 900 with height matching, so the layout
            // numbers below are in that reference space.
            hud = new GameObject(Strings.HudName, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            hud.transform.SetParent(transform, false);
            var canvas = hud.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 90;
            var scaler = hud.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1600f, 900f);
            scaler.matchWidthOrHeight = 1f;

            // The fade-in plays only when the step, the phase or the match offer changes, not on
            // every rebuild.
            string fade = string.Format(Strings.HudFadeFormat, Act, Situation, phase, pointOffered);
            if (fade != hudFaded)
            {
                UiMotion.Enter(hud.GetComponent<RectTransform>(), 0.12f, 0f, 1f);
                hudFaded = fade;
            }

            // The match offer and the intro card each replace the rest of the HUD.
            if (pointOffered)
            {
                PointCard(device);
                return;
            }
            if (IntroUp)
            {
                IntroCard(device);
                return;
            }

            if (phase != Phase.Reveal)
            {
                var title = Word(hud.transform, ActTitle.ToUpperInvariant(), 28f, 26f, 300f, 20f, 14, true,
                    CourtStyle.Cream, TextAnchor.MiddleLeft, 0f, true);
                Plate(title.rectTransform, Mathf.Max(title.preferredWidth, SituationCount * 16f) + 24f, 52f,
                    new Vector2(-12f, 6f), true, 0.62f);
                for (int i = 0; i < SituationCount; i++)
                {
                    // One dot per step: earlier steps are done, and the current one is too once it
                    // has landed.
                    bool done = i < Situation || (phase == Phase.After || phase == Phase.Done) && i == Situation;
                    var dot = Rect(Strings.StepDotName + i, hud.transform, 28 + i * 16, 50f, 10f, 10f);
                    var image = dot.gameObject.AddComponent<Image>();
                    image.color = done ? CourtStyle.Gold : new Color(1f, 0.94f, 0.8f, 0.45f);
                    image.raycastTarget = false;
                    dot.gameObject.AddComponent<Shadow>().effectColor = new Color(0f, 0f, 0f, 0.35f);
                }
            }

            // The goal line shows during play unless a cue or a big fanfare takes its place.
            if (phase == Phase.Play && !BigLine && !cueUp)
            {
                var goal = Word(hud.transform, Goal, 0f, 0f, 1100f, 40f, 26, true, CourtStyle.Cream,
                    TextAnchor.MiddleCenter, 0f, true);
                goal.rectTransform.anchorMin = goal.rectTransform.anchorMax = new Vector2(0.5f, 0f);
                goal.rectTransform.pivot = new Vector2(0.5f, 0f);
                goal.rectTransform.anchoredPosition = new Vector2(0f, 134f);
                Plate(goal.rectTransform, goal.preferredWidth + 40f, 48f, new Vector2(0f, -4f), false, 0.62f);
            }

            if (phase == Phase.Play && !BigLine && PaceLabel.Length > 0 && !banner)
            {
                var paceText = Word(hud.transform, PaceLabel, 0f, 0f, 600f, 28f, 15, true, CourtStyle.Gold,
                    TextAnchor.MiddleCenter, 1f, true);
                paceText.rectTransform.anchorMin = paceText.rectTransform.anchorMax = new Vector2(0.5f, 0f);
                paceText.rectTransform.pivot = new Vector2(0.5f, 0f);
                paceText.rectTransform.anchoredPosition = new Vector2(0f, cueUp ? 236 : 190);
                Plate(paceText.rectTransform, Mathf.Min(600f, paceText.preferredWidth) + 32f, 32f,
                    new Vector2(0f, -2f), false, 0.62f);
            }

            if (banner)
            {
                var eyebrow = Word(hud.transform, PassBannerEyebrow, 0f, 0f, 900f, 30f, 18, true, CourtStyle.Gold,
                    TextAnchor.MiddleCenter, 2f, true);
                eyebrow.rectTransform.pivot = eyebrow.rectTransform.anchorMin =
                    eyebrow.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                eyebrow.rectTransform.anchoredPosition = new Vector2(0f, 300f);

                var title = Word(hud.transform, PassBannerTitle, 0f, 0f, 1300f, 72f, 52, true, CourtStyle.Gold,
                    TextAnchor.MiddleCenter, 0f, true);
                title.rectTransform.pivot = title.rectTransform.anchorMin =
                    title.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                title.rectTransform.anchoredPosition = new Vector2(0f, BannerY);

                float width = Mathf.Max(Mathf.Min(1300f, title.preferredWidth), eyebrow.preferredWidth);
                Plate(eyebrow.rectTransform, width + 64f, 160f, new Vector2(0f, -40f), false, 0.88f);

                var rule = Rect(Strings.BannerRuleName, hud.transform, 0f, 0f, width * 0.82f, 3f);
                rule.pivot = rule.anchorMin = rule.anchorMax = new Vector2(0.5f, 0.5f);
                rule.anchoredPosition = new Vector2(0f, 204f);
                var ruleImage = rule.gameObject.AddComponent<Image>();
                ruleImage.color = CourtStyle.Gold;
                ruleImage.raycastTarget = false;

                var caption = Word(hud.transform, PassBannerCaption, 0f, 0f, 600f, 26f, 15, true, CourtStyle.Cream,
                    TextAnchor.MiddleCenter, 2f, true);
                caption.rectTransform.pivot = caption.rectTransform.anchorMin =
                    caption.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                caption.rectTransform.anchoredPosition = new Vector2(0f, 182f);
            }

            if (cueUp)
            {
                var row = Rect(Strings.CueRowName, hud.transform, 0f, 0f, 1000f, 114f);
                row.anchorMin = row.anchorMax = new Vector2(0.5f, 0f);
                row.pivot = new Vector2(0.5f, 0f);
                row.anchoredPosition = new Vector2(0f, 88f);
                // The glyphs and word are laid out left to right from 0, then all shifted by half
                // the unused width of the 1000-wide row; a 400-wide cue moves 300 to the right.
                var parts = new List<RectTransform>();
                float x = 0f;
                var (action, word, note) = Cue;
                if (action.HasValue) x = Glyphs(row, action.Value, device, 64f, x, parts) + 8f;
                var wordText = Word(row, word, x, 0f, 600f, 80f, action.HasValue ? 52 : 40, true,
                    action.HasValue ? CourtStyle.Gold : CourtStyle.Cream, TextAnchor.MiddleLeft, 0f, true);
                wordText.horizontalOverflow = HorizontalWrapMode.Overflow;
                float wordWidth = wordText.preferredWidth;
                wordText.rectTransform.sizeDelta = new Vector2(wordWidth, 80f);
                parts.Add(wordText.rectTransform);
                x += wordWidth;
                float shift = (1000f - x) / 2f;
                foreach (var part in parts) part.anchoredPosition += Vector2.right * shift;
                float noteWidth = 0f;
                if (note.Length > 0)
                    noteWidth = Word(row, note, 0f, 78f, 1000f, 36f, 25, true, CourtStyle.Cream,
                        TextAnchor.MiddleCenter, 0f, true).preferredWidth;
                Plate(row, Mathf.Max(x, noteWidth) + 56f, 114f, new Vector2(0f, -8f), false, 0.62f);
            }

            if ((phase == Phase.After || phase == Phase.Done) && !lineIsMiss && !string.IsNullOrEmpty(line) && !cueUp)
            {
                // After a success only the first sentence is shown, up to and including the first
                // '.' or '!': "Beat locked. Go again" becomes "BEAT LOCKED.". A line with neither,
                // or one starting with one, is shown whole.
                int end = line.IndexOfAny(new[] { '.', '!' });
                string headline = end > 0 ? line.Substring(0, end + 1) : line;
                var text = Word(hud.transform, headline.ToUpperInvariant(), 0f, 0f, 1300f, 64f, 44, true,
                    CourtStyle.Gold, TextAnchor.MiddleCenter, 0f, true);
                text.rectTransform.pivot = text.rectTransform.anchorMin =
                    text.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                text.rectTransform.anchoredPosition = new Vector2(0f, 40f);
                Plate(text.rectTransform, Mathf.Min(1300f, text.preferredWidth) + 44f, 72f,
                    new Vector2(0f, -4f), false, 0.62f);
                return;
            }

            // Other lines: large gold capitals during a big fanfare, coral for misses, cream
            // otherwise.
            if (!string.IsNullOrEmpty(line) && !cueUp && !banner)
            {
                bool big = BigLine;
                var text = Word(hud.transform, big ? line.ToUpperInvariant() : line, 0f, 0f, 1100f,
                    big ? 64 : 44, big ? 44 : lineIsMiss ? 22 : 24, true,
                    big ? CourtStyle.Gold : lineIsMiss ? CourtStyle.Coral : CourtStyle.Cream,
                    TextAnchor.MiddleCenter, 0f, true);
                text.rectTransform.anchorMin = text.rectTransform.anchorMax = new Vector2(0.5f, 0f);
                text.rectTransform.pivot = new Vector2(0.5f, 0f);
                text.rectTransform.anchoredPosition = new Vector2(0f, 84f);
                Plate(text.rectTransform, Mathf.Min(1100f, text.preferredWidth) + 44f, (big ? 64 : 44) + 8,
                    new Vector2(0f, -4f), false, 0.62f);
                return;
            }

            // With nothing else to say during play, the step's control prompts are shown.
            if (prompts)
            {
                var row = Rect(Strings.PromptRowName, hud.transform, 0f, 0f, 700f, 40f);
                row.anchorMin = row.anchorMax = new Vector2(0.5f, 0f);
                row.pivot = new Vector2(0.5f, 0f);
                row.anchoredPosition = new Vector2(0f, 84f);
                var list = Prompts(device);
                float x = 0f;
                var parts = new List<RectTransform>();
                for (int i = 0; i < list.Count; i++)
                {
                    var (token, label) = list[i];
                    x = Caps(row, token, device, 36f, x, 2f, parts);
                    var text = Word(row, label, x + 4f, 0f, 400f, 40f, 18, true, CourtStyle.Cream,
                        TextAnchor.MiddleLeft, 0f, true);
                    float width = Mathf.Min(400f, text.preferredWidth);
                    text.rectTransform.sizeDelta = new Vector2(width, 40f);
                    parts.Add(text.rectTransform);
                    // Entries are spaced 34 apart, with 4 after the last.
                    x += width + (i + 1 < list.Count ? 34 : 4);
                }
                float shift = (700f - x) / 2f;
                foreach (var part in parts) part.anchoredPosition += Vector2.right * shift;
                Plate(row, x + 36f, 48f, new Vector2(0f, -4f), false, 0.62f);
            }
        }

        void IntroCard(PromptDevice device)
        {
            // Builds the intro card: eyebrow, title and sentence lines, the control prompts, the
            // glide demo caption, and a Continue button once the card is ready.
            var (eyebrow, title, sentence) = Intro;
            var eyebrowText = IntroLine(Strings.IntroEyebrowPrefix + eyebrow, 58f, 28f, 17, CourtStyle.Gold, 900f, 2f);
            var titleText = IntroLine(title.ToUpperInvariant(), 88f, 60f, 46, CourtStyle.Gold, 1200f, 0f);
            var sentenceText = IntroLine(sentence, 152f, 64f, 25, CourtStyle.Cream, 980f, 0f);
            float width = Mathf.Max(Mathf.Min(1200f, titleText.preferredWidth), Mathf.Min(980f, sentenceText.preferredWidth));
            Plate(eyebrowText.rectTransform, width + 64f, 196f, new Vector2(0f, 8f), false, 0.8f);

            var row = Rect(Strings.IntroPromptRowName, hud.transform, 0f, 0f, 900f, 40f);
            row.pivot = row.anchorMin = row.anchorMax = new Vector2(0.5f, 1f);
            row.anchoredPosition = new Vector2(0f, -232f);
            var list = Prompts(device);
            float x = 0f;
            var parts = new List<RectTransform>();
            for (int i = 0; i < list.Count; i++)
            {
                var (token, label) = list[i];
                x = Caps(row, token, device, 34f, x, 3f, parts);
                var text = Word(row, label, x + 4f, 0f, 420f, 40f, 19, true, CourtStyle.Cream,
                    TextAnchor.MiddleLeft, 0f, true);
                float labelWidth = Mathf.Min(420f, text.preferredWidth);
                text.rectTransform.sizeDelta = new Vector2(labelWidth, 40f);
                parts.Add(text.rectTransform);
                x += labelWidth + (i + 1 < list.Count ? 30 : 4);
            }
            float shift = (900f - x) / 2f;
            foreach (var part in parts) part.anchoredPosition += Vector2.right * shift;
            Plate(row, x + 36f, 46f, new Vector2(0f, 2f), false, 0.62f);

            string caption = IntroCaption;
            if (caption.Length > 0)
            {
                var text = Word(hud.transform, caption, 0f, 0f, 1100f, 50f, 30, true, CourtStyle.Cream,
                    TextAnchor.MiddleCenter, 0f, true);
                text.rectTransform.anchorMin = text.rectTransform.anchorMax = new Vector2(0.5f, 0f);
                text.rectTransform.pivot = new Vector2(0.5f, 0f);
                text.rectTransform.anchoredPosition = new Vector2(0f, 150f);
                Plate(text.rectTransform, Mathf.Min(1100f, text.preferredWidth) + 44f, 58f,
                    new Vector2(0f, -4f), false, 0.62f);
            }

            if (IntroReady)
            {
                var button = Rect(Strings.IntroContinueName, hud.transform, 0f, 0f, 600f, 70f);
                button.anchorMin = button.anchorMax = new Vector2(0.5f, 0f);
                button.pivot = new Vector2(0.5f, 0f);
                button.anchoredPosition = new Vector2(0f, 64f);
                var buttonParts = new List<RectTransform>();
                float bx = Caps(button, Strings.ConfirmControl, device, 52f, 0f, 14f, buttonParts) + 14f;
                var label = Word(button, Strings.ContinueLabel, bx, -5f, 400f, 80f, 36, true, CourtStyle.Cream,
                    TextAnchor.MiddleLeft, 0f, true);
                label.horizontalOverflow = HorizontalWrapMode.Overflow;
                float labelWidth = label.preferredWidth;
                label.rectTransform.sizeDelta = new Vector2(labelWidth, 80f);
                buttonParts.Add(label.rectTransform);
                bx += labelWidth;
                foreach (var part in buttonParts) part.anchoredPosition += Vector2.right * (600f - bx) / 2f;
                Plate(button, bx + 48f, 76f, new Vector2(0f, -4f), false, 0.62f);
            }
        }

        Text IntroLine(string value, float fromTop, float height, int size, Color color, float width = 1200f, float spacing = 0f)
        {
            // Centred line anchored to the top of the screen, fromTop reference units down.
            var text = Word(hud.transform, value, 0f, 0f, width, height, size, true, color,
                TextAnchor.MiddleCenter, spacing, true);
            text.rectTransform.pivot = text.rectTransform.anchorMin =
                text.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            text.rectTransform.anchoredPosition = new Vector2(0f, -fromTop);
            return text;
        }

        void PointCard(PromptDevice device) =>
            BuildCard(hud.transform, device, Strings.PointEyebrow, Strings.PointTitle,
                Strings.PointSentence, Strings.PointButton);

        void BuildCard(Transform root, PromptDevice device, string eyebrow, string title, string sentence, string button)
        {
            // Draws a card under root: a dimming layer over the whole screen, a 1180 × 400 panel
            // with a gold top edge, three centred lines and a confirm button row.
            Text CardLine(string value, float y, float height, int size, Color color, float spacing = 0f)
            {
                var text = Word(root, value, 0f, 0f, 1300f, height, size, true, color,
                    TextAnchor.MiddleCenter, spacing, true);
                text.rectTransform.pivot = text.rectTransform.anchorMin =
                    text.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                text.rectTransform.anchoredPosition = new Vector2(0f, y);
                return text;
            }

            var shade = new GameObject(Strings.CardShadeName, typeof(RectTransform), typeof(Image));
            var shadeRect = (RectTransform)shade.transform;
            shadeRect.SetParent(root, false);
            shadeRect.anchorMin = Vector2.zero;
            shadeRect.anchorMax = Vector2.one;
            shadeRect.offsetMin = shadeRect.offsetMax = Vector2.zero;
            var shadeImage = shade.GetComponent<Image>();
            shadeImage.color = new Color(0.02f, 0.06f, 0.08f, 0.5f);
            shadeImage.raycastTarget = false;

            var panel = new GameObject(Strings.CardPanelName, typeof(RectTransform), typeof(Image));
            var panelRect = (RectTransform)panel.transform;
            panelRect.SetParent(root, false);
            panelRect.pivot = panelRect.anchorMin = panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.anchoredPosition = new Vector2(0f, 8f);
            panelRect.sizeDelta = new Vector2(1180f, 400f);
            var panelImage = panel.GetComponent<Image>();
            panelImage.color = new Color(0.02f, 0.05f, 0.07f, 0.9f);
            panelImage.raycastTarget = false;

            var edge = Rect(Strings.CardEdgeName, panelRect, 0f, 0f, 1180f, 4f);
            edge.anchorMin = new Vector2(0f, 1f);
            edge.anchorMax = new Vector2(1f, 1f);
            edge.sizeDelta = new Vector2(0f, 4f);
            var edgeImage = edge.gameObject.AddComponent<Image>();
            edgeImage.color = CourtStyle.Gold;
            edgeImage.raycastTarget = false;

            CardLine(eyebrow, 142f, 30f, 18, CourtStyle.Gold, 2f);
            CardLine(title, 84f, 80f, 64, CourtStyle.Gold, 0f);
            CardLine(sentence, 4f, 40f, 28, CourtStyle.Cream, 0f);

            var row = Rect(Strings.CardButtonRowName, root, 0f, 0f, 600f, 80f);
            row.pivot = row.anchorMin = row.anchorMax = new Vector2(0.5f, 0.5f);
            row.anchoredPosition = new Vector2(0f, -112f);
            var parts = new List<RectTransform>();
            float x = Caps(row, Strings.ConfirmControl, device, 56f, 0f, 12f, parts) + 14f;
            var label = Word(row, button, x, 0f, 400f, 80f, 38, true, CourtStyle.Cream,
                TextAnchor.MiddleLeft, 0f, true);
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            float labelWidth = label.preferredWidth;
            label.rectTransform.sizeDelta = new Vector2(labelWidth, 80f);
            parts.Add(label.rectTransform);
            x += labelWidth;
            // Centres the button within its 600-wide row.
            foreach (var part in parts) part.anchoredPosition += Vector2.right * (600f - x) / 2f;
        }

        public void ShowCard(string eyebrow, string title, string sentence, string button)
        {
            // Opens a card on its own canvas, independent of the HUD. The same text and device
            // make the call do nothing; anything else replaces the old card.
            InputPresentation.Poll();
            var device = InputPresentation.Device;
            string signature = eyebrow + title + sentence + button + device;
            if (card != null && signature == cardSignature) return;
            HideCard();
            cardSignature = signature;

            if (hudFont is null)
                hudFont = Resources.Load<Font>(Strings.HudFontPath) ?? Resources.GetBuiltinResource<Font>(Strings.BuiltinFontName);
            if (hudBold is null)
                hudBold = Resources.Load<Font>(Strings.HudBoldFontPath) ?? hudFont;

            card = new GameObject(Strings.CardName, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            card.transform.SetParent(transform, false);
            var canvas = card.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 90;
            var scaler = card.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1600f, 900f);
            scaler.matchWidthOrHeight = 1f;
            BuildCard(card.transform, device, eyebrow, title, sentence, button);
        }

        public void HideCard()
        {
            if (card != null)
            {
                card.SetActive(false);
                Destroy(card);
                card = null;
            }
            cardSignature = null;
        }

        float Caps(RectTransform row, string token, PromptDevice device, float size, float x, float top, List<RectTransform> parts)
        {
            // Places one key cap per control bound to token, left to right from x, adds each to
            // parts, and returns the x after the last. A cap with legend text grows to fit: at
            // size 36 with a 50-wide legend, 50 + 14.4 = 64.4. Caps are spaced 6 apart.
            foreach (string control in InputPresentation.Controls(token, device))
            {
                string shown = device == PromptDevice.Keyboard ? control : InputPresentation.PadControl(control);
                var cap = Rect(Strings.GlyphNamePrefix + shown, row, x, top, size, size);
                parts.Add(cap);
                var glyph = cap.gameObject.AddComponent<InputGlyph>();
                glyph.control = shown;
                glyph.device = device;
                glyph.color = MenuArt.Text;
                glyph.raycastTarget = false;
                cap.gameObject.AddComponent<Shadow>().effectColor = new Color(0f, 0f, 0f, 0.45f);
                string legend = glyph.Legend;
                if (legend.Length > 0)
                {
                    var text = Word(cap, legend, 0f, 0f, size, size, Mathf.RoundToInt(size * 0.39f), true,
                        CourtStyle.Ink, TextAnchor.MiddleCenter, 0f, false);
                    float width = Mathf.Max(size, text.preferredWidth + size * 0.4f);
                    cap.sizeDelta = new Vector2(width, size);
                    text.rectTransform.sizeDelta = cap.sizeDelta;
                }
                x += cap.sizeDelta.x + 6f;
            }
            return x;
        }

        float Glyphs(RectTransform row, GameAction action, PromptDevice device, float size, float x, List<RectTransform> parts)
        {
            // Keyboard prompts use the action's label and other devices its path. The cap is
            // centred vertically in an 80-high row, so a size-64 cap starts 8 down.
            string token = device == PromptDevice.Keyboard ?
                ControlBindings.Label(action, false) :
                ControlBindings.Path(action, true);
            return Caps(row, token, device, size, x, (80f - size) / 2f, parts);
        }

        List<(string token, string label)> Prompts(PromptDevice device)
        {
            // Control prompts for each step, as token and label pairs; the default arm covers the
            // column step.
            string Bound(GameAction action) => device != PromptDevice.Keyboard ?
                ControlBindings.Path(action, true) :
                ControlBindings.Label(action, false);

            var list = new List<(string token, string label)>();
            switch ((Act, Situation))
            {
                case (1, 0):
                    list.Add((Bound(GameAction.Surge), Strings.MarkPrompt));
                    break;
                case (1, 1):
                    list.Add((Bound(GameAction.Jump), Strings.BedPrompt));
                    break;
                case (1, 2):
                    list.Add((Bound(GameAction.Pull), Strings.CatchPrompt));
                    break;
                case (1, 3):
                    list.Add((Bound(GameAction.Surge), Strings.GlideSprintPrompt));
                    list.Add((Bound(ControlBindings.GlideAction(device != PromptDevice.Keyboard)), Strings.GlidePrompt));
                    break;
                case (2, 0):
                    list.Add((Bound(GameAction.LookUp), Strings.CastAimPrompt));
                    list.Add((Bound(GameAction.Pull), Strings.CastPullPrompt));
                    break;
                case (2, 1):
                    list.Add((Bound(GameAction.Pull), Strings.BrakePullPrompt));
                    list.Add((Bound(GameAction.Stop), Strings.BrakeStopPrompt));
                    break;
                case (2, 2):
                    list.Add((Bound(GameAction.Stop), Strings.SpringPrompt));
                    break;
                case (2, 3):
                    list.Add((Bound(GameAction.Strike), Strings.StrikePrompt));
                    break;
                case (3, 0):
                    list.Add((Bound(GameAction.Dash), Strings.DashPrompt));
                    break;
                case (3, 1):
                    list.Add((Bound(GameAction.Jump), Strings.JumpPrompt));
                    list.Add((Bound(GameAction.Surge), Strings.LiftSurgePrompt));
                    break;
                case (3, 3):
                    list.Add((Bound(GameAction.Pull), Strings.SkyPullPrompt));
                    list.Add((Bound(GameAction.Jump), Strings.JumpPrompt));
                    list.Add((Bound(GameAction.Surge), Strings.SkySurgePrompt));
                    list.Add((Bound(GameAction.Forward), Strings.SkyForwardPrompt));
                    break;
                default:
                    list.Add((Bound(GameAction.Jump), Strings.JumpPrompt));
                    list.Add((Bound(GameAction.Surge), Strings.ColumnSurgePrompt));
                    list.Add((Bound(GameAction.Pull), Strings.CatchWord));
                    break;
            }
            return list;
        }

        string Goal => (Act, Situation) switch
        {
            (1, 0) => Strings.MarkGoal,
            (1, 1) => Strings.BedGoal,
            (1, 2) => Strings.CatchGoal,
            (1, 3) => Strings.GlideGoal,
            (2, 0) => Strings.CastGoal,
            (2, 1) => Strings.BrakeGoal,
            (2, 2) => Strings.SpringGoal,
            (2, 3) => Strings.StrikeGoal,
            (3, 0) => Strings.DashGoal,
            (3, 1) => Strings.LiftGoal,
            (3, 3) => Strings.SkyShotGoal,
            _ => Strings.ColumnGoal,
        };

        static Sprite SoftShade()
        {
            // Builds, once, a 96 × 96 white texture whose alpha rises smoothly over 40 pixels from
            // every edge, with the two axes multiplied, so the middle is solid and the corners are
            // the faintest. Sliced with 40-pixel borders, it stretches to any plate size with the
            // same edge fade.
            if (softShade != null) return softShade;

            var texture = new Texture2D(96, 96, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
            var pixels = new Color32[96 * 96];
            for (int y = 0; y < 96; y++)
            {
                for (int x = 0; x < 96; x++)
                {
                    float u = Mathf.Clamp01(Mathf.Min(x, 95 - x) / 40f);
                    float v = Mathf.Clamp01(Mathf.Min(y, 95 - y) / 40f);
                    float alpha = Mathf.SmoothStep(0f, 1f, u) * Mathf.SmoothStep(0f, 1f, v);
                    pixels[y * 96 + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            softShade = Sprite.Create(texture, new UnityEngine.Rect(0f, 0f, 96f, 96f), new Vector2(0.5f, 0.5f),
                100f, 0u, SpriteMeshType.FullRect, new Vector4(40f, 40f, 40f, 40f));
            return softShade;
        }

        void Plate(RectTransform over, float width, float height, Vector2 offset, bool topLeft = false, float alpha = 0.62f)
        {
            // Draws a soft dark shade behind an element. It is inserted as a sibling at the
            // element's index, so it renders first. It is 150 wider and 130 taller than the given
            // size, with alpha capped at 0.4: 0.62 gives 0.31 and 0.88 gives 0.4.
            var plate = new GameObject(Strings.PlateName, typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)plate.transform;
            rect.SetParent(over.parent, false);
            rect.SetSiblingIndex(over.GetSiblingIndex());
            rect.anchorMin = over.anchorMin;
            rect.anchorMax = over.anchorMax;
            rect.pivot = topLeft ? new Vector2(0f, 1f) : over.pivot;
            rect.anchoredPosition = over.anchoredPosition + offset;
            rect.sizeDelta = new Vector2(width + 150f, height + 130f);
            // Top-left plates move 75 left and 65 up, half of the added padding.
            if (topLeft) rect.anchoredPosition += new Vector2(-75f, 65f);
            var image = plate.GetComponent<Image>();
            image.sprite = SoftShade();
            image.type = Image.Type.Sliced;
            image.color = new Color(0.02f, 0.07f, 0.1f, Mathf.Min(0.4f, alpha * 0.5f));
            image.pixelsPerUnitMultiplier = 0.5f;
            image.raycastTarget = false;
        }

        static RectTransform Rect(string name, Transform parent, float x, float y, float width, float height)
        {
            // Empty rect anchored at the parent's top left, with y measured downward.
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        Text Word(Transform parent, string value, float x, float y, float width, float height, int size, bool bold,
            Color color, TextAnchor anchor, float spacing = 0f, bool shadow = true)
        {
            // The text object is named after its own text. Shadowed text gets an outline and a
            // drop shadow.
            var rect = Rect(value, parent, x, y, width, height);
            var text = rect.gameObject.AddComponent<Text>();
            text.font = bold ? hudBold : hudFont;
            text.fontSize = size;
            text.text = spacing > 0f ? Spaced(value, spacing) : value;
            text.color = color;
            text.alignment = anchor;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            if (shadow)
            {
                var outline = rect.gameObject.AddComponent<Outline>();
                outline.effectColor = new Color(0.02f, 0.07f, 0.1f, 0.5f);
                outline.effectDistance = new Vector2(1.2f, -1.2f);
                var drop = rect.gameObject.AddComponent<Shadow>();
                drop.effectColor = new Color(0.02f, 0.07f, 0.1f, 0.75f);
                drop.effectDistance = new Vector2(1.5f, -2.5f);
            }
            return text;
        }

        /// <summary>
        /// Puts round(spacing) hair spaces between characters: "AB" at 2 becomes A, two hair
        /// spaces, B.
        /// </summary>
        static string Spaced(string s, float spacing) =>
            string.Join<char>(new string('\u200A', Mathf.RoundToInt(spacing)), s.ToCharArray());

        bool GlideStep => Act == 1 && Situation == 3;
        bool BrakeStep => Act == 2 && Situation == 1;
        bool SpringStep => Act == 2 && Situation == 2;
        bool LiftStep => Act == 3 && Situation == 1;

        /// <summary>
        /// The intro counts as up only in the Reveal phase.
        /// </summary>
        public bool IntroUp => introUp && phase == Phase.Reveal;

        public bool IntroReady =>
            introUp && introReadyAt >= 0f && Time.unscaledTime >= introReadyAt;

        /// <summary>
        /// Only takes effect once the card can be dismissed.
        /// </summary>
        public void ContinueIntro()
        {
            if (IntroReady) introContinue = true;
        }

        public (string eyebrow, string title, string sentence) Intro => (Act, Situation) switch
        {
            (1, 0) => (Strings.MarkEyebrow, Strings.MarkTitle, Strings.MarkSentence),
            (1, 1) => (Strings.BedEyebrow, Strings.BedTitle, Strings.BedSentence),
            (1, 2) => (Strings.CatchEyebrow, Strings.CatchTitle, Strings.CatchSentence),
            (1, 3) => (Strings.GlideEyebrow, Strings.GlideTitle, Strings.GlideSentence),
            (2, 0) => (Strings.CastEyebrow, Strings.CastTitle, Strings.CastSentence),
            (2, 1) => (Strings.BrakeEyebrow, Strings.BrakeTitle, Strings.BrakeSentence),
            (2, 2) => (Strings.SpringEyebrow, Strings.SpringTitle, Strings.SpringSentence),
            (2, 3) => (Strings.StrikeEyebrow, Strings.StrikeTitle, Strings.StrikeSentence),
            (3, 0) => (Strings.DashEyebrow, Strings.DashGoal, Strings.DashSentence),
            (3, 1) => (Strings.LiftEyebrow, Strings.LiftTitle, Strings.LiftSentence),
            (3, 2) => (Strings.ColumnEyebrow, Strings.ColumnTitle, Strings.ColumnSentence),
            (3, 3) => (Strings.SkyShotEyebrow, Strings.SkyShotTitle, Strings.SkyShotSentence),
            _ => ("", "", ""),
        };

        void GlideDemoShot(WizardMotor wizard)
        {
            // Follows the partner's glide demo with the intro camera, 3 behind it and 3 up. The
            // followed depth eases toward the partner at rate 3 per unscaled second, about 5
            // percent per frame at 60 fps.
            if (partner == null) return;
            float z = partner.motor.transform.position.z - Origin.z;
            shotZ = shotFrom.HasValue ? Mathf.Lerp(shotZ, z, 1f - Mathf.Exp(-3f * Time.unscaledDeltaTime)) : z;
            shotFrom = Local(new Vector3(-0.6f, 3f, shotZ - 3f));
            shotAt = Local(new Vector3(GlideDemoStart.x, 0.9f, shotZ + 0.8f));
            wizard.view.Reveal(shotFrom.Value, shotAt, 3600f, true);
        }

        /// <summary>
        /// Caption for each half of the partner's glide demo while the intro is up; empty
        /// otherwise.
        /// </summary>
        public string IntroCaption
        {
            get
            {
                if (!IntroUp || partner == null) return "";
                switch (partner.GlideDemoHalf)
                {
                    case 1: return Strings.GlideDemoFirstHalf;
                    case 2: return Strings.GlideDemoSecondHalf;
                    default: return "";
                }
            }
        }

        /// <summary>
        /// Steps listed here fall from full pace to assisted after two slips; the rest fall
        /// straight to guided. The pass banner text also depends on this list.
        /// </summary>
        public static bool UsesMiddlePass(int act, int situation) =>
            act == 1 && (situation == 1 || situation == 2) ||
            act == 2 && (situation == 0 || situation == 3) ||
            act == 3 && situation == 2;

        /// <summary>
        /// The ember starts on the launch tray in the sky shot and 0.45 above the column top
        /// otherwise.
        /// </summary>
        Vector3 LessonEmberStart =>
            Local(SkyShot ? PracticeYardLayout.LaunchEmber : PracticeYardLayout.ColumnTop + Vector3.up * 0.45f);

        void ConfigureLessonFixtures()
        {
            yard.glideLane.SetActive(GlideStep);
            yard.springMark.SetActive(SpringStep);
            yard.liftRing.SetActive(LiftStep);
            yard.launchTray.SetActive(SkyShot);
            if (GlideStep) yard.mark.SetActive(false);
        }

        bool SlidingBackward(WizardMotor wizard)
        {
            // Gliding faster than SlideSpeed, in a direction more than BackwardTurn away from the
            // horizontal casting direction.
            var flat = Vector3.ProjectOnPlane(wizard.Velocity, Vector3.up);
            return wizard.Gliding && flat.magnitude > SlideSpeed &&
                Vector3.Angle(Vector3.ProjectOnPlane(wizard.CastingDirection, Vector3.up), flat) > BackwardTurn;
        }

        bool FacingBack(WizardMotor wizard) =>
            Vector3.Angle(Vector3.ProjectOnPlane(wizard.CastingDirection, Vector3.up), Vector3.forward) > BackwardTurn;

        public bool SlidThisPass => slid;

        (Beat beat, bool freeze, float pace) GlideBeat(WizardMotor wizard, WizardInput input)
        {
            // Glide step beats: Run until z GlideAtZ, then HoldGlide freezes until gliding, then
            // SlideForward. After a slide and past GlideLetGoZ, LetGoGlide freezes while glide is
            // still held.
            float z = wizard.transform.position.z - Origin.z;
            if (slid && z >= GlideLetGoZ)
                return input.FreeAirRollHeld ? (Beat.LetGoGlide, true, 0.6f) : (Beat.None, false, 1f);
            if (z < GlideAtZ) return (Beat.Run, false, 1f);
            if (!wizard.Gliding) return (Beat.HoldGlide, true, 0.6f);
            return (Beat.SlideForward, false, 0.6f);
        }

        void UpdateGlideLesson(WizardMotor wizard, WizardInput input, Vector3 local, bool still)
        {
            float speed = Vector3.ProjectOnPlane(wizard.Velocity, Vector3.up).magnitude;
            // Only fast gliding adds time, and the sum is kept until OnPlay clears it; 0.2 seconds
            // of it marks the slide.
            coastedFor = wizard.Gliding && speed > SlideSpeed ? coastedFor + Time.deltaTime : coastedFor;
            if (coastedFor >= 0.2f) slid = true;
            // Lands once the wizard has slid, is past GlideGateZ, has released glide and is
            // standing still.
            if (slid && local.z >= GlideGateZ && !input.FreeAirRollHeld && still)
            {
                Practised();
                Fanfare(wizard.ForceAnchor, false);
                Land(Strings.GlideLanded);
            }
        }

        void UpdateBrakeLesson(WizardMotor wizard, Ember ember, bool own, Vector3 localEmber)
        {
            // The brake step lands after 0.6 seconds of holding the ember while braking at under 1
            // unit per second.
            brakeStillFor = own && ember.Braking && ember.Speed < 1f ? brakeStillFor + Time.deltaTime : 0f;
            if (brakeStillFor >= 0.6f)
            {
                if (Practised()) return;
                Land(Strings.BrakeLanded);
                return;
            }

            if (released && !own)
            {
                Miss(Strings.BrakeMissed);
                return;
            }

            if (!own && !released && Time.time - phaseAt > 2.5f && Settled(ember, localEmber))
                TossToPlayer();
        }

        bool UpdateLiftTiming(WizardMotor wizard, WizardInput input)
        {
            // Pacing for the lift step. Once per pass, as the air jump becomes due with vertical
            // speed at or below 0.6, both guided and assisted runs freeze until Jump is pressed.
            CueNow = TurnCue = false;
            if (Guidance == Pace.Full)
            {
                EndPace();
                return false;
            }

            if (AwaitingPress)
            {
                ShowBeat(Beat.AirJump, wizard);
                if (!input.JumpQueued && !wizard.JumpBuffered)
                {
                    SetPace(0f);
                    return true;
                }
                AwaitingPress = false;
                SetPace(0.6f);
                return false;
            }

            var beat = wizard.OnSolidGround ? Beat.Jump :
                wizard.FreestyleFlight ? Beat.Rise :
                wizard.Jumps > jumps ? Beat.AirJump :
                Beat.None;
            FlightBeat = beat.ToString();
            if (beat == Beat.AirJump && wizard.Velocity.y <= 0.6f && !stoppedThisPass.Contains(beat))
            {
                stoppedThisPass.Add(beat);
                AwaitingPress = true;
                Freezes++;
                ShowBeat(beat, wizard);
                SetPace(0f);
                return true;
            }

            if (beat == Beat.Rise) SetCue(GameAction.Surge, Strings.CueKeep, Strings.RiseNote);
            else if (beat == Beat.Jump) ShowBeat(beat, wizard);
            SetPace(beat == Beat.Jump ? 1f : 0.6f);
            return false;
        }

        void UpdateLiftLesson(WizardMotor wizard, Vector3 local)
        {
            var ring = Local(PracticeYardLayout.LiftRing);
            var feet = wizard.transform.position;
            // Through the ring means the feet crossed its height upward this frame within 2.2 of
            // its centre horizontally.
            bool throughRing = previousFeet.y < ring.y && feet.y >= ring.y &&
                Vector3.ProjectOnPlane(feet - ring, Vector3.up).magnitude < 2.2f;
            previousFeet = feet;

            // Lands only if the crossing happened in freestyle flight after an air jump.
            if (throughRing && wizard.FreestyleFlight && wizard.AirJumps > airJumps)
            {
                if (Practised()) return;
                Fanfare(ring, false);
                Land(Strings.LiftLanded);
                return;
            }

            // Back on the ground after an air jump, once the first second of play has passed,
            // means the lift fell short.
            if (wizard.OnSolidGround && wizard.AirJumps > airJumps && Time.time - phaseAt > 1f)
            {
                SoftRetry(Strings.LiftTooLow);
                return;
            }

            if (local.y < -0.6f) Miss(Strings.LiftFell);
        }

        /// <summary>
        /// Pending only in the cast step until learned. While pending, AllowsTutorialAction and
        /// GuideMovement lock everything except looking.
        /// </summary>
        public bool CameraHeightPending =>
            Active && Act == 2 && Situation == 0 && !cameraHeightLearned;

        public bool CameraHeightLearned => cameraHeightLearned;

        /// <summary>
        /// Keeps the ember held during play in act 2's first three steps and in flight steps. In
        /// the cast step it stops once the Release beat has frozen.
        /// </summary>
        public bool KeepTutorialHold =>
            Active && phase == Phase.Play && world.Ember.Held && world.Ember.Owner == world.Wizard &&
            (Act == 2 && Situation <= 2 || FlightStep) &&
            (Act != 2 || Situation != 0 || !stoppedThisPass.Contains(Beat.Release));

        void ResetRails()
        {
            cameraHeightLearned = cameraLookSeen = castOrbitStarted = guidedFlightLeant = false;
            castAngle = castSweep = 0f;
            cameraLookAtEntry = world.Wizard.view.CastingElevation;
        }

        bool UpdateCameraHeightLesson()
        {
            // Camera-height lesson before the cast step. It requires some vertical look input, a
            // change of at least 4 degrees from the elevation at entry, and an elevation within
            // 12..22 degrees. From 5 degrees, looking up to 15 passes, but stopping at 8 does not.
            // It returns true every frame it runs, so no lesson check runs alongside it, and it
            // tosses the ember once passed.
            if (!CameraHeightPending) return false;

            cameraLookSeen |= Mathf.Abs(world.Input.Look.y) > 0.001f;
            float elevation = world.Wizard.view.CastingElevation;
            SetPace(1f);
            FlightBeat = Strings.CameraBeat;
            SetCue(elevation > CameraAimHigh ? GameAction.LookDown : GameAction.LookUp,
                elevation > CameraAimHigh ? Strings.CueLookDown : Strings.CueLookUp, Strings.CameraNote);
            if (!cameraLookSeen || Mathf.Abs(elevation - cameraLookAtEntry) < 4f ||
                elevation < CameraAimLow || elevation > CameraAimHigh)
                return true;

            cameraHeightLearned = true;
            CueNow = false;
            TossToPlayer();
            return true;
        }

        public bool AllowsTutorialAction(GameAction action)
        {
            // Gate on each action during a run: nothing outside Play, Reset always, and only
            // looking while the camera lesson is pending. Otherwise each action is allowed only at
            // the beat or step that asks for it.
            if (!Active) return true;
            if (phase != Phase.Play) return false;
            if (action == GameAction.Reset) return true;
            if (CameraHeightPending) return action == GameAction.LookUp || action == GameAction.LookDown;

            bool own = world.Ember.Held && world.Ember.Owner == world.Wizard;
            switch (action)
            {
                case GameAction.Jump:
                    return FlightBeat == Strings.JumpBeat || FlightBeat == Strings.AirJumpBeat;
                case GameAction.Surge:
                    if (Act == 1 && (Situation == 0 || Situation == 1 || Situation == 3)) return true;
                    return FlightStep && (FlightBeat == Strings.RiseBeat || FlightBeat == Strings.ClimbBeat ||
                        FlightBeat == Strings.FlyAtHoopBeat);
                case GameAction.Pull:
                    if (Act == 2 && Situation == 3) return false;
                    if (own || FlightBeat == Strings.CatchWord || FlightBeat == Strings.ReleaseBeat) return true;
                    // In the catch step, Pull is also allowed while a freeze is waiting.
                    return Act == 1 && Situation == 2 && AwaitingPress;
                case GameAction.Stop:
                    return Act == 2 && (Situation == 1 || Situation == 2) && (own || FlightBeat == Strings.BrakeBeat);
                case GameAction.FreeAirRoll:
                case GameAction.Glide:
                    return GlideStep;
                case GameAction.Dash:
                    return Act == 3 && Situation == 0 && FlightBeat == Strings.DashBeat;
                case GameAction.Strike:
                    return Act == 2 && Situation == 3 && AwaitingPress;
                default:
                    return false;
            }
        }

        public Vector2 GuideMovement(Vector2 requested)
        {
            // Filters movement input. Forward only, with negative y dropped, in the lane steps and
            // in the sky flight toward the hoop; only rightward, while braking, to stretch in the
            // spring step; none in other steps or outside play.
            if (!Active) return requested;
            if (phase != Phase.Play || CameraHeightPending) return Vector2.zero;

            float forward = Mathf.Max(0f, requested.y);
            if (Act == 1 && (Situation == 0 || Situation == 1 || Situation == 3))
                return new Vector2(0f, forward);
            if (SpringStep && world.Ember.Braking &&
                (FlightBeat == Strings.StretchBeat || FlightBeat == Strings.ReleaseBrakeBeat))
                return new Vector2(Mathf.Max(0f, requested.x), 0f);
            if (SkyShot && FlightBeat == Strings.FlyAtHoopBeat)
                return new Vector2(0f, forward);
            return Vector2.zero;
        }

        void FixedUpdate()
        {
            // Each physics step during play keeps the wizard in a lane from the step's start
            // toward its goal, guides flight in flight steps, and soft-retries a fall below the
            // yard floor.
            if (!Active || phase != Phase.Play || world.Input.Paused || world.Trials.MenuOpen || Time.timeScale <= 0f)
                return;

            var wizard = world.Wizard;
            var start = Local(StartPoint());
            var end = start;
            if (Act == 1 && Situation == 0)
                end = Local(PracticeYardLayout.Mark);
            else if (Act == 1 && Situation == 1)
                end = Local(new Vector3(start.x - Origin.x, 0f, PracticeYardLayout.BedFar + 1.5f));
            else if (GlideStep)
                end = Local(new Vector3(GlideStart.x, 0f, 11f));
            else if (SpringStep)
                end = start + Vector3.right * (SpringStretch + 2f);
            else if (Act == 3 && Situation == 0)
                end = Local(PracticeYardLayout.DashMark);
            else if (SkyShot)
                end = SkyHoopCentre + Vector3.forward * 2f;
            wizard.ConstrainTutorialLane(start, end);

            if (FlightStep)
            {
                // Guidance toward the hoop's height turns on only once the player has pushed
                // forward past 0.25 at the FlyAtHoop beat; the flag stays set until ResetRails.
                if (SkyShot && FlightBeat == Strings.FlyAtHoopBeat)
                    guidedFlightLeant |= world.Input.TutorialRawMove.y > 0.25f;
                wizard.GuideTutorialFlight(SkyShot && guidedFlightLeant,
                    SkyHoopCentre.y - wizard.tuning.forceAnchorHeight);
            }

            if (wizard.transform.position.y < Origin.y - 0.5f)
                SoftRetry(Strings.FellOffYard);
        }

        internal bool GuideHeldCast(Ember ember)
        {
            // Drives the held ember in the cast step after the camera lesson, while Pull is held,
            // orbiting it around the anchor at radius 1.8 at 4.444 radians per second. Returns
            // true when it has set the ember's position and velocity.
            if (!Active || phase != Phase.Play || Act != 2 || Situation != 0 || !cameraHeightLearned ||
                !ember.Held || ember.Owner != world.Wizard || ember.input.Pull <= 0.025f)
                return false;

            var anchor = world.Wizard.ForceAnchor;
            if (!castOrbitStarted)
            {
                var offset = ember.Body.position - anchor;
                castAngle = Mathf.Atan2(offset.z, offset.x);
                castSweep = 0f;
                castOrbitStarted = true;
            }

            float turn = 4.4444447f * Time.fixedDeltaTime;
            castAngle += turn;
            castSweep += turn;
            var around = new Vector3(Mathf.Cos(castAngle), 0f, Mathf.Sin(castAngle));
            var position = anchor + around * 1.8f;
            var tangent = new Vector3(-around.z, 0f, around.x);
            float speed = 8f;
            // After 150 degrees, about 0.59 seconds, the speed becomes the first of 6, 6.25, ...
            // 24 whose preview throw would pass through the hoop, and stays 8 if none does.
            if (castSweep * Mathf.Rad2Deg >= SwingSweep)
            {
                for (float s = 6f; s <= 24f; s += 0.25f)
                {
                    if (WouldGoThrough(position,
                            Ember.ElevateRelease(tangent * s, world.Wizard.view.CastingElevation), out _))
                    {
                        speed = s;
                        break;
                    }
                }
            }

            ember.Body.position = position;
            ember.Body.linearVelocity = tangent * speed;
            // Mirrors the sweep into swingSweep, so SwingSwept also reports the guided swing.
            swingSweep = castSweep * Mathf.Rad2Deg;
            return true;
        }

        /// <summary>
        /// Full until EnterGuidance starts a lesson step at Guided.
        /// </summary>
        public Pace Guidance { get; private set; } = Pace.Full;
        public bool AwaitingPress { get; private set; }
        public bool CueNow { get; private set; }
        public bool TurnCue { get; private set; }
        public int Freezes { get; private set; }

        public (GameAction? action, string word, string note) Cue
        {
            // A turn cue outranks every other cue. FreeAirRoll is shown as the glide action for
            // the current device.
            get
            {
                if (TurnCue) return (null, Strings.CueTurnAround, "");
                if (!CueNow) return (null, "", "");
                return (cueAction == GameAction.FreeAirRoll ?
                        ControlBindings.GlideAction(world.Input.UsingGamepad) : cueAction,
                    cueWord, cueNote);
            }
        }

        void SetCue(GameAction? action, string word, string note = "")
        {
            CueNow = true;
            cueAction = action;
            cueWord = word;
            cueNote = note;
        }

        /// <summary>
        /// True for every lesson act, 1 to 3.
        /// </summary>
        bool TimedStep => Act >= 1 && Act <= 3;
        bool RollStep => Act == 1 && Situation == 2 || Act == 2 && Situation == 3;
        bool FlightStep => Act == 3 && Situation >= 1;
        bool SkyShot => Act == 3 && Situation == 3;

        void EnterGuidance()
        {
            // On the first Enter of a step, guidance starts at Guided and a pass is armed. Every
            // Enter clears any reroll, the beat state and pacing.
            int step = Act * 10 + Situation;
            if (guidanceFor != step)
            {
                fullMisses = 0;
                SetGuidance(TimedStep ? Pace.Guided : Pace.Full);
                guidanceFor = step;
                guidedThisStep = Guidance != Pace.Full;
                startPass = true;
                passReason = Strings.PassReasonStep;
            }
            rerollAt = -1f;
            ResetMoment();
            EndPace();
        }

        void NewDelivery()
        {
            // A new ball frees the catch and release beats to freeze again. This is skipped while
            // a freeze is waiting, so the waiting beat keeps its state.
            if (AwaitingPress) return;
            CueNow = TurnCue = momentDone = false;
            previousDistance = previousAim = float.MaxValue;
            stoppedThisPass.Remove(Beat.Catch);
            stoppedThisPass.Remove(Beat.Release);
            if (frozeOn == Beat.Catch || frozeOn == Beat.Release) frozeOn = Beat.None;
        }

        void ResetGuidance()
        {
            guidanceFor = -1;
            fullMisses = 0;
            Guidance = Pace.Full;
        }

        void ResetMoment()
        {
            // Clears all beat and freeze state for a fresh attempt.
            AwaitingPress = CueNow = TurnCue = momentDone = false;
            previousDistance = previousAim = float.MaxValue;
            frozeOn = Beat.None;
            rearmed = true;
            stoppedThisPass.Clear();
        }

        void SetGuidance(Pace pace)
        {
            // Changes pace and reports a pass. In a roll step already in play the pass is reported
            // at once, since no Enter follows; otherwise it is armed for the next Enter and
            // reported as up, down or a new step.
            if (pace == Guidance) return;
            bool faster = pace > Guidance;
            Guidance = pace;
            if (!TimedStep) return;

            if (RollStep && guidanceFor == Act * 10 + Situation && phase == Phase.Play)
            {
                TutorialAnalytics.PassStarted(PassNumber, faster ? Strings.PassReasonUp : Strings.PassReasonDown);
                return;
            }
            startPass = true;
            passReason = guidanceFor == Act * 10 + Situation ?
                (faster ? Strings.PassReasonUp : Strings.PassReasonDown) :
                Strings.PassReasonStep;
        }

        void SetPace(float scale)
        {
            // Moves time scale toward scale at 1.5 per unscaled second, so going from 1 to 0.25
            // takes 0.5 seconds. A zero target, or any target from a frozen scale, applies at
            // once. While paused or during a fanfare, time scale is left alone.
            if (world.Input.Paused || celebrating) return;
            paced = true;
            Time.timeScale = scale <= 0f || Time.timeScale <= 0f ?
                scale :
                Mathf.MoveTowards(Time.timeScale, scale, Time.unscaledDeltaTime * 1.5f);
        }

        void EndPace()
        {
            if (!paced) return;
            paced = false;
            AwaitingPress = false;
            // Restores normal time after pacing and drops any waiting freeze.
            if (!world.Input.Paused && !celebrating) Time.timeScale = 1f;
        }

        void Slipped()
        {
            // Slips lower the pace: assisted drops to guided at once, and at full pace the second
            // slip drops to assisted or guided, as UsesMiddlePass decides. Guided stays guided.
            if (!TimedStep) return;
            if (phase == Phase.Play) TutorialAnalytics.Miss(line, true);
            if (Guidance == Pace.Assisted)
            {
                SetGuidance(Pace.Guided);
                return;
            }
            if (Guidance == Pace.Full && ++fullMisses >= 2)
            {
                fullMisses = 0;
                SetGuidance(UsesMiddlePass(Act, Situation) ? Pace.Assisted : Pace.Guided);
                guidedThisStep = true;
            }
        }

        bool Practised() => false;

        /// <summary>
        /// Shown for 2.6 unscaled seconds after passBannerAt, and only in lesson acts.
        /// </summary>
        public bool PassBannerShown => Time.unscaledTime - passBannerAt < 2.6f && TimedStep;

        public string PassBannerEyebrow =>
            Guidance != Pace.Full || !UsesMiddlePass(Act, Situation) ?
                Strings.BannerEyebrowGuided : Strings.BannerEyebrowFull;

        public string PassBannerTitle =>
            Guidance != Pace.Full ? Strings.BannerTitleGuided : Strings.BannerTitleFull;

        public string PassBannerCaption =>
            !UsesMiddlePass(Act, Situation) ? Strings.BannerCaptionTwoPass :
            Guidance != Pace.Full ? Strings.BannerCaptionGuided :
            Strings.BannerCaptionFull;

        bool AwaitingReroll()
        {
            // While a reroll is pending, this takes over Update until its time comes, then
            // re-enters the step with the line cleared.
            if (rerollAt < 0f) return false;
            if (Time.unscaledTime < rerollAt) return true;
            rerollAt = -1f;
            Say("", false);
            Enter();
            return true;
        }

        bool UpdateTiming(WizardMotor wizard, Ember ember, WizardInput input, bool own)
        {
            // Routes timing by step type: lift, then flight, then the other non-roll steps, then
            // the roll steps below. Returns true when the frame is frozen.
            if (LiftStep) return UpdateLiftTiming(wizard, input);
            if (FlightStep) return UpdateFlightTiming(wizard, ember, input, own);
            if (TimedStep && !RollStep) return UpdateStepBeats(wizard, ember, input, own);

            // Roll steps are paced only while the rolled ball is free and guidance is not full.
            if (!TimedStep || Guidance == Pace.Full || own || !rolled || ember.Owner != null)
            {
                CueNow = TurnCue = false;
                EndPace();
                return false;
            }

            bool strike = Act == 2;
            // FlightBeat names the moment, so AllowsTutorialAction can open Pull at it.
            FlightBeat = !AwaitingPress && (strike || !momentDone) ? Strings.IncomingBeat :
                strike ? Strings.StrikeBeat : Strings.CatchWord;

            // Off the spot, the cue sends the player back and time runs normally.
            if (!AwaitingPress && AwayFromSpot(wizard))
            {
                TurnCue = false;
                SetCue(GameAction.Forward, Strings.CueBackToSpot, Strings.BackToSpotNote);
                EndPace();
                return false;
            }

            if (AwaitingPress)
            {
                // While frozen, a strike counts when its press sequence changes, and a catch when
                // Pull is pressed anew after any hold at the freeze.
                if (!strike && input.Pull <= 0.1f) pullHeldAtFreeze = false;
                bool pressed = strike ?
                    input.LocalStrikePressSequence != strikeAtFreeze :
                    input.Pull > 0.1f && !pullHeldAtFreeze;
                if (!pressed)
                {
                    if (!strike && pullHeldAtFreeze) LetGoFirst();
                    else SetCue(strike ? GameAction.Strike : GameAction.Pull, Strings.CueNowWord, "");
                    SetPace(0f);
                    return true;
                }
                AwaitingPress = false;
                momentDone = true;
                CueNow = false;
                if (!strike) ember.PressedWhileStill(wizard);
                SetPace(0.25f);
                return false;
            }

            float distance = Vector3.Distance(ember.Body.position, wizard.ForceAnchor);
            float reach = strike ? world.tuning.stakesStrikeReach : world.tuning.stakesAcquireRange;
            // The moment fires once per delivery.
            bool moment = !momentDone &&
                (strike ? StrikeMoment(wizard, ember) : CatchMoment(wizard, ember, distance, reach));
            previousDistance = distance;
            // Close to the ember, when facing matters and the ember is outside the body cone, a
            // turn-around cue shows.
            TurnCue = !strike && FacingMatters && !momentDone && distance < reach + 1.5f &&
                !ember.InBodyCone(wizard, world.tuning.stakesAcquireAngle);

            if (moment && Guidance == Pace.Guided)
            {
                SetCue(strike ? GameAction.Strike : GameAction.Pull, Strings.CueNowWord, "");
                FlightBeat = strike ? Strings.StrikeBeat : Strings.CatchWord;
                AwaitingPress = true;
                TurnCue = false;
                Freezes++;
                pullHeldAtFreeze = input.Pull > 0.1f;
                strikeAtFreeze = input.LocalStrikePressSequence;
                if (strike)
                {
                    var feet = wizard.transform.position;
                    wizard.view.Reveal(feet + new Vector3(4.2f, 2f, -1.6f),
                        Vector3.Lerp(wizard.ForceAnchor, ember.Body.position, 0.6f) + Vector3.forward * 0.8f,
                        0.8f, false);
                }
                SetPace(0f);
                return true;
            }

            // Assisted: the cue shows from the moment and while the ember stays in the zone, and
            // ends once the player acts.
            if (Guidance == Pace.Assisted)
            {
                bool inZone = strike ? ember.InStrikeZone(wizard) : ember.InAcquisition(wizard);
                if (!momentDone && (moment || CueNow && inZone))
                    SetCue(strike ? GameAction.Strike : GameAction.Pull, Strings.CueNowWord, "");
                else
                    CueNow = false;
                bool acted = strike ? ember.StrikeLive(wizard) : input.Pull > 0.1f;
                if (CueNow && acted)
                {
                    momentDone = true;
                    CueNow = false;
                }
            }

            // Pull held before the moment asks the player to let go, unless an assisted cue is
            // already showing.
            if (!strike && !momentDone && !moment && input.Pull > 0.1f &&
                (Guidance != Pace.Assisted || !CueNow))
                LetGoEarly();

            // Time slows as the ball nears: full speed beyond reach + 3.5, the lowest scale (0.25
            // guided, 0.55 assisted) within reach + 0.5. With reach 2 and the ball 4 away, that is
            // halfway, 0.625 when guided. After the moment, time eases back toward 1.
            float slowest = Guidance == Pace.Guided ? 0.25f : 0.55f;
            float pace = momentDone ?
                Mathf.MoveTowards(Time.timeScale, 1f, Time.unscaledDeltaTime * 1.2f) :
                Mathf.Lerp(slowest, 1f, Mathf.InverseLerp(reach + 0.5f, reach + 3.5f, distance));
            SetPace(pace);
            return false;
        }

        /// <summary>
        /// The catch moment: in the zone, no catch lock left, and either within CatchNowAt or the
        /// ember has started moving away, which is its closest approach.
        /// </summary>
        bool CatchMoment(WizardMotor wizard, Ember ember, float distance, float reach) =>
            ember.InAcquisition(wizard) && ember.CatchLockRemaining(wizard) <= 0f &&
            (distance <= CatchNowAt || distance > previousDistance + 0.002f);

        bool StrikeMoment(WizardMotor wizard, Ember ember)
        {
            // The strike moment: in the zone, ready and recovered, with the predicted shot's miss
            // distance under 1.8, or worse than the best so far by more than 0.01.
            if (!ember.InStrikeZone(wizard) || ember.StrikeReadyIn(wizard) > 0f ||
                ember.StrikeRecoveryRemaining(wizard) > 0f)
            {
                previousAim = float.MaxValue;
                return false;
            }
            float error = AimError(ember.Body.position, ember.PredictedStrikeVelocity(wizard));
            bool now = error < 1.8000001f || error > previousAim + 0.01f;
            previousAim = Mathf.Min(previousAim, error);
            return now;
        }

        float AimError(Vector3 from, Vector3 velocity)
        {
            // Drag-free ballistic estimate of how far the shot passes from the hoop centre, in x
            // and y, at the hoop's plane; 99 when the shot is not heading toward it. Example: 5 to
            // go at 10 per second takes 0.5 seconds and drops 0.5 × g × 0.25.
            var hoop = HoopCentre;
            if (velocity.z < 0.5f || from.z > hoop.z) return 99f;
            float gravity = world.tuning.emberGravity > 0f ? world.tuning.emberGravity : Mathf.Abs(Physics.gravity.y);
            float t = (hoop.z - from.z) / velocity.z;
            var at = from + velocity * t + Vector3.down * (0.5f * gravity * t * t);
            return Vector2.Distance(new Vector2(at.x, at.y), new Vector2(hoop.x, hoop.y));
        }

        /// <summary>
        /// Name of the current beat, read by AllowsTutorialAction and GuideMovement.
        /// </summary>
        public string FlightBeat { get; private set; } = "";

        bool UpdateFlightTiming(WizardMotor wizard, Ember ember, WizardInput input, bool own)
        {
            // Pacing for the column and sky steps. It picks a beat from flight state; a guided run
            // freezes on air jumps, catches and one release per pass, and otherwise the beat is
            // cued and time slowed.
            CueNow = TurnCue = false;
            if (Guidance == Pace.Full || rerollAt >= 0f)
            {
                EndPace();
                return false;
            }

            bool guided = Guidance == Pace.Guided;
            bool flying = wizard.FreestyleFlight;
            bool grounded = wizard.OnSolidGround;
            if (!grounded)
            {
                groundedSince = -1f;
                rearmed = false;
            }
            else if (groundedSince < 0f)
            {
                groundedSince = Time.time;
            }

            // Back on the ground for 0.25 seconds without a catch in flight, the jump counters are
            // re-snapshotted, so the jump can be cued again.
            if (grounded && !rearmed && !caughtInFlight && Time.time - groundedSince > 0.25f)
            {
                jumps = wizard.Jumps;
                airJumps = wizard.AirJumps;
                rearmed = true;
            }

            Beat beat;
            // In the sky shot the catch comes first, then SkyBeat leads up to the hoop.
            if (SkyShot)
                beat = own ? SkyBeat(wizard, ember, own) : Catches == 0 ? Beat.Catch : Beat.None;
            else if (caughtInFlight)
                beat = grounded ? Beat.None : Beat.Land;
            else if (grounded && wizard.Jumps == jumps)
                beat = Beat.Jump;
            else if (!flying && wizard.AirJumps == airJumps && wizard.Jumps > jumps)
                beat = Beat.AirJump;
            else if (!grounded && !own && ember.InAcquisition(wizard) && ember.CatchLockRemaining(wizard) <= 0f)
                beat = Beat.Catch;
            else
                beat = flying ? Beat.Climb : Beat.None;

            FlightBeat = beat.ToString();
            if (beat != frozeOn && !AwaitingPress) frozeOn = Beat.None;

            if (AwaitingPress)
            {
                if (frozeOn == Beat.Catch && input.Pull <= 0.1f) pullHeldAtFreeze = false;
                bool pressed = frozeOn == Beat.AirJump ? input.JumpQueued || wizard.JumpBuffered :
                    frozeOn == Beat.Release ? input.Pull < 0.025f :
                    input.Pull > 0.1f && !pullHeldAtFreeze;
                if (!pressed)
                {
                    ShowBeat(frozeOn, wizard);
                    if (frozeOn == Beat.Catch && pullHeldAtFreeze) LetGoFirst();
                    SetPace(0f);
                    return true;
                }
                AwaitingPress = false;
                if (frozeOn == Beat.Catch) ember.PressedWhileStill(wizard);
                SetPace(guided ? 0.45f : 0.6f);
                return false;
            }

            // The air jump waits until vertical speed falls to 0.6 or below.
            bool airJumpDue = beat == Beat.AirJump && wizard.Velocity.y <= 0.6f;
            bool freeze = (airJumpDue || beat == Beat.Catch ||
                           beat == Beat.Release && !stoppedThisPass.Contains(Beat.Release)) && frozeOn != beat;
            if (freeze && guided && beat == Beat.Release) stoppedThisPass.Add(beat);
            if (freeze && guided)
            {
                frozeOn = beat;
                AwaitingPress = true;
                Freezes++;
                pullHeldAtFreeze = input.Pull > 0.1f;
                // A catch freeze frames the wizard and ember from the side.
                if (beat == Beat.Catch)
                {
                    var ahead = PracticeYardLayout.SkyForward;
                    var side = Vector3.Cross(Vector3.up, ahead);
                    wizard.view.Reveal(
                        wizard.transform.position + side * 4f - ahead * 3.5f + Vector3.up * 2.3f,
                        Vector3.Lerp(wizard.ForceAnchor, ember.Body.position, 0.6f), 0.8f, false);
                }
                ShowBeat(beat, wizard);
                SetPace(0f);
                return true;
            }

            if (beat == Beat.AirJump && !airJumpDue)
            {
                SetPace(guided ? 0.5f : 0.6f);
                return false;
            }

            ShowBeat(beat, wizard);
            // Guided flight runs at full speed for Jump and idle beats and 0.45 otherwise;
            // assisted runs at 0.6 throughout.
            SetPace(!guided ? 0.6f : beat == Beat.Jump || beat == Beat.None ? 1f : 0.45f);
            return false;
        }

        Beat SkyBeat(WizardMotor wizard, Ember ember, bool own)
        {
            // Jump, then air jump, then rise until the anchor is within 1.6 below the sky hoop
            // centre, then fly at the hoop.
            if (!own) return Beat.None;
            if (wizard.OnSolidGround) return Beat.Jump;
            if (!wizard.FreestyleFlight && wizard.AirJumps == airJumps && wizard.Jumps > jumps) return Beat.AirJump;
            if (!wizard.FreestyleFlight) return Beat.None;
            if (wizard.ForceAnchor.y < SkyHoopCentre.y - 1.6f) return Beat.Rise;
            return Beat.FlyAtHoop;
        }

        void ShowBeat(Beat beat, WizardMotor wizard)
        {
            switch (beat)
            {
                case Beat.Jump:
                    SetCue(GameAction.Jump, Strings.CueJump, SkyShot ? Strings.SkyJumpNote : "");
                    return;
                case Beat.Rise:
                    SetCue(GameAction.Surge, Strings.CueKeep, SkyShot ? Strings.SkyRiseNote : Strings.RiseNote);
                    return;
                case Beat.AirJump:
                    SetCue(GameAction.Jump, Strings.CueNowWord, Strings.FlightAirJumpNote);
                    return;
                case Beat.Climb:
                    bool below = wizard.ForceAnchor.y < Local(PracticeYardLayout.ColumnTop).y;
                    SetCue(GameAction.Surge, Strings.CueKeep, below ? Strings.ClimbNote : Strings.ClimbHigherNote);
                    return;
                case Beat.Catch:
                    SetCue(GameAction.Pull, Strings.CueNowWord, Strings.FlightCatchNote);
                    return;
                case Beat.Land:
                    SetCue(GameAction.Surge, Strings.CueLetGo, Strings.LandNote);
                    return;
                case Beat.FlyAtHoop:
                    // While nearly upright, within 35 degrees, the cue asks to lean forward;
                    // otherwise it asks to level out.
                    if (Vector3.Angle(wizard.BodyRotation * Vector3.up, Vector3.up) < 35f)
                    {
                        SetCue(GameAction.Forward, Strings.CueLean, SkyShot ? Strings.SkyLeanNote : Strings.FlyNote);
                        return;
                    }
                    SetCue(GameAction.Surge, Strings.CueLevelOut, SkyShot ? Strings.SkyLevelNote : Strings.FlyNote);
                    return;
                case Beat.Release:
                    SetCue(GameAction.Pull, Strings.CueLetGo, Strings.ReleaseNowNote);
                    return;
            }
        }

        /// <summary>
        /// Label shown under slowed play in the lesson acts.
        /// </summary>
        public string PaceLabel => TimedStep ? Strings.SlowMotionLabel : "";
    }
}
