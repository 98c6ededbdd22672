using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using static Torrinex.CollectorRecipes;
using static Torrinex.ReplayStream;

namespace Torrinex {

/// <summary>
/// Finished matches in matches/. An older archive is gzip holding one header record and a
/// frame count, then each frame as its own record, read one at a time so a long match is
/// never one giant JSON string to parse.
///
/// A finished match is always written as a .wzs stream; the gzip branch in Load survives
/// only so a file left by an older build still imports.
///
/// A saved match carries a `.summary` sidecar: the browser's per-match header read as a few
/// KB instead of decoding the whole file. It is written once the file is in place, and a
/// sidecar missing for its file is rebuilt by `ReplayIndex.Read`. A failed sidecar write
/// never loses a match.
/// </summary>
public static class MatchArchive {

	// Writers are serialized through this chain so no two ever touch the folder at once.
	private static Task pending = Task.CompletedTask;
	private static bool quitGuardInstalled;
	static bool quitting;
	public static bool Saving => !pending.IsCompleted;

	/// <summary>
	/// Convert a replay off the main thread. The clone is captured synchronously so later
	/// rounds cannot mutate it. The returned task resolves once the file is written — await
	/// it to import the same match.
	/// </summary>
	public static Task<string> SaveAsync(MatchReplayData data, string folder = null) {
		// Taken on the caller's thread, before the queue runs, so later changes to data never
		// reach the file.
		var snapshot = data.Snapshot();
		string destination = folder ?? Folder;
		// The folder is resolved now, so changing FolderOverride afterwards does not redirect a
		// queued save.
		return Enqueue(() => Save(snapshot, destination));
	}

	/// <summary>Resolves once every queued write has finished.</summary>
	public static Task WhenIdle() => Enqueue(() => "");

