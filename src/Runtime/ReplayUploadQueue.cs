using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Torrinex
{
    public sealed class ReplayUploadQueue
    {
        public const string Waiting  = "waiting",   Stored = "stored";
        public const string Recorded = "recorded",  Missing = "missing",  Declined = "declined";
        private readonly string path;
        private ReplayUploadState state = new ReplayUploadState();

        /// <summary>
        /// True when no file existed or it could not be read, until the first successful Save.
        /// </summary>
        public bool Fresh { get; private set; }

        public IReadOnlyList<ReplayUploadEntry> Entries => state.entries;

        public ReplayUploadQueue(string path)
        {
            this.path = path;
            try
            {
                if (File.Exists(path))
                {
                    // A null parse result becomes InvalidDataException, so it takes the same
                    // recovery path as an unreadable file.
                    state = JsonUtility.FromJson<ReplayUploadState>(File.ReadAllText(path)) ?? throw new InvalidDataException();
                    // Fields absent from the JSON can come back null; Known, Counts and Skip
                    // assume both lists exist.
                    state.entries ??= new List<ReplayUploadEntry>();
                    state.skipped ??= new List<ReplaySkip>();
                }
                else Fresh = true;
            }
            catch (Exception e) when (e is IOException || e is ArgumentException
                    || e is UnauthorizedAccessException || e is InvalidDataException)
            {
                // Preserve the evidence rather than overwriting it.
                try { File.Copy(path, path + ".corrupt-" + System.DateTime.UtcNow.Ticks, true); } catch (Exception) { }
                state = new ReplayUploadState();
                Fresh = true;
            }
        }

        // Terminal states.
        public static bool Done(ReplayUploadEntry e)
            => e.state == Recorded || e.state == "declined-final";

        public IReadOnlyList<ReplaySkip> Skipped => state.skipped;

        public void Skip(string file, string reason)
            => state.skipped.Add(new ReplaySkip { file = file, reason = reason });

        // A replay already queued, or a skip already recorded, must never be
        // offered again.
        public HashSet<string> Known()
            => new HashSet<string>(state.entries.Select(e => e.file)
                                   .Concat(state.skipped.Select(x => x.file)));

        // (already recorded, waiting) — waiting includes a retry pause.
        public (int recorded, int waiting) Counts()
            => (state.entries.Count(Done),
                state.entries.Count(e => e.state == Waiting));

        public ReplayUploadEntry Find(string file) => state.entries.FirstOrDefault(e => e.file == file);

        /// <summary>
        /// No duplicate check here, and Find returns the first entry with a matching name.
        /// </summary>
        public ReplayUploadEntry Add(string file, long bytes, long modifiedTicks, bool backfill)
        {
            var e = new ReplayUploadEntry
            {
                file = file,
                bytes = bytes,
                modifiedTicks = modifiedTicks,
                backfill = backfill,
            };
            state.entries.Add(e);
            return e;
        }

        // Fresh files first, backfill after, each oldest first by modification
        // time and then by replay name. Ordinal, not culture-aware: culture
        // comparisons can disagree across machines.
        // Entries still waiting out a retry pause are skipped, not deleted.
        public ReplayUploadEntry Next(long nowTicks)
            => state.entries
                .Where(e => e.state == Waiting && e.retryAtTicks <= nowTicks)
                .OrderBy(e => e.backfill)
                .ThenBy(e => e.modifiedTicks)
                .ThenBy(e => e.file, System.StringComparer.Ordinal)
                .FirstOrDefault();

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonUtility.ToJson(state));
            // File.Replace needs an existing target, so the first save moves the temp file
            // instead. Either way the old file stays whole until the new text is fully written.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
            // Cleared only after the write succeeds; if Save throws, Fresh keeps its earlier
            // value.
            Fresh = false;
        }
    }
}
