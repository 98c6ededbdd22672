using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Torrinex
    {
    // The read path for trial runs: the results screen and the research tooling ask the same
    // index for the same answer, so what is analysed is what the player saw. The write path is TrialRun.
    //
    // The answer is an index — one small file beside each run holding everything a listing
    // needs, so no one opens the run to enumerate. It is purely a CACHE, rebuildable from the
    // run itself, and the run is checked against its size and timestamp so an overwrite can
    // never answer with the previous content.
    public static class TrialRunIndex
        {
        // The committed answer beside every run.
        public const string Extension = ".summary.json";
        // Marks each storage call that can fail partway.
        internal static void Fault(string stage, string path)
            {
            }

        // The answer for one run, in the same terms as the screen's row.
        public static TrialRunSummary Of(TrialRun run) => new()
            {
            trial = run.trial,
            configurationVersion = run.configurationVersion,
            recordSet = run.recordSet,
            scheme = run.scheme ?? "",
            configurationHash = run.configurationHash ?? "",
            createdUtc = run.createdUtc ?? "",
            playerName = run.playerName ?? "",
            score = run.score,
            duration = run.Duration
            };

        // The run's size and last write, read where a run is read. These are the only two
        // things that distinguish one generation of a run from the next, so an answer is
        // carried by a file holding them as they were when it was written.
        static (long size, long written) Stamp(string runPath)
            {
            // A run that is not on disk stamps as (-1, 0), a size no existing file can have.
            var file = new FileInfo(runPath);
            return file.Exists ? (file.Length, file.LastWriteTimeUtc.Ticks) : (-1, 0);
            }

        // Staged beside the answer first, then replacing the previous answer, or moved into
        // place when there is none.
        public static void Write(string runPath, TrialRunSummary summary)
            {
            // The stamp is taken before staging, so the answer records the run as it stood when
            // the answer was built.
            var stamp = Stamp(runPath);
            summary.runBytes = stamp.size;
            summary.runWrittenTicks = stamp.written;
            var file = runPath + Extension;
            // The staged name carries this process's Generation, so two processes indexing the
            // same run never stage into one file.
            var staged = file + GameData.Generation;
            Fault("index-partial", file);
            File.WriteAllText(staged, JsonUtility.ToJson(summary));
            Fault("index-commit", file);
            // File.Replace needs an existing destination. If another writer commits between the
            // check and the Move, File.Move throws IOException, which TryWrite turns into false.
            if (File.Exists(file)) File.Replace(staged, file, null);
            else File.Move(staged, file);
            }

        // Safe where a write's failure is not the caller's problem: the disk can be full or go away.
        public static bool TryWrite(string runPath, TrialRunSummary summary)
            {
            // Only disk and permission failures are absorbed. Anything else still reaches the
            // caller.
            try { Write(runPath, summary); return true; }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return false; }
            }

        // The cached answer, or null when there is none, cannot be read, or no longer describes the run
        // as it now stands on disk — rewriting it is what Index is for.
        public static TrialRunSummary Read(string runPath)
            {
            var index = runPath + Extension;
            try
                {
                // The committed answer is a few hundred bytes; a 16 KB cap bounds a corrupt one
                // without ever reading far enough to exhaust memory on one.
                if (!File.Exists(index) || new FileInfo(index).Length > 16 * 1024) return null;
                // JsonUtility throws ArgumentException on malformed text, which the catch below
                // turns into a null answer.
                var summary = JsonUtility.FromJson<TrialRunSummary>(File.ReadAllText(index));
                var (size, written) = Stamp(runPath);
                // One bad field rejects the whole answer, so the caller decodes the run instead.
                // Trials run 0–23, and the score must be finite and non-negative.
                if (summary == null || summary.index < 1 || summary.runBytes != size || summary.runWrittenTicks != written
                    || summary.trial < 0 || summary.trial >= 24 || !float.IsFinite(summary.score) || summary.score < 0
                    || string.IsNullOrEmpty(summary.scheme)) return null;
                return summary;
                }
            catch (Exception e) when (e is ArgumentException || e is IOException || e is UnauthorizedAccessException) { return null; }
            }

        // Decoded and then written, so the pass that lists a player's history is fast next
        // time. Null when the run cannot be decoded, or when it changed while being decoded:
        // a supersede arriving mid-pass is never answered with the decode that predates it —
        // the next read decodes the new generation instead.
        public static TrialRunSummary Index(string runPath)
            {
            // Stamped before the read and compared after the decode, so a rewrite landing in
            // between is detected.
            var before = Stamp(runPath);
            TrialRunSummary summary;
            try { summary = Of(TrialReplays.Decode(File.ReadAllBytes(runPath))); }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is ArgumentException || e is UnauthorizedAccessException) { return null; }
            // Tuple equality compares size and ticks together, so a change in either discards this
            // decode.
            if (Stamp(runPath) != before) return null;
            // A failed cache write still returns the decoded answer. The next listing simply
            // decodes again.
            TryWrite(runPath, summary);
            return summary;
            }

        // Index, off the main thread: the listing asks for the runs it found without an answer.
        public static System.Threading.Tasks.Task<TrialRunSummary> Enrich(string runPath)
            => System.Threading.Tasks.Task.Run(() => Index(runPath));

        // The versions earned on the current courses; records of older record sets are left out.
        public static TrialVersionHistory ModernOnly(IEnumerable<TrialVersion> versions) => new()
            {
            versions = (versions ?? Enumerable.Empty<TrialVersion>())
                .Where(v => v != null && v.recordSet == TrialRecordSet.Current).ToList()
            };

        // Every run on disk under one scheme, with its summary where there is a trustworthy one. The run
        // itself is never skipped for lacking an answer: it is the rating, the index is a cache of it.
        // Ordered by path so the pass is deterministic.
        public static List<TrialRunEntry> List(string scheme, string root = null)
            {
            // A null root falls back to the replays root.
            root ??= TrialReplays.RootFolder;
            var folder = Path.Combine(root, scheme);
            var entries = new List<TrialRunEntry>();
            // A scheme with no folder yet lists as empty, not as an error.
            if (!Directory.Exists(folder)) return entries;
            string[] names;
            // Subfolders are searched, so runs in superseded folders are listed too, and Distinct
            // depends on seeing them.
            try { names = Directory.GetFiles(folder, TrialReplays.RunPattern, SearchOption.AllDirectories); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return entries; }
            // Ordinal order is culture-independent, so every machine lists the same paths in the
            // same order.
            foreach (var path in names.OrderBy(p => p, StringComparer.Ordinal))
                entries.Add(new TrialRunEntry { path = path, summary = Read(path) });
            return entries;
            }

        // One entry per rating, retries counted once: the run a retry supersedes can briefly coexist
        // with its replacement. Within a rating the run in a superseded folder wins, then the first
        // path in ordinal order.
        public static IEnumerable<TrialRunEntry> Distinct(IEnumerable<TrialRunEntry> entries, string scheme)
            => entries.Where(e => e.summary != null && e.summary.scheme == scheme)
                .GroupBy(e => $"{e.summary.trial}|{e.summary.configurationVersion}|{e.summary.configurationHash}|{e.summary.recordSet}")
                .Select(g => g.OrderByDescending(e => Path.GetFileName(Path.GetDirectoryName(e.path)).StartsWith(TrialReplays.SupersededPrefix))
                        .ThenBy(e => e.path, StringComparer.Ordinal).First());
        }
    }
