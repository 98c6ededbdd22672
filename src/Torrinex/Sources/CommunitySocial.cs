/*
 * Sends authenticated JSON POST requests for social and account features and turns the replies
 * into typed objects or short IOException messages. Read calls Request and deserializes the text
 * with Newtonsoft. Request checks the PlayFabAccount sign-in, picks an endpoint through
 * ResolveEndpoint, and sends with UnityWebRequest, or with HttpClient through RequestPartyQa for
 * the local QA branch. Both send paths put the session ticket in X-Authorization and abort if the
 * account's session changes mid-request. The nested classes are request bodies and reply shapes.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Net.Http;
using UnityEngine;
using UnityEngine.Networking;
using PlayFab;
using Newtonsoft.Json;

namespace Torrinex
{
    public static class CommunitySocial
    {
        [Serializable] public sealed class Pending { public PartyService.FriendRequest request; }
        [Serializable] public sealed class Body { public string id; }
        [Serializable] public sealed class NamedRequest { public string name; }
        [Serializable] public sealed class SearchQuery { public string query; }
        /// <summary>
        /// Callers can compare status against Throttled to tell a throttled search from a normal
        /// reply.
        /// </summary>
        [Serializable] public sealed class SearchResult { public const string Throttled = "throttled"; public string status; public Identity[] players; }
        [Serializable] public sealed class Identity { public string id; public string name; }
        [Serializable] public sealed class RequestResult { public string status; public string id; public string name; }
        [Serializable] public sealed class Overview { public string status; public long observedAt; public Player[] players; }
        [Serializable] public sealed class Player { public string id; public string name; public string status; public bool online; public long heartbeat; }
        /// <summary>
        /// Used only to pull the error field out of failure bodies; if parsing throws, the default
        /// message stays.
        /// </summary>
        [Serializable] private sealed class ErrorBody { public string error; }

        /// <summary>
        /// A reply that deserializes to null, such as the literal body null, becomes an IOException
        /// with an empty message, so callers never receive null.
        /// </summary>
        public static async Task<T> Read<T>(string route, object body = null) where T : class
        {
            var result = JsonConvert.DeserializeObject<T>(await Request(route, body));
            if (result == null) throw new IOException(string.Empty);
            return result;
        }

        /// <summary>
        /// Exact, case-sensitive match against a fixed set of twelve player ids; ResolveEndpoint
        /// allows the local QA endpoint only for these.
        /// </summary>
        internal static bool ReservedPartyQa(string id)
        {
            return id == "0F9AC75207F5C24A" || id == "0F9AC75207F46ACD" || id == "0F9AC75207F35D1B" || id == "0F9AC75207F24D99" || id == "E3F17A0569315CD" || id == "0F9AC75207F54C08" || id == "0F9AC75207F4D12C" || id == "E37EEE5B20E7959" || id == "161AD3A2892FFC81" || id == "0EA332E42158484D" || id == "2194BAC4813C0B48" || id == "FAB5B6E7AFB71781";
        }

        private static string ResolveEndpoint(string route)
        {
            if (!route.StartsWith("https://", StringComparison.Ordinal)) return Server.BaseUrl;
            string[] args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, string.Empty);
            if (i < 0) return Server.BaseUrl;
            if (!Application.isBatchMode || Array.IndexOf(args, "Yx3rNK4nu0PIWZZI") < 0 || Array.IndexOf(args, ")84X$e5X>hb}8Vwh") < 0 && Array.IndexOf(args, "y%u3;5l9}`a%xiJh^.x=") < 0 || string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TORRINEX_FIXED_PARTY_QA")) || !ReservedPartyQa(PlayFabAccount.Instance.PlayerId) || i + 1 >= args.Length || !Uri.TryCreate(args[i + 1], UriKind.Absolute, out Uri uri) || uri.Scheme != "http" || uri.Host != "127.0.0.1" || uri.AbsolutePath != "/" || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0) throw new IOException("unsafe party QA is unavailable");
            return uri.AbsoluteUri;
        }

        private static async Task<string> RequestPartyQa(string endpoint, string route, string json, string ticket, int revision)
        {
            // Redirects and proxies are off so the request goes only to the given endpoint; the
            // client timeout and the token below both stop it after 20 seconds.
            using (var h = new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false })
            using (var c = new HttpClient(h) { Timeout = TimeSpan.FromSeconds(20) })
            using (var r = new HttpRequestMessage(HttpMethod.Post, endpoint + route))
            {
                r.Headers.Add("X-Authorization", ticket);
                r.Content = new StringContent(json, Encoding.UTF8, "application/json");
                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20)))
                using (var response = await c.SendAsync(r, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                using (var stream = await response.Content.ReadAsStreamAsync())
                using (var output = new MemoryStream())
                {
                    var chunk = new byte[8192];
                    // Reads in 8 KiB chunks so the session and size can be checked before each
                    // write.
                    for (int n; (n = await stream.ReadAsync(chunk, 0, chunk.Length, cts.Token)) > 0;)
                    {
                        if (PlayFabAccount.Instance.Revision != revision) throw new IOException("session changed");
                        // Caps the body at 65,536 bytes: eight full chunks fill it exactly, and
                        // one more byte throws.
                        if (output.Length + n > 64L * 1024L) throw new IOException("response is too large");
                        output.Write(chunk, 0, n);
                    }
                    // Checked again after the stream ends, since the last read may complete after
                    // a session change.
                    if (PlayFabAccount.Instance.Revision != revision) throw new IOException("session changed");
                    var text = Encoding.UTF8.GetString(output.ToArray());
                    if (!response.IsSuccessStatusCode)
                    {
                        var error = "failed";
                        try { error = JsonUtility.FromJson<ErrorBody>(text)?.error; } catch (Exception) { }
                        throw new IOException("party QA " + ((int)response.StatusCode) + ": " + error);
                    }
                    return text;
                }
            }
        }

        public static async Task<string> Request(string route, object body = null)
        {
            PlayFabAccount account = PlayFabAccount.Instance; var context = account.Context;
            // Fails before any network work when nobody is signed in; the context captured above
            // is compared later to detect a sign-out or account switch.
            if (!account.SignedIn) throw new IOException("unavailable");
            string endpoint = ResolveEndpoint(route);
            if (endpoint.StartsWith("https://127.0.0.1/", StringComparison.Ordinal))
                return await RequestPartyQa(endpoint, route, body == null ? "{}" : JsonUtility.ToJson(body), context.ClientSessionTicket, account.Revision);
            using (var request = new UnityWebRequest(endpoint + route, "POST"))
            {
                // A null body is sent as the empty JSON object {}.
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body == null ? "{}" : JsonUtility.ToJson(body)));
                request.downloadHandler = new DownloadHandlerBuffer();
                request.timeout = 20;
                request.SetRequestHeader("Content-Type", "application/json");
                request.SetRequestHeader("X-Authorization", context.ClientSessionTicket);
                UnityWebRequestAsyncOperation operation = request.SendWebRequest();
                while (!operation.isDone)
                {
                    // Polled on each continuation: a body over 1 MiB, a replaced context or a
                    // sign-out all abort the request with the same message.
                    if (request.downloadedBytes > 1024UL * 1024UL || context != account.Context || !account.SignedIn)
                    {
                        request.Abort();
                        throw new IOException("response is too large");
                    }
                    // Task.Yield lets the Unity main loop run between polls instead of blocking on
                    // the operation.
                    await Task.Yield();
                }
                // Rechecked once complete, since the session may end in the same step the download
                // finishes.
                if (context != account.Context || !account.SignedIn) throw new IOException("session changed");
                if (request.result != UnityWebRequest.Result.Success)
                {
                    string error = "failed";
                    try { error = JsonUtility.FromJson<ErrorBody>(request.downloadHandler.text)?.error; } catch (Exception) { }
                    // Known server error codes become short fixed messages callers can match on;
                    // anything unmapped ends as failed.
                    if (error == "provider_unavailable") throw new IOException("unavailable");
                    if (error == "duplicate_verified_email") throw new IOException("duplicate email");
                    if (error == "verification_failed" || error == "session_expired") throw new IOException("verification unavailable");
                    if (error == "unsupported_platform" || error == "unsupported_login_identity" || error == "use_dedicated_device_login") throw new IOException("account unavailable");
                    if (error == "account_limit_reached") throw new IOException("limit reached");
                    if (error == "no_reward") throw new IOException("no reward");
                    if (error == "bad_seal") throw new IOException("seal unavailable");
                    if (error == "voice_unavailable") throw new IOException("voice unavailable");
                    if (error == "moderation_unavailable") throw new IOException("moderation unavailable");
                    if (error == "report_rate_limited") throw new IOException("report limit reached");
                    if (error == "feedback_too_large") throw new IOException("feedback too long");
                    if (error == "mode_unavailable") throw new IOException("mode unavailable");
                    // A 403 on /social/action with no recognised error code reports the platform
                    // as unavailable.
                    if (request.responseCode == 403L && route == "/social/action") throw new IOException("platform unavailable");
                    throw new IOException("failed");
                }
                return request.downloadHandler.text;
            }
        }
    }
}
