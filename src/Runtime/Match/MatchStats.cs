using System;
using UnityEngine;

namespace Torrinex
{
    // One player's part in one match: counts, totals and records that add up across matches.
    [Serializable]
    public sealed class MatchStats
    {
        public int points;
        public int goals;
        public int aerialGoals;
        public int longGoals;
        public int saves;
        public int steals;
        public int deflections;
        public int knockdowns;
        public int touches;
        public int emberJumps;
        public float airSeconds;
        public float pullSeconds;
        public float distance;
        // Releases, and the summed radius behind MeanReleaseRadius.
        public int releases;
        public int heatDrops;
        public float releaseRadiusSum;
        // Strikes and dashes: how many were tried and how many connected. A strike breaking
        // another player's hold is counted separately.
        public int strikes;
        public int strikeHits;
        public int strikeBreaks;
        public int dashes;
        public int dashHits;
        // Why a play missed.
        public int whiffs;
        public int whiffWrongSide;
        public int whiffTooFast;
        public int whiffProtected;
        public int holdSnaps;
        public int carriedGoals;
        // The work that puts someone else on the board.
        public int assists;
        public int shots;
        public int shotsOnTarget;
        public int clears;
        public int epicSaves;
        public int catches;
        public float topSpeed;
        public float fastestGoal;
        public float longestGoal;

        public MatchStats Copy()
        {
            // A shallow copy is enough because every field is a value type.
            return (MatchStats)MemberwiseClone();
        }
        /// <summary>
        /// Summing radii rather than storing a mean keeps Add correct: 2 releases summing 3 and 3
        /// releases summing 12 give 15 / 5 = 3. No releases gives 0.
        /// </summary>
        public float MeanReleaseRadius
            { get { return releases > 0 ? releaseRadiusSum / releases : 0f; } }

        /// <summary>
        /// Counts and totals add, while topSpeed and longestGoal keep the larger value.
        /// </summary>
        public void Add(MatchStats s)
        {
            points += s.points; goals += s.goals; aerialGoals += s.aerialGoals;
            longGoals += s.longGoals; saves += s.saves; steals += s.steals;
            deflections += s.deflections; knockdowns += s.knockdowns; touches += s.touches;
            emberJumps += s.emberJumps; airSeconds += s.airSeconds; pullSeconds += s.pullSeconds;
            distance += s.distance; releases += s.releases; heatDrops += s.heatDrops;
            releaseRadiusSum += s.releaseRadiusSum; strikes += s.strikes;
            strikeHits += s.strikeHits; strikeBreaks += s.strikeBreaks; dashes += s.dashes;
            dashHits += s.dashHits; whiffs += s.whiffs; whiffWrongSide += s.whiffWrongSide;
            whiffTooFast += s.whiffTooFast; whiffProtected += s.whiffProtected;
            holdSnaps += s.holdSnaps; carriedGoals += s.carriedGoals; assists += s.assists;
            shots += s.shots; shotsOnTarget += s.shotsOnTarget; clears += s.clears;
            epicSaves += s.epicSaves; catches += s.catches;
            topSpeed = Mathf.Max(topSpeed, s.topSpeed);
            longestGoal = Mathf.Max(longestGoal, s.longestGoal);
            // A fastestGoal of 0 means no goal yet, so the smallest positive time wins: 0 and 12.5
            // give 12.5, then 9 gives 9.
            if (s.fastestGoal > 0f && (fastestGoal <= 0f || s.fastestGoal < fastestGoal))
                fastestGoal = s.fastestGoal;
        }
    }

    // A thing worth watching again. `kind` is a stable word; `title` is ready to print rather
    // than built from fragments at the other end of the network.
    [Serializable]
    public sealed partial class MatchMoment
    {
        public float time;
        public int player;
        public int points;
        public string kind;
        public string title;

        /// <summary>
        /// Shallow copy. The strings are shared, but C# strings cannot change in place, so each
        /// copy's fields can still be reassigned on their own.
        /// </summary>
        public MatchMoment Copy()
        {
            return (MatchMoment)MemberwiseClone();
        }
    }
}
