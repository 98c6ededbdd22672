/*
 * Keeps content packages on disk, each stored under a directory named by its package hash. Ensure
 * validates a package's signed metadata and queues a download job. Pump runs up to a set number of
 * jobs in priority order. Each job fetches or reuses every file, checks its size and SHA-256, and
 * writes encoded copies into a per-session temporary directory. It seals that directory and moves
 * it into place. A JSON index of sizes and last-use times drives least-recently-used eviction
 * under the byte quota, which skips pinned packages, leased packages and the package being kept.
 * In-memory dictionaries track each package's state, failure text and running job between these
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Networking;

namespace Torrinex
{
    public sealed class ContentCache
    {
        /// <summary>
        /// Validate rejects a package listing more entries than this.
        /// </summary>
        public const int MaxFiles = 24;
        /// <summary>
        /// Largest accepted size for a single file: 16 × 1024 × 1024 bytes.
        /// </summary>
        public const int MaxFileBytes = 16777216;
        /// <summary>
        /// Largest accepted sum of file sizes in one package: 24 × 1024 × 1024 bytes.
        /// </summary>
        public const int MaxPackageBytes = 25165824;

        /// <summary>
        /// Reference-counted hold that stops Evict from deleting the listed packages until it is
        /// disposed.
        /// </summary>
        private sealed class ContentLease : IDisposable
        {
            private ContentCache owner;
            private readonly string[] hashes;

            public ContentLease(ContentCache owner, IEnumerable<string> hashes)
            {
                // Strings that are not package hashes are dropped. Repeats are collapsed, so a
                // hash listed twice in one lease is counted once.
                this.owner = owner; this.hashes = hashes.Where(IsHash).Distinct().ToArray();
                foreach (var h in this.hashes) owner.leases[h] = owner.leases.GetValueOrDefault(h) + 1;
            }

            public void Dispose()
            {
                // Clearing owner below makes a second Dispose a no-op, so counts are never
                // decremented twice.
                if (owner == null) return;
                foreach (var hash in hashes)
                {
                    // The entry is removed at zero, because Evict tests only whether the key
                    // exists, not its count.
                    int count = --owner.leases[hash];
                    if (count == 0) owner.leases.Remove(hash);
                }
                owner = null;
            }
        }

        /// <summary>
        /// Raised with the package hash after a download job succeeds, once the job's task has
        /// already been completed.
        /// </summary>
        public event Action<string> Ready;
        /// <summary>
        /// Incremented only by Invalidate, so callers can compare it to detect that some package
        /// was dropped.
        /// </summary>
        public int Revision { get; private set; }

        /// <summary>
        /// Drops a package's cached state, directory and index row. A later State call then finds
        /// no seal and reports Missing.
        /// </summary>
        public void Invalidate(string packageHash)
        {
            Revision++;
            states.Remove(packageHash);
            try { var directory = DirectoryFor(packageHash); if (Directory.Exists(directory)) Directory.Delete(directory, true); } catch (Exception) {}
            RemoveIndexRow(packageHash);
        }
        private readonly string root;
        /// <summary>
        /// Called with a file's URL and its signed byte count, and returns the downloaded bytes.
        /// </summary>
        private readonly Func<string, int, Task<byte[]>> fetch;
        /// <summary>
        /// Current time in milliseconds, stored as lastUsed in index rows to order eviction.
        /// </summary>
        private readonly Func<long> now;
        private readonly Func<int, Task> delay;
        private readonly Action<string, byte[]> write;
        private readonly Func<byte[], bool> decodes;
        private readonly long quota;
        private readonly int parallel;
        /// <summary>
        /// Delays between attempts, so a job makes retryMs.Length + 1 attempts in total.
        /// </summary>
        private readonly int[] retryMs;
        private readonly Dictionary<string, ContentState> states = new Dictionary<string, ContentState>();
        private readonly Dictionary<string, string> failures = new Dictionary<string, string>();
        /// <summary>
        /// Queued or running jobs by package hash, so repeated Ensure calls share one job.
        /// </summary>
        private readonly Dictionary<string, Job> jobs = new Dictionary<string, Job>();
        /// <summary>
        /// Jobs that have not started yet. Run removes entries from jobs when it finishes.
        /// </summary>
        private readonly List<Job> queue = new List<Job>();
        private readonly HashSet<string> pinned = new HashSet<string>();
        private readonly Dictionary<string, int> leases = new Dictionary<string, int>();
        private int running;
        private long sequence;

        /// <summary>
        /// The random session id keeps this instance's temporary directories apart from those of
        /// other instances.
        /// </summary>
        private readonly string session = Guid.NewGuid().ToString("N"); private long temporarySequence; private static ContentCache shared;

        public ContentCache(string root, Func<string, int, Task<byte[]>> fetch, long quotaBytes,
            Func<long> now = null, Func<int, Task> delay = null, Action<string, byte[]> write = null,
            int parallel = 4, int[] retryMs = null, Func<byte[], bool> decodes = null)
        {
            this.root = root; this.fetch = fetch; quota = quotaBytes;
            this.parallel = Mathf.Max(1, parallel);
            // With the defaults, a failing job tries four times, waiting 1 s, 4 s and then 15 s
            // between attempts.
            this.retryMs = retryMs ?? new[] { 1000, 4000, 15000 };
            this.now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            this.delay = delay ?? (ms => Task.Delay(ms));
            this.write = write ?? File.WriteAllBytes;
            this.decodes = decodes ?? DecodesImage;
            Directory.CreateDirectory(root);
            try
            {
                // Session directories not written for over an hour are left from earlier runs and
                // are deleted. Errors are ignored so startup continues.
                var temporaryRoot = Path.Combine(root, "verified-v2");
                if (Directory.Exists(temporaryRoot))
                foreach (var path in Directory.GetDirectories(temporaryRoot)) try
                {
                    if (Directory.GetLastWriteTimeUtc(path) < DateTime.UtcNow.AddHours(-1)) Directory.Delete(path, true);
                }
                catch (Exception) { }
            }
            catch (Exception) { }
            // Runs last, after the root exists, so the index matches the committed directories
            // before any request arrives.
            Reconcile();
        }

        /// <summary>
        /// Rebuilds the index from what is actually on disk, and writes it only when a row was
        /// added, corrected or removed.
        /// </summary>
        private void Reconcile()
        {
            var index = LoadIndex();
            var committed = new HashSet<string>();
            bool repair = false;
            foreach (var directory in Directory.GetDirectories(root))
            {
                string hash = Path.GetFileName(directory);
                if (!IsHash(hash)) continue;
                // A directory without a seal was never committed, for example a move or write
                // interrupted part-way, so it is deleted rather than indexed.
                if (!File.Exists(Path.Combine(directory, "verified.json")))
                {
                    try { Directory.Delete(directory, true); } catch (Exception) { }
                    continue;
                }
                committed.Add(hash);
                var directoryInfo = new DirectoryInfo(directory);
                // Size is counted from the stored payload files, which excludes the seal.
                var payloads = directoryInfo.GetFiles().Where(f => f.Name != "verified.json").ToArray();
                long bytes = payloads.Sum(f => f.Length);
                var row = index.rows.FirstOrDefault(r => r.packageHash == hash);
                // A package found on disk but missing from the index gets lastUsed 0, which puts
                // it first in line for eviction.
                if (row == null) { index.rows.Add(new IndexRow { packageHash = hash, bytes = bytes, lastUsed = 0 }); repair = true; }
                else if (row.bytes != bytes) { row.bytes = bytes; repair = true; }
            }
            // Rows whose package has no committed directory are dropped.
            if (index.rows.RemoveAll(r => !committed.Contains(r.packageHash)) > 0) repair = true;
            if (repair) Save(index);
        }

        private static bool DecodesImage(byte[] b)
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
            try
            {
                // Reports success only when the bytes load as an image no larger than 4096 pixels
                // on either side.
                return texture.LoadImage(b, true) && texture.width <= 4096 && texture.height <= 4096;
            }
            finally
            {
                // Destroy is only allowed in play mode, so edit-mode callers need DestroyImmediate
                // to release the texture.
                if (Application.isPlaying) UnityEngine.Object.Destroy(texture);
                else UnityEngine.Object.DestroyImmediate(texture);
            }
        }

        /// <summary>
        /// Created lazily on first use, with a quota of 256L &lt;&lt; 20 = 268,435,456 bytes (256
        /// MiB).
        /// </summary>
        public static ContentCache Shared => shared ?? (shared = new ContentCache(Path.Combine(Application.persistentDataPath, "verified-v2"), Download, 256L << 20));
        public string DirectoryFor(string packageHash) => Path.Combine(root, packageHash);
        public string Failure(string packageHash) => failures.TryGetValue(packageHash, out var error) ? error : null;

        /// <summary>
        /// Returns null when the package is acceptable, otherwise a message naming the first rule
        /// it breaks.
        /// </summary>
        public static string Validate(ContentPackage p)
        {
            if (p == null || !IsHash(p.packageHash) || p.files == null || p.files.Length < 1 || p.files.Length > MaxFiles) return "Invalid content package.";
            // The package's format decides which root document name is the required one.
            string placement = CollectionAsset.IsFormat(p.format) ? CollectionAsset.RootFile : SyrinorAsset.RootFile;
            long total = 0;
            // The set is case-insensitive, so names differing only in case count as duplicates.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in p.files)
            {
                // Only the root document, the hero credit file and textures/<64 lowercase hex>.png
                // are accepted as names.
                if (item == null || item.name == null || (item.name != placement && item.name != HeroCredit.File && !Regex.IsMatch(item.name, @"^textures/[0-9a-f]{64}\.png$"))) return "Invalid package file name.";
                if (!names.Add(item.name)) return "Duplicate package file name.";
                if (item.bytes < 1 || item.bytes > MaxFileBytes || !IsHash(item.sha256)) return "Invalid package file metadata.";
                // An absolute https URL with no user info is required.
                if (!Uri.TryCreate(item.url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo)) return "Package file must use HTTPS.";
                total += item.bytes;
            }
            // Twenty files of 2 MiB each pass every per-file limit, but their 40 MiB total is
            // rejected here.
            if (total > MaxPackageBytes) return "Content package is too large.";
            return names.Contains(placement) ? null : "Content package is missing " + placement + ".";
        }
        private static bool IsHash(string value) { return value != null && value.Length == 64 && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')); }
        public static string Hash(byte[] bytes) { using var sha = SHA256.Create(); return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2"))); }

        /// <summary>
        /// A recorded Ready state is not trusted. It is checked against the disk seal on every
        /// call, while Queued, Downloading or Failed are returned as recorded.
        /// </summary>
        public ContentState State(ContentPackage p)
        {
            if (Validate(p) != null) return ContentState.Failed;
            // A Failed entry keeps reporting Failed until Ensure queues a new job for the package.
            if (states.TryGetValue(p.packageHash, out var state) && state != ContentState.Ready) return state;
            if (Verified(p))
            {
                states[p.packageHash] = ContentState.Ready;
                return ContentState.Ready;
            }
            states.Remove(p.packageHash);
            return ContentState.Missing;
        }
        public byte[] ReadVerified(ContentPackage p, string name) { return ReadVerified(p, name, out _); }

        /// <summary>
        /// Decodes the stored copy of one named file. It throws unless the package is Ready and
        /// that file passes ProtectedContent's verification.
        /// </summary>
        internal byte[] ReadVerified(ContentPackage p, string name, out string fingerprint)
        {
            if (State(p) != ContentState.Ready) throw new InvalidDataException("Content package is not verified.");
            var row = p.files.SingleOrDefault(f => f.name == name);
            if (row == null || !ProtectedContent.TryReadVerified(DirectoryFor(p.packageHash), p.packageHash, row.name, row.bytes, row.sha256, out byte[] value, out fingerprint)) throw new InvalidDataException("Verified content file is unavailable: " + name);
            return value;
        }
        internal string ProtectedFingerprint(ContentPackage p, string name)
        {
            if (State(p) != ContentState.Ready) throw new InvalidDataException("Content package is not verified.");
            // Single throws if the name is not listed in the package.
            var file = p.files.Single(f => f.name == name);
            return ProtectedContent.Fingerprint(DirectoryFor(p.packageHash), name, file.bytes);
        }

        /// <summary>
        /// Compares the seal with the package metadata and with each stored file's length and
        /// last-write ticks.
        /// </summary>
        private bool Verified(ContentPackage b)
        {
            try
            {
                var directory = DirectoryFor(b.packageHash);
                string seal = Path.Combine(directory, "verified.json");
                if (!File.Exists(seal)) return false;
                var stored = JsonUtility.FromJson<Seal>(File.ReadAllText(seal));
                // The file count must match as well as each entry, so a seal with extra entries is
                // rejected.
                if (stored?.files == null || stored.version != 2 || stored.packageHash != b.packageHash || stored.files.Length != b.files.Length) return false;
                foreach (var item in b.files)
                {
                    var proof = stored.files.FirstOrDefault(x => x.name == item.name);
                    var file = new FileInfo(ProtectedContent.PathFor(directory, item.name));
                    // Any rewrite of a stored file changes its timestamp and fails this check,
                    // even if its length is unchanged.
                    if (proof == null || proof.sha256 != item.sha256 || proof.bytes != item.bytes || !file.Exists || file.Length != ProtectedContent.StoredLength(item.bytes) || file.LastWriteTimeUtc.Ticks != proof.modified)
                        return false;
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Replaces the whole pinned set rather than adding to it.
        /// </summary>
        public void SetPinned(IEnumerable<string> packageHashes)
        {
            pinned.Clear();
            foreach (var hash in packageHashes) if (hash != null) pinned.Add(hash);
        }

        /// <summary>
        /// The caller must dispose the returned lease to let these packages be evicted again.
        /// </summary>
        public IDisposable Pin(IEnumerable<string> packageHashes) { return new ContentLease(this, packageHashes); }

        /// <summary>
        /// Resolves with Ready or Failed. Invalid packages fail at once, and packages already
        /// verified on disk only refresh their index row.
        /// </summary>
        public Task<ContentState> Ensure(ContentPackage p, ContentPriority priority)
        {
            string invalid = Validate(p);
            if (invalid != null)
            {
                if (p != null && p.packageHash != null) { states[p.packageHash] = ContentState.Failed; failures[p.packageHash] = invalid; }
                return Task.FromResult(ContentState.Failed);
            }
            // A Failed state does not return here, so asking again retries a failed package.
            if (State(p) == ContentState.Ready)
            {
                Touch(p.packageHash, p.files.Sum(f => ProtectedContent.StoredLength(f.bytes)));
                return Task.FromResult(ContentState.Ready);
            }
            // A lower enum value means higher priority, so an existing job is only ever raised,
            // never lowered. The same task is returned.
            if (jobs.TryGetValue(p.packageHash, out var running)) { if (priority < running.priority) running.priority = priority; Pump(); return running.done.Task; }
            var job = new Job { package = p, priority = priority, order = sequence++ };
            // Any earlier failure text is cleared when a new job is queued.
            jobs[p.packageHash] = job; queue.Add(job); states[p.packageHash] = ContentState.Queued; failures.Remove(p.packageHash); Pump();
            return job.done.Task;
        }

        private sealed class Job
        {
            public ContentPackage package;
            public ContentPriority priority;
            /// <summary>
            /// Enqueue sequence number, which keeps equal priorities first-in, first-out.
            /// </summary>
            public long order;
            public TaskCompletionSource<ContentState> done = new TaskCompletionSource<ContentState>();
        }

        /// <summary>
        /// Starts queued jobs while fewer than parallel are running. Run calls this again as each
        /// job finishes.
        /// </summary>
        private void Pump()
        {
            while (running < parallel && queue.Count > 0)
            {
                // The lowest priority value goes first, and within the same priority the earliest
                // queued job.
                var job = queue.OrderBy(j => j.priority).ThenBy(j => j.order).First();
                queue.Remove(job); running++; _ = Run(job);
            }
        }

        /// <summary>
        /// Runs one job through its retries and records the outcome. Errors become state and
        /// failure text rather than escaping the task.
        /// </summary>
        private async Task Run(Job job)
        {
            var p = job.package;
            states[p.packageHash] = ContentState.Downloading;
            string error = null;
            try
            {
                // The loop stops at the first successful Fetch. No delay follows the last attempt.
                for (int attempt = 0; attempt <= retryMs.Length; attempt++)
                {
                    try { await Fetch(p); error = null; break; }
                    catch (Exception e)
                    {
                        error = e.Message;
                        if (attempt < retryMs.Length) await delay(retryMs[attempt]);
                    }
                }
            }
            finally
            {
                // Everything below runs even if waiting for a delay throws, so the running slot is
                // released and the next job can start.
                running--;
                jobs.Remove(p.packageHash);
                states[p.packageHash] = error == null ? ContentState.Ready : ContentState.Failed;
                if (error == null) failures.Remove(p.packageHash); else failures[p.packageHash] = error;
                job.done.TrySetResult(states[p.packageHash]);
                Pump();
            }
            // The event is raised only after the job's task is completed and Pump has run.
            if (error == null) Ready?.Invoke(p.packageHash);
        }

        /// <summary>
        /// Builds the package in a temporary directory and replaces the committed one only after
        /// every file and the seal are written.
        /// </summary>
        private async Task Fetch(ContentPackage p)
        {
            // A per-instance counter gives each job its own directory, shown as 16 hex digits.
            string temporary = Path.Combine(root, "verified-v2", session, Interlocked.Increment(ref temporarySequence).ToString("x16"));
            Directory.CreateDirectory(temporary);
            try
            {
            var seal = new Seal { packageHash = p.packageHash, files = new SealFile[p.files.Length] };
            string[] expectedTextures = null;
            // A stable sort that moves the root document last. The seal's entries follow this
            // order, which Verified accepts because it matches entries by name.
            var files = p.files.OrderBy(f => f.name == CollectionAsset.RootFile || f.name == SyrinorAsset.RootFile ? 1 : 0).ToArray();
            for (int i = 0; i < files.Length; i++)
            {
                var item = files[i];
                byte[] bytes;
                // A file already stored intact in the committed directory is reused instead of
                // downloaded.
                if (!ProtectedContent.TryReadVerified(DirectoryFor(p.packageHash), p.packageHash, item.name, item.bytes, item.sha256, out bytes))
                    bytes = await fetch(item.url, item.bytes);
                // Bytes from either source must equal the signed length and SHA-256.
                if (bytes == null || bytes.Length != item.bytes || Hash(bytes) != item.sha256) throw new IOException("Downloaded content did not match its signed size or SHA-256: " + item.name);
                if (item.name == CollectionAsset.RootFile)
                {
                    var collection = CollectionAsset.Parse(System.Text.Encoding.UTF8.GetString(bytes));
                    // The parsed document's format must equal the format given in the package
                    // metadata.
                    if (collection.format != p.format) throw new IOException("Downloaded Collection format does not match signed backend metadata.");
                    expectedTextures = CollectionAsset.Textures(collection);
                }
                else if (item.name == SyrinorAsset.RootFile)
                {
                    // Every distinct texture referenced by document parts must appear among the
                    // package files.
                    expectedTextures = SyrinorAsset.Parse(System.Text.Encoding.UTF8.GetString(bytes)).parts.Select(x => x.texture).Where(t => !string.IsNullOrEmpty(t)).Distinct().ToArray();
                }
                else if (item.name != HeroCredit.File) { SyrinorAsset.ValidateTexture(bytes); if (!decodes(bytes)) throw new IOException("Downloaded content was not a decodable image: " + item.name); }
                string contentPath = ProtectedContent.PathFor(temporary, item.name);
                // The encoding takes the package hash and file name along with the bytes.
                Write(contentPath, ProtectedContent.Encode(bytes, p.packageHash, item.name), p.packageHash);
                seal.files[i] = new SealFile { name = item.name, sha256 = item.sha256, bytes = item.bytes,
                    modified = new FileInfo(contentPath).LastWriteTimeUtc.Ticks };
            }
            // Validate guarantees a root document, so expectedTextures has been set by this point.
            if (expectedTextures.Any(t => !files.Any(f => f.name == t))) throw new IOException("Content package is missing a referenced texture.");
            Write(Path.Combine(temporary, "verified.json"), System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(seal)), p.packageHash);

            string target = DirectoryFor(p.packageHash);
            // The old directory is deleted before the move because the destination must not
            // already exist.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            Directory.Move(temporary, target);
            // The move changes the files' timestamps, so the seal records those of the final paths.
            foreach (var item in seal.files)
                item.modified = new FileInfo(ProtectedContent.PathFor(target, item.name)).LastWriteTimeUtc.Ticks;
            File.WriteAllText(Path.Combine(target, "verified.json"), JsonUtility.ToJson(seal));
            // The index is updated before eviction so this package counts toward the total, and it
            // is passed as keep so it is not removed.
            Touch(p.packageHash, p.files.Sum(f => ProtectedContent.StoredLength(f.bytes)));
            Evict(p.packageHash);
            }
            finally
            {
                // Removes this job's directory, then the session and shared temporary parents once
                // they are empty. Errors are ignored.
                try { if (Directory.Exists(temporary)) Directory.Delete(temporary, true); var held = Path.Combine(root, "verified-v2", session); if (Directory.Exists(held) && Directory.GetFileSystemEntries(held).Length == 0) { Directory.Delete(held); var parent = Path.Combine(root, "verified-v2"); if (Directory.GetFileSystemEntries(parent).Length == 0) Directory.Delete(parent); } } catch (Exception) { }
            }
        }

        /// <summary>
        /// Writes a file, and on an I/O error evicts to make room and retries once. It rethrows
        /// when nothing could be evicted.
        /// </summary>
        private void Write(string path, byte[] bytes, string hash)
        {
            try { write(path, bytes); }
            catch (IOException) { if (!Evict(hash, bytes.Length)) throw; write(path, bytes); }
        }

        [Serializable]
        private sealed class Seal
        {
            public string packageHash;
            public SealFile[] files;
            public int version = 2;
        }
        [Serializable]
        private sealed class SealFile
        {
            public string name;
            public string sha256;
            public long bytes;
            public long modified;
        }
        [Serializable]
        private sealed class Index
        {
            public List<IndexRow> rows = new List<IndexRow>();
        }
        [Serializable]
        private sealed class IndexRow
        {
            public string packageHash;
            public long bytes;
            public long lastUsed;
        }

        /// <summary>
        /// The index lives in the cache root beside the package directories.
        /// </summary>
        private string IndexPath => Path.Combine(root, "index.json");

        /// <summary>
        /// A missing or unreadable index yields an empty one, which Reconcile or Touch repopulate.
        /// </summary>
        private Index LoadIndex()
        {
            try
            {
                return File.Exists(IndexPath) ? JsonUtility.FromJson<Index>(File.ReadAllText(IndexPath)) ?? new Index() : new Index();
            }
            catch (Exception) { return new Index(); }
        }
        private void Save(Index index)
        {
            try
            {
                // Writing to a temporary file and then replacing keeps an interrupted save from
                // leaving a half-written index.
                File.WriteAllText(IndexPath + ".tmp", JsonUtility.ToJson(index));
                if (File.Exists(IndexPath)) File.Replace(IndexPath + ".tmp", IndexPath, null);
                else File.Move(IndexPath + ".tmp", IndexPath);
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Replaces the package's row, so each package keeps a single row with fresh size and use
        /// time.
        /// </summary>
        private void Touch(string hash, long bytes)
        {
            var index = LoadIndex();
            index.rows.RemoveAll(r => r.packageHash == hash);
            index.rows.Add(new IndexRow { packageHash = hash, bytes = bytes, lastUsed = now() });
            Save(index);
        }
        private void RemoveIndexRow(string hash)
        {
            var index = LoadIndex();
            if (index.rows.RemoveAll(r => r.packageHash == hash) > 0) Save(index);
        }
        /// <summary>
        /// Removes the least recently used packages until the indexed bytes plus incoming fit the
        /// quota. It always saves the index and returns whether anything was deleted.
        /// </summary>
        private bool Evict(string keep, long incoming = 0)
        {
            var index = LoadIndex();
            // Rows for packages whose directories are gone are dropped before summing.
            index.rows.RemoveAll(r => !Directory.Exists(DirectoryFor(r.packageHash)));
            long total = index.rows.Sum(r => r.bytes);
            bool removed = false;
            foreach (var old in index.rows.OrderBy(r => r.lastUsed).ToArray())
            {
                // With incoming above zero the write already failed, so at least one package is
                // removed even under quota. With quota 100 and total 60, an incoming 5 still
                // deletes the oldest evictable package.
                if (total + incoming <= quota && (incoming <= 0 || removed)) break;
                // The kept, pinned and leased packages are skipped, so eviction can stop while
                // still over quota.
                if (old.packageHash == keep || pinned.Contains(old.packageHash) || leases.ContainsKey(old.packageHash)) continue;
                // A directory that cannot be deleted keeps its row and bytes, and the loop moves
                // on.
                try { Directory.Delete(DirectoryFor(old.packageHash), true); } catch (Exception) { continue; }
                states.Remove(old.packageHash); index.rows.Remove(old); total -= old.bytes; removed = true;
            }
            Save(index);
            return removed;
        }

        /// <summary>
        /// Default fetch, which aborts once more than the signed byte count has arrived.
        /// </summary>
        private static async Task<byte[]> Download(string url, int bytes)
        {
            using var request = UnityWebRequest.Get(url);
            request.timeout = 45;
            // Redirects are refused, so only the signed URL itself is fetched.
            request.redirectLimit = 0;
            var operation = request.SendWebRequest();
            while (!operation.isDone)
            {
                // Checked once per frame-yield, so the abort happens at most one poll after the
                // limit is passed.
                if (request.downloadedBytes > (ulong)bytes) { request.Abort(); throw new IOException("Response exceeded its signed byte count."); }
                await Task.Yield();
            }
            if (request.result != UnityWebRequest.Result.Success) throw new IOException("Download failed.");
            return request.downloadHandler.data;
        }
    }

    // The one file a content package may carry beside its document and textures: who made its hero art.
    public static class HeroCredit
    {
        public const string File = "hero-credit.json";
    }
}
