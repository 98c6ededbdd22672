/*
 * Loads a JSON list of restored replay files once when constructed, keeps a case-insensitive set
 * of their names beside it, and rewrites the whole file whenever a new entry is added. Contains
 * and Add share one lock. A static shared instance is created on first access at the persistent
 * data path, and UseForTests can replace it. RestoreItem carries one replay's download progress
 * and its state string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Torrinex
{
    /// Remembers which replay files have already been restored, so a restore can skip them.
    public sealed class ReplayRestoreLedger
    {
        const string LedgerFileName = "replay-restore-ledger.json";

        readonly string path;
        static ReplayRestoreLedger shared;
        RestoreLedgerState state = new RestoreLedgerState();
        HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly object gate = new object();

        public ReplayRestoreLedger(string path)
        {
            this.path = path;
            // A file that parses to null falls back to an empty state. Read failures and JSON that
            // JsonUtility rejects with ArgumentException copy the file aside under a tick suffix
            // and start from an empty ledger.
            try { if (File.Exists(path)) state = JsonUtility.FromJson<RestoreLedgerState>(File.ReadAllText(path)) ?? new RestoreLedgerState(); }
            catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException)
            {
                try { File.Copy(path, path + ".corrupt." + DateTime.UtcNow.Ticks, true); } catch (Exception) { } // a bad ledger file never blocks future writes
                state = new RestoreLedgerState();
            }

            // A ledger without a files list gets an empty one, so the name set and Add never see
            // null.
            state.files ??= new List<RestoredFile>();
            names = new HashSet<string>(state.files.Select(f => f.file), StringComparer.OrdinalIgnoreCase);
        }

        /// Case-insensitive membership by file name.
        public bool Contains(string file) { lock (gate) return names.Contains(file); }

        /// <summary>
        /// Exposes the live list rather than a copy, and reads it without taking the lock.
        /// </summary>
        public IReadOnlyList<RestoredFile> Files => state.files;

        /// In-memory set first, then the file is written through a temporary copy; a write
        /// failure propagates to the caller.
        public void Add(RestoredFile entry)
        {
            lock (gate)
            {
                // A name that differs only in case counts as a duplicate: nothing is added and
                // nothing is written.
                if (names.Contains(entry.file)) return;
                state.files.Add(entry);
                names.Add(entry.file);

                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var tmp = path + ".tmp";
                // The full JSON goes to a temporary file first. Replace then swaps it over the
                // existing ledger, and Move is used only when no ledger exists yet.
                File.WriteAllText(tmp, JsonUtility.ToJson(state));
                if (File.Exists(path))
                {
                    File.Replace(tmp, path, null);
                    return;
                }

                File.Move(tmp, path);
            }
        }

        public static string DefaultPath => Path.Combine(Application.persistentDataPath, LedgerFileName);

        /// <summary>
        /// The null check and assignment are not under the lock.
        /// </summary>
        public static ReplayRestoreLedger Shared => shared ?? (shared = new ReplayRestoreLedger(DefaultPath));

        public static void UseForTests(ReplayRestoreLedger ledger)
        {
            shared = ledger;
        }
    }

    /// One replay's row in a restore: its match, download progress and state.
    public sealed class RestoreItem
    {
        /// <summary>
        /// States are plain strings compared with ==, which is ordinal and case-sensitive, so they
        /// must be set from these constants.
        /// </summary>
        public const string Available = "available";
        public const string Archived = "archived";
        public const string Preparing = "preparing";
        public const string Downloading = "downloading";
        public const string Restored = "restored";
        public const string Missing = "missing";
        public const string Failed = "failed";

        public RestoreMatch match;
        public long received;
        public long retryAtTicks;

        /// <summary>
        /// For example, 512 received of 2048 bytes gives 0.25. A size of zero or less gives 0, and
        /// a received count above the size clamps to 1.
        /// </summary>
        public float Progress => match.bytes <= 0L ? 0f : Mathf.Clamp01((float)received / match.bytes);

        public bool Actionable => state == Available || state == Failed || state == Missing;

        public string state = Available;
        public string note = "";
        public string savedAs = "";
    }
}
