/*
 * Runs the party side of an online room: team sizes, computer rivals, room options and seat moves,
 * all decided by the host and mirrored on guests. Host setters check that the caller is host, the
 * room is a party room and the phase is Waiting, cancel any armed preset, change their field and
 * call BroadcastParty, which sends one NetworkPartyInfo to every seat client; guests clamp and
 * apply it in ReceiveParty. Every seat change goes through MoveSeat, which swaps seat records,
 * tells the affected guests their new seat (applied in ReceiveSeatAssign) and reapplies looks.
 * MoveParty and ReceiveActivity switch between the commons and the match room through the shared
 * ChangePlace. TickPartyPreset advances an armed preset a step per call until it starts the match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.SceneManagement;
using Torrinex.Stone;

namespace Torrinex
{
    public sealed partial class OnlineRoom : MonoBehaviour
    {
        public bool PartyBotsOn => partyBots > 0;
        /// <summary>
        /// partyBots holds the level minus nothing: level 3 gives difficulty Clamp(2). Level 0 maps
        /// to Clamp(0) too, but PartyBotsOn is then false.
        /// </summary>
        public SparringDifficulty PartyBotDifficulty => SparringOpponents.Clamp(Mathf.Max(0, partyBots - 1));
        public string PartyBotsLabel => partyBots > 0 ? SparringOpponents.Label(PartyBotDifficulty) : "Off";
        public int TeamPlayers(int team) => Teams.TeamMembers(OccupiedMask, SeatCount, team);
        public float MovedAt { get => movedAt; private set => movedAt = value; }

        /// <summary>
        /// Lists the display names of party members, other than the host, who are not yet connected
        /// and ready in a remote seat. Matching is by account id, but names are returned. The list
        /// is empty on guests and outside a party. In rotation rooms, members absent from
        /// rotationRoster are skipped.
        /// </summary>
        public List<string> PartyMissing()
        {
            List<string> missing = new();
            PartyService s = PartyService.Instance;
            if (!IsHost || s == null || !s.InParty) return missing;
            // A missing player id becomes an empty string, which is then compared with member ids.
            string host = PlayFabAccount.Instance.PlayerId ?? string.Empty;
            foreach (PartyService.PartyMember m in s.Members)
            {
                if (m.id == host) continue;
                if (RotationRoom && Array.IndexOf(rotationRoster, m.id) < 0) continue;
                bool here = false;
                // The loop does not stop at the first match. It only sets the flag when some
                // remote seat holds this account.
                foreach (int i in RemoteSeats()) if (seats[i].Connected && seats[i].ready && seats[i].account == m.id) here = true;
                if (!here) missing.Add(m.name);
            }
            return missing;
        }

        /// <summary>
        /// Keeps the members from PartyMissing that PartyService reports as arriving. Matching
        /// against the missing list is by display name, so members who share a name are counted
        /// together.
        /// </summary>
        public List<string> PartyArriving()
        {
            List<string> arriving = new();
            PartyService s = PartyService.Instance;
            if (!IsHost || s == null || !s.InParty) return arriving;
            List<string> missing = PartyMissing();
            foreach (PartyService.PartyMember m in s.Members)
                if (missing.Contains(m.name) && s.Arriving(m.id)) arriving.Add(m.name);
            return arriving;
        }

        /// <summary>
        /// Joins names with commas and a final "and": ["A","B","C"] gives "A, B and C". It needs at
        /// least one name, because an empty list reaches GetRange with a count of -1. Every caller
        /// here checks the count first.
        /// </summary>
        static string Names(List<string> names)
            => names.Count == 1 ? names[0] : names.Count == 2 ? names[0] + " and " + names[1] : string.Join(", ", names.GetRange(0, names.Count - 1)) + " and " + names[names.Count - 1];

        // Null once the host may start; otherwise what is still wrong, so a host staring at a
        // disabled button knows who or what to wait on instead of guessing.
        public string PartyStartProblem
        {
            // Checks run in order and the first problem found is returned. Rotation rooms only
            // need ready humans plus either bots or a startable layout.
            get
            {
                if (RotationRoom)
                    return RotationHumansReady && (PartyBotsOn || Teams.CanStart(ReadyMask, SeatCount))
                        ? null : "Waiting for perched players.";
                // With partyTeamSize 2 and three players in team 0, this returns "<team> has 3 but
                // a match is 2 per side."
                for (int team = 0; team < 2; team++)
                    if (TeamPlayers(team) > partyTeamSize) return Teams.TeamName(team) + " has " + TeamPlayers(team) + " but a match is " + partyTeamSize + " per side.";
                if (!PartyBotsOn) for (int team = 0; team < 2; team++)
                        if (TeamPlayers(team) == 0) return Teams.TeamName(team) + " is empty. Invite a rival or choose computer rivals.";
                foreach (int i in RemoteSeats()) if (seats[i].Connected && !seats[i].ready) return "Waiting for the wizard to choose their look.";
                List<string> arriving = PartyArriving();
                if (arriving.Count > 0) return "Waiting for " + Names(arriving) + " to arrive.";
                return null;
            }
        }

        /// <summary>
        /// Builds a status line from two parts: a player-count part and a part saying what happens
        /// next. Preset messages replace the whole line; any other message follows the count after
        /// two spaces.
        /// </summary>
        string PartyStatus
        {
            get
            {
                List<string> arriving = PartyArriving();
                // With PlayerCount 3 and one arriving member X, this gives "3 players ready, X on
                // the way."
                string adults = PlayerCount == 1 && arriving.Count == 0 ? "Waiting for players."
                    : PlayerCount == 1 ? Names(arriving) + (arriving.Count == 1 ? " is" : " are") + " on the way."
                    : PlayerCount + " players ready" + (arriving.Count > 0 ? ", " + Names(arriving) + " on the way." : string.Empty);
                // The host sees the countdown first, then any start problem. Guests only know
                // whether a preset is armed, from the knownPreset flag.
                string change = IsHost
                    ? PresetCountdown > 0 ? "Preset starts soon. Move anyone aside to cancel."
                        : PartyStartProblem == null ? "Press Start when the room is ready." : PartyStartProblem
                    : PresetArmed ? "Preset sending players in; takes effect at their next sleep hut."
                    : "Waiting for " + PlayerName(HostSeat) + " to start.";
                // Preset messages are recognised by their leading word.
                if (!change.StartsWith("Preset", StringComparison.Ordinal)) return adults + "  " + change;
                return change;
            }
        }

        public string PartyStartHint
        {
            get
            {
                List<string> missing = PartyMissing();
                string look = missing.Count > 0
                    ? Names(missing) + (missing.Count == 1 ? " has" : " have") + " not chosen a look."
                    : "";
                int open = 0;
                // Adds up each team's shortfall, counting an overfull team as zero. With team size
                // 3 and teams of 2 and 4, open is 1.
                for (int team = 0; team < 2; team++) open += Mathf.Max(0, partyTeamSize - TeamPlayers(team));
                string seats = open == 0 ? "Both teams are full."
                    : PartyBotsOn ? (open == 1 ? "The open seat fills with a bot." : "The " + open + " open seats fill with bots.")
                    : (open == 1 ? "One seat waits for a player." : open + " seats wait for players.");
                // The two sentences are joined directly, with no separator.
                return look + seats;
            }
        }

        /// <summary>
        /// Choosing a size by hand turns auto-size off and cancels an armed preset before
        /// broadcasting.
        /// </summary>
        public void SetPartyTeamSize(int size)
        {
            if (!IsHost || !PartyRoom || Phase != RoomPhase.Waiting) return;
            // Setting presetStartAt to -1 clears the countdown, since PresetCountdown only counts
            // while it is above 0.
            preset = PartyPreset.None; presetStartAt = -1f;
            partyAutoSize = false;
            partyTeamSize = Teams.ClampTeamSize(size);
            BroadcastParty();
        }

        public bool PartyAutoSize => partyAutoSize;

        public void SetPartyAutoSize()
        {
            if (!IsHost || !PartyRoom || Phase != RoomPhase.Waiting) return;
            preset = PartyPreset.None; presetStartAt = -1f;
            partyAutoSize = true;
            // FitTeamSize only broadcasts when the size actually changes.
            FitTeamSize();
        }

        /// <summary>
        /// Auto-size sets the team size to the larger team, at least 1, through ClampTeamSize.
        /// Teams of 1 and 3 give 3. It does nothing while a preset is armed, while auto-size is
        /// off, or in the hangout.
        /// </summary>
        void FitTeamSize()
        {
            if (!IsHost || !PartyRoom || Hangout || Phase != RoomPhase.Waiting) return;
            if (!partyAutoSize || preset != PartyPreset.None) return;
            int fits = Teams.ClampTeamSize(Mathf.Max(1, Mathf.Max(TeamPlayers(0), TeamPlayers(1))));
            if (fits == partyTeamSize) return;
            partyTeamSize = fits;
            BroadcastParty();
        }

        /// <summary>
        /// Reads Config when there is one, otherwise the room value. It is clamped to 0..2 before
        /// the cast.
        /// </summary>
        public HoopMode PartyHoops => (HoopMode)Mathf.Clamp(Config != null ? Config.hoops : roomHoops, 0, 2);
        public int PartyTimeOfDay => Config != null ? Config.timeOfDay : roomTimeOfDay;

        /// <summary>
        /// Stores the mode in both the room value and Config, broadcasts it, then refreshes the
        /// local hoops. The value is clamped where it is read, not here.
        /// </summary>
        public void SetPartyHoops(HoopMode mode)
        {
            if (!IsHost || !PartyRoom || Phase != RoomPhase.Waiting) return;
            roomHoops = (int)mode;
            if (Config != null) Config.hoops = roomHoops;
            BroadcastParty();
            World?.Trials.RefreshHoops();
        }

        /// <summary>
        /// Follows the same store, broadcast and refresh order as SetPartyHoops, for the time of
        /// day.
        /// </summary>
        public void SetPartyTimeOfDay(TimeOfDay time)
        {
            if (!IsHost || !PartyRoom || Phase != RoomPhase.Waiting) return;
            roomTimeOfDay = (int)time;
            if (Config != null) Config.timeOfDay = roomTimeOfDay;
            BroadcastParty();
            World?.RefreshTimeOfDay();
        }

        /// <summary>
        /// Only a plain party lobby with a built world may change field. Match, quick and hangout
        /// rooms are excluded.
        /// </summary>
        public bool CanChoosePartyField =>
            IsHost && PartyRoom && !MatchRoom && !Quick && !Hangout && Phase == RoomPhase.Waiting
            && World != null && worldReady;

        public void SetPartyField(ArenaField field)
        {
            // Nothing happens when the field is unchanged, not allowed online, or there is no
            // Config.
            if (!CanChoosePartyField || !ArenaFields.OnlineAllowed(field) || Config == null || Config.field == (int)field) return;
            roomField = (int)field;
            Config.field = roomField;
            GameSession.SessionField = field;
            BroadcastParty();
            RebuildLobbyCourt();
            Debug.Log("[OnlineRoom] host chose " + field + ".");
        }

        /// <summary>
        /// Reloads the duel trial and rewires the seats to the rebuilt world. Guests also call this
        /// from ReceiveParty when the host's field changes.
        /// </summary>
        void RebuildLobbyCourt()
        {
            if (World == null || !worldReady || Hangout || Phase != RoomPhase.Waiting) return;
            World.Trials.Choose(TrialChamber.DuelIndex, false);
            WireSeats(World);
        }

        // Computer rivals: 0 turns them off, higher levels pick their difficulty.
        public void SetPartyBots(int level)
        {
            if (!IsHost || !PartyRoom || Phase != RoomPhase.Waiting) return;
            preset = PartyPreset.None; presetStartAt = -1f;
            // Levels above 4 are capped, so PartyBotDifficulty receives at most Clamp(3).
            partyBots = Mathf.Clamp(level, 0, 4);
            BroadcastParty();
        }

        /// <summary>
        /// Builds the snapshot sent to guests, with each value narrowed to a byte. value only says
        /// whether a preset is armed, not which one. A negative time of day is sent as 255, and
        /// ReceiveParty turns it back into -1.
        /// </summary>
        NetworkPartyInfo PartyInfo => new()
        {
            version = NetworkProtocol.Version, teamSize = (byte)partyTeamSize, bots = (byte)partyBots, hostSeat = (byte)HostSeat,
            value = (byte)(preset == PartyPreset.None ? 0 : 1), hoops = (byte)Mathf.Clamp(Config != null ? Config.hoops : roomHoops, 0, 2),
            timeOfDay = (byte)(PartyTimeOfDay < 0 ? 255 : Mathf.Clamp(PartyTimeOfDay, 0, 3)), field = (byte)Mathf.Clamp(Config != null ? Config.field : roomField, 0, 2),
            freePlayFlags = PartyRuleFlags
        };

        /// <summary>
        /// Bit 1 means heat and defaults to on without a Config. Bit 2 means infinite energy and
        /// defaults to off. Both on gives 3.
        /// </summary>
        byte PartyRuleFlags => (byte)((Config?.freePlayHeat ?? true ? 1 : 0)
                               | (Config?.freePlayInfiniteEnergy ?? false ? 2 : 0));

        /// <summary>
        /// Does nothing without a Config. Bits other than the two rule bits are ignored.
        /// </summary>
        internal void ApplyPartyRuleFlags(byte flags)
        {
            if (Config == null) return;
            Config.freePlayHeat = (flags & 1) != 0;
            Config.freePlayInfiniteEnergy = (flags & 2) != 0;
        }

        /// <summary>
        /// Works out the rules for the place the party is moving to. Leaving the commons saves its
        /// rules, tagged with the current generation. Returning in the same generation restores
        /// them; otherwise they come from FreePlayOptions. The match room always gets 1, meaning
        /// heat on and infinite energy off. The rules are applied locally and returned for sending.
        /// </summary>
        internal byte PreparePartyActivityRules(bool hangout)
        {
            if (!hangout && Hangout)
            {
                savedCommonsGeneration = generation;
                savedCommonsRules = PartyRuleFlags;
            }
            byte rules = hangout
                ? savedCommonsGeneration == generation ? savedCommonsRules : (byte)((FreePlayOptions.ContactHeat ? 1 : 0) | (FreePlayOptions.InfiniteEnergy ? 2 : 0))
                : (byte)1;
            ApplyPartyRuleFlags(rules);
            return rules;
        }

        public void SetPartyMatchOptions(bool heat, bool infiniteEnergy)
        {
            if (!IsHost || !PartyRoom || MatchRoom || Quick || Hangout || Phase != RoomPhase.Waiting || Config == null) return;
            Config.freePlayHeat = heat;
            Config.freePlayInfiniteEnergy = infiniteEnergy;
            BroadcastParty();
        }

        public void SetCommonsOptions(bool heat, bool infiniteEnergy)
        {
            // Uses InHangout instead of a phase check, so it works while the commons is in play.
            if (!IsHost || !InHangout || Config == null) return;
            Config.freePlayHeat = heat;
            Config.freePlayInfiniteEnergy = infiniteEnergy;
            // Turning on infinite energy refills concentration on every simulation ember at once.
            if (infiniteEnergy && World != null)
            {
                for (int i = 0; i < World.SimulationEmberCount; i++)
                    World.SimulationEmber(i).RestoreConcentration();
            }
            BroadcastParty();
        }

        void BroadcastParty()
        {
            // Messages go out reliable and sequenced, so guests apply successive updates in order.
            if (!IsHost || manager == null || !manager.IsListening) return;
            foreach (ulong client in SeatClients())
                Send(MsgParty, client, PartyInfo, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// Only a guest accepts this, and only from the server. A version mismatch or an
        /// out-of-range host seat drops the packet before anything is applied. Other values are
        /// clamped. Exceptions are swallowed, so fields applied before a failure keep their new
        /// values.
        /// </summary>
        void ReceiveParty(ulong sender, FastBufferReader reader)
        {
            if (IsHost || sender != NetworkManager.ServerClientId) return;
            try
            {
                reader.ReadValueSafe(out NetworkPartyInfo incoming);
                if (incoming.version != NetworkProtocol.Version) return;
                if (incoming.hostSeat >= SeatCount) return;
                hostSeat = incoming.hostSeat;
                if (Config != null) Config.hostSeat = HostSeat;
                partyTeamSize = Teams.ClampTeamSize(incoming.teamSize);
                partyBots = Mathf.Clamp(incoming.bots, 0, 4);
                knownPreset = incoming.value != 0;
                if (Config != null)
                {
                    ApplyPartyRuleFlags(incoming.freePlayFlags);
                    // Turns the 255 sent by PartyInfo back into -1.
                    int incomingTime = incoming.timeOfDay == 255 ? -1 : Mathf.Clamp(incoming.timeOfDay, 0, 3);
                    // The change is detected before Config is overwritten, so the time-of-day
                    // refresh only runs on a real change. Hoops are refreshed every time.
                    bool timeChanged = Config.timeOfDay != incomingTime;
                    Config.hoops = Mathf.Clamp(incoming.hoops, 0, 2);
                    Config.timeOfDay = incomingTime;
                    if (timeChanged) World?.RefreshTimeOfDay();
                    World?.Trials.RefreshHoops();
                    ArenaField field = ArenaFields.Clamp(incoming.field);
                    // The field is only adopted in a party room, when it is allowed online and
                    // differs from the current one. Adopting it rebuilds the court.
                    if (PartyRoom && ArenaFields.OnlineAllowed(field) && Config.field != (int)field)
                    {
                        Config.field = (int)field;
                        RebuildLobbyCourt();
                        Debug.Log("[OnlineRoom] host chose " + field + "; seat " + localSeat);
                    }
                }
            }
            catch (Exception) { }
        }

        // New players join the local team while it has room, then the other team.
        int PartyJoinSeat()
        {
            // A team's seats are those sharing its parity, which is what the step of 2 from the
            // team index walks. With LocalTeam 1 and six seats, seats 1, 3 and 5 are tried.
            if (!PartyRoom || Hangout) return Teams.NextFreeSeat(OccupiedMask, SeatCount);
            if (TeamPlayers(LocalTeam) < partyTeamSize)
                for (int seat = LocalTeam; seat < SeatCount; seat += 2)
                    if (!SeatOccupied(seat)) return seat;
            for (int seat = 1 - LocalTeam; seat < SeatCount; seat += 2)
                if (!SeatOccupied(seat)) return seat;
            // When both parity walks fail, any free seat is used, even if that overfills a team.
            return Teams.NextFreeSeat(OccupiedMask, SeatCount);
        }

        int JoinSeat() => PartyRoom ? PartyJoinSeat() : Teams.NextFreeSeat(OccupiedMask, SeatCount);

        // Returning to the lobby gathers connected players onto the local team while it has room.
        void SeatPartyForLobby()
        {
            // Up to three players, the team size is the player count; above that it is half,
            // rounded up. Five players give 3, two give 2. The bot count is zeroed here, but no
            // bot seats are cleared.
            int players = PlayerCount;
            partyTeamSize = Teams.ClampTeamSize(players <= 3 ? players : (players + 1) / 2);
            partyBots = 0;
            partyAutoSize = true;
            foreach (int seat in RemoteSeats())
                if (seats[seat].Connected && Teams.TeamOf(seat) != LocalTeam && TeamPlayers(LocalTeam) < partyTeamSize)
                    MoveToTeam(seat, LocalTeam);
            // A pending versus request splits two players onto opposite teams.
            if (PartyService.TakeVersus() && players == 2)
            {
                foreach (int seat in RemoteSeats())
                    if (seats[seat].Connected && Teams.TeamOf(seat) == LocalTeam)
                    {
                        MoveToTeam(seat, 1 - LocalTeam);
                        break;
                    }
                partyTeamSize = 1;
            }
        }

        /// <summary>
        /// In the hangout the party can only move while Playing. In the match room it can also move
        /// while Waiting or Concluded.
        /// </summary>
        public bool CanMoveParty => IsHost && PartyRoom && World != null && worldReady &&
            (Hangout ? Phase == RoomPhase.Playing : Phase is RoomPhase.Waiting or RoomPhase.Playing or RoomPhase.Concluded);

        /// <summary>
        /// Clears post-match state and, when heading to the commons, drops watchers and bots. It
        /// then tells the guests before changing place locally. Guests learn only the destination
        /// and the rules from MsgActivity.
        /// </summary>
        public void MoveParty(bool hangout)
        {
            if (!CanMoveParty || hangout == Hangout) return;
            if (PostMatchActive)
            {
                EnsurePostLobby();
                LeaveReviewersBehind();
            }
            // The commons takes no watchers and no computer rivals.
            if (hangout)
            {
                DisconnectWatchers("The hangout is for players inside.");
                RemoveBots();
            }
            byte rules = PreparePartyActivityRules(hangout);
            foreach (ulong client in SeatClients())
                Send(MsgActivity, client, new NetworkPartyInfo { version = NetworkProtocol.Version, value = (byte)(hangout ? 1 : 0), freePlayFlags = rules }, NetworkDelivery.ReliableSequenced);
            // Remote seats leave the field. In the hangout, ready guests are brought back in
            // through JoinHangout after EnterMatch.
            foreach (int seat in RemoteSeats()) seats[seat].onField = false;
            ChangePlace(hangout);
            if (hangout)
            {
                seats[HostSeat].onField = true;
                EnterMatch();
                foreach (int seat in RemoteSeats()) if (seats[seat].Connected && seats[seat].ready) JoinHangout(seat);
            }
            else
            { SeatPartyForLobby(); BroadcastParty(); }
            Debug.Log("[OnlineRoom] host moved the party to the " + (hangout ? "commons" : "match room") + ".");
        }

        /// <summary>
        /// Shared by host and guests. It stops the simulation, returns to Waiting and clears
        /// snapshot and post-lobby state. It then reselects the trial for the new place, rewires
        /// seats, stamps MovedAt and clears every preset field, including the guest's knownPreset.
        /// </summary>
        void ChangePlace(bool hangout)
        {
            if (simulation != null)
            {
                simulation.Stop();
                Destroy(simulation);
                simulation = null;
            }
            Phase = RoomPhase.Waiting;
            ResetSnapshotParts();
            lastSnapshot = 0;
            ResetPostLobby();
            World.Trials.EndFlaunt();
            if (Config != null) Config.activity = hangout ? NetworkProtocol.Commons : NetworkProtocol.Colosseum;
            World.ConfigureCommonsEmbers(false);
            World.Trials.Choose(hangout ? NetworkProtocol.Commons : NetworkProtocol.Colosseum, false);
            WireSeats(World);
            MovedAt = Time.unscaledTime;
            preset = PartyPreset.None;
            presetStartAt = -1f;
            knownPreset = false;
            World.Menu.ShowRoot(hangout ? MenuPage.Workshop : MenuPage.Online);
        }

        void ReceiveActivity(ulong sender, FastBufferReader reader)
        {
            // Guests still in post-match review and not ready ignore the move.
            if (PostMatchActive && !postLocalReady) return;
            if (IsHost || IsWatcher || sender != NetworkManager.ServerClientId || World == null || !worldReady) return;
            try
            {
                reader.ReadValueSafe<NetworkPartyInfo>(out var incoming);
                if (incoming.version != NetworkProtocol.Version) return;
                bool hangout = incoming.value == 1;
                // Flags above 3 would set bits that have no rule, so those packets are rejected,
                // as is a move to the current place.
                if (hangout == Hangout || incoming.freePlayFlags > 3) return;
                ApplyPartyRuleFlags(incoming.freePlayFlags);
                ChangePlace(hangout);
                Debug.Log("[OnlineRoom] host moved the party to the " + (hangout ? "commons" : "match room") + "; seat " + localSeat);
            }
            catch (Exception) { }
        }

        public bool PresetArmed => IsHost ? preset != PartyPreset.None : knownPreset;
        /// <summary>
        /// Whole seconds left, rounded up and never below 1 while a start time is set. It returns 0
        /// once presetStartAt is back at -1.
        /// </summary>
        public int PresetCountdown => presetStartAt > 0f ? Mathf.Max(1, Mathf.CeilToInt(presetStartAt - Time.unscaledTime)) : 0;

        // The host arms a preset, sorts the party onto teams, then starts once everyone is ready.
        void TickPartyPreset()
        {
            // With no room, any preset is dropped and auto-size restored.
            if (Phase == RoomPhase.None)
            {
                preset = PartyPreset.None; presetStartAt = -1f;
                partyAutoSize = true;
                return;
            }
            FitTeamSize();
            if (!IsHost || !PartyRoom || Hangout || Phase != RoomPhase.Waiting) return;
            PartyService service = PartyService.Instance;
            // Counts ready players plus members still on the way, and only inside a party.
            int players = service != null && service.InParty ? ReadyCount + PartyArriving().Count : 0;
            if (preset == PartyPreset.None)
            {
                // A preset is taken from PartyService once. OneVsOne forces a team size of 1.
                // TogetherVsBots sets bots to the selected difficulty plus one, so
                // PartyBotDifficulty gives that difficulty back.
                preset = PartyService.TakePreset();
                if (preset == PartyPreset.None) return;
                partyTeamSize = preset == PartyPreset.OneVsOne ? 1 : Teams.ClampTeamSize(players);
                partyBots = preset == PartyPreset.TogetherVsBots ? (int)SparringOpponents.Selected + 1 : 0;
                BroadcastParty();
            }
            // Moves at most one seat per call and returns at once. Later calls carry on sorting
            // until every ready guest is on its target team.
            foreach (int seat in RemoteSeats())
                if (seats[seat].Connected && seats[seat].ready)
                {
                    int targetTeam = preset == PartyPreset.TogetherVsBots ? LocalTeam : 1 - LocalTeam;
                    if (Teams.TeamOf(seat) != targetTeam)
                    { MoveToTeam(seat, targetTeam); return; }
                }
            // OneVsOne needs two players, other presets one. Nobody may still be arriving, and the
            // room must be startable.
            bool ready = players >= (preset == PartyPreset.OneVsOne ? 2 : 1) && PartyArriving().Count == 0 && CanStartMatch;
            if (!ready)
            {
                // Losing readiness cancels a running countdown and tells the guests.
                if (presetStartAt > 0f) { presetStartAt = -1f; BroadcastParty(); }
                return;
            }
            // The first ready call stamps the start time and broadcasts it. A later call at or
            // past that time clears the preset and starts the match.
            if (presetStartAt < 0f)
            {
                presetStartAt = Time.unscaledTime;
                BroadcastParty();
                Debug.Log("[OnlineRoom] preset ready " + partyTeamSize + "v" + partyTeamSize + ", bots " + partyBots);
            }
            else if (Time.unscaledTime >= presetStartAt)
            {
                preset = PartyPreset.None;
                presetStartAt = -1f;
                Debug.Log("[OnlineRoom] preset starting together");
                StartMatch();
            }
        }

        public void RequestTeam(int team)
        {
            if (RotationRoom || !PartyRoom || Phase != RoomPhase.Waiting || team < 0 || team > 1 || team == LocalTeam) return;
            if (IsHost)
            {
                preset = PartyPreset.None; presetStartAt = -1f;
                MoveToTeam(LocalSeat, team);
            }
            else if (manager != null && manager.IsListening)
                Send(MsgTeamRequest, NetworkManager.ServerClientId, new NetworkPartyInfo { version = NetworkProtocol.Version, value = (byte)team }, NetworkDelivery.ReliableSequenced);
        }

        public void RequestPartySwap(int target)
        {
            if (RotationRoom || !PartyRoom || Phase != RoomPhase.Waiting || target < 0 || target >= SeatCount
                || !SeatOccupied(target) || Teams.SameTeam(LocalSeat, target)) return;
            if (IsHost) SwapPartyTeams(LocalSeat, target);
            else if (manager != null && manager.IsListening)
                Send(MsgTeamRequest, NetworkManager.ServerClientId, new NetworkPartyInfo { version = NetworkProtocol.Version, value = (byte)(target + 2) }, NetworkDelivery.ReliableSequenced);
        }

        void ReceiveTeamRequest(ulong sender, FastBufferReader reader)
        {
            int seat = SeatOf(sender);
            if (RotationRoom || !IsHost || seat < 0 || !PartyRoom || Phase != RoomPhase.Waiting) return;
            try
            {
                reader.ReadValueSafe(out NetworkPartyInfo request);
                if (request.version != NetworkProtocol.Version) return;
                // Values of 2 and above are swaps. SwapPartyTeams validates the target and cancels
                // the preset only when the swap happens.
                if (request.value >= 2) { SwapPartyTeams(seat, request.value - 2); return; }
                if (Teams.TeamOf(seat) == request.value) return;
                preset = PartyPreset.None; presetStartAt = -1f;
                MoveToTeam(seat, request.value);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Moves the seat to the first free seat of the other team's parity. It returns the new
        /// index, or -1 when the move is refused or that team has no free seat.
        /// </summary>
        public int MoveToTeam(int seat, int team)
        {
            if (!IsHost || Phase != RoomPhase.Waiting || seat < 0 || seat >= SeatCount || !SeatOccupied(seat)
                || team < 0 || team > 1 || Teams.TeamOf(seat) == team) return -1;
            for (int i = team; i < SeatCount; i += 2) if (!SeatOccupied(i)) { MoveSeat(seat, i); return i; }
            return -1;
        }

        /// <summary>
        /// Both seats must be occupied and on different teams. The two seat records simply trade
        /// places.
        /// </summary>
        public bool SwapPartyTeams(int first, int second)
        {
            if (!IsHost || !PartyRoom || Phase != RoomPhase.Waiting || first < 0 || second < 0
                || first >= SeatCount || second >= SeatCount || !SeatOccupied(first) || !SeatOccupied(second)
                || Teams.TeamOf(first) == Teams.TeamOf(second)) return false;
            preset = PartyPreset.None; presetStartAt = -1f;
            MoveSeat(first, second);
            return true;
        }

        void MoveSeat(int from, int to)
        {
            if (from == to || from < 0 || to < 0 || from >= SeatCount || to >= SeatCount || !IsHost || Phase != RoomPhase.Waiting) return;
            bool hostMoved = from == HostSeat || to == HostSeat;
            // The host's record is filled with its current name, account and look before the swap,
            // so the record that moves carries up-to-date host data.
            if (hostMoved)
            {
                var host = seats[HostSeat];
                host.name = localPlayerName;
                host.account = PlayFabAccount.Instance.PlayerId ?? string.Empty;
                host.lookJson = LocalLookJson();
                host.ready = host.configured = true;
            }
            (seats[from], seats[to]) = (seats[to], seats[from]);
            if (hostMoved)
            {
                // The host follows its record: with HostSeat 0, from 0 and to 3, the host seat
                // becomes 3.
                hostSeat = from == HostSeat ? to : from;
                GameSession.SessionSeat = HostSeat;
                if (Config != null) { Config.hostSeat = HostSeat; Config.seat = HostSeat; }
                BroadcastParty();
                if (World != null) WireSeats(World);
            }

            foreach (int touched in new[] { from, to })
            {
                var s = seats[touched];
                // Only connected human guests are told their new seat. The host and bots are
                // skipped.
                if (touched != HostSeat && s.Connected && !s.bot)
                    Send(MsgAssign, s.client, new NetworkSeatAssign { version = NetworkProtocol.Version, seat = (byte)touched }, NetworkDelivery.ReliableSequenced);
                ResetSeatLook(touched);
                if (s.lookJson == null) s.lookJson = LookSerializer.ToJson(Torrinex.Look.Default);
                // Keeps remoteLookJson in step when the legacy guest seat is involved.
                if (touched == LegacyGuestSeat) remoteLookJson = s.lookJson;
                if (World != null) ApplyLook(s.lookJson, World.Seat(touched), touched, broadcast: false);
                BroadcastSeat(touched);
                ShareLooks(touched);
            }
            Debug.Log("[OnlineRoom] host moved seat " + from + " to " + to);
        }

        void ReceiveSeatAssign(ulong sender, FastBufferReader reader)
        {
            if (IsHost || IsWatcher || sender != NetworkManager.ServerClientId || World == null) return;
            try
            {
                reader.ReadValueSafe(out NetworkSeatAssign assign);
                // Ignores assignments to the host's seat, to the seat already held, or beyond the
                // seat count.
                if (assign.version != NetworkProtocol.Version || assign.seat >= SeatCount || assign.seat == HostSeat || assign.seat == localSeat) return;
                int previous = localSeat;
                localSeat = assign.seat;
                GameSession.SessionSeat = localSeat;
                seatNames[localSeat] = localPlayerName;
                WireSeats(World);
                // The look is cleared from the old seat and the local look applied at the new one,
                // without broadcasting.
                ResetSeatLook(previous);
                ApplyLook(LocalLookJson(), World.Seat(localSeat), localSeat, broadcast: false);
                Debug.Log("[OnlineRoom] host assigned guest to seat " + localSeat + " (was " + previous + ")");
            }
            catch (Exception) { }
        }

        void PreparePartyStart()
        {
            preset = PartyPreset.None;
            presetStartAt = -1f;
            List<int> order = new();
            // Takes the host and every connected, ready seat, in seat order.
            for (int seat = 0; seat < SeatCount; seat++)
                if (seat == HostSeat || (seats[seat].Connected && seats[seat].ready)) order.Add(seat);
            int[] teams = new int[order.Count];
            for (int i = 0; i < order.Count; i++) teams[i] = Teams.TeamOf(order[i]);
            // Rotation rooms keep every seat where it is. Otherwise Teams.Pack chooses a target
            // slot for each entry.
            int[] placements = RotationRoom ? order.ToArray() : Teams.Pack(teams, partyTeamSize);
            var moving = new Seat[order.Count];
            // The records are captured first because MoveSeat swaps entries in seats. Each
            // record's current slot is looked up again before it is moved.
            for (int i = 0; i < order.Count; i++) moving[i] = seats[order[i]];
            for (int i = 0; i < order.Count; i++)
                if (moving[i] != null && placements[i] >= 0)
                {
                    int current = System.Array.IndexOf(seats, moving[i]);
                    if (current != placements[i]) MoveSeat(current, placements[i]);
                }
            // Records which teams had players before any bots are added.
            for (int team = 0; team < 2; team++) teamHadPlayers[team] = TeamPlayers(team) > 0;
            if (!PartyBotsOn) return;
            string last = string.Empty;
            // Bots only fill empty seats within the first 2 × team size. A size of 2 covers seats
            // 0 to 3.
            for (int seat = 0; seat < Mathf.Min(2 * partyTeamSize, SeatCount); seat++)
            {
                if (SeatOccupied(seat)) continue;
                seats[seat].Reset();
                seats[seat].bot = true;
                seats[seat].ready = true;
                seats[seat].name = last = BotNames.Pick(last);
                AttachBot(seat);
                BroadcastSeat(seat);
            }
        }

        void AttachBot(int seat)
        {
            // Seats beyond the world's wizards get no bot.
            if (World == null || seat >= World.Seats) return;
            ResetSeatLook(seat);
            seats[seat].lookJson = LookSerializer.ToJson(Torrinex.Look.Default);
            ShareLooks(seat);
            WizardMotor motor = World.Wizards[seat];
            var bot = motor.GetComponent<WizardBot>();
            if (bot == null) bot = motor.gameObject.AddComponent<WizardBot>();
            bot.world = World; bot.motor = motor; bot.input = motor.input;
            bot.Configure(PartyBotDifficulty);
            // The bot drives the wizard through synthetic input based on the local wizard's input.
            // It does not follow the primary pause, and its view is enabled.
            motor.input.binding = InputBinding.Synthetic;
            motor.input.primary = World.LocalWizard.input;
            motor.input.mirrorsPrimaryPause = false;
            motor.view.enabled = true;
        }

        /// <summary>
        /// Reverses AttachBot for every bot seat: the wizard goes back to network input and pause
        /// mirroring, its view is hidden and it is parked. The seat is then reset to a default look
        /// and broadcast.
        /// </summary>
        void RemoveBots()
        {
            foreach (int seat in RemoteSeats())
            {
                if (!seats[seat].bot) continue;
                if (World != null && seat < World.Seats)
                {
                    WizardMotor motor = World.Wizards[seat];
                    var bot = motor.GetComponent<WizardBot>();
                    if (bot != null) Destroy(bot);
                    motor.input.binding = InputBinding.Network;
                    motor.input.mirrorsPrimaryPause = true;
                    motor.view.enabled = false;
                    motor.Park(World.Trials.ParkSpot(seat));
                }
                seats[seat].Reset();
                ResetSeatLook(seat);
                seats[seat].lookJson = LookSerializer.ToJson(Torrinex.Look.Default);
                BroadcastSeat(seat);
                ShareLooks(seat);
            }
        }

        /// <summary>
        /// Needs a World. It reads the bot's outgoing buffer for that seat.
        /// </summary>
        public NetworkInputFrame CaptureBotTick(int seat, uint sequence)
        {
            WizardMotor motor = World.Wizards[seat];
            return CaptureTick(motor.input, motor.view, seats[seat].botOutgoing, sequence);
        }

        /// <summary>
        /// True only on the host, for a bot seat other than the host's own, within range and on the
        /// field.
        /// </summary>
        public bool HostBotSeat(int seat) => IsHost && seat >= 0 && seat != HostSeat && seat < SeatCount && seats[seat].bot && seats[seat].onField;
    }
}
