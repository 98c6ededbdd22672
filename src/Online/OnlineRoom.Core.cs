using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Multiplayer;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// The room's core: the singleton, its state and fields, and the way into a room (host, join by
    /// code, quick match, direct address, watch). The other parts of this class hold the rest of the
    /// room's life; this one holds what they share.
    /// </summary>
    public sealed partial class OnlineRoom : MonoBehaviour
    {
        // == The singleton ==========================================================

        public static OnlineRoom Instance { get; private set; }
        /// <summary>This process is in (or entering) an online room.</summary>
        public static bool Active { get; private set; }
        /// <summary>The room's match is live on this machine.</summary>
        public static bool Playing { get; private set; }

        public static OnlineRoom Get() =>
            Instance != null ? Instance : new GameObject("Online Room").AddComponent<OnlineRoom>();

        /// <summary>How long kickoff waits for the opening goal-replay theatre before waiving it.</summary>
        public const float TheaterGrace = 12f;
        /// <summary>How long a match room may wait for its roster before it gives up.</summary>
        public const float MatchDeadlineSeconds = 90f;
        /// <summary>How long a silent peer is kept during play.</summary>
        public const float QuickRoomRetrySeconds = 10f;
        /// <summary>The mode ids a party's ranked and queued matches record.</summary>
        public const string RankedParty = "ranked-party";
        public const string QueueParty = "queue-party";
        /// <summary>The port of the direct (session-less) connection used by the two-process checks.</summary>
        public const ushort DirectPort = 7777;

        const float SendInterval = 1f / 45f;
        const float ProbeInterval = 1f;
        const float WaitingLogInterval = 5f;
        const int WatchListLimit = 100;
        const string InputAuditLabel = "input send";

        static string MsgConfig => caa.eei.aIm();
        static string MsgTuning => caa.eei.aIN();
        static string MsgState => caa.eei.aIp();
        static string MsgStateExtra => caa.eei.aIV();
        static string MsgInput => caa.eei.aIP();
        static string MsgCourtCue => caa.eei.aIM();
        static string MsgStart => NetworkProtocol.StartMessage;
        static string MsgParty => caa.eei.aIZ();
        static string MsgPartyInfo => caa.eei.aIZ();
        static string MsgActivity => caa.eei.aiA();
        static string MsgAssign => caa.eei.aIY();
        static string MsgTeamRequest => caa.eei.aIy();

        // == State ==================================================================

        RoomPhase phase;
        public RoomPhase Phase
        {
            get => phase;
            private set { phase = value; Playing = Active && value == RoomPhase.Playing; }
        }
        public bool IsHost { get; private set; }
        public string Code { get; private set; } = "";
        public string Error { get; set; } = "";
        public bool Quick { get; private set; }
        public bool Searching { get; private set; }
        /// <summary>The host pushed live tuning during this room: the match is not a ranked one.</summary>
        public bool Tuned { get; private set; }

        public bool WaitingForQuickMatch => Quick && (Searching || Phase == RoomPhase.Connecting
            || Phase == RoomPhase.Waiting && !QuickReadyToStart);
        public float QuickWaitSeconds => quickSearchStartedAt < 0d ? 0f
            : (float)(Time.realtimeSinceStartupAsDouble - quickSearchStartedAt);
        public int MatchFoundCountdown => quickStartAt > 0f ? Mathf.Max(0, Mathf.CeilToInt(quickStartAt - Time.unscaledTime)) : 0;
        bool QuickReadyToStart => Quick && Phase == RoomPhase.Waiting && Teams.Full(ReadyMask, SeatCount);
        string ActiveQuickTag => Spectating.QuickTagFor(quickSeats);
        string SuppressedQuickRoom { get; set; }
        string LocalAccount { get; set; } = "";

        public string[] RemoteMatchLook { get; private set; } = Array.Empty<string>();
        public WizardSkin RemoteMatchSkin { get; private set; } = WizardSkin.Default;
        public string RemoteMatchCast { get; private set; }
        public ControlScheme PartyMovement => Config != null ? Config.scheme : GameSession.SessionScheme ?? Ruleset.Selected;
        /// <summary>The remote human seats on the field, as a mask (the goal replay waits for them).</summary>
        public int GoalReplayRemoteSeats => HumanFieldMask & ~Teams.Bit(LocalSeat);

        public string ParticipantAccount(int seat)
        {
            if (seat == LocalSeat) return PlayFabAccount.Instance.PlayerId;
            if (IsHost) return seat >= 0 && seat < SeatCount && !seats[seat].bot ? seats[seat].account : null;
            return seat == HostSeat ? hostAccount : null;
        }

        public MatchLook ParticipantLook(int seat)
        {
            if (seat == LocalSeat) return PublicLook.Local();
            return seat >= 0 && seat < seatLooks.Length ? seatLooks[seat] : null;
        }

        // == Fields =================================================================

        NetworkManager manager;
        UnityTransport transport;
        ISession session;
        int generation;
        static int sessionSerial;
        /// <summary>The Relay-only handler of the current session (the network checks read it by name).</summary>
        RelayOnlyNetworkHandler relay;
        RelaySessionNetwork relayNetwork;
        RelaySessionNetwork.Settings settings;
        NetworkSimulation simulation;
        NetworkImpairment impairment;
        CancellationTokenSource serviceConnection;
        CancellationTokenSource importedLifetime;
        Action<SessionError> relayStartFailure;
        Action<NetworkState> relayStateChange;
        PartyCommonsAdmission admission;

        int pingMilliseconds; NetworkMatchConfig config; uint sentInputs, receivedSnapshots; bool directConnection, privacyRejected, relayStartupFailed; int privacyRejectionCount; Courtyard world;
        double snapshotGapForAudit, inputGapForAudit, hostResidenceForAudit, visibleInputAgeForAudit; float movedAt; double victoryStateSentAt; int[] victoryStateEmotes; double[] victoryStateCueStarts; double victoryWindowReceivedAt; bool victoryWindowRetained;
        int victoryCuesReceived, victoryFutureCuesReceived; bool isWatcher; long watcherBytesSent; int watcherSnapshotsSent, ignoredWatcherMessages; bool returnToWatchList; int watchLeaver;
        readonly List<WatchListing> watchList = new List<WatchListing>();
        bool watchListLoading; string watchListError = ""; float watchListUpdatedAt = -1f; bool watchListLimited;

        VictorySpotlight.Window? victoryWindow;
        uint matchEpoch, lastSnapshot, probeSequence, probeEpoch;
        NetworkInputFrame outgoing;
        NetworkWorldState halfState;
        NetworkWorldStateExtra halfExtra, halfExtra2;
        NetworkAdditionalSeats halfAdditional;
        PostMatchLobby postLobby;
        PartyPreset preset;
        Dictionary<string, int> matchRoster;
        Action<Courtyard> afterHangout;
        IShopInventory lookInventory;
        Courtyard publishedLookWorld;
        NetworkManager publishedLookManager;
        ImportedRoster importedRoster;
        byte savedCommonsRules;
        string previousPhysics;
        ControlScheme previousScheme;
        Vector3 previousStats;
        bool previousPreview, previousBackground;

        bool disposing, quitting, worldReady, gotConfig, kickoffPreparing, firstGoPending, partyRequested,
            resumeQuickSearch, resumeQuickWait, rotationPending, leavingBehind, publishingListing,
            checkingOlderRoom, postLocalReady, guestReadyFlag, guestPrivacyKnown, haveHalfState,
            haveHalfExtra, haveHalfExtra2, relayNetworkHadStarted, knownPreset, watchingSkin;
        int localSeat, hostSeat, partyBots, knownSeatMask, knownReadyMask, knownBotMask, additionalMask,
            victoryDepartures, victoryDepartureLooks, importedGeneration, importedAccountRevision,
            watchListGeneration, watcherSnapshotCounter, roomField, roomHoops;
        float snapshotReceivedAt, nextSend, connectionStartedAt, matchOpenedAt, guestReadyAt, nextListingAt,
            listingRefreshAt, nextQuickCheck, nextWatchListAttempt, qualitySentAt, probeAt, probeCleanupAt,
            postRequestAt, relayNetworkWaitBegan;
        double auditInputAt, auditLastInputAt, auditLastSnapshotAt;
        string startupFailure, acceptingChallenge, acceptingName, quickJoinId, watchSessionId, roomPassword,
            roomRelayRegion, publishedTag, publishedKey, publishedLocalLook, remoteLookJson;
        string listingType = Spectating.LiveTag;

        // == Ways into a room =======================================================

        /// <summary>A new operation: whatever an older one still awaits is stale when it returns.</summary>
        int Touch() => ++generation;

        void CreateAndConnectManager()
        {
            if (manager == null) PrepareManager();
            settings = new RelaySessionNetwork.Settings { Manager = manager, Transport = transport, Region = roomRelayRegion };
        }

        /// <summary>
        /// Opens (host) or joins a room: through a Relay session, or straight to an address when one
        /// is given (the session-less loopback path of the two-process checks).
        /// </summary>
        async Task BeginRequested(Courtyard world, bool host, bool purist, string code, string directAddress,
            int activity, int seats, PartyCommonsAdmission admission, bool matchRoom, Dictionary<string, int> roster)
        {
            if (world == null || disposing || Phase != RoomPhase.Idle) return;
            int operation = Touch();
            TakeRotationRequest();
            World = world;
            Error = "";
            this.admission = admission;
            MatchRoom = matchRoom;
            matchRoster = roster;
            IsHost = host;
            DirectConnection = !string.IsNullOrEmpty(directAddress);
            PrivacyRejected = RelayStartupFailed = false;
            startupFailure = null;
            attemptedRoomCode = code ?? "";
            Code = "";
            Tuned = false;
            Config = null;
            gotConfig = worldReady = false;
            quickSeats = seats;
            roomField = (int)GameSession.SessionField;
            localPlayerName = PlayerIdentity.Current ?? "";
            if (host)
                Config = new NetworkMatchConfig
                {
                    activity = activity, seats = seats, seat = 0, hostSeat = 0, party = partyRequested,
                    field = roomField, hoops = roomHoops, timeOfDay = roomTimeOfDay, purist = purist,
                    hostName = localPlayerName, hostPlayFabId = PlayFabAccount.Instance.PlayerId ?? ""
                };
            Active = true;
            Phase = RoomPhase.Connecting;
            connectionStartedAt = matchOpenedAt = Time.unscaledTime;
            RememberLocalSession(world);
            world.Menu?.ShowRoot(MenuPage.Room);
            try
            {
                CreateAndConnectManager();
                if (DirectConnection)
                {
                    transport.SetConnectionData(directAddress, DirectPort, host ? directAddress : null);
                    if (!(host ? manager.StartHost() : manager.StartClient()))
                        throw new InvalidOperationException(startupFailure ?? "The direct connection did not start.");
                    Debug.Log("[TorrinexNet] direct " + (host ? "host on " : "guest to ") + directAddress + ":" + DirectPort);
                }
                else
                {
                    serviceConnection?.Dispose();
                    serviceConnection = new CancellationTokenSource();
                    CancellationToken token = serviceConnection.Token;
                    await EnsureServicesSignedIn(token);
                    if (operation != generation) return;
                    relay = new RelayOnlyNetworkHandler(manager, () => RejectConnectionPrivacy(operation));
                    relayNetwork = RelaySessionNetwork.For(relay, settings);
                    ISession opened = await CreateSession(relay, host, code, AccountValue(), () => operation == generation, token);
                    if (operation != generation) { _ = DisposeLateSession(Task.FromResult(opened)); return; }
                    AttachSession(opened);
                }
            }
            catch (Exception error)
            {
                if (operation != generation || disposing || quitting) return;
                if (HandleRelayStartupException(error, operation)) return;
                Debug.LogWarning("[TorrinexNet] room start failed: " + error.GetType().Name + ": " + error.Message);
                await Leave(startupFailure ?? (host ? "Could not open the room." : error is SessionException
                    ? "That room is no longer available." : "Join failed."));
                return;
            }
            if (operation != generation) return;
            LocalAccount = AccountValue();
            if (!host)
            {
                // The guest waits in Connecting for the host's configuration (ReceiveConfig).
                Debug.Log("[TorrinexNet] joining " + (DirectConnection ? directAddress : Code));
                return;
            }
            SetSeat(HostSeat, PlayFabAccount.Instance.PlayerId);
            this.seats[HostSeat].ready = true;
            Phase = RoomPhase.Waiting;
            GameSession.Launch(world, activity, Ruleset.SchemeOf(world.tuning), SecondPlayerMode.Remote);
        }

        void AttachSession(ISession opened)
        {
            session = opened;
            Code = opened.Code ?? "";
            roomSessionId = opened.Id ?? "";
            roomJoinCode = Code;
            relayStartFailure = ServiceNetworkStartFailed;
            relayStateChange = ServiceNetworkStateChanged;
            opened.Deleted += SessionEnded;
            opened.RemovedFromSession += SessionEnded;
            opened.SessionHostChanged += HostChanged;
            if (opened.Network != null)
            {
                opened.Network.StartFailed += relayStartFailure;
                opened.Network.StateChanged += relayStateChange;
            }
        }

        /// <summary>What leaving the room restores: the local physics, scheme, practice stats and pacing.</summary>
        void RememberLocalSession(Courtyard world)
        {
            previousPhysics = world.Physics.Export();
            previousScheme = GameSession.SessionScheme ?? Ruleset.Selected;
            previousPreview = world.Progress.PreviewStats;
            previousStats = new Vector3(world.tuning.concentration, world.tuning.airtimeMastery, world.tuning.fireResistance);
            previousBackground = Application.runInBackground;
            Application.runInBackground = true;
        }

        /// <summary>The guest has the host's configuration: rebuild the world as a remote seat.</summary>
        void LaunchGuest(ControlScheme scheme)
        {
            Phase = RoomPhase.Waiting;
            GameSession.SessionPlayers = SecondPlayerMode.Remote;
            _ = RelaunchRemote(scheme);
        }

        /// <summary>The menu built the relaunched world.</summary>
        public void WorldLoaded(Courtyard world) => WhenWorldReady(world);

        Task JoinRoom(Courtyard world, string code, PartyCommonsAdmission admission)
        {
            if (MatchmakingBlocksRoomChange(world)) return Task.CompletedTask;
            if (LeaveHangoutThen(next => JoinRoom(next, code, admission))) return Task.CompletedTask;
            if (Phase != RoomPhase.Idle || world == null || string.IsNullOrWhiteSpace(code)) return Task.CompletedTask;
            Quick = false;
            IsWatcher = false;
            partyRequested = admission != null;
            roomAllowsWatchers = MatchPrivacy.AllowWatchers;
            return BeginRequested(world, false, world.tuning.purist, code.Trim().ToUpperInvariant(), null, NetworkProtocol.Colosseum, 2,
                admission, false, null);
        }

        public void FindMatch(Courtyard world, int seats, bool preserveWait = false) => FindQuickMatch(world, seats, preserveWait);

        /// <summary>Ranked from a party: step out of the party's room and search alone.</summary>
        public void FindSoloMatchFromParty(Courtyard world)
        {
            PartyService.Instance?.StepAwayFromPartyRoom();
            FindMatch(world, 2);
        }

        public void Create(Courtyard world, bool purist, int activity, bool? allowWatchers = null, int seats = 2) =>
            HostRoom(world, purist, activity, seats, allowWatchers);

        /// <summary>The session-less room of the two-process checks: <paramref name="solo"/> opens a party
        /// room (the team checks), <paramref name="seconds"/> is the activity (24 free play, 30 duel).</summary>
        public Task StartDirect(Courtyard world, bool host, string address, bool? allowWatchers, int seats,
            bool solo, int seconds) =>
            StartRoom(solo, allowWatchers, world, host, address, seconds, seats);

        public Task StartDirectWatch(Courtyard world, string address) => StartWatching(world, address);

        public void AcceptChallenge(Courtyard world, string sessionId, string challenger) =>
            JoinViaInvite(world, sessionId, challenger);

        public void RefreshWatchList() => RefreshWatchListAsync();

        public void WatchChosen(WatchListing listing) =>
            Watch(World != null ? World : FindFirstObjectByType<Courtyard>(), listing);

        void RequestWatch(Courtyard world, WatchListing listing, string code) => RequestWatchRoom(world, listing, code);

        /// <summary>The confirmed watch of a party leader who is searching: the choice holds only for the
        /// party, account and operation it was made under.</summary>
        async void RequestWatchRoom(Courtyard world, WatchListing listing, string code, bool confirmed,
            string lobby, SessionJoinAccount account, int operation)
        {
            var party = PartyService.Instance;
            if (!confirmed || operation != generation || party?.LobbyId != lobby
                || !account.Matches(PlayFabAccount.Instance.Context, PlayFabAccount.Instance.PlayerId, PlayFabAccount.Instance.SignedIn)) return;
            if (party != null && party.Searching) party.CancelMatchmaking();
            if (LeaveHangoutThen(next => RequestWatchRoom(next, listing, code, true, lobby, account, generation), true))
                return;
            await Watch(world, listing?.id, code, null);
        }

        Task GoToMenu(string error) => Disconnect(error);

        /// <summary>A rejected start leaves nothing behind: no manager, no session, the online page.</summary>
        void ReturnToTitle()
        {
            Active = false;
            Phase = RoomPhase.Idle;
            if (manager != null) Destroy(manager.gameObject);
            manager = null;
            transport = null;
            relayNetwork = null;
            relay = null;
            if (session != null) { var leaving = session; session = null; _ = DisposeLateSession(Task.FromResult(leaving)); }
            ResetSeats();
            worldReady = gotConfig = false;
            Application.runInBackground = previousBackground;
            World?.Menu?.ShowRoot(MenuPage.Online);
        }

        static Task DisposeLateSession(Task<ISession> pending) => DisposeWhenCreated(pending);

        async Task LeaveSessionSafely()
        {
            if (session == null) return;
            ISession leaving = session;
            session = null;
            try { await Task.WhenAny(DisposeSession(leaving), Task.Delay(4000)); }
            catch (Exception e) { Debug.LogWarning("[Multiplayer] Session leave failed: " + e.GetType().Name); }
        }

        static Task ReleaseLeftoverSessionsIfCurrent(Func<bool> current, CancellationToken cancellation) =>
            DisposeMultiplayerSessions(cancellation, current);

        void CheckForOlderRoom() => CheckOlderQuickRoom();

        void AvoidQuickRoom(string id) => SuppressedQuickRoom = id;

        static bool CompatibleVisibleRoom(ISession value) =>
            value != null && value.Type != null && value.Type.StartsWith(NetworkProtocol.SessionType, StringComparison.Ordinal);

        static string AccountValue() => PlayFabAccount.Instance.PlayerId ?? "";

        static Dictionary<string, PlayerProperty> AccountProperties() => new Dictionary<string, PlayerProperty>
        {
            [NetworkProtocol.PlayerAccountProperty] = new PlayerProperty(AccountValue(), VisibilityPropertyOptions.Member)
        };

        void SetSeat(int seat, string account)
        {
            if (seat < 0 || seat >= seats.Length) return;
            seats[seat].account = account ?? "";
            if (seat == HostSeat) seats[seat].name = localPlayerName;
        }

        /// <summary>The open seats a party's bots take (none while bots are off).</summary>
        IEnumerable<int> BotSeats()
        {
            if (partyBots <= 0) yield break;
            foreach (int seat in RemoteSeats())
                if (seat < partyTeamSize * 2 && !seats[seat].Connected && !seats[seat].bot) yield return seat;
        }

        void AddBots(IEnumerable<int> open, bool broadcast)
        {
            foreach (int seat in new List<int>(open))
            {
                AttachBot(seat);
                if (broadcast) BroadcastSeat(seat);
            }
        }

        bool LocalSeatOpen() => JoinSeat() >= 0;

        void PublishLobby() =>
            relayNetwork?.Publish(NetworkProtocol.StateProperty, Phase == RoomPhase.Playing ? "playing" : NetworkProtocol.LobbyState);

        void RefreshHandle()
        {
            if (session == null) return;
            Code = session.Code ?? Code;
            roomSessionId = session.Id ?? roomSessionId;
        }

        void SyncLooseBallCage()
        {
            World?.ConfigureCommonsEmbers(Hangout && PartyRoom);
            World?.Menu?.ShowRoot(MenuPage.Room);
        }

        void SyncLoosePresentation() => World?.Menu?.ShowRoot(Hangout ? MenuPage.Landing : MenuPage.Room);

        // == Seats and looks ========================================================

        IEnumerable<ulong> SeatClients() => RemoteClients();

        ulong SeatClient(int seat) =>
            seat == HostSeat ? NetworkManager.ServerClientId
            : seat >= 0 && seat < seats.Length ? seats[seat].client : ulong.MaxValue;

        string LocalLookJson() => PublicLook.LocalJson();

        /// <summary>This seat's look: the host sends its own to one client; a guest (ulong.MaxValue)
        /// sends its own to the host, who shares it.</summary>
        void SendMatchLook(ulong client)
        {
            if (manager == null || !manager.IsListening || IsWatcher) return;
            string json = LocalLookJson();
            if (string.IsNullOrEmpty(json) || json.Length > 4000) return;
            ulong to = IsHost ? client : NetworkManager.ServerClientId;
            if (to == ulong.MaxValue) return;
            if (IsHost) seats[HostSeat].lookJson = json;
            using (var writer = new FastBufferWriter(8192, Allocator.Temp))
            {
                writer.WriteValueSafe(json, false);
                manager.CustomMessagingManager.SendNamedMessage(caa.eei.ahu(), to, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        Task ApplyLook(string json, WizardMotor motor, int seat, bool broadcast)
        {
            if (string.IsNullOrEmpty(json) || seat < 0 || seat >= seatLooks.Length) return Task.CompletedTask;
            return ApplyRemoteLook(seat, motor, json, broadcast);
        }

        /// <summary>Forgets a seat's look; a presentation still loading for it becomes stale.</summary>
        void ResetSeatLook(int seat)
        {
            if (seat < 0 || seat >= seatLooks.Length) return;
            seatLooks[seat] = null;
            castLookRevision[seat]++;
            castLookApplied[seat] = 0;
            if (seat < seats.Length) seats[seat].lookJson = null;
        }

        sealed partial class PeerLook
        {
            internal OnlineRoom room;
            internal int slot;
            internal WizardMotor remote;
            internal Courtyard lookWorld;
            internal int revision;
            internal string castId;
            internal Oddment[] prepared = Array.Empty<Oddment>();
            internal bool queued;
            internal Task presentation = Task.CompletedTask;

            /// <summary>Still the seat's newest look, in the same world.</summary>
            internal bool Current() =>
                room != null && remote != null && room.World == lookWorld && room.castLookRevision[slot] == revision;

            internal void Apply(Oddment[] ready)
            {
                if (!Current()) return;
                prepared = ready;
                if (queued) return;
                queued = true;
                presentation = Present();
            }

            internal void Failed(string id, Exception error) =>
                Debug.LogWarning("[OnlineRoom] seat " + slot + " look item " + id + " failed: " + error?.GetType().Name);
        }

        sealed class PendingInvite
        {
            internal OnlineRoom room;
            internal string sessionId, challenger;
            internal void Resume(Courtyard world) => room.JoinViaInvite(world, sessionId, challenger);
        }

        sealed class ImportedCueRequest
        {
            internal OnlineRoom room;
            internal ulong sender;
            internal int seat, operation, account, look, selection;
            internal VictorySpotlight.Window window;
            internal string match, owner;
            internal double Clock() => room.VictoryClock;
            internal bool StillValid() =>
                room.ImportedCurrent(operation, account, window, match, seat, owner, look)
                && room.importedSelection[seat] == selection;
        }

        bool ImportedRequestStillCurrent(CancellationToken cancel, int selection, CelebrationPermission request, int look,
            IShopInventory inventory, int operation, int account, int seat, VictorySpotlight.Window window) =>
            !cancel.IsCancellationRequested && importedSelection[seat] == selection
            && ImportedCurrent(operation, account, window, request.matchId, seat, request.owner, look)
            && CelebrationLibrary.FindPlayerClip(request.clipId, inventory) != null;

        /// <summary>The party's team search, started once the room was handed to the party's leader.</summary>
        async Task StartPartyMatchmaking(string account)
        {
            var party = PartyService.Instance;
            if (party == null || party.MatchmakingActive || PlayFabAccount.Instance.PlayerId != account) return;
            string failure = await party.FindTeamMatch(false, 1);
            if (!string.IsNullOrEmpty(failure)) World?.Menu?.PartyNote(failure, "Ask your party leader to start the search.");
        }

        // == Personal commons embers ================================================

        int CommonsPairs => (SeatCount + 1) / 2;

        void SendCommons(ulong client, uint tick)
        {
            if (World == null || !World.PersonalCommons || simulation == null) return;
            PersonalEmberBatch batch = simulation.LatestPersonal;
            for (int pair = 0; pair < CommonsPairs && pair < commonsParts.Length; pair++)
                Send(caa.eei.aht(), client, new NetworkCommonsPair
                {
                    version = NetworkProtocol.Version, epoch = matchEpoch, tick = tick, pair = pair,
                    first = batch.Get(2 * pair), second = batch.Get(2 * pair + 1)
                }, NetworkDelivery.UnreliableSequenced);
        }

        void ReceiveCommons(ulong sender, FastBufferReader reader)
        {
            if (IsHost || sender != NetworkManager.ServerClientId || !worldReady || Phase != RoomPhase.Playing) return;
            try
            {
                reader.ReadValueSafe(out NetworkCommonsPair part);
                if (part.version != NetworkProtocol.Version || part.epoch != matchEpoch
                    || part.pair < 0 || part.pair >= CommonsPairs || part.pair >= commonsParts.Length
                    || !NetworkProtocol.Finite(part.first.ember.position) || !NetworkProtocol.Finite(part.second.ember.position)) return;
                if (commonsParts[part.pair].version != 0 && !NetworkProtocol.Newer(part.tick, commonsParts[part.pair].tick)
                    && part.tick != commonsParts[part.pair].tick) return;
                commonsParts[part.pair] = part;
                TryDeliver();
            }
            catch (Exception e) { Debug.LogWarning("[OnlineRoom] malformed commons part ignored: " + e.GetType().Name); }
        }

        bool PersonalSnapshotComplete(uint tick)
        {
            if (World == null || !World.PersonalCommons) return true;
            for (int pair = 0; pair < CommonsPairs && pair < commonsParts.Length; pair++)
                if (commonsParts[pair].tick != tick || commonsParts[pair].epoch != matchEpoch) return false;
            return true;
        }

        PersonalEmberBatch ReceivedPersonalBatch()
        {
            var batch = default(PersonalEmberBatch);
            if (World == null || !World.PersonalCommons) return batch;
            for (int pair = 0; pair < CommonsPairs && pair < commonsParts.Length; pair++)
            {
                batch.Set(2 * pair, commonsParts[pair].first);
                if (2 * pair + 1 < 12) batch.Set(2 * pair + 1, commonsParts[pair].second);
            }
            return batch;
        }

        // == Court cues =============================================================

        NetworkCourtCue CaptureCourtCue(NetworkWorldState state) => new NetworkCourtCue
        {
            version = NetworkProtocol.Version, epoch = state.epoch, tick = state.tick,
            cueId = state.cueId, kickoffRemaining = state.kickoffRemaining
        };

        /// <summary>A court cue newer than the last snapshot's: the score and clock follow with the
        /// next snapshot, the announcement shows now.</summary>
        void ReceiveCourtCue(ulong sender, FastBufferReader reader)
        {
            if (IsHost || sender != NetworkManager.ServerClientId || !worldReady || Phase != RoomPhase.Playing || World == null) return;
            try
            {
                reader.ReadValueSafe(out NetworkCourtCue cue);
                if (cue.version != NetworkProtocol.Version || cue.epoch != matchEpoch
                    || !NetworkProtocol.Newer(cue.tick, lastSnapshot)) return;
                NetworkWorldState latest = simulation != null ? simulation.Latest : default;
                if (cue.cueId == latest.cueId) return;
                latest.cueId = cue.cueId;
                latest.kickoffRemaining = cue.kickoffRemaining;
                World.Trials.ApplyNetworkScore(latest);
            }
            catch (Exception e) { Debug.LogWarning("[OnlineRoom] malformed court cue ignored: " + e.GetType().Name); }
        }

        /// <summary>The host's room is gone from under its watchers: tell them the roster has ended.</summary>
        void NotifyRosterWatchers()
        {
            if (!IsHost || readyWatchers.Count == 0) return;
            SendStopToWatchers();
        }

        // == Match report, emotes, goal replays =====================================

        /// <summary>The host's match report, so every seat records the same match.</summary>
        public void SendMatchReport(MatchReport report)
        {
            if (!IsHost || report == null || manager == null || !manager.IsListening) return;
            string json = JsonUtility.ToJson(report);
            if (json.Length > 30000) return;
            using (var writer = new FastBufferWriter(json.Length * 2 + 64, Allocator.Temp))
            {
                writer.WriteValueSafe(json, false);
                foreach (ulong client in SeatClients())
                    manager.CustomMessagingManager.SendNamedMessage(caa.eei.ahv(), client, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        void ReceiveMatchReport(ulong sender, FastBufferReader reader)
        {
            if (IsHost || IsWatcher || sender != NetworkManager.ServerClientId || World == null || reader.Length > 64 * 1024) return;
            try
            {
                reader.ReadValueSafe(out string json, false);
                MatchReport report = JsonUtility.FromJson<MatchReport>(json);
                World.GetComponent<MatchExperience>()?.Receive(report);
            }
            catch (Exception e) { Debug.LogWarning("[OnlineRoom] malformed match report ignored: " + e.GetType().Name); }
        }

        /// <summary>A victory emote on the post-match stage, played by every seat's stage.</summary>
        public bool SendCollectorEmote(int emote)
        {
            if (emote < 0 || emote > 2 || manager == null || !manager.IsListening || IsWatcher
                || Time.unscaledTime - lastCollectorEmote < 0.5f) return false;
            lastCollectorEmote = Time.unscaledTime;
            using (var writer = new FastBufferWriter(16, Allocator.Temp))
            {
                writer.WriteValueSafe((byte)LocalSeat);
                writer.WriteValueSafe((byte)emote);
                if (IsHost)
                {
                    foreach (ulong client in SeatClients())
                        manager.CustomMessagingManager.SendNamedMessage(caa.eei.ahT(), client, writer, NetworkDelivery.ReliableSequenced);
                }
                else manager.CustomMessagingManager.SendNamedMessage(caa.eei.ahT(), NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            }
            return true;
        }

        public bool SendEmote(int emote)
        {
            if (!SendCollectorEmote(emote)) return false;
            FindFirstObjectByType<CollectorStage>()?.Emote(emote);
            return true;
        }

        void ReceiveCollectorEmote(ulong sender, FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out byte seat);
                reader.ReadValueSafe(out byte emote);
                if (emote > 2) return;
                if (IsHost)
                {
                    int from = SeatOf(sender);
                    if (from < 0 || from != seat) return;
                    using (var writer = new FastBufferWriter(16, Allocator.Temp))
                    {
                        writer.WriteValueSafe(seat);
                        writer.WriteValueSafe(emote);
                        foreach (ulong client in SeatClients())
                            if (client != sender)
                                manager.CustomMessagingManager.SendNamedMessage(caa.eei.ahT(), client, writer, NetworkDelivery.ReliableSequenced);
                    }
                }
                else if (sender != NetworkManager.ServerClientId || seat == LocalSeat) return;
                FindFirstObjectByType<CollectorStage>()?.Emote(emote);
            }
            catch (Exception e) { Debug.LogWarning("[OnlineRoom] malformed emote ignored: " + e.GetType().Name); }
        }

        const byte GoalReplayDone = 1, GoalReplayVotes = 2, GoalReplaySkip = 3;

        public void SendGoalReplayDone(uint round) => SendGoalReplay(GoalReplayDone, round, 0, 0);
        public void SendGoalReplayVotes(uint round, int voters, int skips) => SendGoalReplay(GoalReplayVotes, round, voters, skips);
        public void SendGoalReplaySkip(uint round) => SendGoalReplay(GoalReplaySkip, round, 0, 0);

        /// <summary>The host speaks for the replay (done, votes) to every seat; a guest reports its own done or skip.</summary>
        void SendGoalReplay(byte kind, uint round, int voters, int skips)
        {
            if (manager == null || !manager.IsListening || IsWatcher) return;
            using (var writer = new FastBufferWriter(32, Allocator.Temp))
            {
                writer.WriteValueSafe(kind);
                writer.WriteValueSafe(round);
                writer.WriteValueSafe(voters);
                writer.WriteValueSafe(skips);
                if (IsHost)
                {
                    foreach (ulong client in SeatClients())
                        manager.CustomMessagingManager.SendNamedMessage(caa.eei.ahU(), client, writer, NetworkDelivery.ReliableSequenced);
                }
                else manager.CustomMessagingManager.SendNamedMessage(caa.eei.ahU(), NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        void ReceiveGoalReplay(ulong sender, FastBufferReader reader)
        {
            var replays = World != null ? World.GoalReplays : null;
            if (replays == null || IsWatcher) return;
            try
            {
                reader.ReadValueSafe(out byte kind);
                reader.ReadValueSafe(out uint round);
                reader.ReadValueSafe(out int voters);
                reader.ReadValueSafe(out int skips);
                if (IsHost)
                {
                    int seat = SeatOf(sender);
                    if (seat < 0) return;
                    if (kind == GoalReplayDone) replays.RemoteDone(round, seat);
                    else if (kind == GoalReplaySkip) replays.RemoteSkip(round, seat);
                    return;
                }
                if (sender != NetworkManager.ServerClientId) return;
                if (kind == GoalReplayDone) replays.RemoteDone(round, HostSeat);
                else if (kind == GoalReplayVotes) replays.RemoteVotes(round, voters, skips);
            }
            catch (Exception e) { Debug.LogWarning("[OnlineRoom] malformed goal replay message ignored: " + e.GetType().Name); }
        }

        // == Party room menu controls ================================================

        public void CyclePartyField(int step)
        {
            if (!CanChoosePartyField) return;
            int count = 3;
            int field = Config != null ? Config.field : roomField;
            for (int tried = 0; tried < count; tried++)
            {
                field = ((field + step) % count + count) % count;
                if (ArenaFields.OnlineAllowed((ArenaField)field)) { SetPartyField((ArenaField)field); return; }
            }
        }

        public void CyclePartyHoops(int step) => SetPartyHoops((HoopMode)((((int)PartyHoops + step) % 3 + 3) % 3));

        /// <summary>The field's own time (-1), then dawn, day, dusk and night.</summary>
        public void CyclePartyTime(int step) => SetPartyTimeOfDay((TimeOfDay)(((PartyTimeOfDay + 1 + step) % 5 + 5) % 5 - 1));

        /// <summary>The host's movement scheme; the room relaunches with its tuning.</summary>
        public void CyclePartyMovement(int step)
        {
            if (!IsHost || !PartyRoom || Phase != RoomPhase.Waiting || Config == null) return;
            var schemes = (ControlScheme[])Enum.GetValues(typeof(ControlScheme));
            int index = Array.IndexOf(schemes, Config.scheme);
            ControlScheme next = schemes[((index + step) % schemes.Length + schemes.Length) % schemes.Length];
            _ = RelaunchRemote(next);
        }

        public void SwapParty(int seat, int other) => SwapPartyTeams(seat, other);

        public void RequestTeamSwap(int other) => RequestPartySwap(other);

        public bool SendPostReady()
        {
            SetPostReady(true);
            return postLocalReady;
        }

        /// <summary>0: play again, 1: home (the host's pick, or a guest's vote).</summary>
        public void RequestPostNextMode(int mode)
        {
            if (IsHost) PickNext(mode + 1);
            else SetPostReady(true);
        }

        /// <summary>A guest agrees with the host's post-match pick.</summary>
        public IEnumerator AcceptPartyDecision()
        {
            SetPostReady(true);
            float until = Time.unscaledTime + 5f;
            while (PostMatchActive && !PostLobbyClosed && Time.unscaledTime < until && !PostLobby.AllReady)
                yield return null;
        }
    }
}
