// Stand-in for UnityEngine.Networking (Unity engine, UnityWebRequest module): UnityWebRequest and its
// async operation, the download handlers (buffer, file, texture), UploadHandlerRaw, WWWForm and
// UnityWebRequestTexture. Written from the game's calls; real HTTP over one shared HttpClient.
// The request runs on a worker task. isDone, result, responseCode and downloadedBytes may be read from
// the main thread while it runs; the operation's completed callbacks run on the main thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public partial class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbHEAD = "HEAD";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";
        public const string kHttpVerbCREATE = "CREATE";
        public const string kHttpVerbDELETE = "DELETE";

        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        // One client for every request, as Unity shares one transport. Redirects are followed here, up to
        // each request's redirectLimit; timeouts are per request.
        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        }) { Timeout = Timeout.InfiniteTimeSpan };

        // Headers the engine owns (Unity refuses to let scripts set them).
        static readonly HashSet<string> forbiddenHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "accept-charset", "access-control-request-headers", "access-control-request-method", "connection",
            "date", "dnt", "expect", "host", "keep-alive", "origin", "referer", "te", "trailer",
            "transfer-encoding", "upgrade", "via", "x-unity-version",
        };
        static readonly HashSet<string> contentHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "content-type", "content-encoding", "content-language", "content-location", "content-md5",
            "content-range", "content-disposition", "expires", "last-modified", "allow",
        };

        string urlField;
        string methodField = kHttpVerbGET;
        DownloadHandler downloadHandlerField;
        UploadHandler uploadHandlerField;
        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        volatile Dictionary<string, string> responseHeaders;
        UnityWebRequestAsyncOperation operation;
        CancellationTokenSource abortSource, timeoutSource;
        Task worker;
        int timeoutField, redirectLimitField = 32;
        long responseCodeField, downloaded, uploaded, expectedDownload = -1, uploadTotal;
        int finalized;              // 0 while running; set once by whichever of worker/Abort finishes first
        volatile bool aborted, disposed;
        volatile Result finalResult;
        volatile string errorField;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(Uri uri) { this.uri = uri; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(Uri uri, string method) { this.uri = uri; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        { this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }
        public UnityWebRequest(Uri uri, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        { this.uri = uri; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }

        // ---- configuration (only while the request is unsent) ----
        public bool isModifiable => operation == null;
        void CheckModifiable(string what)
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent and its " + what + " cannot be altered");
        }

        public string url
        {
            get => urlField;
            set
            {
                CheckModifiable("URL");
                // Unity assumes http:// when the text has no scheme.
                urlField = string.IsNullOrEmpty(value) || value.Contains("://") ? value : "http://" + value;
            }
        }
        public Uri uri
        {
            get => Uri.TryCreate(urlField, UriKind.Absolute, out var u) ? u : null;
            set
            {
                if (value != null && !value.IsAbsoluteUri) throw new ArgumentException("URI must be absolute");
                url = value?.AbsoluteUri;
            }
        }
        public string method
        {
            get => methodField;
            set
            {
                CheckModifiable("method");
                if (string.IsNullOrEmpty(value)) throw new ArgumentException("Cannot set a UnityWebRequest's method to an empty or null string");
                methodField = value.ToUpperInvariant();
            }
        }
        public DownloadHandler downloadHandler
        {
            get => downloadHandlerField;
            set { CheckModifiable("download handler"); downloadHandlerField = value; }
        }
        public UploadHandler uploadHandler
        {
            get => uploadHandlerField;
            set { CheckModifiable("upload handler"); uploadHandlerField = value; }
        }
        /// <summary>Seconds before the request fails with "Request timeout"; 0 means no timeout.</summary>
        public int timeout
        {
            get => timeoutField;
            set { CheckModifiable("timeout"); timeoutField = Math.Max(0, value); }
        }
        /// <summary>Redirects followed before failing with "Redirect limit exceeded"; 0 disables redirects, -1 means no limit.</summary>
        public int redirectLimit
        {
            get => redirectLimitField;
            set { CheckModifiable("redirect limit"); redirectLimitField = value < 0 ? -1 : value; }
        }
        public bool useHttpContinue { get; set; } = true;
        [Obsolete("HTTP/2 and later do not support chunked transfer")] public bool chunkedTransfer { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public bool disposeCertificateHandlerOnDispose { get; set; } = true;

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a Request Header with a null or empty name");
            if (value == null) throw new ArgumentException("Cannot set a Request header with a null");
            CheckModifiable("request headers");
            if (forbiddenHeaders.Contains(name) || name.StartsWith("access-control-", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Cannot override system-specified headers");
            if (name.IndexOfAny(new[] { '\r', '\n', ':' }) >= 0 || value.IndexOfAny(new[] { '\r', '\n' }) >= 0)
                throw new ArgumentException("Cannot set a Request Header with an illegal name or value");
            requestHeaders[name] = value;
        }
        public string GetRequestHeader(string name) => name != null && requestHeaders.TryGetValue(name, out var v) ? v : null;

        // ---- state (safe to read from any thread while the request runs) ----
        public bool isDone => operation != null && operation.isDone;
        public Result result => isDone ? finalResult : Result.InProgress;
        public string error => isDone ? errorField : null;
        public long responseCode => Interlocked.Read(ref responseCodeField);
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref downloaded);
        public ulong uploadedBytes => (ulong)Interlocked.Read(ref uploaded);
        public float downloadProgress
        {
            get
            {
                if (operation == null) return -1f;
                if (isDone) return 1f;
                long total = Interlocked.Read(ref expectedDownload);
                return total > 0 ? Math.Min(1f, (float)Interlocked.Read(ref downloaded) / total) : 0f;
            }
        }
        public float uploadProgress
        {
            get
            {
                if (operation == null) return -1f;
                if (isDone) return 1f;
                long total = Interlocked.Read(ref uploadTotal);
                return total > 0 ? Math.Min(1f, (float)Interlocked.Read(ref uploaded) / total) : 0f;
            }
        }
        [Obsolete("Use result == Result.ConnectionError or DataProcessingError")] public bool isNetworkError => result == Result.ConnectionError || result == Result.DataProcessingError;
        [Obsolete("Use result == Result.ProtocolError")] public bool isHttpError => result == Result.ProtocolError;

        public string GetResponseHeader(string name)
        {
            var h = responseHeaders;
            return h != null && name != null && h.TryGetValue(name, out var v) ? v : null;
        }
        public Dictionary<string, string> GetResponseHeaders()
        {
            var h = responseHeaders;
            return h == null ? null : new Dictionary<string, string>(h, StringComparer.OrdinalIgnoreCase);
        }

        // ---- sending ----
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its URL cannot be altered");
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            // Snapshot the configuration: the worker never reads mutable fields again.
            var job = new Job
            {
                url = urlField,
                method = methodField,
                headers = new List<KeyValuePair<string, string>>(requestHeaders),
                body = uploadHandlerField?.data,
                contentType = uploadHandlerField?.contentType,
                download = downloadHandlerField,
                redirectLimit = redirectLimitField,
                expectContinue = useHttpContinue,
#pragma warning disable CS0618
                chunked = chunkedTransfer,
#pragma warning restore CS0618
            };
            abortSource = new CancellationTokenSource();
            timeoutSource = timeoutField > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeoutField)) : new CancellationTokenSource();
            operation = op;
            worker = Task.Run(() => RunAsync(job));
            return op;
        }

        sealed class Job
        {
            public string url, method, contentType;
            public List<KeyValuePair<string, string>> headers;
            public byte[] body;
            public DownloadHandler download;
            public int redirectLimit;
            public bool expectContinue, chunked;
        }

        async Task RunAsync(Job job)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(abortSource.Token, timeoutSource.Token);
            var token = linked.Token;
            var handler = job.download;
            bool handlerStarted = false, handlerFailed = false;
            HttpResponseMessage response = null;
            try
            {
                if (!Uri.TryCreate(job.url, UriKind.Absolute, out var target) || (target.Scheme != "http" && target.Scheme != "https"))
                {
                    Complete(Result.ConnectionError, target == null ? "Malformed URL" : "Unsupported Protocol");
                    return;
                }
                string method = job.method;
                byte[] body = job.body;
                int redirects = 0;
                while (true)
                {
                    using var message = new HttpRequestMessage(new HttpMethod(method), target);
                    message.Version = HttpVersion.Version11;
                    if (body != null)
                    {
                        Interlocked.Exchange(ref uploadTotal, body.Length);
                        Interlocked.Exchange(ref uploaded, 0);
                        message.Content = new UploadContent(body, this);
                    }
                    bool typed = false, agent = false;
                    foreach (var h in job.headers)
                    {
                        if (h.Key.Equals("content-length", StringComparison.OrdinalIgnoreCase)) continue;
                        if (contentHeaders.Contains(h.Key))
                        {
                            if (message.Content == null) continue;
                            message.Content.Headers.Remove(h.Key);
                            message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                            if (h.Key.Equals("content-type", StringComparison.OrdinalIgnoreCase)) typed = true;
                        }
                        else
                        {
                            message.Headers.Remove(h.Key);
                            message.Headers.TryAddWithoutValidation(h.Key, h.Value);
                            if (h.Key.Equals("user-agent", StringComparison.OrdinalIgnoreCase)) agent = true;
                        }
                    }
                    if (message.Content != null && !typed)
                        message.Content.Headers.TryAddWithoutValidation("Content-Type", string.IsNullOrEmpty(job.contentType) ? "application/octet-stream" : job.contentType);
                    if (!agent) message.Headers.TryAddWithoutValidation("User-Agent", "UnityPlayer/" + Application.unityVersion + " (UnityWebRequest/1.0, libcurl/8.5.0-DEV)");
                    message.Headers.TryAddWithoutValidation("X-Unity-Version", Application.unityVersion);
                    // curl asks for 100-continue on larger bodies only.
                    message.Headers.ExpectContinue = job.expectContinue && body != null && body.Length > 1024;
                    if (job.chunked && body != null) message.Headers.TransferEncodingChunked = true;

                    response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                    int code = (int)response.StatusCode;
                    Interlocked.Exchange(ref responseCodeField, code);
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var h in response.Headers) headers[h.Key] = string.Join(", ", h.Value);
                    foreach (var h in response.Content.Headers) headers[h.Key] = string.Join(", ", h.Value);
                    responseHeaders = headers;

                    if (code is 301 or 302 or 303 or 307 or 308 && response.Headers.Location != null)
                    {
                        if (job.redirectLimit >= 0 && redirects >= job.redirectLimit)
                        {
                            Complete(Result.ConnectionError, "Redirect limit exceeded");
                            return;
                        }
                        redirects++;
                        target = new Uri(target, response.Headers.Location);
                        if (target.Scheme != "http" && target.Scheme != "https") { Complete(Result.ConnectionError, "Unsupported Protocol"); return; }
                        // As curl does: 303 becomes GET, and so does a POST answered with 301 or 302.
                        if ((code == 303 && method != kHttpVerbHEAD) || ((code == 301 || code == 302) && method == kHttpVerbPOST))
                        { method = kHttpVerbGET; body = null; }
                        response.Dispose(); response = null;
                        continue;
                    }

                    long? length = response.Content.Headers.ContentLength;
                    Interlocked.Exchange(ref expectedDownload, length ?? -1);
                    if (handler != null)
                    {
                        try { handler.Begin(length, response.Content.Headers.ContentType?.CharSet); handlerStarted = true; }
                        catch (Exception e) when (e is not OperationCanceledException) { handlerFailed = true; throw; }
                    }
                    using (var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
                    {
                        var buffer = new byte[64 * 1024];
                        while (true)
                        {
                            int n = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false);
                            if (n <= 0) break;
                            if (Volatile.Read(ref finalized) != 0) return;
                            Interlocked.Add(ref downloaded, n);
                            if (handler != null)
                            {
                                bool more;
                                try { more = handler.Receive(buffer, n); }
                                catch (Exception e) { handlerFailed = true; throw new IOException(e.Message, e); }
                                if (!more) { handler.SetError("Download handler refused data"); Complete(Result.DataProcessingError, "Download handler refused data"); return; }
                            }
                        }
                    }
                    if (handler != null)
                    {
                        try { handler.End(); }
                        catch (Exception e) { handlerFailed = true; throw new IOException(e.Message, e); }
                    }
                    if (code >= 400)
                    {
                        string reason = string.IsNullOrEmpty(response.ReasonPhrase) ? ReasonFor(code) : response.ReasonPhrase;
                        string version = response.Version.Major >= 2 ? response.Version.Major.ToString() : response.Version.ToString(2);
                        Complete(Result.ProtocolError, ("HTTP/" + version + " " + code + " " + reason).TrimEnd());
                    }
                    else Complete(Result.Success, null);
                    return;
                }
            }
            catch (Exception e)
            {
                if (aborted) return;   // Abort() already finished the request
                if (timeoutSource.IsCancellationRequested) { Complete(Result.ConnectionError, "Request timeout"); return; }
                if (handlerFailed)
                {
                    string message = "Data processing error: " + (e.InnerException ?? e).Message;
                    handler?.SetError(message);
                    Complete(Result.DataProcessingError, message);
                    return;
                }
                Complete(Result.ConnectionError, Describe(e));
            }
            finally
            {
                response?.Dispose();
                if (handler != null && handlerStarted && (aborted || finalResult == Result.ConnectionError || finalResult == Result.DataProcessingError))
                {
                    try { handler.Stopped(aborted); } catch (Exception) { }
                }
            }
        }

        static string Describe(Exception e)
        {
            for (var x = e; x != null; x = x.InnerException)
            {
                if (x is HttpRequestException h)
                {
                    switch (h.HttpRequestError)
                    {
                        case HttpRequestError.NameResolutionError: return "Cannot resolve destination host";
                        case HttpRequestError.ConnectionError: return "Cannot connect to destination host";
                        case HttpRequestError.SecureConnectionError: return "Unable to complete SSL connection";
                        case HttpRequestError.ProxyTunnelError: return "Cannot resolve proxy";
                        case HttpRequestError.ResponseEnded: return "Received no data in response";
                        case HttpRequestError.InvalidResponse: return "Received invalid data in response";
                    }
                }
                if (x is System.Net.Sockets.SocketException s)
                {
                    if (s.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionReset) return "Connection reset by peer";
                    if (s.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound) return "Cannot resolve destination host";
                    return "Cannot connect to destination host";
                }
                if (x is System.Security.Authentication.AuthenticationException) return "Unable to complete SSL connection";
            }
            return e is IOException ? "Unable to read data" : "Unknown Error";
        }

        static string ReasonFor(int code)
        {
            if (!Enum.IsDefined(typeof(HttpStatusCode), code)) return "";
            var name = ((HttpStatusCode)code).ToString();
            var sb = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1])) sb.Append(' ');
                sb.Append(name[i]);
            }
            return sb.ToString();
        }

        /// <summary>Records the outcome once and marks the operation done (its callbacks go to the main thread).</summary>
        void Complete(Result r, string message)
        {
            if (Interlocked.CompareExchange(ref finalized, 1, 0) != 0) return;
            errorField = message;
            finalResult = r;
            operation.Finish();
        }

        internal void AddUploaded(int n) => Interlocked.Add(ref uploaded, n);

        /// <summary>Stops the request: it finishes at once with ConnectionError, "Request aborted".</summary>
        public void Abort()
        {
            if (operation == null || Interlocked.CompareExchange(ref finalized, 1, 0) != 0) return;
            aborted = true;
            errorField = "Request aborted";
            finalResult = Result.ConnectionError;
            try { abortSource.Cancel(); } catch (ObjectDisposedException) { }
            // Let the worker close its handler (DownloadHandlerFile releases or removes its file) before isDone.
            try { worker?.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
            operation.Finish();
        }

        public void Dispose()
        {
            if (disposed) return;
            if (operation != null && !isDone) Abort();
            disposed = true;
            if (disposeDownloadHandlerOnDispose) downloadHandlerField?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandlerField?.Dispose();
            abortSource?.Dispose();
            timeoutSource?.Dispose();
        }

        // ---- the ready-made requests ----
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Get(Uri uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);
        public static UnityWebRequest Delete(Uri uri) => new UnityWebRequest(uri, kHttpVerbDELETE);
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);
        public static UnityWebRequest Head(Uri uri) => new UnityWebRequest(uri, kHttpVerbHEAD);
        public static UnityWebRequest Put(string uri, byte[] bodyData) => new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));
        public static UnityWebRequest Put(Uri uri, byte[] bodyData) => new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));
        public static UnityWebRequest Put(string uri, string bodyData) => Put(uri, Encoding.UTF8.GetBytes(bodyData ?? ""));
        public static UnityWebRequest Put(Uri uri, string bodyData) => Put(uri, Encoding.UTF8.GetBytes(bodyData ?? ""));
        /// <summary>The body is URL-encoded and sent as application/x-www-form-urlencoded, as in Unity.</summary>
        public static UnityWebRequest Post(string uri, string postData) => PostWwwForm(uri, postData);
        public static UnityWebRequest PostWwwForm(string uri, string form)
        {
            byte[] payload = string.IsNullOrEmpty(form) ? null : Encoding.UTF8.GetBytes(Escape(form, Encoding.UTF8));
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(payload) { contentType = "application/x-www-form-urlencoded" });
        }
        public static UnityWebRequest Post(string uri, string postData, string contentType) =>
            new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(string.IsNullOrEmpty(postData) ? null : Encoding.UTF8.GetBytes(postData)) { contentType = contentType });
        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            var request = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), null);
            if (formData != null)
            {
                var data = formData.data;
                request.uploadHandler = new UploadHandlerRaw(data.Length == 0 ? null : data);
                foreach (var h in formData.headers) request.SetRequestHeader(h.Key, h.Value);
            }
            return request;
        }
        public static UnityWebRequest Post(string uri, Dictionary<string, string> formFields)
        {
            var data = SerializeSimpleForm(formFields);
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(data.Length == 0 ? null : data) { contentType = "application/x-www-form-urlencoded" });
        }

        public static byte[] SerializeSimpleForm(Dictionary<string, string> formFields)
        {
            var sb = new StringBuilder();
            if (formFields != null)
                foreach (var kv in formFields)
                {
                    if (sb.Length > 0) sb.Append('&');
                    sb.Append(Escape(kv.Key, Encoding.UTF8));
                    if (!string.IsNullOrEmpty(kv.Value)) sb.Append('=').Append(Escape(kv.Value, Encoding.UTF8));
                }
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        // ---- URL escaping (Unity's WWWTranscoder rules: '+' for space, lower-case hex) ----
        const string urlForbidden = "@&;:<>=?\"'/\\!#%+$,{}|^[]`";
        public static string EscapeURL(string s) => EscapeURL(s, Encoding.UTF8);
        public static string EscapeURL(string s, Encoding e)
        {
            if (s == null) return null;
            if (s.Length == 0) return "";
            if (e == null) return null;
            return Escape(s, e);
        }
        static string Escape(string s, Encoding e)
        {
            var sb = new StringBuilder(s.Length);
            foreach (var b in e.GetBytes(s))
            {
                if (b == (byte)' ') sb.Append('+');
                else if (b < 32 || b > 126 || urlForbidden.IndexOf((char)b) >= 0) sb.Append('%').Append(b.ToString("x2"));
                else sb.Append((char)b);
            }
            return sb.ToString();
        }
        public static string UnEscapeURL(string s) => UnEscapeURL(s, Encoding.UTF8);
        public static string UnEscapeURL(string s, Encoding e)
        {
            if (s == null) return null;
            if (s.IndexOf('%') < 0 && s.IndexOf('+') < 0) return s;
            var bytes = new List<byte>(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '+') bytes.Add((byte)' ');
                else if (c == '%' && i + 2 < s.Length && Uri.IsHexDigit(s[i + 1]) && Uri.IsHexDigit(s[i + 2]))
                { bytes.Add(Convert.ToByte(s.Substring(i + 1, 2), 16)); i += 2; }
                else bytes.AddRange(Encoding.UTF8.GetBytes(c.ToString()));
            }
            return e.GetString(bytes.ToArray());
        }

        /// <summary>The request body, written in pieces so uploadedBytes moves while it is sent.</summary>
        sealed class UploadContent : HttpContent
        {
            readonly byte[] data;
            readonly UnityWebRequest owner;
            public UploadContent(byte[] data, UnityWebRequest owner) { this.data = data; this.owner = owner; }
            protected override Task SerializeToStreamAsync(Stream stream, TransportContext context) => SerializeToStreamAsync(stream, context, CancellationToken.None);
            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context, CancellationToken cancellationToken)
            {
                for (int at = 0; at < data.Length; at += 16 * 1024)
                {
                    int n = Math.Min(16 * 1024, data.Length - at);
                    await stream.WriteAsync(data.AsMemory(at, n), cancellationToken).ConfigureAwait(false);
                    owner.AddUploaded(n);
                }
            }
            protected override bool TryComputeLength(out long length) { length = data.Length; return true; }
        }
    }

    // ------------------------------------------------------------------ download handlers

    /// <summary>Receives the response body. Subclasses override the protected hooks, as in Unity.</summary>
    public class DownloadHandler : IDisposable
    {
        volatile bool doneField;
        volatile string errorField;
        string charset;
        long contentLength = -1, received;
        protected bool disposed;

        public bool isDone => doneField;
        public string error => errorField;
        public byte[] data => GetData();
        public string text => GetText();

        protected virtual byte[] GetData() => null;
        protected virtual string GetText()
        {
            var bytes = GetData();
            return bytes != null && bytes.Length > 0 ? GetTextEncoder().GetString(bytes) : "";
        }
        protected virtual bool ReceiveData(byte[] data, int dataLength) => true;
        protected virtual void ReceiveContentLengthHeader(ulong contentLength) { }
        protected virtual void CompleteContent() { }
        protected virtual float GetProgress() { long total = Interlocked.Read(ref contentLength); return isDone ? 1f : total > 0 ? (float)Interlocked.Read(ref received) / total : 0f; }
        /// <summary>Called when the request stops early (abort, timeout, transport or handler failure).</summary>
        private protected virtual void OnStopped(bool aborted) { }

        protected Encoding GetTextEncoder()
        {
            var name = charset?.Trim('"', ' ');
            if (!string.IsNullOrEmpty(name))
            {
                try { return Encoding.GetEncoding(name); } catch (ArgumentException) { }
            }
            return Encoding.UTF8;
        }

        // the worker's side
        internal void Begin(long? length, string responseCharset)
        {
            charset = responseCharset;
            Interlocked.Exchange(ref contentLength, length ?? -1);
            if (length.HasValue) ReceiveContentLengthHeader((ulong)length.Value);
            OnBegin();
        }
        private protected virtual void OnBegin() { }
        internal bool Receive(byte[] buffer, int n)
        {
            Interlocked.Add(ref received, n);
            return ReceiveData(buffer, n);
        }
        internal void End() { CompleteContent(); OnEnd(); doneField = true; }
        private protected virtual void OnEnd() { }
        internal void SetError(string message) { errorField = message; }
        internal void Stopped(bool aborted) => OnStopped(aborted);

        public virtual void Dispose() { disposed = true; }
    }

    /// <summary>Keeps the body in memory.</summary>
    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        readonly object gate = new object();
        MemoryStream buffer = new MemoryStream();
        public DownloadHandlerBuffer() { }
        protected override byte[] GetData() { lock (gate) return buffer?.ToArray(); }
        protected override bool ReceiveData(byte[] data, int dataLength)
        {
            lock (gate) { if (buffer == null) return false; buffer.Write(data, 0, dataLength); }
            return true;
        }
        public static string GetContent(UnityWebRequest www) => GetCheckedDownloader<DownloadHandlerBuffer>(www).text;
        public override void Dispose() { lock (gate) buffer = null; base.Dispose(); }

        internal static T GetCheckedDownloader<T>(UnityWebRequest www) where T : DownloadHandler
        {
            if (www == null) throw new NullReferenceException("Cannot get content from a null UnityWebRequest object");
            if (!www.isDone) throw new InvalidOperationException("Cannot get content from an unfinished UnityWebRequest object");
            if (www.result == UnityWebRequest.Result.ConnectionError) throw new InvalidOperationException(www.error);
            return www.downloadHandler as T ?? throw new InvalidOperationException("The UnityWebRequest's download handler is not a " + typeof(T).Name);
        }
    }

    /// <summary>Streams the body into a file (created, or appended to), removing it on abort if asked.</summary>
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        readonly bool append;
        FileStream file;
        public bool removeFileOnAbort { get; set; }
        public DownloadHandlerFile(string path) : this(path, false) { }
        public DownloadHandlerFile(string path, bool append)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("Path cannot be null or empty");
            this.path = Path.GetFullPath(path);
            this.append = append;
        }
        private protected override void OnBegin()
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            file = new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
        }
        protected override bool ReceiveData(byte[] data, int dataLength) { file.Write(data, 0, dataLength); return true; }
        private protected override void OnEnd() { file?.Dispose(); file = null; }
        private protected override void OnStopped(bool aborted)
        {
            file?.Dispose(); file = null;
            if (aborted && removeFileOnAbort && File.Exists(path)) File.Delete(path);
        }
        protected override byte[] GetData() => throw new NotSupportedException("Raw data access is not supported");
        protected override string GetText() => throw new NotSupportedException("String access is not supported");
        public override void Dispose() { file?.Dispose(); file = null; base.Dispose(); }
    }

    /// <summary>Keeps the body and decodes it into a Texture2D on first use (on the main thread).</summary>
    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        readonly object gate = new object();
        MemoryStream buffer = new MemoryStream();
        readonly bool readable;
        Texture2D decoded;
        public DownloadHandlerTexture() : this(true) { }
        public DownloadHandlerTexture(bool readable) { this.readable = readable; }
        protected override byte[] GetData() { lock (gate) return buffer?.ToArray(); }
        protected override bool ReceiveData(byte[] data, int dataLength)
        {
            lock (gate) { if (buffer == null) return false; buffer.Write(data, 0, dataLength); }
            return true;
        }
        public Texture2D texture
        {
            get
            {
                if (decoded != null || !isDone) return decoded;
                // As LoadImage does in Unity, undecodable data leaves an 8x8 placeholder.
                decoded = new Texture2D(8, 8);
                var bytes = GetData();
                if (bytes != null) decoded.LoadImage(bytes, !readable);
                return decoded;
            }
        }
        public static Texture2D GetContent(UnityWebRequest www) => DownloadHandlerBuffer.GetCheckedDownloader<DownloadHandlerTexture>(www).texture;
        public override void Dispose() { lock (gate) buffer = null; base.Dispose(); }
    }

    // ------------------------------------------------------------------ upload handlers

    public class UploadHandler : IDisposable
    {
        internal byte[] payload;
        public byte[] data => payload;
        /// <summary>The Content-Type sent when no Content-Type request header is set (default application/octet-stream).</summary>
        public string contentType { get; set; }
        public float progress { get; internal set; }
        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { payload = data == null || data.Length == 0 ? null : (byte[])data.Clone(); }
    }

    // ------------------------------------------------------------------ ready-made texture request

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => GetTexture(uri, false);
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(!nonReadable), null);
        public static UnityWebRequest GetTexture(Uri uri) => GetTexture(uri?.AbsoluteUri, false);
        public static UnityWebRequest GetTexture(Uri uri, bool nonReadable) => GetTexture(uri?.AbsoluteUri, nonReadable);
    }
}

