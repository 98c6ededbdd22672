/*
 * Sends ranked match results and proves the disconnect path end to end. A failure type records
 * retryable HTTP errors, keeping only two known server codes. Deliver submits a report up to three
 * times with backoff, then polls a query until a confirmation arrives. Every wait in it is checked
 * against one 180-second deadline and a cancellation callback. The coroutine check only runs under
 * strict launch conditions, and in the void scenario it forces a guest disconnect. It then waits
 * for polling to finish and writes JSON evidence comparing the live report, the player's rewards
 * and the saved replay against the expected outcome.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using PlayFab.MultiplayerModels;
using UnityEngine;
using UnityEngine.Networking;

namespace Torrinex
{
    /// <summary>
    /// Deliver catches this before plain IOException so that the server's retry delay can replace
    /// the default backoff.
    /// </summary>
    internal sealed class RankedTransientFailure : IOException
    {
        public readonly long HttpStatus;
        public readonly int RetryAfterSeconds;
        public readonly string Code;
        /// <summary>
        /// A negative retry delay is clamped to 0. Any code other than the two listed is stored as
        /// an empty string, so Code is never null.
        /// </summary>
        public RankedTransientFailure(long status, int retryAfter = 0, string code = null)
            : base($"Ranked service unavailable ({status})") { HttpStatus = status; RetryAfterSeconds = Math.Max(0, retryAfter); Code = code == "rated_capacity_exhausted" || code == "rating_list_temporarily_unavailable" ? code : ""; }
        /// <summary>
        /// Returns the expected error code only for the "queue" or "query" route, a 429 status and
        /// a body of at most 2048 characters whose JSON "error" field equals that route's code.
        /// Otherwise it returns an empty string.
        /// </summary>
        internal static string ResponseCode(string route, long status, string response)
        {
            var expected = route == "queue" ? "rated_capacity_exhausted" : route == "query" ? "rating_list_temporarily_unavailable" : "";
            if (expected.Length == 0 || status != 429 || string.IsNullOrEmpty(response) || response.Length > 2048) return "";
            // Malformed JSON is swallowed and gives an empty string rather than an exception.
            try { var error = JsonUtility.FromJson<ErrorReply>(response)?.error; return error == expected ? error : ""; } catch (Exception) { return ""; }
        }
        [Serializable] private sealed class ErrorReply { public string error; }
    }

    /// <summary>Delivers an immutable result and polls confirmation inside one bounded window.</summary>
    internal static class RankedDelivery
    {
        /// <summary>
        /// Forty polls of 5 seconds would take 200 seconds, longer than the 180-second window. With
        /// a real clock, the window check therefore ends polling before the poll count does.
        /// </summary>
        internal const int MaxSubmitAttempts = 3, MaxPolls = 40;
        internal const double MaxSeconds = 180.0;
        /// <summary>
        /// The request callback is called as (report, null) to submit and as (null, query) to poll.
        /// The delay, current and clock callbacks let callers drive time and cancellation.
        /// </summary>
        internal static async Task<string> Deliver(
            string report, string query, Func<string, string, Task<string>> request,
            Func<int, Task> delay, Func<bool> current, Func<double> clock)
        {
            var deadline = clock() + MaxSeconds; string confirmation = null;
            // When current() reports false, the whole delivery aborts with
            // OperationCanceledException instead of returning.
            void Check() { if (!current()) { throw new OperationCanceledException(); } }
            async Task Wait(int milliseconds)
            {
                Check();
                // A wait that would reach the deadline throws at once rather than sleeping first.
                // For example, with 3 seconds left, a 5-second poll wait times out immediately.
                if (clock() + milliseconds / 1000.0 >= deadline) { throw new TimeoutException("Ranked result confirmation window expired."); }
                // Currency is checked again after the delay, because the match may have changed
                // while waiting.
                await delay(milliseconds); Check();
            }
            for (int attempt = 0; attempt < MaxSubmitAttempts; attempt++)
            {
                Check();
                // Backoff traced: a plain IOException on attempt 0 waits 2000 ms and on attempt 1
                // waits 4000 ms; a failure on attempt 2 is rethrown. A transient failure carrying
                // RetryAfterSeconds 7 waits 7000 ms instead.
                try { confirmation = await request(report, null); break; }
                catch (RankedTransientFailure e) { if (attempt + 1 >= MaxSubmitAttempts) { throw; } await Wait(e.RetryAfterSeconds > 0 ? e.RetryAfterSeconds * 1000 : 2000 << attempt); }
                catch (IOException) { if (attempt + 1 >= MaxSubmitAttempts) { throw; } await Wait(2000 << attempt); }
            }
            // A successful submit that returns an empty or null confirmation is not final; it
            // falls through to polling.
            if (!string.IsNullOrEmpty(confirmation)) { return confirmation; }
            for (int poll = 0; poll < MaxPolls; poll++)
            {
                await Wait(5000);
                // Poll failures, including RankedTransientFailure as an IOException subclass,
                // count as no answer yet and never end the loop early.
                try { confirmation = await request(null, query); } catch (IOException) { confirmation = null; }
                if (!string.IsNullOrEmpty(confirmation)) { return confirmation; }
            }
            throw new TimeoutException("Ranked result confirmation window expired.");
        }
    }

    internal static class RankedDisconnectCheck
    {
        /// <summary>
        /// Returns the argument that follows the named flag. It gives null when the flag is missing
        /// or is the last argument.
        /// </summary>
        private static string A(string a) { var v = Environment.GetCommandLineArgs(); var i = Array.IndexOf(v, a); return i >= 0 && i + 1 < v.Length ? v[i + 1] : null; }
        [Serializable] private sealed class Evidence { public string scenario, player, match, state, confirmation, replay, replayConfirmation, title; public bool host, pass, prematureVictory, rewardsSaved, careerReceipt, serverCareer; public int seat, expectedWinner, pendingFrames, winner, forfeit, replayWinner, replayForfeit, frames; }
        /// <summary>
        /// Coroutine that checks ranked disconnect handling and always ends by calling
        /// NetworkLaunch.Finish with a pass flag and a message.
        /// </summary>
        internal static System.Collections.IEnumerator Run(OnlineRoom room, string scenario)
        {
            var result = A("-rankedResultOut"); var ready = A("-rankedReadyOut");
            var command = Environment.GetCommandLineArgs();
            var uri = Uri.TryCreate(A("-rankedServiceUrl"), UriKind.Absolute, out var serviceUri) ? serviceUri : null;
            if (!Application.isBatchMode || Array.IndexOf(command, "-batchmode") < 0 || Array.IndexOf(command, "-nographics") < 0 ||
                string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TORRINEX_RANKED_SERVICE_TOKEN")) ||
                uri == null || uri.Scheme != "http" || uri.Host != "127.0.0.1" || uri.AbsolutePath != "/v1/rated/beta/account" || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) ||
                string.IsNullOrEmpty(result) || !System.IO.Path.IsPathRooted(result) || string.IsNullOrEmpty(ready) || !System.IO.Path.IsPathRooted(ready) ||
                scenario != "victory" && scenario != "defeat" && scenario != "void" && scenario != "party") { NetworkLaunch.Finish(false, "Disconnect mode was not explicitly enabled."); yield break; }
            var experience = ((Component)room.World).GetComponent<MatchExperience>();
            // Four seats are accepted only for the victory and party scenarios. The ranked match
            // must still be Waiting and must carry the same id as the local report.
            bool pass = experience?.Report != null && (room.SeatCount == 2 || room.SeatCount == 4 && (scenario == "victory" || scenario == "party")) &&
                RankedMatch.Status == RankedMatch.State.Waiting && RankedMatch.MatchId == experience.Report.id;
            if (!pass) { NetworkLaunch.Finish(false, "Ranked match wiring was incomplete."); yield break; }
            System.IO.Directory.CreateDirectory(result); MatchArchive.FolderOverride = System.IO.Path.Combine(result, "replays"); experience.EnableTestPersistence = true;
            // Expected winner: void expects -1 (no winner), victory expects the team opposite the
            // host seat's team, and defeat and party expect the host seat's own team.
            var evidence = new Evidence { scenario = scenario, host = room.IsHost, seat = room.LocalSeat,
                player = PlayFabAccount.Instance.PlayerId, match = RankedMatch.MatchId, expectedWinner = scenario == "void" ? -1 : scenario == "victory" ? Teams.Other(Teams.TeamOf(room.HostSeat)) : Teams.TeamOf(room.HostSeat) };
            // Uses &=, so one failed check keeps pass false while the later checks still run and
            // log.
            void Assert(string label, bool ok) { pass &= ok; Debug.Log($"[RankDisconnect] {label}={ok}"); }
            void Watch()
            {
                var report = experience.Report;
                // Only the span where the report is complete but ranked status has not reached
                // Settled is watched. In that span any winner, forfeit, won flag, VICTORY title or
                // active VICTORY text marks a premature victory.
                if (report == null || !report.complete || RankedMatch.Status == RankedMatch.State.Settled) { return; }
                evidence.pendingFrames++;
                bool shown = System.Linq.Enumerable.Any(UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Text>(FindObjectsSortMode.None),
                    t => t.isActiveAndEnabled && string.Equals(t.text.Trim(), "VICTORY", StringComparison.OrdinalIgnoreCase));
                evidence.prematureVictory |= (report.Won(evidence.seat) || report.winner != -1 || report.forfeit != -1 || MatchResultConfirmation.Title(report, evidence.seat) == "VICTORY") | shown;
            }
            Debug.Log($"[RankDisconnect] Guard {evidence.player} host={evidence.host} seat={evidence.seat} match={evidence.match}");
            // Waits up to 240 seconds of real time, one frame per loop, for ranked polling to
            // finish.
            var deadline = Time.realtimeSinceStartup + 240f; bool armed = false;
            while (Time.realtimeSinceStartup < deadline && !RankedMatch.PollingDone)
            {
                // In the void scenario the host disconnects the guest once, as soon as the ready
                // file appears. armed stops it from firing again even when the guest count check
                // fails.
                if (scenario == "void" && evidence.host && !armed && System.IO.File.Exists(ready))
                {
                    var nm = room.Manager;
                    var clients = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(nm.ConnectedClientsIds, id => id != Unity.Netcode.NetworkManager.ServerClientId));
                    Assert("single guest connected", clients.Length == 1);
                    if (clients.Length == 1) { nm.DisconnectClient(clients[0]); }
                    armed = true; Debug.Log("[RankDisconnect] Guest disconnect sent.");
                }
                Watch();
                yield return null;
            }
            Watch();
            // The two extra frames let state that changed as polling finished settle before the
            // evidence is read.
            yield return null;
            yield return null;
            evidence.state = RankedMatch.Status.ToString(); evidence.confirmation = experience.Report.resultConfirmation;
            evidence.winner = experience.Report.winner; evidence.forfeit = experience.Report.forfeit;
            evidence.title = MatchResultConfirmation.Title(experience.Report, evidence.seat);
            evidence.rewardsSaved = experience.RewardsSaved;
            evidence.careerReceipt = experience.Career.Profile.receipts.Contains(evidence.match);
            evidence.serverCareer = RankedMatch.Career != null;
            Assert("premature result matches remained ineligible", !evidence.prematureVictory);
            Assert("server confirmation settled the match", RankedMatch.PollingDone && RankedMatch.MatchId == evidence.match && experience.Report.complete);
            bool void_ = scenario == "void";
            // A void needs a void status and code with no winner or forfeit. Other scenarios need
            // a settled code, the expected winner, and a local Won result that agrees with whether
            // the local team is that winner.
            Assert("authoritative outcome settled", void_
                ? RankedMatch.Status == RankedMatch.State.Void && evidence.confirmation == RankedReceipt.CodeVoid && evidence.winner == -1 && evidence.forfeit == -1
                : RankedMatch.Status == RankedMatch.State.Settled && evidence.confirmation == RankedReceipt.CodeSettled && evidence.winner == evidence.expectedWinner && experience.Report.Won(evidence.seat) == (experience.Report.TeamOf(evidence.seat) == evidence.expectedWinner));
            if (void_) { Assert("void withheld rewards and owns no result title", !evidence.rewardsSaved && !evidence.careerReceipt && !evidence.serverCareer && evidence.title == "MATCH VOIDED"); }
            // Waits first for a saved replay file to exist, then two frames, then for saving to
            // stop, so that SavedPath is final before it is loaded.
            yield return PartyMatchCheck.Wait(() => experience.SavingReplay == false && !string.IsNullOrEmpty(experience.SavedPath) && System.IO.File.Exists(experience.SavedPath), 30f);
            yield return null;
            yield return null;
            yield return PartyMatchCheck.Wait(() => !experience.SavingReplay, 30f);
            evidence.replay = experience.SavedPath; MatchReplayData replay = null;
            try { if (!string.IsNullOrEmpty(evidence.replay)) { replay = MatchArchive.Load(evidence.replay); } }
            catch (Exception e) { Debug.Log($"[RankDisconnect] Replay load rejected {e.GetType().Name}"); }
            if (replay != null) { evidence.replayConfirmation = replay.report.resultConfirmation; evidence.replayWinner = replay.report.winner; evidence.replayForfeit = replay.report.forfeit; evidence.frames = replay.frames.Count; }
            // The replay must hold more than two frames and the same id, confirmation, winner and
            // forfeit as the live report. For a void, neither team may count as having won it.
            Assert("verified replay bound to the authoritative outcome", replay != null && replay.frames.Count > 2 && replay.report.id == evidence.match && replay.report.resultConfirmation == evidence.confirmation && replay.report.winner == evidence.winner && replay.report.forfeit == evidence.forfeit && (!void_ || !replay.report.Won(0) && !replay.report.Won(1)));
            if (replay != null) { Assert("replay footer carries authoritative ranked result", ReplayRecord.Describe(evidence.replay).winner == evidence.winner); }
            evidence.pass = pass;
            // The evidence file is written before leaving the room, so it exists even if leaving
            // stalls.
            System.IO.File.WriteAllText(System.IO.Path.Combine(result, "ranked-evidence.json"), JsonUtility.ToJson(evidence, true));
            Debug.Log("[RANKED_EVIDENCE] " + JsonUtility.ToJson(evidence));
            if (OnlineRoom.Active) { yield return PartyMatchCheck.Await(room.Leave("")); }
            NetworkLaunch.Finish(pass, "Ranked " + scenario + " delivery " + evidence.state);
        }
    }
}
