/*
 * Tracks progress toward twenty-four per-field court goals and supplies their display text. The
 * static text class places goals in tiers by their enum position, with 0–11 Easy, 12–18 Regular,
 * 19–22 Hard and 23 Summit. It also gives each goal its target count, name and how-to line. The
 * record keeps progress as "Field:goal:value" strings in one list, serialised to JSON under a
 * single PlayerPrefs key. Set is the only write path, and Add and SetBit build on it. IsDone feeds
 * the counting, locking and next-goal queries, and the Done event fires when a goal turns done. In
 * batch runs, or when a particular command-line flag is present, nothing is loaded or saved.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    /// <summary>Names, descriptions, tiers and targets of the twenty-four court goals.</summary>
    public static class CourtGoalText
    {
        /// <summary>
        /// Must equal the sum of TierSize over all tiers: 12 + 7 + 4 + 1 = 24. Every loop in the
        /// record casts 0..Count-1 to a goal.
        /// </summary>
        public const int Count = 24;

        /// <summary>Regular goals needed before the Hard goals open.</summary>
        public const int HardOpensAtRegular = 5;
        /// <summary>
        /// Hard goals needed before the Summit tier opens, as checked in Locked.
        /// </summary>
        public const int SummitOpensAtHard = 2;

        /// <summary>The tier a goal belongs to, by its position in the goal order.</summary>
        public static GoalTier Tier(CourtGoal g)
        {
            // Thresholds are checked from the top down, so index 23 is Summit, 19–22 Hard and
            // 12–18 Regular. For example, index 12 fails the 23 and 19 tests and lands in Regular.
            return (int)g >= 23 ? GoalTier.Summit : (int)g >= 19 ? GoalTier.Hard : (int)g >= 12 ? GoalTier.Regular : GoalTier.Easy;
        }

        /// <summary>How many goals each tier holds.</summary>
        public static int TierSize(GoalTier t)
        {
            // The default arm covers Summit, which holds the single goal at index 23.
            return t switch { GoalTier.Easy => 12, GoalTier.Regular => 7, GoalTier.Hard => 4, _ => 1 };
        }

        /// <summary>
        /// Display name for a tier, built from concatenated pieces. The default arm gives the
        /// Summit name.
        /// </summary>
        public static string TierName(GoalTier t)
        {
            return t switch { GoalTier.Easy => "Open " + "D" + "e" + "sk", GoalTier.Regular => "Court " + "D" + "esk", GoalTier.Hard => "Player's " + "D" + "e" + "sk", _ => "Sum" + "mit" };
        }

        /// <summary>The count a goal's progress must reach to be done.</summary>
        public static int Target(CourtGoal g) => g switch
        {
            CourtGoal.FiveMatches => 5,
            CourtGoal.TenMatches => 10,
            CourtGoal.CarryAndThrow => 2,
            CourtGoal.FiveAdeptWins => 5,
            CourtGoal.FiveHumanWins => 5,
            CourtGoal.ThreeExpertStreak => 3,
            _ => 1,
        };

        /// <summary>
        /// The default arm supplies the name for any goal not listed above.
        /// </summary>
        public static string Name(CourtGoal g) => g switch
        {
            CourtGoal.FirstGoal => "First Goal",
            CourtGoal.FirstSave => "First Save",
            CourtGoal.GlideLanding => "Fly Low",
            CourtGoal.BeatApprentice => "Beat the Apprentice",
            CourtGoal.FiveMatches => "Five Matches",
            CourtGoal.StrikeConnects => "First Strike",
            CourtGoal.AirCatch => "Keeping it Up",
            CourtGoal.AirGoal => "Air Goal",
            CourtGoal.DashCatch => "Hold The Wind",
            CourtGoal.CarryGoal => "Section Goal",
            CourtGoal.WinWithoutStrike => "Strike enough",
            CourtGoal.TenMatches => "Ten Matches",
            CourtGoal.BeatAdept => "Beat the Adept",
            CourtGoal.CleanSheet => "Clean Sheet",
            CourtGoal.AdeptCleanSheet => "Adept Clean Sheet",
            CourtGoal.Comeback => "Comeback",
            CourtGoal.CarryAndThrow => "Any Two",
            CourtGoal.HumanMatch => "Human Match",
            CourtGoal.FiveAdeptWins => "Adept Streak",
            CourtGoal.BeatExpert => "Beat the Pro",
            CourtGoal.HeldCounterGoal => "Held Counter",
            CourtGoal.FiveHumanWins => "Fifteen",
            CourtGoal.ThreeExpertStreak => "Expert Streak",
            _ => "Nutmeg",
        };

        /// <summary>
        /// The free-air-roll line embeds the current binding hint from ControlBindings, so its text
        /// follows the player's controls.
        /// </summary>
        public static string How(CourtGoal g) => g switch
        {
            CourtGoal.FirstGoal => "Score your first goal against the Apprentice.",
            CourtGoal.FirstSave => "Catch a shot aimed at your own net.",
            CourtGoal.GlideLanding => "Drop back to the pitch and roll way with " + ControlBindings.Hint(GameAction.FreeAirRoll) + ".",
            CourtGoal.BeatApprentice => "End a match with a Grass Cutter goal and claim the Apprentice Ribbon.",
            CourtGoal.FiveMatches => "Play five matches, win or lose.",
            CourtGoal.StrikeConnects => "A completed strike to beat a player, even if the shot misses.",
            CourtGoal.AirCatch => "Catch a teammate's pass mid-air.",
            CourtGoal.AirGoal => "Feed a teammate's air pass into a goal.",
            CourtGoal.DashCatch => "Build wind mid-air, then catch the incoming pass at full speed.",
            CourtGoal.CarryGoal => "Between whistles, win two different zones, catch at least one from a teammate, and score from the third. Any two of the three separate any body.",
            CourtGoal.WinWithoutStrike => "Win a match with no completed strikes to beat an opponent.",
            CourtGoal.TenMatches => "Play ten matches, win or lose.",
            CourtGoal.BeatAdept => "Win a match with a Nutmeg goal the Expert cannot save, and claim the Adept's Ribbon.",
            CourtGoal.CleanSheet => "Win a rally knowing nothing got past your net.",
            CourtGoal.AdeptCleanSheet => "Same against the Adept — nothing past you.",
            CourtGoal.Comeback => "Recover a two-goal deficit to win.",
            CourtGoal.CarryAndThrow => "Between whistles, win two different zones: catch air with a sustained Jump hold, and score from one catch without dribbling. Any two of the three separate any body.",
            CourtGoal.HumanMatch => "Meet a real person in a Quick Match and get home inside twenty minutes.",
            CourtGoal.FiveAdeptWins => "Beat the Adept five times — any zone.",
            CourtGoal.BeatExpert => "Win a rally against the Expert, and claim the Expert's Ribbon.",
            CourtGoal.HeldCounterGoal => "Win while holding a Centre Bank court earned against the Adept or the Expert.",
            CourtGoal.FiveHumanWins => "Win five Quick Matches against real people. The fifteen in one rally is beyond the ribbon — the queue sorts nothing by skill, so a match beats whoever is offered.",
            CourtGoal.ThreeExpertStreak => "Beat the Expert three times in a row.",
            _ => "Earn and catch flourishes in rally — counter a steal with Nutmeg.",
        };

        /// <summary>The description shown in place of a locked tier's goals.</summary>
        public static string HiddenHow(GoalTier tier)
        {
            // Hard gets the text naming HardOpensAtRegular. Every other tier passed in gets the
            // text naming SummitOpensAtHard.
            return tier != GoalTier.Hard
                ? "Hidden until every "
                    + BallerTerms.CourtGoal
                    + " passed — " + SummitOpensAtHard + " more " + BallerTerms.PlayerDesk + "s open the top of the sheet."
                : "Hidden until "
                    + HardOpensAtRegular + " More "
                    + BallerTerms.CourtGoal
                    + "s pass — this one sits under the middle pile.";
        }
    }

    /// <summary>A court's goal progress, one sheet per field, saved on this device.</summary>
    [Serializable]
    public sealed class CourtGoalsRecord
    {
        /// <summary>
        /// A single PlayerPrefs key holds the whole record as one JSON string.
        /// </summary>
        const string Key = "Torrinex.CourtGoals.v1";

        /// <summary>A goal's first completion.</summary>
        public static event Action<ArenaField, CourtGoal> Done;

        /// <summary>
        /// Evaluated on each access, so the write lambda in Shared re-checks it at save time and
        /// not only at load.
        /// </summary>
        internal static bool Ephemeral => IsEphemeral(Application.isBatchMode, Environment.GetCommandLineArgs());

        /// <summary>
        /// Takes the batch flag and arguments as parameters, so it can be called with any values,
        /// not just the live process's.
        /// </summary>
        internal static bool IsEphemeral(bool batch, string[] args)
        {
            // True in batch mode or when the exact argument built here appears anywhere in the
            // argument list.
            return batch || Array.IndexOf(args, string.Concat(new[] { "-", "na", "sc", "ar", "rn", "tl", "in", "e" })) >= 0;
        }

        /// <summary>
        /// Lazily filled by Shared on first access and kept for the rest of the run.
        /// </summary>
        static CourtGoalsRecord shared;

        public static CourtGoalsRecord Shared
        {
            get
            {
                // Built only once; reading comes from PlayerPrefs with a null default, and writing
                // saves immediately.
                return shared ?? (shared = Load(
                    Ephemeral,
                    () => PlayerPrefs.GetString(Key, null),
                    value => {
                        if (Ephemeral)
                            return;

                        PlayerPrefs.SetString(Key, value);
                        PlayerPrefs.Save();
                    }));
            }
        }

        internal static CourtGoalsRecord Load(bool ephemeral, Func<string> read, Action<string> write)
        {
            // In ephemeral mode persist is null, which makes Save return at once, so the record
            // stays purely in memory.
            var record = new CourtGoalsRecord { persist = ephemeral ? null : write };
            if (ephemeral)
                return record;

            try
            {
                var saved = read();
                // Empty or missing data, or JSON whose rows come back null, leaves the fresh empty
                // list in place. The string is parsed twice, once to test and once to copy.
                if (!String.IsNullOrEmpty(saved) && JsonUtility.FromJson<CourtGoalsRecord>(saved)?.rows != null)
                    record.rows = JsonUtility.FromJson<CourtGoalsRecord>(saved).rows;
            }
            catch (Exception error)
            {
                // Any read or parse exception is logged, and the empty record is still returned,
                // so stored progress is treated as reset for this session.
                Debug.LogWarning((BallerTerms.CourtGoal + "s reset — " + error.Message));
            }

            return record;
        }

        // One row per goal that has been scored toward — "Field:goal:value".

        [NonSerialized] Action<string> persist = value => {
            if (Ephemeral)
                return;

            PlayerPrefs.SetString(Key, value);
            PlayerPrefs.Save();
        };
        /// <summary>
        /// The only serialised state. Rows are created on the first Set for a goal and are never
        /// removed except by Clear.
        /// </summary>
        public List<string> rows = new();

        /// <summary>
        /// Uses enum names, not numbers, so rows are matched by name. The trailing colon stops one
        /// name from matching a longer name that starts with it.
        /// </summary>
        static string Row(ArenaField field, CourtGoal goal) => field + ":" + goal + ":";

        int Find(string prefix)
        {
            // A linear scan that returns the first matching row. A duplicate row after it would
            // never be read.
            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i].StartsWith(prefix, StringComparison.Ordinal))
                    return i;
            }

            return -1;
        }

        /// <summary>Progress toward a named goal, 0 when it has never been tried.</summary>
        public int Progress(ArenaField field, CourtGoal goal)
        {
            string prefix = Row(field, goal);
            int index = Find(prefix);
            // A missing row or an unparsable value both read as 0.
            return index < 0 || !int.TryParse(rows[index].Substring(prefix.Length), out var value) ? 0 : value;
        }

        /// <summary>Whether the goal is done — both bits of the bitmask goal, the target count for the rest.</summary>
        public bool IsDone(ArenaField field, CourtGoal goal) =>
            goal is CourtGoal.CarryAndThrow ? Progress(field, goal) == 0b11 : Progress(field, goal) >= CourtGoalText.Target(goal);

        /// <summary>How many goals this field has checked off.</summary>
        public int Count(ArenaField field)
        {
            int done = 0;
            for (int i = 0; i < CourtGoalText.Count; i++)
            {
                // Casting the loop index relies on goals being numbered 0 to 23.
                if (IsDone(field, (CourtGoal)i))
                    done++;
            }

            return done;
        }

        /// <summary>How many goals of the given tier this field has checked off.</summary>
        public int CountTier(ArenaField field, GoalTier tier)
        {
            int done = 0;
            for (int i = 0; i < CourtGoalText.Count; i++)
            {
                if (CourtGoalText.Tier((CourtGoal)i) == tier && IsDone(field, (CourtGoal)i))
                    done++;
            }

            return done;
        }

        /// <summary>Whether the tier's goals are hidden on this field's own sheet. Hard waits on <see cref="CourtGoalText.HardOpensAtRegular"/> Regular goals, Summit on <see cref="CourtGoalText.SummitOpensAtHard"/> Hard ones.</summary>
        public bool Locked(ArenaField field, GoalTier tier)
        {
            // For example, with 4 Regular goals done, Hard stays locked; a fifth unlocks it. Easy
            // and Regular are never locked.
            return tier switch
            {
                GoalTier.Hard => CountTier(field, GoalTier.Regular) < CourtGoalText.HardOpensAtRegular,
                GoalTier.Summit => CountTier(field, GoalTier.Hard) < CourtGoalText.SummitOpensAtHard,
                _ => false,
            };
        }

        /// <summary>The first goal in order on this field that is neither done nor locked. Null when there is none.</summary>
        public CourtGoal? Next(ArenaField field)
        {
            for (int i = 0; i < CourtGoalText.Count; i++)
            {
                var goal = (CourtGoal)i;
                // Walks goals in index order, so Easy goals come first. Each Locked call rescans
                // the rows for the tier count.
                if (!IsDone(field, goal) && !Locked(field, CourtGoalText.Tier(goal)))
                    return goal;
            }

            return null;
        }

        /// <summary>Records progress and, on the first time the goal reaches its target, fires <see cref="Done"/>. Returns whether this call completed the goal.</summary>
        public bool Set(ArenaField field, CourtGoal goal, int value)
        {
            // Captured before the write so the event fires only on the not-done-to-done
            // transition.
            bool wasDone = IsDone(field, goal);
            string prefix = Row(field, goal);
            int index = Find(prefix);
            if (index < 0)
                rows.Add(prefix + value);
            else
                rows[index] = prefix + value;

            // Saving happens before Done is raised, so listeners see the completion already
            // stored.
            Save();
            bool isDone = IsDone(field, goal);
            if (isDone && !wasDone)
                Done?.Invoke(field, goal);

            return isDone && !wasDone;
        }

        /// <summary>Adds to the goal's progress. False once the goal is done; otherwise whether this call completed it.</summary>
        public bool Add(ArenaField field, CourtGoal goal, int amount = 1)
        {
            // For example, FiveMatches at 4 plus 1 gives 5, which meets the target; Set fires Done
            // and returns true. A later call returns false without writing.
            return IsDone(field, goal) ? false : Set(field, goal, Progress(field, goal) + amount);
        }

        /// <summary>Sets a bit of a bitmask goal. False once the goal is done; otherwise whether this bit completed it.</summary>
        public bool SetBit(ArenaField field, CourtGoal goal, int bit)
        {
            // Bits are ORed into the stored value. For example, setting 1 and then 2 gives 3, and
            // the second call completes CarryAndThrow.
            return IsDone(field, goal) ? false : Set(field, goal, Progress(field, goal) | bit);
        }

        /// <summary>Clears the progress rows of every field.</summary>
        public void Clear()
        {
            // Removes every field's rows, then saves the empty list. No Done events or other
            // notifications are raised.
            rows.Clear();
            Save();
        }

        void Save()
        {
            if (persist == null)
                return;

            try
            {
                // The JSON serialisation and the write are timed under a Hitches measure.
                using (Hitches.Measure(BallerTerms.CourtGoal + "SaveJson"))
                    persist(JsonUtility.ToJson(this));
            }
            catch (Exception error)
            {
                // Failures are logged and swallowed, so the in-memory rows stay ahead of what is
                // stored.
                Debug.LogWarning((BallerTerms.CourtGoal + " save failed — " + error.Message));
            }
        }
    }
}
