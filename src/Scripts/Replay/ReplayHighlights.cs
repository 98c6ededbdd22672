using System;
using System.Linq;
using UnityEngine;

namespace Torrinex
{
	/// <summary>One thing worth watching in a match, in terms a player recognizes — a knockout or a
	/// goal at a time, with the range a scrub plays around it.</summary>
	[Serializable]
	public sealed class ReplayHighlight
	{
		public string kind;       // MatchMoment.SmashKo | MatchMoment.Goal
		public string playerName; // whose moment it is
		public int player;        // index into the report's names
		public float time;        // seconds into the match
		public float from, to;    // the range a scrub performs

		/// <summary>
		/// Any kind other than Goal reads as a knockout; From only lets SmashKo and Goal through.
		/// </summary>
		public string Label => kind == MatchMoment.Goal ? "Goal" : "Knockout";
	}

	/// <summary>The highlight index for one recorded match: every knockout and goal, drawn from the
	/// <see cref="MatchReport"/> the recorder already produced.
	///
	/// <para>Derived data that nothing stores — recomputed from the replay when a match is opened.</para></summary>
	[Serializable]
	public sealed class ReplayHighlights
	{
		public string matchId;
		public ReplayHighlight[] events;

		/// <summary>Build the index from a restored match. Invalid rows (a player index outside the
		/// roster, a time outside the match) are dropped rather than indexed, because a highlight that
		/// cannot be labelled or seeked to is a button that does nothing.</summary>
		public static ReplayHighlights From(MatchReplayData replay)
		{
			float duration = replay.Duration;
			return new ReplayHighlights {
				matchId = replay.report.id,
				events = replay.report.moments
					.Where(m => m != null
							 && (m.kind == MatchMoment.SmashKo || m.kind == MatchMoment.Goal)
							 && m.player >= 0 && m.player < replay.report.names.Length
							 && m.time >= 0f && m.time <= duration)
					.OrderBy(m => m.time)
					.Select(m => new ReplayHighlight {
						kind = m.kind,
						player = m.player,
						playerName = replay.report.names[m.player],
						time = m.time,
						from = Mathf.Max(0f, m.time - 3f),
						to = Mathf.Min(duration, m.time + 2f)
					}).ToArray()
			};
		}
	}
}
