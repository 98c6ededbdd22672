/*
 * Holds the serialisable party state as public fields, mostly arrays that must stay index-aligned:
 * playing, selectionTokens, streaks and seatNumbers per seat, and waiting with waitingTokens per
 * waiter. Valid checks the cross-array rules together, such as ascending unique seat numbers,
 * unique 32-character tokens across seats and waiters, queued being a subset of waiting
 * volunteers, and at most Capacity members. The small lookup helpers resolve a member id to its
 * seat, physical seat, queue position or current token.
 */
using System;
using System.Linq;

namespace Torrinex
{
    // Party roster and round rotation. Seated members are ordered by their
    // physical seat number (even = team 0); everyone else waits, and
    // volunteers among them queue for the next free seat.
    [Serializable]
    public sealed partial class PartyRotation
    {
        public int revision;          // monotonic
        public int field;
        public int hoops;
        public int timeOfDay;
        public int bots;
        public bool infiniteEnergy;
        /// <summary>
        /// Starts at 1; Valid rejects anything lower.
        /// </summary>
        public int round = 1;
        /// <summary>
        /// Valid accepts 1 to 3; physical seats then run from 0 to teamSize*2-1.
        /// </summary>
        public int teamSize = 3;
        public int winner = -1;       // -1: no winning team
        public string session = "";   // one id per round
        public string phase = Open;
        public string room = "";
        public string host = "";
        public string relayRegion = "";
        public string[] playing = Array.Empty<string>();     // id per active seat, ordered by seatNumbers
        public string[] waiting = Array.Empty<string>();
        public string[] waitingTokens = Array.Empty<string>(); // same order as waiting
        public string[] queued = Array.Empty<string>();        // subset of waiting, front first
        public string[] selectionTokens = Array.Empty<string>(); // same order as playing
        public string[] volunteers = Array.Empty<string>();    // participating members
        public string[] sidelined = Array.Empty<string>();     // forced watchers
        public string[] teamChoices = Array.Empty<string>();   // handled team-choice request ids
        public int[] seatNumbers = Array.Empty<int>();   // physical seats, even = team 0
        public int[] streaks = Array.Empty<int>();       // consecutive rounds played
        /// <summary>
        /// Valid requires exactly one score per seated member while Resolving.
        /// </summary>
        public int[] scores = Array.Empty<int>();        // per-seat scores while resolving
        public bool heat = true;
        public string notice = "";
        /// <summary>
        /// Caps seated plus waiting members, the recorded team-choice ids and the length of room.
        /// </summary>
        public const int Capacity = 12;
        // Phases, as the checks and the menus compare them.
        public const string Open = "waiting", Starting = "joining", Playing = "playing", Resolving = "Complete";
        public const string HostDisconnectedNotice = "The host disconnected. Match ended; your party is still together.";
        public const string LeaderEndedNotice = "The party leader ended the round. Your party is still together.";
        public bool Valid()
        {
            // Any single broken rule rejects the whole state; the checks cover setting ranges,
            // array lengths, uniqueness and the subset relations between queued, volunteers,
            // sidelined and the seat lists.
            if (teamSize is < 1 or > 3 || playing is null || waiting is null || streaks is null || volunteers is null || sidelined is null || teamChoices is null || teamChoices.Length > Capacity ||
                teamChoices.Any(token => !string.IsNullOrEmpty(token) && (token.Length != 32 || !token.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))) || teamChoices.Distinct().Count() != teamChoices.Length ||
                bots is < 0 or > 4 || seatNumbers is null || seatNumbers.Length != playing.Length ||
                seatNumbers.Any(seat => seat < 0 || seat >= teamSize * 2) ||
                seatNumbers.Distinct().Count() != seatNumbers.Length || !seatNumbers.SequenceEqual(seatNumbers.OrderBy(seat => seat)) ||
                queued is null || waitingTokens is null || waitingTokens.Length != waiting.Length ||
                selectionTokens is null || selectionTokens.Length != playing.Length ||
                waitingTokens.Concat(selectionTokens).Any(token => string.IsNullOrEmpty(token) || token.Length != 32) ||
                waitingTokens.Concat(selectionTokens).Distinct().Count() != waitingTokens.Length + selectionTokens.Length ||
                queued.Any(id => !waiting.Contains(id) || !volunteers.Contains(id)) || queued.Distinct().Count() != queued.Length ||
                volunteers.Any(id => !playing.Contains(id) && !waiting.Contains(id)) || volunteers.Distinct().Count() != volunteers.Length ||
                sidelined.Any(id => !playing.Contains(id)) || sidelined.Distinct().Count() != sidelined.Length ||
                relayRegion is null || relayRegion.Length > 64 || relayRegion.Any(c => !char.IsLetterOrDigit(c) && c != '-') ||
                scores is null || notice is null || notice.Length > 256 || room is null || room.Length > Capacity ||
                field is < 0 or > 2 || hoops is < 0 or > 2 || timeOfDay is < 0 or > 3 || (phase == Resolving && scores.Length != playing.Length) ||
                playing.Length > teamSize * 2 || playing.Length != streaks.Length || playing.Length + waiting.Length > Capacity || round < 1 || revision < 0 || winner is < -1 or > 1 ||
                countdownAt < 0 || advanceAt < 0 || startingAt < 0 || (countdownAt > 0 && phase != Open) || (advanceAt > 0 && phase != Resolving) ||
                phase is not (Open or Starting or Playing or Resolving))
                return false;
            // Seated and waiting ids together must be non-empty, at most 64 characters and unique,
            // so nobody holds both a seat and a waiting slot.
            var members = playing.Concat(waiting).ToArray();
            if (!members.All(id => !string.IsNullOrEmpty(id) && id.Length <= 64) || members.Distinct().Count() != members.Length)
                return false;
            // Outside Open the host must be seated and a session id of up to 64 characters must be
            // set.
            return phase == Open || playing.Contains(host) && !string.IsNullOrEmpty(session) && session.Length <= 64;
        }

