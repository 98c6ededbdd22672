/*
 * Runs a batch-mode check of the party rotation in which four signed-in accounts, each in its own
 * process, move through one shared scenario. Validate and Run gate the run on strict command-line
 * arguments. The processes then stay in step through marker files in a shared signal directory,
 * written with Send and polled with Has or Sent. Record snapshots party, rotation, room and world
 * state as JSON evidence, and the host or leader writes that evidence to files that the other
 * processes read back and compare. Guard wraps Run, always follows it with CleanupRun, and reports
 * one combined pass or fail status to NetworkLaunch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using PlayFab;
using PlayFab.ClientModels;
using Unity.Services.Multiplayer;
using UnityEngine;

namespace Torrinex
{
    /// <summary>Batch-mode lifecycle check of the party rotation across four test accounts.</summary>
    static class PartyRotationLifecycleCheck
    {
        /// <summary>
        /// Used by Field to read private instance fields of OnlineRoom through reflection.
        /// </summary>
        const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;

        /// <summary>
        /// Serializable snapshot written with JsonUtility both to the log and to signal files, so
        /// one process's view can be compared field by field in another process.
        /// </summary>
        [Serializable] internal sealed class Evidence
        {
            public string scenario;
            public string stage;
            public string player;
            public string host;
            public string session;
            public string allocation;
            public string lobby;
            public string match;
            public int configurationVersion;
            public string configurationHash;
            public string confirmation;
            /// <summary>
            /// A value of -1 in winner, forfeit, worldWinner, rotationWinner and expectedWinner
            /// means nothing was recorded or expected.
            /// </summary>
            public int winner = -1;
            public int forfeit = -1;
            public int worldWinner = -1;
            public int rotationWinner = -1;
            public int expectedWinner = -1;
            public string rotationPhase;
            public string[] playing, queued;
            public int[] seats, score;
            public int seat;
            public bool authority, watching, relay, confirmed, complete, ok;
            public bool partyOpen, transportClosed, autoAdvance, partyAuthority, partyLive;
            public bool leaderConnected, leaderLive;
            public string partyLeader;
            public long countdownAt, advanceAt;
            public float quietSeconds;
            public uint ticks, snapshots;
        }
        /// <summary>
        /// Outcome of CleanupRun. ok is set in Guard only when every step flag is true and no
        /// cleanup exception was captured.
        /// </summary>
        [Serializable] private sealed class Cleanup { public string player; public bool providerLeft, localClosed, friendsRemoved, ok; }

        /// <summary>
        /// An empty value makes Requested false, which keeps the check switched off.
        /// </summary>
        internal static string Scenario => Argument("-torrinexPartyRotationScenario");
        internal static bool Requested => !string.IsNullOrEmpty(Scenario);
        /// <summary>
        /// Returns the argument that follows key, or "" when key is absent or is the last argument.
        /// For example, "-k v" gives "v", and a trailing "-k" gives "".
        /// </summary>
        static string Argument(string key)
        {
            string[] raw = Environment.GetCommandLineArgs();
            int index = Array.IndexOf(raw, key);
            return index >= 0 && index + 1 < raw.Length ? raw[index + 1] : "";
        }
        /// <summary>
        /// Every marker lives in the directory given by -torrinexPartyRotationSignal, with a
        /// "wizard-rotation-" prefix, so all four processes share one namespace.
        /// </summary>
        static string Signal(string suffix) => Path.Combine(Argument("-torrinexPartyRotationSignal"), "wizard-rotation-" + suffix);
        static bool Has(string suffix) => File.Exists(Signal(suffix));
        /// <summary>
        /// Only the file's existence matters; its content is always "1".
        /// </summary>
        static void Send(string suffix) => File.WriteAllText(Signal(suffix), "1");
        /// <summary>
        /// Acts as a barrier: it is true only when every id has published its own marker. For ids
        /// {A,B,C,D} and key "opened", all four files "wizard-rotation-A.opened" through
        /// "wizard-rotation-D.opened" must exist.
        /// </summary>
        static bool Sent(IEnumerable<string> ids, string key) => ids.All(id => Has(id + "." + key));

        static T Field<T>(object target, string name) => (T)target.GetType().GetField(name, Private).GetValue(target);
        /// <summary>
        /// True only when the room is not in direct-connection mode, its manager is listening, and
        /// the private relay handler reports that it has started.
        /// </summary>
        static bool DirectSocket(OnlineRoom room) => !room.DirectConnection && (room.Manager?.IsListening ?? false) &&
            (Field<RelayOnlyNetworkHandler>(room, "relay")?.Started ?? false);
        /// <summary>
        /// Reads the private session field; "" stands for no allocation, which is what
        /// transportClosed and the cleanup checks depend on.
        /// </summary>
        static string Allocation(OnlineRoom room) => Field<ISession>(room, "session")?.Id ?? "";
        static bool Endpoint(string value, string path)
        {
            return Uri.TryCreate(value, UriKind.Absolute, out Uri uri) && uri.Scheme == Uri.UriSchemeHttps && uri.Host == "api.playfabapi.com" &&
                (uri.IsDefaultPort || uri.Port >= 1024 && uri.Port <= 65535) && uri.AbsolutePath == path && uri.UserInfo == "" && uri.Query == "" && uri.Fragment == "";
        }

        /// <summary>
        /// Every condition must hold before the check may run. Unity must report batch mode and
        /// "-batchmode" must also be present. The scenario must be committed, clean or host. There
        /// must be exactly four distinct ids of 16 upper-case hex digits, and the four names must
        /// appear in fixed order. Both endpoints must pass Endpoint, the version must be a positive
        /// integer, and the hash must be 64 upper-case hex digits. The signal path must be rooted
        /// and must already exist.
        /// </summary>
        internal static bool Validate(string[] ids, string[] names)
        {
            string[] arguments = Environment.GetCommandLineArgs();
            if (!Application.isBatchMode || Array.IndexOf(arguments, "-batchmode") < 0) return false;
            string scenario = Scenario;
            if (scenario != "committed" && scenario != "clean" && scenario != "host") return false;
            if (ids.Length != 4 || ids.Distinct().Count() != 4 || !ids.All(id => Regex.IsMatch(id, "^[0-9A-F]{16}$")) ||
                !names.SequenceEqual(new[] { "TorrinexP0", "TorrinexP1", "TorrinexP2", "TorrinexP3" })) return false;
            if (!Endpoint(Argument("-torrinexPlayFabUrl"), "/Client/") || !Endpoint(Argument("-torrinexPartyPlayFabUrl"), "/MultiplayerServer/") ||
                !int.TryParse(Argument("-torrinexPartyRotationVersion"), out int version) || version <= 0 ||
                !Regex.IsMatch(Argument("-torrinexPartyRotationHash"), "^[0-9A-F]{64}$") ||
                !Path.IsPathRooted(Argument("-torrinexPartyRotationSignal"))) return false;
            return Directory.Exists(Argument("-torrinexPartyRotationSignal"));
        }

        /// <summary>
        /// Polls once per frame and throws when the real-time deadline passes. Real time is used so
        /// that Time.timeScale changes cannot stretch or shrink the timeout.
        /// </summary>
        static IEnumerator Wait(Func<bool> condition, string label, float seconds = 120f)
        {
            float end = Time.realtimeSinceStartup + seconds;
            while (!condition()) { if (Time.realtimeSinceStartup > end) throw new InvalidOperationException("Timed out " + label); yield return null; }
        }
        static IEnumerator Await(Task task)
        {
            // A faulted or canceled task still counts as completed, so it gets past this wait and
            // is then rejected by the assertion below.
            yield return Wait(() => task.IsCompleted, "awaiting rotation completion", 60f);
            Assert(task.IsCompletedSuccessfully, "rotation delivery completed");
        }
        /// <summary>
        /// Logs every check, passing or not, so the log holds the full sequence of outcomes. A
        /// false value throws, which stops the calling coroutine.
        /// </summary>
        static void Assert(bool value, string label) { Debug.Log("Wizard rotation " + label + " ok=" + value); if (!value) throw new InvalidOperationException("Rotation assertion failed " + label); }

        /// <summary>
        /// Builds one evidence snapshot and logs it. When expectedWinner is 0 or more, ok holds
        /// only if the world winner and the rotation winner both equal it. With no world, the
        /// version and hash fall back to the validated command-line values.
        /// </summary>
        static Evidence Record(string stage, OnlineRoom room, MatchReport report = null, string match = null, int expectedWinner = -1, float quietSeconds = 0f)
        {
            PartyService party = PartyService.Instance; PartyRotation rotation = party.Rotation; Courtyard world = room.World;
            Evidence value = new Evidence {
                scenario = Scenario, stage = stage, player = PlayFabAccount.Instance.PlayerId, host = rotation.host, session = rotation.session,
                allocation = Allocation(room), lobby = party.LobbyId, match = match ?? report?.id ?? "", playing = rotation.playing.ToArray(), seats = rotation.seatNumbers.ToArray(), queued = rotation.queued.ToArray(), score = world != null ? world.Trials.DuelScore.ToArray() : new int[2],
                seat = room.IsWatcher ? -1 : room.LocalSeat, winner = report != null ? report.winner : -1, forfeit = report != null ? report.forfeit : -1, authority = room.IsHost,
                watching = room.IsWatcher, relay = DirectSocket(room), confirmed = report?.OutcomeConfirmed ?? false, confirmation = report?.resultConfirmation ?? "",
                complete = report != null && report.complete, worldWinner = world != null ? world.Trials.Match.Winner : -1,
                rotationWinner = rotation.winner, expectedWinner = expectedWinner,
                ok = expectedWinner < 0 || world != null && world.Trials.Match.Winner == expectedWinner && rotation.winner == expectedWinner,
                ticks = NetworkSimulation.Instance?.LocalTick ?? 0u, snapshots = room.ReceivedSnapshots, configurationVersion = world != null ? world.ConfigurationVersion : int.Parse(Argument("-torrinexPartyRotationVersion")), configurationHash = world != null ? world.ConfigurationHash : Argument("-torrinexPartyRotationHash"),
                partyLeader = party.Leader?.id ?? "", partyAuthority = party.IsLeader, partyLive = party.PartyLive,
                leaderConnected = party.Leader?.connected ?? false, leaderLive = party.Leader?.live ?? false, rotationPhase = rotation.phase,
                partyOpen = PartyService.OnMenus(out Courtyard partyWorld) && partyWorld.Menu.Page == MenuPage.Room && partyWorld.Menu.IsOpen,
                transportClosed = !OnlineRoom.Active && room.Manager?.IsListening != true && Allocation(room) == "",
                autoAdvance = rotation.autoAdvance, countdownAt = rotation.countdownAt, advanceAt = rotation.advanceAt, quietSeconds = quietSeconds
            };
            Debug.Log("Wizard rotation " + JsonUtility.ToJson(value));
            return value;
        }
        static void VerifyGameplayConfiguration(OnlineRoom room)
        {
            // Compares the version by its string form. For example, world version 3 matches the
            // argument "3".
            Assert(room.World.ConfigurationVersion.ToString() == Argument("-torrinexPartyRotationVersion") &&
                room.World.ConfigurationHash == Argument("-torrinexPartyRotationHash"), "gameplay configuration matched before composition");
        }
        /// <summary>
        /// Ends a round in order. The host forfeits, everyone waits for the rotation to return to
        /// "waiting", and participants wait for an "accepted" result. A per-key barrier then keeps
        /// any process from reopening the lineup before all of them have finished, and the
        /// coroutine waits for the room to close.
        /// </summary>
        static IEnumerator FinishRound(OnlineRoom room, string[] ids, string key)
        {
            PartyService p = PartyService.Instance; if (room.IsHost) room.ForfeitMatch();
            yield return Wait(() => p.Rotation.phase == "waiting", "historical match concluding", 120f);
            if (p.IsLeader) p.PauseRotationCountdown(); // Only one writer should own the next timer; both peers still observe it.
            if (!room.IsWatcher) yield return Wait(() => room.World.GetComponent<MatchExperience>().Report?.resultConfirmation == "accepted", "restart completion", 120f);
            Send(PlayFabAccount.Instance.PlayerId + "." + key);
            yield return Wait(() => Sent(ids, key), "rotation round barrier", 120f);
            p.OpenRotationLineup();
            yield return Wait(() => !OnlineRoom.Active, "final lineup reset", 120f);
        }
        /// <summary>
        /// Used only by the host scenario. The initial leader picks a host from the playing pair by
        /// host quality and hands leadership to it. Every process then confirms that the successor
        /// is live and connected before the shared barrier is released.
        /// </summary>
        static IEnumerator PrepareLeaderHost(string[] ids, bool initialLeader)
        {
            PartyService p = PartyService.Instance; string me = PlayFabAccount.Instance.PlayerId;
            if (initialLeader)
            {
                // Waits until both playing accounts have readable host-quality data. The local
                // account uses its own JSON, and other accounts use their member data.
                yield return Wait(() => !OnlineRoom.Active && p.Rotation.phase == "waiting" &&
                    p.Rotation.playing.Length == 2 && p.Rotation.playing.All(id => PartyHostSelection.Read(id == me ? p.LocalHostQualityJson : p.Member(id)?.hostQuality, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) != null), "initial leader and host quality", 120f);
                string target = PartyHostSelection.Select(p.Rotation.playing.Select(id => (id, id == me ? p.LocalHostQualityJson : p.Member(id)?.hostQuality)), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()).account;
                // The chosen host must differ from ids[0], because the later assertions expect
                // authority to move away from the initial leader.
                Assert(ids.Contains(target) && target != ids[0] && p.Rotation.playing.Contains(target), "host authority changes away from initial leader");
                yield return Wait(() => p.CannotLead(p.Member(target)) == null, "successor latency evidence", 120f);
                yield return Await(p.MakeLeader(p.Member(target)));
                Assert(p.Leader?.id == target && !p.IsLeader, "successor completed host election");
                // Writes to a temporary file and then moves it, so another process polling for
                // "leader" never reads a partly written identity.
                File.WriteAllText(Signal("leader.tmp"), target); File.Move(Signal("leader.tmp"), Signal("leader"));
            }
            yield return Wait(() => Has("leader"), "successor host election", 120f);
            string expected = File.ReadAllText(Signal("leader")); Assert(ids.Contains(expected) && expected != ids[0], "successor host identity");
            yield return Wait(() => p.Leader?.id == expected && p.IsLeader == (me == expected) && p.PartyLive && p.Leader.live && p.Leader.connected && !OnlineRoom.Active && p.Rotation.phase == "waiting", "account successor authority", 120f);
            Send(me + ".successor-published");
            yield return Wait(() => Sent(ids, "successor-published"), "successor host published", 120f);
        }
        /// <summary>
        /// Drives one scenario from start to finish. All four accounts volunteer, the first leader
        /// swaps itself into the queue, and a relay duel starts. Host evidence is then
        /// cross-checked, and the run branches into either the committed-forfeit path or the clean
        /// and host path, where the original host drops out. authority holds the leadership state
        /// at entry and keeps it even after leadership moves later.
        /// </summary>
        internal static IEnumerator Run(OnlineRoom room, string[] ids, string[] names)
        {
            Assert(Validate(ids, names), "batch arguments and writer identity");
            PartyService party = PartyService.Instance; string me = PlayFabAccount.Instance.PlayerId; bool authority = party.IsLeader;
            if (authority) party.OpenRotation(1);
            yield return Wait(() => party.RotationActive && party.CanChooseRotationWaiting, "local lineup opened");
            party.SetRotationWaiting(true);
            // Continues only when all four accounts have volunteered and exactly two are playing.
            yield return Wait(() => party.Rotation.volunteers.Length == 4 && party.Rotation.playing.Length == 2, "four volunteers");
            Send(me + ".opened");
            yield return Wait(() => Sent(ids, "opened"), "all openings");
            if (authority)
            {
                // When the opening leader holds a seat, it swaps places with the first queued
                // player. The wait below then requires ids[0] to be out of the seats on every
                // process.
                if (party.Rotation.Seat(me) >= 0) party.SwapRotationPlayers(me, party.Rotation.queued[0]);
                Send("swapped");
            }
            yield return Wait(() => Has("swapped") && party.Rotation.Seat(ids[0]) < 0, "swap evidence");
            Send(me + ".swapped");
            yield return Wait(() => Sent(ids, "swapped"), "all swaps");
            if (Scenario == "host") yield return PrepareLeaderHost(ids, authority);
            if (party.IsLeader) party.StartRotationRound();
            yield return Wait(() => OnlineRoom.Playing && room.RotationRoom && room.WorldReady, "rotated relay match", 180f);
            Assert(room.SeatCount == 2 && DirectSocket(room) && room.IsWatcher == (party.Rotation.Seat(me) < 0) &&
                party.Rotation.host != ids[0], "relay battle seats match");
            // In the host scenario the party leader must be the rotation host chosen earlier;
            // otherwise it must still be ids[0].
            Assert(party.Leader?.id == (Scenario == "host" ? party.Rotation.host : ids[0]), "expected initial authority");
            if (Scenario == "host") Assert(party.PartyLive && party.Leader.live && party.Leader.connected, "successor authority is live and connected");
            VerifyGameplayConfiguration(room);
            MatchExperience firstExperience = room.World.GetComponent<MatchExperience>();
            // Participants wait until ranked tracking points at this match's report, in duel mode
            // and in the Waiting state. Watchers have no report to track.
            if (!room.IsWatcher) yield return Wait(() => firstExperience.Report != null && RankedMatch.MatchId == firstExperience.Report.id &&
                RankedMatch.Mode == "duel" && RankedMatch.Status == RankedMatch.State.Waiting, "initial ranked tracking");
            if (room.IsHost)
                File.WriteAllText(Signal("host"), JsonUtility.ToJson(Record("host", room, firstExperience.Report)));
            yield return Wait(() => Has("host"), "host announcement");
            Evidence original = JsonUtility.FromJson<Evidence>(File.ReadAllText(Signal("host")));
            Assert(original.host == party.Rotation.host && original.session == room.RotationSession && original.lobby == party.LobbyId &&
                original.partyLeader == party.Leader?.id && original.playing.SequenceEqual(party.Rotation.playing) && original.seats.SequenceEqual(party.Rotation.seatNumbers), "host and composition survived transition");
            if (!room.IsWatcher) Assert(firstExperience.Report.id == original.match, "restart did not change the match id");
            // The loser is the playing account that is not the host, and the seat numbers come
            // from the seats entry at the same index as the account in playing. For example,
            // playing [B,C] with seats [0,1] and host C gives loser B, forfeitSeat 0 and
            // winnerSeat 1.
            bool participant = !room.IsWatcher; string loser = original.playing.Single(id => id != original.host); int forfeitSeat = original.seats[Array.IndexOf(original.playing, loser)], winnerSeat = original.seats[Array.IndexOf(original.playing, original.host)];
            string[] survivors = ids.Where(id => id != original.host).ToArray();
            // Captures each survivor's choice token, participation and name now, so that the clean
            // branch can show they were unchanged by the authority change.
            Dictionary<string, string> choices = survivors.ToDictionary(id => id, id => party.Rotation.ChoiceToken(id));
            Dictionary<string, bool> consent = survivors.ToDictionary(id => id, id => party.Rotation.Participating(id));
            Dictionary<string, string> playerNames = survivors.ToDictionary(id => id, id => party.Member(id).name);
            Evidence first = Record("1", room, participant ? firstExperience.Report : null, original.match);
            if (room.IsHost) File.WriteAllText(Signal("before"), JsonUtility.ToJson(first));
            yield return Wait(() => Has("before"), "before evidence");
            Evidence before = JsonUtility.FromJson<Evidence>(File.ReadAllText(Signal("before")));
            Assert(before.scenario == Scenario && before.session == original.session && before.match == original.match && before.host == original.host && before.partyLeader == original.partyLeader, "before-round authority matched");

            if (Scenario == "committed")
            {
                // Only the non-host player forfeits, which makes the host the expected winner in
                // the checks that follow.
                if (me == loser)
                {
                    Assert(!room.IsHost && !room.IsWatcher, "loser authoritatively forfeits");
                    room.ForfeitMatch();
                }
                yield return Wait(() => party.Rotation.phase == "waiting", "authoritative forfeit rotation");
                // authority is the leadership state captured at the start of Run, so the opening
                // leader pauses the countdown.
                if (authority) party.PauseRotationCountdown();
                if (participant) yield return Wait(() => firstExperience.Report?.resultConfirmation == "accepted", "real outcome confirmation");
                Record("forfeit", room, participant ? firstExperience.Report : null, original.match, winnerSeat);
                Assert(room.RotationSession == original.session && room.Phase == RoomPhase.Concluded && room.Manager.IsListening, "forfeit concluded in the original session");
                Assert(room.World.Trials.Match.Winner == winnerSeat && party.Rotation.winner == winnerSeat, "winner recorded by world and rotation");
                if (participant) Assert(firstExperience.Report.winner == winnerSeat && firstExperience.Report.forfeit == forfeitSeat &&
                    firstExperience.Report.Won(room.LocalSeat) == (me == original.host), "report winner and forfeit seats");
                Record("accepted", room, participant ? firstExperience.Report : null, original.match);
                Send(me + ".accepted");
                yield return Wait(() => Sent(ids, "accepted"), "all outcomes accepted");
                // Reads the first queued player before the lineup reopens, because this is the
                // account expected to take the forfeited seat in round 2.
                string replacementBefore = party.Rotation.queued[0]; party.OpenRotationLineup();
                yield return Wait(() => !OnlineRoom.Active, "committed lineup reset", 120f);
                Send(me + ".replacement-locked");
                yield return Wait(() => Sent(ids, "replacement-locked"), "choices locked before replacement");
                // Only the opening leader advances the round, and the marker lets the other
                // processes wait for round 2.
                if (authority) {
                    party.NextRotationRound();
                    Send("next-round");
                }
                yield return Wait(() => Has("next-round") && party.Rotation.round == 2, "device-history rotation choice");
                // After the rotation, the winner keeps its seat, the replacement takes the
                // forfeited seat, and the loser joins the queue.
                Assert(party.Rotation.CourtSeat(original.host) == winnerSeat && party.Rotation.CourtSeat(replacementBefore) == forfeitSeat &&
                    party.Rotation.queued.Contains(loser), "winner remained and forfeited seat rotated");
                Record("committed-rotated", room, null, original.match);
                Send(me + ".next-created");
                yield return Wait(() => Sent(ids, "next-created"), "next match creation");
            }
            else
            {
                // The original host never proceeds. Its condition is never true, so Wait throws
                // once 60 seconds pass.
                if (me == original.host)
                {
                    yield return Wait(() => false, "original host departure", 60f);
                    yield break;
                }
                MatchReport cleanReport = participant ? firstExperience.Report : null;
                // The room counts as returned only when every condition holds. Transport and
                // allocation must be closed, and the lobby must be the same one. Rotation must be
                // waiting under a survivor leader, who in the host scenario must also be live and
                // connected. The room menu page must be open.
                Func<bool> returned = () => !OnlineRoom.Active && room.Manager?.IsListening != true && Allocation(room) == "" && party.InParty &&
                    party.LobbyId == original.lobby && party.RotationActive && party.Rotation.phase == "waiting" && party.Leader != null && survivors.Contains(party.Leader.id) &&
                    (Scenario != "host" || party.PartyLive && party.Leader.live && party.Leader.connected) &&
                    PartyService.OnMenus(out Courtyard menuWorld) && menuWorld.Menu.Page == MenuPage.Room && menuWorld.Menu.IsOpen;
                yield return Wait(returned, "clean lineup returned to room menu");
                string leaderBefore = party.Leader.id;
                // Leadership must have moved in the host scenario and must be unchanged in the
                // clean scenario.
                Assert(Scenario == "host" ? leaderBefore != original.partyLeader : leaderBefore == original.partyLeader, "authority changed before transition");
                Evidence cleanEvidence = Record("clean-before", room, cleanReport, original.match);
                // Only the current leader publishes this evidence, and the other survivors read it
                // later in the branch.
                if (party.IsLeader) File.WriteAllText(Signal("clean"), JsonUtility.ToJson(cleanEvidence));
                // A participant's report must be complete and "available" with no confirmed
                // outcome, no winner and no forfeit seat, and no ranked match may be in progress.
                if (participant) Assert((cleanReport?.complete ?? false) && cleanReport.resultConfirmation == "available" &&
                    !cleanReport.OutcomeConfirmed && cleanReport.winner == -1 && cleanReport.forfeit == -1 &&
                    !RankedMatch.InProgress, "clean report had no synthetic terminal state");
                Assert(survivors.All(id => party.Rotation.ChoiceToken(id) == choices[id] && party.Rotation.Participating(id) == consent[id] &&
                    party.Member(id)?.name == playerNames[id]), "choices and consent survived authority change");
                Assert(party.Rotation.CourtSeat(loser) == forfeitSeat, "clean forfeit winner remained");
                Record("available", room, cleanReport, original.match);
                // For 15 seconds, checked once per second, nothing may start on its own. The
                // leader, session and returned state must stay fixed, with no room or host set and
                // no auto-advance or countdown timestamps.
                float quietStart = Time.realtimeSinceStartup;
                while (Time.realtimeSinceStartup - quietStart < 15f)
                {
                    Assert(returned() && party.Leader.id == leaderBefore && party.Rotation.session == original.session && party.Rotation.room == "" &&
                        party.Rotation.host == "" && !party.Rotation.autoAdvance && party.Rotation.countdownAt == 0L && party.Rotation.advanceAt == 0L, "lineup stayed quiet");
                    yield return new WaitForSecondsRealtime(1f);
                }
                Record("quiet", room, cleanReport, original.match, -1, Time.realtimeSinceStartup - quietStart);
                Send(me + ".quiet");
                // This barrier uses survivors only, because the original host never publishes its
                // marker.
                yield return Wait(() => Sent(survivors, "quiet"), "all quiet lineups");
                yield return Wait(() => Has("clean"), "clean before evidence");
                Evidence cleanBefore = JsonUtility.FromJson<Evidence>(File.ReadAllText(Signal("clean")));
                Assert(cleanBefore.session == original.session && cleanBefore.match == original.match && cleanBefore.lobby == original.lobby, "clean transition reused identity before countdown");
                // Only the survivor leader starts the next round, and the marker gates the wait
                // that follows on the other processes.
                if (party.IsLeader)
                {
                    Assert(party.CanStartRotationRound, "new successor can launch after authoritative forfeit");
                    party.StartRotationRound();
                    Send("clean-start");
                }
                yield return Wait(() => Has("clean-start") && OnlineRoom.Playing && room.RotationRoom && room.WorldReady &&
                    room.RotationSession != original.session, "next rotated round", 180f);
                // The new round must keep the lobby and the leader, use a different host and
                // allocation, leave the original host out of playing, and run over the relay.
                Assert(party.LobbyId == original.lobby && party.Leader?.id == leaderBefore && party.Rotation.host != original.host &&
                    party.Rotation.playing.Length == 2 && !party.Rotation.playing.Contains(original.host) && Allocation(room) != original.allocation &&
                    DirectSocket(room), "clean timer replaced authority and created relay round");
                VerifyGameplayConfiguration(room);
                Assert(room.World.Trials.DuelScore.All(v => v == 0) && !room.World.Trials.Match.Finished, "fresh duel and score");
                // Proves the new duel is running. Over 2 real seconds the host's local tick must
                // rise, and on the other processes the count of received snapshots must rise.
                uint baseTick = NetworkSimulation.Instance.LocalTick; uint baseSnapshots = room.ReceivedSnapshots;
                yield return new WaitForSecondsRealtime(2f);
                Assert(room.IsHost ? NetworkSimulation.Instance.LocalTick > baseTick : room.ReceivedSnapshots > baseSnapshots, "new duel advanced");
                MatchExperience restartedExperience = room.World.GetComponent<MatchExperience>();
                if (!room.IsWatcher) yield return Wait(() => restartedExperience.Report != null && RankedMatch.MatchId == restartedExperience.Report.id &&
                    RankedMatch.Mode == "duel" && RankedMatch.Status == RankedMatch.State.Waiting, "fresh ranked tracking");
                MatchReport restartedReport = restartedExperience.Report;
                Evidence nextEvidence = Record("clean-next", room, room.IsWatcher ? null : restartedReport, room.IsWatcher ? "" : restartedReport?.id);
                if (room.IsHost) File.WriteAllText(Signal("next"), JsonUtility.ToJson(nextEvidence));
                Send(me + ".clean-next");
                yield return Wait(() => Sent(survivors, "clean-next"), "clean-next evidence");
                yield return Wait(() => Has("next"), "next evidence");
                Evidence next = JsonUtility.FromJson<Evidence>(File.ReadAllText(Signal("next")));
                // Watchers carry an empty match id, so only participants must match the host's
                // restarted report id.
                Assert(next.session == room.RotationSession && next.host == party.Rotation.host && next.match != original.match &&
                    (room.IsWatcher || next.match == restartedReport.id), "next round identity matched");
                yield return FinishRound(room, survivors, "final");
            }
            // Marks this process as having reached the end of its scenario.
            Send(me + ".complete");
        }
        /// <summary>
        /// Runs the scenario and then always runs cleanup, even after a failure. The final status
        /// is "party-rotation-ok" only if both succeed. Otherwise it is
        /// "party-rotation-fail:correctness" when cleanup succeeded, or
        /// "party-rotation-fail:cleanup" when it did not.
        /// </summary>
        internal static IEnumerator Guard(IEnumerator run, string[] ids)
        {
            Exception failure = null;
            yield return CommonsCapacityNetworkCheck.Capture(run, error => failure = error, () => Has("started"), 0f);
            // Publishes the "started" marker after a failure and logs only the exception type
            // name.
            if (failure != null) { Send("started"); Debug.Log("Wizard rotation lifecycle failure " + failure.GetType().Name); }
            Cleanup result = new Cleanup { player = PlayFabAccount.Instance.PlayerId }; Exception cleanupFailure = null;
            yield return CommonsCapacityNetworkCheck.Capture(CleanupRun(ids, result), error => cleanupFailure = error, null, 180f);
            // Cleanup counts as successful only when no exception was captured and all three step
            // flags are true.
            result.ok = cleanupFailure == null && result.providerLeft && result.localClosed && result.friendsRemoved;
            Debug.Log("Wizard rotation cleanup " + JsonUtility.ToJson(result));
            Send(result.player + ".cleanup"); bool success = failure == null && result.ok;
            NetworkLaunch.Finish(success, success ? "party-rotation-ok" : "party-rotation-fail:" + (result.ok ? "correctness" : "cleanup"));
        }
        /// <summary>
        /// Cleanup runs in a fixed order. It checks identity, has the leader remove the clean-path
        /// host where that applies, leaves the lobby and confirms it through the log, and closes
        /// the room. It then removes friends and confirms the removal against a fresh friends list.
        /// </summary>
        static IEnumerator CleanupRun(string[] ids, Cleanup result)
        {
            PartyService party = PartyService.Instance;
            bool host = result.player == ids[0]; int localIndex = Array.IndexOf(ids, result.player);
            // The public name must be "TorrinexP" followed by the account's index in ids. For
            // example, index 2 requires "TorrinexP2".
            Assert(localIndex >= 0 && PlayFabAccount.Instance.PublicName == "TorrinexP" + localIndex, "provider canonical name");
            Assert(Validate(ids, Argument("-torrinexPartyRotationNames").Split(',')) && PlayFabAccount.Instance.SignedIn, "cleanup identity and signed-in account");
            // Disables the party component before leaving.
            if (party != null) party.enabled = false;
            // Outside the committed scenario, the leader kicks the original host if it is still a
            // member, so that account is gone before the leader itself departs.
            if (Scenario != "committed" && party?.InParty == true && party.IsLeader && Has("host"))
            {
                Evidence finalExpectation = JsonUtility.FromJson<Evidence>(File.ReadAllText(Signal("host")));
                if (party.LobbyId == finalExpectation.lobby && ids.Contains(finalExpectation.host) && finalExpectation.host != ids[0] &&
                    party.Member(finalExpectation.host) != null)
                {
                    yield return Await(party.Kick(party.Member(finalExpectation.host)));
                    Assert(party.Member(finalExpectation.host) == null, "clean successor removed before leader departed");
                }
            }
            // acknowledged starts true when there is no lobby, so there is then nothing to
            // confirm.
            string lobby = party?.LobbyId ?? ""; bool acknowledged = string.IsNullOrEmpty(lobby), warning = false;
            // The lobby-left log line for this exact lobby sets acknowledged, and a log line
            // starting with "Could not leave rotation lobby" sets warning.
            Application.LogCallback log = (message, trace, type) => { if (message == "torrinex-party-qa-lobby-left:" + lobby) acknowledged = true; if (message.StartsWith("Could not leave rotation lobby", StringComparison.Ordinal)) warning = true; };
            Application.logMessageReceived += log; Exception leaveFailure = null;
            // The finally block removes the log handler even if leaving throws or the coroutine is
            // stopped.
            try {
                if (party?.InParty == true)
                    yield return CommonsCapacityNetworkCheck.Capture(Await(party.LeaveParty()), error => leaveFailure = error, null, 50f);
            } finally { Application.logMessageReceived -= log; }
            // Leaving the provider counts only when there was no exception, the acknowledgement
            // arrived, no warning was logged, and the party reports it is out.
            result.providerLeft = leaveFailure == null && acknowledged && !warning && party?.InParty != true;
            // Later errors are stored only if no earlier leave error was captured, so the first
            // failure is the one kept.
            if (OnlineRoom.Active)
                yield return CommonsCapacityNetworkCheck.Capture(Await(OnlineRoom.Instance.Leave("")),
                    error => { if (leaveFailure == null) leaveFailure = error; }, null, 40f);
            yield return CommonsCapacityNetworkCheck.Capture(Wait(() => !OnlineRoom.Active && party?.InParty != true, "room and lobby close", 40f),
                error => { if (leaveFailure == null) leaveFailure = error; }, null, 45f);
            result.localClosed = !OnlineRoom.Active && party?.InParty != true;
            // Friend removal follows a star pattern: ids[0] removes all other accounts, and each
            // other account removes only ids[0].
            string[] targets = host ? ids.Skip(1).ToArray() : new[] { ids[0] }; Exception removalFailure = null;
            yield return CommonsCapacityNetworkCheck.Capture(Await(Task.WhenAll(targets.Select(id =>
                CommunitySocial.Request("Client/RemoveFriend", new CommunitySocial.Body { id = id })))),
                error => removalFailure = error, null, 40f);
            // Never accept an unrelated or partially refreshed provider snapshot as cleanup proof.
            var fresh = new TaskCompletionSource<GetFriendsListResult>();
            // Reads a new friends list after the removals, and a failed read is turned into an
            // IOException.
            PlayFabAccount.Instance.Client.GetFriendsList(new GetFriendsListRequest(),
                friends => fresh.TrySetResult(friends), error => fresh.TrySetException(new IOException("Cleanup friend refresh failed.")));
            yield return CommonsCapacityNetworkCheck.Capture(Await(fresh.Task), error => { if (removalFailure == null) removalFailure = error; }, null, 35f);
            // Friends count as removed only when no error was captured, the refresh succeeded, and
            // none of the targets still appear in the list.
            result.friendsRemoved = removalFailure == null && fresh.Task.IsCompletedSuccessfully && fresh.Task.Result != null &&
                !(fresh.Task.Result.Friends?.Any(friend => targets.Contains(friend.FriendPlayFabId)) ?? false);
        }
    }
}
