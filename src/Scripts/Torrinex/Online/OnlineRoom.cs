/*
 * Runs the room's networked match flow on top of the Unity Netcode custom-message channel. On the
 * host side, it checks and stamps each remote seat on join, pushes the room configuration and live
 * tuning, and starts the match. Each frame it then sends per-seat world snapshots with some energy
 * values hidden. On the guest side, it validates the host's configuration and tuning, mirrors the
 * match start, and resends its last few input frames each send tick. A shared match epoch ties the
 * two sides together: it is raised by one in EnterMatch on every machine. The per-seat input
 * queues filled from guests are drained by TakeRemoteTick behind a short jitter buffer.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Torrinex
{
    /// Creates, joins, and drives the realtime room used by Play Online. The
    /// host owns match state and streams world snapshots; guests send their
    /// most recent input frames and replay the host's feed.
    public sealed partial class OnlineRoom : MonoBehaviour
    {
        void TrySendConfig()
        {
            // Configuration goes out only from a listening host whose world is ready and whose
            // Config exists, so a guest that connects earlier simply waits for a later call.
            if (!IsHost || !worldReady || Config == null || manager == null || !manager.IsListening)
                return;
            foreach (int i in RemoteSeats())
            {
                Seat seat = seats[i];
                // The configured flag makes this idempotent: repeated calls skip seats that
                // already received their configuration until the seat is reset.
                if (!seat.Connected || seat.configured)
                    continue;
                // The single shared Config is stamped with this guest's seat and join epoch just
                // for serialization. The host seat is written back right after, so later readers
                // still see the host's own view.
                Config.seat = i;
                Config.matchEpoch = NextJoinEpoch;
                using (var writer = new FastBufferWriter(32 * 1024, Allocator.Temp))
                {
                    // The JSON is written before the seat is restored, so the message carries seat
                    // i while the stored Config returns to HostSeat.
                    writer.WriteValueSafe(JsonUtility.ToJson(Config));
                    Config.seat = HostSeat;
                    manager.CustomMessagingManager.SendNamedMessage(MsgConfig, seat.client, writer, NetworkDelivery.ReliableFragmentedSequenced);
                    seat.configured = true;
                }
            }
        }

        /// Push the host's live tuning to every seat and watcher, so both
        /// machines simulate with the same rules.
        public void SendTuning()
        {
            // Tuning is pushed only when another player is present and the transport is listening;
            // a solo host keeps its tuning local.
            if (!IsHost || World == null || PlayerCount <= 1
                || manager == null || !manager.IsListening) return;
            string json = JsonUtility.ToJson(World.tuning);
            // Tuning longer than 24000 characters is dropped without sending. The same limit is
            // enforced again on the receiving side.
            if (json.Length > 24000) return;
            // Storing the JSON in Config means seats that join later receive this same tuning
            // through TrySendConfig.
            if (Config != null) Config.tuning = json;
            Tuned = true;
            using (var writer = new FastBufferWriter(32 * 1024, Allocator.Temp))
            {
                // One writer is serialized once and reused for every seat client and for the
                // watchers.
                writer.WriteValueSafe(json);
                foreach (ulong client in SeatClients())
                    manager.CustomMessagingManager.SendNamedMessage(MsgTuning, client, writer, NetworkDelivery.ReliableFragmentedSequenced);
                SendTuningToWatchers(writer);
            }
        }

        /// Apply the host's tuning to this machine's instance.
        void ReceiveTuning(ulong sender, FastBufferReader reader)
        {
            // Only guests accept tuning, and only from the server client id; a host or a peer
            // message is ignored.
            if (IsHost || sender != NetworkManager.ServerClientId || World == null) return;
            if (reader.Length > 32 * 1024) return;
            try
            {
                reader.ReadValueSafe(out string json);
                if (string.IsNullOrEmpty(json) || json.Length > 24000) return;
                // The JSON is first loaded into a throwaway MagicTuning so it can be checked
                // without touching the live world tuning.
                var proposed = ScriptableObject.CreateInstance<MagicTuning>();
                try
                {
                    JsonUtility.FromJsonOverwrite(json, proposed);
                    // A proposal whose control scheme differs from this machine's is ignored
                    // without a warning, and the live tuning stays as it was.
                    if (Ruleset.SchemeOf(proposed) != Ruleset.SchemeOf(World.tuning))
                        return;
                    // This capture-and-parse round trip acts as validation: if it throws, the
                    // catch below logs a warning and nothing is applied.
                    GameConfiguration.Parse(GameConfiguration.Capture(proposed));
                }
                finally { UnityEngine.Object.Destroy(proposed); }
                World.Physics.ApplyNetworkTuning(json);
                if (Config != null) Config.tuning = json;
                Tuned = true;
                World.Ember.Report("Rules aligned with the host");
            }
            catch (Exception e)
            {
                Debug.LogWarning("Rejected malformed host tuning: " + e.GetType().Name);
            }
        }

        // == Guest: join and configure =========================================

        void ReceiveConfig(ulong sender, FastBufferReader reader)
        {
            // The gotConfig check keeps a configuration from being applied twice. Oversized
            // payloads are refused before any read.
            if (IsHost || sender != NetworkManager.ServerClientId || gotConfig
                || reader.Length > 32 * 1024) return;
            try
            {
                reader.ReadValueSafe(out string json);
                // Every check below throws on failure, so the single catch at the end turns any
                // bad field into leaving the room.
                Config = JsonUtility.FromJson<NetworkMatchConfig>(json);
                // The activities accepted here are Practice Ground, Colosseum, and Commons, and
                // Commons only when it is a party room.
                if (Config != null && Config.activity != NetworkProtocol.PracticeGround
                    && Config.activity != NetworkProtocol.Colosseum
                    && !(Config.activity == NetworkProtocol.Commons && Config.party))
                    throw new ArgumentException("The host selected an unsupported room.");
                if (Config != null && !ArenaFields.OnlineAllowed((ArenaField)Config.field))
                    throw new ArgumentException("A non-parity field reached online setup.");
                if (Config != null
                    && (Config.timeOfDay < NetworkProtocol.MinTimeOfDay
                        || Config.timeOfDay > NetworkProtocol.MaxTimeOfDay))
                    throw new ArgumentException("Invalid shared time of day.");
                // Room size must pass ValidRoomSeats. Above MaxDuelSeats, only a party Commons or
                // a Colosseum on an online-allowed field passes.
                if (Config != null && (!NetworkProtocol.ValidRoomSeats(Config.seats, Config.party,
                        Quick, MatchRoom)
                    || (Config.seats > NetworkProtocol.MaxDuelSeats
                        && !(Config.activity == NetworkProtocol.Commons && Config.party)
                        && (!ArenaFields.OnlineAllowed((ArenaField)Config.field) || Config.activity != NetworkProtocol.Colosseum))))
                    throw new ArgumentException("Invalid compile-time room size.");
                // A seated guest's own seat and the host's seat must both lie in 0..seats-1 and
                // must differ. For example, seats 4, seat 2 and hostSeat 0 passes, while seat 0
                // with hostSeat 0 fails.
                if (Config != null && !IsWatcher
                    && (Config.seat < 0 || Config.seat >= Config.seats
                        || Config.hostSeat < 0 || Config.hostSeat >= Config.seats
                        || Config.seat == Config.hostSeat))
                    throw new ArgumentException("Invalid personal seat.");
                // A null Config, a protocol version mismatch, a missing or oversized tuning, an
                // invalid host name, or an invalid host account id all end in the catch.
                if (Config == null || Config.version != NetworkProtocol.Version
                    || string.IsNullOrEmpty(Config.tuning)
                    || Config.tuning.Length > 24000
                    || !PlayerIdentity.Valid(Config.hostName)
                    || !NetworkProtocol.ValidPlayFabId(Config.hostPlayFabId ?? ""))
                    throw new ArgumentException("Incompatible room configuration.");
                var proposed = ScriptableObject.CreateInstance<MagicTuning>();
                try
                {
                    JsonUtility.FromJsonOverwrite(Config.tuning, proposed);
                    // The scheme the host declares must be a defined ControlScheme and must match
                    // the scheme derived from its own tuning JSON.
                    if (!Enum.IsDefined(typeof(ControlScheme), Config.scheme)
                        || Ruleset.SchemeOf(proposed) != Config.scheme)
                        throw new ArgumentException("Host control scheme disagrees with its tuning.");
                    GameConfiguration.Parse(GameConfiguration.Capture(proposed));
                }
                finally { UnityEngine.Object.Destroy(proposed); }
                // A watcher records the host name only for display; a seated guest records it as
                // its remote opponent together with the account id.
                if (IsWatcher) watchHostName = Config.hostName;
                else
                {
                    remotePlayerName = Config.hostName;
                    RemotePlayFabId = Config.hostPlayFabId ?? "";
                }
                hostSeat = Config.hostSeat;
                seatNames[HostSeat] = Config.hostName;
                // The host is marked known and ready at once, because it never sends a ready
                // message to its guests.
                knownSeatMask |= Teams.Bit(HostSeat);
                knownReadyMask |= Teams.Bit(HostSeat);
                if (IsWatcher && Config.activity != NetworkProtocol.Colosseum)
                    throw new ArgumentException("This mode has no same-platform watch session.");
                // A watcher takes local seat 0 but presents WatchPrimarySeat to the game session.
                localSeat = IsWatcher ? 0 : Config.seat;
                // The epoch received here is one less than the match's live epoch. EnterMatch
                // raises it by one when the start arrives.
                matchEpoch = Config.matchEpoch;
                GameSession.SessionSeats = Config.seats;
                GameSession.SessionSeat = IsWatcher ? NetworkProtocol.WatchPrimarySeat : localSeat;
                // The flag is set only after every check passes, just before the guest launches.
                gotConfig = true;
                LaunchGuest(Config.scheme);
            }
            catch (Exception)
            {
                // Any exception leaves the room, including one from a malformed JSON read or from
                // LaunchGuest. A watcher sees a different message.
                Leave(IsWatcher ? "Live match unavailable." : "Invalid match configuration from the host.");
            }
        }

        public void PrepareWorld(Courtyard world)
        {
            // Only an active room that is not leaving, and whose scene has a remote second player,
            // takes over the world.
            if (!Active || Phase == RoomPhase.Leaving
                || world.SecondPlayer != SecondPlayerMode.Remote)
                return;
            World = world;
            // Both machines play on even stats; the earned ones come back when the room is left.
            world.Progress.PreviewStats = true;
            // These three stats are zeroed before the tuning JSON is taken, on both machines. The
            // host's serialized tuning and the guest's comparison below therefore see the same
            // values.
            world.tuning.concentration = world.tuning.airtimeMastery = world.tuning.fireResistance = 0f;
            if (IsHost)
                Config = new NetworkMatchConfig
                {
                    activity = Activity, field = roomField, hoops = roomHoops,
                    timeOfDay = roomTimeOfDay, seats = SeatCount, seat = HostSeat,
                    hostSeat = HostSeat, party = PartyRoom,
                    freePlayHeat = Config?.freePlayHeat ?? true,
                    freePlayInfiniteEnergy = Config?.freePlayInfiniteEnergy ?? false,
                    hostName = localPlayerName, hostPlayFabId = PlayFabAccount.Instance.PlayerId ?? "",
                    configurationVersion = world.ConfigurationVersion,
                    configurationHash = world.ConfigurationHash, scheme = Ruleset.SchemeOf(world.tuning),
                    purist = world.tuning.purist,
                    tuning = JsonUtility.ToJson(world.tuning)
                };
            else if (Config.configurationVersion != world.ConfigurationVersion
                || Config.configurationHash != (world.ConfigurationHash ?? "")
                || Config.tuning != JsonUtility.ToJson(world.tuning))
            {
                Leave("The match configuration differs on this machine.");
                return;
            }
            world.Progress.PreviewStats = true;
            world.RefreshTimeOfDay();
        }

        void WireSeats(Courtyard world)
        {
            // Commons embers are configured only for a Hangout in a party room.
            world.ConfigureCommonsEmbers(Hangout && PartyRoom);
            world.Menu?.BeforeLocalSeatBinding();
            WizardMotor self = world.LocalWizard;
            OddmentEquipment.BindLocal(world);
            foreach (WizardMotor motor in world.Wizards)
            {
                // Exactly one motor, the local wizard, is treated as self. Every other motor
                // follows its input and gets the player-two binding.
                bool isSelf = motor == self;
                // The controlled wizard owns the only real controller; every
                // other seat in this scene mirrors it.
                motor.input.primary = isSelf ? null : self.input;
                motor.input.binding = isSelf ? InputBinding.PlayerOne : InputBinding.PlayerTwo;
                motor.input.mirrorsPrimaryPause = true;
                motor.input.trialChamber = world.Trials;
                // On a guest every motor is a network replica, including its own wizard; only the
                // host simulates motors authoritatively.
                motor.NetworkReplica = !IsHost;
                // Camera and audio listener are enabled on the local wizard alone, so one view
                // renders and one listener hears.
                motor.view.GetComponent<Camera>().enabled = isSelf;
                motor.view.enabled = isSelf;
                var listener = motor.view.GetComponent<AudioListener>();
                if (listener != null) listener.enabled = isSelf;
            }
            // The local view is given an AudioListener if it has none, so the scene always has one
            // active listener.
            if (self.view.GetComponent<AudioListener>() == null)
                self.view.gameObject.AddComponent<AudioListener>();
            self.view.GetComponent<Camera>().rect = new Rect(0f, 0f, 1f, 1f);
            self.view.groundIndicators = world.Indicators;
            // Every seat other than the local one is parked at its trial park spot until the match
            // places it.
            for (int i = 0; i < world.Seats; i++)
                if (i != world.LocalSeat)
                    world.Wizards[i].Park(world.Trials.ParkSpot(i));
            // If the local wizard was parked, it is unparked at its position minus ParkOffset.
            if (self.Parked)
                self.Unpark(self.transform.position - WizardMotor.ParkOffset);
            if (Hangout)
            {
                self.Unpark(HangoutSpot(world.LocalSeat));
                self.Face(self.transform.position + Vector3.back);
            }
            // Outside a Hangout the view faces 0 for team 0 and 180 for the other team. A Hangout
            // always faces 180.
            self.view.Face(Hangout ? 180 : LocalTeam == 0 ? 0 : 180);
            // An online host owns the shared ball; the guest's copy is a
            // kinematic replica driven by the host's feed.
            world.Ember.NetworkReplica = !IsHost;
            if (!IsHost)
            {
                // The guest's ember body stops simulating and colliding and has no interpolation,
                // so only the host's feed moves it.
                world.Ember.Body.isKinematic = true;
                world.Ember.Body.detectCollisions = false;
                world.Ember.Body.interpolation = RigidbodyInterpolation.None;
            }
            world.Menu?.AfterLocalSeatBinding();
        }

        void ReceiveReady(ulong sender, FastBufferReader reader)
        {
            // SeatOf returns a negative index for a sender that holds no seat, and such a message
            // is ignored.
            int index = SeatOf(sender);
            if (!IsHost || index < 0 || !worldReady) return;
            Seat seat = seats[index];
            try
            {
                reader.ReadValueSafe(out NetworkReady ready);
                string name = ready.playerName.ToString();
                string account = ready.playFabId.ToString();
                // A version mismatch or an invalid name or account id throws into the catch, which
                // handles it as an incompatible client.
                if (ready.version != NetworkProtocol.Version
                    || !PlayerIdentity.Valid(name) || !NetworkProtocol.ValidPlayFabId(account))
                    throw new ArgumentException();
                // The account is refused if rotation forbids it or, in a match room, if it is not
                // on the roster or is already held by another seat. Only that client is
                // disconnected; the room stays open.
                if (!RotationAllowsAccount(account, index) || (MatchRoom && (matchRoster == null
                    || !matchRoster.ContainsKey(account) || Array.Exists(seats,
                        other => other != seat && other.account == account))))
                {
                    manager.DisconnectClient(sender, "This match is not yours to join.");
                    SeatLeft(index, "Invalid invitation");
                    return;
                }
                seat.name = name;
                seat.account = account;
            }
            catch (Exception)
            {
                // Outside a team room the host leaves the room itself. In a team room only the
                // offending client is dropped and its seat freed.
                if (!TeamRoom)
                {
                    Leave("This match is not for this game version.");
                    return;
                }
                // The disconnect is guarded because the client may already be gone. The failure is
                // only logged, and the seat is freed either way.
                try { manager.DisconnectClient(sender, "This match is not for this game version."); }
                catch (Exception e) { Debug.LogWarning("Incompatible invite was already closed: " + e.GetType().Name); }
                SeatLeft(index, "Incompatible invite");
                return;
            }
            // Ready is set only after validation succeeds. The messages that follow bring the new
            // seat up to date and announce it to the others.
            seat.ready = true;
            if (index == LegacyGuestSeat) guestReadyAt = Time.unscaledTime;
            SendMatchLook(seat.client);
            SendRosterTo(seat.client);
            BroadcastSeat(index);
            ShareLooks(index);
            BroadcastWatchInfo();
            if (PartyRoom) this.Send(MsgPartyInfo, seat.client, PartyInfo, NetworkDelivery.ReliableSequenced);
            Debug.Log($"Player {index} ready - {ReadyCount}/{SeatCount}");
            if (index == LegacyGuestSeat) Debug.Log("The second wizard is onboarding - both must finish before kickoff");
            if (Quick)
            {
                matchFoundAt = Time.unscaledTime;
                // If every seat is now ready, the quick start is due at once. Otherwise -1 keeps
                // the timer in Update from firing.
                quickStartAt = Teams.Full(ReadyMask, SeatCount) ? matchFoundAt : -1f;
            }
            if (MatchRoom) MatchSeatReady();
            // Someone joining a Hangout that is already playing is brought straight into it.
            if (Hangout && Phase == RoomPhase.Playing)
                JoinHangout(index);
        }

        // == Starting the match =================================================

        /// Begins the shared match for every ready seat; unready seats are
        /// closed first.
        public void StartMatch()
        {
            // Without a required account, nothing starts; the menu is asked to request one.
            if (GameMenu.AccountRequired)
            {
                World?.Menu?.RequireAccount();
                return;
            }
            // A match room also needs every seat ready. Elsewhere CanStartMatch alone decides, and
            // unready seats are closed below.
            if (!CanStartMatch || MatchRoom && !Teams.Full(ReadyMask, SeatCount)) return;
            if (PartyRoom)
            {
                PartyService.Instance?.PartyMatchStarting();
                PreparePartyStart();
            }
            else for (int t = 0; t < 2; t++) teamHadPlayers[t] = true;
            foreach (int i in RemoteSeats())
            {
                Seat seat = seats[i];
                // A connected but unready seat is disconnected, reset, and rebroadcast as empty,
                // so it is not left half joined.
                if (seat.Connected && !seat.ready)
                {
                    try { manager.DisconnectClient(seat.client, "Your match has already begun."); }
                    catch (Exception e) { Debug.LogWarning("Closing the unready seat failed: " + e.GetType().Name); }
                    seat.Reset();
                    BroadcastSeat(i);
                }
            }
            foreach (int i in RemoteSeats())
                if (seats[i].ready)
                {
                    seats[i].onField = true;
                    // Ready seats go on field and are moved to their park spot, but only when the
                    // world has that many seats.
                    if (World != null && World.Seats > i) World.Wizards[i].Unpark(World.Trials.ParkSpot(i));
                }
            foreach (ulong client in SeatClients())
                this.Send(MsgStart, client, new NetworkMatchStart
                {
                    version = NetworkProtocol.Version, epoch = matchEpoch + 1u
                }, NetworkDelivery.ReliableSequenced);
            SendStartToWatchers();
            EnterMatch();
        }

        void ReceiveStart(ulong sender, FastBufferReader reader)
        {
            // During a post-match lobby a start is honoured only once this guest and the whole
            // lobby are ready.
            if (IsHost || sender != NetworkManager.ServerClientId || !worldReady
                || (PostMatchActive && (!postLocalReady || !PostLobby.AllReady))) return;
            try
            {
                reader.ReadValueSafe(out NetworkMatchStart request);
                // AcceptMatchStart decides whether this start applies. A read failure or a
                // rejection leaves the current state untouched.
                if (!AcceptMatchStart(request)) return;
            }
            catch (Exception) { return; }
            // Any running simulation is stopped and destroyed first, because EnterMatch adds a
            // fresh NetworkSimulation component.
            if (simulation != null) { simulation.Stop(); Destroy(simulation); simulation = null; }
            EnterMatch();
        }

        /// The field goes live on this machine: reset the per-seat input
        /// buffers, begin kickoff preparation, and start the shared simulation.
        void EnterMatch()
        {
            if (GameMenu.AccountRequired) { Leave(""); return; }
            ResetPostLobby();
            World?.Trials.RefreshHoops();
            // A party duel whose field differs from the room's field switches to Colosseum and
            // rebinds the seats before play.
            if (PartyRoom && !Hangout && World != null && World.Trials.Duel
                && World.Trials.Field != Field)
            {
                World.Trials.Choose(NetworkProtocol.Colosseum, false);
                WireSeats(World);
            }
            Phase = RoomPhase.Playing;
            acceptingChallenge = null;
            // Only a non-casual match is ranked. The watcher scores nothing.
            if (!Casual && !IsWatcher)
            {
                // Only the host starts the ranked online match. Host and guest both begin the
                // match experience.
                if (IsHost) World.Trials.StartOnlineMatch();
                World.GetComponent<MatchExperience>()?.Begin();
            }
            nextSend = Time.unscaledTime;
            snapshotReceivedAt = Time.unscaledTime;
            // Each remote seat's queue, sequence counters, jitter-buffer flag, timeout flag, and
            // bot counters are cleared. Its input clock restarts, so the 300 ms silence rule
            // counts from kickoff.
            foreach (int i in RemoteSeats()) { Seat seat = seats[i]; seat.inputReceivedAt = Time.unscaledTime; seat.commands.Clear(); seat.lastQueued = seat.lastInput = 0; seat.bufferStarted = seat.timedOut = false; seat.botOutgoing = default; }
            outgoing = default;
            lastSnapshot = 0u;
            ResetSnapshotParts();
            // The epoch is raised here on every machine. Host and guests both arrive at the value
            // carried in the start message.
            matchEpoch++;
            ResetVictoryWindow();
            BeginKickoffPreparation();
            if (!Casual && !IsWatcher) CapturePostLobbyRoster();
            // A Hangout keeps the menu open.
            if (!Hangout && (!IsWatcher || World.Menu.Page == MenuPage.Room))
                World.Menu.Close();
            Time.timeScale = 1f;
            // The simulation is created last, after the epoch, buffers, and time scale are set, so
            // its first tick sees the new match.
            simulation = World.gameObject.AddComponent<NetworkSimulation>();
            simulation.Initialize(this, IsWatcher);
            Debug.Log("Match started - " + (IsHost ? "host" : IsWatcher ? "watcher" : "guest"));
        }

        // == Live session: local input out, last remote input in ========

        void Update()
        {
            // Any recovery or startup-privacy tick that reports it handled this frame skips the
            // rest of Update.
            if (TickRelayStartupPrivacy() || TickConnectionRecovery(Time.unscaledTime)
                || TickPlayingRecovery(Time.unscaledTime)) return;
            using (var audit = PerformanceAudit.Measure(PerformanceMetric.Network))
            {
            BackgroundPace.Keep(Active && !disposing);
            TickVictoryDepartures();
            TickImportedVictory();
            TickKickoffPreparation();
            TickPostLobby();
            TickPacketDiagnostics();
            TickConnectionQuality();
            TickPartyPreset();
            if (afterHangout != null && Phase == RoomPhase.Idle && !disposing)
            {
                // Wait for a mounted local wizard, and yield to a
                // player-opened room instead of replacing it.
                var holder = FindFirstObjectByType<Courtyard>();
                if (holder != null && holder.Menu != null
                    && holder.Wizard != null && !holder.Menu.HasSession && !GameMenu.ConfigurationLoading)
                {
                    // The callback is cleared before it runs, so it fires at most once even if it
                    // schedules another.
                    var then = afterHangout; afterHangout = null; HoldHangout = false; then(holder);
                }
            }
            if (resumeQuickSearch && Phase == RoomPhase.Idle && !disposing)
            {
                var host = FindFirstObjectByType<Courtyard>();
                if (host != null && host.Menu != null && host.Wizard != null)
                {
                    // The saved accepted state is read before both flags are cleared, then passed
                    // on to the resumed search.
                    bool accepted = resumeQuickWait;
                    resumeQuickSearch = resumeQuickWait = false;
                    FindMatch(host, quickSeats, accepted);
                }
            }
            if (!Active || disposing) return;
            if (GameMenu.AccountRequired)
            {
                Leave("");
                return;
            }
            WatchLocalLook();
            TickListing();
            if (MatchRoom) TickMatchRoom();
            TickRotationRoom();
            // The quick-start timer fires once: quickStartAt is set back to -1 before StartMatch
            // runs.
            if (Quick && IsHost && Phase == RoomPhase.Waiting
                && QuickReadyToStart && quickStartAt > 0f && Time.unscaledTime >= quickStartAt)
            {
                quickStartAt = -1f;
                StartMatch();
            }
            // A lone quick-match host checks for an older room at random intervals of 4 to 7
            // seconds.
            if (Quick && IsHost && Phase == RoomPhase.Waiting && PlayerCount <= 1
                && Time.unscaledTime >= nextQuickCheck)
            {
                // Keep polling: another wizard may come into the region
                // after this quiet period ends - never give up on a match.
                nextQuickCheck = Time.unscaledTime + UnityEngine.Random.Range(4f, 7f);
                CheckForOlderRoom();
            }
            if (TickWaitingHostRecovery(Time.unscaledTime)) return;
            if (!Playing || !worldReady || World == null) return;
            if (IsHost)
            {
                // A seat whose input has been silent for 300 ms gets neutral
                // input until its frames arrive again.
                foreach (int i in RemoteSeats())
                {
                    Seat inactive = seats[i];
                    // Bots, off-field and disconnected seats, seats heard from within 300 ms, and
                    // seats already timed out are skipped. Neutral input is therefore fed once per
                    // silence.
                    if (!inactive.Connected || !inactive.onField || inactive.bot
                        || Time.unscaledTime - inactive.inputReceivedAt <= 0.300f
                        || inactive.timedOut) continue;
                    inactive.remoteInput.move = inactive.remoteInput.steer
                        = inactive.remoteInput.flight = Vector2.zero;
                    inactive.remoteInput.roll = inactive.remoteInput.pull
                        = inactive.remoteInput.stop = 0f;
                    // Neutral input zeroes every axis and holds only TackleSuppressed, so a silent
                    // seat neither moves nor tackles.
                    inactive.remoteInput.buttons = NetworkButtons.TackleSuppressed;
                    if (World.Seats > i) World.Wizards[i].input.FeedNetwork(
                        inactive.remoteInput, false, false, false);
                    inactive.timedOut = true;
                }
            }
            if (IsWatcher) return;
            if (IsHost) PollBotPresses();
            var input = World.LocalInput;
            // Presses are counted as running totals in outgoing. CaptureTick copies those totals
            // into each frame, so a later frame still reflects a press whose own frame was lost.
            if (input.ConsumeJump()) outgoing.jumps++;
            if (input.ShovePressed) outgoing.shoves++;
            if (input.ConsumeDoublePull()) outgoing.draws++;
            // Recall presses are counted only when the trials currently allow recall.
            if (input.RecallPressed && World.Trials.RecallAllowed) outgoing.recalls++;
            // These three use the input's own press-sequence numbers instead of local counters.
            outgoing.brakes = input.LocalBrakePressSequence;
            outgoing.dashes = input.LocalDashPressSequence;
            outgoing.strikes = input.LocalStrikePressSequence;
            }
        }

        public void RequestPracticeRecall()
        {
            // A recall request counts only in free play outside the arena; otherwise it is
            // ignored.
            if (World != null && World.Trials.FreePlay && !World.Trials.Arena) outgoing.recalls++;
        }

        /// <summary>
        /// Spectator energy is shown only in a private party room, one that is neither a match room
        /// nor a quick match.
        /// </summary>
        internal static bool PrivateSpectatorEnergy(bool partyRoom, bool matchRoom, bool quick) => partyRoom && !matchRoom && !quick;
        public bool SpectatorEnergyVisible => PrivateSpectatorEnergy(PartyRoom, MatchRoom, Quick);

        /// A viewer of -1 is a watcher, who sees energy only when spectator
        /// energy is shown; a seated viewer sees its own team's energy.
        internal static bool CanSeeEnergy(int viewer, int target, bool spectatorEnergy = false)
            => viewer == -1
                ? spectatorEnergy
                : viewer >= 0 && (spectatorEnergy || Teams.SameTeam(viewer, target));

        public static NetworkWorldState EnergyFor(NetworkWorldState state, int seat,
            bool personalCommons = false, bool spectatorEnergy = false)
        {
            // An energy of -1 marks a value the viewer may not see. In a personal Commons only the
            // owning seat sees its own energy; elsewhere CanSeeEnergy decides.
            if (personalCommons ? seat != 0 : !CanSeeEnergy(seat, 0, spectatorEnergy))
                state.host.energy = -1f;
            if (personalCommons ? seat != 1 : !CanSeeEnergy(seat, 1, spectatorEnergy))
                state.guest.energy = -1f;
            return state;
        }

        public static NetworkWorldStateExtra EnergyFor(NetworkWorldStateExtra extra, int seat,
            bool personalCommons = false, bool spectatorEnergy = false)
        {
            // Each extra block carries one pair of seats. For example, pair 1 covers seats 2 and
            // 3, and pair 2 covers seats 4 and 5.
            int first = 2 * extra.pair;
            int second = first + 1;
            if (personalCommons ? seat != first : !CanSeeEnergy(seat, first, spectatorEnergy))
                extra.third.energy = -1f;
            if (personalCommons ? seat != second : !CanSeeEnergy(seat, second, spectatorEnergy))
                extra.fourth.energy = -1f;
            return extra;
        }

        /// The host sends each seated player its view of the world; a guest
        /// sends its last few input frames so a dropped packet costs nothing.
        void LateUpdate()
        {
            using (var audit = PerformanceAudit.Measure(PerformanceMetric.NetworkSend))
            {
                if (!Playing || !worldReady || World == null || manager == null || !manager.IsListening)
                    return;
                // The impairment flushes through the manager first, whenever one is set.
                impairment?.Flush(manager);
                if (!IsHost && simulation != null)
                    VisibleInputAgeForAudit = simulation.PredictedInputAge;
                // Watchers send nothing, and no one sends before nextSend.
                if (IsWatcher || Time.unscaledTime < nextSend) return;
                // Adding the interval keeps a steady cadence. If the clock is more than about
                // 0.044 s behind, the schedule restarts from now instead of sending a burst to
                // catch up.
                nextSend += SendInterval;
                if (Time.unscaledTime - nextSend > 0.044444446f)
                    nextSend = Time.unscaledTime + SendInterval;
                if (IsHost)
                {
                    NetworkWorldState state = Capture();
                    NetworkWorldStateExtra firstExtra = simulation != null ? simulation.LatestExtra(1) : default;
                    NetworkWorldStateExtra secondExtra = simulation != null ? simulation.LatestExtra(2) : default;
                    foreach (int i in RemoteSeats())
                    {
                        Seat seat = seats[i];
                        // Only connected, on-field human seats receive snapshots; bots get none.
                        if (!seat.Connected || !seat.onField || seat.bot) continue;
                        if (simulation != null)
                        {
                            // Each seat's snapshot is stamped with the sequence and send time of
                            // the last input applied for that seat, so the guest can measure its
                            // own round trip.
                            NetworkInputFrame applied = simulation.Applied(i);
                            state.acknowledgedInput = applied.sequence;
                            state.echoedSentAt = applied.sentAt;
                        }
                        this.Send(MsgState, seat.client,
                            EnergyFor(state, i, Hangout, SpectatorEnergyVisible), NetworkDelivery.UnreliableSequenced);
                        // The extra blocks for pairs 1 through ExtraPairs follow, each filtered
                        // for energy for the same seat.
                        for (int pair = 1; pair <= ExtraPairs; pair++)
                            this.Send(MsgStateExtra, seat.client,
                                EnergyFor(simulation != null ? simulation.LatestExtra(pair) : default,
                                    i, Hangout, SpectatorEnergyVisible),
                                NetworkDelivery.UnreliableSequenced);
                        SendCommons(seat.client, state.tick);
                        this.Send(MsgCourtCue, seat.client, CaptureCourtCue(state), NetworkDelivery.UnreliableSequenced);
                    }
                    // Watchers get one copy filtered as viewer -1, so energy shows only where
                    // spectator energy is visible. They receive the first two extra pairs only.
                    SendStateToWatchers(EnergyFor(state, -1, false, SpectatorEnergyVisible),
                        EnergyFor(firstExtra, -1, false, SpectatorEnergyVisible),
                        EnergyFor(secondExtra, -1, false, SpectatorEnergyVisible));
                    return;
                }
                if (simulation != null && simulation.LocalTick > 0u)
                {
                    uint tick = simulation.LocalTick;
                    // Up to eight recent frames go out, oldest first. For example, at tick 300
                    // this sends ticks 293 to 300, read from ring slots 37 to 44.
                    int count = (int)Math.Min(tick, 8u);
                    using (var writer = new FastBufferWriter(2048, Allocator.Temp))
                    {
                        writer.WriteValueSafe(count);
                        for (int back = count - 1; back >= 0; back--)
                        {
                            NetworkInputFrame frame = recentCommands[(int)((tick - (uint)back) % 256u)];
                            writer.WriteValueSafe(frame);
                        }
                        // The audit event records the newest tick and its send time.
                        PerformanceAudit.PacketEvent(InputAuditLabel, tick, recentCommands[(int)(tick % 256u)].sentAt, 0d);
                        SendGameplay(MsgInput, NetworkManager.ServerClientId, writer, NetworkDelivery.UnreliableSequenced);
                        SentInputs++;
                    }
                }
            }
        }

        public uint MatchEpoch => matchEpoch;

        /// A seat joining a match in progress receives the epoch the match
        /// started with.
        uint NextJoinEpoch => Phase == RoomPhase.Playing ? matchEpoch - 1u : matchEpoch;

        public NetworkInputFrame CaptureLocalTick(uint sequence)
            => CaptureTick(World.LocalInput, World.LocalWizard.view, outgoing, sequence);

        NetworkInputFrame CaptureTick(WizardInput input, OrbitCamera camera, NetworkInputFrame counters, uint sequence)
        {
            // Frame assembly starts from the press-counter frame, then overwrites sequence, epoch,
            // timing, axes, buttons, and view.
            NetworkInputFrame frame = counters;
            frame.sequence = sequence;
            frame.epoch = matchEpoch;
            frame.sentAt = Time.realtimeSinceStartupAsDouble;
            // Movement is passed through the camera's CaptureMovement before being stored in the
            // frame.
            frame.move = camera.CaptureMovement(input.LocalMove);
            frame.steer = input.EmberSteer;
            frame.flight = input.FlightStick;
            frame.roll = input.AirRoll;
            frame.pull = input.Pull;
            frame.stop = input.Push;
            // Held buttons are packed into one flag set, one bit per held state.
            frame.buttons = (input.JumpHeld ? NetworkButtons.Jump : 0)
                | (input.SprintHeld ? NetworkButtons.Sprint : 0)
                | (camera.EmberCam ? NetworkButtons.EmberCam : 0)
                | (input.TackleHeld ? NetworkButtons.Tackle : 0)
                | (input.TackleSuppressed ? NetworkButtons.TackleSuppressed : 0)
                | (input.GlideHeld ? NetworkButtons.Glide : 0)
                | (input.FreeAirRollHeld ? NetworkButtons.FreeAirRoll : 0);
            frame.view = camera.transform.rotation;
            frame.elevation = camera.CastingElevation;
            frame.yaw = camera.Yaw;
            // The aim ray comes from the exact centre of the local camera's viewport.
            Ray aim = camera.GetComponent<Camera>().ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            frame.aimOrigin = aim.origin;
            frame.aimDirection = aim.direction;
            return frame;
        }

        public void StoreLocalCommand(NetworkInputFrame frame)
        {
            // The ring holds 256 frames indexed by sequence, so sequence 300 lands in slot 44 and
            // overwrites sequence 44. LateUpdate reads the latest eight from it.
            recentCommands[(int)(frame.sequence % 256u)] = frame;
        }

        /// Replays a remote seat's queued input behind a short buffer. Until
        /// three frames have arrived, or while the queue is empty, the
        /// fallback is used; a seat silent for 300 ms gets neutral input.
        public NetworkInputFrame TakeRemoteTick(int seat, NetworkInputFrame fallback)
        {
            // The host seat, a negative seat, and seats at or beyond SeatCount have no queue; the
            // fallback is returned.
            if (seat < 0 || seat == HostSeat || seat >= SeatCount) return fallback;
            Seat remote = seats[seat];
            Queue<NetworkInputFrame> queue = remote.commands;
            if (!remote.bufferStarted)
            {
                // Replay waits until three frames are queued. Once started, it does not wait again
                // until EnterMatch clears the flag.
                if (queue.Count < 3) return fallback;
                remote.bufferStarted = true;
            }
            if (queue.Count == 0)
            {
                // An empty queue returns the fallback. After 300 ms without input the fallback is
                // neutralised the same way Update does for the host.
                if (Time.unscaledTime - remote.inputReceivedAt > 0.3f)
                {
                    fallback.move = fallback.steer = fallback.flight = Vector2.zero;
                    fallback.roll = fallback.pull = fallback.stop = 0f;
                    fallback.buttons = NetworkButtons.TackleSuppressed;
                }
                return fallback;
            }
            // With more than six frames queued, the oldest is dropped, so a backlog shrinks by two
            // per call. For example, a queue of 8 leaves 6.
            if (queue.Count > 6) queue.Dequeue();
            remote.remoteInput = queue.Dequeue();
            remote.lastInput = remote.remoteInput.sequence;
            return remote.remoteInput;
        }
    }
}
