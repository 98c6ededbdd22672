using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torrinex
{
	/// <summary>The facts about a saved match that appear on its row, its badge and every filter that
	/// reads the list — written once beside the replay as a small summary file, so the list never has
	/// to open and decode every recording to show itself.</summary>
	public static class ReplayIndex
	{
		/// <summary>
		/// Current accepts any index at or above this, so raising it makes every older sidecar
		/// count as stale and get rebuilt by the next Backfill.
		/// </summary>
		public const int Version = 3;
		public const string Extension = ".summary.json";

		/// <summary>Outcome of indexing one replay.</summary>
		public enum Outcome
		{
			Indexed = 0,
			AlreadyCurrent = 1,
			Changed = 2,
			Unreadable = 3,
		}

		/// <summary>The length and write time of a replay file, taken before it is read, so a file that
		/// changed meanwhile is not given a summary of its older self.</summary>
		public readonly struct Stamp
		{
			public readonly long length;
			public readonly DateTime written;

			public Stamp(string path)
			{
				var info = new FileInfo(path);
				// A missing file stamps as length -1 and MinValue, so two stamps of a missing file
				// compare Same.
				length = info.Exists ? info.Length : -1L;
				written = info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue;
			}

			public bool Same(Stamp o) => length == o.length && written == o.written;
		}

		public static MatchReplaySummary Build(MatchReplayData data, float duration, bool finished = true)
		{
			var r = data.report;
			var match = ReplayMatchInfo.Reconcile(data.match ?? new ReplayMatchInfo(), r);
			string[] players = r.names ?? new[] { "Wizard 1", "Wizard 2" };
			var accounts = new string[players.Length];
			for (int i = 0; i < players.Length; i++) accounts[i] = data.Participant(i).account ?? "";
			// A participant's own account wins; the first and second account fields only fill
			// those slots when they are empty.
			if (accounts.Length > 0 && string.IsNullOrEmpty(accounts[0])) accounts[0] = data.firstAccount ?? "";
			if (accounts.Length > 1 && string.IsNullOrEmpty(accounts[1])) accounts[1] = data.secondAccount ?? "";

			// An imported file never claims a recorder, and a slot outside the roster becomes -1.
			int recorder = data.recorderSlot >= 0 && data.recorderSlot < players.Length && !match.imported
				? data.recorderSlot : -1;

			bool complete = finished && r.complete;
			return new MatchReplaySummary {
				index = Version,

				replayName = r.replayName,
				first = players.Length > 0 ? players[0] : "Wizard 1",
				second = players.Length > 1 ? players[1] : "Wizard 2",
				createdUtc = r.createdUtc,
				ruleset = r.ruleset,
				firstScore = (r.score != null && r.score.Length == 2) ? r.score[0] : 0,
				secondScore = (r.score != null && r.score.Length == 2) ? r.score[1] : 0,
				duration = duration,
				complete = complete,
				resultConfirmation = r.resultConfirmation,
				firstAccount = accounts.Length > 0 ? accounts[0] : "",
				secondAccount = accounts.Length > 1 ? accounts[1] : "",
				names = players.ToArray(),
				accounts = accounts,

				mode = match.mode ?? "",
				botDifficulty = match.botDifficulty,
				bots = match.bots,
				teamSize = match.teamSize > 0 ? match.teamSize : Mathf.Max(1, players.Length / 2),
				forfeitTeam = r.OutcomeConfirmed ? match.forfeitTeam : -1,
				clipOf = match.clipOf ?? "",
				imported = match.imported,

				@field = data.@field,
				hoops = data.hoops,
				matchKind = data.matchKind,
				recorderSlot = recorder,
				winner = complete && r.OutcomeConfirmed ? r.winner : -1,
				goals = players.Select((_, i) => r.players != null && i < r.players.Length && r.players[i] != null ? r.players[i].goals : -1).ToArray()
			};
		}

		/// <summary>A summary written by this version of the index.</summary>
		public static bool Current(MatchReplaySummary s)
		{
			return s != null && s.index >= Version;
		}

		/// <summary>Write the summary beside the replay through a temporary file, so a reader never sees
		/// half of one.</summary>
		public static void WriteSidecar(string replayPath, MatchReplaySummary summary)
		{
			string sidecar = replayPath + Extension;
			string temp = sidecar + ".tmp";
			File.WriteAllText(temp, JsonUtility.ToJson(summary));
			// File.Replace needs an existing destination and File.Move needs it absent, hence the
			// branch.
			if (File.Exists(sidecar))
			{
				File.Replace(temp, sidecar, null);
				return;
			}
			File.Move(temp, sidecar);
		}

		public static bool TryWriteSidecar(string replayPath, MatchReplaySummary summary)
		{
			try
			{
				WriteSidecar(replayPath, summary);
				return true;
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
			{
				return false;
			}
		}

		/// <summary>Summarize a replay from the recording itself.</summary>
		public static MatchReplaySummary Read(string replayPath)
		{
			return ReplayStream.IsStream(replayPath)
				? ReplayStream.Summarize(replayPath)
				: MatchReplaySummary.From(MatchArchive.Load(replayPath));
		}

		public static Outcome Commit(string replayPath, Stamp read, MatchReplaySummary summary)
		{
			// The stamp is compared first, so a replay rewritten while Read was decoding it gets
			// no summary of its older contents.
			if (!new Stamp(replayPath).Same(read))
				return Outcome.Changed;
			// A current sidecar written meanwhile by another pass is kept rather than overwritten.
			if (Current(ReadSidecar(replayPath)))
				return Outcome.AlreadyCurrent;
			WriteSidecar(replayPath, summary);
			return Outcome.Indexed;
		}

		/// <summary>The summary beside a replay, or null when it is missing, oversized or implausible.</summary>
		public static MatchReplaySummary ReadSidecar(string replayPath)
		{
			string sidecar = replayPath + Extension;
			try
			{
				// The size cap is checked before the file is read. Names over 32 characters or a
				// non-finite or negative duration reject the whole sidecar, and the replay then
				// counts as needing an index.
				if (!File.Exists(sidecar) || new FileInfo(sidecar).Length >= 32768L)
					return null;
				var s = JsonUtility.FromJson<MatchReplaySummary>(File.ReadAllText(sidecar));
				return s != null
					&& s.first != null && s.first.Length <= 32
					&& s.second != null && s.second.Length <= 32
					&& float.IsFinite(s.duration) && s.duration >= 0f ? s : null;
			}
			catch (Exception e) when (e is ArgumentException || e is IOException || e is UnauthorizedAccessException)
			{
				return null;
			}
		}

		public static bool NeedsIndex(string replayPath)
		{
			return !Current(ReadSidecar(replayPath));
		}

		public static Outcome BackfillOne(string replayPath)
		{
			var stamp = new Stamp(replayPath);
			MatchReplaySummary summary;
			try
			{
				summary = Read(replayPath);
			}
			catch (Exception e) when (e is IOException || e is ArgumentException
				|| e is UnauthorizedAccessException || e is InvalidDataException)
			{
				return Outcome.Unreadable;
			}
			return Commit(replayPath, stamp, summary);
		}

		/// <summary>Index every replay in the folder that lacks a current summary; returns how many
		/// were newly indexed.</summary>
		public static int Backfill(string folder)
		{
			int indexed = 0;
			if (!Directory.Exists(folder))
				return 0;
			foreach (string path in Directory.GetFiles(folder, "match-*.wzs"))
			{
				// NeedsIndex is checked first so current replays are never opened; only Indexed
				// counts, not AlreadyCurrent, Changed or Unreadable.
				if (NeedsIndex(path) && BackfillOne(path) == Outcome.Indexed)
					indexed++;
			}
			return indexed;
		}
	}

}
