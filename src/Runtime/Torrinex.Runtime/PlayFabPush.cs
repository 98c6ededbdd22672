using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// Long-lived connection to PlayFab's push messaging service. Each connection negotiates an endpoint,
    /// authorizes against it, opens a wss:// socket and subscribes; received messages are queued for
    /// <see cref="TryRead"/>. A session that fails, closes or stays silent too long is replaced by a new one
    /// after a growing back-off.
    /// </summary>
    public sealed class PlayFabPush
    {
        /// A connection that receives nothing for this long is torn down and reconnected.
        private const double SilenceSeconds = 45;

        /// Send a ping after this long without one, and use the same interval for the socket's keep-alive.
        private const double PingSeconds = 15;

        private readonly ConcurrentQueue<Message> inbox = new ConcurrentQueue<Message>();
        private CancellationTokenSource running;

        /// Nulled on every disconnect and on Stop. A non-null value is the handle of the current subscribed
        /// connection.
        private volatile string handle;

        /// Incremented on every accepted subscription.
        private volatile int generation;

        public string Handle => handle;
        public bool Connected => handle != null;
        public int Generation => generation;
        public bool Running => running != null;

        private static readonly int[] RetrySeconds = { 1, 2, 5, 10, 20, 30 };
        /// <summary>
        /// One shared client for all sessions. Its 20 s timeout bounds negotiation and
        /// authorization.
        /// </summary>
        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>One received message. The payload is empty for an error report.</summary>
        public struct Message
        {
            public string topic;
            public string payload;
            public string status;
            public string reason;
        }

        public bool TryRead(out Message message) => inbox.TryDequeue(out message);

        /// <summary>Begin the connect/receive/reconnect loop, stopping any previous one. <paramref name="token"/>
        /// is called on the background task for every connection.</summary>
        public void Start(string titleId, Func<string> token)
        {
            Stop();
            title = titleId;
            entityToken = token;
            running = new CancellationTokenSource();
            // The token is captured now because Stop nulls the field, and a later Start replaces
            // it.
            var stop = running.Token;
            Task.Run(() => Run(stop));
        }

        public void Stop()
        {
            if (running == null) return;
            running.Cancel();
            running = null;
            handle = null;
            // Pending messages belong to the stopped run and are dropped.
            while (inbox.TryDequeue(out _)) { }
        }

        private string title;
        private Func<string> entityToken;

        /// <summary>Wall-clock for the silence and ping timers.</summary>
        private static double Clock => System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency;

        private async Task Run(CancellationToken stop)
        {
            int attempt = 0;
            while (!stop.IsCancellationRequested)
            {
                bool opened = false;
                try
                {
                    await Session(stop, () => opened = true);
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
                catch (Exception e) { Debug.Log(TorrinexText.PlayFabPush.SessionFailed(e.GetType().Name, e.Message)); }

                // Connected reads false during the back-off and while the next session is being
                // set up.
                handle = null;
                if (stop.IsCancellationRequested) break;

                // A subscription means whatever came before it worked, so that attempt's back-off resets.
                attempt = opened ? 0 : attempt + 1;
                // The index is clamped to the last entry: after one failure the wait is 2 s, after
                // three 10 s, and from six on it stays at 30 s. After a subscribed session it is 1
                // s.
                try { await Task.Delay(RetrySeconds[Mathf.Min(attempt, RetrySeconds.Length - 1)] * 1000, stop); }
                catch (OperationCanceledException) { break; }
            }
        }

        private async Task Session(CancellationToken stop, Action opened)
        {
            string token = entityToken();
            // A missing token fails this attempt only, and the loop retries with back-off.
            if (string.IsNullOrEmpty(token)) throw new InvalidOperationException(TorrinexText.World.PlayFabPushNoState);

            // 1. Negotiate: the answer names the endpoint to connect to and the access token for it. It is
            //    fetched fresh for every connection rather than cached.
            var request = new HttpRequestMessage(HttpMethod.Post, $"https://{title}{Seams.ServiceConfig.NegotiatePath}")
            { Content = new StringContent("", Encoding.UTF8, "application/json") };
            request.Headers.TryAddWithoutValidation("X-EntityToken", token);
            HttpResponseMessage negotiated = await http.SendAsync(request, stop);
            string negotiation = await negotiated.Content.ReadAsStringAsync();
            string ticket = Field(negotiation, "ticket");
            string accessToken = Field(negotiation, "accessToken");
            // An empty ticket fails the attempt, and Run retries after the back-off.
            if (ticket.Length == 0) throw new InvalidOperationException(TorrinexText.World.PlayFabPushNoTicket);

            // 1a. Authorize the connection against the negotiated endpoint with the access token.
            var endpoint = new UriBuilder(ticket);
            // The leading '?' is removed so that each "&name=value" appended below keeps a single
            // separator. For example, "?hub=x" becomes "hub=x&authorize=true".
            string queryBase = endpoint.Query.TrimStart('?');
            var authorize = new HttpRequestMessage(HttpMethod.Post,
                new UriBuilder(ticket)
                {
                    Path = endpoint.Path.TrimEnd('/') + Seams.ServiceConfig.AuthorizeConnectionPath,
                    Query = queryBase + "&authorize=true",
                }.Uri)
            { Content = new StringContent("") };
            authorize.Headers.TryAddWithoutValidation("Authorization", "Bearer " + accessToken);
            HttpResponseMessage authorized = await http.SendAsync(authorize, stop);
            string authorization = await authorized.Content.ReadAsStringAsync();
            string detail = Field(authorization, "AuthorizationDetail");
            // When neither field is present, detail stays empty and the AuthorizationDetail
            // parameter is left out of the socket URI.
            if (detail.Length == 0) detail = Field(authorization, "detail");

            // 2. wss:// to the negotiated endpoint.
            ClientWebSocket socket = new ClientWebSocket();
            try
            {
                socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(PingSeconds);
                await socket.ConnectAsync(new UriBuilder(ticket)
                {
                    Scheme = SslTls.WebSocketScheme,
                    Port = -1,                              // "wss://host" with no explicit port means :443
                    Query = queryBase + (detail.Length > 0 ? "&AuthorizationDetail=" + Uri.EscapeDataString(detail) : "")
                        + "&access_token=" + Uri.EscapeDataString(accessToken),
                }.Uri, stop);

                // 3. Subscribe, then join with a fresh id and acknowledgement id.
                await Send("{\"type\":\"playfabSubscribe\"}");
                await Send("{\"type\":\"playfabJoin\",\"id\":\"" + Guid.NewGuid().ToString("N")
                    + "\",\"ackId\":\"" + Guid.NewGuid().ToString("N").Substring(0, 16) + "\"}");

                // Messages larger than 16 KiB arrive over several receives and are joined through
                // queued.
                ArraySegment<byte> chunk = new ArraySegment<byte>(new byte[16 * 1024]);
                string queued = ""; // the unprocessed tail of a partially received message
                double since = Clock, lastHeard = Clock, lastSent = Clock;

                // One ReceiveAsync at a time, re-issued only after it completes.
                Task<WebSocketReceiveResult> receiving = null;
                while (socket.State == WebSocketState.Open)
                {
                    // ClientWebSocket allows only one outstanding receive, so a receive still
                    // pending after a timed-out wait is kept and awaited again rather than
                    // re-issued.
                    receiving ??= socket.ReceiveAsync(chunk, stop);
                    // Bound the wait so silence is noticed without a blocked native receive.
                    if (await Task.WhenAny(receiving, Task.Delay(1000, stop)) != receiving)
                    {
                        // A cancelled Task.Delay only completes the WhenAny without throwing, so
                        // cancellation has to be checked here explicitly.
                        stop.ThrowIfCancellationRequested();
                        if (Clock - lastHeard > SilenceSeconds)
                            throw new TimeoutException("PlayFabPush: nothing received for " + SilenceSeconds.ToString() + " s");
                        if (Clock - lastSent > PingSeconds)
                        {
                            lastSent = Clock;
                            await Send(SubscribeProtocol.PingProbe);
                        }
                        continue;
                    }

                    var received = await receiving;
                    receiving = null;
                    // A close frame counts as a failure so that Run reconnects.
                    if (received.MessageType == WebSocketMessageType.Close)
                        throw new WebSocketException("PlayFabPush: server closed the connection");
                    // Any data, including partial records, resets the silence timer.
                    lastHeard = Clock;
                    queued += Encoding.UTF8.GetString(chunk.Array, chunk.Offset, received.Count);

                    // Every complete record ends with the record separator; the rest waits for the next receive.
                    int end;
                    // A receive may hold several records, or only part of one. Everything after
                    // the last separator stays in queued.
                    while ((end = queued.IndexOf('\u001E')) >= 0)
                    {
                        string record = queued.Substring(0, end);
                        queued = queued.Substring(end + 1);

                        if (record.Contains(SubscribeProtocol.ClientActionProbe))
                            throw new WebSocketException("PlayFabPush: server ended the connection after "
                                + (Clock - since).ToString("F1") + " s: " + Field(record, "reason"));

                        // Pings from the server are echoed. This also restarts the local ping
                        // interval.
                        if (record.Trim() == SubscribeProtocol.PingProbe)
                        {
                            lastSent = Clock;
                            await Send(SubscribeProtocol.PingProbe);
                            continue;
                        }

                        // An acknowledgement without an "sr" value fails the session instead of
                        // publishing an empty handle.
                        if (record.Contains(SubscribeProtocol.AckProbe) && record.Contains(SubscribeProtocol.AckSuccess))
                        {
                            string acknowledged = Field(record, "sr");
                            if (acknowledged.Length == 0) throw new InvalidOperationException(TorrinexText.World.PlayFabPushSubscribeIncomplete);
                            // Bumped before the handle is published, so a caller can tell a new
                            // subscription apart even if the handle string repeats.
                            generation++;
                            handle = acknowledged;
                            // This sets Run's local flag, so the retry after this session starts
                            // again from the shortest delay.
                            opened();
                            Debug.Log("PlayFabPush: subscribed");
                        }
                        else if (record.Contains(SubscribeProtocol.MessageType))
                        {
                            inbox.Enqueue(new Message
                            {
                                topic    = Field(record, "tp"),
                                payload  = Decode(Field(record, "pb")),
                                status   = "",
                                reason   = "",
                            });
                        }
                        else if (record.Contains(SubscribeProtocol.PolicyProbe))
                        {
                            inbox.Enqueue(new Message
                            {
                                topic    = Field(record, "tp"),
                                payload  = "",
                                status   = Field(record, "code"),
                                reason   = Field(record, "message"),
                            });
                        }
                    }
                }

                // The loop ends only when the socket leaves the Open state. Throwing makes Run log
                // it and reconnect.
                throw new WebSocketException("PlayFabPush: socket " + socket.State.ToString());
            }
            finally
            {
                // Runs on every exit path, including cancellation and the throws above.
                socket.Dispose();
            }

            // Every outgoing frame gets the protocol terminator appended, and each is sent as one
            // complete text message.
            Task Send(string text) =>
                socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text + SubscribeProtocol.MessageTerminator)),
                    WebSocketMessageType.Text, true, stop);
        }

        private static string Decode(string base64)
        {
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(base64)); }
            catch (Exception) { return base64 ?? ""; }       // malformed -- surface it, never crash the loop on it
        }

        /// <summary>Minimal scan for one quoted string field; it is not a general parser.</summary>
        public static string Field(string json, string name)
        {
            // Only the first match is used. A missing field yields "", never null, so callers test
            // Length.
            Match match = Regex.Match(json ?? "", "\"" + name + "\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"");
            return match.Success ? Regex.Unescape(match.Groups[1].Value) : "";
        }
    }
}
