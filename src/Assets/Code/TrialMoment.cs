/*
 * Keeps per-account trial best scores as a JSON version history in PlayerPrefs, and handles the
 * compressed replay files behind those scores. Incoming histories are merged into the local one
 * entry by entry, keeping the better score per trial, so saving never lowers a stored best. A
 * finished run goes through TrialReplaySubmission. Record compresses it and may save it locally as
 * a best, and Grant takes the server's finish reply. Once both have arrived, the replay is
 * uploaded once and then committed. FetchTop goes the other way: it asks the server for a course's
 * top replay, downloads it, and checks its size, hash, contents, course and score before returning
 * it. Account revision numbers are compared so that an upload started under one account is neither
 * sent nor committed after the account changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Torrinex
{
    public static partial class TrialRecordSet
    {
        /// <summary>
        /// Base key of the version history; VersionStorageKey appends the account so each player id
        /// keeps its own history.
        /// </summary>
        public const string VersionsKey = "Torrinex.Trials.VersionBests.v1";
        /// <summary>
        /// Newest record set index. ParseVersions rejects any entry whose recordSet is above it,
        /// and Label names it "Record Set Five".
        /// </summary>
        public const int Current = 4;
        // The trial records kept in prefs beside the version bests: a course's key is a prefix, its part
        // (the three layout trials, then the practice sites) and its number, cleared under the suffix;
        // the first game's level bests, progress, totals and medals sit under their own keys.
        public const string LayoutPart = "Trial-", SitePart = "Practice-", CompletedSuffix = Loc.Language.StorageCleared;
        public const string LevelPrefix = "Level-", MedalPrefix = "Torrinex.Trials.Medal.";
        public const string ProgressKey = "Torrinex.Trials.Progress", TotalTimeKey = "Torrinex.Trials.TotalTime",
            TotalDistanceKey = "Torrinex.Trials.TotalDistance";

        /// <summary>
        /// A null or empty account falls back to Guest, so an empty id gives VersionsKey +
        /// ".guest".
        /// </summary>
        public static string VersionStorageKey(string account)
        {
            return VersionsKey + "." + (string.IsNullOrEmpty(account) ? PlayerCloudSettings.Guest : account);
        }

        /// <summary>
        /// Read on each use, so switching the PlayFab player id switches which history is read and
        /// written.
        /// </summary>
        static string LocalVersionsKey => VersionStorageKey(PlayFabAccount.Instance.PlayerId);

        /// <summary>
        /// Validation is all or nothing: one bad entry discards the whole history and yields an
        /// empty one. Malformed JSON, which JsonUtility reports with ArgumentException, also gives
        /// an empty history.
        /// </summary>
        public static TrialVersionHistory ParseVersions(string json)
        {
            if (string.IsNullOrEmpty(json)) return new TrialVersionHistory();
            try
            {
                TrialVersionHistory h = JsonUtility.FromJson<TrialVersionHistory>(json);
                // Each entry needs a non-negative version and a recordSet from 0 to Current. Its
                // scheme must be one of the seven Courtyard schemes. Version 0 must carry the
                // Guest hash, and any other version needs 64 characters all in
                // CloudSettings.Hexadecimal. It also needs exactly 24 scores, each finite and not
                // negative.
                if (h?.versions == null || h.versions.Any(v => v == null || v.version < 0 ||
                    v.recordSet < 0 || v.recordSet > Current ||
                    !new[] { Courtyard.Scheme, Courtyard.LanternScheme, Courtyard.WardScheme, Courtyard.ReliquaryScheme,
                        Courtyard.DuelScheme, Courtyard.BellfindersScheme, Courtyard.RetrieverScheme }.Contains(v.scheme) ||
                    v.hash == null || (v.version == 0 ? v.hash != PlayerCloudSettings.Guest :
                    v.hash.Length != 64 || v.hash.Any(c => !CloudSettings.Hexadecimal.Contains(c))) ||
                    v.scores == null || v.scores.Length != 24 ||
                    v.scores.Any(s => !float.IsFinite(s) || s < 0f)))
                    return new TrialVersionHistory();
                return h;
            }
            catch (ArgumentException) { return new TrialVersionHistory(); }
        }

        /// <summary>
        /// Starts from the parsed local history. An incoming entry with no Same match is appended.
        /// A matched one is combined trial by trial through Better. Two Same entries in the
        /// incoming list collapse into one, because the first is added before the second is looked
        /// up.
        /// </summary>
        public static string MergeVersions(string local, string incoming)
        {
            TrialVersionHistory merged = ParseVersions(local);
            foreach (TrialVersion next in ParseVersions(incoming).versions)
            {
                TrialVersion mine = merged.versions.FirstOrDefault(v => v.Same(next));
                if (mine == null) merged.versions.Add(next);
                else for (int trial = 0; trial < 24; trial++)
                    mine.scores[trial] = Better(trial, mine.scores[trial], next.scores[trial]);
            }
            // Sorting makes the output independent of input order, so SaveVersions can compare
            // strings to detect no change. The order is scheme ordinally, then newest record set,
            // then newest version, then hash.
            merged.versions = merged.versions.OrderBy(v => v.scheme, StringComparer.Ordinal)
                .ThenByDescending(v => v.recordSet).ThenByDescending(v => v.version)
                .ThenBy(v => v.hash, StringComparer.Ordinal).ToList();
            return JsonUtility.ToJson(merged);
        }

        /// <summary>
        /// Batch mode never reads prefs and sees an empty history. Every access parses the stored
        /// string again.
        /// </summary>
        public static TrialVersionHistory Versions => Application.isBatchMode
            ? new TrialVersionHistory() : ParseVersions(PlayerPrefs.GetString(LocalVersionsKey, string.Empty));

        /// <summary>
        /// Gives 0 when no stored entry matches the version.
        /// </summary>
        public static float Read(TrialVersion version, int trial) =>
            Versions.versions.FirstOrDefault(v => v.Same(version))?.scores[trial] ?? 0f;

        /// <summary>
        /// The merge keeps the better score per trial, so a worse value never replaces a stored
        /// one. An unchanged result skips the prefs write, the disk save and the cloud
        /// notification.
        /// </summary>
        public static void SaveVersions(TrialVersionHistory history)
        {
            if (Application.isBatchMode) return;
            string current = PlayerPrefs.GetString(LocalVersionsKey, string.Empty),
                merged = MergeVersions(current, JsonUtility.ToJson(history));
            if (merged == current) return;
            PlayerPrefs.SetString(LocalVersionsKey, merged);
            PlayerPrefs.Save();
            CloudSettings.NotifyChanged();
        }

        /// <summary>
        /// Writes into the caller's own scores array before merging. A worse score still changes
        /// that array but leaves the stored best untouched.
        /// </summary>
        public static void Save(TrialVersion version, int trial, float score)
        {
            version.scores[trial] = score;
            SaveVersions(new TrialVersionHistory { versions = new List<TrialVersion> { version } });
        }

        /// <summary>
        /// A non-finite or non-positive value counts as no score, and the other value wins; if both
        /// are missing the result is 0. Trials come in groups of three. Groups 0, 3, 5 and 7
        /// (trials 0-2, 9-11, 15-17, 21-23) keep the higher value, and the rest keep the lower. For
        /// example, Better(4, 12.5, 11) gives 11, Better(10, 12.5, 11) gives 12.5, and Better(4, 0,
        /// 11) gives 11.
        /// </summary>
        public static float Better(int trial, float first, float second)
        {
            if (!float.IsFinite(first) || first <= 0f)
                return float.IsFinite(second) && second > 0f ? second : 0f;
            if (!float.IsFinite(second) || second <= 0f) return first;
            switch (trial / 3)
            {
                case 0: case 3: case 5: case 7: return Mathf.Max(first, second);
                default: return Mathf.Min(first, second);
            }
        }

        /// <summary>
        /// Matches the four sets, 0 to 3, that come before Current.
        /// </summary>
        public static int PreviousCount => 4;

        /// <summary>
        /// Sets 0 to Current have names; any other value falls back to its number, so 7 gives
        /// "Record Set 7".
        /// </summary>
        public static string Label(int set)
        {
            switch (set)
            {
                case 0: return "Record Set One";
                case 1: return "Record Set Two";
                case 2: return "Record Set Three";
                case 3: return "Record Set Four";
                case Current: return "Record Set Five";
                default: return "Record Set " + set;
            }
        }

        /// <summary>
        /// Set 0 keeps the legacy key, so "Level-3" gives "Level-3.v1", while set 4 gives
        /// "Level-3.Set4.v1".
        /// </summary>
        public static string BestKey(string legacyKey, int set = Current) =>
            legacyKey + (set == 0 ? string.Empty : ".Set" + set) + ".v1";

        /// <summary>
        /// A non-finite or non-positive stored float reads as 0, matching Better's idea of no
        /// score.
        /// </summary>
        public static float Read(string legacyKey, int set = Current)
        {
            float score = PlayerPrefs.GetFloat(BestKey(legacyKey, set), 0f);
            return float.IsFinite(score) && score > 0f ? score : 0f;
        }
    }

    /// <summary>Compact course record.</summary>
    [Serializable]
    public sealed class TrialRun
    {
        /// <summary>
        /// Decode only accepts version 1, and trial must lie from 0 to 23.
        /// </summary>
        public int version = 1, trial, configurationVersion, palette, recordSet;
        public string scheme = string.Empty, configurationHash = string.Empty, createdUtc = string.Empty,
            playerName = string.Empty, skin = string.Empty, gameVersion = string.Empty;
        public float score;
        public string[] look = Array.Empty<string>();
        public List<TrialRunFrame> frames = new List<TrialRunFrame>();
        /// <summary>
        /// Time between the first and last frame; fewer than two frames gives 0.
        /// </summary>
        public float Duration => frames.Count > 1 ? frames[frames.Count - 1].time - frames[0].time : 0f;
    }

    /// <summary>One sample of a course run: when, where the wizard was and where the ember was.</summary>
    [Serializable]
    public sealed class TrialRunFrame
    {
        public float time;
        public Vector3 wizard, ember;
    }

    /// <summary>
    /// Body posted to trials/replay/commit after the PUT, carrying the uploaded byte count and its
    /// lowercase SHA-256.
    /// </summary>
    [Serializable] sealed class TrialReplayCommit
    {
        public string attempt, sha256;
        public int bytes;
    }

    /// <summary>
    /// Request body for trials/replay/top; recordSet defaults to the current set.
    /// </summary>
    [Serializable] sealed class TrialReplayCourse
    {
        public string scheme, configurationHash;
        public int trial, configurationVersion, recordSet = TrialRecordSet.Current;
    }

    /// <summary>
    /// FetchTop compares status with RankedMatch.Join, and checks bytes, sha256 and score against
    /// the downloaded replay.
    /// </summary>
    [Serializable] public sealed class TrialReplayReply
    {
        public string status, url, sha256, name;
        public int bytes;
        public float score;
        public bool you;
    }

    [Serializable] sealed class TrialUploadGrant
    {
        public string url, expires;
        public int maxBytes;
    }

    /// <summary>
    /// Grant acts only when top is true and upload.url is non-empty.
    /// </summary>
    [Serializable] sealed class TrialFinishReply
    {
        public bool saved, top;
        public int rank;
        public TrialUploadGrant upload;
    }

    /// <summary>
    /// Joins two events that can come in either order: the local recording through Record and the
    /// server's upload grant through Grant. Flush runs after each, but uploads only once both the
    /// bytes and a URL are held. The sent flag limits it to one upload per submission.
    /// </summary>
    public sealed class TrialReplaySubmission
    {
        readonly Action<string, string, byte[]> upload;
        string attempt, url;
        byte[] bytes;
        bool sent;

        /// <summary>
        /// The default upload captures the account revision at construction and silently drops the
        /// upload if the revision has changed by the time both parts arrive.
        /// </summary>
        public TrialReplaySubmission(Action<string, string, byte[]> upload = null)
        {
            if (upload != null) this.upload = upload;
            else
            {
                int revision = PlayFabAccount.Instance.Revision;
                this.upload = (id, uri, data) =>
                {
                    if (PlayFabAccount.Instance.Revision == revision) TrialReplays.Upload(id, uri, data);
                };
            }
        }
        public void Record(TrialRun run, bool personalBest)
        {
            bytes = TrialReplays.Recorded(run, personalBest);
            Flush();
        }
        /// <summary>
        /// Without a top result and an upload URL, nothing is stored, so this submission uploads
        /// nothing unless Grant is called again.
        /// </summary>
        public void Grant(string id, string reply)
        {
            TrialFinishReply value = JsonUtility.FromJson<TrialFinishReply>(reply);
            if (value?.top != true || string.IsNullOrEmpty(value.upload?.url)) return;
            attempt = id;
            url = value.upload.url;
            Flush();
        }
        void Flush()
        {
            if (sent || bytes == null || string.IsNullOrEmpty(url)) return;
            sent = true;
            upload(attempt, url, bytes);
        }
    }

    /// <summary>Compressed replays. Uploads are fire-and-forget.</summary>
    public static partial class TrialReplays
    {
        /// <summary>
        /// 16 MiB (16,777,216 bytes), the limit used when decoding, uploading and accepting an
        /// advertised replay.
        /// </summary>
        public const int MaxBytes = 16 * 1048576;
        /// <summary>
        /// When set, replaces the Replays folder under Application.persistentDataPath.
        /// </summary>
        public static string RootOverride;
        /// <summary>
        /// Lets batch mode write and read local replay files, which Ephemeral otherwise blocks.
        /// </summary>
        public static bool SaveInBatchForChecks;

        static string Root
        {
            get {
                return RootOverride ?? Path.Combine(Application.persistentDataPath, "Replays");
            }
        }
        /// <summary>
        /// Set 0 passes an empty segment, which Path.Combine drops, giving Root/scheme/trial, while
        /// set 4 gives Root/scheme/trial/Set4.
        /// </summary>
        public static string Folder(string scheme, int trial, int recordSet = TrialRecordSet.Current) =>
            Path.Combine(Root, scheme, trial.ToString(),
                recordSet == 0 ? string.Empty : "Set" + recordSet);
        public static string LocalPath(string scheme, int trial, bool best, int recordSet = TrialRecordSet.Current) =>
            Path.Combine(Folder(scheme, trial, recordSet), best ? "best.wizreplay" : "latest.wizreplay");
        /// <summary>
        /// Adds a folder per course version, for example version 3 with hash H giving
        /// .../Set4/v3.H/best.wizreplay, or just "v3" when the hash is empty.
        /// </summary>
        public static string LocalPath(string scheme, int trial, bool best, TrialVersion version) =>
            Path.Combine(Folder(scheme, trial, version.recordSet),
                "v" + version.version + (version.hash.Length > 0 ? "." + version.hash : string.Empty),
                best ? "best.wizreplay" : "latest.wizreplay");
        static bool Ephemeral => Application.isBatchMode && !SaveInBatchForChecks;

        /// <summary>
        /// leaveOpen is true so the memory stream survives the gzip dispose. The gzip stream must
        /// be disposed before ToArray so its final block and trailer are written.
        /// </summary>
        public static byte[] Encode(TrialRun run)
        {
            byte[] json = Encoding.UTF8.GetBytes(JsonUtility.ToJson(run));
            using (MemoryStream output = new MemoryStream())
            {
                using (GZipStream gzip = new GZipStream(output, CompressionLevel.Optimal, true))
                    gzip.Write(json, 0, json.Length);
                return output.ToArray();
            }
        }

        /// <summary>
        /// The size check applies to the compressed length only. Beyond that it requires version 1,
        /// 2 to 20000 frames, a trial from 0 to 23, and a finite time and x coordinates in every
        /// frame. Any failure throws InvalidDataException.
        /// </summary>
        public static TrialRun Decode(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 16 || bytes.Length > MaxBytes)
                throw new InvalidDataException("Wizard Run has an invalid size.");
            using (GZipStream gzip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(gzip, Encoding.UTF8))
            {
                TrialRun run = JsonUtility.FromJson<TrialRun>(reader.ReadToEnd());
                if (run == null || run.version != 1 || run.frames == null ||
                    run.frames.Count < 2 || run.frames.Count > 20000 ||
                    run.trial < 0 || run.trial >= 24 ||
                    run.frames.Any(f => !float.IsFinite(f.time) || !float.IsFinite(f.wizard.x) ||
                        !float.IsFinite(f.ember.x)))
                    throw new InvalidDataException("Wizard Run is damaged.");
                return run;
            }
        }

        /// <summary>
        /// Lowercase hex, 64 characters, the same form FetchTop compares against the reply's
        /// sha256.
        /// </summary>
        public static string Sha256(byte[] bytes)
        {
            using (SHA256 hash = SHA256.Create())
                return string.Concat(hash.ComputeHash(bytes).Select(b => b.ToString("x2")));
        }

        /// <summary>The challenge just finished, before its replay is compressed or uploaded.</summary>
        public static TrialRun LastRecorded { get; private set; }

        /// <summary>
        /// LastRecorded is set even when nothing is saved. Only a personal best outside ephemeral
        /// mode is written, to the versioned best path, together with its index. A save failure is
        /// only logged, and the encoded bytes are still returned for upload.
        /// </summary>
        public static byte[] Recorded(TrialRun run, bool personalBest)
        {
            LastRecorded = run;
            byte[] bytes = Encode(run);
            if (!Ephemeral && personalBest)
            {
                try
                {
                    TrialVersion version = new TrialVersion
                    {
                        scheme = run.scheme,
                        version = run.configurationVersion,
                        hash = run.configurationHash,
                        recordSet = run.recordSet
                    };
                    string path = LocalPath(run.scheme, run.trial, true, version);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    AtomicWriteFile(path, bytes);
                    TrialRunIndex.TryWrite(path, TrialRunIndex.Of(run));
                }
                catch (Exception error) { Debug.LogWarning("Could not save local replay: " + error.Message); }
            }
            Debug.Log("Trial " + run.trial + " replay recorded: " + run.frames.Count +
                " frames, " + bytes.Length + " bytes" + (personalBest ? ", saved locally." : string.Empty));
            return bytes;
        }

        /// <summary>
        /// Writes to a ".next" sibling and then moves it over the target, so the target path never
        /// holds a partly written replay. TrialRunIndex.Fault is called before each step with a
        /// step name and the path.
        /// </summary>
        static void AtomicWriteFile(string path, byte[] bytes)
        {
            string next = path + ".next";
            TrialRunIndex.Fault("WriteReplay", path);
            File.WriteAllBytes(next, bytes);
            TrialRunIndex.Fault("PublishReplay", path);
            if (File.Exists(path)) File.Replace(next, path, null);
            else File.Move(next, path);
        }

        public static string RootFolder => Root;
        // Every run file under the root, and the folder prefix of a run a retry has superseded.
        public const string RunPattern = "*.wizreplay";
        public const string SupersededPrefix = "superseded";

        /// <summary>
        /// Reads the unversioned path. Damaged data throws InvalidDataException to the caller.
        /// </summary>
        public static TrialRun LoadLocal(string scheme, int trial, bool best)
        {
            string path = LocalPath(scheme, trial, best);
            return File.Exists(path) ? Decode(File.ReadAllBytes(path)) : null;
        }

        /// <summary>
        /// Checks only that the file exists, not that it decodes.
        /// </summary>
        public static bool HasLocal(string scheme, int trial, bool best) =>
            !Ephemeral && File.Exists(LocalPath(scheme, trial, best));

        /// <summary>
        /// Falls back from the versioned path to the unversioned one of the same record set. A
        /// replay from another course returns null, but a decode failure still throws.
        /// </summary>
        public static TrialRun LoadLocal(string scheme, int trial, bool best, TrialVersion version)
        {
            string path = LocalPath(scheme, trial, best, version);
            if (!File.Exists(path)) path = LocalPath(scheme, trial, best, version.recordSet);
            if (!File.Exists(path)) return null;
            TrialRun run = Decode(File.ReadAllBytes(path));
            try { ValidateCourse(run, trial, scheme, version.version, version.hash, version.recordSet); }
            catch (IOException) { return null; }
            return run;
        }

        /// <summary>
        /// Loads and validates the whole replay, and treats any exception as absent.
        /// </summary>
        public static bool HasLocal(string scheme, int trial, bool best, TrialVersion version)
        {
            if (Ephemeral) return false;
            try { return LoadLocal(scheme, trial, best, version) != null; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// async void, so callers cannot await it; every failure ends as a logged warning. It PUTs
        /// the raw bytes as a block blob with a 60 second timeout, then commits the attempt id,
        /// size and hash.
        /// </summary>
        internal static async void Upload(string attempt, string url, byte[] bytes)
        {
            int revision = PlayFabAccount.Instance.Revision;
            try
            {
                if (bytes.Length > MaxBytes) throw new IOException("Wizard Run is too large.");
                using (UnityWebRequest request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPUT))
                {
                    request.uploadHandler = new UploadHandlerRaw(bytes);
                    request.downloadHandler = new DownloadHandlerBuffer();
                    request.SetRequestHeader("Content-Type", "application/octet-stream");
                    request.SetRequestHeader("x-ms-blob-type", "BlockBlob");
                    request.timeout = 60;
                    await Send(request);
                    if (request.result != UnityWebRequest.Result.Success)
                        throw new IOException("Wizard Run upload HTTP " + request.responseCode);
                }
                // Do not let one account commit another account's replay.
                if (PlayFabAccount.Instance.Revision != revision) return;
                string reply = await RankedMatch.RequestJson("trials/replay/commit", JsonUtility.ToJson(
                    new TrialReplayCommit { attempt = attempt, bytes = bytes.Length, sha256 = Sha256(bytes) }));
                Debug.Log("Wizard Run upload committed: " + reply);
            }
            catch (Exception error) { Debug.LogWarning("Wizard Run was not uploaded: " + error.Message); }
        }

        /// <summary>
        /// Completes with true whether or not the request succeeded, so callers must check
        /// request.result.
        /// </summary>
        static Task Send(UnityWebRequest request)
        {
            TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
            request.SendWebRequest().completed += a => done.TrySetResult(true);
            return done.Task;
        }

        /// <summary>
        /// The version defaults to the world's current one. A reply whose status is not Join comes
        /// back with a null run. Otherwise the advertised size must lie from 16 to MaxBytes, and
        /// the URL must be absolute and HTTPS, except in the editor. The downloaded bytes must
        /// match the advertised length and hash, decode, belong to the requested course, and carry
        /// approximately the ranked score. Otherwise an IOException or InvalidDataException is
        /// thrown.
        /// </summary>
        public static async Task<(TrialReplayReply reply, TrialRun run)> FetchTop(Courtyard world, int trial, TrialVersion version = null)
        {
            version = version ?? TrialVersion.Of(world);
            TrialReplayCourse course = new TrialReplayCourse
            {
                trial = trial,
                scheme = version.scheme,
                configurationVersion = version.version,
                configurationHash = version.hash,
                recordSet = version.recordSet
            };
            string json = await RankedMatch.RequestJson("trials/replay/top", JsonUtility.ToJson(course));
            TrialReplayReply reply = JsonUtility.FromJson<TrialReplayReply>(json);
            if (reply == null || reply.status != RankedMatch.Join) return (reply, null);
            if (reply.bytes < 16 || reply.bytes > MaxBytes || !Uri.TryCreate(reply.url, UriKind.Absolute, out Uri uri) ||
                (uri.Scheme != Uri.UriSchemeHttps && !Application.isEditor))
                throw new IOException("The advertised Wizard Run is unsafe.");
            using (UnityWebRequest request = UnityWebRequest.Get(reply.url))
            {
                request.timeout = 60;
                await Send(request);
                if (request.result != UnityWebRequest.Result.Success)
                    throw new IOException("Wizard Run HTTP " + request.responseCode);
                byte[] bytes = request.downloadHandler.data;
                if (bytes.Length != reply.bytes || Sha256(bytes) != reply.sha256)
                    throw new IOException("Wizard Run failed verification.");
                TrialRun run = Decode(bytes);
                ValidateCourse(run, trial, course.scheme, course.configurationVersion, course.configurationHash, course.recordSet);
                if (!Mathf.Approximately(run.score, reply.score))
                    throw new IOException("Wizard Run score differs from its ranking entry.");
                return (reply, run);
            }
        }

        /// <summary>
        /// All five fields must match exactly, the hash by plain string equality; otherwise it
        /// throws IOException, which the versioned LoadLocal turns into null.
        /// </summary>
        public static void ValidateCourse(TrialRun run, int trial, string scheme, int version, string hash, int recordSet)
        {
            if (run.trial != trial || run.scheme != scheme || run.configurationVersion != version ||
                run.configurationHash != hash || run.recordSet != recordSet)
                throw new IOException("Wizard Run belongs to another course.");
        }
    }

    [Serializable] public sealed class TrialRunSummary
    {
        public int index = 1, trial, configurationVersion, recordSet;
        public string scheme = string.Empty, configurationHash = string.Empty, createdUtc = string.Empty, playerName = string.Empty;
        public float score, duration;
        public long runBytes, runWrittenTicks;
        /// <summary>
        /// A null hash becomes empty, so LocalPath's hash length check does not fail on it.
        /// </summary>
        public TrialVersion Version => new TrialVersion { scheme = scheme, version = configurationVersion,
            hash = configurationHash ?? string.Empty, recordSet = recordSet };
        /// <summary>Earned on courses older than the current record set.</summary>
        public bool SetIsLegacy => recordSet != TrialRecordSet.Current;
    }

    public sealed class TrialRunEntry
    {
        public string path;
        public TrialRunSummary summary;
        /// <summary>Drops the summary held and reads the run's index as it now stands.</summary>
        public void Invalidate() => summary = TrialRunIndex.Read(path);
    }

    // The account a signed-out player's cloud settings and trial records are kept under.
    public static class PlayerCloudSettings
    {
        /// <summary>
        /// Also the hash that ParseVersions requires on version 0 entries.
        /// </summary>
        public const string Guest = "guest";
    }
}
