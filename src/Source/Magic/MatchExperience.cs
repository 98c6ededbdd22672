/*
 * Records one duel match from the local seat's view: per-seat stats and accolades, replay frames
 * sampled at a fixed rate, and a final result that is written to the replay archive and the career
 * profile. Begin resets every per-match field, builds a new recording and opens a streaming
 * writer. Tick and the event methods (Goal, Deflect, Steal, StakesEvent and others) then turn
 * hold, release, jump and touch changes into stats, but only while CanAward holds. Each LateUpdate
 * samples frames, streams the report, sends it to the online room and calls Complete once the
 * match has finished. Complete, CompleteByForfeit and Receive finish the report, apply rewards and
 * archive, and later changes to the result's confirmation trigger another save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Torrinex
{
    // Match scoring, replay capture and career write. Runs late (order 300) so a recorded frame
    // holds this tick's final state.
    [DefaultExecutionOrder(300)]
    public sealed class MatchExperience : MonoBehaviour
    {
        /// <summary>
        /// Source of seats, ember, trials and tuning. Awake and LoadCareerAsync fall back to a
        /// Courtyard on the same object only to pick the career file, while every other method uses
        /// this field directly.
        /// </summary>
        public Courtyard world;

        public MatchReplayData Recording { get; private set; }
        /// <summary>
        /// The report lives inside the recording, so it is null before Begin and after Begin drops
        /// the recording for watchers or disallowed seats. Receive replaces it by assigning
        /// Recording.report.
        /// </summary>
        public MatchReport Report => Recording?.report;
        public CareerStore Career { get; private set; }
        /// <summary>
        /// A cloud career is used only outside ephemeral runs and only when the shop settings use
        /// cloud inventory. CareerProfile and CareerNotice switch their source on the same test.
        /// </summary>
        public bool CloudCareer => !Ephemeral && PlayFabShopSettings.Current.UseCloudInventory;
        public CareerProfile CareerProfile => CloudCareer ? PlayFabCareer.Instance.Profile : Career.Profile;
        /// <summary>
        /// For a local career the notice falls back from the load error to the save error, and then
        /// to the "trial.ready" key.
        /// </summary>
        public string CareerNotice => CloudCareer ? PlayFabCareer.Instance.Notice : Career.Error ?? Career.SaveError ?? "trial.ready";
        public string SavedPath { get; private set; }
        public bool SavingReplay { get; private set; }
        public string SaveNotice { get; private set; } = "";
        public string WalletNotice { get; private set; }
        public bool RewardsSaved { get; private set; }
        /// <summary>
        /// The XP total read in FinishRewards just before this match's award is applied.
        /// </summary>
        public int PreviousXP { get; private set; }

        /// <summary>
        /// LateUpdate fills this queue with the local player's new moments, and its Tick hands them
        /// out one at a time, setting Latest and LatestAt.
        /// </summary>
        public readonly AccoladeStream Accolades = new AccoladeStream();
        public MatchMoment Latest { get; private set; }
        public float LatestAt { get; private set; }

        /// <summary>
        /// Offline, the local player is always seat 0.
        /// </summary>
        public int LocalSlot => world.Networked ? world.LocalSeat : 0;
        public int LocalTeam => Teams.TeamOf(LocalSlot);

        // The local seat first, then its teammates, then the opponents.
        public int[] SeatOrder()
        {
            // With no report yet, two seats are assumed. The local seat comes first, then the
            // same-team seats in index order, then the other seats in index order.
            int count = Report?.players?.Length ?? 2;
            int local = LocalSlot;
            var order = new List<int> { local };
            for (int seat = 0; seat < count; seat++)
                if (seat != local && Teams.SameTeam(seat, local)) order.Add(seat);
            for (int seat = 0; seat < count; seat++)
                if (!Teams.SameTeam(seat, local)) order.Add(seat);
            return order.ToArray();
        }

        /// <summary>
        /// Fixed capacity of every per-seat array below. Reports get between 2 and 6 rows, clamped
        /// to this value.
        /// </summary>
        private const int Seats = 6;

        /// <summary>
        /// Whether each seat held the ember at the end of the previous Tick. Comparing it with the
        /// current state finds catch and release edges.
        /// </summary>
        private bool[]    held              = new bool[Seats];
        /// <summary>
        /// Whether the seat was airborne at its last release. Goal uses it for the aerial flag.
        /// </summary>
        private bool[]    releaseAir        = new bool[Seats];
        /// <summary>
        /// Set on a seat's first release and cleared on a round reset. Goal and CreditGoal require
        /// it before using releasePosition.
        /// </summary>
        private bool[]    released          = new bool[Seats];
        /// <summary>
        /// Positions from the previous Tick, used for distance travelled.
        /// </summary>
        private Vector3[] positions         = new Vector3[Seats];
        private Vector3[] releasePosition   = new Vector3[Seats];
        /// <summary>
        /// Last seen EmberJumps count per seat. Tick awards only increases over it.
        /// </summary>
        private int[]     jumps             = new int[Seats];
        /// <summary>
        /// Report-duration time of the last counted touch and the last save. Both start at -10 so
        /// that the 0.3 s and 1.5 s debounces never block the first event.
        /// </summary>
        private float[]   lastTouch         = new float[Seats];
        private float[]   lastSave          = new float[Seats];
        /// <summary>
        /// Report-duration time at which a queued send is judged, or -1 when nothing is queued.
        /// </summary>
        private float[]   shotDue           = new float[Seats];
        /// <summary>
        /// Ember position at the moment each send was queued. JudgeSend uses it to detect clears.
        /// </summary>
        private Vector3[] sentFrom          = new Vector3[Seats];
        /// <summary>
        /// Per-seat shot state since the last touch: 0 none, 1 shot off target, 2 shot on target.
        /// CreditGoal tops up the shot counts from it.
        /// </summary>
        private int[]     shotOpen          = new int[Seats];
        /// <summary>
        /// 61-point arc buffer filled by StakesDefense.Forecast for JudgeSend.
        /// </summary>
        private Vector3[] forecast          = new Vector3[61];
        /// <summary>
        /// Up to the 32 newest touches as (seat, report duration). CreditGoal searches it for an
        /// assist.
        /// </summary>
        private List<(int slot, float at)> touchLog = new List<(int, float)>();
        /// <summary>
        /// Report seconds between a release or deflection and the judgement of its arc in
        /// JudgeSend.
        /// </summary>
        private const float ShotJudgeDelay  = 0.12f;
        /// <summary>
        /// Maximum report seconds between a teammate's touch and the goal for that touch to earn an
        /// assist.
        /// </summary>
        private const float AssistWindow    = 6f;
        /// <summary>
        /// Infinite until the first kickoff after Begin, so no golden touch counts before it.
        /// </summary>
        private float goldenEligibleAt = float.PositiveInfinity;
        /// <summary>
        /// Match.Elapsed at the current round's kickoff. CreditGoal measures the fastest goal from
        /// it.
        /// </summary>
        private float kickoffElapsed;
        private float sampleInterval = 1f / 120f;
        /// <summary>
        /// Ember velocity and position at the end of the previous Tick. CheckSave extrapolates from
        /// them because a catch has already changed the live values.
        /// </summary>
        private Vector3 previousVelocity;
        private Vector3 previousEmber;
        /// <summary>
        /// Last seen round-reset counter. A different live value means a new round started since
        /// the previous Tick.
        /// </summary>
        private uint previousRound;
        /// <summary>
        /// Seat of the most recent release, or -1 after a round reset. Without possession rules it
        /// decides whether the scorer threw the goal.
        /// </summary>
        private int lastReleaseSlot = -1;
        /// <summary>
        /// Report time of the next frame sample and of the next frame that stores visuals.
        /// </summary>
        private float nextFrame;
        private float nextVisualFrame;
        /// <summary>
        /// Unscaled time at which the next match report is sent to the room.
        /// </summary>
        private float networkAt;
        /// <summary>
        /// Index of the next report moment LateUpdate checks for accolades.
        /// </summary>
        private int shownMoment;
        /// <summary>
        /// Set once a save starts. A non-forced Archive does nothing while it is set.
        /// </summary>
        private bool archived;
        private bool quitRequested;
        private bool savingComplete;
        /// <summary>
        /// Set when the result or its confirmation changes after saving. LateUpdate clears archived
        /// and saves again once no save is running.
        /// </summary>
        private bool confirmationSavePending;
        /// <summary>
        /// A replica that forfeited locally sets this flag to wait for the host's completed forfeit
        /// report in Receive.
        /// </summary>
        private bool awaitingHostForfeitReport;
        private bool victoryArchivePending;
        private bool victoryRecordingClosed;
        /// <summary>
        /// Incremented by each Archive that passes its guards, and compared in its finally block.
        /// </summary>
        private int archiveRevision;
        private double victoryArchiveDeadline;
        private ReplayStreamWriter stream;
        /// <summary>
        /// Moment count and scores last written to the stream, so that an unchanged report isn't
        /// written again.
        /// </summary>
        private int writtenMoments = -1;
        private int writtenFirst;
        private int writtenSecond;
        /// <summary>
        /// Unscaled time before which no further report is written to the stream.
        /// </summary>
        private float reportAt;

        /// <summary>
        /// Buffer that Ember.TakeTouches fills each Tick. Only stakes mode reads its contents.
        /// </summary>
        private readonly List<EmberTouch> touches = new();
        private readonly Vector3[] saveForecast = new Vector3[61];
        private EmberTethers tethers;
        /// <summary>
        /// Cached recharge levels shared by frames while no level changes.
        /// </summary>
        private int[] replayPadLevels = Array.Empty<int>();

        /// <summary>
        /// Only the first call after Begin sets the time, because later calls see a finite value.
        /// Golden touches count from 3 seconds after it.
        /// </summary>
        internal void InitialKickoffGo(float simulationTime)
        {
            if (float.IsPositiveInfinity(goldenEligibleAt)) goldenEligibleAt = simulationTime + 3f;
        }

        /// <summary>
        /// Touches before eligibility, before Begin, or from seats outside the report are ignored.
        /// Here, touches is the report's per-seat count array, not the field.
        /// </summary>
        internal void RecordGoldenTouch(int slot, float simulationTime)
        {
            if (simulationTime >= goldenEligibleAt && Report?.goldenTouches is { } touches && slot >= 0 && slot < touches.Length)
                ++touches[slot];
        }

        /// <summary>
        /// A motor with no seat (negative SeatOf) is credited to seat 0.
        /// </summary>
        private int SlotOf(WizardMotor who) => Mathf.Max(0, world.SeatOf(who));

        public string PlayerName(int slot)
        {
            // Names recorded in the report take precedence, so a finished result keeps its
            // participants after invitations change or the lobby is left.
            if (Report?.names != null && slot >= 0 && slot < Report.names.Length && !string.IsNullOrEmpty(Report.names[slot])) return Report.names[slot];
            // Online names come from the room. Offline, seats 1 and up use bot names in bot mode,
            // seat 0 uses the local identity, and every other seat gets an empty name.
            string remote = world.Networked
                ? OnlineRoom.Instance.PlayerName(slot)
                : slot >= 1 && world.SecondPlayer == SecondPlayerMode.Bot ? world.Trials.LocalBotNameFor(slot)
                : slot == 0 ? PlayerIdentity.Current : "";
            // An empty name becomes the key plus the one-based seat, for example seat 2 gives
            // "profile.playerIndex3".
            return string.IsNullOrEmpty(remote) ? "profile.playerIndex" + (slot + 1).ToString() : remote;
        }

        // Each control scheme keeps an independent progression rather than sharing one XP and level pool.
        public static string CareerFile(ControlScheme scheme) => scheme switch
        {
            ControlScheme.Stakes    => "replays/career-stakes.json",
            ControlScheme.Impulse   => "replays/career-impulse.json",
            ControlScheme.Hearth    => "replays/career-hearth.json",
            ControlScheme.Intercept => "replays/career-intercept.json",
            _                       => "replays/career.json",
        };

        /// <summary>
        /// The lookup is cached only once it finds a component. While it returns null, every access
        /// tries again.
        /// </summary>
        private EmberTethers Tethers => tethers != null ? tethers
            : (tethers = world != null && world.Ember != null ? world.Ember.GetComponent<EmberTethers>() : null);

        /// <summary>
        /// A batch-mode run or one started with -TorrinexTests is ephemeral unless
        /// EnableTestPersistence is set. Ephemeral runs skip replay streaming, recent players,
        /// career awards and the local cosmetic look.
        /// </summary>
        private bool Ephemeral => !EnableTestPersistence
            && (Application.isBatchMode || Array.IndexOf(Environment.GetCommandLineArgs(), "-TorrinexTests") >= 0);

        // Lets a batch-mode or test run persist replays and career like a normal session.
        public bool EnableTestPersistence;
        private bool PersistReplay => !Ephemeral;

        /// <summary>
        /// Creates the local career for the scheme in force and hooks PrepareQuit so that quitting
        /// saves the recording first.
        /// </summary>
        private void Awake()
        {
            var source = world != null ? world : GetComponent<Courtyard>();
            var scheme = source != null && source.tuning != null ? Ruleset.SchemeOf(source.tuning) : ControlScheme.Classic;
            // Batch mode passes a null path even when EnableTestPersistence is set.
            Career = new CareerStore(Application.isBatchMode || Ephemeral ? null : Path.Combine(Application.persistentDataPath, CareerFile(scheme)));
            Application.wantsToQuit += PrepareQuit;
        }

        // Re-reads the local career of the scheme now in force, off the main thread, for the career page
        // (a cloud career is read by PlayFabCareer itself).
        public async Task LoadCareerAsync()
        {
            // Cloud, batch and ephemeral runs keep the current store.
            if (CloudCareer || Application.isBatchMode || Ephemeral) return;
            var source = world != null ? world : GetComponent<Courtyard>();
            var scheme = source != null && source.tuning != null ? Ruleset.SchemeOf(source.tuning) : ControlScheme.Classic;
            string path = Path.Combine(Application.persistentDataPath, CareerFile(scheme));
            // The store is built on a pool thread. Career points at the old store until the await
            // completes.
            Career = await Task.Run(() => new CareerStore(path));
        }

        /// <summary>
        /// Only the first quit request forces a save. The result of MatchArchive.WaitForSaves is
        /// returned to Application.wantsToQuit, where false cancels the quit.
        /// </summary>
        private bool PrepareQuit()
        {
            if (!quitRequested)
            {
                quitRequested = true;
                Archive(true);
            }
            return MatchArchive.WaitForSaves();
        }

        // Later joiners can still see live seats during the Holding countdown. Their client has no
        // replayable event history, so it must not write a false final score for those seats.
        internal static bool OnlineRecordingAllowed(RoomPhase phase, bool freePlay, int localSeat, int roomSeats)
            => phase == RoomPhase.Playing && !freePlay && localSeat >= 0 && localSeat < Mathf.Min(roomSeats, Seats);

        /// <summary>
        /// Starts a fresh recording. Every refusal path still force-saves the previous recording
        /// first, and drops it so that Tick and LateUpdate record nothing.
        /// </summary>
        public void Begin()
        {
            // When an account is required, the previous recording is left untouched and nothing is
            // reset.
            if (GameMenu.AccountRequired)
            {
                world.Menu?.RequireAccount();
                return;
            }
            if (OnlineRoom.Watching)
            {
                Archive(true);
                Recording = null;
                return;
            }
            if (world.Networked && !OnlineRecordingAllowed(OnlineRoom.Instance.Phase, OnlineRoom.Instance.FreePlay, LocalSlot, world.Seats))
            {
                Archive(true);
                Recording = null;
                return;
            }
            // The previous match is saved before its recording is replaced below.
            Archive(true);
            world.GetComponent<CourtGoals>()?.Begin();
            Recording = new MatchReplayData
            {
                goalRadius  = world.Trials.DuelGoalRadius,
                ceiling     = world.tuning.duelCeilingHeight,
                hoops       = (int)world.Trials.Hoops,
                pads        = world.Trials.Wells.Count > 0,
                padLayout   = 0,
                firstPalette  = world.Wizard.appearance.PaletteIndex,
                secondPalette = (world.Second ?? world.Wizard).appearance.PaletteIndex,
                field       = (int)world.Trials.Field,
            };
            // Every seat has its own result row.
            int seats = Mathf.Clamp(world.Seats, 2, Seats);
            Report.players = new MatchStats[seats];
            for (int seat = 0; seat < seats; seat++) Report.players[seat] = new MatchStats();
            Report.goldenTouches = new int[seats];
            // Cleared so that the next InitialKickoffGo sets a fresh eligibility time.
            goldenEligibleAt = float.PositiveInfinity;
            Report.names = new string[seats];
            // Names are captured now, so PlayerName keeps returning them after the lobby changes.
            for (int seat = 0; seat < seats; seat++) Report.names[seat] = PlayerName(seat);
            Recording.participants = new ReplayParticipant[seats];
            for (int seat = 0; seat < seats; seat++)
            {
                var wardrobe = world.Seat(seat)?.appearance;
                Recording.participants[seat] = new ReplayParticipant
                {
                    palette = wardrobe != null ? wardrobe.PaletteIndex : seat % 2,
                    look    = wardrobe?.Wardrobe?.EquippedIds?.ToArray() ?? Array.Empty<string>(),
                    skin    = wardrobe?.Wardrobe != null ? wardrobe.Wardrobe.Skin.ToString() : "",
                };
            }
            Report.ruleset = world.tuning.rulesetName;
            MatchModes.Describe(world, Report);
            Report.configurationVersion = world.ConfigurationVersion;
            Report.configurationHash = GameConfiguration.Hash(GameConfiguration.Capture(world.tuning, null));
            Recording.matchKind = world.Networked && !OnlineRoom.Instance.FreePlay ? 2 : 1; // Casual : Solo
            Recording.match = ReplayMatchInfo.Capture(world);
            Recording.recorderSlot = LocalSlot;
            Recording.protocol = 45;
            Recording.gameVersion = Application.version ?? "";
            string account = PlayFabAccount.Instance.SignedIn ? PlayFabAccount.Instance.PlayerId ?? "" : "";
            // Only the local account is known at this point. Remote accounts arrive through
            // RecordParticipant, for example from RefreshRemoteLook.
            Recording.participants[LocalSlot].account = account;
            if (LocalSlot == 0) Recording.firstAccount = account;
            else if (LocalSlot == 1) Recording.secondAccount = account;
            // Passing a null account mirrors seats 0 and 1 into the first/second fields without
            // touching their accounts.
            for (int seat = 0; seat < seats; seat++) RecordParticipant(seat, null, Recording.participants[seat].look, Recording.participants[seat].skin);
            // Ephemeral runs leave out the local cosmetic look.
            if (!Ephemeral && world.LocalWizard.appearance.GetComponent<OddmentEquipment>()?.enabled == true)
            {
                var look = PublicLook.Local();
                RecordParticipant(LocalSlot, account, look.items, look.skin);
            }
            RewardsSaved = confirmationSavePending = awaitingHostForfeitReport = SavingReplay = archived = false;
            SavedPath = null;
            SaveNotice = "";
            WalletNotice = null;
            Latest = null;
            Accolades.Clear();
            victoryRecordingClosed = victoryArchivePending = false;
            victoryArchiveDeadline = 0;
            nextFrame = nextVisualFrame = networkAt = 0f;
            sampleInterval = 1f / 120f; // every simulation tick
            shownMoment =  0;
            lastReleaseSlot = -1;
            for (int seat = 0; seat < Seats; seat++)
            {
                var motor = world.Seat(seat);
                held[seat] = released[seat] = releaseAir[seat] = false;
                jumps[seat] = motor != null ? motor.EmberJumps : 0;
                positions[seat] = motor != null ? motor.transform.position : Vector3.zero;
                // The -10 start lets the first touch and the first save of the match count
                // immediately.
                lastTouch[seat] = lastSave[seat] = -10f;
                shotDue[seat] = -1f; shotOpen[seat] = 0;
            }
            touchLog.Clear();
            kickoffElapsed = world.Trials.Match.Elapsed;
            previousRound = world.Trials.NetworkRoundReset;
            previousVelocity = Vector3.zero;
            previousEmber    = world.Ember.Body.position;
            RefreshRemoteLook();
            // An unfinished stream from an earlier recording is discarded before a new one is
            // opened.
            if (stream != null && !stream.Finished) stream.DiscardAsync();
            stream = null;
            // Starting from the current count means the first stream report is written only after
            // a new moment or a nonzero score.
            writtenMoments = Report.moments.Count;
            writtenFirst = writtenSecond = 0;
            reportAt = 0f;
            // Ranked tracking starts only on the non-replica side of an online match that is
            // playing and not in free play.
            if (world.Networked && !world.NetworkReplica && OnlineRoom.Playing && !OnlineRoom.Instance.FreePlay)
                RankedMatch.Begin(world, Report.id, Report);
            // If the stream can't open, stream stays null and Archive falls back to
            // MatchArchive.SaveAsync.
            if (PersistReplay) try { stream = ReplayStreamWriter.Open(Recording, null); }
                catch (Exception error) { Debug.LogWarning("Streaming replay rejected; the result will still autosave on finish. " + error.Message); }
        }

        // Seats 0 and 1 also mirror into the first/second fields of the recording.
        public void RecordParticipant(int seat, string account, string[] look, string skin)
        {
            // Participants can't be changed once the report is complete, or for seats outside the
            // recording.
            if (Recording?.participants == null || Recording.report.complete || seat < 0 || seat >= Recording.participants.Length) return;
            var participant = Recording.participants[seat];
            if (!string.IsNullOrEmpty(account))
            {
                participant.account = account;
                // Remote accounts seen in online matches are remembered as recent players under
                // the local player's id.
                if (!Ephemeral && world.Networked && seat != LocalSlot)
                    RecentPlayers.Remember(PlayFabAccount.Instance.PlayerId, account, PlayerName(seat));
            }
            // The look is copied, so later changes to the caller's array don't alter the
            // recording.
            if (look != null) participant.look = look.ToArray();
            if (skin != null) participant.skin = skin;
            if (seat == 0) { Recording.firstLook = participant.look; Recording.firstSkin = participant.skin; Recording.firstAccount = participant.account; }
            else if (seat == 1) { Recording.secondLook = participant.look; Recording.secondSkin = participant.skin; Recording.secondAccount = participant.account; }
        }

        public void RefreshRemoteLook()
        {
            // Offline recordings keep the looks captured in Begin.
            if (!world.Networked || Recording == null) return;
            var room = OnlineRoom.Instance;
            for (int seat = 0; seat < Recording.participants.Length; seat++)
            {
                // Only remote seats that the room marks as occupied by a player or a bot are
                // refreshed.
                if (seat != LocalSlot && ((room.OccupiedMask | room.BotMask) & Teams.Bit(seat)) != 0)
                {
                    var look = room.ParticipantLook(seat);
                    if (look != null) RecordParticipant(seat, room.ParticipantAccount(seat), look.items, look.skin);
                }
            }
        }

        // Recharge level per well as a percentage; the array is reused while nothing changes.
        private int[] CapturePadRecharge()
        {
            var wells = world.Trials.Wells;
            int Level(int i) => wells[i] != null ? Mathf.Clamp(Mathf.RoundToInt(wells[i].Recharge * 100f), 0, 100) : 0;
            // Limited to 32 wells, like the bit mask in PadsSpent.
            int count = Mathf.Min(32, wells.Count);
            bool changed = replayPadLevels.Length != count;
            for (int i = 0; !changed && i < count; i++) changed = replayPadLevels[i] != Level(i);
            if (changed)
            {
                replayPadLevels = new int[count];
                for (int i = 0; i < count; i++) replayPadLevels[i] = Level(i);
            }
            return replayPadLevels;
        }

        public void Tick(float dt, bool active)
        {
            // Replicas and simulation replays never accumulate stats here. LateUpdate advances a
            // replica's duration instead.
            if (Recording == null || Report.complete || world.NetworkReplica || NetworkSimulation.Replaying) return;
            Report.duration += dt;
            // Inactive ticks still count duration, keep positions current so that distance doesn't
            // jump on resume, and drain ember touches.
            if (!active) { SyncPositions(); world.Ember.TakeTouches(touches); return; }
            // A round reset clears hold, release and send state. previousRound is updated only
            // after the seat loop, so this tick's teleport step is left out of distance.
            if (previousRound != world.Trials.NetworkRoundReset)
            {
                for (int seat = 0; seat < Seats; seat++) held[seat] = releaseAir[seat] = released[seat] = false;
                for (int seat = 0; seat < Seats; seat++) { shotDue[seat] = -1f; shotOpen[seat] = 0; }
                lastReleaseSlot = -1;
                touchLog.Clear();
                kickoffElapsed = world.Trials.Match.Elapsed;
            }

            for (int seat = 0; seat < Report.players.Length && seat < Seats; seat++)
            {
                var wizard = world.Seat(seat);
                if (wizard == null || wizard.Parked) continue;
                var stats = Report.players[seat];
                // Seat 0 reads the ember's own hold state, and other seats read their caster's.
                bool heldNow = seat == 0 ? world.Ember.Held : world.Ember.CasterOf(wizard)?.Held ?? false;


                if (!wizard.OnSolidGround && !wizard.OnEmber) stats.airSeconds += dt;
                float speed = wizard.Velocity.magnitude;
                // Non-finite speeds and speeds of 200 or more are ignored for top speed.
                if (float.IsFinite(speed) && speed < 200f) stats.topSpeed = Mathf.Max(stats.topSpeed, speed);

                // Judge a queued send once its short delay has passed.
                if (shotDue[seat] >= 0f && Report.duration >= shotDue[seat]) JudgeSend(seat);

                if (heldNow)
                {
                    stats.pullSeconds += dt;
                }
                // Distance skips the round-reset teleport and implausibly long steps.
                float step = Vector3.Distance(positions[seat], wizard.transform.position);
                if (previousRound == world.Trials.NetworkRoundReset
                    && step < Mathf.Max(5f, wizard.Velocity.magnitude * dt * 2f)) stats.distance += step;

                // A catch edge counts as a catch and a touch. Outside stakes it may also be a
                // save, while stakes saves come from CheckStakesSaves.
                if (heldNow && !held[seat])
                {
                    stats.catches++;
                    NoteTouch(seat);
                    Touch(seat);
                    if (!world.tuning.stakes) CheckSave(seat);
                }
                // A release edge stores what Goal later needs (air state, position, seat) and
                // queues the send for judging.
                if (held[seat] && !heldNow)
                {
                    lastReleaseSlot = seat;
                    released[seat] = true;
                    releaseAir[seat] = !wizard.OnSolidGround && !wizard.OnEmber;
                    releasePosition[seat] = wizard.transform.position;
                    ++stats.releases;
                    // Divide this sum by releases to get the mean ember distance at release.
                    stats.releaseRadiusSum += Vector3.Distance(wizard.ForceAnchor, world.Ember.Body.position);
                    QueueSend(seat);
                }
                // Drops in the count, for example after a reset, give 0. A rise from 2 to 5 adds 3
                // jumps and 60 points.
                int jumpDelta = Mathf.Max(0, wizard.EmberJumps - jumps[seat]);
                if (jumpDelta > 0)
                {
                    stats.emberJumps += jumpDelta;
                    Award(seat, "ember_jump", "Ember Jump", 20 * jumpDelta);
                    NoteTouch(seat);
                    Touch(seat);
                }
                jumps[seat] = wizard.EmberJumps;
                held[seat] = heldNow;
                positions[seat] = wizard.transform.position;
            }

            // Stored after the loop, so CheckSave during the next Tick compares against this
            // tick's ember.
            previousRound    = world.Trials.NetworkRoundReset;
            previousVelocity = world.Ember.Body.linearVelocity;
            previousEmber    = world.Ember.Body.position;
            // Stakes saves are judged from the ember touches by prediction; otherwise the touches
            // are only drained.
            if (world.tuning.stakes) CheckStakesSaves();
            else world.Ember.TakeTouches(touches);
        }

        /// <summary>
        /// Each touch whose seat had no save in the last 1.5 report seconds is tested against the
        /// goal at DuelGoal(1 - team).
        /// </summary>
        private void CheckStakesSaves()
        {
            var ember = world.Ember;
            ember.TakeTouches(touches);
            foreach (var touch in touches)
            {
                int slot = world.SeatOf(touch.who);
                if (slot < 0 || slot >= Report.players.Length || Report.duration - lastSave[slot] < 1.5f) continue;
                int team = Teams.TeamOf(slot);
                // Save if the touched arc threatened the goal the toucher's team protects.
                var threatened = world.Trials.DuelGoal(1 - team);
                var ownGoal = world.Trials.DuelGoal(team);
                var goal = new SaveRule.Goal
                {
                    centre = threatened,
                    outwards = Vector3.ProjectOnPlane(ownGoal - threatened, Vector3.up).normalized,
                    radius = world.Trials.DuelGoalRadius,
                    floor = world.Trials.DuelInterior.min.y + 0.35f,
                };
                // own is true when the ember's owner is on the toucher's team and protect when the
                // owner is on the other team. Both are false when nobody owns it.
                bool own = ember.Owner != null && world.TeamOf(ember.Owner) == team;
                bool protect = ember.Owner != null && !own;
                if (!SaveRule.IsSave(touch, own, protect, ember.Body.position, ember.Body.linearVelocity,
                                     goal, world.tuning, saveForecast)) continue;
                lastSave[slot] = Report.duration;
                // Record how far along the forecast the threat was; -1 when none is found.
                StakesDefense.Forecast(touch.position, touch.velocity, world.tuning, goal.floor, saveForecast);
                // The threat test uses the goal radius minus 0.25. A found index is scaled by
                // 0.05, so index 20 is recorded as 1.0.
                int line = StakesDefense.Threat(saveForecast, goal.centre, goal.outwards, goal.radius + 0.25f - 0.5f);
                Report.Save(slot, line >= 0 ? line * 0.05f : -1f);
                world.GetComponent<CourtGoals>()?.Saved(slot);
            }
        }

        /// <summary>
        /// Used on inactive ticks to keep positions and the round counter current without recording
        /// stats.
        /// </summary>
        private void SyncPositions()
        {
            for (int seat = 0; seat < Seats; seat++)
                if (world.Seat(seat) is { } wizard) positions[seat] = wizard.transform.position;
            previousRound = world.Trials.NetworkRoundReset;
        }

        /// <summary>
        /// Awards need a running, unfinished duel with an incomplete report on the non-replica
        /// side, outside simulation replays.
        /// </summary>
        private bool CanAward => Report != null && !Report.complete && world.Trials.Duel
            && !world.Trials.Match.Finished && !world.NetworkReplica && !NetworkSimulation.Replaying;

        /// <summary>
        /// Every call counts toward golden touches, but the touch stat is debounced to one per 0.3
        /// report seconds. Only the first 20 counted touches award First Relay.
        /// </summary>
        private void Touch(int slot)
        {
            RecordGoldenTouch(slot, NetworkSimulation.Now);
            if (Report.duration - lastTouch[slot] < 0.3f) return;
            lastTouch[slot] = Report.duration;
            Report.players[slot].touches++;
            if (Report.players[slot].touches <= 20)
                Award(slot, "first_relay", "First Relay", 5);
        }

        /// <summary>
        /// Extrapolates the previous tick's ember motion to the z plane of DuelGoal(1 - team).
        /// Example: ember z 10, goal z 16 and velocity z 6 give an intercept of 1.0. That passes if
        /// the speed is at least 5 and the x/y crossing lies within the goal radius minus 0.35.
        /// </summary>
        private void CheckSave(int slot)
        {
            if (Report.duration - lastSave[slot] < 1.5f) return;
            var goal = world.Trials.DuelGoal(1 - Teams.TeamOf(slot));
            // With z velocity of 0.1 or less the intercept is -1, and the check below rejects it.
            // It also rejects motion away from the goal and crossings more than 1.2 away.
            float intercept = Mathf.Abs(previousVelocity.z) > 0.1f
                ? (goal.z - previousEmber.z) / previousVelocity.z : -1;
            Vector3 cross = previousEmber + previousVelocity * intercept;
            if (intercept <= 0 || intercept > 1.2f || previousVelocity.magnitude < 5 ||
                Vector2.Distance(new Vector2(cross.x, cross.y), new Vector2(goal.x, goal.y)) >
                world.Trials.DuelGoalRadius - 0.35f) return;

            lastSave[slot] = Report.duration;
            Report.Save(slot, intercept);
            world.GetComponent<CourtGoals>()?.Saved(slot);
        }

        private void Award(int slot, string kind, string title, int points) => Report.Award(slot, kind, title, points);

        // Any touch voids every open shot attempt and is logged so a later goal can credit an assist.
        private void NoteTouch(int slot)
        {
            if (!CanAward || slot < 0 || slot >= Seats) return;
            for (int s = 0; s < Seats; s++) shotOpen[s] = 0;
            touchLog.Add((slot, Report.duration));
            if (touchLog.Count > 32) touchLog.RemoveAt(0);
        }

        /// <summary>
        /// A newer send replaces a seat's pending one.
        /// </summary>
        private void QueueSend(int slot)
        {
            if (!CanAward || slot < 0 || slot >= Seats) return;
            shotDue[slot] = Report.duration + ShotJudgeDelay;
            sentFrom[slot] = world.Ember.Body.position;
        }

        /// <summary>
        /// The pending state is cleared first, so each send is judged at most once even when the
        /// ember is already held again.
        /// </summary>
        private void JudgeSend(int slot)
        {
            shotDue[slot] = -1f;
            if (!CanAward || world.Ember.Held || world.Ember.Body == null) return;
            int team = Teams.TeamOf(slot);
            var ownGoal = world.Trials.DuelGoal(team);
            var rivalGoal = world.Trials.DuelGoal(1 - team);
            // Horizontal unit axis from DuelGoal(team) toward DuelGoal(1 - team). Goals under 1
            // unit apart give no axis and no judgement.
            var toward = Vector3.ProjectOnPlane(rivalGoal - ownGoal, Vector3.up);
            float dist = toward.magnitude;
            if (dist < 1f) return;
            toward /= dist;
            float floor = world.Trials.DuelInterior.min.y + 0.35f;
            float radius = world.Trials.DuelGoalRadius;
            var velocity = world.Ember.Body.linearVelocity;
            StakesDefense.Forecast(world.Ember.Body.position, velocity, world.tuning, floor, forecast);
            // Where the arc first crosses the goal plane.
            float crossing = -1f;
            // Finds the first segment whose signed distance along the axis goes from positive to
            // zero or less. The crossing point is interpolated from it. Example: 0.3 and -0.1 give
            // a fraction of 0.75.
            for (int i = 1; i < forecast.Length; i++)
            {
                float before = Vector3.Dot(forecast[i - 1] - ownGoal, toward);
                float after = Vector3.Dot(forecast[i] - ownGoal, toward);
                if (before <= 0f || after > 0f) continue;
                var crosspoint = Vector3.Lerp(forecast[i - 1], forecast[i], before / (before - after));
                // The crossing is the offset from the goal centre across the plane, height
                // included.
                crossing = Vector3.ProjectOnPlane(crosspoint - ownGoal, toward).magnitude;
                break;
            }
            var stats = Report.players[slot];
            // Near the mouth counts as a shot; inside it (plus a small margin) as on target.
            if (crossing >= 0f && crossing <= radius * 2f + 2f)
            {
                stats.shots++;
                shotOpen[slot] = 1;
                if (crossing <= radius + 0.5f) { stats.shotsOnTarget++; shotOpen[slot] = 2; }
            }
            // A send from near the rival goal that moves fast the other way is a clear.
            else if (Vector3.Dot(sentFrom[slot] - rivalGoal, -toward) < dist / 3f
                     && Vector3.Dot(velocity, -toward) >= 6f)
                stats.clears++;
        }

        private void CreditGoal(int slot, bool ownCast)
        {
            // A goal with no judged shot counts as both a shot and on target, and an off-target
            // shot is upgraded. Every open shot and pending send is then cleared, so the goal is
            // not also judged as a send.
            var stats = Report.players[slot];
            if (shotOpen[slot] == 0) { stats.shots++; stats.shotsOnTarget++; }
            else if (shotOpen[slot] == 1) stats.shotsOnTarget++;
            for (int s = 0; s < Seats; s++) { shotOpen[s] = 0; shotDue[s] = -1f; }
            // Timed from the round's kickoff.
            float goal = world.Trials.Match.Elapsed - kickoffElapsed;
            // A fastest goal of 0 means none yet. Non-positive times are ignored.
            if (goal > 0f && (stats.fastestGoal <= 0f || goal < stats.fastestGoal)) stats.fastestGoal = goal;
            // Measured from the release point to DuelGoal of the scorer's team, and only when the
            // scorer threw the goal.
            if (ownCast && released[slot])
                stats.longestGoal = Mathf.Max(stats.longestGoal, Vector3.Distance(
                    releasePosition[slot], world.Trials.DuelGoal(Teams.TeamOf(slot))));
            // The newest touch by someone else before the scorer's own touches earns an assist if it
            // was a recent teammate's.
            bool ownScored = false;
            // Walks the log from the newest entry and skips the scorer's own touches. The first
            // touch by anyone else decides: it earns an assist only if the scorer touched
            // afterwards and it is a teammate's within 6 seconds. Example: [mate, scorer, scorer]
            // credits the mate, while [scorer, mate] credits nobody. The log is cleared either
            // way.
            for (int i = touchLog.Count - 1; i >= 0; --i)
            {
                var (toucher, at) = touchLog[i];
                if (toucher == slot) { ownScored = true; continue; }
                if (ownScored && Teams.SameTeam(toucher, slot)
                    && Report.duration - at <= AssistWindow) Report.Assist(toucher);
                break;
            }
            touchLog.Clear();
        }

        public bool LastGoalAerial { get; private set; }

        /// <summary>
        /// A non-actual goal awards "own_goal" for 100 points to the given seat. LastGoalAerial
        /// stays false whenever awards are off.
        /// </summary>
        public void Goal(int slot, bool actualGoal)
        {
            LastGoalAerial = false;
            if (!CanAward) return;
            if (actualGoal)
            {
                // With possession rules the last thrower must be the scorer; otherwise the last release.
                var lastThrower = world.Ember.LastThrower;
                // Under possession rules the scorer's motor must be the ember's last thrower.
                // Otherwise the scorer must be the most recent releaser.
                bool scorerReleased = world.Ember.PossessionRules
                    ? lastThrower == world.Seat(slot)
                    : lastReleaseSlot == slot;
                LastGoalAerial = scorerReleased && released[slot] && releaseAir[slot];
                // The aerial flag needs an airborne release. The long flag needs the release to be
                // at least 24 units in z from the goal, for example z 4 against a goal at z 30.
                Report.Goal(slot, scorerReleased && released[slot] && releaseAir[slot],
                            scorerReleased && released[slot]
                            && Mathf.Abs(releasePosition[slot].z - world.Trials.DuelGoal(Teams.TeamOf(slot)).z) >= 24f);
                CreditGoal(slot, scorerReleased);
            }
            else Award(slot, "own_goal", "Own Goal", 100);
        }

        /// <summary>
        /// A deflection is a touch and also queues a send, so its new arc can count as a shot or a
        /// clear.
        /// </summary>
        public void Deflect(WizardMotor who)
        {
            if (!CanAward) return;
            int slot = SlotOf(who);
            Report.players[slot].deflections++;
            Award(slot, "deflection", "Deflection", 15);
            NoteTouch(slot);
            QueueSend(slot);
            Touch(slot);
            if (!world.tuning.stakes) CheckSave(slot);
        }

        public void Steal(WizardMotor who)
        {
            if (CanAward) { Report.players[SlotOf(who)].steals++; Award(SlotOf(who), "steal", "Spellsteal", 25); NoteTouch(SlotOf(who)); Touch(SlotOf(who)); }
        }

        public void Knockdown(WizardMotor who)
        {
            // Unlike Deflect and Steal, these return quietly for a null motor.
            if (!CanAward || who == null) return;
            int slot = SlotOf(who);
            Report.players[slot].knockdowns++;
            Award(slot, "knockdown", "Knockdown", 25);
        }

        public void HeatDrop(WizardMotor who)
        {
            if (!CanAward || who == null) return;
            Report.players[SlotOf(who)].heatDrops++;
        }

        /// <summary>
        /// Unknown kinds change nothing. Only strike-hit and strike-break count as touches and
        /// queue sends, and a break also counts as a hit.
        /// </summary>
        public void StakesEvent(WizardMotor who, string kind, string reason = null)
        {
            if (!CanAward || who == null) return;
            var stats = Report.players[SlotOf(who)];
            switch (kind)
            {
                case "strike":  stats.strikes++; break;
                case "dash":    stats.dashes++; break;
                case "snap":    stats.holdSnaps++; break;
                case "returned":stats.carriedGoals++; break;
                case "whiff":   stats.whiffs++;

                    // The recorded reason breaks the miss down.
                    if (reason != null && reason.StartsWith("too far")) stats.whiffWrongSide++;
                    else if (reason != null && reason.StartsWith("too fast")) stats.whiffTooFast++;
                    else if (reason == Ruleset.WhyProtected) stats.whiffProtected++; break;
                case "strike-hit": stats.strikeHits++; NoteTouch(SlotOf(who)); QueueSend(SlotOf(who)); Touch(SlotOf(who)); break;
                case "strike-break": stats.strikeHits++; stats.strikeBreaks++; NoteTouch(SlotOf(who)); QueueSend(SlotOf(who)); Touch(SlotOf(who)); break;
                case "dash-hit": stats.dashHits++; break;
            }
        }

        /// <summary>
        /// Runs at execution order 300. It first refreshes the confirmation and any pending
        /// re-save, then samples frames, streams the report, finishes the match, records the
        /// victory flaunt, sends the room report and advances accolades.
        /// </summary>
        private void LateUpdate()
        {
            RefreshResultConfirmation();
            // archived is cleared so that the non-forced Archive can save the updated result.
            if (confirmationSavePending && !SavingReplay) { confirmationSavePending = false; archived = false; Archive(); }
            if (Recording == null || !world.Trials.Duel || (world.Menu != null && !world.Menu.HasSession)) return;

            // Replicas skip Tick, so their duration advances by frame time here until the match
            // finishes.
            if (world.NetworkReplica && !Report.complete && !world.Trials.Match.Finished) Report.duration += Time.deltaTime;
            // Sample frames while the match runs; a paused local game records nothing.
            if (!Report.complete && (world.Networked || !world.LocalInput.Paused))
            {
                // With sampling every 1/120 s, the 180,000-frame cap is reached after 1,500 report
                // seconds.
                if (Report.duration >= nextFrame && Recording.frames.Count < 180_000)
                {
                    Capture();
                    nextFrame = Report.duration + sampleInterval;
                    if (Recording.frames.Count == 180_000)
                        SaveNotice = "Long replay sampling stopped to prevent unbounded local memory growth.";
                }
            }
            // The stream gets at most one report per unscaled second, and only when a moment or
            // either score changed.
            if (stream != null && !Report.complete && Time.unscaledTime >= reportAt
                && Report.score != null && Report.score.Length == 2
                && (Report.moments.Count != writtenMoments || Report.score[0] != writtenFirst
                    || Report.score[1] != writtenSecond))
            {
                stream.Report(Report);
                writtenMoments = Report.moments.Count;
                writtenFirst = Report.score[0];
                writtenSecond = Report.score[1];
                reportAt = Time.unscaledTime + 1f;
            }
            // Complete returns immediately once the report is complete, so calling it every frame
            // is harmless.
            if (world.Trials.Match.Finished && !world.NetworkReplica) Complete();
            // After completion, keep recording the victory flaunt.
            if (Report.complete && !victoryRecordingClosed && world.Trials.Flaunting && Recording.frames.Count < 180_000)
            {
                // Duration no longer grows after completion, so flaunt frames are timed past it by
                // the elapsed part of the victory hold. Example: 4 s remaining gives duration +
                // 1/120 + 2.
                float flaunt = Report.duration + sampleInterval + FlauntReplayElapsed(world.Trials.OutcomeHoldRemaining);
                if (flaunt >= nextFrame) { CaptureAt(flaunt); nextFrame = flaunt + sampleInterval; }
            }
            // Save again once the victory camera hold has ended.
            if (victoryArchivePending && !world.Trials.HoldingForVictory) Archive();
            // Non-replicas send their report every second during play and every 3 seconds after
            // it.
            if (world.Networked && !world.NetworkReplica && Time.unscaledTime >= networkAt)
            {
                OnlineRoom.Instance.SendMatchReport(Report);
                networkAt = Time.unscaledTime + (Report.complete ? 3 : 1);
            }

            // Announce the local player's accolades.
            while (shownMoment < Report.moments.Count)
            {
                var moment = Report.moments[shownMoment++];
                if (moment.player == LocalSlot) Accolades.Enqueue(moment);
            }
            // Queued accolades wait while a menu is open, input is paused or a goal replay shows.
            if ((world.Menu == null || !world.Menu.IsOpen) && !world.LocalInput.Paused && !world.GoalReplays.Showing)
                Accolades.Tick(Time.unscaledDeltaTime, moment =>
                {
                    Latest = moment; LatestAt = Time.unscaledTime;
                    world.GetComponent<CourtAudio>()?.Accolade(moment.kind);
                });
        }

        // Offline every boost is visible; online the room's energy visibility rule decides.
        internal static bool ReplayBoostVisible(bool networked, bool replica, bool watcher, bool privateEnergy, int localSeat, int target)
        {
            if (!networked) return true;
            return OnlineRoom.CanSeeEnergy(watcher ? -1 : localSeat, target, privateEnergy);
        }

        /// <summary>
        /// Seats without a wizard keep a default entry. The array length is clamped to 2–6 like the
        /// report.
        /// </summary>
        private static ReplaySeatFrame[] CaptureSeats(Courtyard world)
        {
            var frames = new ReplaySeatFrame[Mathf.Clamp(world.Seats, 2, Seats)];
            for (int seat = 0; seat < frames.Length; seat++)
            {
                var wizard = world.Seat(seat);
                if (wizard == null) continue;
                var caster = world.Ember.CasterOf(wizard);
                var room = OnlineRoom.Instance;
                bool energyOwned = ReplayBoostVisible(world.Networked, world.NetworkReplica, room == null || room.IsWatcher,
                                                      room?.SpectatorEnergyVisible == true, room?.LocalSeat ?? -1, seat);
                bool energy = !wizard.Parked && energyOwned;
                frames[seat] = new ReplaySeatFrame
                {
                    pose = wizard.appearance.CaptureReplayPose(),
                    camera = CaptureCamera(wizard),
                    active = !wizard.Parked,
                    boostRecorded = energy,
                    boostPercent = energy
                        ? Mathf.Clamp(Mathf.RoundToInt(100f * world.Ember.EnergyOf(wizard)
                            / Mathf.Max(0.01f, world.tuning.ConcentrationCapacity)), 0, 100)
                        : 0,
                    held = seat == 0 ? world.Ember.Held : caster?.Held ?? false,
                    braking = seat == 0 ? world.Ember.Braking || world.Ember.Freezing : caster?.Braking ?? false,
                };
            }
            return frames;
        }

        /// <summary>
        /// Bit i is set when well i exists and is unavailable. Only the first 32 wells fit.
        /// </summary>
        private static uint PadsSpent(Courtyard world)
        {
            uint bits = 0;
            var wells = world.Trials.Wells;
            for (int i = 0; i < wells.Count && i < 32; ++i)
                if (wells[i] != null && !wells[i].Available) bits |= 1u << i;
            return bits;
        }

        /// <summary>
        /// Without a victory camera the default pose has recorded false. Positions are stored
        /// relative to TrialChamber.Origin with a fixed field of view of 45.
        /// </summary>
        private static ReplayCameraPose CaptureVictoryCamera(Courtyard world)
        {
            if (!world.Trials.VictoryCamera(out var position, out var rotation)) return default;
            return new ReplayCameraPose
            {
                recorded = true,
                position = position - TrialChamber.Origin,
                rotation = rotation,
                fieldOfView = 45f,
            };
        }

        /// <summary>
        /// Wizards without an active view and an enabled Camera get an unrecorded default pose.
        /// </summary>
        private static ReplayCameraPose CaptureCamera(WizardMotor wizard)
        {
            var view = wizard != null ? wizard.view : null;
            if (view == null || !view.isActiveAndEnabled) return default;
            var camera = view.GetComponent<Camera>();
            if (camera == null || !camera.enabled) return default;
            return new ReplayCameraPose
            {
                recorded = true,
                position = view.transform.position - TrialChamber.Origin,
                rotation = view.transform.rotation,
                fieldOfView = camera.fieldOfView,
            };
        }

        // How far into the six-second victory camera hold the flaunt is.
        private static float FlauntReplayElapsed(float remaining)
        {
            return Mathf.Clamp(6f - remaining, 0f, 6f);
        }

        private void Capture() => CaptureAt(Report.duration);

        /// <summary>
        /// While running, the report score is refreshed from the trials. Visuals are stored at most
        /// every 1/30 s, plus on the first frame and whenever the round or the victory flag differs
        /// from the last frame. At 120 Hz sampling, roughly every fourth frame carries visuals.
        /// </summary>
        private void CaptureAt(float replayTime)
        {
            if (!Report.complete) Report.score = world.Trials.DuelScore.ToArray();
            bool visualCadenceFrame = replayTime >= nextVisualFrame;
            bool roundTransition = !visualCadenceFrame
                && (Recording.frames.Count == 0
                    || Recording.frames[^1].round != world.Trials.NetworkRoundReset
                    || Recording.frames[^1].Victory != world.Trials.Flaunting);
            bool captureVisuals = visualCadenceFrame || roundTransition;
            if (captureVisuals) nextVisualFrame = replayTime + 1f / 30f;
            var frame = CaptureFrame(
                world, Tethers, replayTime, captureVisuals, Report.complete ? Report.score[0] : world.Trials.DuelScore[0],
                Report.complete ? Report.score[1] : world.Trials.DuelScore[1],
                Report.complete ? 0f : world.Trials.Match.Remaining);
            Recording.frames.Add(frame);
            stream?.Append(frame);
            MatchExperienceRecording.Captured();
        }

        /// <summary>
        /// Builds one frame from live world state. The caller provides time, scores and remaining
        /// time, so completed matches freeze the final score and a remaining time of 0.
        /// </summary>
        public static MatchFrame CaptureFrame(Courtyard world, EmberTethers tethers, float time,
                                              bool captureVisuals, int firstScore, int secondScore,
                                              float remaining)
        {
            var seats = CaptureSeats(world);
            return new MatchFrame
            {
                time = time,
                round = world.Trials.NetworkRoundReset,
                seats = seats,
                first = seats[0].pose,
                second = world.Second != null ? seats[1].pose : seats[0].pose,
                // Visuals are stored only on cadence frames and at round or victory changes.
                hasVisuals = captureVisuals,
                visuals = captureVisuals ? ReplayVisualCapture.Capture(world) : null,
                firstCamera = seats[0].camera, secondCamera = seats[1].camera,
                victoryCamera = CaptureVictoryCamera(world),
                magicRecorded = true,
                firstHeld = world.Ember.Held,
                firstBraking = world.Ember.Braking || world.Ember.Freezing,
                secondHeld = world.Ember.CasterOf(world.Second)?.Held ?? false,
                secondBraking = world.Ember.CasterOf(world.Second)?.Braking ?? false,
                ember = NetworkSimulation.RenderPosition(world.Ember.transform) - TrialChamber.Origin,
                emberRotation = world.Ember.transform.rotation,
                firstScore = firstScore,
                secondScore = secondScore,
                remaining = remaining,
                overtime = world.Trials.Match.Overtime,
                matchElapsed = world.Trials.Match.Elapsed,
                padsSpent = PadsSpent(world),
                padRecharge = world.GetComponent<MatchExperience>()?.CapturePadRecharge(),
                emberHeat = world.Ember.Heat,
                firstRadius = tethers != null ? tethers.RadiusOf(world.Wizard) : 0f,
                secondRadius = tethers != null && world.Second != null ? tethers.RadiusOf(world.Second) : 0f,
            };
        }

        /// <summary>
        /// The final frame is captured before the report is marked complete, so it still uses live
        /// scores. Rewards are applied before archiving, then goals, mode summaries and the online
        /// room are updated.
        /// </summary>
        public void Complete()
        {
            if (Report == null || Report.complete || world.NetworkReplica || !world.Trials.Match.Finished) return;
            Capture();
            Report.complete = true;
            Report.winner = world.Trials.Match.Winner;
            Report.overtime = world.Trials.Match.Overtime;
            Report.score = world.Trials.DuelScore.ToArray();
            FinishRewards();
            Archive();
            world.GetComponent<CourtGoals>()?.MatchFinished(Report, false);
            if (world.tuning.hearth || world.tuning.impulse)
                HearthFeedback.WriteSummary(this, !Ephemeral);
            if (world.Networked)
            {
                OnlineRoom.Instance.SendMatchReport(Report);
                RankedMatch.Finished(Report, OnlineRoom.Instance.Tuned);
            }
        }

        /// <summary>
        /// Marking the result Interrupted first makes CompleteByForfeit treat it as settled, with
        /// no winner.
        /// </summary>
        public void CompleteInterrupted()
        {
            if (Report == null || Report.complete) return;
            Report.resultConfirmation = MatchResultState.Interrupted;
            RankedMatch.StopInterruptedCasual(Report.id);
            CompleteByForfeit(-1);
        }

        // Ends the match by forfeit; a winner of -1 records no winner.
        public void CompleteByForfeit(int winner)
        {
            // Replicas that were not interrupted keep waiting for the host's completed forfeit
            // report.
            if (Report == null || Report.complete) return;
            bool alreadyConfirmed = Report.resultConfirmation == MatchResultState.Interrupted;
            awaitingHostForfeitReport = world.NetworkReplica && !alreadyConfirmed;
            Capture();
            Report.complete = true; Report.winner = winner;
            Report.overtime = world.Trials.Match.Overtime;
            // An online result stays pending until the match service confirms it.
            if (!alreadyConfirmed && world.Networked
                && (OnlineRoom.Instance?.MatchRoom == true
                    || RankedMatch.MatchId == Report.id && RankedMatch.Status != RankedMatch.State.Idle
                    && RankedMatch.Status != RankedMatch.State.Unrated))
                Report.resultConfirmation = MatchResultState.Pending;
            // The forfeiting team is the winner's opposite. Winner 0 gives 1, and any other winner
            // gives -1.
            Report.forfeit = winner is 0 or 1 ? 1 - winner : -1;
            Report.score = world.Trials.DuelScore.ToArray();
            // An outcome that is not yet confirmed records neither a winner nor a forfeit.
            if (!Report.OutcomeConfirmed) { Report.winner = -1; Report.forfeit = -1; }
            RefreshResultConfirmation();
            if (Recording != null)
            {
                // Copy the match info before changing it.
                Recording.match = (Recording.match ?? new ReplayMatchInfo()).Copy();
                Recording.match.forfeitTeam = Report.OutcomeConfirmed ? Report.forfeit : -1;
            }
            FinishRewards();
            Archive();
            world.GetComponent<CourtGoals>()?.MatchFinished(Report, true);
        }

        /// <summary>
        /// Acts only for the ranked match being tracked, and only when Apply reports a change. It
        /// then updates the recorded forfeit team, awards the career once the outcome is confirmed,
        /// and schedules a re-save.
        /// </summary>
        private void RefreshResultConfirmation()
        {
            if (Report == null || RankedMatch.MatchId != Report.id) return;
            int slot = Recording.recorderSlot;
            if (slot < 0 || slot >= Report.players.Length) return;
            if (!MatchResultConfirmation.Apply(Report, slot, RankedMatch.Status, RankedMatch.Won, RankedMatch.Outcome)) return;
            if (Recording?.match != null)
            {
                Recording.match = Recording.match.Copy();
                Recording.match.forfeitTeam = Report.OutcomeConfirmed ? Report.forfeit : -1;
            }
            if (Report.OutcomeConfirmed && !Ephemeral) Career.Award(Report, slot, false);
            confirmationSavePending = true;
        }

        // Replicas adopt the host's report. After a local forfeit only a completed forfeit report is
        // taken, and it keeps the local outcome.
        public void Receive(MatchReport report)
        {
            if (!world.NetworkReplica || Recording == null || report == null) return;
            if (Report.complete && report.id == Report.id)
            {
                // Only a completed host report with forfeit 0 or 1 is taken. The local
                // confirmation, winner and forfeit overwrite its own.
                if (!awaitingHostForfeitReport || !report.complete || report.forfeit is < 0 or > 1) return;
                report.resultConfirmation = Report.resultConfirmation;
                report.winner = Report.winner; report.forfeit = Report.forfeit;
                Recording.report = report; awaitingHostForfeitReport = false;
                if (Recording.match != null)
                {
                    Recording.match = Recording.match.Copy();
                    Recording.match.forfeitTeam = Report.OutcomeConfirmed ? Report.forfeit : -1;
                }
                confirmationSavePending = true;
                return;
            }
            if (Report.complete && report.id != Report.id) Begin();
            float at = Report.duration; Recording.report = report;
            stream?.Report(report);
            // The larger duration is kept, so the replica's replay clock never moves backwards.
            Report.duration = Mathf.Max(at, report.duration);
            RankedMatch.Begin(world, report.id, report);
            // A completed host report gets a final frame, rewards, a save and the finish
            // notifications in one step.
            if (report.complete) { Capture(); FinishRewards(); Archive(); RankedMatch.Finished(report, OnlineRoom.Instance.Tuned); world.GetComponent<CourtGoals>()?.MatchFinished(report, false); }
        }

        public bool AccountXp => CloudCareer && Report != null && Report.counted;

        /// <summary>
        /// The cloud path records the cloud XP baseline, awards the local store without its saving
        /// flag and refreshes the cloud profile. The local path saves the award and treats an
        /// existing receipt for this match as saved.
        /// </summary>
        private void FinishRewards()
        {
            if (!Ephemeral) PlayTimeTracker.Instance?.MatchEnded();
            if (CloudCareer)
            {
                PreviousXP = PlayFabCareer.Instance.Profile.xp;
                RewardsSaved = false;
                if (!Ephemeral) Career.Award(Report, LocalSlot, false);
                WalletNotice = Report.counted ? "" : MatchModes.NoXpReason(Report);
                PlayFabCareer.Instance.RefreshAsync();
                if (Report.OutcomeConfirmed) world.GetComponent<CourtAudio>()?.Result(Report.Won(LocalSlot), false);
                return;
            }
            PreviousXP = Career.Profile.xp;
            RewardsSaved = Career.Award(Report, LocalSlot, true);
            // A receipt already on the profile counts as saved.
            if (!RewardsSaved && Career.Profile.receipts.Contains(Report.id)) RewardsSaved = true;
            // Preview stores award match sparks locally.
            if (!Ephemeral && RewardsSaved && OddmentStore.Current.IsPreview)
            {
                string wallet = OddmentStore.Local.AwardMatchSparks(Report.id, MatchReport.Sparks(Report, LocalSlot));
                // WalletNotice becomes the duplicate key whenever the local profile lists this
                // match among its match rewards. Otherwise it is the string AwardMatchSparks
                // returned.
                WalletNotice = OddmentStore.Local.Profile.matchRewards?.Contains(Report.id) == true
                    ? "progress.noSparksDuplicate" : wallet;
            }
            if (Report.OutcomeConfirmed) world.GetComponent<CourtAudio>()?.Result(Report.Won(LocalSlot), false);
        }

        /// <summary>
        /// A recording is worth saving if it is complete, at least one second long, has any nonzero
        /// score or holds any moment.
        /// </summary>
        public static bool MeaningfulRecording(MatchReplayData data) =>
            data != null && (data.report.complete || data.Duration >= 1f || data.report.score.Any(s => s > 0) || data.report.moments.Count > 0);

        /// <summary>
        /// Exceptions are caught here because callers can't await. Guards skip repeat saves unless
        /// forced, overlapping saves, and recordings that MeaningfulRecording rejects.
        /// </summary>
        public async void Archive(bool force = false)
        {
            if ((archived && !force) || SavingReplay || Recording == null || !MeaningfulRecording(Recording)) return;
            archived = true;
            SavingReplay = true;
            int revision = ++archiveRevision;
            try { SaveNotice = await SaveReplayNameAsync(Recording); }
            catch (Exception error) { SaveNotice = Torrinex.Localization.Format("replay.saveFailedDetail", error.Message); }
            finally
            {
                // Only the latest save may end the saving state.
                if (!force && revision != archiveRevision) archived = false;
                else SavingReplay = false;
            }
        }

        /// <summary>
        /// The current recording with a healthy stream finishes that stream. Any other recording,
        /// or a failed stream, gets a full save. The returned string becomes SaveNotice.
        /// </summary>
        public Task<string> SaveReplayNameAsync(MatchReplayData recording)
            => recording == Recording && stream != null && !stream.Failed
            ? stream.FinishAsync(recording)
            : MatchArchive.SaveAsync(recording, null);

        /// <summary>
        /// Unhooks the quit handler and saves unless a quit already did. A stream holding fewer
        /// than two frames is discarded.
        /// </summary>
        private void OnDestroy()
        {
            Application.wantsToQuit -= PrepareQuit;
            if (!quitRequested) Archive(true);
            // Drop a stream that holds almost nothing.
            if (stream != null && !stream.Finished && (Recording == null || Recording.frames.Count < 2)) stream.DiscardAsync();
        }
    }

    // The states a report's resultConfirmation is written in here, as MatchResultConfirmation reads them:
    // an online result waiting for the match service, and an interrupted casual match, which never gets one.
    public static class MatchResultState
    {
        public static readonly string Pending = caa.eei.gs();
        public const string Interrupted = "casual-only";
    }
}
