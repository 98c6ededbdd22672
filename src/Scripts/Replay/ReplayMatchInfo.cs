using System.Linq;
using UnityEngine;

namespace Torrinex
{
	/// <summary>
	/// What produced a recording, carried in the file so the Replays list can tell a quick match from
	/// casual single- or team-play, a free-play match, and a match against the AI (and how hard the AI
	/// pressed), and so 'Clip of' links can point back to the source match by name.</summary>
	[System.Serializable]
	public sealed class ReplayMatchInfo
	{
		public string mode = "";          // "offline" | "local" | "online" | "bot" | "quick" | "party" | "custom" | cup | reference
		public int botDifficulty = -1;    // BotLevel value of the AI-driven side; -1 when no bot seat
		public int bots;                  // how many seats were driven by the AI
		public int teamSize;              // per-side team size (1 = singles, 2 = doubles/team)
		public int forfeitTeam = -1;      // the side that left mid-match, else -1
		public string clipOf = "";        // source match name, for derived 'Clip of …' recordings
		public bool imported;             // true = user supplied, untrusted in every identity slot

		public ReplayMatchInfo Copy()
		{
			// Every field is a string, int or bool, so the clone shares nothing mutable with the
			// original.
			return (ReplayMatchInfo)MemberwiseClone();
		}

		/// <summary>Snapshot how the match in this courtyard was set up: its team size, the seats
		/// driven by the AI and how the match was started.</summary>
		public static ReplayMatchInfo Capture(Courtyard world)
		{
			var info = new ReplayMatchInfo {
				teamSize = Mathf.Max(1, Teams.ActiveTeamSize(world.FieldMaskFromSimulation()))
			};
			for (int i = 0; i < world.Seats; i++)
			{
				var b = world.Seat(i) ? world.Seat(i).GetComponent<WizardBot>() : null;
				// Starts at -1, so the recorded difficulty is the hardest enabled bot seat, or -1
				// when none is enabled.
				if (b != null && b.enabled) { info.bots++; info.botDifficulty = Mathf.Max(info.botDifficulty, (int)b.Difficulty); }
			}
			var room = OnlineRoom.Instance;
			if (world.Networked && room != null)
				info.mode = room.FreePlay ? "party" : (room.MatchRoom ? (PartyService.Instance != null && PartyService.Instance.CupMatch ? PartyDecider.CupType : "custom") : (room.Quick ? "quick" : (room.PartyRoom ? PartyDecider.ModeType : "online")));
			else if (world.SecondPlayer == SecondPlayerMode.Bot)
			{
				info.mode = "bot";
				// Enabling a LearnedOpponent leaves the seat's WizardBot disabled, so count the brain
				// that is actually driving it before refusing to call the match a bot game.
				if (info.bots == 0 || LearnedOpponent.ActiveIn(world))
				{
					// A bot game always records at least one bot seat, and its difficulty is
					// raised to at least the selected sparring level.
					info.bots = Mathf.Max(1, info.bots);
					info.botDifficulty = Mathf.Max(info.botDifficulty, (int)SparringOpponents.Selected);
				}
			}
			else info.mode = world.SecondPlayer == SecondPlayerMode.Gamepad ? "local" : "offline";
			return info;
		}

		/// <summary>Apply the rated result of this match: a quick or reference replay whose report is the
		/// rated ranked match takes the ranked mode it was rated in.</summary>
		public static ReplayMatchInfo Refine(ReplayMatchInfo info, string reportId)
		{
			// Always works on a copy, so the caller's info is never changed; null gives the
			// defaults.
			var refined = (info ?? new ReplayMatchInfo()).Copy();
			if (refined.mode == "quick" || refined.mode == PartyDecider.ModeType)
			{
				// Only when the report is the ranked match currently held, and that match was
				// actually rated.
				if (!string.IsNullOrEmpty(reportId) && RankedMatch.MatchId == reportId
					&& RankedMatch.Status != RankedMatch.State.None && RankedMatch.Status != RankedMatch.State.Unrated
					&& RankedMatch.Rated)
				{
					refined.mode = RankedMatch.Mode == PartyDecider.CupType
						? PartyDecider.CupType : "custom";
				}
			}
			return refined;
		}

		/// <summary>Compare the persisted replay identity with the sealed match report. The report is
		/// authoritative because it was generated from finished simulation state, while the sidecar can
		/// be hostile or stale.</summary>
		public static ReplayMatchInfo Reconcile(ReplayMatchInfo info, MatchReport report)
		{
			// Returns the same instance when there is nothing to reconcile, and a report mode
			// outside the list leaves the info untouched.
			if (info == null || report == null || string.IsNullOrEmpty(report.mode)) return info;
			string type;
			switch (report.mode)
			{
				case RankedMatch.MatchType:
				case RankedMatch.CupMatchType:
				case PartyDecider.ModeType2011: type = "custom"; break;
				case PartyDecider.CupType: type = PartyDecider.CupType; break;
				case RankedMatch.QuickMode:
				case "quickplay": type = "quick"; break;
				case PartyDecider.ModeType: type = PartyDecider.ModeType; break;
				case "online": type = "online"; break;
				default: type = null; break;
			}
			if (type == null || info.mode == type) return info;
			// Only the networked modes are corrected from the report; bot, local, offline, party
			// and clip recordings keep their own mode whatever the report says.
			switch (info.mode)
			{
				case "custom": case PartyDecider.CupType: case "quick":
				case PartyDecider.ModeType: case "online":
					break;
				default: return info;
			}
			var reconciled = info.Copy();
			reconciled.mode = type;
			return reconciled;
		}

	}

	public static class ReplayLabel
	{
		private const string BotKey = "bot:";

