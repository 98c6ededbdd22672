/*
 * Tracks per-seat room membership for a networked match. The host derives occupancy, ready, bot
 * and field bitmasks from its own seat records, while clients rebuild the same masks from per-seat
 * roster messages the host sends. Departures during a live duel can end it by forfeit: the host's
 * SeatLeft picks the forfeiting team and sends a match end, which clients apply through
 * ReceiveMatchEnd and ConcludeEarly. Clients also assemble world snapshots from a main state plus
 * extra seat-pair parts, and deliver one only when every part shares one tick and match epoch.
 * During the victory window the host stamps emote cues and rebroadcasts them to seat clients and
 * watchers.
 */
using System;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Torrinex
{
    public sealed partial class OnlineRoom : MonoBehaviour
    {
        /// <summary>
        /// True only for a live party room in the Waiting, Playing or Concluded phase. The local
        /// account always counts. A client has no seat records, so it can only vouch for the host's
        /// account. The host checks its connected, ready, non-bot remote seats.
        /// </summary>
        public bool ConnectedPartyMember(string account) {
            if (string.IsNullOrEmpty(account) || !Active || Instance != this || !PartyRoom
                || manager == null || !manager.IsListening) return false;
            RoomPhase phase = Phase;
            if (phase != RoomPhase.Waiting && phase != RoomPhase.Playing && phase != RoomPhase.Concluded) return false;
            if (account == PlayFabAccount.Instance.PlayerId) return true;
            // A client answers false for any account other than its own or the host's.
            if (!IsHost) return manager.IsConnectedClient && account == hostAccount;
            foreach (int seat in RemoteSeats())
                if (seats[seat].Connected && seats[seat].ready && !seats[seat].bot && seats[seat].account == account) return true;
            return false;
        }
        public bool GuestReady {
            // The host reads its seat record for the legacy guest seat. A client accepts either
            // the ready bit from the host's roster or the locally set flag.
            get => IsHost ? seats[LegacyGuestSeat].ready
                : (knownReadyMask & Teams.Bit(LegacyGuestSeat)) != 0 || guestReadyFlag;
            private set {
                // The setter writes the same store the getter reads on this side.
                if (IsHost) seats[LegacyGuestSeat].ready = value;
                else guestReadyFlag = value;
            }
        }
        int SeatOf(ulong client) {
            // ulong.MaxValue is rejected up front, so it is never compared against a seat's client
            // field. -1 means no seat.
            if (client == ulong.MaxValue) return -1;
            foreach (int seat in RemoteSeats())
                if (seats[seat].client == client) return seat;
            return -1;
        }
        public int OccupiedMask {
            get {
                // Because & binds tighter than |, this is (known seats minus bots) plus the host
                // bit. The host seat is always counted as occupied.
                if (!IsHost) return knownSeatMask & ~knownBotMask | Teams.Bit(HostSeat);
                // On the host, only connected remote seats set a bit.
                int mask = Teams.Bit(HostSeat);
                foreach (int seat in RemoteSeats()) if (seats[seat].Connected) mask |= Teams.Bit(seat);
                return mask;
            }
        }
        public int BotMask {
            get {
                // A client has only the bot bits reported by the host's roster.
                if (!IsHost) return knownBotMask;
                int mask = 0;
                foreach (int seat in RemoteSeats()) if (seats[seat].bot) mask |= Teams.Bit(seat);
                return mask;
            }
        }
        public bool SeatIsBot(int seat) => Teams.Occupied(BotMask, seat);
        public int ReadyMask {
            get {
                // The host seat counts as ready on both sides, since SeatInfo always reports it
                // ready.
                if (!IsHost) return knownReadyMask | Teams.Bit(HostSeat);
                int mask = Teams.Bit(HostSeat);
                foreach (int seat in RemoteSeats()) if (seats[seat].ready) mask |= Teams.Bit(seat);
                return mask;
            }
        }
        public int FieldMask {
            get {
                // Built from the local seats array on both host and clients. The host seat is
                // always on the field.
                int mask = Teams.Bit(HostSeat);
                foreach (int seat in RemoteSeats()) if (seats[seat].onField) mask |= Teams.Bit(seat);
                return mask;
            }
        }
        int HumanFieldMask => FieldMask & ~BotMask;
        int ForfeitingHumanTeam() {
            // A team is accepted as forfeiting only if teamHadPlayers marks it as having had
            // players; otherwise the result is -1.
            int team = Teams.ForfeitingTeam(HumanFieldMask, SeatCount);
            return team >= 0 && teamHadPlayers[team] ? team : -1;
        }
        /// <summary>
        /// Out-of-range seats return false before the array is indexed.
        /// </summary>
        public bool SeatOnField(int seat) => seat == HostSeat || (seat >= 0 && seat < SeatCount && seats[seat].onField);
        public bool SeatOccupied(int seat) => Teams.Occupied(OccupiedMask, seat);
        public bool SeatReady(int seat) => Teams.Occupied(ReadyMask, seat);
        public int PlayerCount => Teams.Count(OccupiedMask, SeatCount);
        public int ReadyCount => Teams.Count(ReadyMask, SeatCount);
        public bool RoomFull => Teams.Full(OccupiedMask, SeatCount);
        /// <summary>
        /// Only the host in the Waiting phase can start. Party rooms need PartyStartProblem to be
        /// null; other rooms rely on Teams.CanStart over the ready mask.
        /// </summary>
        public bool CanStartMatch => IsHost && Phase == RoomPhase.Waiting && (PartyRoom
            ? PartyStartProblem == null
            : Teams.CanStart(ReadyMask, SeatCount));

        public string PlayerName(int slot) {
            // Slots outside 0..11 are rejected. The name's source then depends on role: watchers
            // use roster names, the local seat uses its own name, the host reads its seat records,
            // and clients use hostName for the host seat.
            if (slot < 0 || slot >= 12) return caa.eei.E();
            if (IsWatcher) return seatNames[slot] ?? caa.eei.E();
            if (slot == LocalSeat) return localPlayerName;
            if (IsHost) return seats[slot].name;
            if (slot == HostSeat) return hostName;
            return seatNames[slot] ?? caa.eei.E();
        }
        public string TeamLabel(int team) {
            // The local team gets its own label; other teams get one of two labels depending on
            // TeamRoom.
            if (team == LocalTeam) return caa.eei.sc();
            return TeamRoom ? caa.eei.Xg() : caa.eei.Jp();
        }
        void ResetSeats() {
            // Returns the room to a fresh state: kickoff, post-lobby, commons, seat records,
            // looks, roster masks, host identity and party settings.
            kickoffGate.Clear();
            kickoffPreparing = firstGoPending = false;
            ResetPostLobby();
            Array.Clear(commonsParts, 0, commonsParts.Length);
            for (int i = 0; i < seats.Length; i++) seats[i].Reset();
            for (int i = 0; i < seatLooks.Length; i++) {
                seatLooks[i] = null;
                // Each seat's look revision is incremented rather than cleared, so anything
                // comparing revisions sees a change.
                castLookRevision[i]++;
            }
            roomCasts.Clear();
            for (int i = 0; i < seatNames.Length; i++) seatNames[i] = caa.eei.E();
            knownSeatMask = knownReadyMask = knownBotMask = 0;
            localSeat = hostSeat = 0;
            hostName = hostAccount = caa.eei.E();
            guestReadyFlag = false;
            // Party defaults are a team size of 2 and no bots.
            partyTeamSize = 2;
            partyBots = 0;
        }
        string SeatRosterName(int seat) =>
            seat != HostSeat && !seats[seat].Connected && !seats[seat].bot ? FinishedPlayerName(seat) : PlayerName(seat);
        /// <summary>
        /// The host seat is always occupied and ready, and never flagged as a bot. Bot seats count
        /// as occupied and ready. practiceNoticeFloor carries the seat's personal notice sequence
        /// only when personal commons is on; otherwise it is 0.
        /// </summary>
        NetworkSeatInfo SeatInfo(int seat) => new NetworkSeatInfo {
            version = NetworkProtocol.Version,
            seat = (byte)seat,
            occupied = (byte)(seat == HostSeat || seats[seat].Connected || seats[seat].bot ? 1 : 0),
            ready = (byte)(seat == HostSeat || seats[seat].ready || seats[seat].bot ? 1 : 0),
            bot = (byte)(seat != HostSeat && seats[seat].bot ? 1 : 0),
            playerName = new FixedString64Bytes(SeatRosterName(seat) ?? caa.eei.E()),
            practiceNoticeFloor = (uint)(World != null && World.PersonalCommons ? World.Trials.PersonalNotice(seat).sequence : 0),
        };
        void BroadcastSeat(int seat) {
            // Only a listening host broadcasts. Each seat client and each ready watcher gets the
            // same entry, sent reliable-sequenced so roster updates arrive in order.
            if (!IsHost || manager == null || !manager.IsListening || seat < 0 || seat >= SeatCount) return;
            NetworkSeatInfo info = SeatInfo(seat);
            foreach (ulong client in SeatClients())
                this.Send(caa.eei.aIu(), client, info, NetworkDelivery.ReliableSequenced);
            foreach (ulong client in readyWatchers)
                this.Send(caa.eei.aIu(), client, info, NetworkDelivery.ReliableSequenced);
        }
        void SendRosterTo(ulong client) {
            if (!IsHost) return;
            // Sends one reliable-sequenced message per seat, covering the whole roster.
            for (int seat = 0; seat < SeatCount; seat++)
                this.Send(caa.eei.aIu(), client, SeatInfo(seat), NetworkDelivery.ReliableSequenced);
        }
        void ReceiveSeat(ulong sender, FastBufferReader reader) {
            // Client side only, and only from the server. Messages with a mismatched version or an
            // out-of-range seat are dropped.
            if (IsHost || sender != NetworkManager.ServerClientId) return;
            try {
                reader.ReadValueSafe(out NetworkSeatInfo info);
                if (info.version != NetworkProtocol.Version || info.seat >= SeatCount) return;
                string name = info.playerName.ToString();
                // `known` is read before the masks are updated, so the later steps can tell a
                // fresh departure from a repeat.
                bool known = (knownSeatMask & Teams.Bit(info.seat)) != 0;
                // Personal practice for the seat restarts when it empties, appears for the first
                // time, or is taken under a different valid name. The restart uses the host's
                // notice floor.
                if (World != null && World.PersonalCommons && (info.occupied == 0 || !known
                        || PlayerIdentity.Valid(name) && !string.Equals(seatNames[info.seat], name, StringComparison.Ordinal)))
                    World.Trials.ResetPersonalPracticeSeat(info.seat, info.practiceNoticeFloor);
                // Bot or empty seats lose their look, except the client's own seat. For an empty
                // seat held by DeferVictoryDeparture, clearLook is passed, so the look reset waits
                // for TickVictoryDepartures.
                if ((info.bot != 0 || info.occupied == 0) && (IsWatcher || info.seat != LocalSeat)
                        && (info.occupied != 0 || !DeferVictoryDeparture(info.seat, true)))
                    ResetSeatLook(info.seat);
                if (info.occupied != 0) knownSeatMask |= Teams.Bit(info.seat);
                else knownSeatMask &= ~Teams.Bit(info.seat);
                if (info.ready != 0) knownReadyMask |= Teams.Bit(info.seat);
                else knownReadyMask &= ~Teams.Bit(info.seat);
                if (info.bot != 0) knownBotMask |= Teams.Bit(info.seat);
                else knownBotMask &= ~Teams.Bit(info.seat);
                // Only valid names of occupied seats overwrite the stored name.
                if (info.occupied != 0 && PlayerIdentity.Valid(name)) seatNames[info.seat] = name;
                if (info.seat == LegacyGuestSeat && IsWatcher && PlayerIdentity.Valid(name)) watchGuestName = name;
                // The left cue shows only for a previously known human seat leaving an unfinished
                // match in play, and never for the client's own seat.
                if (known && info.occupied == 0 && info.bot == 0 && Phase == RoomPhase.Playing && World != null
                        && !World.Trials.Match.Finished && info.seat != LocalSeat)
                    World.Trials.ShowSeatLeftCue(seatNames[info.seat]);
                if (info.occupied == 0) {
                    // The departed wizard is parked, and the name the host sent is kept if it is
                    // valid.
                    ParkDepartedSeat(info.seat);
                    seatNames[info.seat] = PlayerIdentity.Valid(name) ? name : caa.eei.E();
                }
            } catch (Exception) {
            }
        }
        void SendSeatLook(ulong client, int seat, string json) {
            // Host only. The json is capped at 4000 chars: seat byte 1, plus length 4, plus 4000
            // two-byte chars 8000, gives 8005 bytes, which fits the 8192-byte buffer.
            if (client == ulong.MaxValue || !IsHost || string.IsNullOrEmpty(json) || json.Length > 4000
                || manager == null || !manager.IsListening) return;
            // A maxSize of -1 makes the buffer fixed at 8192 bytes. A larger payload would fail to
            // write, which is why the length cap matters.
            using (var writer = new FastBufferWriter(8192, Allocator.Temp, -1)) {
                writer.WriteValueSafe((byte)seat);
                writer.WriteValueSafe(json, false);
                manager.CustomMessagingManager.SendNamedMessage(caa.eei.aIv(), client, writer, NetworkDelivery.ReliableSequenced);
            }
        }
        void ShareLooks(int seat) {
            // The joining seat's client first receives every other connected or bot seat's stored
            // look. Then this seat's look goes to the other seat clients and to ready watchers.
            if (!IsHost) return;
            ulong client = seats[seat].client;
            foreach (int other in RemoteSeats())
                if (other != seat && (seats[other].Connected || seats[other].bot) && seats[other].lookJson != null)
                    SendSeatLook(client, other, seats[other].lookJson);
            if (seats[seat].lookJson != null)
                foreach (ulong peer in SeatClients())
                    if (peer != client) SendSeatLook(peer, seat, seats[seat].lookJson);
            if (seats[seat].lookJson != null)
                foreach (ulong watcher in readyWatchers)
                    SendLookToWatcher(watcher, (byte)seat, seats[seat].lookJson);
        }
        void SendMatchEnd(int winner, int leaver) {
            // Sends the current duel scores, the winning team and the leaving seat to seat clients
            // only. Watchers are not sent this message.
            if (!IsHost || World == null) return;
            var end = new NetworkWatchEnd {
                version = NetworkProtocol.Version, hostScore = World.Trials.DuelScore[0], guestScore = World.Trials.DuelScore[1],
                winner = (sbyte)winner, leaver = (sbyte)leaver
            };
            foreach (ulong client in SeatClients())
                this.Send(caa.eei.aIW(), client, end, NetworkDelivery.ReliableSequenced);
        }
        void ReceiveMatchEnd(ulong sender, FastBufferReader reader) {
            // Applied only by a playing, non-watching client, and only from the server. The winner
            // must be team 0 or 1, and scores are clamped to 0..999.
            if (IsHost || IsWatcher || sender != NetworkManager.ServerClientId || World == null || Phase != RoomPhase.Playing) return;
            try {
                reader.ReadValueSafe(out NetworkWatchEnd end);
                if (end.version != NetworkProtocol.Version || end.winner < 0 || end.winner > 1) return;
                World.Trials.DuelScore[0] = Mathf.Clamp(end.hostScore, 0, 999);
                World.Trials.DuelScore[1] = Mathf.Clamp(end.guestScore, 0, 999);
                // ParkDepartedSeat range-checks the leaver, so an invalid index is ignored.
                ParkDepartedSeat(end.leaver);
                ConcludeEarly(end.winner, end.winner == LocalTeam);
            } catch (Exception) {
            }
        }
        void ConcludeEarly(int winner, bool won) {
            // An incomplete ranked report is marked abandoned for the losing team, 1 - winner; for
            // example, winner 0 reports team 1.
            var experience = World.GetComponent<MatchExperience>();
            if ((!TeamRoom || RankedMatch.TeamReports) && experience?.Report != null && !experience.Report.complete) {
                RankedMatch.SetLocalSlot(LocalTeam);
                RankedMatch.Abandoned(experience.Report, 1 - winner, Tuned);
            }
            RankedMatch.ClearForfeitNotice();
            // The simulation is stopped and destroyed before the phase becomes Concluded.
            if (simulation != null) {
                simulation.Stop();
                Destroy(simulation);
                simulation = null;
            }
            Phase = RoomPhase.Concluded;
            World.Trials.SkipNextFlaunt();
            World.Trials.Match.Forfeit(winner);
            experience?.CompleteByForfeit(winner);
            // The forfeit cue shows when this side won and the report's outcome is confirmed or
            // unknown (null). Otherwise the duel results page opens.
            if (won && (experience is null || experience.Report?.OutcomeConfirmed != false))
                World.Trials.ShowForfeitCue();
            else
                World.Menu.ShowRoot(MenuPage.DuelResults);
            Debug.Log(caa.eei.ajU() + winner + (won ? caa.eei.ajV() : caa.eei.aju()));
        }
        void ParkDepartedSeat(int seat) {
            // The local seat is skipped unless watching. A seat held for the victory hold is
            // deferred instead of parked.
            if (World == null || seat < 0 || seat >= World.Seats || !IsWatcher && seat == LocalSeat) return;
            if (DeferVictoryDeparture(seat)) return;
            if (IsHost && World.PersonalCommons) World.Trials.ClearPersonalPracticeSeat(seat);
            World.Wizards[seat].Park(World.Trials.ParkSpot(seat));
        }
        void SeatLeft(int seat, string message) {
            // Host side only, for a connected remote seat. Before the first go, any departure
            // makes the host leave the room.
            if (!IsHost || seat < 0 || seat == HostSeat || seat >= SeatCount || !seats[seat].Connected) return;
            if (BeforeFirstGo) {
                Leave(caa.eei.ajv());
                return;
            }
            EnsurePostLobby();
            Seat left = seats[seat];
            // The field state and name are read before Reset erases them.
            bool wasOnField = left.onField;
            string name = left.name;
            left.Reset();
            Debug.Log(caa.eei.ajW() + seat + caa.eei.Bq() + message);
            // The seat is reset before BroadcastSeat, because SeatInfo reads the seat record;
            // clients then see it as empty.
            ParkDepartedSeat(seat);
            BroadcastSeat(seat);
            // If post-match handling claims the departure, nothing else runs.
            if (PostMatchSeatLeft(seat)) return;
            // In a hangout, a departing on-field seat is only parked.
            if (Hangout && wasOnField && World != null && World.Seats > seat) {
                World.Wizards[seat].Park(World.Trials.ParkSpot(seat));
                return;
            }
            bool duelLive = Phase == RoomPhase.Playing && !FreePlay && World != null && !World.Trials.Match.Finished;
            if (duelLive && wasOnField && World.Seats > seat)
                World.Wizards[seat].Park(World.Trials.ParkSpot(seat));
            if (duelLive) {
                // With no forfeiting team, only a cue shows. If the host's own team forfeits, the
                // host leaves. Otherwise clients learn that the other team won, and the host
                // concludes.
                int team = ForfeitingHumanTeam();
                if (team < 0) {
                    World.Trials.ShowSeatLeftCue(name);
                    return;
                }
                if (team == LocalTeam) {
                    Leave(message);
                    return;
                }
                SendMatchEnd(Teams.Other(team), seat);
                ConcludeByForfeit();
                return;
            }
            // A non-team room ends on any departure. A team room outside Waiting ends only when
            // the host is alone.
            if (!TeamRoom) {
                Leave(message);
                return;
            }
            if (Phase != RoomPhase.Waiting && PlayerCount <= 1) Leave(message);
        }
        void ResetSnapshotParts() {
            // Clears all buffered snapshot parts, so a later snapshot cannot mix with stale
            // pieces.
            haveHalfState = haveHalfExtra = haveHalfExtra2 = false;
            halfAdditional = default;
            additionalMask = 0;
        }
        /// <summary>
        /// Each extra pair covers two non-host seats: SeatCount 4 gives 1, 6 gives 2, and 8 gives
        /// 3.
        /// </summary>
        int ExtraPairs => (SeatCount - 1) / 2;
        bool SnapshotComplete(uint tick) {
            // Every part must match the tick and matchEpoch: the personal parts, the main state,
            // pair 1, pair 2, and pairs 3 and up from halfAdditional, flagged by bit `pair` in
            // additionalMask. With SeatCount 8, pair 3 needs bit 3.
            if (!PersonalSnapshotComplete(tick) || !haveHalfState || halfState.tick != tick || halfState.epoch != matchEpoch) return false;
            if (ExtraPairs >= 1 && (!haveHalfExtra || halfExtra.tick != tick || halfExtra.epoch != matchEpoch)) return false;
            if (ExtraPairs >= 2 && (!haveHalfExtra2 || halfExtra2.tick != tick || halfExtra2.epoch != matchEpoch)) return false;
            for (int pair = 3; pair <= ExtraPairs; pair++) {
                NetworkWorldStateExtra extra = halfAdditional.Get(pair);
                if ((additionalMask & 1 << pair) == 0 || extra.tick != tick || extra.epoch != matchEpoch) return false;
            }
            return true;
        }
        void TryDeliver() {
            // The main state's tick is the target. Parts from other ticks hold delivery until
            // matching ones overwrite them.
            if (haveHalfState && SnapshotComplete(halfState.tick)) DeliverSnapshot(halfState, halfExtra, halfExtra2);
        }
        void ReceiveStateExtra(ulong sender, FastBufferReader reader) {
            // Client side, only while playing with a ready world. Parts are dropped for a wrong
            // epoch, non-finite positions, or a pair outside 1..ExtraPairs.
            if (IsHost || sender != NetworkManager.ServerClientId || !worldReady || Phase != RoomPhase.Playing) return;
            try {
                reader.ReadValueSafe(out NetworkWorldStateExtra extra);
                if (extra.epoch != matchEpoch || !NetworkProtocol.Finite(extra.third.position)
                    || !NetworkProtocol.Finite(extra.fourth.position) || extra.pair < 1 || extra.pair > ExtraPairs) return;
                if (extra.pair > 2) {
                    halfAdditional.Set(extra.pair, extra);
                    additionalMask |= 1 << extra.pair;
                } else if (extra.pair == 2) {
                    halfExtra2 = extra;
                    haveHalfExtra2 = true;
                } else {
                    halfExtra = extra;
                    haveHalfExtra = true;
                }
                // Every arriving part retries delivery, so the parts can arrive in any order.
                TryDeliver();
            } catch (Exception e) {
                Debug.LogWarning(caa.eei.ajw() + e.GetType().Name);
            }
        }
        void DeliverSnapshot(NetworkWorldState state, NetworkWorldStateExtra extra, NetworkWorldStateExtra extra2) {
            // Outside play, buffered parts are discarded instead of applied.
            if (Phase != RoomPhase.Playing) {
                ResetSnapshotParts();
                return;
            }
            // halfAdditional is copied before ResetSnapshotParts sets it back to default.
            NetworkAdditionalSeats additional = halfAdditional;
            ResetSnapshotParts();
            PersonalEmberBatch personal = ReceivedPersonalBatch();
            simulation?.Accept(state, extra, extra2, personal, additional);
            snapshotReceivedAt = Time.unscaledTime;
            ReceivedSnapshots++;
            if (PerformanceAudit.Active) {
                double now = Time.realtimeSinceStartupAsDouble;
                // The gap is in milliseconds between successive snapshots; the first snapshot
                // records 0.
                SnapshotGapForAudit = auditLastSnapshotAt > 0d ? (now - auditLastSnapshotAt) * 1000d : 0d;
                auditLastSnapshotAt = now;
                HostResidenceForAudit = state.hostResidenceMs;
            }
            PerformanceAudit.PacketEvent(caa.eei.ajX(), state.tick, state.echoedSentAt, state.hostResidenceMs);
            if (World.PersonalCommons) {
                for (int seat = 0; seat < SeatCount; seat++) {
                    PersonalEmberState ember = personal.Get(seat);
                    World.Trials.ReceivePersonalNotice(seat, ember.notice, ember.kind, ember.value);
                }
            }
            ObserveKickoffSnapshot(state);
            World.Trials.ApplyNetworkScore(state);
            // Only the first 32 wells are updated, matching the bits of wellMask. A set bit marks
            // a well as available.
            for (int well = 0; well < World.Trials.Wells.Count && well < 32; well++)
                World.Trials.Wells[well].SetNetworkAvailability(((int)state.wellMask & 1 << well) != 0, state.wellCooldowns.Get(well));
        }
        internal int PendingVictoryDepartures => victoryDepartures;
        internal bool DeferVictoryDeparture(int seat, bool clearLook = false) {
            // Defers a departure only for an unparked wizard on the winning team while the victory
            // hold lasts. The seat bit is recorded, and optionally a pending look reset.
            if (World?.Wizards == null || seat < 0 || seat >= World.Seats || World.Wizards[seat].Parked
                || !World.Trials.HoldingForVictory || World.Trials.Match.Winner != Teams.TeamOf(seat)) return false;
            victoryDepartures |= Teams.Bit(seat);
            if (clearLook) victoryDepartureLooks |= Teams.Bit(seat);
            return true;
        }
        void TickVictoryDepartures() {
            // Runs once the hold ends. The masks are copied and cleared first, and seats that
            // became occupied again are skipped.
            if (victoryDepartures == 0 || World == null || World.Trials.HoldingForVictory) return;
            int departures = victoryDepartures;
            int looks = victoryDepartureLooks;
            victoryDepartures = victoryDepartureLooks = 0;
            for (int seat = 0; seat < World.Seats; seat++) {
                if (!Teams.Occupied(departures, seat) || Teams.Occupied(OccupiedMask, seat)) continue;
                if (Teams.Occupied(looks, seat)) ResetSeatLook(seat);
                ParkDepartedSeat(seat);
            }
        }
        public string FinishedPlayerName(int seat) {
            // Names from the post lobby are used only after the match finishes and only for the
            // current matchEpoch; otherwise the live name is used.
            if (World?.Trials?.Match.Finished == true && postLobby?.epoch == matchEpoch && postLobby.names != null
                && seat >= 0 && seat < postLobby.names.Length && PlayerIdentity.Valid(postLobby.names[seat]))
                return postLobby.names[seat];
            return PlayerName(seat);
        }
        internal double VictoryStateSentAt { get => victoryStateSentAt; private set => victoryStateSentAt = value; }
        internal int[] VictoryStateEmotes { get => victoryStateEmotes; private set => victoryStateEmotes = value; }
        internal double[] VictoryStateCueStarts { get => victoryStateCueStarts; private set => victoryStateCueStarts = value; }
        internal double VictoryWindowReceivedAt { get => victoryWindowReceivedAt; private set => victoryWindowReceivedAt = value; }
        internal bool VictoryWindowRetained { get => victoryWindowRetained; private set => victoryWindowRetained = value; }
        internal int VictoryCuesReceived { get => victoryCuesReceived; private set => victoryCuesReceived = value; }
        internal int VictoryFutureCuesReceived { get => victoryFutureCuesReceived; private set => victoryFutureCuesReceived = value; }
        void ResetVictoryWindow() {
            // Clears all victory-window state, including deferred departures, cues, inbox and
            // counters.
            ResetImportedVictory();
            victoryDepartures = victoryDepartureLooks = 0;
            victoryClock.Clear();
            victoryWindow = null;
            VictoryStateSentAt = 0d;
            VictoryStateEmotes = null;
            VictoryStateCueStarts = null;
            Array.Clear(victoryCues, 0, victoryCues.Length);
            victoryInbox.Clear();
            VictoryWindowReceivedAt = 0d;
            VictoryWindowRetained = false;
            VictoryCuesReceived = VictoryFutureCuesReceived = 0;
        }

        public bool TryVictoryCue(int seat, out VictorySpotlight.Cue cue) {
            cue = default;
            // A client reads its inbox at the current VictoryClock. The host reads the cue it
            // stored for the seat.
            if (!IsHost) return victoryInbox.TryCue(seat, VictoryClock, out cue);
            if (!Teams.ValidSeat(seat) || victoryCues[seat] == null) return false;
            cue = victoryCues[seat].Value;
            return true;
        }
        public bool SendVictoryCue(int emote) {
            // Only a non-watching winner, while listening, with an emote in 0..2. A client sends 8
            // bytes: the uint epoch and the int emote.
            if (World == null || IsWatcher || !World.Trials.VictoryWinner(World.LocalWizard)
                || manager == null || !manager.IsListening || emote < 0 || emote >= 3) return false;
            importedSelection[LocalSeat]++;
            if (IsHost) return PublishVictoryCue(HostSeat, emote);
            using (var writer = new FastBufferWriter(8, Allocator.Temp, -1)) {
                writer.WriteValueSafe(matchEpoch); writer.WriteValueSafe(emote);
                manager.CustomMessagingManager.SendNamedMessage(caa.eei.aIj(), NetworkManager.ServerClientId,
                    writer, NetworkDelivery.ReliableSequenced);
                return true;
            }
        }
        void ReceiveVictoryCueRequest(ulong sender, FastBufferReader reader) {
            // The request must be exactly 8 bytes and come from a client whose seat is on the
            // field. Requests from an older epoch are ignored.
            if (!IsHost || reader.Length - reader.Position != 8) return;
            int seat = SeatOf(sender);
            if (!Teams.ValidSeat(seat) || !seats[seat].onField) return;
            reader.ReadValueSafe(out uint epoch); reader.ReadValueSafe(out int emote);
            if (epoch == matchEpoch) PublishVictoryCue(seat, emote);
        }
        bool PublishVictoryCue(int seat, int emote) {
            double now = VictoryClock;
            // The window must allow the cue. A seat cannot start another cue within 0.15 s of its
            // last one.
            if (!victoryWindow.HasValue || !VictorySpotlight.CanCue(
                    victoryWindow.Value, seat, emote, now, now)) return false;
            if (victoryCues[seat].HasValue && now - victoryCues[seat].Value.startedAt < 0.15) return false;
            importedSelection[seat]++;
            var cue = new VictorySpotlight.Cue { actor = seat, emote = emote, startedAt = now };
            victoryCues[seat] = cue;
            // The payload is 20 bytes: uint epoch 4, actor 4, emote 4 and startedAt 8.
            var writer = new FastBufferWriter(20, Allocator.Temp, -1);
            try { WriteVictoryCue(writer, cue);
                foreach (var client in SeatClients())
                    manager.CustomMessagingManager.SendNamedMessage(caa.eei.aIK(), client, writer, NetworkDelivery.ReliableSequenced);
                foreach (ulong client in readyWatchers) SendToWatcher(caa.eei.aIK(), client, writer, NetworkDelivery.ReliableSequenced);
                return true;
            } finally { writer.Dispose(); }
        }
        void WriteVictoryCue(FastBufferWriter writer, VictorySpotlight.Cue cue) {
            writer.WriteValueSafe(matchEpoch); writer.WriteValueSafe(cue.actor);
            writer.WriteValueSafe(cue.emote); writer.WriteValueSafe(cue.startedAt);
        }
        void ReceiveVictoryCue(ulong sender, FastBufferReader reader) {
            // Client side, only from the server, with an open window and exactly 20 bytes
            // remaining.
            if (IsHost || sender != NetworkManager.ServerClientId || !victoryWindow.HasValue
                || reader.Length - reader.Position != 20) return;
            reader.ReadValueSafe(out uint epoch); reader.ReadValueSafe(out int actor);
            reader.ReadValueSafe(out int emote); reader.ReadValueSafe(out double startedAt);
            if (epoch != matchEpoch) return;
            double clientNow = VictoryClock;
            // Only retained cues are counted. A cue whose start is ahead of the client clock also
            // counts as a future cue.
            if (victoryInbox.Retain(victoryWindow.Value,
                    new VictorySpotlight.Cue { actor = actor, emote = emote, startedAt = startedAt }, clientNow)) {
                VictoryCuesReceived++;
                if (startedAt > clientNow) VictoryFutureCuesReceived++;
            }
        }
    }
}
