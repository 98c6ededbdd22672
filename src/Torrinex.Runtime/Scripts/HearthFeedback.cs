/*
 * Records a playtest summary of a finished match. WriteSummary builds a Note with Summarize from
 * the match report and the active MagicTuning, keeps it in Last, and, when persist is set, writes
 * it as indented JSON under Folder. SaveRatings then stores the player's clamped 0–5 answers in
 * that same Note and rewrites the same file. QuestionsFor picks the stored question set from the
 * tuning flags. Last, LastPath and Notice are static state shared by these calls, so SaveRatings
 * does nothing before a WriteSummary and only touches disk when that summary was saved.
 */
using System;
using System.IO;
using UnityEngine;

namespace Torrinex
{
    public static class HearthFeedback
    {
        public static string[] QuestionsFor(MagicTuning t)
        {
            // With no tuning the default question set is used.
            if (t == null) return Questions;
            // ImpulsePull is checked first, so it wins when CatchWindow is also set.
            return t.ImpulsePull ? ImpulseQuestions
                 : t.CatchWindow ? CatchQuestions : Questions;
        }

        /// <summary>
        /// A null or empty override falls back to a "Feedback" folder under persistent data.
        /// </summary>
        public static string FolderOverride;
        public static readonly string[] Questions =
        {
            "Did the fire become a resource you chose to reveal, hold, and soften?",
            "Did a bow create offense by being honestly aimed across the duel line?",
            "Did the levels explain themselves as moves: anchored, reeling, or charging?"
        };
        public static readonly string[] CatchQuestions =
        {
            "Did a catch create offense, or did losing height simply erase the energy?",
            "Did levels read as honest moves: charging, keeping height, or taking the same ray?",
            "Would each player choose when to nurse the sway and when to take the rent?"
        };

        public static readonly string[] ImpulseQuestions =
        {
            "Did HAULING read as a purchase - reserve spent, soot visibly growing?",
            "Did each player choose WHEN to haul, and perhaps decline?",
            "Did a clean haul feel like an event across the pair rather than slower sway?"
        };

        /// <summary>
        /// Serializable with public fields so JsonUtility can write it. Every question set has
        /// three entries, matching the three ratings.
        /// </summary>
        [Serializable]
        public sealed class Note
        {
            public int version = 1;
            public string id, createdUtc, replayName, ruleset;
            public string[] names = new string[2];
            public bool heatResource, tugOfWar, goalWard, reel;
            public bool impulsePull;
            public float impulseReserve, impulseRefillTime, impulsePush;
            public float heatHoldRate, heatBrakeRate, heatAmbient, heatLooseCool;
            public float heatGripThreshold, heatBurnCooldown, heatBraceCost;
            public float wardRadius, reelMinRadius, reelRate, reelPressureStart, maximumSwingRadius;
            public float duration;
            public int[] score = new int[2];
            /// <summary>
            /// Default winner of -1, replaced by the report's value in Summarize.
            /// </summary>
            public int winner = -1;
            public MatchStats[] players = { new MatchStats(), new MatchStats() };
            public float[] meanReleaseRadius = new float[2];
            public string[] questions = HearthFeedback.Questions;
            public int[] ratings = new int[3];
        }

        public static Note Last { get; private set; }
        public static string LastPath { get; private set; }
        public static string Notice { get; private set; } = "";

        public static string Folder
        {
            get
            {
                return string.IsNullOrEmpty(FolderOverride)
                    ? Path.Combine(Application.persistentDataPath, "Feedback")
                    : FolderOverride;
            }
        }

        public static Note Summarize(MatchExperience exp)
        {
            // Reads exp.Report and exp.world.tuning without null checks; WriteSummary checks the
            // report before calling this.
            return Summarize(exp.Report, exp.world.tuning);
        }

        /// <summary>
        /// Names and scores are cloned and each player's stats are copied, for exactly players 0
        /// and 1. The tuning flags and values are copied field by field.
        /// </summary>
        public static Note Summarize(MatchReport report, MagicTuning t)
        {
            return new Note
            {
                id = report.id,
                createdUtc = report.createdUtc,
                replayName = report.replayName,
                ruleset = report.ruleset,
                names = (string[])report.names.Clone(),
                heatResource = t.HeatResource,
                tugOfWar = t.TugOfWar,
                goalWard = t.GoalWard,
                reel = t.Reel,
                impulsePull = t.ImpulsePull,
                impulseReserve = t.impulseReserve,
                impulseRefillTime = t.impulseRefillTime,
                impulsePush = t.impulsePush,
                heatHoldRate = t.heatHoldRate,
                heatBrakeRate = t.heatBrakeRate,
                heatAmbient = t.heatAmbient,
                heatLooseCool = t.heatLooseCool,
                heatGripThreshold = t.heatGripThreshold,
                heatBurnCooldown = t.heatBurnCooldown,
                heatBraceCost = t.heatBraceCost,
                wardRadius = t.wardRadius,
                reelMinRadius = t.reelMinRadius,
                reelRate = t.reelRate,
                reelPressureStart = t.reelPressureStart,
                maximumSwingRadius = t.maximumSwingRadius,
                questions = QuestionsFor(t),
                score = (int[])report.score.Clone(),
                winner = report.winner,
                duration = report.duration,
                players = new[] { report.players[0].Copy(), report.players[1].Copy() },
                meanReleaseRadius = new[]
                {
                    report.players[0].MeanReleaseRadius, report.players[1].MeanReleaseRadius
                }
            };
        }

        public static void WriteSummary(MatchExperience exp, bool persist)
        {
            if (exp == null || exp.Report == null) return;
            // LastPath and Notice are reset before the persist check, so an unsaved summary cannot
            // leave an older file path for SaveRatings to overwrite with this note.
            Last = Summarize(exp);
            LastPath = null;
            Notice = "";
            if (!persist) return;
            try
            {
                Directory.CreateDirectory(Folder);
                // The file is named by report id, so a second summary with the same id overwrites
                // the first.
                LastPath = Path.Combine(Folder, Last.id + ".hearthnote.json");
                File.WriteAllText(LastPath, JsonUtility.ToJson(Last, true));
                Notice = "Test note saved";
            }
            catch (Exception e)
            {
                // When CreateDirectory throws, LastPath stays null. When only the write fails,
                // LastPath is already set and SaveRatings will try that path again.
                Debug.LogWarning("Hearthcasting: core summary was not written: " + e.Message);
                Notice = "Test note not written";
            }
        }

        public static void SaveRatings(int[] ratings)
        {
            if (Last == null || ratings == null) return;
            // A fresh three-slot array: missing answers stay 0 and extra ones are ignored. For
            // example, {7, -1} becomes {5, 0, 0}.
            Last.ratings = new int[3];
            for (int i = 0; i < 3 && i < ratings.Length; i++)
                Last.ratings[i] = Mathf.Clamp(ratings[i], 0, 5);
            // Without a saved file the ratings live only in Last.
            if (LastPath == null) return;
            try
            {
                File.WriteAllText(LastPath, JsonUtility.ToJson(Last, true));
                Notice = "Test note saved";
            }
            catch (Exception e)
            {
                Debug.LogWarning("Hearthcasting: ratings not saved with summary: " + e.Message);
                Notice = "Test note not written";
            }
        }
    }
}