namespace UnityEngine
{
    /// <summary>Builds form bodies: URL-encoded fields, or multipart/form-data once binary data is added.</summary>
    public partial class WWWForm
    {
        readonly List<(string name, byte[] data, string fileName, string mimeType)> sections = new List<(string, byte[], string, string)>();
        readonly byte[] boundary;
        bool containsFiles;
        public WWWForm()
        {
            var rnd = new System.Random();
            var b = new byte[40];
            const string chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
            for (int i = 0; i < b.Length; i++) b[i] = (byte)chars[rnd.Next(chars.Length)];
            boundary = b;
        }
        public void AddField(string fieldName, string value) => AddField(fieldName, value, Encoding.UTF8);
        public void AddField(string fieldName, string value, Encoding e) => sections.Add((fieldName, e.GetBytes(value ?? ""), null, "text/plain; charset=\"" + e.WebName + "\""));
        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString(System.Globalization.CultureInfo.InvariantCulture));
        public void AddBinaryData(string fieldName, byte[] contents) => AddBinaryData(fieldName, contents, null, null);
        public void AddBinaryData(string fieldName, byte[] contents, string fileName) => AddBinaryData(fieldName, contents, fileName, null);
        public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType)
        {
            containsFiles = true;
            if (mimeType == null) mimeType = "application/octet-stream";
            sections.Add((fieldName, contents ?? Array.Empty<byte>(), fileName ?? fieldName + ".dat", mimeType));
        }
        public Dictionary<string, string> headers
        {
            get
            {
                var h = new Dictionary<string, string>();
                h["Content-Type"] = containsFiles ? "multipart/form-data; boundary=\"" + Encoding.ASCII.GetString(boundary) + "\"" : "application/x-www-form-urlencoded";
                return h;
            }
        }
        public byte[] data
        {
            get
            {
                var ms = new MemoryStream();
                void Write(string s) { var b = Encoding.UTF8.GetBytes(s); ms.Write(b, 0, b.Length); }
                if (containsFiles)
                {
                    foreach (var s in sections)
                    {
                        Write("--"); ms.Write(boundary, 0, boundary.Length); Write("\r\n");
                        Write("Content-Type: " + s.mimeType + "\r\n");
                        Write("Content-disposition: form-data; name=\"" + s.name + "\"" + (s.fileName != null ? "; filename=\"" + s.fileName + "\"" : "") + "\r\n\r\n");
                        ms.Write(s.data, 0, s.data.Length);
                        Write("\r\n");
                    }
                    Write("--"); ms.Write(boundary, 0, boundary.Length); Write("--");
                }
                else
                {
                    bool first = true;
                    foreach (var s in sections)
                    {
                        if (!first) Write("&");
                        first = false;
                        Write(Networking.UnityWebRequest.EscapeURL(s.name) + "=" + Networking.UnityWebRequest.EscapeURL(Encoding.UTF8.GetString(s.data)));
                    }
                }
                return ms.ToArray();
            }
        }
    }
}
