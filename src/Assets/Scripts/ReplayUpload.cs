/*
 * Gates, reports and drives background uploading of saved match replays. ReplaySharing lets
 * uploads happen only outside batch mode and "-proof" runs, and only while the player is signed in
 * with cloud settings loaded. It also turns queue counts into a status line. Driver is a hidden
 * object that lives across scenes: it builds a ReplayUploader over a JSON queue file, the archive
 * folder and WebTransport, then runs at most one Step at a time from Update, cancelling it when
 * the game turns busy or the account changes. WebTransport posts JSON declare and commit calls,
 * then PUTs file blocks and a block list to a URL.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Torrinex {
public static class ReplaySharing {
    public const string PreferenceKey = "Syrinor.ReplaySharing.v1";

    public static bool Enabled => true;
    public static bool MayUpload(bool signedIn, string playerId, bool enabled)
        => signedIn && enabled && CloudSettings.Loaded(playerId);

    /// <summary>
    /// Read from the current account on each access, so a sign-out counts at the very next check.
    /// </summary>
    private static bool MayUploadNow => MayUpload(PlayFabAccount.Instance.SignedIn, PlayFabAccount.Instance.PlayerId, Enabled);

    // A batch process, or one started with a "-proof" argument, never uploads.
    public static bool Allowed {
        get {
            if (Application.isBatchMode) return false;
            foreach (string arg in Environment.GetCommandLineArgs())
                if (arg.StartsWith("-proof", StringComparison.Ordinal)) return false;
            return true;
        }
    }

    /// <summary>
    /// Returns "" for a file that is not a replay stream or whose replayVersion is below 3,
    /// "Tutorial" for duel mode or for a bot match where any name is game-given, and null for every
    /// other replay; e.g. a version-2 stream gives "" whatever its mode.
    /// </summary>
    public static string Classify(string path) {
        if (!ReplayStream.IsStream(path)) return "";
        ReplayRecord r = ReplayRecord.Describe(path);
        if (r.replayVersion < 3) return "";
        if (r.mode == "duel") return "Tutorial";
        if (r.mode == "bot" && r.names.Any(BotNames.IsGameGiven)) return "Tutorial";
        return null;
    }

    public static string QueuePath => Path.Combine(Application.persistentDataPath, "replay_upload.json");

    /// <summary>
    /// True while a room is active or searching, within five seconds of a capture, or while a
    /// replay export or archive save runs; the Driver stops and holds off uploads during any of
    /// these.
    /// </summary>
    public static bool GameBusy =>
        OnlineRoom.Active ||
        (OnlineRoom.Instance != null && OnlineRoom.Instance.Searching) ||
        MatchExperienceRecording.Live || MatchReplayViewer.AnyExporting || MatchArchive.Saving;

    /// <summary>
    /// With no Driver the set is empty; only 64-character hashes are kept, so an entry whose sha256
    /// is still the empty default never counts as known.
    /// </summary>
    public static HashSet<string> KnownHashes() {
        IReadOnlyList<ReplayUploadEntry> entries = Driver.Instance?.Uploader.Queue.Entries ?? Array.Empty<ReplayUploadEntry>();
        // Only a copy still on this device is known: a replay whose file was removed is offered for restore.
        return new HashSet<string>(entries.Where(e => File.Exists(Path.Combine(MatchArchive.Folder, e.file))).Select(e => e.sha256).Where(h => h.Length == 64));
    }

    /// <summary>
    /// When uploads are not Allowed, or Boot has not made a Driver, a saved replay is not queued at
    /// all.
    /// </summary>
    public static void Saved(string path) { if (Allowed) Driver.Instance?.Uploader.Notice(path); }

    /// <summary>
    /// Returns "" when uploads are not allowed or no uploader exists. At most one hint is appended,
    /// checked in order: signed out, settings not loaded, then offline. E.g. 12 recorded and 3
    /// stuck while signed out gives the count line, "(3 waiting to upload)" and the sign-in hint.
    /// </summary>
    public static string Status() {
        if (!Allowed) return "";
        ReplayUploader u = Driver.Instance?.Uploader;
        if (u == null) return "";
        var (recorded, stuck) = u.Queue.Counts();
        string line = "Uploaded replays: " + recorded;
        if (stuck > 0) line += "   (" + stuck + " waiting to upload)";
        if (stuck > 0 && !PlayFabAccount.Instance.SignedIn) line += "\nSign in to upload matches to Syrinor.";
        else if (stuck > 0 && !CloudSettings.Loaded(PlayFabAccount.Instance.PlayerId)) line += "\nShared replays load with the shared menu.";
        else if (stuck > 0 && u.Offline) line += "\nRetrying when the connection returns.";
        return line;
    }

    sealed class WebTransport : IReplayTransport {
        static string Api => ReplayHost.Replays;

        public Task<ReplayReply> Declare(string json, CancellationToken token)
            => Call(ReplayContract.Declare, json, token);
        public Task<ReplayReply> Commit(string sha256, CancellationToken token)
            => Call(ReplayContract.Commit, "{\"sha256\":\"" + sha256 + "\"}", token);

        /// <summary>
        /// A signed-out call returns 401 Unauthenticated without touching the network. The account
        /// Revision is captured first, and if it changed during the request the reply is dropped as
        /// AccountChanged, so a response is never credited to the new account. Each call sends a
        /// fresh operation id and returns it as requestId.
        /// </summary>
        async Task<ReplayReply> Call(string route, string json, CancellationToken token) {
            PlayFabAccount account = PlayFabAccount.Instance;
            int revision = account.Revision;
            if (!account.SignedIn)
                return new ReplayReply { http = 401, error = ReplayErrors.Unauthenticated };
            using (UnityWebRequest request = new UnityWebRequest(Api + route, UnityWebRequest.kHttpVerbPOST)) {
                request.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(json));
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                request.SetRequestHeader(ReplayContract.Account, account.Context.ClientSessionTicket);
                Guid operationId = Guid.NewGuid();
                string requestId = operationId.ToString("D");
                request.SetRequestHeader(ReplayContract.Operation, requestId);
                request.timeout = 30;
                // A reply body above 64 KiB aborts the request and yields code 0.
                int code = await Send(request, token, 64 * 1024);
                if (account.Revision != revision)
                    return new ReplayReply { http = 401, error = ReplayErrors.AccountChanged };
                ReplayReply reply = null;
                try {
                    reply = JsonUtility.FromJson<ReplayReply>(
                        request.downloadHandler.text ?? "");
                } catch (ArgumentException) { }
                if (reply == null) reply = new ReplayReply();
                reply.http = code;
                reply.requestId = requestId;
                // The header is used only when the body gave no positive retryAfter; e.g. body 0
                // and header "30" gives 30, while a date-form header fails to parse and leaves 0.
                if (reply.retryAfter <= 0 && int.TryParse(request.GetResponseHeader("Retry-After"), out int h))
                    reply.retryAfter = h;
                return reply;
            }
        }

        /// <summary>
        /// The URL is joined with "&amp;", so it must already carry a query string. Only the first
        /// count bytes go out, copied when count is smaller than the buffer, so a partly filled
        /// reused buffer can be passed.
        /// </summary>
        public async Task<int> PutBlock(string url, string blockId, byte[] data, int count,
            CancellationToken token) {
            using (UnityWebRequest r = new UnityWebRequest(url + "&comp=block&blockid=" + UnityWebRequest.EscapeURL(blockId), UnityWebRequest.kHttpVerbPUT)) {
                r.uploadHandler = new UploadHandlerRaw(count == data.Length ? data : data.Take(count).ToArray());
                r.downloadHandler = new DownloadHandlerBuffer();
                r.SetRequestHeader("x-ms-blob-type", "BlockBlob");
                r.timeout = 120;
                return await Send(r, token, 16 * 1024);
            }
        }

        /// <summary>
        /// Commits the uploaded blocks in the order the XML lists them and sets the stored blob's
        /// content type.
        /// </summary>
        public async Task<int> PutBlockList(string url, string xml, CancellationToken token) {
            using (UnityWebRequest r = new UnityWebRequest(url + "&comp=blocklist", UnityWebRequest.kHttpVerbPUT)) {
                r.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(xml));
                r.downloadHandler = new DownloadHandlerBuffer();
                r.SetRequestHeader("Content-Type", ReplayContract.XmlLabel);
                r.SetRequestHeader("x-ms-blob-type", "BlockBlob");
                r.SetRequestHeader("x-ms-blob-content-type", ReplayContract.RawContentType);
                r.timeout = 60;
                return await Send(r, token, 16 * 1024);
            }
        }

        /// <summary>
        /// Polls once per yield instead of awaiting a callback. Cancellation and an over-limit
        /// download both abort and return 0, as a connection error does, so callers see 0 as "no
        /// usable answer".
        /// </summary>
        static async Task<int> Send(UnityWebRequest request, CancellationToken token, int maxDownload) {
            UnityWebRequestAsyncOperation op = request.SendWebRequest();
            while (!op.isDone) {
                if (token.IsCancellationRequested || request.downloadedBytes > (ulong)maxDownload) {
                    request.Abort();
                    return 0;
                }
                await Task.Yield();
            }
            // A connection failure reports 0; a refusal carries its HTTP code forward.
            return request.result == UnityWebRequest.Result.ConnectionError ? 0 : (int)request.responseCode;
        }
    }

    // ---------------- the background driver ----------------

    sealed class Driver : MonoBehaviour {
        /// <summary>
        /// Stays null when uploads are not Allowed, which turns every Driver.Instance?. call into a
        /// no-op.
        /// </summary>
        public static Driver Instance { get; private set; }
        public ReplayUploader Uploader { get; private set; }

        /// <summary>
        /// Non-null only while Run is executing; Run's finally disposes and clears it.
        /// </summary>
        CancellationTokenSource cancel;
        bool running;
        /// <summary>
        /// Unscaled time before which Update won't start a step; setting it to 0 forces a try on
        /// the next frame.
        /// </summary>
        float nextTick;
        float nextEvidence;
        /// <summary>
        /// Evidence is sent only while this matches the account's current Revision.
        /// </summary>
        int evidenceRevision;
        NetworkReachability reachability;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot() {
            // Runs after the first scene loads; a second call, or a disallowed process, creates
            // nothing.
            if (!Allowed || Instance != null) return;
            GameObject go = new GameObject("ReplaySharing");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideInHierarchy;
            Instance = go.AddComponent<Driver>();
        }

        /// <summary>
        /// Asks for a try on the next frame instead of waiting out the two-second gap.
        /// </summary>
        public static void Wake() {
            if (Instance == null) return;
            Instance.nextTick = 0f;
            if (!Enabled) Instance.cancel?.Cancel();
        }

        void Awake() {
            ReplayRestoreLedger restored = ReplayRestoreLedger.Shared;
            // The uploader gets a clock and a gate it can check again during a step; Restored
            // marks files listed in the restore ledger.
            Uploader = new ReplayUploader(new ReplayUploadQueue(QueuePath), MatchArchive.Folder,
                new WebTransport(), () => DateTime.UtcNow, () => MayUploadNow && !Busy()) {
                    Restored = restored.Contains,
                };
            reachability = Application.internetReachability;
            PlayFabAccount.Instance.Changed += OnAccount;
            evidenceRevision = PlayFabAccount.Instance.Revision;
        }
        void OnDestroy() {
            PlayFabAccount.Instance.Changed -= OnAccount;
            cancel?.Cancel();
        }
        // An account change aborts the running step and leaves the files queued.
        void OnAccount() {
            cancel?.Cancel();
            Uploader.Reconnected();
            nextTick = 0f;
            // Evidence gathered under the old account is dropped and the revision re-stamped, so
            // none of it is reported for the new one.
            Uploader.ClearEvidence();
            evidenceRevision = PlayFabAccount.Instance.Revision;
        }

        static bool Busy() => GameBusy;
        bool CanRun => MayUploadNow && !Busy();

        void Update() {
            NetworkReachability r = Application.internetReachability;
            // Only a change away from NotReachable resets the uploader's offline state and retries
            // at once; other changes are just recorded.
            if (r != reachability) {
                if (reachability == NetworkReachability.NotReachable) {
                    Uploader.Reconnected();
                    nextTick = 0f;
                }
                reachability = r;
            }
            // A running step is cancelled the moment the game becomes busy or uploading stops
            // being permitted.
            if (running && !CanRun) cancel?.Cancel();
            if (Time.unscaledTime >= nextEvidence) {
                nextEvidence = Time.unscaledTime + 60f;
                // Evidence goes out once a minute; any exception is swallowed so analytics faults
                // never break Update.
                if (MayUploadNow && evidenceRevision == PlayFabAccount.Instance.Revision) {
                    try { Uploader.EmitEvidence(GameBusy, p => GameAnalytics.Event("replay_upload_state", p)); }
                    catch (Exception) { }
                }
            }
            // The running flag keeps steps from overlapping. nextTick moves before the CanRun
            // check, so a blocked state is checked again every two seconds.
            if (running || Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 2f;
            if (!CanRun) return;
            Run();
        }

        /// <summary>
        /// Async void, so every exception from Step is caught and logged here; on failure
        /// LastOutcome keeps its previous value.
        /// </summary>
        async void Run() {
            running = true; cancel = new CancellationTokenSource();
            try {
                ReplayUploader u = Uploader;
                string outcome = await u.Step(cancel.Token);
                u.LastOutcome = outcome;
            } catch (Exception e) {
                Debug.LogWarning("[ReplaySharing] " + e.Message);
            } finally {
                // Clearing running lets the next due Update start another step.
                running = false; cancel.Dispose(); cancel = null;
            }
        }
    }
}
}
