using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Multiplayer;
using UnityEngine;

namespace Torrinex
{
public sealed partial class OnlineRoom : MonoBehaviour
{
    /// <summary>
    /// Each branch returns, so the checks form a priority list and order matters: watcher text
    /// beats everything, a match room's own status beats the quick-search text while connecting or
    /// waiting, and PreparingKickoff is tested before Playing so kickoff text replaces the in-play
    /// text.
    /// </summary>
    public string Status
    {
        get
        {
            if (IsWatcher)
            {
                return WatcherStatus;
            }

            if (MatchRoom && (Phase == RoomPhase.Connecting || Phase == RoomPhase.Waiting))
            {
                return MatchStatus;
            }

            if (Searching)
            {
                // quickSeats above 2 picks the first message, so a four-seat search and a two-seat
                // search show different text.
                return quickSeats > 2 ? caa.eei.aIE() : caa.eei.aIC();
            }

            if (Quick && Phase == RoomPhase.Connecting)
            {
                return caa.eei.aId();
            }

            if (Quick && Phase == RoomPhase.Waiting && TeamRoom)
            {
                // Until the quick team room can start, the text is built by concatenation, e.g.
                // ReadyCount 3 and SeatCount 4 give 3, a separator, 4 and a suffix.
                return QuickReadyToStart ? caa.eei.aID() : ReadyCount + caa.eei.bz() + SeatCount + caa.eei.aIc();
            }

            // Only reached for quick rooms that are not team rooms, so this is the two-seat case
            // before the guest is ready.
            if (Quick && Phase == RoomPhase.Waiting && !GuestReady)
            {
                return caa.eei.aIC();
            }

            if (Quick && Phase == RoomPhase.Waiting)
            {
                return caa.eei.aIb();
            }

            // Non-quick rooms land here only after every quick-room branch has been passed over.
            if (Phase == RoomPhase.Connecting)
            {
                return caa.eei.l();
            }

            if (Phase == RoomPhase.Leaving)
            {
                return caa.eei.aIB();
            }

            if (PreparingKickoff)
            {
                return caa.eei.aIa();
            }

            if (Phase == RoomPhase.Playing)
            {
                return FreePlay ? caa.eei.aIA() : caa.eei.UN();
            }

            if (PartyRoom)
            {
                return PartyStatus;
            }

            if (TeamRoom)
            {
                // Team rooms show ready count over seat count followed by a tail that depends on
                // role: the host's tail depends on CanStartMatch, while guests get one fixed tail.
                return ReadyCount + caa.eei.bz() + SeatCount + caa.eei.vd() + (IsHost
                    ? (CanStartMatch ? caa.eei.ahz() : caa.eei.ahZ())
                    : caa.eei.ahy());
            }

            // Fallback for the plain two-seat room: before the guest is ready everyone sees one
            // message, and after that host and guest see different messages.
            return GuestReady
                ? (IsHost ? caa.eei.ahY() : caa.eei.ahx())
                : caa.eei.ahX();
        }
    }

    /// <summary>
    /// Playing and Concluded share one message that ends with WatchedTitle; every other phase
    /// except Connecting and Leaving falls through to the last message.
    /// </summary>
    private string WatcherStatus => Phase == RoomPhase.Connecting
        ? caa.eei.aIG()
        : Phase == RoomPhase.Playing || Phase == RoomPhase.Concluded
            ? caa.eei.aIF() + WatchedTitle
            : Phase == RoomPhase.Leaving
                ? caa.eei.aIf()
                : caa.eei.aIe();

    public int PingMilliseconds { get => pingMilliseconds; private set => pingMilliseconds = value; }
    public NetworkMatchConfig Config { get => config; private set => config = value; }
    public uint SentInputs { get => sentInputs; private set => sentInputs = value; }
    public uint ReceivedSnapshots { get => receivedSnapshots; private set => receivedSnapshots = value; }

    public bool DirectConnection { get => directConnection; private set => directConnection = value; }
    public bool PrivacyRejected { get => privacyRejected; private set => privacyRejected = value; }
    internal bool RelayStartupFailed { get => relayStartupFailed; private set => relayStartupFailed = value; }

    internal bool ConnectionStartRejected => PrivacyRejected || RelayStartupFailed;

