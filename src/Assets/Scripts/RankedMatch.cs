/*
 * Serializable records for ranked play, built from public fields so JSON libraries can map them.
 * They cover match start, report, career and result payloads, the query bodies, and the
 * leaderboard, cup and history views. Only RankedChange and RankedHistoryEntry hold logic, and
 * both turn placement counts into rating labels.
 */
using System;
using System.Linq;
using PlayFab;
using PlayFab.MultiplayerModels;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Newtonsoft.Json;
using System.Security.Cryptography;

namespace Torrinex
{
    [Serializable] internal sealed class RankedStart
    {
        public string matchId, host, guest, ruleset, configurationHash; public int configurationVersion;
    }
    [Serializable] internal sealed class RankedReport
    {
        /// <summary>
        /// forfeit starts at -1 but winner has no initializer, so a new report starts with winner
        /// 0.
        /// </summary>
        public string matchId; public int[] score; public int winner, forfeit = -1; public bool complete, tuned; public CareerReport career;
    }
    [Serializable] public sealed class CareerReport
    {
        /// <summary>
        /// field starts at -1 and seats at an empty array, so a new career report never has a null
        /// seat list.
        /// </summary>
        public string mode = ""; public int @field = -1; public int hoops; public bool overtime; public CareerSeat[] seats = Array.Empty<CareerSeat>();
    }
    [Serializable] public sealed class CareerSeat
    {
        public int team; public string account = ""; public MatchStats stats = new MatchStats();
    }
    [Serializable] public sealed class CareerAward
    {
        public bool counted, stats; public int xp, before, after;
    }
    [Serializable] internal sealed class MatchmakingEligibility
    {
        public bool allowed, exempt; public int retryAfterSeconds;
    }
    [Serializable] internal sealed class RankedQuery { public string matchId; }
    [Serializable] internal sealed class RankedBoardQuery { public string mode; }
    [Serializable] public sealed class CupDuo
    {
        public int rank, rating, games, wins, losses;
        public string[] players = Array.Empty<string>();
        public string duoName;
    }
    [Serializable] public sealed class CupWindow
    {
        public string start, end;
    }
    [Serializable] public sealed class CupBoard
    {
        public CupDuo you;
        public bool open;
        public int placement;
        public CupDuo[] standings = Array.Empty<CupDuo>();
        public CupWindow[] windows = Array.Empty<CupWindow>();
    }
    [Serializable] public sealed class RankedChange
    {
        public int before, after, delta, games, placement;
        public bool placementComplete;
        /// <summary>
        /// A placement of 0 or less means the placement length is unknown, so Placing is false
        /// whatever the game count.
        /// </summary>
        public bool PlacementKnown => placement > 0;
        public bool Placing => PlacementKnown && games < placement;
        /// <summary>
        /// Never negative: with placement 10, 7 games leave 3 and 12 games leave 0.
        /// </summary>
        public int Remaining => Mathf.Max(0, placement - games);
        /// <summary>
        /// Only exactly 1 gets the singular form, so 3 gives "3 MATCHES TO RATING" and 0 gives "0
        /// MATCHES TO RATING".
        /// </summary>
        public static string RemainingLabel(int remaining) { return remaining == 1 ? "1 MATCH TO RATING" : remaining + " MATCHES TO RATING"; }
    }
    [Serializable] public sealed class RankedOutcome
    {
        /// <summary>
        /// winner and forfeit start at -1, while score has no initializer and starts null.
        /// </summary>
        public bool complete; public int[] score; public int winner = -1, forfeit = -1;
    }
    [Serializable] internal sealed class RankedResult
    {
        public string status; public bool won, devVictory;
        public RankedChange mmr; public CareerAward career; public RankedOutcome outcome;
    }
    [Serializable] internal sealed class RankedHistoryQuery
    {
        /// <summary>
        /// limit defaults to 5 entries when the caller does not set it.
        /// </summary>
        public string mode; public int limit = 5;
    }
    [Serializable] internal sealed class RankedHistoryPageQuery
    {
        /// <summary>
        /// beforeVersion and generation start at 0 unless the caller sets them, and limit again
        /// defaults to 5.
        /// </summary>
        public string mode; public int beforeVersion, generation, limit = 5;
    }
    [Serializable] public sealed class RankedHistoryEntry
    {
        public string matchId; public long at; public int version, games, placement, before, after, delta;
        public bool won;
        /// <summary>
        /// Before placement ends this shows the matches left. On the placement game it shows the
        /// rating becoming ranked. After that it shows the rating and change, so after 1520 and
        /// delta -15 give "1,520 RATING (-15)" under an English culture, and a delta of 0 shows
        /// "+0".
        /// </summary>
        public string RatingLabel => games < placement ? RankedChange.RemainingLabel(placement - games) : games == placement ? after.ToString("N0") + " RATING BECOMES RANKED" : after.ToString("N0") + " RATING (" + (delta >= 0 ? "+" : "-") + Mathf.Abs(delta) + ")";
    }
    [Serializable] public sealed class RankedHistory
    {
        public string mode; public int generation, availableFromVersion, nextVersion;
        public RankedHistoryEntry[] entries = Array.Empty<RankedHistoryEntry>();
    }
    [Serializable] public sealed class RankedEntry { public int rank, mmr; public string name; public bool you; }
    [Serializable] public sealed class RankedStanding
    {
        public int rank, mmr, games, wins, losses, placement;
    }
    [Serializable] public sealed class RankedChampion
    {
        public string name, skin; public int mmr; public bool you; public string[] items = Array.Empty<string>();
    }
    [Serializable] public sealed class RankedSovereign
    {
        /// <summary>
        /// first and reignMilliseconds are long, wide enough for millisecond counts that would
        /// overflow an int.
        /// </summary>
        public string name; public long first, reignMilliseconds; public int reigns, succession;
        public bool reigning, you, historyComplete; public RankedReign[] history = Array.Empty<RankedReign>();
    }
    [Serializable] public sealed class RankedReign
    {
        public long from, to, milliseconds; public bool ongoing;
    }
    [Serializable] public sealed class RankedBoard
    {
        public int placement;
        public RankedStanding you;
        public RankedChampion champion;
        public RankedEntry[] top = Array.Empty<RankedEntry>();
        public RankedSovereign[] sovereigns = Array.Empty<RankedSovereign>();
    }
}
