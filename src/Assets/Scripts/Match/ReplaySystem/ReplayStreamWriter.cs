/*
 * Streams a match replay to disk as a chunked file: Open writes the magic and a type 1 header
 * chunk into a part file, Append batches frames into type 2 chunks, Report adds type 3 chunks, and
 * FinishAsync writes a type 4 chunk and then renames the part file to its final name. Payloads are
 * built on the calling thread, and the file work runs later on MatchArchive's queue, so the
 * writer's fields are shared between the two. A second FinishAsync call rewrites the type 4 chunk
 * in the filed replay instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Torrinex
{
    /// <summary>
    /// Builds the file layout as frames arrive, so only one window of a match is ever in
    /// memory.
    ///
    /// Frames are queued up and written in one go when the buffer fills, not once per
    /// frame.
    ///
    /// Every write goes through MatchArchive.Enqueue. Nothing else touches the file.
    /// </summary>
    public sealed class ReplayStreamWriter
    {
        /// <summary>
        /// Part paths of writers whose file is not yet filed. Open adds an entry, and filing,
        /// discarding or a failed job removes it.
        /// </summary>
        static readonly HashSet<string> active = new HashSet<string>();

        readonly string partPath;
        readonly string finalPath;
        readonly List<MatchFrame> buffer = new List<MatchFrame>();

        bool finished;
        bool failed;
        /// <summary>
        /// Time of the first frame in the current buffer, used to measure how much match time the
        /// buffer spans.
        /// </summary>
        float bufferStart;
        FileStream file;

        public string PartPath { get { return partPath; } }
        public string FinalPath { get { return finalPath; } }

        public bool Finished
        {
            get { return finished; }
            private set { finished = value; }
        }

        public bool Failed
        {
            get { return failed; }
            private set { failed = value; }
        }

        /// <summary>
        /// Called outside the writer's queue, so the set is locked.
        /// </summary>
        public static bool IsActive(string path)
        {
            lock (active) return active.Contains(path);
        }

        ReplayStreamWriter(string folder, string id)
        {
            finalPath = Path.Combine(folder, MatchReplay.FilePrefix + id + MatchReplay.FileExtension);
            partPath = FinalPath + MatchReplay.PartExtension;
        }

        public static ReplayStreamWriter Open(MatchReplayData data, string folder = null)
        {
            folder = folder ?? MatchArchive.Folder;
            // The id must be 32 hex digits without hyphens (the "N" GUID format) because it
            // becomes part of the file name. Anything else stops here, before a file or set entry
            // exists.
            if (!Guid.TryParseExact(data.report.id, "N", out _))
                throw new InvalidDataException("Replay identity missing.");

            var writer = new ReplayStreamWriter(folder, data.report.id);
            // Registered before the queued creation runs, so IsActive already reports the part
            // while its file is pending.
            lock (active) active.Add(writer.PartPath);

            // Serialized here rather than in the queued job, so the header reflects the data at
            // open time.
            byte[] header = ReplayStream.HeaderPayload(data.Snapshot());
            writer.Run(() =>
            {
                Directory.CreateDirectory(folder);
                writer.file = new FileStream(writer.PartPath, FileMode.Create,
                    FileAccess.ReadWrite, FileShare.Read);
                ReplayStream.WriteMagic(writer.file);
                ReplayStream.WriteChunk(writer.file, 1, header);
                writer.file.Flush(true);
                return writer.PartPath;
            });
            return writer;
        }

        public void Append(MatchFrame frame)
        {
            if (Finished || Failed) return;
            if (buffer.Count == 0) bufferStart = frame.time;
            buffer.Add(frame);
            // For example, a buffer that starts at time 10.0 flushes when a frame at 11.0 arrives,
            // or on the 512th frame, whichever comes first.
            if (frame.time - bufferStart >= 1f ||
                buffer.Count >= 512)
                Flush();
        }

        void Flush()
        {
            if (buffer.Count == 0) return;
            // The queued job gets its own array, since the buffer keeps filling on the caller's
            // side before the job runs.
            var frames = buffer.ToArray();
            buffer.Clear();
            Run(() =>
            {
                Write(2, ReplayStream.FramesPayload(frames));
                return PartPath;
            });
        }

        public void Report(MatchReport report)
        {
            if (Finished || Failed) return;
            // The copy keeps the worker off objects the caller may still change.
            byte[] payload = ReplayStream.ReportPayload(report.Copy());
            Run(() =>
            {
                Write(3, payload);
                return PartPath;
            });
        }

        public Task<string> FinishAsync(MatchReplayData data)
        {
            // Buffered frames are queued ahead of the footer, so they land before it in the file.
            Flush();
            byte[] footer = ReplayStream.HeaderPayload(data.Snapshot());
            var summary = MatchReplaySummary.From(data.Snapshot());
            // Finished is true here only after an earlier FinishAsync or DiscardAsync. The job
            // then edits the file at FinalPath instead of the closed part.
            bool rewrite = Finished;
            Finished = true;
            return Run(() =>
            {
                if (rewrite)
                {
                    // Already filed: replace the result chunk in the filed replay.
                    using (var rewritten = new FileStream(FinalPath, FileMode.Open,
                        FileAccess.ReadWrite, FileShare.Read))
                    {
                        long offset = -1;
                        // The last type 4 chunk found wins. Everything from its start onward is
                        // cut off and replaced, and a file without one gets the chunk appended at
                        // its end.
                        foreach (var part in ReplayStream.Scan(rewritten, _ => false, out _))
                            if (part.type == 4) offset = part.offset;
                        if (offset < 0) offset = rewritten.Length;

                        rewritten.SetLength(offset);
                        rewritten.Seek(offset, SeekOrigin.Begin);
                        ReplayStream.WriteChunk(rewritten,
                            4, footer);
                        rewritten.Flush(true);
                    }
                }
                else
                {
                    Write(4, footer);
                    file.Flush(true);
                    file.Dispose();
                    file = null;
                    // Replaces an existing file of that name, and otherwise renames the part. The
                    // path leaves the active set only after the move.
                    if (File.Exists(FinalPath)) File.Replace(PartPath, FinalPath, null);
                    else File.Move(PartPath, FinalPath);
                    lock (active) active.Remove(PartPath);
                }

                ReplayIndex.TryWriteSidecar(FinalPath, summary);
                return FinalPath;
            });
        }

        /// <summary>
        /// Closes a part without filing it as a replay.
        /// </summary>
        public Task<string> DiscardAsync()
        {
            // Frames still in the buffer are dropped, and Finished stops later Append and Report
            // calls from queuing work.
            buffer.Clear();
            Finished = true;
            return Run(() =>
            {
                file?.Dispose();
                file = null;
                lock (active) active.Remove(PartPath);
                if (File.Exists(PartPath)) File.Delete(PartPath);
                return null;
            });
        }

        void Write(byte type, byte[] payload)
        {
            // Reached once filing, discarding or a failure has closed the stream.
            if (file == null) throw new IOException("Replay file closed.");
            ReplayStream.WriteChunk(file, type, payload);
            file.Flush(true);
        }

        Task<string> Run(Func<string> work)
        {
            return MatchArchive.Enqueue(() =>
            {
                // After any job fails, every later job for this writer faults here without
                // touching the file.
                if (Failed) throw new IOException("Replay file failed earlier.");
                try { return work(); }
                catch
                {
                    // The failure closes the file and clears the active entry, then rethrows so
                    // the returned task faults. Later Append and Report calls return early.
                    Failed = true;
                    try { file?.Dispose(); } catch { }
                    file = null;
                    lock (active) active.Remove(PartPath);
                    throw;
                }
            });
        }
    }
}
