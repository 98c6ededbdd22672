using System;
using UnityEngine;

namespace Torrinex
{
    public static class Spectating
    {
        /// <summary>Watchers one match admits.</summary>
        public const int MaxWatchers = 4;

        /// <summary>Seats a match's room holds in all: the two players, then the
        /// watcher allowance.</summary>
        public const int SessionCapacity = 6;

        /// <summary>World-state packets go to a watcher every nth frame.</summary>
        public const int SnapshotDivisor = 2;

        /// <summary>Where a direct challenge's reference is remembered.</summary>
        public const string ChallengerKey = "challenger";

        public const string VersionReason = "The game versions do not match. Install the same build.";
        public const string RoomFullReason = "This room is full or the match has started.";
        public const string WatchersFullReason = "This match already has the most watchers. Try another match.";
        public const string NotLiveReason = "This match hasn't started yet. Try again in a moment.";
        public const string FreePlayReason = "Free play rooms can't be watched.";
        public const string EndedReason = "This match has ended.";
        public const string PartyMovedOnReason = "Your party went on without you. Your results and replay are still here.";
        public const string PrivateReason = "This match is private.";
        public const string ChallengeTakenReason = "Someone else accepted that challenge first.";

        /// <summary>Seats a room holds for the given team size plus the watcher allowance.</summary>
        public static int Capacity(int seats) => Teams.Clamp(seats) + MaxWatchers;

        /// <summary>
        /// Includes the protocol version, so a client from another build matches neither payload
        /// and Decide refuses it with VersionReason.
        /// </summary>
        public static string PlayerPayload => "red:" + NetworkProtocol.Version.ToString();
        /// <summary>
        /// Extends the player payload, so the two strings never compare equal.
        /// </summary>
        public static string WatcherPayload => PlayerPayload + ":reader";

        /// <summary>
        /// Every lobby tag carries the protocol version, so the tags differ between protocol
        /// versions.
        /// </summary>
        private static string Role(string name) => name + ":" + NetworkProtocol.Version.ToString();
        public static string QuickTag => Role("quick");
        public static string TeamQuickTag => Role("team-quick");
        /// <summary>
        /// Rooms with two or fewer seats use the plain quick tag.
        /// </summary>
        public static string QuickTagFor(int seats) => seats <= 2 ? QuickTag : TeamQuickTag;
        public static string LiveTag => Role("live");
        public static string EndedTag => Role("ended");
        public static string PrivateTag => Role("private");
    }

    /// <summary>The admission a join would receive, or why not.</summary>
    public readonly struct AdmissionDecision
    {
        public readonly Admission Kind;
        public readonly string Reason;
        public AdmissionDecision(Admission kind, string reason)
        {
            Kind = kind;
            // Reason is never null; it is empty when the join is admitted.
            Reason = reason ?? string.Empty;
        }

        /// <summary>
        /// Both Player and Watcher admissions count as approved.
        /// </summary>
        public bool Approved => Kind != Admission.Refused;
    }

    /// <summary>
    /// Pure decisions of the watching contract, apart from room state.
    /// </summary>
    public static class SpectatorRules
    {
        /// <summary>
        /// Whether Quick Match should offer a room: only a room with at most one player.
        /// </summary>
        public static bool QuickJoinable(int maxPlayers, int availableSlots, bool locked)
            => !locked && availableSlots > 0 && maxPlayers - availableSlots <= 1;

        /// <summary>
        /// Team rooms stay joinable until their balanced roster is full; smaller
        /// rooms follow the one-player rule.
        /// </summary>
        public static bool QuickJoinable(int maxPlayers, int availableSlots, bool locked, int seats)
        {
            // A team room stays offered while the occupied count is below the clamped team size.
            if (seats > 2)
                return !locked && availableSlots > 0
                       && maxPlayers - availableSlots < Teams.Clamp(seats);
            return QuickJoinable(maxPlayers, availableSlots, locked);
        }

        public static AdmissionDecision Decide(string payload, bool seatTaken, int watchers, int cap,
                                                RoomPhase phase, bool quick, bool freePlay,
                                                bool watchable = true, bool joinInProgress = false)
        {
            // A player is refused when the seat is taken, in Concluded or Leaving, or in Playing
            // unless joinInProgress is set. The inner test reads phase == Playing &&
            // !joinInProgress.
            if (payload == Spectating.PlayerPayload)
                return seatTaken || !(phase != RoomPhase.Playing | joinInProgress)
                    || phase == RoomPhase.Concluded || phase == RoomPhase.Leaving
                    ? new AdmissionDecision(Admission.Refused, Spectating.RoomFullReason)
                    : new AdmissionDecision(Admission.Player, string.Empty);
            // Any payload that is neither the player nor the watcher string is treated as a
            // version mismatch.
            if (payload != Spectating.WatcherPayload)
                return new AdmissionDecision(Admission.Refused, Spectating.VersionReason);
            // Watcher checks run in a fixed order, so the first failing rule decides the reason
            // shown.
            if (freePlay) return new AdmissionDecision(Admission.Refused, Spectating.FreePlayReason);
            if (!watchable)
                return new AdmissionDecision(Admission.Refused, Spectating.PrivateReason);
            if (phase != RoomPhase.Waiting && phase != RoomPhase.Playing)
                return new AdmissionDecision(Admission.Refused, Spectating.NotLiveReason);
            // In a quick room whose player seat is still open, the watcher is refused with
            // PartyMovedOnReason.
            if (quick && !seatTaken)
                return new AdmissionDecision(Admission.Refused, Spectating.PartyMovedOnReason);
            // A negative cap counts as 0, which refuses every watcher.
            if (watchers >= Math.Max(0, cap))
                return new AdmissionDecision(Admission.Refused, Spectating.WatchersFullReason);
            return new AdmissionDecision(Admission.Watcher, string.Empty);
        }

        /// <summary>
        /// The tag a hosted quick match should show in the lobby listing, or null
        /// when it should not be listed.
        /// </summary>
        public static string DesiredListing(bool quick, bool host, RoomPhase phase,
                                             bool opponentPresent, int members, bool finished,
                                             bool watchable = true, string quickTag = null)
        {
            // Only the host of a quick match publishes a listing.
            if (!quick || !host) return null;
            // The ended state is checked before the waiting and live cases, so a finished match
            // never shows as joinable.
            if (phase == RoomPhase.Concluded || (phase == RoomPhase.Playing && finished))
                return Spectating.EndedTag;
            // A waiting host alone in the room advertises the quick tag. Team rooms pass their own
            // tag through quickTag.
            if (phase == RoomPhase.Waiting && !opponentPresent && members <= 1)
                return quickTag ?? Spectating.QuickTag;
            if (phase == RoomPhase.Waiting || phase == RoomPhase.Playing)
                return watchable ? Spectating.LiveTag : Spectating.PrivateTag;
            // Any other phase, such as Leaving, removes the listing.
            return null;
        }
    }
}
