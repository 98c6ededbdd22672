/*
 * Lists matches the server still holds that are missing locally and downloads them back into the
 * replay folder. Refresh pages through transport.Library. It then drops any match whose id already
 * appears in a local replay, found by LocalMatches, or whose sha256 is in KnownHashes; an item
 * already in the L.Zl() or L.FD() state is kept as it was. Restore asks the transport about one
 * item, resumes a hash-named partial file in the downloads folder, and hands it to Finish, which
 * verifies length and hash, records it in the ledger and moves it into the folder. Failures go
 * through Later, which stamps a retry time that RetryDue honours, and Restore's state changes go
 * through SetState, which raises Changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using L = caa.eei;

namespace Torrinex
{
    /// <summary>Downloads matches the client no longer has from the server's own copies.</summary>
    public sealed class ReplayRestorer
    {
        /// <summary>A restore being assembled from its downloaded blocks (distinct from every RestoreItem state).</summary>
        public const string Restoring = "restoring";
        /// <summary>
        /// Restored replays land in folder; partial downloads live in downloads, named by their
        /// expected hash.
        /// </summary>
        private readonly string folder;
        private readonly string downloads;
        private readonly ReplayRestoreLedger ledger;
        private readonly IReplayRestoreTransport transport;
        /// <summary>
        /// Supplies Now for retry times and the ledger's restoredUtc stamp, so tests can fix the
        /// time.
        /// </summary>
        private readonly Func<DateTime> clock;
        public List<RestoreItem> Items { get; private set; } = new List<RestoreItem>();
        public string Status { get; private set; } = L.E();
        public bool Loaded { get; private set; }
        public event Action Changed;
        /// <summary>Reads the record of a saved replay.</summary>
        public Func<string, ReplayRecord> Describe = ReplayRecord.Describe;
        /// <summary>
        /// Called once per Refresh; the default empty set means no match is skipped by hash unless
        /// a caller replaces it.
        /// </summary>
        public Func<HashSet<string>> KnownHashes = () => new HashSet<string>();

        public ReplayRestorer(string folder, string downloads, ReplayRestoreLedger ledger,
                              IReplayRestoreTransport transport, Func<DateTime> clock)
        {
            this.folder = folder; this.downloads = downloads;
            this.ledger = ledger; this.transport = transport; this.clock = clock;
        }

        long Now => clock().Ticks;
        void Notify() => Changed?.Invoke();

        /// <summary>
        /// Cache keyed by file name: a file is described again only when its length or last write
        /// time changes; non-stream files are cached with a null match id.
        /// </summary>
        private readonly Dictionary<string, (long bytes, long seen, string matchId)> described =
            new Dictionary<string, (long, long, string)>();

        /// <summary>
        /// Collects the match ids of the replays in folder, returning an empty set when the folder
        /// does not exist.
        /// </summary>
        public HashSet<string> LocalMatches()
        {
            var local = new HashSet<string>();
            if (!Directory.Exists(folder)) return local;
            foreach (var path in Directory.GetFiles(folder, L.BpP()))
            {
                // A file that throws one of the listed exceptions is skipped without a cache
                // entry, so it is read again on the next call.
                try
                {
                    var info = new FileInfo(path);
                    var name = info.Name;
                    // Both size and write time must match; a file rewritten with the same length
                    // but a new time is re-described.
                    if (described.TryGetValue(name, out var known)
                        && known.bytes == info.Length && known.seen == info.LastWriteTimeUtc.Ticks)
                    {
                        if (known.matchId != null) local.Add(known.matchId);
                        continue;
                    }
                    // Only files ReplayStream.IsStream accepts are passed to Describe; others get
                    // a null id and add nothing to the set.
                    var id = ReplayStream.IsStream(path) ? Describe(path).matchId : null;
                    described[name] = (info.Length, info.LastWriteTimeUtc.Ticks, id);
                    if (id != null) local.Add(id);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                                          || e is InvalidDataException || e is ArgumentException) { }
            }
            return local;
        }

        /// <summary>
        /// Returns L.IC() on cancellation, L.FC() on an HTTP failure (with Status set from
        /// StatusText), and L.CMi() once Items is rebuilt.
        /// </summary>
        public async Task<string> Refresh(CancellationToken token)
        {
            Status = L.CMI(); Notify();
            var matches = new List<RestoreMatch>();
            string cursor = null;
            // Stops at an empty or null cursor, or after MaxPages (100) pages, whichever comes
            // first.
            for (int page = 0; page < MaxPages; page++)
            {
                var r = await transport.Library(cursor, token);
                // Cancellation returns before Status is reset, so it keeps the L.CMI() text set
                // above.
                if (token.IsCancellationRequested) return L.IC();
                if (r.http != 200) { Status = StatusText(r.http, r.error, r.retryAfter); Notify(); return L.FC(); }
                // A page with no match list counts as empty rather than failing.
                matches.AddRange(r.matches ?? new List<RestoreMatch>());
                cursor = r.cursor;
                if (string.IsNullOrEmpty(cursor)) break;
            }
            var local = await Task.Run(LocalMatches, token);
            var hashes = KnownHashes();
            // Items always holds one entry per matchId after a Refresh, so this dictionary does
            // not meet a duplicate key.
            var previous = Items.ToDictionary(i => i.match.matchId);
            // A match with an empty sha256 is never dropped by hash; among duplicate ids the first
            // wins; a kept old item retains its progress and note, while any other item is rebuilt
            // fresh.
            Items = matches
                .Where(m => !local.Contains(m.matchId) &&
                            !(m.sha256.Length > 0 && hashes.Contains(m.sha256)))
                .GroupBy(m => m.matchId)
                .Select(g => g.First())
                .Select(m => previous.TryGetValue(m.matchId, out var old)
                        && (old.state == L.Zl() || old.state == L.FD()) ? old : Item(m))
                .ToList();
            Loaded = true;
            Status = L.E(); Notify();
            return L.CMi();
        }

        /// <summary>
        /// Maps server availability to a starting state: L.eV() becomes L.Zk(), L.ZL() and L.Zd()
        /// carry over unchanged, and anything else becomes L.ZD().
        /// </summary>
        static RestoreItem Item(RestoreMatch m) => new RestoreItem
        {
            match = m,
            state = m.availability == L.eV() ? L.Zk()
                  : m.availability == L.ZL() ? L.ZL()
                  : m.availability == L.Zd() ? L.Zd() : L.ZD()
        };

        /// <summary>Restores one item: a partial file in the downloads folder resumes
        /// wherever it stopped.</summary>
        public async Task<string> Restore(RestoreItem item, CancellationToken token)
        {
            // Items already in L.FD() or L.ZD() return at once without contacting the server.
            if (item.state == L.FD() || item.state == L.ZD()) return item.state;
            // Only a 403 on the download loops back, so at most three fresh links are requested
            // before giving up.
            for (int race = 0; race < 3; race++)
            {
                var partial = PartialPath(item.match.sha256);
                // The hash is sent only when it is a full 64-character hash and a partial file for
                // it exists.
                var hint = item.match.sha256.Length == 64 && File.Exists(partial)
                           ? item.match.sha256 : null;
                var reply = await transport.Restore(item.match.matchId, hint, token);
                // On cancellation an item mid-download (L.Zl()) falls back to L.Zk(); other states
                // stay.
                if (token.IsCancellationRequested)
                    return SetState(item, item.state == L.Zl() ? L.Zk() : item.state, L.E());
                if (reply.http != 200) return Later(item, reply.http, reply.error, reply.retryAfter);
                switch (reply.status)
                {
                    case var s when s == L.ZD():
                        return SetState(item, L.ZD(), L.E());
                    case var s when s == L.Zd():
                        // Waits at least a minute: retryAfter 30 gives 60 seconds, 120 gives 120.
                        item.retryAtTicks = Now + TimeSpan.FromSeconds(Math.Max(60, reply.retryAfter)).Ticks;
                        item.match.etaSeconds = reply.etaSeconds;
                        return SetState(item, L.Zd(), L.E());
                    case var s when s == L.eV():
                    {
                        // Passing 600 has no effect here: with http 0, Later uses a 30-minute
                        // wait.
                        if (!IsComplete(reply)) return Later(item, 0, L.bhx(), 600);
                        // The reply's values replace the match's, so Finish checks the file
                        // against what was delivered.
                        item.match.sha256 = reply.sha256; item.match.bytes = reply.bytes;
                        item.match.file = reply.file; item.match.perspective = reply.perspective;
                        // Recomputed because the reply's hash may differ from the one used for the
                        // hint.
                        partial = PartialPath(reply.sha256);
                        Directory.CreateDirectory(downloads);
                        long have = File.Exists(partial) ? new FileInfo(partial).Length : 0;
                        if (have > reply.bytes) { File.Delete(partial); have = 0; }  // not something we asked for
                        item.received = have; SetState(item, L.Zl(), L.E());
                        // When the partial already has every byte, the download is skipped and
                        // Finish only verifies it.
                        if (have < reply.bytes)
                        {
                            // Resumes from offset have; each progress callback updates received
                            // and raises Changed.
                            var d = await transport.Download(reply.url, partial, have,
                                n => { item.received = n; Notify(); }, token);
                            if (token.IsCancellationRequested)
                                return SetState(item, L.Zk(), L.bhn());
                            if (d.http == 403) continue;    // expired link: ask for a fresh one
                            if (d.http != 200 && d.http != 206)
                                return Later(item, d.http, L.Bim(), 0);
                            // A result shorter than expected is left on disk for a later resume
                            // rather than verified.
                            item.received = d.length;
                            // A transfer cut short is not whole; do not hand a part on to be finished.
                            if (d.length < reply.bytes)
                                return Later(item, 0, L.Bim(), 0);
                        }
                        // Finish decides between L.FD() and a failure after hashing.
                        return await Finish(item, partial);
                    }
                    default:
                        // An unrecognised status is treated like an incomplete reply: note
                        // L.bhx(), 30-minute wait.
                        return Later(item, 0, L.bhx(), 600);
                }
            }
            // Reached only after three consecutive 403 replies.
            return Later(item, 0, L.Bim(), 0);
        }

        /// <summary>
        /// The file name must carry the L.BpG() prefix and L.Bpg() suffix and contain no character
        /// Path.GetInvalidFileNameChars lists for the platform; the hash must be 64 hex digits.
        /// </summary>
        static bool IsComplete(RestoreReply reply) =>
            !string.IsNullOrEmpty(reply.url)
            && reply.sha256 != null && reply.sha256.Length == 64 && reply.sha256.All(System.Uri.IsHexDigit)
            && reply.bytes > 0
            && reply.file != null && reply.file.StartsWith(L.BpG(), StringComparison.Ordinal)
                                  && reply.file.EndsWith(L.Bpg(), StringComparison.Ordinal)
                                  && reply.file.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

        async Task<string> Finish(RestoreItem item, string partial)
        {
            var sha = item.match.sha256;
            var bytes = item.match.bytes;
            var name = item.match.file;
            // Hashing and the name search run off the calling thread.
            var (good, dest) = await Task.Run(() =>
            {
                var given = new FileInfo(partial);
                // Missing, wrong-length or wrong-hash files are rejected.
                if (!given.Exists || given.Length != bytes
                    || ReplayUploader.Hash(partial) != sha)
                    return (false, (string)null);
                Directory.CreateDirectory(folder);
                return (true, FreePath(name, sha));
            });
            // A rejected partial is deleted and received reset, so the next attempt downloads from
            // zero; Later keeps the L.ZX() note whatever the http code.
            if (!good)
            {
                try { File.Delete(partial); } catch (IOException) { }
                item.received = 0;
                return Later(item, 0, L.ZX(), 0);
            }
            // A null destination means identical content already sits under one of the candidate
            // names, so the item counts as done with note L.CMh().
            if (dest == null)
            {
                try { File.Delete(partial); } catch (IOException) { }
                return SetState(item, L.FD(), L.CMh());
            }
            // Recorded before the file appears.
            ledger.Add(new RestoredFile { file = Path.GetFileName(dest),
                sha256 = item.match.sha256, matchId = item.match.matchId,
                restoredUtc = clock().ToString(L.bjL()) });
            File.Move(partial, dest);
            // The download stamped it "now"; put the match's own time back.
            if (DateTimeOffset.TryParse(item.match.createdUtc, out var when) && when.UtcDateTime < DateTime.UtcNow)
                try { File.SetLastWriteTimeUtc(dest, when.UtcDateTime); } catch (IOException) { }
            // Write its sidecar like any saved replay.
            try { ReplayIndex.WriteSidecar(dest, ReplayStream.Summarize(dest)); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                                      || e is InvalidDataException || e is ArgumentException) { }
            // savedAs holds only the file name, not the folder.
            item.savedAs = Path.GetFileName(dest);
            return SetState(item, L.FD(), L.E());
        }

        /// <summary>Where to save the file: its delivered name, or a numbered one if that
        /// is taken; null if the same file is already there.</summary>
        string FreePath(string @file, string hash)
        {
            // Tries names in order: collision 0 uses the delivered name; 1 appends L.bha() and
            // L.E(); n of 2 or more appends L.bha(), L.aGV() and n, each ending in L.Bpg().
            var stem = Path.GetFileNameWithoutExtension(@file);
            for (int collision = 0; collision < MaxPages; collision++)
            {
                var shown = collision == 0 ? @file
                    : stem + L.bha() + (collision == 1 ? L.E() : L.aGV() + collision) + L.Bpg();
                var path = Path.Combine(folder, shown);
                // A name is free only when neither it nor the same path with L.BpQ() appended
                // exists.
                if (!File.Exists(path) && !File.Exists(path + L.BpQ())) return path;
                try
                {
                    // Zero-length files never match; an IOException while hashing moves on to the
                    // next name.
                    if (new FileInfo(path).Length > 0 && ReplayUploader.Hash(path) == hash) return null;
                }
                catch (IOException) { }
            }
            // Thrown once all MaxPages candidate names are taken by other content.
            throw new IOException(L.bhB());
        }

        /// <summary>Restores every actionable item, stopping when a sign-in or
        /// rate-limit note comes back.</summary>
        public async Task<int> RestoreAll(CancellationToken token)
        {
            int done = 0;
            // Works on a snapshot, so Items being replaced by a Refresh mid-run does not disturb
            // the loop.
            foreach (var item in Items.Where(i => i.Actionable).ToList())
            {
                if (token.IsCancellationRequested) break;
                if (await Restore(item, token) == L.FD()) done++;
                // L.Zx() and L.Zw() are the notes Later sets for 401 and 429.
                if (item.note == L.Zx() || item.note == L.Zw()) break;  // do not paste a dead token over every row
            }
            return done;
        }

        /// <summary>Retries the waiting or failed items whose wait is over.</summary>
        public async Task<int> RetryDue(CancellationToken token)
        {
            int done = 0;
            // Only L.Zd() and L.FC() items whose retryAtTicks has passed are retried.
            foreach (var item in Items.Where(i =>
                         (i.state == L.Zd() || i.state == L.FC()) && i.retryAtTicks <= Now).ToList())
            {
                if (token.IsCancellationRequested) break;
                if (await Restore(item, token) == L.FD()) done++;
            }
            return done;
        }

        /// <summary>Forgets the list.</summary>
        public void Clear()
        {
            // Replaces the list rather than emptying it, so a running RestoreAll or RetryDue keeps
            // its own snapshot.
            Items = new List<RestoreItem>();
            Loaded = false; Status = L.E(); Notify();
        }

        /// <summary>
        /// Any hash that is not 64 characters maps to the single shared name L.Bhv().
        /// </summary>
        string PartialPath(string sha) => Path.Combine(downloads,
            (sha.Length == 64 ? sha : L.Bhv()) + L.bhb());

        /// <summary>
        /// Every call raises Changed, so the list can redraw each state or note change.
        /// </summary>
        string SetState(RestoreItem item, string state, string note)
        {
            item.state = state; item.note = note; Notify();
            return state;
        }

        string Later(RestoreItem item, int http, string what, int retryAfter)
        {
            // Waits: 0 and unlisted codes 30 minutes with the given note, 401 10 minutes, 404 one
            // day, 429 and 500 or above max(60, retryAfter) seconds.
            var (note, cool) = http switch
            {
                0 => (what, TimeSpan.FromMinutes(30)),
                401 => (L.Zx(), TimeSpan.FromMinutes(10)),
                429 => (L.Zw(), TimeSpan.FromSeconds(Math.Max(60, retryAfter))),
                404 => (L.bhC(), TimeSpan.FromDays(1)),
                var x when x >= 500 => (L.IR(), TimeSpan.FromSeconds(Math.Max(60, retryAfter))),
                _ => (what, TimeSpan.FromMinutes(30))
            };
            // The verification failure note survives regardless of the http code.
            if (what == L.ZX()) note = L.ZX();
            item.retryAtTicks = Now + cool.Ticks;
            return SetState(item, L.FC(), note);
        }

        /// <summary>
        /// For 429 the wait is shown in whole minutes rounded up: retryAfter 61 gives (61+59)/60 =
        /// 2, and 0 still shows 1.
        /// </summary>
        static string StatusText(int http, string error, int retryAfter) => http switch
        {
            401 => L.bhc(),
            429 => L.bhD() + Math.Max(1, (retryAfter + 59) / 60).ToString() + L.bhd(),
            503 when error == L.bhE() => L.bhe(),
            var x when x >= 500 => L.bhF(),
            0 => L.bhF(),
            _ => L.bhf() + http.ToString() + L.Bay()
        };

        // Upper bound on library pages fetched and on name collisions tried.
        public const int MaxPages = 100;
    }
}