        public string LineupLabel
        {
            get
            {
                // With bots the label shows the configured size, e.g. 3v3 for teamSize 3.
                if (bots > 0) return $"{teamSize}v{teamSize}";
                if (playing.Length == 0) return $"idle {teamSize}v";
                // Even seats count for team 0; seats [0,2,3] give 2 and 1, shown larger first as
                // 2v1.
                int first = seatNumbers.Count(seat => (seat & 1) == 0), second = playing.Length - first;
                return $"{Math.Max(first, second)}v{Math.Min(first, second)}";
            }
        }
        public string map => ArenaFields.Name((ArenaField)field);
        public string mode => "Challengers"; // the rule OpenNextRound plays: the losing team gives way to the queue
        public int Seat(string id) => Array.IndexOf(playing, id); // slot index, -1 if not playing
        public int CourtSeat(string id) // physical seat, -1 if not playing
            => Seat(id) is var s && s >= 0 && s < seatNumbers.Length ? seatNumbers[s] : -1;
        public int WaitPosition(string id) => Array.IndexOf(queued, id) + 1; // 1-based queue position, 0 if not waiting
        public bool Participating(string id) => volunteers.Contains(id);
        /// <summary>
        /// Returns an empty string when the id is not waiting.
        /// </summary>
        public string WaitingToken(string id) => Array.IndexOf(waiting, id) is var i && i >= 0 && i < waitingTokens.Length ? waitingTokens[i] : "";
        public string SelectionToken(string id) => Seat(id) is var i && i >= 0 && i < selectionTokens.Length ? selectionTokens[i] : "";
        /// <summary>
        /// A seated member's current token is the seat token, otherwise the waiting token.
        /// </summary>
        public string ChoiceToken(string id) => Seat(id) < 0 ? WaitingToken(id) : SelectionToken(id);
        /// <summary>
        /// The N format gives 32 hexadecimal digits without dashes, the length Valid requires of
        /// every seat and waiting token.
        /// </summary>
        static string CardId() => Guid.NewGuid().ToString("N");
    }
}
