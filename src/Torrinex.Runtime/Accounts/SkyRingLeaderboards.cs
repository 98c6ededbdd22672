/*
 * Times Sky-Ring Trial laps from gate crossings and ranks them through the server. Crossed drives
 * the shared lap clock: a start crossing opens a Run whose server attempt is requested in the
 * background, and a finished lap stores a local best, submits the time against that attempt, then
 * opens the next Run. Tick, called each frame by the session component, cancels the clock or
 * unranks the lap when the room stops qualifying. All server calls go through Serialize, so they
 * run one at a time in call order. Generation and account-revision stamps let stale runs drop
 * their work.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// Sky-Ring leaderboard client. It times laps locally, opens a server attempt
    /// at each start and submits finished laps.
    /// </summary>
    public static class SkyRingLeaderboards
    {
        /// <summary>
        /// Per-lap state captured when a lap opens; the stamps below decide whether its server work
        /// still counts.
        /// </summary>
        private sealed class Run
        {
            public Courtyard world;
            /// <summary>
            /// Copy of the static counter at opening; Cancel and Open bump the counter, so an older
            /// run stops being Live unless it is already submitting.
            /// </summary>
            public int generation;
            /// <summary>
            /// Account revision at opening; once the account revision changes, this run's requests
            /// stop and its result messages are dropped.
            /// </summary>
            public int revision;
            /// <summary>
            /// Physics configuration captured at the start and compared at the finish, so a lap
            /// whose tuning changed midway is not submitted.
            /// </summary>
            public string physics;
            public string localKey;
            /// <summary>
            /// Starts as the eligibility result; Tick can only clear it.
            /// </summary>
            public bool valid;
            /// <summary>
            /// Set once the finish is being sent, which keeps the run Live even after the next lap
            /// bumps generation.
            /// </summary>
            public bool submitting;
            /// <summary>
            /// Start's attempt id, or null when the lap never got one; the finish request awaits
            /// it.
            /// </summary>
            public Task<string> token;
            public SkyCourseRequest course;
        }
        private static readonly SkyRingLapClock clock = new SkyRingLapClock();
        /// <summary>
        /// The lap being timed; null after a cancel until the next start crossing.
        /// </summary>
        private static Run run;
        /// <summary>
        /// Room whose crossings own the clock; a crossing from another room cancels this one first.
        /// </summary>
        private static Courtyard owner;
        private static int generation;
        /// <summary>
        /// Stopwatch seconds before which no start request is sent; each start request pushes it
        /// 0.6 s ahead.
        /// </summary>
        private static double nextStartAt;
        /// <summary>
        /// Account revision that lastResult belongs to; LastResult hides the message once the
        /// revision moves on.
        /// </summary>
        private static int resultRevision = -1;
        /// <summary>
        /// Tail of the chain that Serialize extends.
        /// </summary>
        private static Task requests = Task.CompletedTask;
        public static string Notice { get; private set; } = "Sky-Ring rankings rest.";
        private static string lastResult = string.Empty;

        private static float Now => NetworkSimulation.Now;
        public static float Elapsed => clock.Running ? Mathf.Max(0f, Now - clock.StartedAt) : 0f;
        public static bool Running => clock.Running;
        public static bool RankedLap => run != null && run.valid && run.revision == PlayFabAccount.Instance.Revision;
        /// <summary>
        /// Example: a FinishGate of 501 gives 500 / 250 = 2; any value up to 500 gives 1 because of
        /// the floor.
        /// </summary>
        public static int Lap => Mathf.Max(1, (clock.FinishGate - 1) / 250);
        public static string LastResult => resultRevision == PlayFabAccount.Instance.Revision ? lastResult : string.Empty;
        private static void Result(Run context, string message)
        {
            // Messages from a run opened under an older account revision are dropped.
            if (context.revision != PlayFabAccount.Instance.Revision) return;
            resultRevision = context.revision;
            lastResult = message;
        }
        private static Task<string> Post(string endpoint, string json) => RankedMatch.RequestJson(endpoint, json);
        private static SkyCourseRequest Course(Courtyard world)
        {
            TrialVersion version = TrialVersion.Of(world);
            return new SkyCourseRequest
            {
                scheme = version.scheme,
                configurationVersion = version.version,
                configurationHash = version.hash,
                recordSet = version.recordSet
            };
        }

        /// <summary>Whether a Trial session belongs on the server's Sky-Ring board.</summary>
        public static string Eligibility(Courtyard world)
        {
            if (world.Networked || world.SplitScreen) return "Multiplayer lap times are not server-ranked.";
            if (world.Trials.PracticeInfiniteEnergy) return "Practice Aether cannot enter a ranked lap.";
            if (!world.tuning.freestyle || Ruleset.SchemeOf(world.tuning) is not (ControlScheme.Stakes or ControlScheme.Freestyle)) return "Use Competitive or Casual settings.";
            if (!TrialLeaderboards.Standard(world)) return "Appliances and code edits cannot enter a ranked lap.";
            if (!PlayFabAccount.Instance.SignedIn) return "Link PlayFab in Settings to submit ranked laps.";
            return string.Empty;
        }

        /// <summary>
        /// Each call waits for the previous one to finish, ignoring its failure, so server requests
        /// run one at a time in call order; the caller still sees its own task's failure.
        /// </summary>
        private static Task<T> Serialize<T>(Func<Task<T>> action)
        {
            Task predecessor = requests;
            Task<T> task = Chained();
            requests = task;
            return task;
            async Task<T> Chained()
            {
                try { await predecessor; } catch (Exception) { }
                return await action();
            }
        }

        /// <summary>
        /// Seconds from the monotonic stopwatch, separate from simulation time, used only for start
        /// spacing.
        /// </summary>
        private static double Timestamp() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
        private static Task Delay(int milliseconds) => Task.Delay(milliseconds);
        /// <summary>
        /// A run stays Live while the account is unchanged and it is either already submitting or
        /// still the current, valid lap.
        /// </summary>
        private static bool Live(Run context) => context.revision == PlayFabAccount.Instance.Revision && (context.submitting || (context.generation == generation && context.valid));

        /// <summary>
        /// Waits out the spacing between starts, then asks the server to open an
        /// attempt; one busy reply is retried.
        /// </summary>
        private static async Task<string> Start(Run context)
        {
            try
            {
                // Two passes: the first may absorb one busy reply, and a second busy reply falls
                // through to the outer catch.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    // Sleeps until the spacing deadline and rechecks Live after each sleep, so a
                    // cancelled or unranked lap stops waiting; 0.25 s left gives a 250 ms delay.
                    while (Live(context))
                    {
                        int milliseconds = (int)Math.Ceiling(Math.Max(0d, nextStartAt - Timestamp()) * 1000d);
                        if (milliseconds == 0) break;
                        await Delay(milliseconds);
                    }
                    // A run that stopped being Live returns null without changing Notice.
                    if (!Live(context)) return null;
                    try
                    {
                        SkyAttemptReply attempt_ = JsonUtility.FromJson<SkyAttemptReply>(await Post(ServerEndpoints.SkyRingStart, JsonUtility.ToJson(context.course)));
                        string value = attempt_?.attempt;
                        // An empty attempt id counts as a failure and reaches the outer catch.
                        if (string.IsNullOrEmpty(value)) throw new System.IO.IOException("Sky-Ring accepted the course without an attempt.");
                        return value;
                    }
                    catch (RankedTransientFailure e) when (attempt == 0 && e.Code == RankedMatch.ServerBusy)
                    {
                    }
                    finally
                    {
                        // Runs after success and failure alike, so both the busy retry and the
                        // next lap's start wait 0.6 s.
                        nextStartAt = Timestamp() + 0.6;
                    }
                }
            }
            catch (Exception)
            {
                // Only the current lap's failure changes Notice; a superseded run fails quietly.
                if (context.generation == generation && context.revision == PlayFabAccount.Instance.Revision)
                    Notice = "Sky-Ring could not open a ranked start. This lap is unranked.";
            }
            return null;
        }

        /// <summary>
        /// Keyed by player and every course field, so each player and course configuration keeps
        /// its own best.
        /// </summary>
        private static string BestKey(SkyCourseRequest course) => ServerEndpoints.PlayerPrefsPrefix + PlayFabAccount.Instance.PlayerId + ":" + course.scheme + ":" + course.configurationVersion + ":" + course.configurationHash + ":" + course.recordSet;

        /// <summary>This device's best local lap, or zero when none is stored.</summary>
        public static float LocalBest(Courtyard world) => PlayerPrefs.GetFloat(BestKey(Course(world)), 0f);

        private static Run Open(Courtyard world)
        {
            string reason = Eligibility(world);
            // Opening always bumps generation, so any previous run that is not submitting abandons
            // its pending start.
            Run context = new Run
            {
                world = world,
                generation = ++generation,
                revision = PlayFabAccount.Instance.Revision,
                physics = GameConfiguration.Capture(world.tuning),
                course = Course(world),
                valid = reason.Length == 0
            };
            context.localKey = BestKey(context.course);
            Notice = context.valid
                ? "Sky-Ring start sealed. The server is verifying the lap."
                : reason;
            // Ineligible laps never contact the server; their token is an already-finished null.
            context.token = context.valid
                ? Serialize(() => Start(context))
                : Task.FromResult<string>(null);
            return context;
        }

        public static void Crossed(Courtyard world, int before, int after)
        {
            // Replays and multiplayer rooms never touch the clock.
            if (NetworkSimulation.Replaying || world == null || world.Networked || world.SplitScreen) return;
            // A crossing from a new room, or from gate 0, first cancels the old owner; with no
            // owner, Cancel(null) still resets the clock.
            if (owner != world || before == 0)
            {
                Cancel(owner);
                owner = world;
            }
            // A positive return is treated as a finished lap time.
            float lap = clock.Advance(after, Now);
            // A crossing from gate 0 that leaves the clock running begins a new timed lap.
            if (before == 0 && clock.Running)
            {
                run = Open(world);
            }
            else if (lap > 0f && run != null)
            {
                Run completed = run;
                // Everything is rechecked at the finish: the run must still be valid, the account
                // unchanged, the room eligible, and the physics the same as at the start.
                if (completed.valid && completed.revision == PlayFabAccount.Instance.Revision && Eligibility(world).Length == 0 && TrialLeaderboards.SamePhysics(completed.physics, GameConfiguration.Capture(world.tuning), world.tuning.progressionScaling))
                {
                    completed.submitting = true;
                    // Batch mode has no interactive player, so it keeps no local best.
                    if (!Application.isBatchMode)
                    {
                        // The local best is written before the server replies, so it keeps the lap
                        // even if submission fails; zero means nothing is stored.
                        float oldBest = PlayerPrefs.GetFloat(completed.localKey, 0f);
                        if (oldBest <= 0f || lap < oldBest) { PlayerPrefs.SetFloat(completed.localKey, lap); PlayerPrefs.Save(); }
                    }
                    // Queued behind the run's own start request, so the awaited token has already
                    // finished by the time this body runs.
                    Serialize(async () =>
                    {
                        try
                        {
                            string attempt = await completed.token;
                            if (completed.revision != PlayFabAccount.Instance.Revision)
                                return false;
                            // No attempt id means the start failed or was abandoned, so the lap
                            // stays local.
                            if (string.IsNullOrEmpty(attempt))
                            {
                                Result(completed, "Lap " + Format(lap) + " was not server-ranked.");
                                return false;
                            }
                            SkySavedReply reply = JsonUtility.FromJson<SkySavedReply>(await Post(ServerEndpoints.SkyRingFinish, JsonUtility.ToJson(new SkyFinishRequest { attempt = attempt, score = lap })));
                            // Anything other than an explicit saved=true is treated as a failure.
                            if (reply?.saved is not true) throw new System.IO.IOException("Sky-Ring did not confirm the lap.");
                            if (completed.revision == PlayFabAccount.Instance.Revision) Result(completed, "Lap " + Format(lap) + " reached the Sky-Ring board.");
                            return true;
                        }
                        catch (Exception e)
                        {
                            if (completed.revision == PlayFabAccount.Instance.Revision) Result(completed, "Lap " + Format(lap) + " was not submitted.");
                            UnityEngine.Debug.LogWarning("[SkyRingLeaderboards] Ranked finish failed: " + e.Message);
                            return false;
                        }
                    });
                }
                // The next lap opens at once, and its start request queues behind this finish;
                // Open overwrites Notice, so the lap time is prefixed afterward.
                run = Open(world);
                Notice = "Lap " + Format(lap) + ".  " + Notice;
            }
        }

        /// <summary>Cancels the stopwatch when the course is left and marks a running lap unranked once it stops qualifying.</summary>
        public static void Tick(Courtyard world)
        {
            // Only the owning room can cancel or unrank the lap.
            if (owner != world) return;
            // Leaving free play, entering an arena, or a SkyFlight Passed count of zero stops the
            // clock entirely.
            if (!world.Trials.FreePlay || world.Trials.Arena || world.LocalWizard.SkyFlight.Passed == 0) { Cancel(world); return; }
            if (run != null && (world.Menu.IsOpen || world.LocalInput.Paused || world.Trials.PracticeInfiniteEnergy ||
                world.Networked || world.SplitScreen || run.revision != PlayFabAccount.Instance.Revision))
            {
                // Clearing valid makes Start give up and makes the finish skip submission; nothing
                // sets it back for this run.
                run.valid = false;
                Notice = "This lap is unranked.";
            }
        }

        public static void Cancel(Courtyard world)
        {
            // A null room cancels unconditionally; otherwise only the owner's cancel counts.
            if (world != null && owner != world) return;
            // Bumping generation makes the discarded run's pending start stop, unless its finish
            // is already submitting.
            generation++;
            run = null;
            owner = null;
            clock.Reset();
            Notice = "Sky-Ring rankings rest.";
        }

        /// <summary>
        /// Example: 83.5 seconds formats as 01:23.500, and negative input shows 00:00.000.
        /// </summary>
        public static string Format(float seconds) => TimeSpan.FromSeconds(Mathf.Max(0f, seconds)).ToString(@"mm\:ss\.fff");

        /// <summary>
        /// Accepts rank 1 or more, a finite score above 0 and up to 1800, and a name of at most 64
        /// characters; a null name passes.
        /// </summary>
        internal static bool ValidStanding(TrialStanding standing) => standing != null && standing.rank >= 1 && float.IsFinite(standing.score) && standing.score > 0f && standing.score <= 1800f && (standing.name?.Length ?? 0) <= 64;
        public static async Task<TrialBoard> Board(Courtyard world)
        {
            string json = await Post(ServerEndpoints.SkyRingBoard, JsonUtility.ToJson(Course(world)));
            // The raw text must contain a names array before it is parsed.
            if (string.IsNullOrEmpty(json) || !json.Contains("\"names\":["))
                throw new System.IO.IOException("Sky-Ring returned an invalid board.");
            TrialBoard board = JsonUtility.FromJson<TrialBoard>(json);
            // An all-default you entry is treated as absent, since JsonUtility fills a missing
            // object with defaults rather than null.
            if (board?.you != null && board.you.rank == 0 && board.you.score == 0f && string.IsNullOrEmpty(board.you.name) && !board.you.you) board.you = null;
            // The board is rejected if top is missing, holds more than 100 entries, or any
            // standing fails ValidStanding.
            if (board?.top == null || board.top.Length > 100 ||
                board.top.Any(standing => !ValidStanding(standing)) || (board.you != null && !ValidStanding(board.you)))
                throw new System.IO.IOException("Sky-Ring returned an invalid board.");
            return board;
        }
    }

    /// <summary>Marks one play room as the producer of its physical Sky-Ring stopwatch.</summary>
    public sealed class SkyRingLeaderboardSession : MonoBehaviour
    {
        public Courtyard world;

        private void Update()
        {
            // Ticks every frame while the room has Trials; Tick ignores rooms that do not own the
            // clock.
            if (world?.Trials != null) SkyRingLeaderboards.Tick(world);
        }

        /// <summary>
        /// Cancel ignores this if another room owns the clock; with world unset it resets whatever
        /// lap is running.
        /// </summary>
        private void OnDestroy() => SkyRingLeaderboards.Cancel(world);
    }
}