    public int PrivacyRejectionCount { get => privacyRejectionCount; private set => privacyRejectionCount = value; }
    public Courtyard World { get => world; private set => world = value; }
    public NetworkManager Manager => manager;
    public double SnapshotGapForAudit { get => snapshotGapForAudit; private set => snapshotGapForAudit = value; }
    public double InputGapForAudit { get => inputGapForAudit; private set => inputGapForAudit = value; }
    public double HostResidenceForAudit { get => hostResidenceForAudit; private set => hostResidenceForAudit = value; }
    public double VisibleInputAgeForAudit { get => visibleInputAgeForAudit; private set => visibleInputAgeForAudit = value; }
    /// <summary>
    /// Reports 0 unless the transport and manager exist and the manager is listening; a host also
    /// needs a guest, with guestId at ulong.MaxValue meaning none. The host measures the round trip
    /// to that guest, and a client measures it to the server id.
    /// </summary>
    public ulong TransportRttForAudit => transport != null && manager != null && manager.IsListening && (!IsHost || guestId != ulong.MaxValue) ? transport.GetCurrentRtt(IsHost ? guestId : NetworkManager.ServerClientId) : 0;
    /// <summary>
    /// Unscaled time keeps this age growing even while Time.timeScale is 0.
    /// </summary>
    public float SnapshotAge => Time.unscaledTime - snapshotReceivedAt;
    /// <summary>
    /// Only the first instance survives: a later copy destroys its own GameObject and returns
    /// before hooking wantsToQuit. The survivor is kept across scene loads.
    /// </summary>
    private void Awake()
    {
        if (Instance != null)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);
        Application.wantsToQuit += WillQuit;
    }

