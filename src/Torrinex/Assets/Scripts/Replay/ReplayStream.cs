/*
 * Writes and reads a chunked replay file made of an 8-byte magic followed by chunks, each laid out
 * as a type byte, an Int32 length, the payload, and a CRC-32 over that header and payload. The
 * header chunk holds the match settings as JSON, frame chunks hold gzip-compressed frame records
 * behind an uncompressed 12-byte counter, report chunks hold interim reports, and the footer holds
 * the final data. Scan walks the chunks once and stops at the first truncated, malformed or
 * CRC-failing chunk, so every reader works from the valid prefix. Read rebuilds every frame, while
 * Summarize and CountFrames read only the counters, and RewriteReport replaces the footer in
 * place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace Torrinex
{
    // EMBRPL3 starts with a durable header, then complete frame chunks and, after the match, a footer.
    // A capture can stop at any point; Read rebuilds the frame list from every valid chunk instead of
    // needing the entire recording in memory or a JSON close brace at the end.
    public static class ReplayStream
    {
        /// <summary>
        /// Eight ASCII bytes including the newline; IsStream and Scan compare exactly these eight.
        /// </summary>
        public const string Magic = "EMBRPL3\n";
        /// <summary>
        /// Scan treats any type outside 1..4 as the end of the valid chunks.
        /// </summary>
        public const byte HeaderChunk = 1, FramesChunk = 2, ReportChunk = 3, FooterChunk = 4;
        public const string PartExtension = ".emberreplay.part";
        /// <summary>
        /// Payload cap that WriteChunk enforces and Scan also applies when reading; the per-record
        /// cap bounds each frame's JSON on both write and read.
        /// </summary>
        const int MaximumChunkBytes = 64 * 1024 * 1024;
        const int MaximumRecordBytes = 2 * 1024 * 1024;

        static readonly uint[] table = Crc();
        static uint[] Crc()
        {
            var result = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                // Builds the usual reflected CRC-32 lookup table, one entry per byte value, once
                // when the type initializes.
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320U ^ (c >> 1) : c >> 1;
                result[n] = c;
            }
            return result;
        }
        /// <summary>
        /// The seed continues an earlier CRC, so Crc32(payload, seed: Crc32(header)) equals the CRC
        /// of the header followed by the payload; chunks are checked this way without joining the
        /// buffers.
        /// </summary>
        public static uint Crc32(byte[] data, int offset, int count, uint seed = 0)
        {
            uint value = seed ^ uint.MaxValue;
            for (int i = offset; i < offset + count; i++) value = table[(value ^ data[i]) & 0xFF] ^ (value >> 8);
            return value ^ uint.MaxValue;
        }

        /// <summary>
        /// Returns false for a file shorter than eight bytes or with other leading bytes; a file
        /// that cannot be opened throws.
        /// </summary>
        public static bool IsStream(string path)
        {
            using (var file = File.OpenRead(path))
            {
                var magic = new byte[8]; return file.Read(magic, 0, 8) == 8 && Encoding.ASCII.GetString(magic) == Magic;
            }
        }

        public static void WriteMagic(Stream stream) => stream.Write(Encoding.ASCII.GetBytes(Magic), 0, 8);

        /// <summary>
        /// An oversized payload throws before anything is written, so no partial chunk is left; the
        /// length and CRC use BitConverter, and so the machine's byte order.
        /// </summary>
        public static void WriteChunk(Stream stream, byte type, byte[] payload)
        {
            if (payload.Length > MaximumChunkBytes) throw new InvalidDataException("Replay chunk is implausibly large.");
            var header = new byte[5]; header[0] = type;
            BitConverter.GetBytes(payload.Length).CopyTo(header, 1);
            uint crc = Crc32(payload, 0, payload.Length, Crc32(header, 0, 5));
            stream.Write(header, 0, 5); stream.Write(payload, 0, payload.Length);
            stream.Write(BitConverter.GetBytes(crc), 0, 4);
        }

        // Everything except frames.
        public static byte[] HeaderPayload(MatchReplayData data)
        {
            // Copies every field except frames, keeping the JSON small, forces version 3 and turns
            // null strings and arrays into empty ones; RewriteReport also uses this to build
            // footers.
            var copy = new MatchReplayData
            {
                version = 3, captureRate = data.captureRate, report = data.report, goalRadius = data.goalRadius,
                ceiling = data.ceiling, firstPalette = data.firstPalette, secondPalette = data.secondPalette,
                firstLook = data.firstLook ?? new string[0], secondLook = data.secondLook ?? new string[0],
                firstSkin = data.firstSkin ?? "", secondSkin = data.secondSkin ?? "",
                field = data.field, hoops = data.hoops, pads = data.pads, padLayout = data.padLayout,
                recorderSlot = data.recorderSlot, protocol = data.protocol,
                firstAccount = data.firstAccount ?? "", secondAccount = data.secondAccount ?? "",
                gameVersion = data.gameVersion ?? "", matchKind = data.matchKind,
                participants = data.participants, match = data.match ?? new ReplayMatchInfo()
            };
            return Encoding.UTF8.GetBytes(JsonUtility.ToJson(copy));
        }

        /// <summary>
        /// Layout: first frame time, last frame time and frame count as raw 4-byte values, then a
        /// gzip stream of records, each an Int32 length plus UTF-8 JSON. Summarize and CountFrames
        /// read the 12-byte prefix without inflating; an empty list throws.
        /// </summary>
        public static byte[] FramesPayload(IReadOnlyList<MatchFrame> frames)
        {
            if (frames.Count == 0) throw new InvalidDataException("Frame chunk is empty.");
            using (var memory = new MemoryStream())
            {
                memory.Write(BitConverter.GetBytes(frames[0].time), 0, 4);
                memory.Write(BitConverter.GetBytes(frames[frames.Count - 1].time), 0, 4);
                memory.Write(BitConverter.GetBytes(frames.Count), 0, 4);
                // Fastest level: a chunk is written during a match instead of hundreds of
                // milliseconds after it.
                using (var gzip = new GZipStream(memory, CompressionLevel.Fastest, true))
                using (var records = new BinaryWriter(gzip, Encoding.UTF8))
                {
                    foreach (var source in frames)
                    {
                        // ReadFrames uses hasVisuals to set visuals back to null after parsing.
                        var frame = source; frame.hasVisuals = frame.visuals != null;
                        byte[] json = Encoding.UTF8.GetBytes(JsonUtility.ToJson(frame));
                        if (json.Length > MaximumRecordBytes) throw new InvalidDataException("Replay frame is too large.");
                        records.Write(json.Length); records.Write(json);
                    }
                }
                // The gzip writer is disposed before ToArray, so its final block is flushed, and
                // leaveOpen keeps the memory stream usable.
                return memory.ToArray();
            }
        }

        public static byte[] ReportPayload(MatchReport report) => Encoding.UTF8.GetBytes(JsonUtility.ToJson(report));

        /// <summary>
        /// offset is the position of the type byte; payload stays null for chunks the caller chose
        /// not to load.
        /// </summary>
        public struct Chunk { public byte type; public long offset; public int length; public byte[] payload; }

        // Scans the chunk list once, loading the payloads of the requested chunk types only. The
        // index uses this to count frames without loading every JSON record.
        public static List<Chunk> Scan(Stream stream, Func<byte, bool> load, out bool intact)
        {
            // Bad magic throws, but damage further on just ends the list. intact is true when the
            // chunks reach exactly the end of the file, even without a footer, or when a footer is
            // the last thing in it. Unloaded chunks are skipped by seeking, and their CRC is not
            // checked.
            var result = new List<Chunk>(); intact = false;
            var magic = new byte[8];
            if (stream.Read(magic, 0, 8) != 8 || Encoding.ASCII.GetString(magic) != Magic)
                throw new InvalidDataException("Replay has an invalid stream header.");
            var header = new byte[5]; var crcBytes = new byte[4];
            while (true)
            {
                long offset = stream.Position; if (stream.Length - offset == 0) { intact = true; break; }
                if (stream.Read(header, 0, 5) != 5) break;
                int length = BitConverter.ToInt32(header, 1); byte type = header[0];
                // The whole payload plus its 4 CRC bytes must already be on disk, so a
                // half-written chunk ends the scan.
                if (length < 0 || length > MaximumChunkBytes || type < HeaderChunk || type > FooterChunk || stream.Length - stream.Position < length + 4) break;
                var chunk = new Chunk { type = type, offset = offset, length = length };
                if (load(type))
                {
                    chunk.payload = new byte[length];
                    int got = 0;
                    while (got < length) { int read = stream.Read(chunk.payload, got, length - got); if (read <= 0) break; got += read; }
                    if (got != length || stream.Read(crcBytes, 0, 4) != 4) break;
                    if (BitConverter.ToUInt32(crcBytes, 0) != Crc32(chunk.payload, 0, length, Crc32(header, 0, 5)))
                        break;     // Corrupt, probably a crash between writes. Open the intact prefix.
                }
                else stream.Seek(length + 4, SeekOrigin.Current);
                // A chunk is added only after it passes these checks, so the list always stops
                // just before the first bad chunk.
                result.Add(chunk);
                // Bytes left after a footer leave intact false.
                if (type == FooterChunk) { intact = stream.Position == stream.Length; break; }
            }
            return result;
        }

        public static bool RewriteReport(string path, System.Func<MatchReplayData, bool> update)
        {
            // Returns false when the file is not a stream, has no footer, the footer does not
            // parse with a report, or update returns false; the last footer found is the one
            // replaced.
            if (!IsStream(path)) return false;
            using (var file = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                Chunk footerChunk = default; bool found = false;
                foreach (var chunk in Scan(file, type => type == FooterChunk, out bool _))
                    if (chunk.type == FooterChunk) { footerChunk = chunk; found = true; }
                if (!found) return false;
                var data = JsonUtility.FromJson<MatchReplayData>(Encoding.UTF8.GetString(footerChunk.payload));
                if (!(data != null && data.report != null && update(data))) return false;
                var repaired = HeaderPayload(data);
                // Truncating at the old footer first leaves no stale tail behind a shorter new
                // footer, so Scan still sees a file that ends on its footer.
                file.SetLength(footerChunk.offset);
                file.Seek(footerChunk.offset, SeekOrigin.Begin);
                WriteChunk(file, FooterChunk, repaired);
                // Flush(true) reaches the disk before the sidecar summary is rebuilt from the
                // file.
                file.Flush(true);
            }
            ReplayIndex.TryWriteSidecar(path, Summarize(path));
            return true;
        }

        public static MatchReplayData Read(string path, out bool finished)
        {
            // The first valid chunk must be the header; frames from every frame chunk are appended
            // in file order. A footer with a report overrides report and looks, plus participants,
            // accounts and skins when those are non-empty; without one, the last report chunk is
            // used and is marked incomplete.
            using (var file = File.OpenRead(path))
            {
                var chunks = Scan(file, _ => true, out bool _);
                if (chunks.Count == 0 || chunks[0].type != HeaderChunk) throw new InvalidDataException("Replay header is missing.");
                var data = JsonUtility.FromJson<MatchReplayData>(Encoding.UTF8.GetString(chunks[0].payload));
                if (data == null) throw new InvalidDataException("Replay header is unreadable.");
                data.frames = new List<MatchFrame>();
                MatchReport streamed = null;
                finished = false;
                foreach (var chunk in chunks)
                {
                    if (chunk.type == FramesChunk) ReadFrames(chunk.payload, data.frames);
                    else if (chunk.type == ReportChunk) streamed = JsonUtility.FromJson<MatchReport>(Encoding.UTF8.GetString(chunk.payload));
                    else if (chunk.type == FooterChunk)
                    {
                        var last = JsonUtility.FromJson<MatchReplayData>(Encoding.UTF8.GetString(chunk.payload));
                        if (last != null && last.report != null)
                        {
                            data.report = last.report; data.firstLook = last.firstLook; data.secondLook = last.secondLook;
                            finished = true;
                            if (last.participants != null && last.participants.Length > 0) data.participants = last.participants;
                            if (!string.IsNullOrEmpty(last.firstAccount)) data.firstAccount = last.firstAccount;
                            if (!string.IsNullOrEmpty(last.secondAccount)) data.secondAccount = last.secondAccount;
                            if (!string.IsNullOrEmpty(last.firstSkin)) data.firstSkin = last.firstSkin;
                            if (!string.IsNullOrEmpty(last.secondSkin)) data.secondSkin = last.secondSkin;
                        }
                    }
                    // Checked after each chunk, so reading stops as soon as the running total
                    // passes 180001.
                    if (data.frames.Count > 180001) throw new InvalidDataException("Replay contains too many frames.");
                }
                if (!finished)
                {
                    if (streamed != null) data.report = streamed;
                    data.report.complete = false;
                    if (data.frames.Count > 0)
                    {
                        var last = data.frames[data.frames.Count - 1];
                        // Example: last frame at 93.4 s with scores 2 and 1 gives duration 93.4
                        // and score [2, 1].
                        data.report.duration = last.time;
                        if (data.report.score != null && data.report.score.Length == 2) { data.report.score[0] = last.firstScore; data.report.score[1] = last.secondScore; }
                    }
                }
                return data;
            }
        }

        static void ReadFrames(byte[] payload, List<MatchFrame> frames)
        {
            // Any inconsistency inside a chunk throws, unlike Scan, so a CRC-valid chunk with bad
            // contents stops the whole Read.
            if (payload.Length < 12) throw new InvalidDataException("Frame chunk is truncated.");
            // The count sits at byte 8 and the compressed records begin at byte 12; the two times
            // before it are not read here.
            int count = BitConverter.ToInt32(payload, 8);
            if (count < 1 || count > 180001) throw new InvalidDataException("Frame chunk count is implausible.");
            using (var source = new MemoryStream(payload, 12, payload.Length - 12))
            using (var plain = new GZipStream(source, CompressionMode.Decompress))
            using (var reader = new BinaryReader(plain, Encoding.UTF8))
            {
                for (int i = 0; i < count; i++)
                {
                    int length = reader.ReadInt32();
                    if (length < 1 || length > MaximumRecordBytes) throw new InvalidDataException("Replay frame length is invalid.");
                    byte[] json = reader.ReadBytes(length);
                    if (json.Length != length) throw new InvalidDataException("Frame chunk ends early.");
                    var frame = JsonUtility.FromJson<MatchFrame>(Encoding.UTF8.GetString(json));
                    // When hasVisuals is set, the parsed visuals are run through Validate before
                    // the frame is kept.
                    if (!frame.hasVisuals) frame.visuals = null; frame.visuals?.Validate(); frames.Add(frame);
                }
            }
        }

        // The library reads the header, the frame chunk counters, the report and the footer.
        // Never parse or allocate the potentially large frame list merely to draw a list row.
        public static MatchReplaySummary Summarize(string path)
        {
            // Loads every chunk except frame payloads; for each frame chunk it seeks past the
            // 5-byte chunk header and reads the counter. lastTime is the end time of the last
            // frame chunk. A report chunk replaces the report, and a footer replaces all the data
            // but inherits header accounts it lacks.
            using (var file = File.OpenRead(path))
            {
                var chunks = Scan(file, type => type != FramesChunk, out bool _);
                if (chunks.Count == 0 || chunks[0].type != HeaderChunk) throw new InvalidDataException("Replay header is missing.");
                var data = JsonUtility.FromJson<MatchReplayData>(Encoding.UTF8.GetString(chunks[0].payload));
                if (data == null || data.report == null) throw new InvalidDataException("Replay header is unreadable.");
                bool finished = false; float lastTime = 0f; int frames = 0;
                var counter = new byte[12];
                foreach (var chunk in chunks)
                {
                    if (chunk.type == FramesChunk)
                    {
                        file.Seek(chunk.offset + 5, SeekOrigin.Begin);
                        if (file.Read(counter, 0, 12) == 12) { lastTime = BitConverter.ToSingle(counter, 4); frames += BitConverter.ToInt32(counter, 8); }
                    }
                    else if (chunk.type == ReportChunk)
                    {
                        var streamed = JsonUtility.FromJson<MatchReport>(Encoding.UTF8.GetString(chunk.payload));
                        if (streamed != null) data.report = streamed;
                    }
                    else if (chunk.type == FooterChunk)
                    {
                        var last = JsonUtility.FromJson<MatchReplayData>(Encoding.UTF8.GetString(chunk.payload));
                        if (last != null && last.report != null)
                        {
                            if (string.IsNullOrEmpty(last.firstAccount)) last.firstAccount = data.firstAccount;
                            if (string.IsNullOrEmpty(last.secondAccount)) last.secondAccount = data.secondAccount;
                            data = last; finished = true;
                        }
                    }
                }
                // Fewer than two frames throws, matching Build, which needs frame pairs.
                if (frames < 2) throw new InvalidDataException("Replay has too few frames.");
                if (data.report.names == null) data.report.names = new[] { FirstOfflinePlayer.DefaultFirstName, FirstOfflinePlayer.DefaultSecondName };
                // Duration is the larger of the last frame time and, when finished, the footer's
                // duration: 120.0 and 121.5 give 121.5, and an unfinished file gives 120.0.
                return ReplayIndex.Build(data, Mathf.Max(lastTime, finished ? data.report.duration : 0f), finished);
            }
        }

        public static int CountFrames(string path)
        {
            using (var file = File.OpenRead(path))
            {
                int total = 0; var counter = new byte[12];
                // No payload is loaded, so no CRC is checked here; the count is the sum of the
                // counters in the frame chunks that pass the structural checks.
                foreach (var chunk in Scan(file, type => false, out bool _))
                    if (chunk.type == FramesChunk)
                    {
                        file.Seek(chunk.offset + 5, SeekOrigin.Begin);
                        if (file.Read(counter, 0, 12) == 12) total += BitConverter.ToInt32(counter, 8);
                    }
                return total;
            }
        }
    }
}