	internal static Task<string> Enqueue(Func<string> work) {
		// Hooked once, and only in play mode.
		if(!quitGuardInstalled && Application.isPlaying) {
			Application.wantsToQuit += WaitForSaves;
			quitGuardInstalled = true;
		}
		// Runs the work whether the previous step succeeded or faulted, and on the thread pool
		// rather than Unity's main thread, so a slow write never stalls a frame.
		var step = pending.ContinueWith(_ => work(), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
		// The chain must never carry a fault, or it would poison every later save too.
		pending = step.ContinueWith(done => { _ = done.Exception; }, TaskScheduler.Default);
		// The caller gets the work's own task, so its result or exception reaches them even though
		// the chain swallows it.
		return step;
	}

	/// <summary>
	/// The app is asking to close. Cancel while a save is still writing, drain it, then quit
	/// for real. Exiting inside the callback is what let the process die under a live write.
	/// </summary>
	public static bool WaitForSaves() {
		// Nothing is writing, so the quit goes ahead at once.
		if(!Saving) return true;
		// A repeated close request must not start a second drain loop.
		if(!quitting) {
			quitting = true;
			FinishThenQuit();
		}
		// Cancels this quit; FinishThenQuit asks again once the queue is empty.
		return false;
	}

	/// <summary>
	/// Quit once the queue is empty. Looping handles a save queued while an earlier one was
	/// still being awaited.
	/// </summary>
	static async void FinishThenQuit() {
		while(Saving) await pending;
		// Cleared before quitting, because Application.Quit calls WaitForSaves again, and with
		// nothing saving that call returns true.
		quitting = false;
		Application.Quit();
	}

	/// <summary>Tests redirect this so they never touch real replays.</summary>
	public static string FolderOverride;

	public static string Folder => FolderOverride ?? Path.Combine(Application.persistentDataPath, "matches");

	/// <summary>
	/// Hard caps for an archived match a straight decompress-and-parse path would choke on.
	/// They stop a crafted archive carrying absurd record sizes or inflating without end.
	/// </summary>
	private const int MaximumRecordBytes = 2 * 1024 * 1024;
	private const long MaximumArchiveBytes = 8L * 1024 * 1024 * 1024;

	/// <summary>
	/// Write atomically through a temporary file. The destination is never selected for a
	/// slice while possibly truncated.
	/// </summary>
	public static string Save(MatchReplayData data, string folder = null) {
		Validate(data);
		// A 32-digit "N" GUID holds only hex digits, so the id cannot put a separator or ".." into
		// the file name.
		if(!Guid.TryParseExact(data.report.id, "N", out _)) throw new InvalidDataException("Replay identity is invalid.");
		folder ??= Folder;
		Directory.CreateDirectory(folder);
		var path = Path.Combine(folder, $"match-{data.report.id}.wzs");
		// The temporary file sits beside the destination, so the rename stays within one volume.
		var temporary = path + ".writing";
		try {
			using(var output = File.Create(temporary)) {
				// Each chunk is self-delimiting, so the reader can stop at the first damaged one
				// and still keep everything before it. A chunk closes after 512 frames or one
				// second of match time.
				WriteMagic(output);
				WriteChunk(output, 1, HeaderPayload(data));
				int from = 0;
				for(int i = 1; i <= data.frames.Count; i++)
					if(i == data.frames.Count || data.frames[i].time - data.frames[from].time >= 1f || i - from >= 512) {
						WriteChunk(output, 2, FramesPayload(data.frames.GetRange(from, i - from)));
						from = i;
					}
				WriteChunk(output, 4, HeaderPayload(data));
				// Make the bytes durable before anything points at this file: the rename below
				// must never become visible ahead of them across a power loss.
				output.Flush(true);
			}
			// File.Replace needs an existing destination and File.Move refuses one, hence the
			// branch.
			if(File.Exists(path)) File.Replace(temporary, path, null);
			else File.Move(temporary, path);
		} finally {
			// A failure above leaves nothing behind.
			try { if(File.Exists(temporary)) File.Delete(temporary); }
			catch(IOException) { /* Read-only folder or dying disk — the failure is the save. */ }
			catch(UnauthorizedAccessException) { /* Same. */ }
		}
		// Only now, once the file is in place: a sidecar the summary page can trust.
		ReplayIndex.TryWriteSidecar(path, MatchReplaySummary.From(data));
		return path;
	}

	/// <summary>
	/// One match's summary without its frames: the sidecar when there is one, otherwise a
	/// decode through <see cref="ReplayIndex.Read"/>.
	/// </summary>
	public static MatchReplaySummary Summary(string path) =>
		ReplayIndex.ReadSidecar(path) ?? ReplayIndex.Read(path);

	private static string Record(BinaryReader reader, ref long total) {
		// Lengths are summed into a long, so many records near the 2 MiB cap cannot overflow the 8
		// GiB total.
		int length = reader.ReadInt32();
		total += length;
		// A zero or negative length is refused as well as an oversized one.
		if(length < 1 || length > MaximumRecordBytes || total > MaximumArchiveBytes)
			throw new InvalidDataException("Match archive record is too large.");
		byte[] data = reader.ReadBytes(length);
		// ReadBytes returns fewer bytes at end of stream instead of throwing.
		if(data.Length != length) throw new InvalidDataException("Match archive record is truncated.");
		return Encoding.UTF8.GetString(data);
	}

	public static MatchReplayData Load(string path) {
		/*
		Sizes are checked before any decompression so a crafted or runaway file is a prompt
		InvalidDataException with nothing leaked.
		*/
		if(IsStream(path)) {
			// The stream format is limited by its on-disk size, up to 2 GiB.
			const long streamBytes = 2L * 1024 * 1024 * 1024;
			if(new FileInfo(path).Length > streamBytes) throw new InvalidDataException("Match archive exceeds its size limit.");
			var loaded = Read(path, out _);
			Validate(loaded);
			return loaded;
		}
		// Gzip files are limited to 256 MiB on disk. The single-JSON branch may inflate to at most
		// 128 MiB; the record branch is held by the per-record and total caps.
		const long compressedBytes = 256L * 1024 * 1024, decompressedBytes = 128L * 1024 * 1024;
		if(new FileInfo(path).Length > compressedBytes) throw new InvalidDataException("Match archive exceeds its size limit.");
		using(var file = File.OpenRead(path))
		using(var gzip = new GZipStream(file, CompressionMode.Decompress)) {
			MatchReplayData data;
			// A leading 'E' followed by "NCODER1" marks the record format. Any other byte belongs
			// to JSON text and is written back at the start of the buffer.
			int first = gzip.ReadByte();
			if(first == 'E') {
				using(var reader = new BinaryReader(gzip, new UTF8Encoding(false))) {
					if(Encoding.ASCII.GetString(reader.ReadBytes(7)) != "NCODER1") throw new InvalidDataException("Match header is invalid.");
					long archiveBytes = 0;
					var loaded = JsonUtility.FromJson<MatchReplayData>(Record(reader, ref archiveBytes));
					int count = reader.ReadInt32();
					// The count is checked against Validate's 2 to 180,001 range before it sizes
					// the list.
					if(loaded == null || count < 2 || count > 180_001) throw new InvalidDataException("Match frame-count line is invalid.");
					loaded.frames = new List<MatchFrame>(count);
					for(int i = 0; i < count; i++) {
						var frame = JsonUtility.FromJson<MatchFrame>(Record(reader, ref archiveBytes));
						// JsonUtility fills in an object even when the field was absent, so
						// hasVisuals decides whether visuals exist.
						if(!frame.hasVisuals) frame.visuals = null;
						frame.visuals?.Validate();
						loaded.frames.Add(frame);
					}
					// The stream must end right after the last frame.
					if(gzip.ReadByte() != -1) throw new InvalidDataException("Match archive has trailing data.");
					data = loaded;
				}
			} else {
				using(var text = new MemoryStream()) {
					if(first >= 0) text.WriteByte((byte)first);
					var buffer = new byte[8192];
					for(int count; (count = gzip.Read(buffer, 0, buffer.Length)) > 0;) {
						if(text.Length + count > decompressedBytes) throw new InvalidDataException("Match archive exceeds its size limit.");
						text.Write(buffer, 0, count);
					}
					// Encoding.UTF8.GetString keeps a leading U+FEFF, which would otherwise sit
					// ahead of the opening brace.
					data = JsonUtility.FromJson<MatchReplayData>(Encoding.UTF8.GetString(text.ToArray()).TrimStart('\uFEFF'));
					// A frame recorded without visuals carries none.
					if(data?.frames != null)
						for(int i = 0; i < data.frames.Count; i++) {
							var frame = data.frames[i];
							if(!frame.hasVisuals) frame.visuals = null;
							data.frames[i] = frame;
						}
				}
			}
			Validate(data);
			return data;
		}
	}

	/// <summary>
	/// What a .wizm with a hand-edited field count, goal radius or ceiling would otherwise
	/// reach the simulation with. Shared by every reader.
	/// </summary>
	public static void Validate(MatchReplayData data) {
		// Accepts versions 1 to 3 and 2 to 6 players, with one player entry per name and a
		// two-entry score.
		if(data == null || data.version < 1 || data.version > 3 ||
		 data.report == null || data.frames == null ||
		 data.frames.Count < 2 || data.frames.Count > 180_001 ||
		 data.report.names == null || data.report.names.Length < 2 ||
		 data.report.names.Length > 6 ||
		 data.report.players == null || data.report.players.Length != data.report.names.Length ||
		 data.report.players.Any(s => s == null) ||
		 data.report.moments == null || data.report.moments.Count > 20_000 ||
		 data.report.score == null || data.report.score.Length != 2 ||
		 !float.IsFinite(data.goalRadius) || data.goalRadius < 1 || data.goalRadius > 9 ||
		 !float.IsFinite(data.ceiling) || data.ceiling < 0 || data.ceiling > 1000)
			throw new InvalidDataException("Replay dimensions are outside the supported seated-wizard match.");
		// Participants are optional: null or empty passes, otherwise there must be exactly one per
		// player.
		if(data.participants != null && data.participants.Length != 0 &&
		 (data.participants.Length != data.PlayerCount ||
		  data.participants.Any(p => p == null || (p.look?.Length ?? 0) > 24)))
			throw new InvalidDataException("Replay participant look identity is malformed.");
		data.report.replayName = Clean(data.report.replayName ?? "", 60);
		// Starting at -1 lets a first frame at time 0 pass. Frame times may repeat but never go
		// back.
		float last = -1, victory = -1;
		foreach(var f in data.frames) {
			if(!float.IsFinite(f.time) || f.time < last || f.time < 0 || f.time > 86_400 ||
			 !Finite(f.ember) || !Finite(f.emberRotation) || !Finite(f.first) || !Finite(f.second) ||
			 !Finite(f.firstCamera) || !Finite(f.secondCamera) || !Finite(f.victoryCamera))
				throw new InvalidDataException("Replay frame exceeds the 24-hour decoding limits.");
			if(f.seats != null && f.seats.Length != 0 &&
			 (f.seats.Length != data.PlayerCount ||
			  f.seats.Any(s => !Finite(s.pose) || !Finite(s.camera) || s.boostPercent < 0 || s.boostPercent > 100)))
				throw new InvalidDataException("Replay seat frame is malformed.");
			// Victory frames must form one unbroken run at the end, at most 6.1 s from the first
			// of them.
			if(f.Victory) {
				if(victory < 0) victory = f.time;
				if(f.time - victory > 6.1f) throw new InvalidDataException("Replay victory sequence is longer than the recorded 6 seconds.");
			} else if(victory >= 0) throw new InvalidDataException("Replay sequence contains victory and gameplay frames out of order.");
			if(f.padRecharge != null && (f.padRecharge.Length > 32 || f.padRecharge.Any(level => level < 0 || level > 100))) throw new InvalidDataException("Replay pad recharge state is invalid.");
			f.visuals?.Validate();
			last = f.time;
		}
		foreach(var m in data.report.moments)
			if(m == null || !float.IsFinite(m.time) || m.time < 0 ||
			 m.player < 0 || m.player >= data.PlayerCount || m.title == null || m.title.Length > 80)
				throw new InvalidDataException("Replay moment is malformed.");
		// Names are held to letters, digits, underscores and spaces, at most 32 of them; an
		// empty one falls back to its seat number.
		for(int i = 0; i < data.PlayerCount; i++) {
			string raw = data.report.names[i] ?? "";
			// Take(32) is applied before Trim, so " Ana!!_1 " becomes "Ana_1" and "!!!" becomes
			// empty.
			string name = new string(raw.Where(c => char.IsLetterOrDigit(c) || c == '_' || c == ' ').Take(32).ToArray()).Trim();
			data.report.names[i] = name.Length > 0 ? name : "Player " + (i + 1);
		}
	}

	/// <summary>A camera pose the match camera can be set to without going non-finite or NaN.</summary>
	private static bool Finite(ReplayCameraPose pose) =>
		!pose.recorded || (Finite(pose.position) && Finite(pose.rotation) && float.IsFinite(pose.fieldOfView) &&
		 pose.fieldOfView >= 1 && pose.fieldOfView <= 179);

	/// <summary>
	/// sqrMagnitude below 1e10 keeps a point within 100,000 units of the origin.
	/// </summary>
	private static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z) && v.sqrMagnitude < 1e10f;
	private static bool Finite(Quaternion q) => float.IsFinite(q.x) && float.IsFinite(q.y) && float.IsFinite(q.z) && float.IsFinite(q.w);
	private static bool Finite(ReplayPose p) =>
		float.IsFinite(p.fallWindStrength) && p.fallWindStrength >= 0 && p.fallWindStrength <= 1 &&
		float.IsFinite(p.windTime) && float.IsFinite(p.windStrength) && p.windStrength >= 0 && p.windStrength <= 1 &&
		Finite(p.position) && Finite(p.rotation) && Finite(p.bodyPosition) && Finite(p.bodyScale) && Finite(p.bodyRotation) &&
		ReplayArticulation.Valid(p.limbs, p.articulated) && Finite(p.leftHand) && Finite(p.rightHand) && Finite(p.leftFoot) &&
		Finite(p.rightFoot) && Finite(p.leftFootRotation) && Finite(p.rightFootRotation) && (!p.articulated ||
			(Finite(p.headRotation) && Finite(p.leftWrist) && Finite(p.rightWrist) && Finite(p.gaze) && p.gaze.sqrMagnitude <= 1.001f && Finite(p.effort) && Finite(p.delight) &&
			 Finite(p.blink) && Finite(p.glare) && Finite(p.clothInertia) && p.clothInertia.sqrMagnitude <= 0.011f));
	/// <summary>
	/// This overload also requires 0 to 1, not just a finite value.
	/// </summary>
	private static bool Finite(float value) => float.IsFinite(value) && value >= 0 && value <= 1;

