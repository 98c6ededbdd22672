/*
 * Keeps a player's long-term career: an XP level, lifetime counters, records per mode, field and
 * bot difficulty, personal bests and the last ten results. CareerLevels turns total XP into a
 * level, where each level costs more than the last up to a cap. CareerProfile.Award adds one
 * finished match report to the profile for one player slot. It stores the report id as a receipt,
 * so a report whose id is already stored is refused. Upgrade fills in missing collections and
 * migrates older data; Award calls it before changing anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Torrinex
{
    public static class CareerLevels
    {
        public const int First = 250, Step = 150, Cap = 6000, MaxLevel = 999;
        /// <summary>
        /// Level 1 costs 250 and each later level costs 150 more, so level 3 costs 550; from level
        /// 40 on, 250 + 150·39 = 6100 is capped to 6000.
        /// </summary>
        public static int Cost(int level) => Math.Min(First + Step * Math.Max(0, level - 1), Cap);
        /// <summary>
        /// XP needed to reach a level from zero: Total(1) = 0 and Total(3) = 250 + 400 = 650.
        /// </summary>
        public static long Total(int level) { long xp = 0; for (int i = 1; i < level; ++i) xp += Cost(i); return xp; }
        /// <summary>
        /// Spends XP one level at a time while it covers that level's cost; the result stops at
        /// MaxLevel, and negative XP counts as zero.
        /// </summary>
        public static int Level(long xp)
        {
            int level = 1; xp = Math.Max(0, xp);
            while (level < MaxLevel && xp >= Cost(level)) { xp -= Cost(level); ++level; }
            return level;
        }
        /// <summary>
        /// Same walk as Level, but also returns the leftover XP and the cost of the current level:
        /// 700 XP gives (3, 50, 550).
        /// </summary>
        public static (int level, long xp, int next) Progress(long xp)
        {
            int level = 1; xp = Math.Max(0, xp);
            while (level < MaxLevel && xp >= Cost(level)) { xp -= Cost(level); ++level; }
            return (level, xp, Cost(level));
        }
    }

    [Serializable] public sealed class CareerRecord { public string key = ""; public int matches, wins, losses, forfeitWins, forfeitLosses, streak, bestStreak; }

    [Serializable]
    public sealed class CareerResult
    {
        public string id = "", mode = "";
        public string utc = "";
        public int field = -1, teamSize = 1, score, against, points, goals, assists, saves, shots, xp;
        public bool won, lost, forfeitWin, forfeitLoss, overtime, mvp;
    }

    [Serializable]
    public sealed class CareerBests
    {
        public int goals, points, saves, assists, shots, touches, steals;
        public float fastestGoal, longestGoal, topSpeed, airSeconds;
    }

    [Serializable]
    public sealed class CareerProfile
    {
        public const int CurrentVersion = 2;
        public const int RecentCount = 10;
        public const string Corrupt = "Your career file could not be read; matches are not counted until it is repaired.";
        public const string Recovered = "Your career was recovered from its last good copy.";
        public const string NotSaved = "This match could not be saved to your career file yet; it will be saved with the next one.";

        public int version = CurrentVersion, xp, sparks;
        public int matches, wins, losses, forfeitWins, forfeitLosses;
        public int overtimeWins, overtimeLosses, streak, bestStreak;
        public int mvps, hatTricks;
        public float playSeconds;
        public MatchStats totals = new MatchStats();
        public List<string> receipts = new List<string>();
        public List<CareerRecord> records = new List<CareerRecord>();
        public List<CareerResult> recent = new List<CareerResult>();
        public CareerBests bests = new CareerBests();

        public int legacyMatches, legacyWins;

        public int Level => CareerLevels.Level(xp);
        public int Decided => wins + losses;
        public CareerRecord Record(string key) => records?.FirstOrDefault(r => r.key == key);

        /// <summary>
        /// Repeated calls change nothing after the first, because the migration block runs only
        /// while version is below CurrentVersion.
        /// </summary>
        public void Upgrade()
        {
            if (totals == null) totals = new MatchStats();
            if (receipts == null) receipts = new List<string>();
            if (records == null) records = new List<CareerRecord>();
            if (recent == null) recent = new List<CareerResult>();
            if (bests == null) bests = new CareerBests();
            // Losses are inferred as matches minus wins, and the existing totals become one record
            // keyed "mode:". ModeKey never produces that key, because it always appends a team
            // size.
            if (version < CurrentVersion)
            {
                legacyMatches = matches;
                legacyWins = wins;
                losses = Math.Max(0, matches - wins);
                if (matches > 0)
                    records.Add(new CareerRecord { key = "mode:", matches = matches, wins = wins, losses = losses });
                version = CurrentVersion;
            }
        }

        /// <summary>
        /// Rejects unknown versions, negative totals and more wins than matches.
        /// </summary>
        public bool Valid =>
            version >= 1 && version <= CurrentVersion && xp >= 0 && sparks >= 0 && matches >= 0 &&
            wins >= 0 && wins <= matches && totals != null && receipts != null;

        /// <summary>
        /// Finds or creates the record for a key and applies the same win, loss and streak rules
        /// that Award uses for the profile totals.
        /// </summary>
        private CareerRecord Tally(string key, bool win, bool loss, bool fw, bool fl)
        {
            CareerRecord r = Record(key);
            if (r == null) { r = new CareerRecord { key = key }; records.Add(r); }
            // A positive streak counts consecutive wins and a negative one counts consecutive
            // losses: -2 followed by a win gives 1, and 3 followed by a loss gives -1; a match
            // that is neither leaves it unchanged.
            r.streak = win ? Math.Max(0, r.streak) + 1 : (loss ? Math.Min(0, r.streak) - 1 : r.streak);
            r.bestStreak = Math.Max(r.bestStreak, r.streak);
            ++r.matches;
            if (win) ++r.wins; if (loss) ++r.losses; if (fw) ++r.forfeitWins; if (fl) ++r.forfeitLosses;
            return r;
        }
        /// <summary>
        /// Team size is clamped to 1–3, so mode "arena" with 5 players gives the key
        /// "mode:arena:3".
        /// </summary>
        public static string ModeKey(string mode, int teamSize) => "mode:" + mode + ":" + Mathf.Clamp(teamSize, 1, 3);

        public bool Award(MatchReport report, int slot, bool grantXp = true)
        {
            // Refuses incomplete or unconfirmed reports, a slot with no player stats, a report
            // without an id, and any id already in receipts.
            if (report == null || !report.complete || !report.OutcomeConfirmed || slot < 0 ||
                report.players == null || slot >= report.players.Length || report.players[slot] == null ||
                string.IsNullOrEmpty(report.id) || receipts.Contains(report.id)) return false;
            Upgrade();
            receipts.Add(report.id);
            MatchStats s = report.players[slot];
            // A loss needs a declared winner, so a report whose winner is below zero counts as
            // neither a win nor a loss.
            bool win = report.Won(slot), loss = report.winner >= 0 && !win, fw = report.WonByForfeit(slot), fl = report.ForfeitedBy(slot);
            // With grantXp false the match is still counted everywhere, but it adds no XP or
            // sparks and its recent entry shows 0 XP.
            int earned = grantXp ? MatchReport.XP(report, slot) : 0;
            if (grantXp)
            {
                xp += earned;
                sparks += MatchReport.Sparks(report, slot);
            }
            ++matches;
            if (win) ++wins;
            if (loss) ++losses;
            if (fw) ++forfeitWins;
            if (fl) ++forfeitLosses;
            if (report.overtime && win) ++overtimeWins;
            if (report.overtime && loss) ++overtimeLosses;
            streak = win ? Math.Max(0, streak) + 1 : (loss ? Math.Min(0, streak) - 1 : streak);
            bestStreak = Math.Max(bestStreak, streak);
            bool mvp = report.Mvp() == slot;
            if (mvp) ++mvps;
            if (s.goals >= 3) ++hatTricks;
            totals.Add(s);
            // Durations that are non-finite or not positive are ignored, and each match adds at
            // most one day (86400 s) of play time.
            if (float.IsFinite(report.duration) && report.duration > 0) playSeconds += Mathf.Min(report.duration, 86400);
            Tally(ModeKey(report.mode, report.teamSize), win, loss, fw, fl);
            if (report.field >= 0) Tally("field:" + report.field, win, loss, fw, fl);
            if (report.bots > 0 && report.botDifficulty >= 0) Tally("bot:" + report.botDifficulty, win, loss, fw, fl);
            bests.goals = Math.Max(bests.goals, s.goals); bests.points = Math.Max(bests.points, s.points);
            bests.saves = Math.Max(bests.saves, s.saves); bests.assists = Math.Max(bests.assists, s.assists);
            bests.shots = Math.Max(bests.shots, s.shots); bests.touches = Math.Max(bests.touches, s.touches);
            bests.steals = Math.Max(bests.steals, s.steals);
            bests.longestGoal = Mathf.Max(bests.longestGoal, s.longestGoal);
            bests.topSpeed = Mathf.Max(bests.topSpeed, s.topSpeed);
            bests.airSeconds = Mathf.Max(bests.airSeconds, s.airSeconds);
            // Zero means no fastest goal has been recorded yet; otherwise the smaller time is
            // kept.
            if (s.fastestGoal > 0 && (bests.fastestGoal <= 0 || s.fastestGoal < bests.fastestGoal)) bests.fastestGoal = s.fastestGoal;
            // The newest result goes first, and the trim below keeps at most RecentCount entries.
            recent.Insert(0, new CareerResult
            {
                id = report.id, mode = report.mode ?? "", utc = DateTimeOffset.UtcNow.ToString("o"),
                field = report.field, teamSize = report.teamSize,
                score = report.TeamScore(slot), against = report.OpponentScore(slot),
                points = s.points, goals = s.goals, assists = s.assists, saves = s.saves, shots = s.shots,
                xp = earned, won = win, lost = loss, forfeitWin = fw, forfeitLoss = fl,
                overtime = report.overtime, mvp = mvp
            });
            if (recent.Count > RecentCount) recent.RemoveRange(RecentCount, recent.Count - RecentCount);
            return true;
        }
        /// <summary>
        /// Makes a deep copy through a JSON round trip, so the clone shares no lists or nested
        /// objects with this profile.
        /// </summary>
        public CareerProfile Clone() => JsonUtility.FromJson<CareerProfile>(JsonUtility.ToJson(this));
    }
}