		/// <summary>The word a player reads for a bot's difficulty (0-3). Empty when no bot played.</summary>
		public static string BotLevel(int difficulty)
		{
			// 0 still names a level; only -1 and values outside 0 to 3 read empty.
			switch (difficulty)
			{
				case 0: return "None";
				case 1: return "Easy";
				case 2: return "Medium";
				case 3: return "Hard";
				default: return "";
			}
		}

		/// <summary>Per-side team size as "NvN"; never less than one.</summary>
		private static string Size(int teamSize) => Mathf.Max(1, teamSize) + "v" + Mathf.Max(1, teamSize);

		public static string Describe(MatchReplaySummary s)
			=> Describe(s.mode, s.botDifficulty, s.bots, s.teamSize, s.matchKind, s.clipOf, s.imported);

		/// <summary>Pure formatter for tests and pre-decoded rows. Untagged files fall back to their
		/// match kind, and imported files carry an explicit warning suffix.</summary>
		public static string Describe(string mode, int botDifficulty, int bots, int teamSize,
			int matchKind, string clipOf = "", bool imported = false)
		{
			string level = BotLevel(botDifficulty);
			string size = Size(teamSize);
			string label;
			switch (mode)
			{
				case "custom": label = "Custom · " + size; break;
				case PartyDecider.CupType: label = "Cup · " + size; break;
				case "quick": label = "Quick · " + size; break;
				case PartyDecider.ModeType: label = "Reference · " + size + (bots > 0 ? " · with AI" : ""); break;
				case "online": label = "Free play · " + size; break;
				// Teams name their size ("2v2 Hard bot"); a single bot reads "1v1 Hard AI", or
				// "1v1 AI opponent" with no level.
				case "bot": label = teamSize > 1 ? size + " " + (level.Length > 0 ? level + " bot" : "bot") : "1v1 " + (level.Length > 0 ? level + " AI" : "AI opponent");
					break;
				case "local": label = "Local match · " + size; break;
				case "party": label = "Casual"; break;
				case "offline": label = "Offline"; break;
				case "clip":
					// clipOf is formatted as a mode one level deep: clipOf "quick" with team size
					// 2 gives "Clip of Quick · 2v2". The inner call has an empty clipOf and no
					// imported flag, so the suffix is added once, at the outer level.
					label = clipOf.Length > 0 && clipOf != "clip" ? "Clip of " + Describe(clipOf, botDifficulty, bots, teamSize, matchKind, "") : "Match record (legacy derived, unsaved)";
					break;
				default:
					label = matchKind == 2 ? "Party match" : matchKind == 1 ? "Ranked match" : "Casual match";
					break;
			}
			return imported ? label + " (imported, untrusted)" : label;
		}

		// ---- the specific type, derived rather than carried ----------
		//
		// Nothing here is stored in the replay: the recorded `mode`, `botDifficulty` and `matchKind`
		// already distinguish every case, so every replay ever saved is classified the same way.

		/// <summary>The bucket a match is listed under: bot matches by difficulty, untagged matches by
		/// their match kind, everything else by its mode.</summary>
		public static string TypeKey(MatchReplaySummary s)
		{
			switch (s.mode)
			{
				// Gives keys like "bot:2"; anything below -1 folds into "bot:-1" so it still lands
				// on a listed entry.
				case "bot": return BotKey + Mathf.Max(-1, s.botDifficulty);
				case "": return s.matchKind == 2 ? "legacy:party" : s.matchKind == 1 ? "legacy:ranked" : "legacy:casual";
				default: return s.mode;
			}
		}

		/// <summary>The type as a label. Unknown keys are shown as they are rather than guessed at.</summary>
		public static string TypeName(string key)
		{
			switch (key)
			{
				case "": return "Unknown";
				case "custom": return "Custom match";
				case PartyDecider.CupType: return "1v1 Cup";
				case "quick": return "Quick match";
				case PartyDecider.ModeType: return "Reference match";
				case "online": return "Free play";
				case "bot": return "Bot match";
				case "local": return "Local match";
				case "party": return "Casual";
				case "offline": return "Offline";
				case "clip": return "Clips";
				case "legacy:party": return "Party (untagged)";
				case "legacy:ranked": return "Ranked (untagged)";
				case "legacy:casual": return "Casual (untagged)";
			}
			if (key.StartsWith(BotKey))
			{
				// An unparseable or out-of-range suffix reads as the generic "Bot matches".
				int level = int.TryParse(key.Substring(BotKey.Length), out int gate) ? gate : -1;
				string word = BotLevel(level);
				return word != null && word.Length > 0 ? "1v1 " + word + " bot" : "Bot matches";
			}
			return key;
		}

		public static int TypeRank(string key)
		{
			int rank = System.Array.IndexOf(TypeOrder, key);
			// Every unknown key shares the last rank, after all listed types.
			return rank >= 0 ? rank : TypeOrder.Length;
		}

		/// <summary>A specific arena by the name the game gives it. A negative value has no arena to
		/// name and reads as empty.</summary>
		public static string Court(int field)
			=> field >= 0 ? ArenaFields.Name(ArenaFields.Clamp(field)) : "";

		/// <summary>The hoop form by the game's own label for it; empty for the default form.</summary>
		public static string Hoops(int hoops)
			=> hoops > 0 ? HoopModes.Name((HoopMode)Mathf.Clamp(hoops, 0, 2)) : "";

		/// <summary>The order types are listed in; unknown keys follow all of these.</summary>
		private static readonly string[] TypeOrder = {
			"custom", PartyDecider.CupType,
			"quick", PartyDecider.ModeType, "online",
			"bot", BotKey + "0", BotKey + "1", BotKey + "2", BotKey + "3", BotKey + "-1",
			"local", "offline", "party", "clip",
			"legacy:party", "legacy:ranked", "legacy:casual"
		};

	}
}
