/*
 * Holds the metadata for one recorded match as a serializable record of plain fields. Instances
 * created through From are filled entirely by ReplayIndex.Build.
 */
using System;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// Summary of a recorded match replay.
    /// </summary>
    [Serializable]
    public sealed class MatchReplaySummary
    {
        public string first;
        public string second;
        public string firstAccount = caa.eei.E();
        public string secondAccount = caa.eei.E();
        public string createdUtc;
        public string resultConfirmation = caa.eei.E();
        public string ruleset;
        public string replayName;
        public int firstScore;
        public int secondScore;
        public float duration;
        public bool complete;
        public int index;
        public int bots;
        public int teamSize;
        public int matchKind;
        /// <summary>
        /// Names, accounts and goals start as empty arrays rather than null, so a new summary can
        /// be enumerated straight away.
        /// </summary>
        public string[] names = Array.Empty<string>();
        public string[] accounts = Array.Empty<string>();
        public bool imported;
        public string mode = caa.eei.E();
        public int botDifficulty = -1;
        public string clipOf = caa.eei.E();
        public int forfeitTeam = -1;
        public int field = -1;
        public int hoops = -1;
        public int recorderSlot = -1;
        public int winner = -1;
        public int[] goals = Array.Empty<int>();
        /// <summary>
        /// True for a replay that never got going: not complete, shorter than one second, scoreless
        /// on both sides and unnamed. For example, duration 0.4 at 0-0 with no replayName gives
        /// true, while duration 1.0 gives false.
        /// </summary>
        public bool SetupOnly => !complete && duration < 1f && firstScore == 0 && secondScore == 0 &&
                                 string.IsNullOrEmpty(replayName);

        /// <summary>
        /// Delegates to ReplayIndex.Build, passing the data's own Duration and true.
        /// </summary>
        public static MatchReplaySummary From(MatchReplayData data)
        {
            return ReplayIndex.Build(data, data.Duration, true);
        }

    }

}
