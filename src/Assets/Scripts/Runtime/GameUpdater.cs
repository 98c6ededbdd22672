/*
 * Runs an in-game self-update for Windows and macOS players. A release is downloaded into a
 * per-attempt job folder under the cache root and checked for size and hash; a prepared build
 * skips the download. A helper script from Resources is then written into the folder and started
 * as a separate process, and the game quits once the helper signals it is ready. Each attempt
 * keeps a receipt, updated through Record and Phase and stored through UpdateReceipts, so later
 * launches can see how it ended. Work runs as nested coroutines on one persistent component, with
 * the active web request and helper process held in shared fields.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

namespace Torrinex
{
    /// <summary>
    /// One instance lives on a hidden GameObject kept across scene loads; its coroutines read and
    /// write the instance fields below, so only one attempt can run at a time.
    /// </summary>
    public sealed class GameUpdater : MonoBehaviour
    {
        /// <summary>
        /// The first id picks the active macOS cache folder; IsOwnJob also accepts job folders
        /// under caches built from every id in this list.
        /// </summary>
        public static readonly string[] MacIds = {
            CacheNames.pv("8290296642902192760211167840644422458961152015921061781832211181"),
            CacheNames.pv("8290296642902192760211167810878023206261147862037836330067821"),
        };

        /// <summary>
        /// Serialized to JSON inside the job folder by PrepareAndRestart, then read back by
        /// ConfirmBoot on the next launch, so field names must stay in step with that reader.
        /// </summary>
        [Serializable]
        public sealed class Job
        {
            public string app;
            /// <summary>
            /// Install fills this from GameUpdatePlan.AppVersion and InstallPrepared from
            /// build.version; ConfirmBoot compares it with the version of the game that actually
            /// booted.
            /// </summary>
            public string version;   // the exact release asset version
            public string sha256;
            public string attemptId;
            public string sourceVersion;
            /// <summary>
            /// attemptId, sourceVersion and startedUtc are copied from the current receipt just
            /// before the file is written.
            /// </summary>
            public long startedUtc;
            public long bytes;
            /// <summary>
            /// Process id of the game that started the update.
            /// </summary>
            public int parent;
            /// <summary>
            /// ConfirmBoot only accepts a job whose owner still equals this default value.
            /// </summary>
            public string owner = CacheNames.pv("812129272906829119717592132245710817121762042");
        }

        /// <summary>
        /// Shape of the result file that TakeFailure reads from the cache root; a missing attemptId
        /// marks an older format that gets a synthesised receipt.
        /// </summary>
        [Serializable]
        sealed class Result
        {
            public bool ok;
            public string message;
            public string version;
            public string attemptId;
        }

        static GameUpdater instance;
        /// <summary>
        /// Full path of the current job folder, or null when no folder is held; RemoveJob clears
        /// it.
        /// </summary>
        string job;
        UpdateReceipts.Receipt receipt;
        /// <summary>
        /// Set by the download watchdog just before it aborts, so the abort reason survives into
        /// the failure code.
        /// </summary>
        string failureCode;
        bool cancelled;
        /// <summary>
        /// Becomes true once the helper reports ready; it stops Guarded from deleting the folder
        /// and stops quit or destroy from cancelling.
        /// </summary>
        bool handedOff;
        /// <summary>
        /// True from Begin until Guarded has finished its cleanup, so Busy covers the tail of an
        /// attempt whatever Stage holds.
        /// </summary>
        bool attemptRunning;
        /// <summary>
        /// The one in-flight request, shared so Cancel can abort it and Record can read its byte
        /// count and status.
        /// </summary>
        UnityWebRequest request;
        /// <summary>
        /// Kept after the attempt ends so FreshAttempt can wait for a still-running helper before
        /// starting again.
        /// </summary>
        Process helper;
        const int ResolutionLimit = 16 * 1024;
        /// <summary>
        /// Public downloads get R2Attempts + 1 tries, which is three with this value.
        /// </summary>
        const int R2Attempts = 2;
        /// <summary>
        /// Output slot of ResolvePublic; DownloadVerified reads it and resets it to null after each
        /// use.
        /// </summary>
        string resolvedUrl;

        public static GameUpdater Instance
        {
            get
            {
                // Created lazily on first access and never destroyed on scene change, so the
                // coroutines survive level loads.
                if (instance == null)
                {
                    GameObject host = new GameObject(CacheNames.pv("87156188158131176"));
                    DontDestroyOnLoad(host);
                    instance = host.AddComponent<GameUpdater>();
                }
                return instance;
            }
        }

        public GameUpdateStage Stage { get; private set; }
        public float Progress { get; private set; }
        public string Error { get; private set; }
        /// <summary>
        /// Relies on the enum order, with every stage from Downloading through Restarting counting
        /// as busy.
        /// </summary>
        public bool Busy { get { return attemptRunning || (Stage >= GameUpdateStage.Downloading && Stage <= GameUpdateStage.Restarting); } }
        /// <summary>
        /// Cancelling is refused once Restarting is reached, because the helper has taken over and
        /// the game is about to quit.
        /// </summary>
        public bool CanCancel { get { return Busy && Stage != GameUpdateStage.Restarting; } }
        public bool PreparedUpdate { get; private set; }
        public string PreparedBuildId { get; private set; }
        public bool PreparedBuildRejected { get; private set; }

        static bool Windows { get { return Application.platform == RuntimePlatform.WindowsPlayer; } }
        /// <summary>
        /// False in the editor, so nothing below touches real install folders during development.
        /// </summary>
        public static bool Supported { get { return !Application.isEditor && (Windows || Application.platform == RuntimePlatform.OSXPlayer); } }
        public static string CacheRoot
        {
            get
            {
                // On Windows the cache sits under local application data; on macOS it comes from
                // MacCache with the first entry of MacIds.
                return Windows
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                                   , CacheNames.pv("822721282923137236090216212721152159152461"), CacheNames.pv("812621642161272163294130138110611361638125"))
                    : MacCache(MacIds[0]);
            }
        }
        static string MacCache(string id)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal)
                , CacheNames.pv("8211421853213410318522192172155415312201136216611651431551722131732131112161592022711182381147"), CacheNames.pv("8211610318511441212069212612915016615216722152159152461"), id, CacheNames.pv("812621642161272163294130138110611361638125"));
        }
        /// <summary>
        /// On Windows only the active cache root counts; on macOS a folder under any MacIds cache
        /// also counts as this game's job.
        /// </summary>
        static bool IsOwnJob(string folder)
        {
            if (GameUpdatePlan.IsJob(CacheRoot, folder)) { return true; }
            if (Windows) { return false; }
            foreach (string id in MacIds) { if (GameUpdatePlan.IsJob(MacCache(id), folder)) { return true; } }
            return false;
        }

        /// <summary>
        /// Install root taken as the parent of the data folder; ConfirmBoot compares full paths
        /// against the app path stored in the Job.
        /// </summary>
        public static string AppPath { get { return Path.GetDirectoryName(Application.dataPath); } }

        /// <summary>
        /// Returns the message of a failed earlier attempt, or null when there is none, the
        /// platform is unsupported or the file cannot be read. The file is deleted only after a
        /// receipt for its attempt is stored, so a failed save leaves it in place to be retried on
        /// a later call.
        /// </summary>
        public static string TakeFailure()
        {
            if (!Supported) { return null; }
            string file = Path.Combine(CacheRoot, CacheNames.pv("921142062012631072151208321636212218112217199"));
            try
            {
                // Files over 4096 bytes are ignored rather than parsed.
                if (!File.Exists(file) || new FileInfo(file).Length > 4096) { return null; }
                Result result = JsonUtility.FromJson<Result>(File.ReadAllText(file));
                // A message is only passed on for a failed result of at most 400 characters;
                // successful results return null.
                string message = result != null && !result.ok && result.message != null && result.message.Length <= 400 ? result.message : null;
                UpdateReceipts.Import(CacheRoot);
                // Results without an attemptId get a receipt built here, with the outcome and code
                // chosen from the ok flag.
                if (result != null && string.IsNullOrEmpty(result.attemptId))
                {
                    UpdateReceipts.Receipt legacy = UpdateReceipts.New(CacheNames.pv(""), result.version, Windows, -1);
                    // The id comes from the file's write time and length, so repeated calls on the
                    // same unchanged file produce the same id.
                    legacy.attemptId = LegacyReceiptId(File.GetLastWriteTimeUtc(file).Ticks, new FileInfo(file).Length);
                    legacy.stage = CacheNames.pv("921142062012631072151208321636212");
                    legacy.code = result.ok ? CacheNames.pv("83232918321") : CacheNames.pv("821142135412316212324101821632124117");
                    legacy.outcome = result.ok ? CacheNames.pv("83232918321") : CacheNames.pv("8214213541512");
                    legacy.finishedUtc = legacy.startedUtc;
                    // When the save fails the file is kept and the message is still returned.
                    if (!UpdateReceipts.Save(CacheRoot, legacy, 0, false)) { return message; }
                }
                // Deletion waits until UpdateReceipts holds a receipt with this attemptId.
                if (!string.IsNullOrEmpty(result != null ? result.attemptId : null) && !UpdateReceipts.Contains(CacheRoot, result.attemptId)) { return message; }
                File.Delete(file);
                return message;
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is ArgumentException) { return null; }
        }

        /// <summary>
        /// Hashes a UTF-8 string built from the write ticks and the length with SHA-256, takes
        /// BitConverter's hex text, removes a fixed substring, lowercases it and keeps the first 32
        /// characters.
        /// </summary>
        static string LegacyReceiptId(long written, long length)
        { using (SHA256 hash = SHA256.Create()) { return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(CacheNames.pv("396772896290219211117210216512815216294392352163282411727") + written.ToString() + CacheNames.pv("51136411524015511518312815120911819110410817312113512915620613309917615512116297291381391351651541661401291632081272041272043565445413530416015212021011521021") + length.ToString()))).Replace(CacheNames.pv("1711110395729471150140"), CacheNames.pv("")).ToLowerInvariant().Substring(0, 32); } }
        /// <summary>
        /// A fresh receipt per attempt; expected is -1 when the download size is unknown.
        /// </summary>
        void StartReceipt(string version, long expected = -1)
        {
            receipt = UpdateReceipts.New(Application.version, version, Windows, expected);
            failureCode = null;
        }
        /// <summary>
        /// Does nothing before StartReceipt. When a request exists, its byte count and HTTP status
        /// are copied in first, with -1 meaning no status.
        /// </summary>
        void Record(string outcome, string code)
        {
            if (receipt == null) { return; }
            if (request != null)
            {
                // downloadedBytes is unsigned, so it is capped at 4 GiB (4294967296) before the
                // cast to long.
                receipt.receivedBytes = (long)Math.Min(request.downloadedBytes, 4UL * 1024 * 1024 * 1024);
                receipt.httpStatus = request.responseCode > 0 ? (int)request.responseCode : -1;
            }
            receipt.outcome = outcome;
            receipt.code = code;
            receipt.finishedUtc = UpdateReceipts.Now;
            UpdateReceipts.Save(CacheRoot, receipt, 0, false);
        }
        /// <summary>
        /// Besides setting the stage, it mirrors the receipt as JSON into the job folder, which
        /// lets CleanupAbandoned finish the receipt if the game dies mid-attempt.
        /// </summary>
        void Phase(string stage)
        {
            if (receipt == null) { return; }
            receipt.stage = stage;
            if (job != null) { TryWrite(Path.Combine(job, CacheNames.pv("921142062012631072151208321636212218199")), UpdateReceipts.Json(receipt)); }
        }

        public void Begin(PublishedGameRelease release)
        {
            BeginUpdate(release, null);
        }
        public void BeginPrivate(PublishedGameRelease release, string downloadUrl)
        {
            BeginUpdate(release, downloadUrl);
        }
        /// <summary>
        /// Ignored while Busy. An unsupported platform, a missing artifact or a download URL that
        /// does not suit the build fails at once, with a receipt recorded and no coroutine started.
        /// </summary>
        void BeginUpdate(PublishedGameRelease release, string downloadUrl)
        {
            if (Busy) { return; }
            PreparedUpdate = false;
            PreparedBuildId = null;
            PreparedBuildRejected = false;
            release = GameUpdatePlan.Snapshot(release, Windows);
            ReleaseFile artifact = GameUpdatePlan.Artifact(release, Windows);
            StartReceipt(release != null ? release.version : null, artifact != null ? artifact.bytes : -1);
            bool supported = Supported;
            // Private builds need PrivateBuildUpdate.DownloadUrl to accept the URL; public
            // releases must be started with a null URL.
            if (!supported || artifact == null || (release.privateBuild ? !PrivateBuildUpdate.DownloadUrl(downloadUrl, release, Windows) : downloadUrl != null))
            {
                Fail(CacheNames.pv("5718925319220215713810114823624400205187234160242230185136148102171144192"), supported ? CacheNames.pv("8244211714417221831473210412771041802542244338293289") : CacheNames.pv("8244216136124144132147"));
                return;
            }
            // State is reset only after validation passes, so a rejected call leaves the Failed
            // stage and error from Fail.
            cancelled = false; handedOff = false; Progress = 0;
            Error = null; Stage = GameUpdateStage.Downloading;
            receipt.stage = CacheNames.pv("92114206201281102151151151132162292028810312190136151");
            attemptRunning = true;
            // The chain runs Guarded, then FreshAttempt, then Install: Guarded catches exceptions
            // from every level and FreshAttempt clears leftovers before Install begins.
            StartCoroutine(Guarded(FreshAttempt(Install(release, artifact, downloadUrl), GameUpdateStage.Downloading)));
        }
        public void BeginPrepared(PreparedPcBuild build)
        {
            if (Busy) { return; }
            PreparedUpdate = true;
            PreparedBuildId = build != null ? build.id : null;
            PreparedBuildRejected = false;
            // Prefers the compiled version for the receipt, falling back to build.version when
            // compiled is null.
            string receiptVersion = build != null && build.compiled != null ? build.compiled : (build != null ? build.version : null);
            StartReceipt(receiptVersion, build != null ? build.bytes : -1);
            // Prepared builds also need the developer-files switch and a build that
            // PreparedPcUpdate.Valid accepts for this install path.
            if (!DeveloperFiles.On || !Supported || !PreparedPcUpdate.Valid(build, AppPath))
            {
                Fail(CacheNames.pv("571891321833622826335148174161251293722622402162113250185140186192247"), CacheNames.pv("8244212721466213981472137137119178121771531772972083638450188400"));
                return;
            }
            cancelled = false; handedOff = false; Progress = 0;
            Error = null; Stage = GameUpdateStage.Preparing;
            receipt.stage = CacheNames.pv("921142062012631072151208321636212");
            attemptRunning = true;
            StartCoroutine(Guarded(FreshAttempt(InstallPrepared(build), GameUpdateStage.Preparing)));
        }
        bool PreviousHelperRunning { get { return helper != null && !helper.HasExited; } }
        /// <summary>
        /// Waits up to 10 seconds of real time for the helper of an earlier attempt to exit,
        /// showing Preparing meanwhile, and fails if it is still running. It then disposes that
        /// process and clears the old job folder before running the work inline.
        /// </summary>
        IEnumerator FreshAttempt(IEnumerator work, GameUpdateStage firstStage)
        {
            float verifyUntil = Time.realtimeSinceStartup + 10; while (PreviousHelperRunning)
            {
                Stage = GameUpdateStage.Preparing; receipt.stage = CacheNames.pv("921142062012631072151208321636212");
                if (cancelled) { yield break; }
                if (Time.realtimeSinceStartup >= verifyUntil) { Fail(CacheNames.pv("5718925319220215713810114823624400205187236139215233188225135242144202168197211167249176178142136147247164211151196139201193"), CacheNames.pv("82418311811712416312412316912025281124912514222031367308127851022252301813217184226106")); yield break; }
                yield return null;
            }
            helper?.Dispose(); helper = null;
            if (job != null)
            {
                UpdateReceipts.Import(CacheRoot);
                string folder = Path.GetFileName(job);
                // The folder name minus its first four characters is checked as a receipt id, and
                // the folder is removed only once that receipt is stored; otherwise it is just
                // released, not deleted.
                if (folder.StartsWith(CacheNames.pv("921142111612130124108"), StringComparison.Ordinal) &&
                    UpdateReceipts.Contains(CacheRoot, folder.Substring(4))) { RemoveJob(); }
                job = null;
            }
            if (cancelled) { yield break; }
            Stage = firstStage;
            // Stepping the nested enumerator by hand keeps everything inside one coroutine, so
            // Guarded sees every exception and yield.
            while (work.MoveNext()) { yield return work.Current; }
        }
        void CreateJob()
        {
            // Abandoned folders are swept before the new one is made, and the new folder is named
            // after the receipt's attempt id.
            Directory.CreateDirectory(CacheRoot); CleanupAbandoned();
            job = Path.Combine(CacheRoot, CacheNames.pv("921142111612130124108") + receipt.attemptId);
            Directory.CreateDirectory(job);
            File.WriteAllText(Path.Combine(job, CacheNames.pv("10323110122116119123")), CacheNames.pv("812129272906829119717592132245710817121762042"));
            // Records the game's process id so a sweep can tell whether the owning process is
            // still alive.
            File.WriteAllText(Path.Combine(job, CacheNames.pv("131124123125125142110")), Process.GetCurrentProcess().Id.ToString());
            Phase(Stage == GameUpdateStage.Downloading ? CacheNames.pv("92114206201281102151151151132162292028810312190136151") : CacheNames.pv("921142062012631072151208321636212"));
        }
        /// <summary>
        /// Stores the build description as JSON without a byte-order mark, which ConfirmBoot reads
        /// later to get the compiled version, then hands off through the same helper path.
        /// </summary>
        IEnumerator InstallPrepared(PreparedPcBuild build)
        {
            CreateJob();
            File.WriteAllText(Path.Combine(job, CacheNames.pv("12712614214920611723611711415120121716915482582062011131026912413921313914314314114813514201153218214212015213613514015125")), JsonUtility.ToJson(build), new UTF8Encoding(false));
            Job info = new Job { app = AppPath, version = build.version, bytes = build.bytes, parent = Process.GetCurrentProcess().Id };
            IEnumerator restart = PrepareAndRestart(info, CacheNames.pv("921142111612130124108121143102143951481272034112111714742120138148129136169182102513610710511012712610812914026"));
            while (restart.MoveNext()) { yield return restart.Current; }
        }
        /// <summary>
        /// Only acts while CanCancel holds. It records the cancel at once, aborts any download, and
        /// drops a marker file into the job folder; the loops notice the cancelled flag on their
        /// next frame.
        /// </summary>
        public void Cancel()
        {
            if (!CanCancel) { return; }
            cancelled = true; Record(CacheNames.pv("6216113313886383164421681485337477"), CacheNames.pv("6216113313886383164421681485337477"));
            request?.Abort();
            if (job != null) { TryWrite(Path.Combine(job, CacheNames.pv("21312015120739814016217205155160253")), CacheNames.pv("21312015120739814016217205155160253")); }
        }
        /// <summary>
        /// Exceptions from the work become a Fail whose code depends on the exception type. C#
        /// forbids yield return inside a try that has a catch, so each MoveNext is wrapped on its
        /// own and the yield happens outside.
        /// </summary>
        IEnumerator Guarded(IEnumerator work)
        {
            bool advanced;
            do
            {
                try { advanced = work.MoveNext(); }
                catch (Exception error)
                {
                    Debug.LogWarning(CacheNames.pv("5718886285642842771424201871022822061271721721461481451251531492792581841211451421301421952311553134169148222231411353030833635740511346207147195144202") + error.GetType().Name);
                    Fail(CacheNames.pv("5718886285642842771424201871022822061271721721461481451251531492792581841211451421301421951451451206516215015413717220813012511621111415423"), error is UnauthorizedAccessException ? CacheNames.pv("94404056721472056123412826041085") : error is IOException ? CacheNames.pv("6231101371627264641651338426018619216313317012024191706917814916617919413935119311910511310120615514213410615213213710115121205") : CacheNames.pv("1441421012131851659518260202135272150209272218106238"));
                    advanced = false;
                }
                if (advanced) { yield return work.Current; } else { break; }
            } while (true);
            // When cancelled, the stage is set to Cancelled here, after the work has stopped,
            // overriding the stage it reached.
            if (cancelled) { Record(CacheNames.pv("6216113313886383164421681485337477"), CacheNames.pv("6216113313886383164421681485337477")); Stage = GameUpdateStage.Cancelled; }
            request?.Dispose(); request = null;
            // The job folder is kept after a handoff or while a helper still runs. After a failure
            // or cancel it is kept unless a receipt for the attempt is already stored.
            if (!handedOff && !PreviousHelperRunning && (Stage != GameUpdateStage.Failed && Stage != GameUpdateStage.Cancelled || UpdateReceipts.Contains(CacheRoot, receipt?.attemptId))) { RemoveJob(); }
            // Cleared last, so Busy stays true until the cleanup above is done.
            attemptRunning = false;
        }

        /// <summary>
        /// Download and verify, then record the version for private builds, then describe the job
        /// and hand off to the platform's helper script.
        /// </summary>
        IEnumerator Install(PublishedGameRelease release, ReleaseFile artifact, string downloadUrl = null)
        {
            CreateJob();
            string payload = Path.Combine(job, Windows ? CacheNames.pv("44143143214536205196183261262034") : CacheNames.pv("7914514814823516431304118134164174105125142131"));
            IEnumerator download = DownloadVerified(release, artifact, payload, downloadUrl);
            while (download.MoveNext()) { yield return download.Current; }
            // DownloadVerified reports failure through Stage rather than an exception, so it is
            // checked here before going on.
            if (cancelled || Stage == GameUpdateStage.Failed) { yield break; }
            Stage = GameUpdateStage.Preparing; Phase(CacheNames.pv("921142062012631072151208321636212"));
            if (release.privateBuild)
            {
                // A leading 'v' is dropped, so "v1.2.3" is stored as "1.2.3".
                PlayerPrefs.SetString(CacheNames.pv("13619920620920118320412426"), release.version.TrimStart('v'));
                PlayerPrefs.Save();
            }
            Job info = new Job
            {
                app = AppPath, version = GameUpdatePlan.AppVersion(release.version),
                sha256 = artifact.sha256, bytes = artifact.bytes,
                parent = Process.GetCurrentProcess().Id
            };
            IEnumerator restart = PrepareAndRestart(info, Windows
                ? CacheNames.pv("921142111612130124108103121116100124108981651781601551181561651125") : CacheNames.pv("921142111612130124108121143102143951481272034112111714742120138148129136169182102513610710511012712610812914026"));
            while (restart.MoveNext()) { yield return restart.Current; }
        }
        /// <summary>
        /// Writes the job description and helper script, starts the helper with the script and job
        /// folder as arguments, then polls each frame for up to 120 seconds. A ready file leads to
        /// the handoff; an error file, helper exit or timeout leads to Fail.
        /// </summary>
        IEnumerator PrepareAndRestart(Job info, string resource)
        {
            info.attemptId = receipt.attemptId;
            info.sourceVersion = receipt.sourceVersion;
            info.startedUtc = receipt.startedUtc;
            // Written without a byte-order mark; the same file name is read back by ConfirmBoot.
            File.WriteAllText(Path.Combine(job, CacheNames.pv("26803823338718821619121210524220326811027512616704")), JsonUtility.ToJson(info), new UTF8Encoding(false));
            string script = Path.Combine(job, Windows ? CacheNames.pv("HELPER_SCRIPT_WINDOWS") : CacheNames.pv("HELPER_SCRIPT_MAC"));
            TextAsset source = Resources.Load<TextAsset>(resource);
            if (source == null)
            {
                Fail(CacheNames.pv("HELPER_MISSING_MESSAGE"), CacheNames.pv("HELPER_MISSING_CODE"));
                yield break;
            }
            // The script text comes from a TextAsset loaded through Resources, and a missing asset
            // fails the attempt before anything is started.
            File.WriteAllText(script, source.text, new UTF8Encoding(false));
            string shell = Windows
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), CacheNames.pv("HELPER_SHELL_FOLDER"), CacheNames.pv("HELPER_SHELL_VERSION"), CacheNames.pv("HELPER_SHELL_WINDOWS"))
                : CacheNames.pv("HELPER_SHELL_MAC");
            string arguments = Windows
                ? CacheNames.pv("HELPER_ARGUMENTS_WINDOWS") + GameUpdatePlan.Quote(script) + CacheNames.pv("HELPER_JOB_ARGUMENT") + GameUpdatePlan.Quote(job)
                : GameUpdatePlan.Quote(script) + CacheNames.pv("HELPER_ARGUMENT_SEPARATOR") + GameUpdatePlan.Quote(job);
            // No shell execute and no window, with the job folder as the helper's working
            // directory.
            helper = Process.Start(new ProcessStartInfo(shell, arguments) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = job });
            float deadline = Time.realtimeSinceStartup + 120;
            while (!File.Exists(Path.Combine(job, CacheNames.pv("HELPER_READY_FILE"))))
            {
                if (cancelled) { yield break; }
                string errorFile = Path.Combine(job, CacheNames.pv("HELPER_ERROR_FILE"));
                // An error file from the helper is checked before the exit test, so its text
                // becomes the user-facing error.
                if (File.Exists(errorFile))
                {
                    // Only a prepared update can be marked rejected, and only when the helper also
                    // left its rejection file.
                    PreparedBuildRejected = PreparedUpdate && File.Exists(Path.Combine(job, CacheNames.pv("HELPER_REJECTED_FILE")));
                    UpdateReceipts.Import(CacheRoot);
                    Fail(File.ReadAllText(errorFile), PreparedBuildRejected ? CacheNames.pv("8244212721466213981472137137119178121771531772972083638450188400") : CacheNames.pv("HELPER_FAILED_CODE"));
                    yield break;
                }
                if (helper.HasExited || Time.realtimeSinceStartup > deadline)
                {
                    TryWrite(Path.Combine(job, CacheNames.pv("21312015120739814016217205155160253")), CacheNames.pv("21312015120739814016217205155160253"));
                    // helperExitKnown is false on a timeout, and only then is the exit code left
                    // unset.
                    receipt.helperExitKnown = helper.HasExited;
                    if (receipt.helperExitKnown) { receipt.helperExitCode = helper.ExitCode; }
                    Fail(CacheNames.pv("HELPER_STOPPED_MESSAGE"), receipt.helperExitKnown ? CacheNames.pv("HELPER_EXITED_CODE") : CacheNames.pv("82418311811712416312412316912025281124912514222031367308127851022252301813217184226106"));
                    yield break;
                }
                yield return null;
            }
            if (cancelled) { yield break; }
            // handedOff is set after the handoff file is written, so from here on Guarded keeps
            // the folder and quit no longer cancels.
            File.WriteAllText(Path.Combine(job, CacheNames.pv("HELPER_HANDOFF_FILE")), CacheNames.pv("HELPER_HANDOFF_FILE"));
            handedOff = true;
            Stage = GameUpdateStage.Restarting;
            Phase(CacheNames.pv("HELPER_RESTARTING_STAGE"));
            // One frame passes before Quit, so the Restarting stage can be shown first.
            yield return null;
            Application.Quit();
        }
        /// <summary>
        /// Public releases get up to three tries: the first two ask ResolvePublic for a URL, and
        /// the third uses the canonical one. Private builds get a single try at the given URL. A
        /// failed try only moves on when its URL differed from the canonical one, so a failure on
        /// the canonical URL ends the loop with Fail.
        /// </summary>
        IEnumerator DownloadVerified(PublishedGameRelease release, ReleaseFile artifact, string payload, string privateUrl)
        {
            bool supplementary = !release.privateBuild;
            for (int attempt = 0; attempt < (supplementary ? R2Attempts + 1 : 1); attempt++)
            {
                if (cancelled) { yield break; }
                // A partial file from an earlier try is removed so each try writes from empty.
                if (File.Exists(payload))
                {
                    File.Delete(payload);
                }
                Stage = GameUpdateStage.Downloading; Phase(CacheNames.pv("92114206201281102151151151132162292028810312190136151"));
                Progress = 0; failureCode = null;
                receipt.receivedBytes = 0; receipt.httpStatus = -1;
                // ResolvePublic resets resolvedUrl to the canonical URL, so a failed or invalid
                // resolution gives fallback false and a single try.
                string downloadUrl = privateUrl ?? GameUpdatePlan.CanonicalUrl(artifact);
                if (supplementary && attempt < 2)
                {
                    IEnumerator resolution = ResolvePublic(release, artifact);
                    while (resolution.MoveNext()) { yield return resolution.Current; }
                    if (cancelled) { yield break; }
                    downloadUrl = resolvedUrl ?? downloadUrl;
                    resolvedUrl = null;
                }
                bool fallback = supplementary && downloadUrl != GameUpdatePlan.CanonicalUrl(artifact);
                Debug.Log(CacheNames.pv("5718886285642842771424201871022822061271722861381511") +
                    (fallback ? CacheNames.pv("16911415227715522463187") : (supplementary ? CacheNames.pv("211234169188170224227232224251207232244211238") : CacheNames.pv("49"))) + CacheNames.pv("212229209155206156307219243") + (attempt + 1));
                request = UnityWebRequest.Get(downloadUrl);
                request.downloadHandler = new DownloadHandlerFile(payload) { removeFileOnAbort = true };
                // The timeout is 600 seconds for the whole request. Redirects are not followed,
                // and a 3xx answer is reported through the responseCode >= 300 branch below.
                request.timeout = 600; request.redirectLimit = 0;
                UnityWebRequestAsyncOperation operation = request.SendWebRequest();
                ulong lastBytes = 0; float lastChange = Time.realtimeSinceStartup;
                while (!operation.isDone)
                {
                    // Progress is received bytes over expected bytes, clamped to 0..1.
                    Progress = Mathf.Clamp01((float)request.downloadedBytes / artifact.bytes);
                    if (request.downloadedBytes != lastBytes) { lastBytes = request.downloadedBytes; lastChange = Time.realtimeSinceStartup; }
                    // The watchdog aborts as soon as more bytes arrive than the artifact should
                    // have, or when the byte count stalls for over 45 seconds.
                    if (request.downloadedBytes > (ulong)artifact.bytes)
                    {
                        failureCode = CacheNames.pv("8213312517296121961002151851451272089568536145196192"); request.Abort();
                    }
                    else if (Time.realtimeSinceStartup - lastChange > 45) { failureCode = CacheNames.pv("411411211821130130532442233251"); request.Abort(); }
                    if (cancelled) { yield break; }
                    yield return null;
                }
                if (cancelled) { yield break; }
                receipt.receivedBytes = (long)request.downloadedBytes;
                receipt.httpStatus = request.responseCode > 0 ? (int)request.responseCode : -1;
                // A short file still counts as exact here; the hash check afterwards is what
                // rejects it.
                bool exact = request.result == UnityWebRequest.Result.Success && request.responseCode == 200
                    && request.downloadedBytes <= (ulong)artifact.bytes;
                string downloadFailure = failureCode ?? (request.downloadedBytes > (ulong)artifact.bytes ? CacheNames.pv("8213312517296121961002151851451272089568536145196192")
                    : request.responseCode >= 300 ? CacheNames.pv("791121331541441081682202082191652331611621311871792261811801971492042018424430775205163141196140115145129200137") : CacheNames.pv("311241072642043487581251231201932011982011551914333368132"));
                request.Dispose(); request = null;
                if (exact)
                {
                    Stage = GameUpdateStage.Verifying; Phase(CacheNames.pv("921142062012631072151208321636212218112217199"));
                    // Hashing runs on the thread pool so the frame loop keeps going; a faulted
                    // task counts as a mismatch.
                    Task<bool> verification = Task.Run(() => GameUpdatePlan.Verify(payload, artifact));
                    while (!verification.IsCompleted) { yield return null; }
                    if (cancelled) { yield break; }
                    // On success the method ends with Stage set to Verifying, and Install moves on
                    // to Preparing.
                    if (!verification.IsFaulted && verification.Result) { yield break; }
                    downloadFailure = CacheNames.pv("8214424315518616111112616417621115098"); verification = null;
                }
                if (!fallback)
                {
                    // The message depends on whether the download itself completed, and the code
                    // is the more specific failure code when one was set.
                    Fail(exact ? CacheNames.pv("591181219119218018323215316316249115204255337280129200230256266285246360351511631581242212621915826480125185113191195119180159238179154176236") : CacheNames.pv("5718925319220215713810114823624400205187234160242230185136148102171144192"), downloadFailure);
                    yield break;
                }
            }
        }

        /// <summary>
        /// Records the failure in the receipt first, then exposes the message, replacing any
        /// message over 400 characters with fixed text.
        /// </summary>
        void Fail(string message, string code)
        {
            Record(CacheNames.pv("8214213541512"), code);
            Error = message.Length <= 400 ? message : CacheNames.pv("5914713411424422762274158160194110180187166639413211316123617922410");
            Stage = GameUpdateStage.Failed;
        }
        void RemoveJob()
        {
            // Deletes only folders that GameUpdatePlan.IsJob places under the cache root; delete
            // errors are swallowed and the field is cleared either way.
            if (job != null && GameUpdatePlan.IsJob(CacheRoot, job))
            {
                try { Directory.Delete(job, true); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            job = null;
        }
        /// <summary>
        /// Best-effort write: IO and access errors are ignored because the markers it writes are
        /// not needed for the attempt to go on.
        /// </summary>
        static void TryWrite(string path, string text)
        { try { File.WriteAllText(path, text); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        /// <summary>
        /// Leaving before the handoff counts as a cancel, so the receipt ends with a cancel outcome
        /// instead of staying open.
        /// </summary>
        void OnApplicationQuit() { if (!handedOff) { Cancel(); } }
        void OnDestroy() { if (!handedOff) { Cancel(); } }

        /// <summary>
        /// Sweeps job folders whose owning game has gone. Folders are skipped when the recorded
        /// process is still alive, or, with no readable process id, when written in the last day. A
        /// folder holding a certain marker file is also skipped. A stored receipt copy of at most
        /// 4096 bytes is closed as failed and saved, and the folder is deleted only after that save
        /// succeeds.
        /// </summary>
        public static void CleanupAbandoned()
        {
            if (!Directory.Exists(CacheRoot)) { return; }
            UpdateReceipts.Import(CacheRoot);
            // The search pattern and IsJob both have to match before a folder is touched.
            foreach (string candidate in Directory.GetDirectories(CacheRoot, CacheNames.pv("921142111612130")))
            {
                if (!GameUpdatePlan.IsJob(CacheRoot, candidate)) { continue; }
                try
                {
                    // Two file names can hold the process id, and the first is used when present.
                    string parentFile = File.Exists(Path.Combine(candidate, CacheNames.pv("110124108101114130"))) ? CacheNames.pv("110124108101114130") : CacheNames.pv("131124123125125142110");
                    if (File.Exists(Path.Combine(candidate, parentFile)) &&
                        int.TryParse(File.ReadAllText(Path.Combine(candidate, parentFile)), out int parentId))
                    {
                        try
                        {
                            // A live process with that id keeps the folder; GetProcessById throws
                            // ArgumentException when no such process exists.
                            using (Process parent = Process.GetProcessById(parentId))
                            { if (!parent.HasExited) { continue; } }
                        }
                        catch (ArgumentException) { /* exited */ }
                    }
                    else if (Directory.GetLastWriteTimeUtc(candidate) > DateTime.UtcNow.AddDays(-1)) { continue; }
                    if (File.Exists(Path.Combine(candidate, CacheNames.pv("26821812020420617510821120"))))
                    { continue; }
                    string receiptFile = Path.Combine(candidate, CacheNames.pv("921142062012631072151208321636212218199"));
                    if (File.Exists(receiptFile))
                    {
                        if (new FileInfo(receiptFile).Length > 4096) { continue; }
                        UpdateReceipts.Receipt abandoned = JsonUtility.FromJson<UpdateReceipts.Receipt>(File.ReadAllText(receiptFile));
                        if (abandoned == null) { continue; }
                        abandoned.outcome = CacheNames.pv("8214213541512"); abandoned.code = CacheNames.pv("82142135414"); abandoned.finishedUtc = UpdateReceipts.Now;
                        if (!UpdateReceipts.Save(CacheRoot, abandoned, 0, false)) { continue; }
                    }
                    Directory.Delete(candidate, true);
                }
                catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { }
            }
        }

        /// <summary>
        /// True when the running version equals the job version or a nonempty compiled version; for
        /// example, job "1.4", compiled "1.4b" and running "1.4b" gives true, and an empty running
        /// version always gives false.
        /// </summary>
        public static bool BootedThisBuild(string jobVersion, string compiledVersion, string running)
        {
            return !string.IsNullOrEmpty(running)
                && (jobVersion == running
                    || (!string.IsNullOrEmpty(compiledVersion)
                        && compiledVersion == running));
        }

        /// <summary>Record that a valid update parent booted this binary.</summary>
        public static void ConfirmBoot()
        {
            // Runs the same receipt import and sweep as other launches before looking for a job
            // folder passed in by the helper.
            if (!Supported) { return; }
            UpdateReceipts.Import(CacheRoot);
            CleanupAbandoned();
            string[] arguments = Environment.GetCommandLineArgs();
            // Only the first matching flag followed by a value is handled, and the method returns
            // after it whether or not the boot was confirmed.
            for (int index = 0; index + 1 < arguments.Length; index++)
            {
                if (arguments[index] != CacheNames.pv("5718225417216311232832201372142717218214515320517920117720425235254146803823338718821619121210524220326811027512616704442144740854240204158401983378255341167"))
                { continue; }
                string job = arguments[index + 1];
                // A path outside this game's caches stops the check with nothing written.
                if (!IsOwnJob(job)) { return; }
                try
                {
                    Job registration = JsonUtility.FromJson<Job>(File.ReadAllText(Path.Combine(job, CacheNames.pv("26803823338718821619121210524220326811027512616704"))));
                    string prepared = Path.Combine(job, CacheNames.pv("12712614214920611723611711415120121716915482582062011131026912413921313914314314114813514201153218214212015213613514015125"));
                    string compiled = null;
                    // The prepared build file only exists for prepared updates; it provides the
                    // compiled version used in the comparison.
                    if (File.Exists(prepared)) { compiled = JsonUtility.FromJson<PreparedPcBuild>(File.ReadAllText(prepared)) ?.compiled; }
                    bool intendedBoot = BootedThisBuild(registration.version, compiled, Application.version);
                    // The confirmation file, holding the running version, is written only when the
                    // owner value, the booted build and the full app path all match.
                    if (registration.owner == CacheNames.pv("812129272906829119717592132245710817121762042")
                        && intendedBoot
                        && Path.GetFullPath(registration.app) == Path.GetFullPath(AppPath))
                    { TryWrite(Path.Combine(job, CacheNames.pv("131771301158182236182142141127182145172105164252191")), Application.version); }
                }
                catch (Exception error)
                when (error is IOException || error is ArgumentException) { }
                return;
            }
        }

        /// <summary>
        /// Starts from the canonical URL and asks the resolution endpoint for another one, with an
        /// 8 second timeout, no redirects and a 16 KiB cap. The reply is used only when it is a 200
        /// that parses as JSON and passes ValidResolution.
        /// </summary>
        IEnumerator ResolvePublic(PublishedGameRelease release, ReleaseFile artifact)
        {
            resolvedUrl = GameUpdatePlan.CanonicalUrl(artifact);
            // Uses the shared request field so Cancel can abort this lookup as well.
            request = UnityWebRequest.Get(GameUpdatePlan.ResolutionUrl(release, Windows));
            request.timeout = 8; request.redirectLimit = 0;
            UnityWebRequestAsyncOperation operation = request.SendWebRequest();
            while (!operation.isDone)
            {
                if (cancelled) { yield break; }
                // Aborting on an oversized reply leaves the loop, and the byte check below then
                // rejects the reply.
                if (request.downloadedBytes > ResolutionLimit) { request.Abort(); break; }
                yield return null;
            }
            if (cancelled) { yield break; }
            if (request.result == UnityWebRequest.Result.Success
                && request.responseCode == 200 && request.downloadedBytes <= ResolutionLimit)
            {
                GameUpdatePlan.Resolution value = null;
                // Bad JSON leaves value null, which ValidResolution is left to reject.
                try { value = JsonUtility.FromJson<GameUpdatePlan.Resolution>(request.downloadHandler.text); }
                catch (ArgumentException) { }
                if (GameUpdatePlan.ValidResolution(value, release, artifact))
                {
                    resolvedUrl = value.url;
                }
            }
            request.Dispose(); request = null;
        }
    }
}
