/*
 * Builds a snapshot of device, frame-timing and updater-receipt data and uploads it as one report
 * through `RankedMatch.RequestJson`, but only when the player has opted in and is signed in.
 * `SendNow` builds and queues a single report, and `Pump` decides when `Upload` may start. `Pump`
 * also cancels a running upload while `ReplaySharing.GameBusy` holds, and queues updater evidence
 * at most once a minute. The shared static state is `pending`, `busy`, `generation`,
 * `pendingRevision` and `cancellation`; `Clear` bumps `generation` so an upload already in flight
 * discards its own outcome. `DeliveryPolicy` owns attempt counting, retry delays and the
 * ten-minute cooldown.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;

namespace Torrinex
{
    // Player-consented crash evidence, separate from product analytics. It
    // carries device/runtime facts, hitches and updater receipts, and is sent
    // only for a signed-in player through the authenticated request path.
    public static class Diagnostics
    {
        /// <summary>
        /// PlayerPrefs key holding the opt-in as 1 or 0; a missing key reads as off.
        /// </summary>
        const string Key = "Torrinex.Diagnostics.Send";
        // A delivered report, or one that finally failed, holds the next one
        // back for ten minutes.
        public const double MinutesBetween = 10;
        /// <summary>
        /// Limit on the UTF-8 byte count of the serialized report; a larger report makes Upload
        /// throw, which counts as a failed attempt.
        /// </summary>
        public const int MaxReportBytes = 32000;
        /// <summary>
        /// Whole-word and case-sensitive, with no IgnoreCase option, so "error" matches but
        /// "Errors" or "ERROR" do not.
        /// </summary>
        static readonly Regex Interesting = new Regex(@"\b(error|exception|crash|fail)\b",
            RegexOptions.Compiled);
        static readonly DeliveryPolicy delivery = new DeliveryPolicy();
        static Report pending;
        /// <summary>
        /// pendingRevision is the account revision the pending report was queued under.
        /// accountRevision starts at -1 so the first account check runs Clear unless the revision
        /// itself is -1.
        /// </summary>
        static int pendingRevision, generation, accountRevision = -1;
        static bool busy;
        /// <summary>
        /// Seconds since startup before which Pump does not look for updater receipts.
        /// </summary>
        static double nextUpdaterScan;
        /// <summary>
        /// Source for the running upload; Clear and Pump cancel through it, and Upload resets it to
        /// null only if it still holds its own source.
        /// </summary>
        static CancellationTokenSource cancellation;

        public static bool Send
        {
            get { return PlayerPrefs.GetInt(Key, 0) == 1; }
            // Turning diagnostics off also cancels any upload and drops the queued report, the
            // policy state and the last receipt.
            set {
                PlayerPrefs.SetInt(Key, value ? 1 : 0);
                PlayerPrefs.Save();
                if (!value) Clear();
            }
        }
        public static string DeliveryState
        {
            // The account check runs first, so state left from another account is reset before it
            // is reported. A queued report shows "Queued" even though Queue has already set the
            // policy to "Sending".
            get {
                RejectStateFromOtherAccount();
                if (!Send) return "Off";
                if (busy) return "Sending";
                return pending != null ? "Queued" : delivery.State;
            }
        }
        public static string LastReceipt { get; private set; } = "None";

        static void Clear()
        {
            // An Upload awaiting its response compares its captured generation with this one, so
            // after the increment it ignores the result.
            generation++;
            cancellation?.Cancel();
            pending = null; delivery.Clear(); LastReceipt = "None";
        }
        static void RejectStateFromOtherAccount()
        {
            // Any change in the account revision wipes the report, the policy and the hitch
            // samples, so nothing gathered under one account goes out under another.
            int revision = PlayFabAccount.Instance.Revision;
            if (accountRevision == revision) return;
            Clear(); Hitches.ClearSamples();
            accountRevision = revision;
        }
        /// <summary>
        /// Scans only the last `window` lines, keeps those that match Interesting (cut to 300
        /// characters) and then the newest `keep` of them. For example, with 1000 lines, indices
        /// 400–999 are scanned; if 250 match, the oldest 50 are dropped.
        /// </summary>
        public static string[] Filter(IList<string> lines, int window = 600,
                                      int keep = 200)
        {
            var held = new List<string>();
            for (int i = Math.Max(0, lines.Count - window); i < lines.Count; i++)
            {
                string line = lines[i];
                if (!string.IsNullOrWhiteSpace(line) && Interesting.IsMatch(line))
                    held.Add(line.Length > 300 ? line.Substring(0, 300) : line);
            }
            if (held.Count > keep) held.RemoveRange(0, held.Count - keep);
            return held.ToArray();
        }

        public static Bundle Build(string reason)
        {
            // Every value is read at call time and `log` is left empty. averageFps is guarded
            // against zero seconds, so 3600 frames over 60.0 s gives 60.0 and no time gives 0.
            return new Bundle {
                version = Application.version,
                platform = Application.platform.ToString(),
                os = SystemInfo.operatingSystem,
                gpu = SystemInfo.graphicsDeviceName,
                cpu = SystemInfo.processorType,
                resolution = Screen.width + "x" + Screen.height,
                gpuMemoryMb = SystemInfo.graphicsMemorySize,
                cores = SystemInfo.processorCount,
                ramMb = SystemInfo.systemMemorySize,
                display = JsonUtility.ToJson(DisplayPreferences.Current),
                fullscreen = Screen.fullScreen,
                reason = reason,
                clock = DateTime.UtcNow.ToString("u"),
                sessionId = GameAnalytics.SessionId,
                buildId = Application.buildGUID,
                matchId = GameAnalytics.SharedMatchId,
                frames = Hitches.Frames,
                seconds = System.Math.Round(Hitches.Seconds, 1),
                averageFps = Hitches.Seconds > 0 ? System.Math.Round(Hitches.Frames / Hitches.Seconds, 1) : 0,
                framesOver100 = Hitches.Over100,
                framesOver400 = Hitches.Over400,
                log = Array.Empty<string>(),
                hitches = Hitches.Snapshot(), updater = UpdateReceipts.Snapshot(GameUpdater.CacheRoot)
            };
        }

        public static void AfterAttempt()
        {
            // A cheap pre-check; SendNow repeats it and adds the sign-in, busy and single-report
            // checks.
            if (Send && delivery.CanQueue(Time.realtimeSinceStartupAsDouble))
                SendNow("Match closed");
        }

        public static void SendNow(string reason)
        {
            RejectStateFromOtherAccount();
            // Only one report exists at a time; a second call while one is pending or uploading
            // returns silently.
            if (!Send || Application.isBatchMode || busy || pending != null ||
                !delivery.CanQueue(Time.realtimeSinceStartupAsDouble)) return;
            // Never relay crash data under another account.
            if (!PlayFabAccount.Instance.SignedIn) return;
            // Pump and Upload compare against this so a report is dropped if the account changes
            // before delivery.
            pendingRevision = PlayFabAccount.Instance.Revision;
            pending = new Report {
                version = Application.version,
                reportId = Guid.NewGuid().ToString("N"),
                bundle = Build(reason == "Match closed" || reason == "Updater evidence"
                                   ? reason : "Game closed")
            };
            // Queue sets the policy to "Sending", which makes CanQueue refuse new reports until
            // Accept, a final Fail or Clear changes the state.
            delivery.Queue();
            // Called from Pump's updater scan, this nested Pump reaches Upload, which sets busy
            // before its first await, so the outer Pump then stops at the busy check.
            Pump();
        }

        // Gameplay requests have priority; a running upload is cancelled and
        // a queued report waits while the game is busy.
        public static void Pump()
        {
            RejectStateFromOtherAccount();
            // Cancelling here lands in Upload's cancellation handler, which defers the attempt
            // instead of counting it as a failure.
            if (busy && ReplaySharing.GameBusy) cancellation?.Cancel();
            // At most once a minute, existing updater receipts are reported
            // for a signed-in player who has diagnostics on.
            if (pending == null && !busy && Send && !Application.isBatchMode &&
                PlayFabAccount.Instance.SignedIn && !ReplaySharing.GameBusy &&
                delivery.CanQueue(Time.realtimeSinceStartupAsDouble) &&
                Time.realtimeSinceStartupAsDouble >= nextUpdaterScan) {
                // Set before the snapshot check, so a scan that finds no receipts also waits a
                // minute.
                nextUpdaterScan = Time.realtimeSinceStartupAsDouble + 60;
                if (UpdateReceipts.Snapshot(GameUpdater.CacheRoot).Length != 0)
                    SendNow("Updater evidence");
            }

            if (pending == null || busy) return;
            // A pending report is dropped if diagnostics were turned off, the account changed or
            // the player signed out.
            if (!Send || PlayFabAccount.Instance.Revision != pendingRevision ||
                !PlayFabAccount.Instance.SignedIn) { Clear(); return; }
            // The report stays queued while the game is busy, during backoff, or after all
            // attempts are used.
            if (ReplaySharing.GameBusy || !delivery.CanAttempt(
                    Time.realtimeSinceStartupAsDouble)) return;
            Upload();
        }

        [Serializable]
        public sealed class Bundle
        {
            /// <summary>
            /// Fields serialize through JsonUtility as part of Report, so their names are the JSON
            /// keys the backend receives.
            /// </summary>
            public string version, platform, os, gpu, cpu, resolution, display,
                reason, clock, sessionId, buildId, matchId;
            public int gpuMemoryMb, cores, ramMb;
            public bool fullscreen;
            public long frames;
            public double seconds, averageFps;
            public int framesOver100, framesOver400;
            public string[] log;
            public Hitches.Sample[] hitches;
            public UpdateReceipts.Receipt[] updater;
        }

        [Serializable]
        sealed class Report
        {
            public string version;
            public string reportId;
            public Bundle bundle;
            /// <summary>
            /// Kept out of the JSON itself; caches the serialized text so retries reuse it.
            /// </summary>
            [NonSerialized] public string json;
            public int schema = 2;
        }

        /// <summary>
        /// Backend reply; Upload accepts it only if kept is true, the reportId matches and at is
        /// positive.
        /// </summary>
        [Serializable] sealed class Receipt { public bool kept; public string reportId; public long at; }

        // Attempt counter, backoff cadence and cooldown edges in one place.
        public sealed class DeliveryPolicy
        {
            public const int MaxAttempts = 3;
            /// <summary>
            /// nextQueue starts far in the past so the first report can queue at once.
            /// </summary>
            double nextQueue = -1e9, nextAttempt;
            public int Attempts { get; private set; }
            public string State { get; private set; } = "Off";

            public bool CanQueue(double now) { return now >= nextQueue && State != "Sending"; }
            public bool CanAttempt(double now) { return Attempts < MaxAttempts && now >= nextAttempt; }
            public void Queue() { Attempts = 0; nextAttempt = 0; State = "Sending"; }
            public void Attempt() { Attempts++; }
            /// <summary>
            /// Returns the attempt counted for a try that was abandoned because the game was busy,
            /// never going below zero.
            /// </summary>
            public void Defer() { Attempts = Math.Max(0, Attempts - 1); }
            public void Accept(double now) { State = "Sent"; nextQueue = now + Diagnostics.MinutesBetween * 60; }
            public void Fail(double now)
            {
                // Attempts 1 schedules a retry 30 s later and Attempts 2 schedules one after 120
                // s. Attempts 3 ends as "Failed", with the next report held back 600 s.
                State = Attempts >= MaxAttempts ? "Failed" : "Sending";
                nextAttempt = now + (Attempts == 1 ? 30 : 120);
                if (State == "Failed") nextQueue = now + Diagnostics.MinutesBetween * 60;
            }
            public void Clear() { State = "Off"; Attempts = 0; nextQueue = -1e9; nextAttempt = 0; }
        }

        /// <summary>
        /// Exceptions never escape this async void: each outcome ends in a catch or the finally,
        /// which always clears busy.
        /// </summary>
        static async void Upload()
        {
            // The delivery policy decides when to send; the report goes out
            // only through the authenticated request.
            busy = true;
            // The captured generation and report let the checks after the await detect a Clear or
            // an account change.
            int report = generation; var active = pending; delivery.Attempt();
            var token = new CancellationTokenSource(); cancellation = token;
            string json = null; try {
            if (report != generation || !Send || PlayFabAccount.Instance.Revision != pendingRevision) return;
            if (ReplaySharing.GameBusy) { delivery.Defer(); return; }
            // Serializes once and caches the text on the report for later retries.
            json = active.json ?? (active.json = JsonUtility.ToJson(active));
            // The throw is handled by the general catch, which records it as a failed attempt.
            if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxReportBytes)
                throw new System.IO.InvalidDataException("Diagnostic report exceeds the private delivery limit.");
            UpdateReceipts.Attempt(GameUpdater.CacheRoot, active.bundle.updater);
            var text = await RankedMatch.RequestJson("DiagnosticsSubmit", json, token.Token);
            var receipt = JsonUtility.FromJson<Receipt>(text);
            // Checked again after the await, since the player may have opted out, switched account
            // or triggered Clear while waiting.
            if (report != generation || !Send || PlayFabAccount.Instance.Revision != pendingRevision) return;
            // Acknowledge only this exact backend-retained report.
            if (receipt == null || !receipt.kept || receipt.reportId != active.reportId || receipt.at <= 0)
                throw new System.IO.InvalidDataException("Diagnostic receipt was not retained.");
            // Receipts are acknowledged only after the backend confirms it kept this exact report.
            UpdateReceipts.Acknowledge(GameUpdater.CacheRoot, active.bundle.updater);
            LastReceipt = active.reportId;
            delivery.Accept(Time.realtimeSinceStartupAsDouble);
            // On failure `pending` stays set for a retry until MaxAttempts is reached.
            pending = null;
            GameAnalytics.Event("Diagnostics Sent", new Dictionary<string,object>{["state"]="Sent",
                ["report"]=active.reportId,["bytes"]=System.Text.Encoding.UTF8.GetByteCount(json),["attempts"]=delivery.Attempts});
            json = null;
            } catch (OperationCanceledException) {
                // A cancel from Clear has already changed generation, so the reset policy is left
                // alone; a cancel caused by a busy game defers instead of failing.
                if (report == generation) {
                    if (ReplaySharing.GameBusy) delivery.Defer();
                    else delivery.Fail(Time.realtimeSinceStartupAsDouble);
                }
                if (delivery.Attempts >= Diagnostics.DeliveryPolicy.MaxAttempts) pending = null;
            } catch (Exception) {
                // A failure after a Clear or an account change leaves the freshly reset policy
                // untouched.
                if (report == generation && Send && PlayFabAccount.Instance.Revision == pendingRevision) {
                    delivery.Fail(Time.realtimeSinceStartupAsDouble);
                    GameAnalytics.Event("Diagnostics Sent", new Dictionary<string,object>{["state"]=delivery.State,
                        ["report"]=active.reportId,["attempts"]=delivery.Attempts});
                    if (delivery.Attempts >= Diagnostics.DeliveryPolicy.MaxAttempts) pending = null;
                }
            } finally {
                busy = false;
                // A newer upload may already have replaced the field, so it is reset only if it
                // still holds this token.
                if (ReferenceEquals(cancellation, token)) cancellation = null;
                token.Dispose();
            }
        }
    }
}