    /// <summary>
    /// The quitting flag makes the abandoned-match report happen once even if quit is requested
    /// again. Returning true never blocks the quit.
    /// </summary>
    private bool WillQuit()
    {
        if (!quitting)
        {
            ReportAbandonedMatch(caa.eei.E());
        }
        quitting = true;
        return true;
    }
    /// <summary>
    /// Cancels the imported lifetime before disposing it, then stops the service connection and
    /// relay. Instance is cleared only when it points at this object, so a destroyed duplicate
    /// cannot clear the live one. Removing a handler that was never added, as for a duplicate, does
    /// nothing.
    /// </summary>
    private void OnDestroy()
    {
        importedLifetime?.Cancel();
        importedLifetime?.Dispose();
        serviceConnection?.Cancel();
        relayNetwork?.Close();
        Application.wantsToQuit -= WillQuit;
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void ClearError() => Error = caa.eei.E();

    /// <summary>
    /// The profile comes from the command-line argument that follows a marker flag, e.g. arguments
    /// [exe, flag, p2] give index 1 and profile p2. If the flag is missing, or is the last
    /// argument, default initialization is used.
    /// </summary>
    public static Task InitializeServices()
    {
        string[] arguments = Environment.GetCommandLineArgs();
        int index = Array.IndexOf(arguments, caa.eei.aIg());
        if (index < 0 || index + 1 >= arguments.Length)
        {
            return UnityServices.InitializeAsync();
        }

        InitializationOptions options = new();
        options.SetProfile(arguments[index + 1]);
        return UnityServices.InitializeAsync(options);
    }

    /// <summary>
    /// A missing PartyService makes the ?. chain null, which is not true, so room changes go ahead.
    /// While party matchmaking runs, Error is set and echoed to the party menu, and the caller is
    /// told to stop.
    /// </summary>
    private bool MatchmakingBlocksRoomChange(Courtyard world)
    {
        if (PartyService.Instance?.MatchmakingActive != true)
        {
            return false;
        }

        Error = caa.eei.aIH();
        world?.Menu?.PartyNote(Error, caa.eei.hq());
        return true;
    }

    /// <summary>
    /// Search bookkeeping is reset either way. An active search only drops its flags and goes back
    /// to the online menu; with no search, the current room is left.
    /// </summary>
    public void CancelSearch()
    {
        resumeQuickWait = false;
        quickSearchStartedAt = -1;
        if (Searching)
        {
            Searching = false;
            Quick = false;
            ShowOnline();
        }
        else
        {
            LeaveRoom();
        }
    }

    private void ShowOnline()
    {
        // Falls back to a scene search when World has not been assigned yet.
        Courtyard world = World != null ? World : UnityEngine.Object.FindFirstObjectByType<Courtyard>();
        if (world != null && world.Menu != null)
        {
            world.Menu.ShowRoot(MenuPage.Online);
        }
    }

    // The oldest joinable rival room that was created before our own, or
    // null when our own room is not listed or none is older.
    internal static string OlderQuickRoom(IList<ISessionInfo> rooms, string ownId, string abandonedId, int seats)
    {
        // A strict order: the earlier creation time wins, and equal times are broken by ordinal
        // Id. Every caller with the same list therefore picks the same room.
        static bool Before(ISessionInfo first, ISessionInfo second) =>
            first.Created < second.Created ||
            first.Created == second.Created && string.CompareOrdinal(first.Id, second.Id) < 0;

        ISessionInfo own = null;
        foreach (ISessionInfo room in rooms)
        {
            if (room.Id == ownId)
            {
                own = room;
                break;
            }
        }

        // If our own room is not in the list, there is no creation time to compare against.
        if (own == null)
        {
            return null;
        }

        ISessionInfo oldest = null;
        foreach (ISessionInfo room in rooms)
        {
            // A candidate must differ from our room and the abandoned one, be older than ours, be
            // quick-joinable for the seat count and be older than the best so far. E.g. ours
            // created at 10, A at 5 and B at 8 gives A.
            if (room.Id != ownId && room.Id != abandonedId && Before(room, own) &&
                SpectatorRules.QuickJoinable(room.MaxPlayers, room.AvailableSlots, room.IsLocked, seats) &&
                (oldest == null || Before(room, oldest)))
            {
                oldest = room;
            }
        }

        return oldest?.Id;
    }

    public void Join(Courtyard world, string code)
    {
        // Public joins carry no party admission; JoinFollowedPartyRoom passes one through the same
        // path.
        JoinRoom(world, code, null);
    }

    internal void JoinFollowedPartyRoom(Courtyard world, string code, PartyCommonsAdmission admission)
    {
        JoinRoom(world, code, admission);
    }

    /// <summary>
    /// Without a Config, the activity falls back to Colosseum and the field index to 0 before
    /// clamping.
    /// </summary>
    public int Activity => Config?.activity ?? NetworkProtocol.Colosseum;
    public ArenaField Field => ArenaFields.Clamp(Config?.@field ?? 0);
    public bool FreePlay => Activity == 24;
    public bool Hangout => PartyRoom && Activity == NetworkProtocol.Commons;
    public static bool InHangout => Active && Instance.Hangout;
    /// <summary>
    /// Casual is passed into admission decisions in Approve.
    /// </summary>
    private bool Casual => FreePlay || Hangout;

    /// <summary>
    /// Defaults to a two-seat Colosseum room with no admission.
    /// </summary>
    private Task Begin(Courtyard world, bool host, bool purist, string code, string directAddress, int activity = NetworkProtocol.Colosseum, int seats = 2) =>
        BeginRequested(world, host, purist, code, directAddress, activity, seats, null, false, null);

    /// <summary>
    /// The prefix increment makes the first suffix 1, and each call gives a distinct session type
    /// within the process.
    /// </summary>
    private static string NextSessionType() =>
        NetworkProtocol.SessionType + caa.eei.aGV() + ++sessionSerial;

    private static Task ReleaseLeftoverSessions() =>
        ReleaseLeftoverSessionsIfCurrent(null, CancellationToken.None);

    /// <summary>
    /// A host deletes the session for everyone, while a guest only leaves it.
    /// </summary>
    private static Task DisposeSession(ISession value)
    {
        if (!value.IsHost)
            return value.LeaveAsync();
        else
            return value.AsHost().DeleteAsync();
    }

    /// <summary>
    /// Builds a persistent host object that carries the transport and manager. IsWatcher must
    /// already be set, because it picks the connection payload here. Connection approval is
    /// switched on so that every join passes through Approve. The buffer timeout is in seconds.
    /// </summary>
    private void PrepareManager() {
        impairment = NetworkImpairment.Create();
        GameObject networkHost = new(caa.eei.aIh());
        DontDestroyOnLoad(networkHost);
        transport = networkHost.AddComponent<UnityTransport>();
        manager = networkHost.AddComponent<NetworkManager>();
        NetworkConfig config = new()
        {
            NetworkTransport = transport,
            TickRate = 45u,
            EnableSceneManagement = false,
            ForceSamePrefabs = false,
            ConnectionApproval = true,
            ConnectionData = Encoding.ASCII.GetBytes(IsWatcher ? Spectating.WatcherPayload : Spectating.PlayerPayload),
            ClientConnectionBufferTimeout = 15
        };
        manager.NetworkConfig = config;
        manager.ConnectionApprovalCallback = Approve;
        // Both server and client start hook the handlers, because the messaging manager can only
        // register them once the manager has started.
        manager.OnServerStarted += RegisterMessages;
        manager.OnClientStarted += RegisterMessages;
        manager.OnClientConnectedCallback += Connected;
        manager.OnClientDisconnectCallback += Disconnected;
        manager.OnTransportFailure += TransportFailed;
    }

    /// <summary>
    /// Each name has to match the one its sender uses, or the message is dropped unhandled.
    /// </summary>
    private void RegisterMessages() {
        CustomMessagingManager custom = manager.CustomMessagingManager;
        custom.RegisterNamedMessageHandler(caa.eei.aII(), ReceivePostLobby);
        custom.RegisterNamedMessageHandler(caa.eei.aIi(), ReceivePostRequest);
        custom.RegisterNamedMessageHandler(caa.eei.ahT(), ReceiveCollectorEmote);
        custom.RegisterNamedMessageHandler(caa.eei.aIJ(), ReceiveVictoryWindow);
        custom.RegisterNamedMessageHandler(caa.eei.aIj(), ReceiveVictoryCueRequest);
        custom.RegisterNamedMessageHandler(caa.eei.aIK(), ReceiveVictoryCue);
        custom.RegisterNamedMessageHandler(caa.eei.aIk(), ReceiveImportedRequest);
        custom.RegisterNamedMessageHandler(caa.eei.aIL(), ReceiveImportedCue);
        custom.RegisterNamedMessageHandler(caa.eei.aIl(), ReceiveImportedRoster);
        custom.RegisterNamedMessageHandler(caa.eei.ahv(), ReceiveMatchReport);
        custom.RegisterNamedMessageHandler(caa.eei.ahu(), ReceiveLook);
        custom.RegisterNamedMessageHandler(caa.eei.aht(), ReceiveCommons);
        custom.RegisterNamedMessageHandler(caa.eei.aIM(), ReceiveCourtCue);
        custom.RegisterNamedMessageHandler(caa.eei.aIm(), ReceiveConfig);
        custom.RegisterNamedMessageHandler(caa.eei.aIN(), ReceiveTuning);
        custom.RegisterNamedMessageHandler(caa.eei.aIn(), ReceiveReady);
        custom.RegisterNamedMessageHandler(caa.eei.aIO(), ReceiveKickoffReady);
        custom.RegisterNamedMessageHandler(caa.eei.aIo(), ReceiveStart);
        custom.RegisterNamedMessageHandler(caa.eei.aIP(), ReceiveInput);
        custom.RegisterNamedMessageHandler(caa.eei.aIp(), ReceiveState);
        custom.RegisterNamedMessageHandler(caa.eei.aIQ(), ReceiveStop);
        custom.RegisterNamedMessageHandler(caa.eei.aIq(), ReceiveAuditPing);
        custom.RegisterNamedMessageHandler(caa.eei.aIR(), ReceiveAuditPong);
        custom.RegisterNamedMessageHandler(caa.eei.aIr(), ReceiveWatchReady);
        custom.RegisterNamedMessageHandler(caa.eei.aIS(), ReceiveWatchInfo);
        custom.RegisterNamedMessageHandler(caa.eei.aIs(), ReceiveWatchedLook);
        custom.RegisterNamedMessageHandler(caa.eei.aIT(), ReceiveWatchEnd);
        custom.RegisterNamedMessageHandler(caa.eei.aIt(), ReceiveCasualWatch);
        custom.RegisterNamedMessageHandler(caa.eei.aIU(), ReceivePrivacy);
        custom.RegisterNamedMessageHandler(caa.eei.ahU(), ReceiveGoalReplay);
        custom.RegisterNamedMessageHandler(caa.eei.aIu(), ReceiveSeat);
        custom.RegisterNamedMessageHandler(caa.eei.aIV(), ReceiveStateExtra);
        custom.RegisterNamedMessageHandler(caa.eei.aIv(), ReceiveSeatLook);
        custom.RegisterNamedMessageHandler(caa.eei.aIW(), ReceiveMatchEnd);
        custom.RegisterNamedMessageHandler(caa.eei.aIw(), ReceiveForfeit);
        custom.RegisterNamedMessageHandler(caa.eei.aIX(), ReceiveConnectionQuality);
        custom.RegisterNamedMessageHandler(caa.eei.aIx(), ReceivePacketDiagnostic);
        custom.RegisterNamedMessageHandler(caa.eei.aIY(), ReceiveSeatAssign);
        custom.RegisterNamedMessageHandler(caa.eei.aIy(), ReceiveTeamRequest);
        custom.RegisterNamedMessageHandler(caa.eei.aIZ(), ReceiveParty);
        custom.RegisterNamedMessageHandler(caa.eei.aIz(), ReceiveLobby);
        custom.RegisterNamedMessageHandler(caa.eei.aiA(), ReceiveActivity);
    }

    /// <summary>
    /// A null payload, or one over 64 bytes, is swapped for a fallback string before decoding.
    /// JoinSeat below 0 means there is no free seat, which SpectatorRules uses to decide between
    /// player, watcher and refusal.
    /// </summary>
    private void Approve(
        NetworkManager.ConnectionApprovalRequest request,
        NetworkManager.ConnectionApprovalResponse response) {
        string payload = request.Payload != null && request.Payload.Length <= 64
            ? Encoding.ASCII.GetString(request.Payload)
            : caa.eei.E();
        bool local = request.ClientNetworkId == NetworkManager.ServerClientId;
        int seat = JoinSeat();
        AdmissionDecision admission = SpectatorRules.Decide(
            payload, (seat < 0), watchers.Count, RoomWatcherCap,
            Phase, Quick, Casual, Watchable, Hangout);

        // The host's own local connection may only join as a player and is refused otherwise.
        if (local && admission.Kind != Admission.Player) {
            admission = new AdmissionDecision(Admission.Refused, admission.Reason);
        }

        response.Approved = admission.Approved;
        if (admission.Kind == Admission.Player && !local) {
            try {
                // The seat is cleared and claimed during approval, before Connected runs, so
                // Connected finds this client already seated.
                seats[seat].Reset();
                ResetSeatLook(seat);
                seats[seat].client = request.ClientNetworkId;
                Debug.Log(caa.eei.aia() + seat + caa.eei.Bq() + request.ClientNetworkId);
            }
            catch (Exception exception) {
                // Any failure while claiming the seat frees it, refuses the client and keeps the
                // reason in startupFailure.
                seats[seat].Reset();
                response.Approved = false;
                response.Pending = false;
                response.CreatePlayerObject = false;
                response.Reason = caa.eei.aiB();
                startupFailure = response.Reason;
                Debug.LogWarning(caa.eei.aib() + exception);
                return;
            }
        }

        // The Contains check keeps a repeat approval from listing a watcher twice.
        if (admission.Kind == Admission.Watcher &&
            !watchers.Contains(request.ClientNetworkId)) {
            watchers.Add(request.ClientNetworkId);
        }
        // Player objects are never spawned; all traffic goes through the named messages.
        response.CreatePlayerObject = false;
        response.Pending = false;
        response.Reason = admission.Reason;
        if (admission.Kind != Admission.Player && !local) {
            string type = admission.Approved
                ? caa.eei.aid()
                : caa.eei.aic() + (payload == Spectating.WatcherPayload ? caa.eei.aiD() : caa.eei.Uh());
            Debug.Log(caa.eei.aiC() + type + caa.eei.Bq() + request.ClientNetworkId + caa.eei.Bq() + admission.Reason);
        }
    }

    /// <summary>
    /// Only the host reacts to connections, and it ignores its own. Watchers only receive the
    /// config. A player not already seated in Approve is given a free seat here. With no free seat,
    /// no config is sent.
    /// </summary>
    private void Connected(ulong id) {
        if (!IsHost || id == NetworkManager.ServerClientId) return;
        if (watchers.Contains(id)) {
            SendConfigToWatcher(id);
            return;
        }
        if (SeatOf(id) < 0) {
            int seat = JoinSeat();
            if (seat < 0) {
                return;
            }
            seats[seat].Reset();
            ResetSeatLook(seat);
            seats[seat].client = id;
        }
        TrySendConfig();
    }
}
}
