using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Torrinex
{
    /// <summary>
    /// The rated match of this process (begin, result delivery, confirmation, forfeits, the rating it
    /// moved) and the HTTP gateway to the game's backend that carries it and the other backend calls
    /// (leaderboards, trials, daily court, celebrations, diagnostics). The backend's address is a
    /// setting: TORRINEX_BACKEND_URL, by default this machine.
    /// </summary>
    public static class RankedMatch
    {
        public enum State { None, Idle, Waiting, Settled, Disputed, Void, Offline, Unrated }

        /// <summary>The report modes of a rated duel, a rated cup match and a quick match.</summary>
        public const string MatchType = "rated";
        public const string CupMatchType = "rated-cup";
        public const string QuickMode = "quick-match";
        /// <summary>The status of a reply that grants what was asked.</summary>
        public const string Join = "ok";
        /// <summary>The 429 code of a full rating service (RankedTransientFailure.Code).</summary>
        public const string ServerBusy = "rated_capacity_exhausted";
        /// <summary>Team matches report their result too.</summary>
        public const bool TeamReports = true;

        public const string BackendSetting = "TORRINEX_BACKEND_URL";
        public const string DefaultBackend = "http://127.0.0.1:8790";

        public static State Status { get; private set; } = State.None;
        public static string MatchId { get; private set; }
        public static string Mode { get; private set; } = "";
        /// <summary>The backend accepted the match as rated.</summary>
        public static bool Rated { get; private set; }
        public static bool PollingDone { get; private set; } = true;
        public static RankedChange Change { get; private set; }
        public static CareerAward Career { get; private set; }
        public static bool Won { get; private set; }
        public static RankedOutcome Outcome { get; private set; }
        public static bool ForfeitNotice { get; private set; }
        public static bool ForfeitedByMe { get; private set; }

        public static bool InProgress => Status == State.Waiting && !PollingDone;
        public static bool RatedInProgress => Rated && (Status == State.Idle || InProgress);
        public static string RatingName => Mode == CupMatchType ? "Cup rating" : "Rating";

        static int localSlot, localTeam, operation;

        public static void SetLocalSlot(int slot) => localSlot = slot;
        public static void SetLocalTeam(int team) => localTeam = team;
        public static void ClearForfeitNotice() => ForfeitNotice = false;

        /// <summary>This player leaves a live match of its own accord (a forfeit by this seat).</summary>
        public static void NotifyLeaving()
        {
            if (MatchId == null || Status == State.None || Status == State.Unrated) return;
            ForfeitedByMe = true;
            ForfeitNotice = Rated;
        }

        /// <summary>An online match has begun: the backend is told, and says whether it is rated.</summary>
        public static async void Begin(Courtyard world, string matchId, MatchReport report)
        {
            if (string.IsNullOrEmpty(matchId) || MatchId == matchId && Status != State.None) return;
            int current = ++operation;
            MatchId = matchId;
            Mode = report != null && !string.IsNullOrEmpty(report.mode) ? report.mode : MatchType;
            Status = State.Idle;
            Rated = false;
            PollingDone = true;
            Change = null;
            Career = null;
            Won = false;
            Outcome = null;
            ForfeitNotice = ForfeitedByMe = false;
            var room = OnlineRoom.Instance;
            var start = new RankedStart
            {
                matchId = matchId,
                host = room != null && room.IsHost ? PlayFabAccount.Instance.PlayerId : room?.RemotePlayFabId,
                guest = room != null && room.IsHost ? room.RemotePlayFabId : PlayFabAccount.Instance.PlayerId,
                ruleset = report?.ruleset,
                configurationHash = world != null ? world.ConfigurationHash : report?.configurationHash,
                configurationVersion = world != null ? world.ConfigurationVersion : report?.configurationVersion ?? 0
            };
            try
            {
                string reply = await RequestJson("ranked/start", JsonUtility.ToJson(start));
                if (current != operation) return;
                RankedResult result = JsonUtility.FromJson<RankedResult>(reply);
                Rated = result != null && result.status == Join;
                Status = Rated ? State.Idle : State.Unrated;
            }
            catch (Exception error)
            {
                if (current != operation) return;
                Debug.LogWarning("[Ranked] start not recorded: " + error.GetType().Name);
                Status = State.Offline;
            }
        }

        public static void Finished(MatchReport report, bool tuned) => Deliver(report, report?.forfeit ?? -1, tuned);

        /// <summary>A match that ended by a departure: the leaving side (loserSlot) forfeits.</summary>
        public static void Abandoned(MatchReport report, int loserSlot, bool tuned) => Deliver(report, loserSlot, tuned);

        static async void Deliver(MatchReport report, int forfeit, bool tuned)
        {
            if (report == null || report.id != MatchId || Status == State.None || Status == State.Unrated
                || Status == State.Offline || !PollingDone && Status == State.Waiting) return;
            int current = ++operation;
            Status = State.Waiting;
            PollingDone = false;
            var ranked = new RankedReport
            {
                matchId = report.id, score = report.score, winner = report.winner, forfeit = forfeit,
                complete = report.complete || forfeit >= 0, tuned = tuned,
                career = new CareerReport { mode = Mode, @field = report.field, hoops = report.hoops, overtime = report.overtime }
            };
            string query = JsonUtility.ToJson(new RankedQuery { matchId = report.id });
            try
            {
                string confirmation = await RankedDelivery.Deliver(JsonUtility.ToJson(ranked), query,
                    (body, poll) => body != null ? RequestJson("ranked/report", body) : RequestJson("ranked/result", poll),
                    milliseconds => Task.Delay(milliseconds), () => current == operation,
                    () => Time.realtimeSinceStartupAsDouble);
                if (current != operation) return;
                Apply(JsonUtility.FromJson<RankedResult>(confirmation));
            }
            catch (Exception error)
            {
                if (current != operation) return;
                Debug.LogWarning("[Ranked] result not confirmed: " + error.GetType().Name);
                Status = State.Void;
            }
            finally
            {
                if (current == operation) PollingDone = true;
            }
        }

        static void Apply(RankedResult result)
        {
            if (result == null) { Status = State.Void; return; }
            Status = result.status == "settled" ? State.Settled
                : result.status == "disputed" ? State.Disputed
                : result.status == "unrated" ? State.Unrated
                : result.status == "void" ? State.Void : State.Waiting;
            Change = result.mmr;
            Career = result.career;
            Outcome = result.outcome;
            Won = result.won || result.outcome != null && result.outcome.winner >= 0 && result.outcome.winner == localTeam;
        }

        /// <summary>A match that never reached kickoff counts for nothing.</summary>
        public static async void CancelBeforeKickoff(string matchId)
        {
            if (string.IsNullOrEmpty(matchId) || matchId != MatchId) return;
            ++operation;
            Status = State.None;
            PollingDone = true;
            Rated = false;
            try { await RequestJson("ranked/cancel", JsonUtility.ToJson(new RankedQuery { matchId = matchId })); }
            catch (Exception error) { Debug.LogWarning("[Ranked] cancel not recorded: " + error.GetType().Name); }
        }

        /// <summary>An interrupted casual match has no result to wait for.</summary>
        public static void StopInterruptedCasual(string matchId)
        {
            if (matchId != MatchId || Rated) return;
            ++operation;
            Status = State.Unrated;
            PollingDone = true;
        }

        /// <summary>Null when this player may queue; otherwise why not (a leaver's cool-down).</summary>
        public static async Task<string> QueueRestriction()
        {
            if (!PlayFabAccount.Instance.SignedIn) return null;
            string reply = await RequestJson("ranked/queue", "{}");
            MatchmakingEligibility eligibility = JsonUtility.FromJson<MatchmakingEligibility>(reply);
            if (eligibility == null || eligibility.allowed || eligibility.exempt) return null;
            int wait = Mathf.Max(1, eligibility.retryAfterSeconds);
            return "You left a rated match. You can queue again in " + (wait >= 60 ? (wait + 59) / 60 + " min." : wait + " s.");
        }

        public static async Task<RankedBoard> Leaderboard(string mode) =>
            JsonUtility.FromJson<RankedBoard>(await RequestJson("ranked/board", JsonUtility.ToJson(new RankedBoardQuery { mode = mode })));

        /// <summary>A page of the rating history; a cursor of 0 is the newest page.</summary>
        public static async Task<RankedHistory> History(string mode, int cursor, int generation) =>
            JsonUtility.FromJson<RankedHistory>(await RequestJson("ranked/history", cursor <= 0
                ? JsonUtility.ToJson(new RankedHistoryQuery { mode = mode })
                : JsonUtility.ToJson(new RankedHistoryPageQuery { mode = mode, beforeVersion = cursor, generation = generation })));

        /// <summary>The backend's base address: the setting, else this machine.</summary>
        public static string BackendUrl
        {
            get
            {
                string value = Environment.GetEnvironmentVariable(BackendSetting);
                return (string.IsNullOrWhiteSpace(value) ? DefaultBackend : value.Trim()).TrimEnd('/');
            }
        }

        /// <summary>
        /// POSTs a JSON body to one route of the backend as the signed-in player and returns the reply.
        /// A 429 or 5xx is a RankedTransientFailure (with its retry-after and code); another failure an IOException.
        /// </summary>
        public static async Task<string> RequestJson(string route, string json, CancellationToken cancellation = default)
        {
            string url = BackendUrl + "/" + (route ?? "").TrimStart('/');
            using (var request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST))
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json ?? "{}"));
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                string ticket = PlayFabAccount.Instance.SignedIn ? PlayFabAccount.Instance.Context?.ClientSessionTicket : null;
                if (!string.IsNullOrEmpty(ticket)) request.SetRequestHeader("X-Authorization", ticket);
                request.timeout = 30;
                var sending = request.SendWebRequest();
                while (!sending.isDone)
                {
                    if (cancellation.IsCancellationRequested) { request.Abort(); cancellation.ThrowIfCancellationRequested(); }
                    await Task.Yield();
                }
                string reply = request.downloadHandler?.text ?? "";
                long status = request.responseCode;
                if (request.result == UnityWebRequest.Result.Success) return reply;
                if (status == 429 || status >= 500)
                {
                    int.TryParse(request.GetResponseHeader("Retry-After"), out int retry);
                    string first = (route ?? "").TrimStart('/');
                    int slash = first.IndexOf('/');
                    throw new RankedTransientFailure(status, retry,
                        RankedTransientFailure.ResponseCode(slash >= 0 ? first.Substring(slash + 1) : first, status, reply));
                }
                throw new IOException("The game's server refused " + route + " (" + (status > 0 ? status.ToString() : request.error) + ").");
            }
        }
    }
}
