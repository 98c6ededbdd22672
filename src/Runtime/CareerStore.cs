/*
 * Loads a career profile from a JSON file and saves match awards to it while holding a lock file
 * that other processes must wait for. The constructor reads the main file, or, when it is absent,
 * the recoverable .tmp or .bak copy with the most matches, and sets Notice when it falls back. A
 * failed load sets Error, which makes every later Award and Retry return false. Award queues a
 * copy of the report, then Write re-reads the file under the lock, replays every queued award onto
 * that fresh copy, writes .tmp with a disk flush and swaps it in while keeping a .bak. If saving
 * fails with an IO or access error, the queue is kept, Profile shows the predicted result,
 * SaveError is set, and Retry runs Write again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Torrinex
{
    public sealed class CareerStore
    {
        private readonly string path;
        /// <summary>
        /// Awards accepted but not yet confirmed on disk. Each Write replays all of them onto the
        /// re-read file, so a failed save is carried into the next attempt. The list is cleared
        /// only after a successful write, and it is also checked for duplicate report ids.
        /// </summary>
        private readonly List<(MatchReport report, int slot, bool grantXp)> unsaved =
            new List<(MatchReport, int, bool)>();
        /// <summary>
        /// How long Acquire keeps retrying the lock file before rethrowing. It is static, so every
        /// store in the process shares it.
        /// </summary>
        public static int LockMilliseconds = 2000;

        public CareerProfile Profile { get; private set; } = new CareerProfile();
        public string Error { get; private set; }
        public string SaveError { get; private set; }
        public string Notice { get; private set; }
        // Tests inject faults at named save steps; ordinary callers set none.
        public Action<string> Fault;

        public CareerStore(string path)
        {
            this.path = path;
            // A null path gives a memory-only store: nothing is read, and Award changes only
            // Profile.
            if (path == null) return;
            try
            {
                string notice;
                var loaded = Read(out notice);
                // Null means no main, .tmp or .bak file could be parsed, so Profile stays a new
                // empty career with no notice.
                if (loaded != null)
                {
                    Profile = loaded;
                    Notice = notice;
                }
            }
            catch (Exception error) when (
                error is IOException
                || error is ArgumentException
                || error is UnauthorizedAccessException
                || error is InvalidDataException)
            {
                // Read only falls back to .tmp or .bak when the main file is missing. An
                // unreadable or invalid main file therefore ends here, even when a good backup
                // exists.
                Profile = new CareerProfile();
                Error = CareerProfile.Corrupt;
            }
        }

        /// <summary>
        /// Fails with InvalidDataException when the JSON yields nothing or Valid is false. Callers
        /// can then tell corrupt data apart from IO errors. Upgrade runs only on profiles that
        /// passed validation.
        /// </summary>
        static CareerProfile Parse(string json)
        {
            var profile = JsonUtility.FromJson<CareerProfile>(json);
            if (profile == null || !profile.Valid)
            {
                throw new InvalidDataException(CareerProfile.Corrupt);
            }
            profile.Upgrade();
            return profile;
        }

        /// <summary>
        /// A missing, unreadable or invalid backup gives null instead of an exception, so one bad
        /// copy does not stop the other from being used.
        /// </summary>
        static CareerProfile TryParse(string file)
        {
            try { return File.Exists(file) ? Parse(File.ReadAllText(file)) : null; }
            catch (Exception error) when (
                error is IOException
                || error is ArgumentException
                || error is InvalidDataException
                || error is UnauthorizedAccessException)
            {
                return null;
            }
        }

        CareerProfile Read(out string notice)
        {
            notice = null;
            // Whenever the main file exists it is the only source, and it may throw.
            if (File.Exists(path)) return Parse(File.ReadAllText(path));
            var candidates = new[]
            {
                TryParse(path + ".tmp"),
                TryParse(path + ".bak"),
            }.Where(p => p != null).OrderByDescending(p => p.matches).ToArray();
            if (candidates.Length == 0) return null;
            notice = CareerProfile.Recovered;
            return candidates[0];
        }

        /// <summary>
        /// Holding the returned handle, opened with FileShare.None, is the lock itself; the lock
        /// file is never deleted. Write releases the handle in its finally block.
        /// </summary>
        FileStream Acquire()
        {
            Fault?.Invoke("save.lock");
            var wait = DateTime.UtcNow.AddMilliseconds(LockMilliseconds);
            while (true)
            {
                try
                {
                    return new FileStream(path + ".lock", FileMode.OpenOrCreate,
                        FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (DateTime.UtcNow < wait)
                {
                    // Polls every 25 ms until the deadline. After that, the next IOException
                    // escapes to Write, which turns it into SaveError.
                    System.Threading.Thread.Sleep(25);
                }
                catch (IOException)
                {
                    // Another process holds it past the wait.
                    throw;
                }
            }
        }

        public bool Award(MatchReport report, int slot, bool grantXp = true)
        {
            // Rejects awards while Error is set, and rejects reports without a confirmed outcome.
            if (Error != null || report == null || !report.OutcomeConfirmed) return false;
            // A report id that is already in the receipts or still queued is refused, so the same
            // match is never awarded twice.
            if (Profile.receipts.Contains(report.id)
                || unsaved.Any(u => u.report.id == report.id)) return false;
            if (path == null)
            {
                // The award is applied to a clone, so a rejected award leaves Profile unchanged.
                var local = Profile.Clone();
                if (!local.Award(report, slot, grantXp)) return false;
                Profile = local;
                return true;
            }
            // A copy is queued so that later changes the caller makes to the report do not alter
            // what gets replayed.
            unsaved.Add((report.Copy(), slot, grantXp));
            return Write(report.id);
        }

        bool Write(string receipt)
        {
            FileStream lockFile = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                lockFile = Acquire();
                // The file is re-read under the lock, so awards another process has saved are
                // merged in rather than overwritten. A corrupt main file throws
                // InvalidDataException here and leaves the queue unsaved.
                var current = (Read(out _) ?? new CareerProfile()).Clone();
                current.Upgrade();
                var changed = false;
                // `|=` with no short circuit makes sure every queued award is attempted, even
                // after one has already changed the profile.
                foreach (var (queued, queuedSlot, queuedXp) in unsaved) changed |=
                        current.Award(queued, queuedSlot, queuedXp);
                // The file is written even when nothing changed if the main file is missing, so a
                // profile recovered from .tmp or .bak becomes the main file again.
                if (changed || !File.Exists(path))
                {
                    Fault?.Invoke("save.temp");
                    using (var temp = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write,
                        FileShare.None))
                    using (var writer = new StreamWriter(temp))
                    {
                        writer.Write(JsonUtility.ToJson(current));
                        writer.Flush();
                        // A crash must not publish an empty career.
                        temp.Flush(flushToDisk: true);
                    }
                    Fault?.Invoke("save.replace");
                    if (File.Exists(path))
                    {
                        // The new file replaces the main file and the previous main file becomes
                        // .bak, which Read can fall back to later.
                        File.Replace(path + ".tmp", path, path + ".bak");
                    }
                    else
                    {
                        File.Move(path + ".tmp", path);
                    }
                }
                unsaved.Clear();
                Profile = current;
                SaveError = null;
                // Reports whether this receipt made it into the saved profile. This is false if
                // the profile's own Award rejected it.
                return Profile.receipts.Contains(receipt);
            }
            catch (Exception error) when (
                error is IOException || error is UnauthorizedAccessException)
            {
                // The predicted profile is the in-memory Profile plus every queued award. The
                // queue is kept so that Retry can still persist it.
                var predicted = Profile.Clone();
                foreach (var (queued, slot, grantXp) in unsaved) predicted.Award(queued, slot, grantXp);
                Profile = predicted;
                SaveError = CareerProfile.NotSaved;
                return Profile.receipts.Contains(receipt);
            }
            catch (InvalidDataException)
            {
                // A corrupt file on disk blocks all further awards and retries until a new store
                // is created.
                Error = CareerProfile.Corrupt;
                return false;
            }
            finally { lockFile?.Dispose(); }
        }

        public bool Retry()
        {
            if (unsaved.Count > 0 && path != null && Error == null)
            {
                // Uses the last queued report's id as the receipt to report on. Write still
                // persists the whole queue.
                return Write(unsaved[unsaved.Count - 1].report.id);
            }
            return false;
        }

        public int Unsaved => unsaved.Count;
    }
}
