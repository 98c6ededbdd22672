/*
 * Watches the duel score each frame and, when a goal lands, turns the recent match recording into
 * a directed cinematic replay that starts after the goal-reset delay. Update detects the goal.
 * Goal records the scorer and round, and on the authority arms the shared Gate. Begin cuts a clip
 * around the recorded goal crossing and asks the director for a shot plan, and Finish and Done
 * close the replay and report completion. Skipping is a vote: the reveal ends early only once
 * every expected seat has skipped, and the host relays the vote status to clients. The theater is
 * prebuilt during the opening countdown so a goal can reuse it, and spectators record their own
 * frame buffer.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using Unity.Profiling;

namespace Torrinex
{
    /// <summary>
    /// An execution order of 520 runs this component's Update and LateUpdate after components with
    /// lower order values in the same frame.
    /// </summary>
    [DefaultExecutionOrder(520)]
    public sealed class GoalReplay : MonoBehaviour
    {
        /// <summary>
        /// Idle means no goal is pending. Waiting counts down to startAt. Playing runs the
        /// cinematic. Done means the local reveal is over or was never shown, and online play may
        /// still be waiting for the other seats' release.
        /// </summary>
        public enum Phase { Idle, Waiting, Playing, Done }
        static readonly ProfilerMarker PreparationMarker = new ProfilerMarker("Torrinex.GoalReplay.OpeningPreparation");
        static readonly ProfilerMarker StartupMarker = new ProfilerMarker("Torrinex.GoalReplay.Startup");
        static readonly ProfilerMarker TheaterMarker = new ProfilerMarker("Torrinex.GoalReplay.BuildTheater");
        static readonly ProfilerMarker PlanMarker = new ProfilerMarker("Torrinex.GoalReplay.Plan");
        static readonly ProfilerMarker AudioMarker = new ProfilerMarker("Torrinex.GoalReplay.Audio");

        public Courtyard world;
        public Phase State { get; private set; }
        public bool Showing => State == Phase.Playing;
        /// <summary>
        /// Seconds of cinematic played, advanced with unscaled time so a slowed or paused game
        /// clock does not stall it.
        /// </summary>
        public float PlayTime { get; private set; }
        public ReplayCinematic Plan { get; private set; }
        public float GoalSpeed { get; private set; }
        public int Scorer { get; private set; }
        public uint GoalRound { get; private set; }
        /// <summary>
        /// Counts only cinematics that actually began; Begin increments it after planning succeeds.
        /// </summary>
        public int Replays { get; private set; }
        public bool Skipped { get; private set; }
        public bool SkipVoted { get; private set; }
        /// <summary>
        /// Message of the last exception from Begin or the per-frame render; cleared on each new
        /// goal.
        /// </summary>
        public string LastError { get; private set; }

        /// <summary>
        /// Empty whenever no plan is playing; otherwise the name of the shot covering PlayTime.
        /// </summary>
        public string CurrentShot => Plan != null && Showing ? Plan.At(PlayTime, out _).name : "";
        public MatchReplayViewer Viewer { get; private set; }

        /// <summary>
        /// Allows replays under batch mode, where Eligible otherwise turns them off.
        /// </summary>
        public static bool EnabledForChecks;
        /// <summary>
        /// When set, Done neither marks nor sends completion and AnnounceVotes stays silent, so a
        /// replay stays in the Done state without releasing anyone.
        /// </summary>
        public static bool NeverReportDoneForChecks;
        /// <summary>
        /// Remote seat mask passed to Gate.Arm when the match is not networked.
        /// </summary>
        public static int RemoteVotersForChecks;
        public void RemoteDone(uint round, int seat = 1)
        {
            // A client only remembers the latest done round, for WaitingForOpponent; the authority
            // also records the seat in the gate so it can release everyone.
            remoteDoneSeen = true; remoteDoneRound = round; if (Authority) Gate.MarkRemoteDone(round, seat);
            Debug.Log("Torrinex.Sim: goal replay remote done round=" + round.ToString());
        }
        public void RemoteSkip(uint round, int seat)
        {
            // Only the authority records remote skips in the gate; elsewhere the call is only
            // logged.
            if (Authority) Gate.MarkRemoteSkip(round, seat);
            Debug.Log("Torrinex.Sim: goal replay remote skip round=" + round.ToString() + " seat=" + seat.ToString());
        }
        //The host's status report for every voter (clients only have their own vote to go on).
        void AnnounceVotes()
        {
            // Stays silent until a goal has armed the gate. It sends only on change: sentVoters
            // and sentSkips hold the last broadcast and are reset to -1 in Goal, so the first
            // status of each goal always goes out.
            if (!Gate.Armed || NeverReportDoneForChecks) return;
            // Masking with voters drops skip bits from seats outside the current voter set.
            int voters = SkipVoters, skips = SkipVotes & voters;
            if (voters == sentVoters && skips == sentSkips) return;
            sentVoters = voters; sentSkips = skips;
            OnlineRoom.Instance.SendGoalReplayVotes(GoalRound, voters, skips);
        }

        public void RemoteVotes(uint round, int voters, int skips)
        {
            if (Authority) return; //resent statuses are not authority; our gate already holds the seat bits.
            // The round is stored with the status so VotesKnown ignores a status left over from an
            // earlier goal.
            votesSeen = true; votesRound = round; votesVoters = voters; votesSkips = skips;
        }
        //The host (or server) releases everyone once every expected seat is through and the local reveal is; dedicated has no reveal.
        void AnnounceAllDone()
        {
            // announcedDone limits this to one broadcast per goal; Goal clears it.
            if (announcedDone || !Gate.Armed || !Gate.LocalDone || !Gate.RemoteDone) return;
            announcedDone = true;
            OnlineRoom.Instance.SendGoalReplayDone(GoalRound);
        }
        public string OpponentName
        {
            get
            {
                // A team match has no single opponent, so the generic wording is used.
                if (!world.TeamMatch)
                {
                    // The opponent is the other of slots 0 and 1: local slot 0 gives 1, and slot 1
                    // gives 0. A missing MatchExperience or name falls through to the generic
                    // text.
                    string name = world.GetComponent<MatchExperience>()?.PlayerName(1 - world.GetComponent<MatchExperience>().LocalSlot);
                    if (name != null) return name;
                }
                return "your opponent";
            }
        }
        /// <summary>
        /// Only meaningful after the local reveal has ended. The authority asks the gate whether
        /// remote seats are still outstanding; a client waits until a done for this exact GoalRound
        /// arrives.
        /// </summary>
        public bool WaitingForOpponent => State == Phase.Done && world.Networked && !OnlineRoom.Watching &&
                                          (Authority ? Gate.WaitingForRemote
                                                     : !remoteDoneSeen || remoteDoneRound != GoalRound);
        /// <summary>
        /// True while the gate, at the current game time, still wants kickoff delayed; clients
        /// never hold kickoff.
        /// </summary>
        public bool HoldsKickoff => Authority && Gate.Holds(Time.time);
        /// <summary>
        /// The non-replica instance, whether host or offline, owns the gate and the vote tally.
        /// </summary>
        bool Authority => world != null && !world.NetworkReplica;
        /// <summary>
        /// Bit mask of the seats whose skip counts. On the authority it is the local seat plus the
        /// gate's required remote seats. A client that has no status for this round yet uses the
        /// host seat plus its own, so host 0 and local 1 give 0b11. After a status arrives, the
        /// client uses the reported voters plus its own seat.
        /// </summary>
        public int SkipVoters => Authority ? Teams.Bit(LocalVoteSeat) | Gate.RequiredRemoteSeats
                                           : (world.Networked ? OnlineRoom.Instance.HostSeat : 0) is var host
                                             && !VotesKnown ? Teams.Bit(host) | Teams.Bit(LocalVoteSeat) : votesVoters | Teams.Bit(LocalVoteSeat);
        /// <summary>
        /// A local reveal that is Done counts as a skip from this seat. Remote bits come from the
        /// gate on the authority, or from the host status once that status matches the round.
        /// </summary>
        public int SkipVotes => (SkipVoted || State == Phase.Done ? Teams.Bit(LocalVoteSeat) : 0)
                              | (Authority ? Gate.RemoteReleasedSeats : VotesKnown ? votesSkips : 0);
        public bool EveryoneSkipped => GoalReplayVote.Everyone(SkipVoters, SkipVotes);
        public string SkipLabel => GoalReplayVote.Label(SkipVoted, SkipVoters, SkipVotes, LocalVoteSeat, VotesKnown, seat =>
            world.Networked && !OnlineRoom.Watching ? OnlineRoom.Instance.PlayerName(seat) : world.GetComponent<MatchExperience>()?.PlayerName(seat));
        /// <summary>
        /// Created once and reused across goals: Arm starts a goal and Clear, in Stop, ends it.
        /// </summary>
        public readonly GoalReplayGate Gate = new GoalReplayGate();
        int sentVoters = -1, sentSkips = -1;
        /// <summary>
        /// Offline play and spectating both vote as seat 0.
        /// </summary>
        int LocalVoteSeat => !world.Networked || OnlineRoom.Watching ? 0 : OnlineRoom.Instance.LocalSeat;
        /// <summary>
        /// Offline play and the authority always know the tally; a client knows it only once a host
        /// status for the current GoalRound has arrived.
        /// </summary>
        bool VotesKnown => !world.Networked || Authority || (votesSeen && votesRound == GoalRound);
        volatile bool remoteDoneSeen; volatile uint remoteDoneRound;
        bool votesSeen; uint votesRound; int votesVoters, votesSkips;
        public string ScorerName
        {
            // Falls back to a 1-based label, so seat 0 reads Player 1.
            get { string n = world.GetComponent<MatchExperience>()?.PlayerName(Scorer); return n ?? ("Player " + (Scorer + 1)); }
        }

        /// <summary>
        /// Replays run only in duels that have an ember, outside the tutorial, with a menu session
        /// or a network match, and in batch mode only when EnabledForChecks is set.
        /// </summary>
        bool Eligible => world != null && world.Trials != null && world.Trials.Duel && world.Ember != null && !world.TutorialActive &&
                         (world.Menu == null || world.Menu.HasSession || world.Networked) &&
                         (!Application.isBatchMode || EnabledForChecks);

        /// <summary>
        /// Score seen on the previous frame; a rise in the total means a goal.
        /// </summary>
        int lastFirst, lastSecond;
        bool tracking;
        /// <summary>
        /// startAt is the unscaled time at which the cinematic begins. goalRecordTime is the
        /// recording length at the goal. skipArmedAt is the PlayTime before which skip input is
        /// ignored.
        /// </summary>
        float startAt, goalRecordTime, skipArmedAt;
        /// <summary>
        /// source is the full recording at the goal; clip is the cut that Begin plays.
        /// </summary>
        MatchReplayData source, clip;
        ReplayAudioPlayback cinematicSound;
        /// <summary>
        /// Report id the current Viewer was built for, checked by CanReuseTheater.
        /// </summary>
        string viewerSourceId;
        /// <summary>
        /// Report id of the last opening-countdown build attempt. It is set before building, so a
        /// failed build is not retried every frame.
        /// </summary>
        string preparationAttemptId;

        void Update()
        {
            // Leaving eligibility drops everything, including the spectator buffer. Tracking then
            // restarts, so the next score seen is a baseline rather than a goal.
            if (!Eligible) { if (State != Phase.Idle) Stop(); tracking = false; watchBuffer = null; return; }

            var trials = world.Trials;
            int first = trials.DuelScore[0], second = trials.DuelScore[1];
            // First sight of the score, or a drop in either score, only rebaselines. A rise in the
            // total scores a goal for the team whose count rose, team 0 if both rose in one frame;
            // rises after the match finishes are ignored.
            if (!tracking || first < lastFirst || second < lastSecond) { if (State != Phase.Idle) Stop(); tracking = true; }
            else if ((first + second) > (lastFirst + lastSecond) && !trials.Match.Finished) Goal(first > lastFirst ? 0 : 1);
            lastFirst = first; lastSecond = second;

            // With nothing pending, idle frames are used to prebuild the theater during the
            // opening countdown.
            if (State == Phase.Idle) { PrepareDuringOpeningCountdown(); return; }

            //One seat per wire player: release tracking never lingers on leavers, and every frame re-checks for it.
            if (Authority && world.Networked) { Gate.RetainRemoteSeats(OnlineRoom.Instance.GoalReplayRemoteSeats); AnnounceVotes(); AnnounceAllDone(); }
            // A network round reset or the end of the match overtakes the replay and cancels it.
            if (trials.NetworkRoundReset != GoalRound || trials.Match.Finished) { Stop(); return; }
            if (State == Phase.Waiting && Time.unscaledTime >= startAt)
            {
                //Decided while we were paused/lagging: the replay never plays, so their Done must go out now.
                if (SkipVoted && EveryoneSkipped) Done(); else Begin();
            }
            if (State != Phase.Playing) return;

            float before = PlayTime;
            PlayTime += Time.unscaledDeltaTime;
            // Audio cues fire for the window between the previous and current play time, clamped
            // so the last window never passes the end of the plan.
            cinematicSound?.Advance(before, Mathf.Min(PlayTime, Plan.Duration));
            // Reaching the end counts as completed, not skipped; a unanimous skip can end the
            // cinematic before that.
            if (PlayTime >= Plan.Duration) { Finish(false); return; }
            if (SkipVoted && EveryoneSkipped) { Finish(true); return; }
            // Skip input only counts once PlayTime passes skipArmedAt, which Begin sets to 0.4
            // seconds.
            if (!SkipVoted && PlayTime - skipArmedAt > 0 && SkipPressed()) Vote();
        }

        static bool SkipPressed()
        {
            var keyboard = Keyboard.current; _ = Mouse.current;
            // Enter, Space or keypad Enter, or the south or Start button on any connected gamepad,
            // counts as a skip press for this frame.
            bool pressed = keyboard != null && (keyboard.enterKey.wasPressedThisFrame || keyboard.spaceKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame);
            foreach (var pad in Gamepad.all) pressed |= pad.buttonSouth.wasPressedThisFrame || pad.startButton.wasPressedThisFrame;
            return pressed;
        }
        /// <summary>
        /// This public entry only acts while the cinematic plays; the automatic vote during Waiting
        /// comes from Goal.
        /// </summary>
        public void Skip() { if (State == Phase.Playing) Vote(); }
        //Voting ends the reveal only once every voter has skipped.
        void Vote()
        {
            // One vote per goal; Goal and Stop clear SkipVoted.
            if (SkipVoted || State == Phase.Idle || State == Phase.Done) return;
            SkipVoted = true;
            Debug.Log("Torrinex.Sim: goal replay skip voted round=" + GoalRound + " at=" + PlayTime.ToString("0.00"));
            // The authority records its own skip in the gate and rebroadcasts the tally; a client
            // sends its skip to the host and waits for a status.
            if (Authority) Gate.MarkLocalSkip();
            if (world.Networked && !OnlineRoom.Watching && !NeverReportDoneForChecks)
            {
                if (Authority) AnnounceVotes(); else OnlineRoom.Instance.SendGoalReplaySkip(GoalRound);
            }
            // During Waiting nothing ends here; Update checks the vote again when startAt arrives.
            if (State == Phase.Playing && EveryoneSkipped) Finish(true);
        }

        void Goal(int team)
        {
            // Any replay still running for an earlier goal is cancelled first.
            Stop();
            GoalSpeed = world.Trials.LastGoalSpeed; Scorer = world.Trials.GoalScorerSeat(team);
            // Resets per-goal state, including the vote broadcast cache, so a new goal starts with
            // no votes.
            GoalRound = world.Trials.NetworkRoundReset; Skipped = false; LastError = null; announcedDone = false; SkipVoted = false; sentVoters = sentSkips = -1;
            float resetDelay = world.Trials.GoalResetDelay;
            if (Authority) Gate.Arm(GoalRound, Time.time, resetDelay,
                                    world.Networked ? OnlineRoom.Instance.GoalReplayRemoteSeats : RemoteVotersForChecks, world.tuning.goalReplayExtraLead);
            // Spectators replay from their own buffer; players replay from the match recording.
            source = OnlineRoom.Watching ? watchBuffer : world.GetComponent<MatchExperience>()?.Recording;
            // Recording length at the goal, which Begin later uses as the upper bound when it
            // searches for the crossing.
            goalRecordTime = source != null && source.frames.Count > 0 ? source.Duration : 0f;
            startAt = Time.unscaledTime + resetDelay;
            // With fewer than two frames there is nothing to play, so the goal goes straight to
            // Done and is reported.
            if (source == null || source.frames.Count < 2) { State = Phase.Waiting; Done(); return; }
            State = Phase.Waiting;
            // With replays turned off, offline play and spectating go straight to Done. An online
            // player casts a skip vote instead, so the replay still plays here unless every seat
            // skips.
            if (!GoalReplayPreference.Enabled)
            {
                if (!world.Networked || OnlineRoom.Watching) Done();
                else Vote();
            }
        }

        void LateUpdate()
        {
            // Spectators add to their own recording on each eligible frame.
            if (OnlineRoom.Watching && Eligible) RecordWatchFrame();
            if (Showing && Viewer != null && Viewer.isActiveAndEnabled)
            {
                // Sampled just before Duration so the last frame stays inside the plan; a render
                // exception ends the replay as not skipped.
                try { Viewer.RenderCinematicFrame(Plan, Mathf.Min(PlayTime, Plan.Duration - 0.0001f)); }
                catch (Exception error) { LastError = error.Message; Debug.LogWarning("Torrinex.Sim: goal cinematic failed: " + error.Message); Finish(false); }
            }
            // The overlay is refreshed every frame, including while idle.
            world?.Menu?.UpdateGoalReplayOverlay(this);
        }
        public static Vector2Int PlanSize(int width, int height)
        {
            // Scales down, never up, to fit within 3840x2160, then rounds each side down to an
            // even number and clamps it to at least 64. For example, 5120x2880 gives a scale of
            // 0.75 and a size of 3840x2160, and 1365x768 gives 1364x768. A width of zero is read
            // as 1 and ends at 64.
            float scale = Mathf.Min(1f, Mathf.Min(3840f / Mathf.Max(1, width), 2160f / Mathf.Max(1, height)));
            return new Vector2Int(Mathf.Clamp(Mathf.FloorToInt(width * scale / 2f) * 2, 64, 3840), Mathf.Clamp(Mathf.FloorToInt(height * scale / 2f) * 2, 64, 2160));
        }

        //Exact clips are byte-identical, so one theater covers every goal of a match; the label is the per-goal reuse guard.
        internal static bool CanReuseTheater(MatchReplayData current, MatchReplayData next, string builtFor, string sourceId)
        {
            // Reuse needs both clips, a non-empty matching source id, and identical arena
            // settings: player count, field, hoops, pads, pad layout, ceiling and goal radius.
            if (current == null || next == null || string.IsNullOrEmpty(sourceId) || builtFor != sourceId ||
                current.PlayerCount != next.PlayerCount || current.field != next.field || current.hoops != next.hoops ||
                current.pads != next.pads || current.padLayout != next.padLayout || current.ceiling != next.ceiling ||
                current.goalRadius != next.goalRadius) return false;
            // Each participant must also keep the same palette, skin and equipped look in the same
            // order; a null look compares as empty.
            for (int i = 0; i < next.PlayerCount; ++i)
            {
                var a = current.Participant(i); var b = next.Participant(i);
                if (a.palette != b.palette || a.skin != b.skin || !(a.look ?? Array.Empty<string>()).SequenceEqual(b.look ?? Array.Empty<string>())) return false;
            }
            return true;
        }

        /// <summary>
        /// Spectator-side recording, created lazily and dropped when the component becomes
        /// ineligible.
        /// </summary>
        MatchReplayData watchBuffer;
        /// <summary>
        /// watchTime accumulates scaled delta time; the two next times set the capture rates for
        /// frames and for visuals.
        /// </summary>
        float watchTime, nextWatchFrame, nextWatchVisual;
        void RecordWatchFrame()
        {
            // The seat count, clamped to 2..6, sizes the participants and names arrays.
            int n = Mathf.Clamp(world.Seats, 2, 6);
            if (watchBuffer == null)
            {
                var t = world.Trials;
                watchBuffer = new MatchReplayData
                {
                    goalRadius = t.DuelGoalRadius, ceiling = world.tuning.duelCeilingHeight,
                    field = (int)t.Field, hoops = (int)t.Hoops, pads = t.Wells.Count > 0,
                    firstPalette = world.Wizard.appearance.PaletteIndex,
                    secondPalette = (world.Second ?? world.Wizard).appearance.PaletteIndex
                };
                watchBuffer.report.players = new MatchStats[n];
                for (int i = 0; i < n; ++i) watchBuffer.report.players[i] = new MatchStats();
                watchTime = nextWatchFrame = nextWatchVisual = 0f;
            }
            watchTime += Time.deltaTime;
            if (watchTime < nextWatchFrame) return;
            // Frames are captured at most 60 times per second of game time; updates in between
            // return early.
            nextWatchFrame = watchTime + 1f / 60f;
            var old = watchBuffer.participants;
            // Participants are rebuilt on each capture. A seat that is neither occupied nor a bot
            // keeps its previous entry and name; every other seat refreshes its look and name from
            // the room.
            watchBuffer.participants = new ReplayParticipant[n];
            {
            // Recreated when missing or when sized for a different seat count.
            if (watchBuffer.report.names == null) watchBuffer.report.names = new string[n];
            if (watchBuffer.report.names.Length != n) watchBuffer.report.names = new string[n];
            for (int i = 0; i < n; i++)
            {
                if (((OnlineRoom.Instance.OccupiedMask | OnlineRoom.Instance.BotMask) & Teams.Bit(i)) == 0 && old != null && i < old.Length && old[i] != null) watchBuffer.participants[i] = old[i];
                else
                {
                    WizardAppearance a = world.Seat(i).appearance; MatchLook look = OnlineRoom.Instance.ParticipantLook(i);
                    watchBuffer.participants[i] = new ReplayParticipant
                    {
                        palette = a.PaletteIndex,
                        look = look?.items ?? a.Wardrobe?.EquippedIds ?? Array.Empty<string>(),
                        skin = look?.skin ?? a.Wardrobe?.Skin.ToString() ?? "None"
                    };
                    watchBuffer.report.names[i] = OnlineRoom.Instance.PlayerName(i);
                }
            }
            // The first two participants also fill the two-player look and skin fields.
            watchBuffer.firstLook = watchBuffer.participants[0].look; watchBuffer.firstSkin = watchBuffer.participants[0].skin;
            watchBuffer.secondLook = watchBuffer.participants[1].look; watchBuffer.secondSkin = watchBuffer.participants[1].skin;
            var frames = watchBuffer.frames; var t = world.Trials;
            // Visual data is kept at most 30 times per second, and always on the first frame and
            // on the first frame of a new round.
            bool keepVisuals = watchTime >= nextWatchVisual || frames.Count == 0 ||
                               frames[frames.Count - 1].round != t.NetworkRoundReset;
            if (keepVisuals) nextWatchVisual = watchTime + 1f / 30f;
            frames.Add(MatchExperience.CaptureFrame(world, world.Ember.GetComponent<EmberTethers>(), watchTime,
                keepVisuals, t.DuelScore[0], t.DuelScore[1], t.Match.Remaining));
            // Trimming happens only while no replay is pending. Past 1200 frames (20 s at 60 Hz),
            // roughly the last 720 (12 s) are kept. The cut moves earlier until it lands on a
            // frame with visuals, and if none is found nothing is trimmed.
            if (State == Phase.Idle && frames.Count > 1200)
            {
                int start = frames.Count - 720;
                while (start > 0 && frames[start].visuals == null) --start;
                if (start > 0) frames.RemoveRange(0, start);
            }
            }
        }

        void BuildTheater(MatchReplayData data, string sourceId)
        {
            var target = world.Menu.GoalReplayPicture();
            // The viewer is added to the picture's object, so deactivating that object hides it;
            // viewerSourceId must match for later reuse.
            Viewer = target.gameObject.AddComponent<MatchReplayViewer>();
            using (TheaterMarker.Auto()) Viewer.Build(data, world);
            Viewer.Directed = true;
            viewerSourceId = sourceId;
            world.Menu.ShowGoalReplayTexture(Viewer.Texture);
        }

        /// <summary>
        /// Ready once preparation has started and the viewer, if any, has finished preparing looks.
        /// </summary>
        public bool OpeningPreparationReady => OpeningPreparationStarted && (Viewer == null || !Viewer.PreparingLooks);
        public bool OpeningPreparationStarted
        {
            get
            {
                // Reports true when replays do not apply or nothing can render.
                if (!Eligible || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return true;
                var report = world.GetComponent<MatchExperience>()?.Recording?.report;
                // Otherwise reports true only once an attempt has been made for the current
                // recording's report id.
                return report != null && preparationAttemptId == report.id;
            }
        }
        public void FinishOpeningPreparation()
        {
            // Deactivates the stage left active during online kickoff preparation, once the viewer
            // object is hidden.
            if (Viewer != null && !Viewer.gameObject.activeSelf && Viewer.Stage != null) Viewer.Stage.gameObject.SetActive(false);
        }

        //The 3D theater is built under the menu overlay (hidden from the camera) during the kickoff countdown, not on the goal frame.
        void PrepareDuringOpeningCountdown()
        {
            var trials = world.Trials;
            // Runs only at a fresh kickoff (no elapsed time, 0-0), with a menu and real graphics,
            // and with replays enabled or a network match.
            if (!trials.KickoffActive || trials.Match.Elapsed > 0f || trials.DuelScore[0] != 0 || trials.DuelScore[1] != 0 ||
                world.Menu == null || (!GoalReplayPreference.Enabled && !world.Networked) || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            MatchReplayData data = OnlineRoom.Watching ? watchBuffer : world.GetComponent<MatchExperience>()?.Recording;
            // Needs an unfinished recording with at least two frames and a positive duration, and
            // makes one attempt per report id.
            if (data?.report == null || data.report.complete || data.frames.Count < 2 || data.Duration <= 0f || preparationAttemptId == data.report.id) return;
            // At an online kickoff it waits until looks are ready or waivable, and backs off if
            // any unparked seat is missing from the last frame. These returns leave the attempt id
            // unset, so it tries again next frame.
            if (world.Trials.PreparingOnlineKickoff)
            {
                if (!OnlineRoom.Instance.KickoffLooksReady && !OnlineRoom.Instance.KickoffLooksWaivable) return; //countdown about to fire: the goal's own build does it
                var last = data.frames[data.frames.Count - 1];
                for (int i = 0; i < data.PlayerCount; i++)
                    if (world.Seat(i) != null && !world.Seat(i).Parked && !last.Active(i)) return; //a late joiner: the real goal's clip is the correct one
            }
            preparationAttemptId = data.report.id;
            // A theater already built for the same report and arena is kept as it is.
            if (Viewer != null && CanReuseTheater(Viewer.Data, data, viewerSourceId, data.report.id)) return;
            using var marker = PreparationMarker.Auto();
            // Whatever the outcome, the viewer object ends hidden; during an online kickoff its
            // stage stays active until FinishOpeningPreparation.
            try
            {
                if (Viewer != null) { UnityEngine.Object.Destroy(Viewer); Viewer = null; }
                // The whole recording so far is built, and the viewer is sought to its end.
                BuildTheater(data.Clip(0f, data.Duration), data.report.id); Viewer.Seek(Viewer.Data.Duration);
            }
            catch (Exception error) { if (Viewer != null) { UnityEngine.Object.Destroy(Viewer); Viewer = null; } Debug.LogWarning("Torrinex.Sim: opening replay preparation failed: " + error.Message); }
            finally { if (Viewer != null) { Viewer.gameObject.SetActive(false); if (world.Trials.PreparingOnlineKickoff && Viewer.Stage != null) Viewer.Stage.gameObject.SetActive(true); } world.Menu.UpdateGoalReplayOverlay(this); }
        }

        void Begin()
        {
            using var marker = StartupMarker.Auto();
            try
            {
                var trials = world.Trials; int scoringTeam = Teams.TeamOf(Scorer);
                // The goal centre is made chamber-local by subtracting TrialChamber.Origin,
                // matching the local positions that ClearTest converts back.
                Vector3 goal = trials.DuelGoal(scoringTeam) - TrialChamber.Origin, goalNormal = trials.DuelGoalNormal(scoringTeam);
                // beat is the recorded time of the goal crossing, searched up to goalRecordTime;
                // RoundRange gives the bounds of the round that contains it.
                float beat = GoalReplayDirector.FindCrossing(source, goal, goalNormal, trials.DuelGoalRadius, goalRecordTime), roundStart, roundEnd;
                GoalReplayDirector.RoundRange(source, beat, out roundStart, out roundEnd);
                // The clip starts 8 s plus the extra lead (clamped to 0..15) before the beat, but
                // never before the round start, and runs to the end. With a duration of 30, beat
                // 27, lead 2 and round start 5, the start is max(5, 17) = 17.
                clip = source.Clip(Mathf.Max(roundStart, beat - 8f - Mathf.Clamp(world.tuning.goalReplayExtraLead, 0f, 15f)), source.Duration);
                // clipOffset maps source times to clip times. With the numbers above the offset is
                // 17, so eventTime is 10 and earliest is max(0, 5 - 17) = 0.
                float clipOffset = source.Duration - clip.Duration;
                var scene = new GoalReplayScene
                {
                    extraLead = world.tuning.goalReplayExtraLead,
                    playerPerspective = false, cameraSeat = Scorer,
                    eventTime = beat - clipOffset, earliest = Mathf.Max(0f, roundStart - clipOffset), latest = clip.Duration, featured = Scorer,
                    goalCenter = goal, goalNormal = goalNormal, seed = GoalReplayDirector.LiveSeed(trials.Field, GoalRound, trials.DuelScore[0] + trials.DuelScore[1]),
                    width = PlanSize(Screen.width, Screen.height).x, height = PlanSize(Screen.width, Screen.height).y, fps = 60
                };
                //Many headless CPU workers render the same checks at once; build a real theater for the players only.
                bool renderless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
                // A prebuilt theater is kept only if it matches this clip and report. Otherwise it
                // is destroyed and built again; a matching one is reactivated and rebound.
                if (Viewer != null && !CanReuseTheater(Viewer.Data, clip, viewerSourceId, source.report.id))
                { UnityEngine.Object.Destroy(Viewer); Viewer = null; }
                // Without a graphics device no viewer exists, and only the plan runs.
                if (renderless) Viewer = null;
                else if (Viewer == null) { BuildTheater(clip, source.report.id); }
                else { Viewer.gameObject.SetActive(true); Viewer.Rebind(clip); }
                if (Viewer != null) Viewer.Directed = true;
                // Court height bounds the camera containment passed to the director; forest
                // selects the bowl shape.
                Vector3 height = new Vector3(0, ForestField.CourtHeight(clip.ceiling, clip.goalRadius), 0);
                bool forest = ArenaFields.UsesBowl(ArenaFields.Clamp(clip.field));
                using (PlanMarker.Auto())
                    Plan = GoalReplayDirector.Plan(clip, scene, local => CourtCameraPoses.Contain(local, forest, height.y), ClearTest(world, clip));
                // Any exception from validation or planning drops into the catch, and the goal is
                // marked Done.
                Plan.Validate(clip.Duration);
                // Sound starts on the same frame as playback.
                PlayTime = 0f; skipArmedAt = 0.4f; State = Phase.Playing; Replays++; PlaySound();
                Debug.Log("Torrinex.Sim: goal cinematic round=" + GoalRound + " scorer=" + Scorer + " shots=" +
                          string.Join(",", Array.ConvertAll(Plan.shots, s => s.name)) + " duration=" + Plan.Duration.ToString("0.00"));
            }
            catch (Exception error)
            {
                LastError = error.Message; Debug.LogWarning("Torrinex.Sim: goal replay unavailable: " + error.Message);
                // On failure the viewer is hidden, not destroyed, so it remains available for
                // reuse.
                if (Viewer != null) Viewer.gameObject.SetActive(false);
                Done();
            }
        }

        //Conservative checked moves: fixed court, triggers ignored, and only moving bodies may sit around the camera or across its sight line.
        public static Func< Vector3, Vector3, bool > ClearTest(Courtyard world, MatchReplayData data)
        {
            // Returns null, meaning no clearance test, unless a duel is active on the same field
            // as the clip.
            if (world == null || world.Trials == null || !world.Trials.Duel || ArenaFields.Clamp(data.field) != world.Trials.Field) return null;
            return (cameraLocal, focusLocal) =>
            {
                Vector3 camera = TrialChamber.Origin + cameraLocal, focus = TrialChamber.Origin + focusLocal;
                // The camera needs a 0.35 radius free of static colliders, and the sight line is
                // checked up to 0.5 short of the focus.
                const float radius = 0.35f, gap = 0.5f;
                // The mask ~4 leaves out layer index 2, and triggers are ignored.
                foreach (var collider in Physics.OverlapSphere(camera, radius, ~4, QueryTriggerInteraction.Ignore))
                    if (!Moving(collider)) return false;
                Vector3 movement = focus - camera; float distance = movement.magnitude;
                // When camera and focus are under 0.6 apart, only the camera sphere is tested.
                if (distance < 0.6f) return true;
                foreach (var hit in Physics.RaycastAll(camera, movement / distance, distance - gap, ~4, QueryTriggerInteraction.Ignore))
                    if (!Moving(hit.collider)) return false;
                return true;
            };
        }
        /// <summary>
        /// Wizards, the ember and non-kinematic rigidbodies count as moving and never block a shot.
        /// </summary>
        static bool Moving(Collider collider) =>
            collider.GetComponentInParent<WizardMotor>() != null ||
            collider.GetComponentInParent<Ember>() != null ||
            (collider.attachedRigidbody != null && !collider.attachedRigidbody.isKinematic);

        //Each plan swaps the curated clip registry over, so its wind-up/strikes play through that cinematic's cast lines.
        void PlaySound()
        {
            using var marker = AudioMarker.Auto();
            // Without CourtAudio the cinematic plays silently.
            var sound = world.GetComponent<CourtAudio>(); if (sound == null) return;
            var cues = ReplaySoundtrack.CinematicCues(ReplaySoundtrack.Build(clip), Plan);
            //The cast callouts were spawned for the match's own clip dictionary (chosen by the quick preview while the menu
            //was still closed); these lines belong to the cinematic's voice, so each plan points them back at theirs.
            foreach (var cast in world.Wizard.Casting.Callouts.GetComponentsInChildren<CastAudio>()) cast.Registry = sound.Cast;
            //One source for every goal of the match, replaced per plan: the wind-up sets never accumulate across goals.
            if (cinematicSound == null) cinematicSound = new ReplayAudioPlayback(gameObject, sound, cues);
            else cinematicSound.ReplaceCues(cues);
            // A window from just below zero up to zero covers the very start before Update's first
            // window, which begins at 0.
            cinematicSound.Advance(-0.0001f, 0f);
        }
        void Finish(bool skipped)
        {
            // The look reset runs even when nothing is playing.
            ReplayLook.Reset();
            if (State != Phase.Playing) return;
            // Records whether a unanimous vote ended the cinematic early.
            Skipped = skipped;
            Debug.Log("Torrinex.Sim: goal replay " + (skipped ? "skipped" : "completed") + " round=" + GoalRound + " at=" + PlayTime.ToString("0.00"));
            Hide(); Done();
        }
        void Done()
        {
            // Done is also reached without playing: when the recording is too short, when replays
            // are off, when Begin fails, or when a unanimous skip comes before the start.
            State = Phase.Done;
            if (NeverReportDoneForChecks) return;
            if (Authority) Gate.MarkLocalDone();
            if (world.Networked && !OnlineRoom.Watching)
            {
                // The authority releases everyone only once its gate sees all seats done; a client
                // reports its own done to the host.
                if (Authority) AnnounceAllDone();
                else OnlineRoom.Instance.SendGoalReplayDone(GoalRound);
            }
        }
        /// <summary>
        /// Set once AnnounceAllDone has broadcast for the current goal.
        /// </summary>
        bool announcedDone;
        void Hide()
        {
            // Output stops, but the viewer and audio source stay for the next goal.
            cinematicSound?.Silence();
            if (Viewer != null) Viewer.gameObject.SetActive(false);
        }
        void Stop()
        {
            if (State == Phase.Playing) Debug.Log("Torrinex.Sim: goal replay stopped round=" + GoalRound + " at=" + PlayTime.ToString("0.00"));
            // Returns to Idle and clears the gate, but keeps Viewer and viewerSourceId so the next
            // goal can reuse the theater.
            Hide(); State = Phase.Idle; Plan = null; clip = null; source = null; Gate.Clear(); SkipVoted = false;
        }
    }
}
