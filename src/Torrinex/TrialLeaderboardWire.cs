/*
 * Serializable shapes exchanged with the trial leaderboard service through JsonUtility: board
 * replies with ranked standings, the course sent with each request, and the attempt-start and
 * score-submission messages.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace Torrinex
{
    [Serializable]
    public sealed class TrialStanding
    {
        public string name;
        public int rank;
        public float score;
        public bool you;
    }

    [Serializable]
    public sealed class TrialBoard
    {
        public TrialStanding you;
        public TrialStanding[] top = Array.Empty<TrialStanding>();
    }

    [Serializable]
    internal sealed class TrialCourseRequest
    {
        public string scheme, configurationHash;
        public int trial, configurationVersion;
        public bool daily;
        /// <summary>
        /// Defaults to 4, the same default TrialVersion uses.
        /// </summary>
        public int recordSet = 4;
    }

    [Serializable]
    internal sealed class TrialAttemptReply
    {
        public string attempt;
        public bool daily;
    }

    [Serializable]
    internal sealed class TrialScoreRequest
    {
        public string attempt;
        public float score;
    }
}
