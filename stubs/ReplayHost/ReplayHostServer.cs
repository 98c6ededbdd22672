// Stands in for the game's replay host (the private cloud copy of an account's replays): a plain local HTTP server.
// Under its base URL (what TORRINEX_REPLAY_URL points the game at):
//   POST replays/declare   {sha256, bytes, file, record, fingerprint} -> {status, url, blockBytes} to send the blocks, or {status}
//                          when the account already keeps that replay
//   PUT  blobs/<sha>?sig=..&comp=block&blockid=<id>   one block (201)
//   PUT  blobs/<sha>?sig=..&comp=blocklist            <BlockList><Latest>id</Latest>...</BlockList>: the blob from its blocks (201)
//   POST replays/commit    {sha256}: the blob's SHA-256 is checked, the replay joins the account's library -> {status}
//   POST replays/v1/library/<PlayFabId> {cursor} -> {matches: [...], cursor: ""}
//   POST replays/v1/restore {matchId, sha256} -> {status, url, sha256, bytes, file, perspective}, or {status} when it is not kept
//   GET  files/<sha>       the stored replay, honouring a "Range: bytes=N-" header (206)
// Each status, and a library entry's availability, is the game's own name for it (read through HiddenNames).
// The session ticket header is checked against the PlayFab stand-in's accounts folder (TORRINEX_BACKEND_DIR).
// Everything is kept in a folder: <folder>/<PlayFabId>/<sha>.wzs and <sha>.json (the declared record), blocks/ while uploading.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Torrinex.StandIns
{
    public sealed class ReplayHostServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string folder, backend;
        readonly object sync = new object();
        public string Url { get; }
        public string Folder => folder;

        public ReplayHostServer(string url, string folder, string backend)
        {
            Url = url.EndsWith("/") ? url : url + "/";
            this.folder = Path.GetFullPath(folder);
            this.backend = Path.GetFullPath(backend);
            Directory.CreateDirectory(this.folder);
            listener.Prefixes.Add(Url);
        }

        public void Start()
        {
            listener.Start();
            LocalHttp.Serve(listener, Serve);
        }

        public void Dispose() { try { listener.Stop(); listener.Close(); } catch (ObjectDisposedException) { } }

        /// <summary>The replays stored for an account (their SHA-256 names), for a look from outside.</summary>
        public string[] Stored(string playFabId) =>
            Directory.Exists(Path.Combine(folder, playFabId)) ? Directory.GetFiles(Path.Combine(folder, playFabId), "*.wzs") : Array.Empty<string>();

        void Serve(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                string path = context.Request.Url.AbsolutePath.Substring(new Uri(Url).AbsolutePath.Length);
                byte[] body;
                using (var memory = new MemoryStream()) { context.Request.InputStream.CopyTo(memory); body = memory.ToArray(); }
                lock (sync) Route(context.Request, path, body, response);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("[replay host] " + e);
                Reply(response, 500, new JsonObject { ["error"] = "server" });
            }
        }

        void Route(HttpListenerRequest request, string path, byte[] body, HttpListenerResponse response)
        {
            if (request.HttpMethod == "GET" && path.StartsWith("files/"))
            {
                string file = Directory.GetFiles(folder, path.Substring(6) + ".wzs", SearchOption.AllDirectories).FirstOrDefault();
                if (file == null) { Reply(response, 404, null); return; }
                Send(response, File.ReadAllBytes(file), request.Headers["Range"]);
                return;
            }
            if (request.HttpMethod == "PUT" && path.StartsWith("blobs/"))
            {
                string sha = path.Substring(6), comp = request.QueryString["comp"];
                if (!Regex.IsMatch(sha, "^[0-9a-f]{64}$") || request.QueryString["sig"] != Signature(sha)) { Reply(response, 403, null); return; }
                string blocks = Path.Combine(folder, "blocks", sha);
                Directory.CreateDirectory(blocks);
                if (comp == "block")
                {
                    File.WriteAllBytes(Path.Combine(blocks, BlockName(request.QueryString["blockid"])), body);
                    Reply(response, 201, null);
                }
                else if (comp == "blocklist")
                {
                    var ids = Regex.Matches(Encoding.UTF8.GetString(body), "<Latest>([^<]*)</Latest>").Select(m => BlockName(m.Groups[1].Value)).ToList();
                    if (ids.Count == 0 || ids.Any(id => !File.Exists(Path.Combine(blocks, id)))) { Reply(response, 400, null); return; }
                    File.WriteAllBytes(Path.Combine(blocks, "blob"), ids.SelectMany(id => File.ReadAllBytes(Path.Combine(blocks, id))).ToArray());
                    Reply(response, 201, null);
                }
                else Reply(response, 400, null);
                return;
            }
            if (request.HttpMethod != "POST") { Reply(response, 404, null); return; }
            string account = Account(request.Headers["X-Torrinex-Authorization"] ?? request.Headers["X-Torrinex-Player"] ?? request.Headers["X-Authorization"]);
            if (account == null) { Reply(response, 401, new JsonObject { ["error"] = "unauthenticated" }); return; }
            var json = body.Length == 0 ? new JsonObject() : JsonNode.Parse(body).AsObject();
            string mine = Path.Combine(folder, account);
            Directory.CreateDirectory(mine);
            switch (path)
            {
                case "replays/declare":
                {
                    string sha = (string)json["sha256"];
                    if (sha == null || !Regex.IsMatch(sha, "^[0-9a-f]{64}$")) { Reply(response, 400, new JsonObject { ["error"] = "invalid" }); return; }
                    if (File.Exists(Path.Combine(mine, sha + ".wzs"))) { Reply(response, 200, new JsonObject { ["status"] = HiddenNames.Get("bhl") }); return; }
                    File.WriteAllText(Path.Combine(mine, sha + ".json"), new JsonObject
                    {
                        ["file"] = (string)json["file"], ["bytes"] = (long)json["bytes"], ["record"] = json["record"]?.DeepClone(),
                    }.ToJsonString());
                    Reply(response, 200, new JsonObject { ["status"] = HiddenNames.Get("bhw"), ["url"] = Url + "blobs/" + sha + "?sig=" + Signature(sha), ["blockBytes"] = 256 * 1024 });
                    return;
                }
                case "replays/commit":
                {
                    string sha = (string)json["sha256"] ?? "", blob = Path.Combine(folder, "blocks", sha, "blob");
                    if (!File.Exists(Path.Combine(mine, sha + ".json")) || !File.Exists(blob)) { Reply(response, 409, new JsonObject { ["error"] = "incomplete" }); return; }
                    if (Hash(File.ReadAllBytes(blob)) != sha) { Reply(response, 409, new JsonObject { ["error"] = "mismatch" }); return; }
                    File.Move(blob, Path.Combine(mine, sha + ".wzs"), true);
                    Directory.Delete(Path.Combine(folder, "blocks", sha), true);
                    Console.Error.WriteLine("[replay host] stored " + sha + " for " + account);
                    Reply(response, 200, new JsonObject { ["status"] = HiddenNames.Get("bhM") });
                    return;
                }
                case "replays/v1/restore":
                {
                    string matchId = (string)json["matchId"];
                    var found = Library(mine).FirstOrDefault(m => (string)m["matchId"] == matchId);
                    if (found == null) { Reply(response, 200, new JsonObject { ["status"] = HiddenNames.Get("ZD") }); return; }
                    Reply(response, 200, new JsonObject
                    {
                        ["status"] = HiddenNames.Get("eV"), ["url"] = Url + "files/" + (string)found["sha256"], ["sha256"] = (string)found["sha256"],
                        ["bytes"] = (long)found["bytes"], ["file"] = (string)found["file"], ["perspective"] = (string)found["perspective"],
                    });
                    return;
                }
                default:
                    if (path.StartsWith("replays/v1/library/"))
                    {
                        if (path.Substring(19) != account) { Reply(response, 403, new JsonObject { ["error"] = "forbidden" }); return; }
                        Reply(response, 200, new JsonObject { ["matches"] = new JsonArray(Library(mine).ToArray()), ["cursor"] = "" });
                        return;
                    }
                    Reply(response, 404, null);
                    return;
            }
        }

        // The account's stored replays, described by the records declared with them.
        static IEnumerable<JsonNode> Library(string mine)
        {
            foreach (string file in Directory.GetFiles(mine, "*.wzs").OrderBy(f => f))
            {
                string sha = Path.GetFileNameWithoutExtension(file);
                var declared = JsonNode.Parse(File.ReadAllText(Path.Combine(mine, sha + ".json")));
                var record = declared["record"] ?? new JsonObject();
                yield return new JsonObject
                {
                    ["matchId"] = (string)record["matchId"] ?? "", ["createdUtc"] = (string)record["createdUtc"] ?? "",
                    ["ruleset"] = (string)record["ruleset"] ?? "", ["availability"] = HiddenNames.Get("eV"), ["sha256"] = sha,
                    ["file"] = (string)declared["file"], ["perspective"] = "owner",
                    ["names"] = record["names"]?.DeepClone() ?? new JsonArray("", ""), ["accounts"] = record["accounts"]?.DeepClone() ?? new JsonArray("", ""),
                    ["score"] = record["score"]?.DeepClone() ?? new JsonArray(0, 0), ["field"] = (int?)record["field"] ?? 0,
                    ["winner"] = (int?)record["winner"] ?? -1, ["complete"] = (bool?)record["complete"] ?? false,
                    ["duration"] = (float?)record["duration"] ?? 0f, ["bytes"] = new FileInfo(file).Length,
                };
            }
        }

        // The account a session ticket belongs to, as the PlayFab stand-in's accounts folder keeps them.
        string Account(string ticket)
        {
            if (string.IsNullOrEmpty(ticket) || !Directory.Exists(Path.Combine(backend, "accounts"))) return null;
            foreach (string file in Directory.GetFiles(Path.Combine(backend, "accounts"), "*.json"))
            {
                using var document = JsonDocument.Parse(File.ReadAllText(file));
                var root = document.RootElement;
                if (root.TryGetProperty("sessionTickets", out var tickets) && tickets.EnumerateArray().Any(t => t.GetString() == ticket))
                    return root.GetProperty("playFabId").GetString();
            }
            return null;
        }

        static string BlockName(string id) => Convert.ToHexString(Encoding.UTF8.GetBytes(id ?? ""));
        static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        string Signature(string sha) => Hash(Encoding.UTF8.GetBytes(folder + sha)).Substring(0, 16);

        static void Send(HttpListenerResponse response, byte[] data, string range)
        {
            long from = 0;
            var match = range == null ? null : Regex.Match(range, @"^bytes=(\d+)-$");
            if (match != null && match.Success) from = Math.Min(long.Parse(match.Groups[1].Value), data.Length);
            response.StatusCode = match != null && match.Success ? 206 : 200;
            if (response.StatusCode == 206) response.Headers["Content-Range"] = "bytes " + from + "-" + (data.Length - 1) + "/" + data.Length;
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = data.Length - from;
            response.OutputStream.Write(data, (int)from, (int)(data.Length - from));
            response.Close();
        }

        static void Reply(HttpListenerResponse response, int code, JsonNode json)
        {
            response.StatusCode = code;
            byte[] bytes = Encoding.UTF8.GetBytes(json?.ToJsonString() ?? "{}");
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