	/// <summary>
	/// Import a replay file from anywhere into matches/. The copy is marked imported (untrusted),
	/// keeps its identity unless a match here already has it, and gets its sidecar on save.
	/// </summary>
	public static MatchReplayData CopyToArchive(string path) {
		if(string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException("No replay file at that path.", path);
		var data = Load(path);
		data.match ??= new ReplayMatchInfo();
		data.match.imported = true;
		// A missing or colliding id gets a fresh GUID, so an import never overwrites a match
		// already here.
		if(!Guid.TryParseExact(data.report.id, "N", out _) || File.Exists(Path.Combine(Folder, $"match-{data.report.id}.wzs")))
			data.report.id = Guid.NewGuid().ToString("N");
		Save(data);
		return data;
	}

	/// <summary>
	/// Delete a finished match. The folder is this class's private storage, so the name is
	/// checked rather than merely joined: a caller must never be able to aim this at a file
	/// outside matches/ with "../".
	/// </summary>
	public static Task<string> DeleteAsync(string path, string folder = null) {
		// GetFullPath resolves ".." segments before the directory comparison.
		folder = Path.GetFullPath(folder ?? Folder);
		path = Path.GetFullPath(path);
		if(Path.GetDirectoryName(path) != folder || !path.EndsWith(".wzs", StringComparison.OrdinalIgnoreCase))
			throw new ArgumentException("That is not a match in this folder.");
		return Enqueue(() => {
			// A live `.part` belongs to a recording still writing this name; deleting under it
			// would pull the file from under that writer.
			if(ReplayStreamWriter.IsActive(path + ".part")) throw new IOException("A new replay is recording into this name.");
			File.Delete(path);
			// The sidecar goes with its match, so no stale summary is left to list.
			File.Delete(path + ReplayIndex.Extension);
			return path;
		});
	}

	/// <summary>Finished matches, newest first.</summary>
	public static string[] Files() {
		if(!Directory.Exists(Folder)) return Array.Empty<string>();
		// Runs before the listing so promoted partials show up in it.
		Salvage(Folder);
		return Directory.GetFiles(Folder, "match-*.wzs").OrderByDescending(File.GetLastWriteTimeUtc).ToArray();
	}

	/// <summary>
	/// A recording can die without its writer deleting anything: the game is killed mid-match,
	/// the app is backgrounded long enough for the OS to evict it, the device loses power. What
	/// is left is a `.wzs.part` that decodes up to the last chunk that reached the disk. Those
	/// chunks are the earliest part of a match, flushed first, so promoting the salvaged prefix
	/// to `.wzs` is a replay that ends where the process did rather than one that never shows.
	///
	/// Skips any partial a live recording still owns, so it can never finish someone else's
	/// match early.
	/// </summary>
	public static int Salvage(string folder) {
		int salvaged = 0;
		foreach(var part in Directory.GetFiles(folder, "match-*.wzs.part")) {
			if(ReplayStreamWriter.IsActive(part)) continue;
			try {
				// Strips ".part", leaving the "match-*.wzs" name the recording would have finished
				// as.
				string finished = part[..^".part".Length];
				// Too little to watch, or a `.wzs` of the same recording already exists — the
				// save finished and this is debris from after it. Either way there is nothing
				// worth promoting, and leaving it would pile a partial up for every match.
				if(ReplayStream.CountFrames(part) < 2 || File.Exists(finished)) {
					File.Delete(part);
					continue;
				}
				// `part` and `finished` share a directory, so this is a same-volume rename.
				File.Move(part, finished);
				salvaged++;
			} catch(Exception exception) when(exception is IOException || exception is UnauthorizedAccessException || exception is InvalidDataException) {
				Debug.LogWarning($"match archive: could not salvage {Path.GetFileName(part)} (still in use, read-only, or damaged past its header): {exception.Message}");
			}
		}
		return salvaged;
	}
}
}
