/*
 * Keeps update-attempt receipts as one small JSON file per attempt id in a receipts folder under
 * the given root. Each file wraps the receipt with a delivery count, a fixed expiry and an
 * acknowledged flag. Save and Import write entries, Trim expires and caps them, and Snapshot runs
 * Import and Trim before listing what still needs sending. Attempt and Acknowledge take those
 * receipts back, find the stored files by attemptId and update only files that already exist.
 * Receipts failing Valid are neither stored nor returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Torrinex
{
    // Clients retain receipts for at most seven days and eight artifacts per
    // install. An acknowledgement or three delivery attempts stop retries.
    public static class UpdateReceipts
    {
        /// <summary>
        /// Trim keeps only this many newest files, acknowledged ones included; Snapshot returns at
        /// most this many.
        /// </summary>
        public const int Capacity = 8;
        public const int MaxAttempts = 3;
        /// <summary>
        /// Set when an attempt is first saved; later replacements keep that expiry, so saving again
        /// never extends it.
        /// </summary>
        public const long LifetimeSeconds = 7 * 24 * 60 * 60;
        const int MaxFileBytes = 4096;
        static readonly Regex IdPattern = new Regex("^[A-Za-z0-9._:-]+$");
        static readonly Regex VersionPattern = new Regex("^[-A-Za-z0-9_.+/]+$");
        /// <summary>
        /// Valid accepts stage, code and outcome only from these sets; a null value is checked as
        /// the empty string, which no set holds.
        /// </summary>
        static readonly HashSet<string> Stages = new HashSet<string>(
            "check start download install normalize process terminal".Split(' '));
        static readonly HashSet<string> Codes = new HashSet<string>(
            ("ok network http size empty disk issue platform argument locked permission " +
            "quarantine release signature extract normalize replace verify helper status " +
            "process required unsupported").Split(' '));
        static readonly HashSet<string> Outcomes = new HashSet<string>(
            "platform required normalize verify blocked recovered pending installed unsupported failed".Split(' '));

        [Serializable]
        public sealed class Receipt
        {
            public int schema = 1;
            public string attemptId;
            public string sourceVersion = string.Empty;
            public string targetVersion = string.Empty;
            public string platform;
            public string outcome = "pending";
            public string stage;
            public string code;
            public long startedUtc;
            public long finishedUtc;
            /// <summary>
            /// -1 means unknown; Valid allows up to 4294967296 for the byte counts and up to 599
            /// for httpStatus.
            /// </summary>
            public long expectedBytes = -1;
            public long receivedBytes = -1;
            public int httpStatus = -1;
            public int installerExitCode;
            public int helperExitCode;
            public bool installerExitKnown;
            public bool helperExitKnown;
            public bool installed;
            public bool booted;
        }

        /// <summary>
        /// On-disk wrapper: attempts and expiresUtc survive when the receipt is replaced, and
        /// acknowledged freezes the file against saves and hides it from Snapshot.
        /// </summary>
        [Serializable]
        sealed class Saved
        {
            public Receipt receipt;
            public int attempts;
            public long expiresUtc;
            public bool acknowledged;
        }

        public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>
        /// Non-null values of at most 64 allowed characters pass unchanged, and anything else
        /// becomes empty: "1.2.3+build/7" passes, while "1.2 beta" becomes empty because of the
        /// space.
        /// </summary>
        public static string SafeVersion(string value)
        {
            if (value == null || value.Length > 64 || !VersionPattern.IsMatch(value))
                return string.Empty;
            return value;
        }

        /// <summary>
        /// Each version must be empty or already safe, because it is compared with its own
        /// SafeVersion result, so a null version fails. A booted receipt must also be installed,
        /// with outcome installed, stage terminal and code ok.
        /// </summary>
        public static bool Valid(Receipt r)
        {
            return r != null && r.schema == 1 &&
                IdPattern.IsMatch(r.attemptId ?? string.Empty) &&
                r.sourceVersion == SafeVersion(r.sourceVersion) &&
                r.targetVersion == SafeVersion(r.targetVersion) &&
                (r.platform == "windows" || r.platform == "macos") &&
                Stages.Contains(r.stage ?? string.Empty) &&
                Codes.Contains(r.code ?? string.Empty) &&
                Outcomes.Contains(r.outcome ?? string.Empty) &&
                r.startedUtc > 0 && r.finishedUtc >= r.startedUtc &&
                r.expectedBytes >= -1 && r.expectedBytes <= 4294967296L &&
                r.receivedBytes >= -1 && r.receivedBytes <= 4294967296L &&
                r.httpStatus >= -1 && r.httpStatus <= 599 &&
                (!r.booted || (r.installed && r.outcome == "installed" &&
                    r.stage == "terminal" && r.code == "ok"));
        }

        /// <summary>
        /// The "N" Guid format gives 32 hex digits, which match IdPattern. finishedUtc stays 0, so
        /// Valid rejects the receipt until a caller sets it to at least startedUtc.
        /// </summary>
        public static Receipt New(string source, string target, bool windows,
            long expected = -1)
        {
            return new Receipt {
                attemptId = Guid.NewGuid().ToString("N"),
                sourceVersion = SafeVersion(source),
                targetVersion = SafeVersion(target),
                platform = windows ? "windows" : "macos",
                startedUtc = Now,
                expectedBytes = expected,
                stage = "start",
                code = "ok"
            };
        }

        public static string Json(Receipt receipt) =>
            JsonUtility.ToJson(receipt);

        static string Directory_(string b) =>
            Path.Combine(b, "Library/TorriNexUpdateReceipts");
        static string Pending(string b, string id) =>
            Path.Combine(Directory_(b), id + ".pending.json");
        /// <summary>
        /// Writes a sibling .tmp file, flushes it to disk, then swaps it over the target, so
        /// readers see either the old content or the complete new content; IO failures return
        /// false.
        /// </summary>
        static bool Write(string path, string text)
        {
            string temporary = path + ".tmp";
            try
            {
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                if (File.Exists(path))
                    File.Replace(temporary, path, null);
                else
                    File.Move(temporary, path);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException ||
                e is ArgumentException)
            {
                return false;
            }
        }
        /// <summary>
        /// Returns null for a missing, oversized, unreadable or invalid file alike, so callers
        /// treat a damaged file as no file.
        /// </summary>
        static Saved Valid(string path)
        {
            try
            {
                if (!File.Exists(path) || new FileInfo(path).Length > MaxFileBytes)
                    return null;
                var saved = JsonUtility.FromJson<Saved>(File.ReadAllText(path));
                return Valid(saved?.receipt) ? saved : null;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException ||
                e is ArgumentException)
            {
                return null;
            }
        }
        static void Delete(string path)
        {
            try { File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        /// <summary>
        /// Without replace, the first stored copy wins. With replace, the stored receipt is
        /// overwritten unless it is acknowledged or finished later: stored 200 against incoming 150
        /// keeps the stored one, while equal times overwrite. True means the attempt is on disk,
        /// not that this call wrote it.
        /// </summary>
        public static bool Save(string root, Receipt receipt, long now = 0, bool replace = false)
        {
            if (!Valid(receipt)) return false;
            if (now == 0) now = Now;
            string path = Pending(root, receipt.attemptId);
            var old = Valid(path);
            if (old != null && (old.acknowledged || !replace)) return true;
            if (old != null && old.receipt.finishedUtc > receipt.finishedUtc) return true;
            var saved = new Saved {
                receipt = receipt, attempts = old?.attempts ?? 0,
                expiresUtc = old?.expiresUtc ?? now + LifetimeSeconds
            };
            if (!Write(path, JsonUtility.ToJson(saved))) return false;
            Trim(root, now);
            return true;
        }
        /// <summary>
        /// The id is matched before it is joined into a path, so only names from the id character
        /// set reach the file system.
        /// </summary>
        public static bool Contains(string root, string id) =>
            IdPattern.IsMatch(id ?? string.Empty) && Valid(Pending(root, id)) != null;
        /// <summary>
        /// Scans the root itself, not the receipts folder, and handles at most 16 files per call.
        /// </summary>
        public static void Import(string root)
        {
            if (!System.IO.Directory.Exists(root)) return;
            try
            {
                foreach (string path in System.IO.Directory.GetFiles(root, "*.last.json").Take(16))
                {
                    if (new FileInfo(path).Length > MaxFileBytes) continue;
                    Receipt receipt;
                    try { receipt = JsonUtility.FromJson<Receipt>(File.ReadAllText(path)); }
                    catch (ArgumentException) { continue; }
                    // Save also returns true when it kept an existing copy, so the loose file is
                    // removed then too; an invalid receipt or a failed write leaves it in place.
                    if (Save(root, receipt, replace: true)) Delete(path);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        /// <summary>
        /// Files failing Valid are left out, so Trim never deletes them and Snapshot never lists
        /// them.
        /// </summary>
        static List<(string path, Saved saved)> Candidates(string root)
        {
            var values = new List<(string path, Saved saved)>();
            string directory = Directory_(root);
            try
            {
                if (System.IO.Directory.Exists(directory))
                    foreach (string path in System.IO.Directory.GetFiles(directory,
                        "*.pending.json"))
                    {
                        var saved = Valid(path);
                        if (saved != null) values.Add((path, saved));
                    }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return values;
        }
        /// <summary>
        /// Ranks by finishedUtc, newest first, and deletes expired entries plus every entry past
        /// position Capacity; with ten live files, the two that finished earliest are deleted.
        /// </summary>
        public static void Trim(string root, long now)
        {
            var newest = Candidates(root).OrderByDescending(x => x.saved.receipt.finishedUtc).ToList();
            for (int i = 0; i < newest.Count; i++)
                if (newest[i].saved.expiresUtc <= now || i >= Capacity)
                    Delete(newest[i].path);
        }
        public static Receipt[] Snapshot(string root, long now = 0)
        {
            if (now == 0) now = Now;
            Import(root);
            Trim(root, now);
            // Oldest finished first, skipping entries that are acknowledged, at MaxAttempts or
            // expired.
            return Candidates(root)
                .Where(x => !x.saved.acknowledged && x.saved.attempts < MaxAttempts &&
                    x.saved.expiresUtc > now)
                .OrderBy(x => x.saved.receipt.finishedUtc).Take(Capacity)
                .Select(x => x.saved.receipt).ToArray();
        }
        /// <summary>
        /// Only attemptId is used. The stored count rises by one, capped at MaxAttempts, so the
        /// third call drops the receipt from Snapshot; write failures are ignored.
        /// </summary>
        public static void Attempt(string root, Receipt[] receipts)
        {
            if (receipts == null) return;
            foreach (Receipt receipt in receipts)
            {
                if (!Valid(receipt)) continue;
                string path = Pending(root, receipt.attemptId);
                var saved = Valid(path);
                if (saved == null || saved.acknowledged) continue;
                saved.attempts = Math.Min(MaxAttempts, saved.attempts + 1);
                Write(path, JsonUtility.ToJson(saved));
            }
        }
        /// <summary>
        /// Marks the stored copy, which stays on disk until expiry or trimming removes it; Save no
        /// longer overwrites it.
        /// </summary>
        public static void Acknowledge(string root, Receipt[] receipts)
        {
            if (receipts == null) return;
            foreach (Receipt receipt in receipts)
            {
                if (!Valid(receipt)) continue;
                string path = Pending(root, receipt.attemptId);
                var saved = Valid(path);
                if (saved == null) continue;
                saved.acknowledged = true;
                Write(path, JsonUtility.ToJson(saved));
            }
        }
    }
}
