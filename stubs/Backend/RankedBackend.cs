// Stand-in for the ranked and friends parts of the game's own HTTP backend (RankedMatch.RequestJson:
// "<TORRINEX_BACKEND_URL>/ranked/…", CommunitySocial.Request: "<root>/API/Friends/…" and "<root>/community/search";
// default root http://127.0.0.1:8790): services that identify the player by the PlayFab ClientSessionTicket in
// X-Authorization. It runs in-process: the first game process of this machine listens on those routes when the
// stand-ins load (a process that finds the address taken leaves it to the one listening; other routes of the same
// root may be served by other listeners of the process). It keeps its state in the PlayFab stand-in's folder
// (TORRINEX_BACKEND_DIR): friends are the accounts' own friend lists (as PlayFab's GetFriendsList reads them),
// open friend requests are social/requests.json, a player is online while it asked anything in the last 60 s;
// the rated matches are under ranked/:
//   matches/<matchId>.json   host, guest, status (open, settled, void), each side's report, the settled result
//   players/<PlayFabId>.json rating, games, wins, losses, the rating history, a leaver's cool-down
// Routes (POST, JSON):
//   ranked/queue   {allowed, retryAfterSeconds}: a player who left a rated match waits 120 s
//   ranked/start   {matchId, host, guest}: {"status":"ok"} when the caller is one of two distinct known accounts, else unrated
//   ranked/report  the caller's RankedReport; once both sides agree on the winner (or one side forfeits) the match
//                  settles (Elo, K 32, from 1000) and the reply is the caller's RankedResult; before that it is empty
//   ranked/result  {matchId}: the caller's RankedResult once settled, else empty
//   ranked/cancel  {matchId}: the match is void
//   ranked/board   {mode}: the caller's standing and the top ten; ranked/history {mode}: the caller's last changes
//   API/Friends/List     {status, observedAt, players: [{id, name, status friend|incoming|outgoing, online, heartbeat}]}
//   API/Friends/Request  {name} or {id}: a request (or friends at once when the other asked first) {status sent|friend|unknown, id, name}
//   API/Friends/Accept {id}, API/Friends/Remove {id}: answer a request; end a friendship or a request
//   community/search     {query}: {status, players: [{id, name}]}, wizard names that start with the query
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PlayFab
{
    static class RankedBackend
    {
        const int Placement = 3, StartRating = 1000, LeaverSeconds = 120;
        [ModuleInitializer]
        internal static void Start()
        {
            var value = Environment.GetEnvironmentVariable("TORRINEX_BACKEND_URL");
            var root = Torrinex.StandIns.LocalHttp.LoopbackRoot(string.IsNullOrWhiteSpace(value) ? "http://127.0.0.1:8790" : value);
            if (root != null) Torrinex.StandIns.LocalHttp.Listen(Answer, root + "ranked/", root + "API/Friends/", root + "community/");
        }

        static void Answer(HttpListenerContext context)
        {
            int status = 200;
            string reply;
            try
            {
                string body = Torrinex.StandIns.LocalHttp.Body(context.Request);
                var account = LocalBackend.ByTicket(context.Request.Headers["X-Authorization"]);
                var path = context.Request.Url.AbsolutePath.TrimEnd('/');
                var route = path.Substring(path.LastIndexOf('/') + 1);
                var request = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
                if (context.Request.HttpMethod != "POST") { status = 404; reply = "{\"error\":\"no such route\"}"; }
                else if (account == null) { status = 401; reply = "{\"error\":\"unauthorized\"}"; }
                else reply = LocalBackend.Locked(() => path.Contains("/ranked/") ? Route(route, account.PlayFabId, request, ref status)
                    : Social(route, account, request, ref status));
            }
            catch (Exception e)
            {
                status = 400;
                reply = "{\"error\":" + JsonConvert.ToString(e.Message) + "}";
            }
            Torrinex.StandIns.LocalHttp.Reply(context.Response, status, Encoding.UTF8.GetBytes(reply));
        }

        static string Route(string route, string player, JObject request, ref int status)
        {
            string matchId = (string)request["matchId"];
            switch (route)
            {
                case "queue":
                {
                    var standing = Player(player);
                    long wait = (long)standing["leaverUntil"] - Now / 1000;
                    return new JObject { ["allowed"] = wait <= 0, ["exempt"] = false, ["retryAfterSeconds"] = Math.Max(0, wait) }.ToString(Formatting.None);
                }
                case "start":
                {
                    string host = (string)request["host"], guest = (string)request["guest"];
                    bool rated = ValidId(matchId) && host != guest && (player == host || player == guest)
                        && LocalBackend.Load(host) != null && LocalBackend.Load(guest) != null;
                    if (!rated) return "{\"status\":\"unrated\"}";
                    var match = Match(matchId) ?? new JObject { ["matchId"] = matchId, ["host"] = host, ["guest"] = guest, ["status"] = "open", ["reports"] = new JObject() };
                    if ((string)match["host"] != host || (string)match["guest"] != guest) return "{\"status\":\"unrated\"}";
                    Save(MatchPath(matchId), match);
                    return "{\"status\":\"ok\"}";
                }
                case "report":
                {
                    var match = Member(matchId, player, ref status);
                    if (match == null) return "{\"error\":\"unknown match\"}";
                    if ((string)match["status"] == "open")
                    {
                        request.Remove("career");
                        match["reports"][player] = request;
                        Settle(match);
                        Save(MatchPath(matchId), match);
                    }
                    return Result(match, player);
                }
                case "result":
                {
                    var match = Member(matchId, player, ref status);
                    return match == null ? "{\"error\":\"unknown match\"}" : Result(match, player);
                }
                case "cancel":
                {
                    var match = Member(matchId, player, ref status);
                    if (match == null) return "{\"error\":\"unknown match\"}";
                    if ((string)match["status"] == "open") { match["status"] = "void"; Save(MatchPath(matchId), match); }
                    return "{\"status\":\"void\"}";
                }
                case "board":
                {
                    var everyone = Directory.Exists(Folder("players"))
                        ? Directory.GetFiles(Folder("players"), "*.json").Select(path => JObject.Parse(File.ReadAllText(path))).ToList()
                        : new List<JObject>();
                    var rated = everyone.Where(p => (int)p["games"] >= Placement).OrderByDescending(p => (int)p["rating"]).ToList();
                    var you = Player(player);
                    int rank = rated.FindIndex(p => (string)p["id"] == player) + 1;
                    return new JObject
                    {
                        ["placement"] = Placement,
                        ["you"] = new JObject { ["rank"] = rank, ["mmr"] = you["rating"], ["games"] = you["games"], ["wins"] = you["wins"], ["losses"] = you["losses"], ["placement"] = Placement },
                        ["top"] = new JArray(rated.Take(10).Select((p, i) => new JObject { ["rank"] = i + 1, ["mmr"] = p["rating"], ["name"] = LocalBackend.Load((string)p["id"])?.DisplayName ?? "", ["you"] = (string)p["id"] == player })),
                    }.ToString(Formatting.None);
                }
                case "history":
                {
                    var history = ((JArray)Player(player)["history"]).Reverse().Take(Math.Max(1, (int?)request["limit"] ?? 5));
                    return new JObject { ["mode"] = (string)request["mode"] ?? "", ["entries"] = new JArray(history) }.ToString(Formatting.None);
                }
            }
            status = 404;
            return "{\"error\":\"no such route\"}";
        }

        static string Social(string route, BackendAccount me, JObject request, ref int status)
        {
            var seen = Seen();
            seen[me.PlayFabId] = Now;
            Save(SocialPath("seen"), seen);
            var requests = Requests();
            switch (route)
            {
                case "List":
                {
                    var players = new JArray();
                    void Add(string id, string state)
                    {
                        long heartbeat = (long?)seen[id] ?? 0;
                        players.Add(new JObject { ["id"] = id, ["name"] = LocalBackend.Load(id)?.DisplayName ?? "", ["status"] = state, ["online"] = Now - heartbeat < 60000, ["heartbeat"] = heartbeat });
                    }
                    foreach (var id in me.Friends) Add(id, "friend");
                    foreach (var r in requests.Where(r => (string)r["to"] == me.PlayFabId)) Add((string)r["from"], "incoming");
                    foreach (var r in requests.Where(r => (string)r["from"] == me.PlayFabId)) Add((string)r["to"], "outgoing");
                    return new JObject { ["status"] = "ok", ["observedAt"] = Now, ["players"] = players }.ToString(Formatting.None);
                }
                case "Request":
                {
                    string name = (string)request["name"], wanted = (string)request["id"];
                    var other = wanted != null ? LocalBackend.Load(wanted)
                        : LocalBackend.All().FirstOrDefault(a => string.Equals(a.DisplayName, name, StringComparison.OrdinalIgnoreCase));
                    if (other == null || other.PlayFabId == me.PlayFabId) return "{\"status\":\"unknown\"}";
                    var reply = new JObject { ["id"] = other.PlayFabId, ["name"] = other.DisplayName ?? "" };
                    if (me.Friends.Contains(other.PlayFabId)) reply["status"] = "friend";
                    else if (requests.Any(r => (string)r["from"] == other.PlayFabId && (string)r["to"] == me.PlayFabId))
                    {
                        Befriend(me, other, requests);
                        reply["status"] = "friend";
                    }
                    else
                    {
                        if (!requests.Any(r => (string)r["from"] == me.PlayFabId && (string)r["to"] == other.PlayFabId))
                            requests.Add(new JObject { ["from"] = me.PlayFabId, ["to"] = other.PlayFabId, ["at"] = Now });
                        reply["status"] = "sent";
                    }
                    Save(SocialPath("requests"), new JObject { ["requests"] = requests });
                    return reply.ToString(Formatting.None);
                }
                case "Accept":
                {
                    var other = LocalBackend.Load((string)request["id"]);
                    if (other == null || !requests.Any(r => (string)r["from"] == other.PlayFabId && (string)r["to"] == me.PlayFabId))
                    { status = 404; return "{\"error\":\"no such request\"}"; }
                    Befriend(me, other, requests);
                    Save(SocialPath("requests"), new JObject { ["requests"] = requests });
                    return "{\"status\":\"friend\"}";
                }
                case "Remove":
                {
                    string id = (string)request["id"];
                    var other = LocalBackend.Load(id);
                    me.Friends.Remove(id);
                    LocalBackend.Save(me);
                    if (other != null && other.Friends.Remove(me.PlayFabId)) LocalBackend.Save(other);
                    foreach (var r in requests.Where(r => (string)r["from"] == id && (string)r["to"] == me.PlayFabId
                        || (string)r["from"] == me.PlayFabId && (string)r["to"] == id).ToList()) r.Remove();
                    Save(SocialPath("requests"), new JObject { ["requests"] = requests });
                    return "{\"status\":\"ok\"}";
                }
                case "search":
                {
                    string query = ((string)request["query"] ?? "").Trim();
                    var found = query.Length == 0 ? Enumerable.Empty<BackendAccount>() : LocalBackend.All()
                        .Where(a => a.PlayFabId != me.PlayFabId && a.DisplayName != null && a.DisplayName.StartsWith(query, StringComparison.OrdinalIgnoreCase));
                    return new JObject { ["status"] = "ok", ["players"] = new JArray(found.Take(20).Select(a => new JObject { ["id"] = a.PlayFabId, ["name"] = a.DisplayName })) }.ToString(Formatting.None);
                }
            }
            status = 404;
            return "{\"error\":\"no such route\"}";
        }

        static void Befriend(BackendAccount me, BackendAccount other, JArray requests)
        {
            if (!me.Friends.Contains(other.PlayFabId)) me.Friends.Add(other.PlayFabId);
            if (!other.Friends.Contains(me.PlayFabId)) other.Friends.Add(me.PlayFabId);
            LocalBackend.Save(me);
            LocalBackend.Save(other);
            foreach (var r in requests.Where(r => (string)r["from"] == other.PlayFabId && (string)r["to"] == me.PlayFabId
                || (string)r["from"] == me.PlayFabId && (string)r["to"] == other.PlayFabId).ToList()) r.Remove();
        }

        static JObject Seen() => File.Exists(SocialPath("seen")) ? JObject.Parse(File.ReadAllText(SocialPath("seen"))) : new JObject();
        static JArray Requests() => File.Exists(SocialPath("requests")) ? (JArray)JObject.Parse(File.ReadAllText(SocialPath("requests")))["requests"] : new JArray();
        static string SocialPath(string name) => Path.Combine(LocalBackend.Dir, "social", name + ".json");

        // Both sides reported the same outcome, or a side forfeited: the match counts, ratings move.
        static void Settle(JObject match)
        {
            string host = (string)match["host"], guest = (string)match["guest"];
            var reports = (JObject)match["reports"];
            var first = reports[host] ?? reports[guest];
            var second = reports[guest] ?? reports[host];
            int forfeit = Math.Max((int?)first["forfeit"] ?? -1, (int?)second["forfeit"] ?? -1);
            if (forfeit < 0 && (reports[host] == null || reports[guest] == null)) return;
            if (forfeit < 0 && (int)first["winner"] != (int)second["winner"]) { match["status"] = "disputed"; return; }
            int winner = forfeit >= 0 ? 1 - Math.Min(1, forfeit) : (int)first["winner"];
            match["status"] = "settled";
            match["outcome"] = new JObject { ["complete"] = (bool?)first["complete"] ?? true, ["score"] = first["score"], ["winner"] = winner, ["forfeit"] = forfeit };
            var a = Player(host);
            var b = Player(guest);
            int ra = (int)a["rating"], rb = (int)b["rating"];
            double expected = 1 / (1 + Math.Pow(10, (rb - ra) / 400.0));
            int delta = winner < 0 ? 0 : (int)Math.Round(32 * ((winner == 0 ? 1 : 0) - expected));
            match["changes"] = new JObject { [host] = Move(a, delta, winner == 0, match), [guest] = Move(b, -delta, winner == 1, match) };
        }

        static JObject Move(JObject standing, int delta, bool won, JObject match)
        {
            int before = (int)standing["rating"];
            standing["rating"] = before + delta;
            standing["games"] = (int)standing["games"] + 1;
            standing[won ? "wins" : "losses"] = (int)standing[won ? "wins" : "losses"] + 1;
            var history = (JArray)standing["history"];
            history.Add(new JObject
            {
                ["matchId"] = match["matchId"], ["at"] = Now, ["version"] = history.Count + 1, ["games"] = standing["games"],
                ["placement"] = Placement, ["before"] = before, ["after"] = before + delta, ["delta"] = delta, ["won"] = won,
            });
            var outcome = (JObject)match["outcome"];
            if (!won && (int)outcome["forfeit"] >= 0) standing["leaverUntil"] = Now / 1000 + LeaverSeconds;
            Save(PlayerPath((string)standing["id"]), standing);
            return new JObject
            {
                ["before"] = before, ["after"] = before + delta, ["delta"] = delta, ["games"] = standing["games"],
                ["placement"] = Placement, ["placementComplete"] = (int)standing["games"] >= Placement,
            };
        }

        static string Result(JObject match, string player)
        {
            var state = (string)match["status"];
            if (state == "open") return "";
            if (state != "settled") return new JObject { ["status"] = state }.ToString(Formatting.None);
            int team = player == (string)match["host"] ? 0 : 1;
            return new JObject
            {
                ["status"] = "settled", ["won"] = (int)match["outcome"]["winner"] == team,
                ["mmr"] = match["changes"][player], ["outcome"] = match["outcome"],
            }.ToString(Formatting.None);
        }

        static JObject Member(string matchId, string player, ref int status)
        {
            var match = ValidId(matchId) ? Match(matchId) : null;
            if (match != null && ((string)match["host"] == player || (string)match["guest"] == player)) return match;
            status = 404;
            return null;
        }

        static JObject Player(string id)
        {
            var path = PlayerPath(id);
            return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject
            {
                ["id"] = id, ["rating"] = StartRating, ["games"] = 0, ["wins"] = 0, ["losses"] = 0, ["leaverUntil"] = 0L, ["history"] = new JArray(),
            };
        }

        static JObject Match(string id) => File.Exists(MatchPath(id)) ? JObject.Parse(File.ReadAllText(MatchPath(id))) : null;
        static bool ValidId(string id) => !string.IsNullOrEmpty(id) && id.Length <= 128 && id.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        static string Folder(string name) => Path.Combine(LocalBackend.Dir, "ranked", name);
        static string MatchPath(string id) => Path.Combine(Folder("matches"), id + ".json");
        static string PlayerPath(string id) => Path.Combine(Folder("players"), id + ".json");
        static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        static void Save(string path, JObject value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, value.ToString());
        }
    }
}
