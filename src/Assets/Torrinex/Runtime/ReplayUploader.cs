/*
 * Finds replay files in a folder, records them in a persistent upload queue, and uploads one due
 * entry per Step call through an IReplayTransport. Step may first rescan: Discover reads the disk
 * on a worker thread and Apply merges the result into the queue on the caller. The chosen entry is
 * held back while it is awaiting a result or still settling, and is re-hashed whenever its size or
 * timestamp changed. Share then declares the file, sends paced blocks and the block list, and
 * commits. Handle and Failed turn server replies into entry state, retry times and a shared
 * offline window, while the evidence fields record the current stage for EmitEvidence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Torrinex
{
	/// <summary>
	/// The replay submission pipeline. Files are recorded offline; uploads are serialized, cancellable, and resumable block by block.
	/// </summary>
	public sealed class ReplayUploader
	{
		/// <summary>Largest size of one block. The server's init reply may ask for a smaller one.</summary>
		public const int BlockLimit = 4 * 1024 * 1024;

		/// <summary>How long a recently written file that still awaits its match result is held back.</summary>
		public static readonly TimeSpan ResultWait = TimeSpan.FromMinutes(5);

		private readonly ReplayUploadQueue queue;
		private readonly string folder;
		private readonly IReplayTransport transport;
		private readonly Func<DateTime> clock;
		private readonly Func<bool> mayRun;
		/// <summary>
		/// Deadline in injected-clock ticks; Step does nothing until Now passes it. Failed sets it,
		/// and a 200 reply in Handle or Reconnected clears it.
		/// </summary>
		private long offlineUntil;
		/// <summary>
		/// Clock ticks of the last Apply; Step rescans once ScanInterval has passed since then.
		/// </summary>
		private long scannedAt;
		/// <summary>
		/// Count of consecutive failures with no HTTP status or a 5xx status, used by Failed as the
		/// backoff exponent.
		/// </summary>
		private int offlineStreak;

		/// <summary>
		/// Entry most recently picked by Step; EmitEvidence sends nothing until this is set.
		/// </summary>
		private ReplayUploadEntry evidenceEntry;
		/// <summary>
		/// Counts gathered since the last EmitEvidence call, which resets both after sending.
		/// </summary>
		private int completedSinceEvidence, failuresSinceEvidence;
		/// <summary>
		/// Clock ticks of the last accepted block or completion, reset to 0 when Step moves to a
		/// different entry.
		/// </summary>
		private long progressAt;
		private string evidenceStage = caa.eei.bhm(), evidenceRequestId = caa.eei.E(), lastOutcome = caa.eei.bhm();
		private int evidenceHttp;

		public ReplayUploadQueue Queue => queue;

		/// <summary>
		/// Compares wall-clock UTC ticks against offlineUntil, which is written in injected-clock
		/// ticks.
		/// </summary>
		public bool Offline => DateTime.UtcNow.Ticks < offlineUntil;

		/// <summary>
		/// Pacing rate for Share; it must be positive for the pace computation to yield a finite
		/// wait.
		/// </summary>
		public long BytesPerSecond = 1024 * 1024;

		/// <summary>
		/// A file written more recently than this is deferred; the same span is the retry delay
		/// when a file changes while it is being hashed.
		/// </summary>
		public TimeSpan SettleTime = TimeSpan.FromSeconds(60);

		public TimeSpan ScanInterval = TimeSpan.FromMinutes(5);

		public Func<TimeSpan, CancellationToken, Task> Delay = (t, c) => Task.Delay(t, c);

		public Func<string, ReplayRecord> Describe = ReplayRecord.Describe;

		/// <summary>Whether a stream still awaits its match result.</summary>
		public Func<string, bool> AwaitingResult = path =>
			ReplayStream.IsStream(path) && ReplayStream.Summarize(path).resultConfirmation == caa.eei.gs();

		public Func<string, string> Classify = ReplaySharing.Classify;

		/// <summary>Whether a file has been restored onto this install.</summary>
		public Func<string, bool> Restored = _ => false;

		public string LastOutcome
		{
			get => lastOutcome;
			set => lastOutcome = value;
		}

		/// <summary>
		/// Age is checked first, so AwaitingResult, which may read the file, is skipped for older
		/// files; a file written 2 minutes ago that is still awaiting is held, but at 6 minutes it
		/// is released whatever its result.
		/// </summary>
		private bool HoldsForResult(string path, DateTime written) =>
			clock() - written < ResultWait && AwaitingResult(path);

		public void ClearEvidence()
		{
			evidenceEntry = null;
			completedSinceEvidence = failuresSinceEvidence = 0;
			progressAt = 0;
			evidenceStage = caa.eei.bhm();
			evidenceRequestId = caa.eei.E();
			evidenceHttp = 0;
			LastOutcome = caa.eei.bhm();
		}

		/// <summary>
		/// Reported bytes are capped at the file size because the last block may be short; a 10 MB
		/// file with 4 MB blocks and 3 blocks sent reports 10 MB, not 12 MB.
		/// </summary>
		public void EmitEvidence(bool paused, Action<Dictionary<string, object>> send)
		{
			if (evidenceEntry == null) return;
			var entry = evidenceEntry;
			send(new Dictionary<string, object>
			{
				[caa.eei.bhN()] = entry.sha256,
				[caa.eei.BZg()] = entry.state,
				[caa.eei.bhn()] = paused,
				[caa.eei.BYc()] = evidenceStage,
				[caa.eei.bhO()] = evidenceHttp,
				[caa.eei.bho()] = evidenceRequestId,
				[caa.eei.bhP()] = entry.bytes,
				[caa.eei.bhp()] = Math.Min(entry.bytes, (long) entry.blocksSent * entry.blockBytes),
				[caa.eei.bhQ()] = entry.blocksSent,
				[caa.eei.bhq()] = entry.attempts,
				[caa.eei.bhR()] = entry.retryAtTicks,
				[caa.eei.bhr()] = progressAt,
				[caa.eei.bhS()] = completedSinceEvidence,
				[caa.eei.bhs()] = failuresSinceEvidence,
				[caa.eei.bhT()] = caa.eei.bht()
			});
			// Reset only after send returns, so each report covers the interval since the previous
			// one; if send throws, the counts carry over.
			completedSinceEvidence = failuresSinceEvidence = 0;
		}

		/// <summary>
		/// Starts true so the first Step scans before picking an entry.
		/// </summary>
		private bool scanDue = true;

		public ReplayUploader(ReplayUploadQueue queue, string folder, IReplayTransport transport, Func<DateTime> clock,
			Func<bool> mayRun = null)
		{
			this.queue = queue;
			this.folder = folder;
			this.transport = transport;
			this.clock = clock;
			this.mayRun = mayRun ?? (() => true);
		}

		/// <summary>
		/// Retry times, scannedAt and offlineUntil are all stored in these ticks.
		/// </summary>
		private long Now => clock().Ticks;

		/// <summary>Requests a folder scan on the next step, e.g. after a replay was completed.</summary>
		public void Notice(string path) => scanDue = true;

		/// <summary>Re-engages a previously suppressed remote service.</summary>
		public void Reconnected()
		{
			// Clears the backoff and makes entries that carry the note Failed stores for network
			// or 5xx failures due at once; the queue is not saved here.
			offlineUntil = 0;
			offlineStreak = 0;
			foreach (var e in Queue.Entries)
			{
				if (e.note == caa.eei.IR())
					e.retryAtTicks = 0;
			}
		}

		/// <summary>
		/// file holds only the name. read false means the queue is left alone for that file this
		/// time, and a non-null reason makes Apply skip the file with that reason.
		/// </summary>
		public struct Found
		{
			public string file, reason;
			public long bytes, modified;
			public bool read;
		}

		/// <summary>
		///	Folder discovery, runs off thread
		/// </summary>
		public List<Found> Discover(HashSet<string> known)
		{
			// Touches only the disk and the given name set, never the queue, so Step can run it on
			// a worker thread.
			var list = new List<Found>();
			if (!Directory.Exists(folder))
				return list;
			foreach (var path in Directory.GetFiles(folder, caa.eei.BpP()))
			{
				var name = Path.GetFileName(path);
				// Already queued names are listed unread so Apply still counts them as present
				// without reading them again.
				if (known.Contains(name))
				{
					list.Add(new Found {file = name});
					continue;
				}
				if (Restored(name))
				{
					list.Add(new Found { file = name, read = true, reason = caa.eei.FD() });
					continue;
				}
				try
				{
					var info = new FileInfo(path);
					// Held files are listed unread, so a later scan picks them up once ResultWait
					// has passed.
					list.Add(HoldsForResult(path, info.LastWriteTimeUtc)
						? new Found {file = name}
						: new Found
						{
							file = name,
							read = true,
							bytes = info.Length,
							modified = info.LastWriteTimeUtc.Ticks,
							reason = Classify(path)
						});
				}
				catch (System.Exception e) when (e is IOException || e is UnauthorizedAccessException)
				{
					// `retry` next scan
					list.Add(new Found {file = name});
				}
				catch (System.Exception e) when (e is InvalidDataException || e is ArgumentException)
				{
					// unreadable: skipped
					list.Add(new Found {file = name, read = true, reason = caa.eei.bhU()});
				}
			}
			return list;
		}

		public void Apply(List<Found> found)
		{
			scannedAt = Now;
			scanDue = false;
			// A fresh queue passes seeding to Add and starts changed as true, so even an empty
			// first scan saves.
			var seeding = Queue.Fresh;
			var changed = seeding;
			var folderHas = new HashSet<string>(found.Select(f => f.file));
			var skips = new Dictionary<string, int>();
			foreach (var f in found)
			{
				var entry = Queue.Find(f.file);
				// Only a file that is unknown and was fully read is added or skipped; skipped
				// files are counted by reason for the log line below.
				if (entry == null && f.read)
				{
					if (f.reason != null)
					{
						Queue.Skip(f.file, f.reason);
						skips[f.reason] = skips.TryGetValue(f.reason, out var n) ? n + 1 : 1;
					}
					else
						Queue.Add(f.file, f.bytes, f.modified, seeding);
					changed = true;
				}
				else if (entry != null && entry.state != caa.eei.Ib() && Restored(f.file))
				{
					// A queued file that is now restored takes the same state and note Step gives
					// restored files, unless it already has that state.
					entry.state = caa.eei.Ib();
					entry.note = caa.eei.FD();
					changed = true;
				}
				else if (entry != null && entry.state == caa.eei.ZD())
				{
					// An entry in the state used for vanished files is back on disk, so it returns
					// to the state the absence check below watches and becomes due at once.
					entry.state = caa.eei.bhL();
					entry.retryAtTicks = 0;
					changed = true;
				}
			}
			// Entries in the watched state whose file is absent from this scan move to the
			// vanished state, the same one Step sets when a file is gone at upload time.
			foreach (var entry in Queue.Entries)
			{
				if (entry.state == caa.eei.bhL() && !folderHas.Contains(entry.file))
				{
					entry.state = caa.eei.ZD();
					changed = true;
				}
			}
			if (skips.Count > 0)
				Debug.Log(caa.eei.bhu() + skips.Values.Sum() + caa.eei.bhV()
					+ string.Join(caa.eei.jk(), skips.Select(kv => kv.Value + caa.eei.Bq() + kv.Key)) + caa.eei.Pc());
			if (changed)
				Queue.Save();
		}

		/// <summary>
		/// Synchronous form of the scan Step performs in two halves.
		/// </summary>
		public void Scan() => Apply(Discover(Queue.Known()));

		/// <summary>
		/// Handles at most one entry per call and returns a status string; early exits happen
		/// before any upload work begins.
		/// </summary>
		public async Task<string> Step(CancellationToken token)
		{
			if (!mayRun()) return caa.eei.bhn();
			if (Now < offlineUntil) return caa.eei.CMr();
			// mayRun is checked again after the awaited discovery because permission may have been
			// withdrawn while it ran.
			if (scanDue || Now - scannedAt >= ScanInterval.Ticks)
			{
				var known = Queue.Known();
				// The known set is taken before Task.Run so the worker thread never reads the
				// queue.
				var found = await Task.Run(() => Discover(known), token);
				if (!mayRun()) return caa.eei.bhn();
				Apply(found);
			}
			var entry = queue.Next(Now);
			if (entry == null) return caa.eei.bhm();
			// Switching entries resets the per-entry evidence, but not the counters, which belong
			// to the reporting interval.
			if (evidenceEntry != entry)
			{
				evidenceEntry = entry;
				progressAt = 0;
				evidenceRequestId = caa.eei.E();
				evidenceHttp = 0;
				evidenceStage = caa.eei.Bii();
			}
			var path = Path.Combine(folder, entry.file);
			if (!File.Exists(path))
			{
				entry.state = caa.eei.ZD();
				queue.Save();
				return caa.eei.ZD();
			}
			if (Restored(entry.file))
			{
				entry.state = caa.eei.Ib();
				entry.note = caa.eei.FD();
				queue.Save();
				return caa.eei.FD();
			}
			var info = new FileInfo(path);
			try
			{
				// An error raised while reading the stream to check it is treated like a hold, so
				// the entry is retried in 15 seconds.
				if (HoldsForResult(path, info.LastWriteTimeUtc)) return Later(entry, TimeSpan.FromSeconds(15), caa.eei.CMS());
			}
			catch (System.Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException || e is ArgumentException)
			{
				return Later(entry, TimeSpan.FromSeconds(15), caa.eei.bhU());
			}
			// Later's return value is dropped here so the caller sees the settling note as the
			// status.
			if (clock() - info.LastWriteTimeUtc < SettleTime)
			{
				Later(entry, SettleTime, caa.eei.CMs());
				return caa.eei.CMs();
			}
			string sha;
			string json;
			string fingerprint;
			long bytes;
			long modified;
			// Re-describe when the file no longer matches the stored size or timestamp, or when
			// sha256 holds the value Share and Handle store to force this.
			if (!info.Exists || info.Length != entry.bytes || info.LastWriteTimeUtc.Ticks != entry.modifiedTicks ||
			    entry.sha256 == caa.eei.E())
			{
				modified = info.LastWriteTimeUtc.Ticks;
				bytes = info.Length;
				try
				{
					(sha, json, fingerprint) = await Task.Run(() =>
					{
						var record = Describe(path);
						return (Hash(path), record.ToJson(), record.FingerprintValue());
					}, token);
				}
				catch (OperationCanceledException) { return caa.eei.bhn(); }
				catch (System.Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException || e is ArgumentException)
				{
					Later(entry, TimeSpan.FromDays(1), caa.eei.CMT() + e.Message);
					return caa.eei.bhU();
				}
				// The file must not have changed while it was read.
				info.Refresh();
				// Compared with the size and timestamp captured before reading, so a hash of
				// content that changed during the read is discarded.
				if (!info.Exists || info.Length != bytes || info.LastWriteTimeUtc.Ticks != modified)
				{
					Later(entry, SettleTime, caa.eei.CMs());
					return caa.eei.CMs();
				}
				entry.sha256 = sha;
				entry.bytes = bytes;
				entry.modifiedTicks = modified;
				entry.record = json;
				entry.fingerprint = fingerprint;
				// New content restarts at block 0 with a block size chosen afresh by the next
				// Share.
				entry.blocksSent = 0;
				entry.blockBytes = 0;
				queue.Save();
			}
			return await Share(entry, path, token);
		}

		private async Task<string> Share(ReplayUploadEntry entry, string path, CancellationToken token)
		{
			var declaration =
				caa.eei.CMk() + entry.sha256
				                + caa.eei.CMM() + entry.bytes + caa.eei.CMm() + entry.file + caa.eei.CMN() + entry.record + caa.eei.CMn()
				                + entry.fingerprint + caa.eei.CML();
			evidenceStage = caa.eei.CMK();
			// Handle sorts the reply: one status goes straight to commit with nothing to upload,
			// another with a url means upload, and anything else is returned as is.
			var init = await transport.Declare(declaration, token);
			evidenceHttp = init.http;
			evidenceRequestId = init.requestId;
			if (token.IsCancellationRequested) return caa.eei.bhn();
			var reply = Handle(entry, init);
			if (reply != caa.eei.bhw())
			{
				return reply == caa.eei.bhW() ? await Commit(entry, token) : reply;
			}
			// Block size is fixed once per content and kept across resumes so offsets of blocks
			// already sent stay valid; a request of 100 KB becomes 256 KB, and none becomes 4 MB.
			if (entry.blockBytes <= 0)
			{
				var pref = init.blockBytes > 0 ? init.blockBytes : BlockLimit;
				entry.blockBytes = Mathf.Clamp(pref, 256 * 1024, BlockLimit);
			}
			// Ceiling division: 10,000,000 bytes in 4,194,304-byte blocks gives 3 blocks, and an
			// empty file gives 0, so only the block list is sent.
			var total = (int) ((entry.bytes + entry.blockBytes - 1) / entry.blockBytes);
			// One buffer serves every block; n tells PutBlock how much of it is valid, since the
			// last block may be short.
			var buffer = new byte[entry.blockBytes];
			var started = DateTime.UtcNow;
			long sent = 0;
			for (var i = entry.blocksSent; i < total; i++)
			{
				if (token.IsCancellationRequested || !mayRun()) return caa.eei.bhn();
				// Recheck the file before each part.
				var info = new FileInfo(path);
				// A changed file clears the hash so the next Step re-describes it and resets
				// blocksSent.
				if (!info.Exists || info.Length != entry.bytes || info.LastWriteTimeUtc.Ticks != entry.modifiedTicks)
				{
					entry.sha256 = caa.eei.E();
					queue.Save();
					return caa.eei.CMO();
				}
				int n;
				try
				{
					n = await Task.Run(() =>
					{
						// Shared access lets the recorder keep writing or deleting the file while
						// a block is read.
						using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
						// The multiplication is done in long so offsets past 2 GB do not overflow
						// int.
						f.Seek(i * (long) entry.blockBytes, SeekOrigin.Begin);
						var read = 0;
						int r;
						// Read may return fewer bytes than asked, so the loop fills the buffer or
						// stops at end of file.
						while (read < buffer.Length && (r = f.Read(buffer, read, buffer.Length - read)) > 0)
							read += r;
						return read;
					}, token);
				}
				catch (OperationCanceledException) { return caa.eei.bhn(); }
				evidenceStage = caa.eei.CMo();
				evidenceRequestId = caa.eei.E();
				var put = await transport.PutBlock(init.url, BlockId(i), buffer, n, token);
				evidenceHttp = put;
				if (token.IsCancellationRequested) return caa.eei.bhn();
				// A 403 retries at once under its own note instead of counting as a failure.
				if (put == 403)
				{
					Later(entry, TimeSpan.Zero, caa.eei.CMP());
					return caa.eei.CMp();
				}
				if (put != 201)
					return Failed(entry, put, caa.eei.CMo());
				// Saved after each accepted block so an interrupted upload resumes at the next
				// one.
				entry.blocksSent = i + 1;
				queue.Save();
				sent += n;
				progressAt = Now;
				// Target time for the bytes sent minus the time actually spent; 4 MB at 1 MB/s
				// after 1.5 seconds waits 2.5 seconds, and blocks sent in earlier calls are not
				// counted.
				var pace = TimeSpan.FromSeconds(sent / (double) BytesPerSecond) - (DateTime.UtcNow - started);
				if (pace > TimeSpan.Zero)
				{
					try { await Delay(pace, token); }
					catch (OperationCanceledException) { return caa.eei.bhn(); }
				}
			}
			evidenceStage = caa.eei.CMQ();
			evidenceRequestId = caa.eei.E();
			// Lists every block id from 0, including blocks uploaded in earlier calls.
			var listed = await transport.PutBlockList(init.url, BlockList(total), token);
			evidenceHttp = listed;
			if (token.IsCancellationRequested) return caa.eei.bhn();
			// A 400 on the list resets blocksSent, so every block is uploaded again on the
			// immediate retry.
			if (listed == 400)
			{
				entry.blocksSent = 0;
				Later(entry, TimeSpan.Zero, caa.eei.CMq());
				return caa.eei.CDV();
			}
			if (listed == 403)
			{
				Later(entry, TimeSpan.Zero, caa.eei.CMP());
				return caa.eei.CMp();
			}
			if (listed != 201)
				return Failed(entry, listed, caa.eei.CMR());
			return await Commit(entry, token);
		}

		private async Task<string> Commit(ReplayUploadEntry entry, CancellationToken token)
		{
			var reply = await transport.Commit(entry.sha256, token);
			evidenceHttp = reply.http;
			evidenceRequestId = reply.requestId;
			return token.IsCancellationRequested ? caa.eei.bhn() : Handle(entry, reply);
		}

		/// <summary>
		/// Any 200 clears the offline state; a non-200 is sorted by its error string before falling
		/// through to Failed.
		/// </summary>
		private string Handle(ReplayUploadEntry entry, ReplayReply r)
		{
			if (r.http == 200)
			{
				offlineStreak = 0;
				offlineUntil = 0;
				var status = r.status;
				if (status == caa.eei.bhl())
				{
					completedSinceEvidence++;
					progressAt = Now;
					entry.state = caa.eei.bhl();
					entry.note = caa.eei.E();
					queue.Save();
					return caa.eei.bhl();
				}
				if (status == caa.eei.bhM())
				{
					completedSinceEvidence++;
					progressAt = Now;
					entry.state = caa.eei.bhM();
					entry.note = caa.eei.E();
					queue.Save();
					return caa.eei.bhM();
				}
				if (status == caa.eei.Ib())
				{
					entry.state = caa.eei.Ib();
					entry.note = r.reason ?? caa.eei.E();
					queue.Save();
					return caa.eei.Ib();
				}
				if (status == caa.eei.bhv())
					return Later(entry, TimeSpan.FromSeconds(Math.Max(60, r.retryAfter)), caa.eei.bhX());
				if (status == caa.eei.bhW())
					return caa.eei.bhW();
				// The upload status only counts with a url; without one it falls through to the
				// 30-minute retry.
				if (status == caa.eei.bhw() && !string.IsNullOrEmpty(r.url))
					return caa.eei.bhw();
				return Later(entry, TimeSpan.FromMinutes(30), caa.eei.bhx());
			}
			var error = r.error;
			// These errors restart the upload from block 0 at once; the one below also clears the
			// hash so the file is described again.
			if (error == caa.eei.bhY() || error == caa.eei.bhy() || error == caa.eei.bhZ())
			{
				entry.blocksSent = 0;
				queue.Save();
				return Later(entry, TimeSpan.Zero, r.error);
			}
			if (error == caa.eei.bhz())
			{
				entry.sha256 = caa.eei.E();
				entry.blocksSent = 0;
				queue.Save();
				return Later(entry, TimeSpan.Zero, r.error);
			}
			return Failed(entry, r.http, r.error, r.retryAfter);
		}

		/// <summary>
		/// With no HTTP status or a 5xx, the wait is 30·2^(streak−1) seconds with the exponent
		/// capped at 5, giving 30, 60, 120, 240, 480 and then 600 (960 capped), or retryAfter if
		/// larger. It also sets offlineUntil, which pauses every entry.
		/// </summary>
		private string Failed(ReplayUploadEntry entry, int http, string what, int retryAfter = 0)
		{
			entry.attempts++;
			failuresSinceEvidence++;
			if (http == 0 || http >= 500)
			{
				offlineStreak++;
				var wait = TimeSpan.FromSeconds(Math.Max(retryAfter, Math.Min(600, 30 * Math.Pow(2, Math.Min(5, offlineStreak - 1)))));
				offlineUntil = Now + wait.Ticks;
				return Later(entry, wait, caa.eei.IR());
			}
			if (http == 429)
			{
				var wait = TimeSpan.FromSeconds(Math.Max(60, retryAfter));
				offlineUntil = Now + wait.Ticks;
				return Later(entry, wait, caa.eei.bIA());
			}
			if (http == 401)
			{
				offlineUntil = Now + TimeSpan.FromMinutes(10).Ticks;
				return Later(entry, TimeSpan.FromMinutes(10), caa.eei.Zx());
			}
			return Later(entry, TimeSpan.FromDays(1), caa.eei.bIa() + http + caa.eei.Bq() + what);
		}

		private string Later(ReplayUploadEntry entry, TimeSpan wait, string note)
		{
			// Returns the offline note itself for that note and one shared deferral status for any
			// other note.
			entry.retryAtTicks = Now + wait.Ticks;
			entry.note = note;
			queue.Save();
			return note == caa.eei.IR() ? caa.eei.IR() : caa.eei.bIB();
		}

		/// <summary>
		/// The same index gives the same id, so blocks from earlier calls match the ids BlockList
		/// sends.
		/// </summary>
		public static string BlockId(int index) =>
			Convert.ToBase64String(Encoding.ASCII.GetBytes(index.ToString(caa.eei.bIb())));

		/// <summary>
		/// Ids are listed in index order 0 to count−1, the order in which their blocks make up the
		/// file.
		/// </summary>
		public static string BlockList(int count)
		{
			var sb = new StringBuilder(caa.eei.bIC());
			for (var i = 0; i < count; i++)
				sb.Append(caa.eei.bIc()).Append(BlockId(i)).Append(caa.eei.bID());
			return sb.Append(caa.eei.bId()).ToString();
		}

		public static string Hash(string path)
		{
			// Streams the whole file through SHA-256 with shared access, so a writer can keep the
			// file open.
			using var sha = SHA256.Create();
			using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			return ReplayRecord.Hex(sha.ComputeHash(stream));
		}
	}
}
