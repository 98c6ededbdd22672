/*
 * Runs the online room's match lifecycle around play: a lone human's forfeit, seating players into
 * a running hangout, republishing the local appearance, holding the first kickoff until every
 * human seat is present and dressed, leaving or dropping seats when traffic stops, placing seats
 * on recorded roster teams, and exchanging connection-quality and packet-loss probes. On the host,
 * client kickoff-ready messages and the host's own repeated ready checks feed kickoffGate, which
 * releases the kickoff once complete. Clients learn the expected seats and the end of preparation
 * from world snapshots. Most received messages and probes are dropped unless their epoch matches
 * matchEpoch, and an epoch change resets probe history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
namespace Torrinex {
public sealed partial class OnlineRoom : MonoBehaviour {
    // ===================== FORFEIT =====================
    internal static bool ForfeitRequestAllowed(bool host, RoomPhase phase, bool finished,
        uint epoch, uint requestEpoch, int seat, int hostSeat, int seatCount, int humanMask)
    {
        // Accepts only on the host during an unfinished Playing match with a matching epoch, from
        // a valid non-host human seat that is the only human on its team, so a seat whose team
        // still has another human cannot forfeit it alone.
        return host && phase == RoomPhase.Playing && !finished && epoch == requestEpoch
            && seat >= 0 && seat < seatCount && seat != hostSeat
            && (humanMask & Teams.Bit(seat)) != 0
            && Teams.TeamMembers(humanMask, seatCount, Teams.TeamOf(seat)) == 1;
    }
    void ReceiveForfeit(ulong sender, FastBufferReader reader)
    {
        // Forfeits are ignored before the first go and in free play; only the host settles them.
        if (!IsHost || BeforeFirstGo || World == null || FreePlay) return;
        try
        {
            reader.ReadValueSafe(out NetworkForfeitRequest request);
            // SeatOf may yield a negative seat for an unknown sender; ForfeitRequestAllowed
            // rejects any seat below zero.
            int seat = SeatOf(sender);
            if (request.version != NetworkProtocol.Version || !ForfeitRequestAllowed(IsHost, Phase, World.Trials.Match.Finished,
                    matchEpoch, request.epoch, seat, HostSeat, SeatCount, HumanFieldMask)) return;
            FinishExplicitForfeit(seat);
        }
        catch (Exception e) { Debug.LogWarning(caa.eei.aJB() + e.GetType().Name); }
    }
    void FinishExplicitForfeit(int seat)
    {
        // Repeats the Playing and unfinished checks so a match already concluded is not ended
        // twice.
        if (!IsHost || World == null || Phase != RoomPhase.Playing || World.Trials.Match.Finished) return;
        // The forfeiting seat's team loses and the other team wins.
        int loser = Teams.TeamOf(seat), winner = Teams.Other(loser);
        // Players are told the result before the host concludes locally, then watchers get the end
        // and the report follows.
        SendMatchEnd(winner, seat); ConcludeEarly(winner, winner == LocalTeam); SendEndToWatchers(seat);
        SendMatchReport(World.GetComponent<MatchExperience>()?.Report);
    }

    // ===================== ACTIVE HANGOUT =====================
    /// <summary>
    /// A player beginning an ongoing Practice or Party-lobby hangout becomes an ordinary room seat
    /// in the existing atomic session, while additional players may continue to join. The loaded
    /// visitor's local avatar is replaced by OnlineRoom's single authority-owned NetworkPlayer.
    /// </summary>
    public UnityEngine.Vector3 HangoutSpot(int seat)
    {
        // Falls back to the world origin when no world is loaded.
        UnityEngine.Vector3 anchor = World != null
            ? World.Trials.PracticeSpawn : UnityEngine.Vector3.zero;
        // Seats fan out in pairs behind the anchor: seat 0 gives depth 0 and stands on the anchor;
        // seat 1 gives depth 1, side +1, offset (1.9, 0, 0.7); seat 2 gives depth 1, side -1,
        // offset (-1.9, 0, 0.7); seat 3 gives depth 2, offset (3.8, 0, 1.4).
        int depth = (seat + 1) / 2;
        float side = seat % 2 == 1 ? 1 : -1;
        return anchor + new UnityEngine.Vector3(side * depth * 1.9f, 0, depth * 0.7f);
    }
    void JoinHangout(int seat)
    {
        // Host only, for a non-host seat inside the seat range, and only once that seat has
        // reported ready.
        if (!IsHost || seat < 0 || seat == HostSeat || seat >= SeatCount
            || World == null) return;
        Seat data = seats[seat];
        if (!data.ready) return;

        if (World.PersonalCommons)
            World.Trials.ClearPersonalPracticeSeat(seat);
        // Input state is cleared so stale commands or a timeout don't carry over, and
        // inputReceivedAt is set to now because TickPlayingRecovery drops an on-field seat whose
        // last input is older than QuickRoomRetrySeconds.
        data.onField = true;
        data.inputReceivedAt = Time.unscaledTime;
        data.commands.Clear();
        data.lastQueued = data.lastInput = 0;
        data.bufferStarted = data.timedOut = false;
        data.botOutgoing = default;
        // The wizard exists only when the world has that many seats; it is unparked at its hangout
        // spot and turned toward Vector3.back.
        if (World.Seats > seat)
        {
            WizardMotor joining = World.Wizards[seat];
            joining.Unpark(HangoutSpot(seat));
            joining.Face(joining.transform.position + Vector3.back);
        }
        // The start message goes reliably to the joining client alone, carrying the current epoch;
        // the seat change is then broadcast.
        Send(caa.eei.aIo(), data.client,
            new NetworkMatchStart { version = NetworkProtocol.Version, epoch = matchEpoch }, NetworkDelivery.ReliableSequenced);
        BroadcastSeat(seat);
        Debug.Log(caa.eei.aJb() + seat);
    }
    /// <summary>
    /// Set when a hangout is left through LeaveHangoutThen; nothing shown here clears it.
    /// </summary>
    public static bool HoldHangout { get; private set; }
    public bool LeaveHangoutThen(System.Action<Courtyard> next)
    {
        return LeaveHangoutThen(next, false);
    }
    bool LeaveHangoutThen(System.Action<Courtyard> next, bool confirmedSearchWatch)
    {
        // Returns false only when not in a hangout or waiting party room, or while disposing;
        // every other path returns true.
        if ((!InHangout && !(PartyRoom && Phase == RoomPhase.Waiting)) || disposing)
            return false;
        PartyService roster = PartyService.Instance;
        if (IsHost && roster != null && roster.InParty && roster.IsLeader
            && roster.Members.Count > 1 && World != null && World.Menu != null)
        {
            // A party leader with other members is shown LeaderMustStay and stays, unless the
            // caller confirmed and the party is searching; the public overload never confirms.
            if (!confirmedSearchWatch || !roster.Searching) { World.Menu.LeaderMustStay(); return true; }
        }
        // The continuation is stored before leaving and HoldHangout is raised.
        afterHangout = next;
        HoldHangout = true;
        Leave(caa.eei.E());
        return true;
    }
    void WatchLocalLook()
    {
        // The static skin event is subscribed only once per room.
        if (!watchingSkin)
        {
            watchingSkin = true;
            WizardSkin.SavedChanged += LocalLookChanged;
        }
        // The inventory subscription follows the current save: unsubscribe from the old store,
        // subscribe to the new one.
        if (lookInventory == OddmentStore.Current) return;
        // A different local save means every remote client must accept this device's appearance
        // again; suppress only an identical replay after account/exchange reconciliation.
        publishedLocalLook = null;
        if (lookInventory != null) lookInventory.Changed -= LocalLookChanged;
        lookInventory = OddmentStore.Current;
        if (lookInventory != null) lookInventory.Changed += LocalLookChanged;
    }
    void LocalLookChanged()
    {
        // Watchers, inactive rooms and rooms without a listening manager publish nothing.
        if (!Active || !worldReady || manager == null || !manager.IsListening || IsWatcher) return;
        MatchLook look = PublicLook.Local();
        // The key joins the look's JSON with an appearance identity of its items, so the same
        // items resolving to different shop data still count as a change.
        string serialized = JsonUtility.ToJson(look) + caa.eei.cZ()
            + AppearanceIdentity.Key(look.items.Select(id => OddmentStore.Current.Find(id)));
        int revision = PlayFabAccount.Instance.Revision;
        // A resend is skipped only when the text, world, manager, seat and account revision all
        // match the last send; changing any one of them republishes.
        if (publishedLocalLook == serialized && publishedLookWorld == World
            && publishedLookManager == manager && publishedLookSeat == LocalSeat
            && publishedLookAccount == revision) return;
        publishedLocalLook = serialized; publishedLookWorld = World; publishedLookManager = manager;
        publishedLookSeat = LocalSeat; publishedLookAccount = revision;
        World?.GetComponent<MatchExperience>()
            ?.RecordParticipant(LocalSeat, null, look.items, look.skin);
        // The host pushes to every seat client and to each ready watcher; a client sends a single
        // message addressed to ulong.MaxValue.
        if (IsHost)
        {
            foreach (ulong player in SeatClients()) SendMatchLook(player);
            foreach (ulong watcher in readyWatchers)
                SendLookToWatcher(watcher, (byte)HostSeat, LocalLookJson());
        }
        else SendMatchLook(ulong.MaxValue);
    }
    /// <summary>
    /// Reliable first-goal start. The GameObject roster is necessary but not sufficient: owners must
    /// also have current wardrobe/custom geometry and watchers must possess the full host snapshot.
    /// </summary>
    public bool PreparingKickoff => Phase == RoomPhase.Playing && kickoffPreparing;
    bool BeforeFirstGo => Phase == RoomPhase.Playing && firstGoPending;
    bool AcceptMatchStart(NetworkMatchStart start)
    {
        // Requires the epoch exactly one past the current one: with matchEpoch 4 only 5 is
        // accepted, so a replayed 4 or a skipped 6 is refused.
        return start.version == NetworkProtocol.Version && start.epoch == matchEpoch + 1;
    }
    void BeginKickoffPreparation()
    {
        // Casual matches and watchers skip preparation entirely, with both flags false; everything
        // else starts from zero counters and a cleared gate.
        kickoffPreparing = firstGoPending = !Casual && !IsWatcher;
        preparationSent = looksWaived = false;
        preparationFrames = 0; preparationMask = 0;
        preparationBegan = Time.unscaledTime;
        nextPreparationCheck = 0; nextWaitingLog = preparationBegan + WaitingLogInterval;
        kickoffGate.Clear();
        // Only the host seeds the gate, using the human seats on the field as the required mask.
        if (kickoffPreparing && IsHost)
        {
            preparationMask = HumanFieldMask;
            kickoffGate.Begin(matchEpoch, preparationMask);
        }
    }
    void ObserveKickoffSnapshot(NetworkWorldState state)
    {
        // Only clients use snapshots here, and only for the current epoch.
        if (IsHost || state.epoch != matchEpoch) return;
        // Watchers just mirror the host's flag.
        if (IsWatcher) { kickoffPreparing = state.kickoffPreparing != 0; return; }
        if (!firstGoPending) return;
        // Players take the expected seats from the snapshot with bots removed; when the host's
        // flag drops to zero, local preparation ends once.
        preparationMask = state.seats & ~BotMask;
        if (kickoffPreparing && state.kickoffPreparing == 0)
        {
            kickoffPreparing = false;
            World.GoalReplays?.FinishOpeningPreparation();
            Debug.Log(caa.eei.aJC() + matchEpoch);
        }
    }
    /// <summary>
    /// An owned visual is ready only when every wardrobe, downloaded visual and wearable rig under it
    /// has finished loading without failure; without a loader, a locally constructed visual is already final.
    /// </summary>
    internal static bool PresentationActive(GameObject root)
    {
        // A destroyed or inactive object counts as not active.
        return root != null && root.activeInHierarchy;
    }
    internal static bool PresentationReady(GameObject root)
    {
        // All() is true over no components, so an active root with no loaders counts as ready.
        if (!PresentationActive(root)) return false;
        if (!root.GetComponentsInChildren<ReferenceWardrobe>().All(
                w => w.LookReady && !w.LookFailed)) return false;
        if (!root.GetComponentsInChildren<DownloadedShopVisual>().All(
                v => v.Ready && !v.Failed)) return false;
        return root.GetComponentsInChildren<WearableRig>().All(v => v.Ready && !v.Failed);
    }
    bool LocalKickoffReady()
    {
        // Any missing world, simulation, listening manager or session (unless connecting
        // directly), or any arrival or onboarding overlay on screen, blocks readiness.
        if (!worldReady || World == null || simulation == null || manager == null
            || !manager.IsListening || (!DirectConnection && session == null)
            || ArrivalCurtain.Up || OnboardingArrival.Playing || OnboardingMatch.CardUp) return false;
        // Clients also need an applied snapshot, a known seat mask and a snapshot no older than
        // one second.
        if (!IsHost && (simulation.LastAppliedSnapshot == 0 || preparationMask == 0
            || SnapshotAge > 1f)) return false;
        if (!KickoffRosterReady) return false;
        bool looksReady = KickoffLooksReady;
        bool replaysReady = World.GoalReplays == null || World.GoalReplays.OpeningPreparationReady;
        if (looksReady && replaysReady) return true;
        // A missing optional look can never permanently wedge a match whose wizard visuals are
        // already ready. It is a temporary presentation waiver, never treated as a full-look ack.
        float age = Time.unscaledTime - preparationBegan;
        // After 8 seconds with the roster ready, pending looks or replays are waived; if goal
        // replays exist but their opening preparation has not started, the wait lasts until
        // TheaterGrace.
        if (age < 8f) return false;
        if (World.GoalReplays != null && !World.GoalReplays.OpeningPreparationStarted
            && age < OnlineRoom.TheaterGrace) return false;
        // The waiver is logged once per preparation; BeginKickoffPreparation resets looksWaived.
        if (!looksWaived)
        {
            looksWaived = true;
            Debug.Log(caa.eei.aJc() + matchEpoch + caa.eei.aJD()
                + looksReady + caa.eei.aJd() + replaysReady
                + caa.eei.aJE() + (World.GoalReplays == null || World.GoalReplays.OpeningPreparationStarted)
                + caa.eei.aJe() + PendingLookSeats()
                + caa.eei.aJF() + age.ToString(caa.eei.bn()));
        }
        return true;
    }
    /// <summary>
    /// Uses the same 8-second threshold as the waiver in LocalKickoffReady.
    /// </summary>
    internal bool KickoffLooksWaivable => PreparingKickoff && KickoffRosterReady
        && Time.unscaledTime - preparationBegan >= 8f;
    void LogKickoffWaiting()
    {
        // Throttled to one log per WaitingLogInterval.
        if (Time.unscaledTime < nextWaitingLog) return;
        nextWaitingLog = Time.unscaledTime + WaitingLogInterval;
        string snapshot = IsHost ? caa.eei.aiR() : simulation == null ? caa.eei.@if()
            : simulation.LastAppliedSnapshot == 0 ? caa.eei.@if() : SnapshotAge.ToString(caa.eei.bn()) + caa.eei.Bu();
        Debug.Log(caa.eei.aJf() + matchEpoch + caa.eei.aJF()
            + (Time.unscaledTime - preparationBegan).ToString(caa.eei.Cd()) + caa.eei.aJG()
            + worldReady + caa.eei.aJg() + snapshot + caa.eei.aJH()
            + preparationMask + caa.eei.aJh() + ReadyMask + caa.eei.aJI() + (World != null && KickoffRosterReady)
            + caa.eei.aJe() + (World != null ? PendingLookSeats() : -1)
            + caa.eei.aJE() + (World?.GoalReplays == null || World.GoalReplays.OpeningPreparationStarted)
            + caa.eei.aJi() + (World?.GoalReplays == null || World.GoalReplays.OpeningPreparationReady)
            + (IsHost ? caa.eei.aJj() + kickoffGate.Confirmed + caa.eei.aJK() + kickoffGate.Required
               : caa.eei.aJJ() + preparationSent));
    }
    internal bool KickoffRosterReady
    {
        get
        {
            // The host checks the gate's required seats and clients check the snapshot mask; an
            // empty mask is never ready.
            int required = IsHost ? kickoffGate.Required : preparationMask;
            if (World == null || required == 0) return false;
            // Every required seat must be in ReadyMask: required 0b0101 with ReadyMask 0b0001
            // fails here.
            if ((ReadyMask & required) != required) return false;
            for (int seat = 0; seat < SeatCount; seat++)
            {
                if ((required & Teams.Bit(seat)) == 0) continue;
                // Each required seat also needs a name, an unparked seat and an active appearance
                // object.
                if (string.IsNullOrEmpty(PlayerName(seat)) || World.Seat(seat) == null
                    || World.Seat(seat).Parked || !PresentationActive(World.Wizards[seat].appearance.gameObject))
                    return false;
            }
            return true;
        }
    }
    internal bool KickoffLooksReady => KickoffRosterReady && PendingLookSeats() == 0;
    /// <summary>Mask of roster seats whose renderer has not fully closed its confirmed look.</summary>
    int PendingLookSeats()
    {
        // Returns a bit per required seat still waiting; with no world it returns 0, so nothing
        // counts as pending.
        int required = IsHost ? kickoffGate.Required : preparationMask, pending = 0;
        if (World == null) return 0;
        for (int seat = 0; seat < SeatCount; seat++)
        {
            if ((required & Teams.Bit(seat)) == 0 || World.Seat(seat) == null) continue;
            // A remote seat stays pending until its look has arrived and the applied revision
            // equals the received one; the local seat, or a remote one past that test, must also
            // pass PresentationReady.
            if (seat != LocalSeat && (seatLooks[seat] == null || castLookApplied[seat] != castLookRevision[seat]))
                pending |= Teams.Bit(seat);
            else if (!PresentationReady(World.Wizards[seat].appearance.gameObject))
                pending |= Teams.Bit(seat);
        }
        return pending;
    }
    void ReceiveKickoffReady(ulong sender, FastBufferReader reader)
    {
        // Only the host collects confirmations, and only while preparing.
        if (!IsHost || !PreparingKickoff) return;
        try
        {
            reader.ReadValueSafe(out NetworkKickoffReady ready);
            int seat = SeatOf(sender);
            // The seat is bounds-checked before indexing; only ready, on-field, human seats may
            // confirm.
            if (ready.version != NetworkProtocol.Version || seat < 0 || !seats[seat].ready
                || !seats[seat].onField || seats[seat].bot) return;
            // Confirm judges the epoch and the sender's human mask; both outcomes are logged.
            if (kickoffGate.Confirm(ready.epoch, seat, ready.humans))
                Debug.Log(caa.eei.aJk() + seat + caa.eei.aJL() + ready.epoch);
            else Debug.Log(caa.eei.aJl() + seat + caa.eei.aJL() + ready.epoch + caa.eei.aJI()
                + ready.humans + caa.eei.aJK() + kickoffGate.Required + caa.eei.aJM() + kickoffGate.Epoch);
        }
        catch (Exception) { Debug.LogWarning(caa.eei.aJm()); }
    }
    /// <summary>
    /// preparationFrames counts consecutive ready checks; preparationMask holds the seats expected
    /// at kickoff.
    /// </summary>
    int preparationFrames = 0, preparationMask = 0;
    float preparationBegan = 0, nextPreparationCheck = 0, nextWaitingLog = 0;
    bool preparationSent = false, looksWaived = false;
    void TickKickoffPreparation()
    {
        if (!BeforeFirstGo || World == null) return;
        if (!kickoffPreparing)
        {
            // Non-host first-go phase becomes player control with the reliable kickoff message.
            if (!World.Trials.KickoffActive) firstGoPending = false;
            return;
        }
        float elapsed = Time.unscaledTime - preparationBegan;
        // The host leaves when the gate finds a required seat gone from the occupied ready seats,
        // and every side leaves after 60 seconds of preparation.
        if ((IsHost && kickoffGate.Missing(OccupiedMask & ReadyMask)) || elapsed >= 60f)
        { Leave(caa.eei.aJN()); return; }
        if (Time.unscaledTime < nextPreparationCheck) return;
        // Checks run every 0.1 seconds, and any failed check restarts the count at zero.
        nextPreparationCheck = Time.unscaledTime + 0.1f;
        LogKickoffWaiting();
        if (!LocalKickoffReady()) { preparationFrames = 0; return; }
        // Three consecutive ready checks are required before confirming.
        if (++preparationFrames < 3) return;
        if (IsHost)
        {
            // The host confirms its own seat on each passing check and releases the kickoff only
            // once the gate has every required seat.
            kickoffGate.Confirm(matchEpoch, HostSeat, preparationMask);
            if (!kickoffGate.Complete) return;
            kickoffPreparing = false; kickoffGate.Clear(); World.Trials.ReleasePreparedKickoff();
            World.GoalReplays?.FinishOpeningPreparation();
            Debug.Log(caa.eei.aJn() + matchEpoch);
        }
        else if (!preparationSent)
        {
            // A client sends its ready message once per preparation, with its seat mask narrowed
            // to ushort.
            Send(caa.eei.aIO(), 0,
                new NetworkKickoffReady { version = NetworkProtocol.Version,
                    epoch = matchEpoch, humans = (ushort)preparationMask }, NetworkDelivery.ReliableSequenced);
            preparationSent = true;
        }
    }

    // ===================== RECOVERY / WATCHER FOCUS =====================
    /// <summary>True only for an atomic Relay match. Watchers are never paired opponents.</summary>
    public bool MatchRoom { get; private set; }
    /// <summary>Leaves the room on a clear startup or connection failure.</summary>
    bool TickConnectionRecovery(float now)
    {
        // Applies only while Connecting or Waiting and not disposing.
        if (disposing || Phase != RoomPhase.Connecting && Phase != RoomPhase.Waiting) return false;
        string failure = startupFailure;
        // A recorded startup failure wins; otherwise 60 seconds stuck connecting or without a
        // ready world fails, and a match room also fails at MatchDeadlineSeconds after opening.
        if (failure == null && (Phase == RoomPhase.Connecting || !worldReady)
            && now - connectionStartedAt >= 60f)
            failure = caa.eei.aJO();
        if (failure == null && MatchRoom
            && now - matchOpenedAt >= OnlineRoom.MatchDeadlineSeconds)
            failure = caa.eei.aJo();
        if (failure == null) return false;
        Debug.LogWarning(caa.eei.aJP() + failure);
        // Both resume flags are cleared before Leave, so leaving on failure does not resume a
        // quick search or wait.
        resumeQuickSearch = resumeQuickWait = false; Leave(failure);
        return true;
    }
    /// <summary>If the reliable wire stops long enough, leave the room or drop the silent seat.</summary>
    bool TickPlayingRecovery(float now)
    {
        if (disposing || Phase != RoomPhase.Playing || !worldReady || World == null) return false;
        if (!IsHost)
        {
            // A client leaves once snapshots stop for longer than QuickRoomRetrySeconds.
            if (now - snapshotReceivedAt <= OnlineRoom.QuickRoomRetrySeconds) return false;
            Leave(IsWatcher ? caa.eei.aJQ() : caa.eei.aJp());
            return true;
        }
        // The host drops at most one seat per call: the first connected, on-field, human seat
        // silent past the limit.
        foreach (int seat in RemoteSeats())
        {
            Seat candidate = seats[seat];
            if (!candidate.Connected || !candidate.onField || candidate.bot
                || now - candidate.inputReceivedAt <= OnlineRoom.QuickRoomRetrySeconds) continue;
            ulong client = candidate.client;
            // SeatLeft still runs when the disconnect throws.
            try { if (manager != null && manager.IsListening) manager.DisconnectClient(client, caa.eei.aJq()); }
            catch (Exception e) { Debug.LogWarning(caa.eei.aJR() + e.GetType().Name); }
            SeatLeft(seat, caa.eei.aJr()); return true;
        }
        return false;
    }

    // ===================== MATCH ROOM + CREDENTIAL ROSTERS =====================
    int RosterTeam(int seat)
    {
        // The host is looked up by its account player id, others by their stored account; null ids
        // fall back to a fixed key, and an unlisted id yields -1.
        return matchRoster != null && matchRoster.TryGetValue(
            seat == HostSeat ? PlayFabAccount.Instance.PlayerId ?? caa.eei.E()
            : seats[seat].account ?? caa.eei.E(), out int recorded) ? recorded : -1;
    }
    /// <summary>Moves every seat onto its recorded roster team, then arms the match start once full.</summary>
    void MatchSeatReady()
    {
        if (!IsHost || matchRoster == null || Phase != RoomPhase.Waiting) return;
        int team = RosterTeam(HostSeat);
        // If the host cannot move to its recorded team, it swaps with a ready connected seat on
        // that team that belongs elsewhere; members are visited in steps of 2 from the team index.
        if (team >= 0 && LocalTeam != team && MoveToTeam(HostSeat, team) < 0)
            for (int member = team; member < SeatCount; member += 2)
                if (seats[member].Connected && seats[member].ready && RosterTeam(member) >= 0
                    && RosterTeam(member) != team) { MoveSeat(HostSeat, member); break; }
        for (int seat = 0; seat < SeatCount; seat++)
        {
            if (seat == HostSeat) continue;
            int recorded = RosterTeam(seat);
            if (recorded < 0 || Teams.TeamOf(seat) == recorded) continue;
            // After a successful move the scan restarts from seat 0, since moves change which
            // seats hold whom.
            if (MoveToTeam(seat, recorded) >= 0) seat = -1;
            else
                for (int member = recorded; member < SeatCount; member += 2)
                    if (member != HostSeat && seats[member].Connected && seats[member].ready
                        && RosterTeam(member) >= 0 && RosterTeam(member) != recorded)
                    { MoveSeat(seat, member); break; }
        }
        // The start is armed only once, when every seat is ready and filled.
        if (Teams.Full(ReadyMask, SeatCount) && matchStartAt < 0)
        {
            matchStartAt = Time.unscaledTime; Debug.Log(caa.eei.aJS());
        }
    }
    void TickMatchRoom()
    {
        if (!IsHost || Phase != RoomPhase.Waiting) return;
        float now = Time.unscaledTime;
        // Losing a player disarms the countdown.
        if (!Teams.Full(ReadyMask, SeatCount)) { matchStartAt = -1; return; }
        // matchStartAt is set to the arming time, so the start fires on the next tick after it is
        // armed.
        if (matchStartAt > 0 && now >= matchStartAt) { matchStartAt = -1; StartMatch(); }
    }
    string MatchStatus => Phase == RoomPhase.Connecting ? caa.eei.aJT()
        : matchStartAt > 0 ? caa.eei.aID() : ReadyCount + caa.eei.bz() + SeatCount + caa.eei.aJs();

    // ===================== ROUTE-AWARE CONNECTION QUALITY =====================
    void ReceiveConnectionQuality(ulong sender, FastBufferReader reader)
    {
        // Clients accept quality only from server id 0 and at most 1024 bytes.
        if (IsHost || sender != 0 || reader.Length > 1024) return;
        try
        {
            reader.ReadValueSafe(out string serialized);
            var quality = JsonUtility.FromJson<ConnectionQualityState>(serialized);
            // Quality that fails the epoch, seat-count and host-seat check is dropped; missing
            // loss arrays become empty.
            if (quality == null || !quality.Valid(matchEpoch, SeatCount, HostSeat)) return;
            knownPings = quality.milliseconds;
            knownUpLoss = quality.upLossPermille ?? Array.Empty<int>();
            knownDownLoss = quality.downLossPermille ?? Array.Empty<int>();
            // Age it from this observer's own receive time.
            qualityReceivedAt = Time.unscaledTime;
        }
        catch (Exception) { }
    }
    void ResetConnectionQuality()
    {
        ResetPacketDiagnostics();
        // qualityReceivedAt of -100 makes the 4-second freshness check fail at once.
        knownPings = Array.Empty<int>(); qualitySentAt = 0; qualityReceivedAt = -100;
    }

    // ===================== VERIFIED PER-PLAYER PACKET LOSS =====================
    /// <summary>
    /// Unreliable probes carry unique sequence IDs, so each endpoint can report independent
    /// receipt of the other side's datagrams.
    /// </summary>
    public int PlayerDiagnosticLossPermille(int seat, bool toHost)
    {
        // -1 means unmeasured. The host seat and bots have no remote route to probe.
        if (seat < 0 || seat >= SeatCount || seat == HostSeat || (BotMask & Teams.Bit(seat)) != 0)
            return -1;
        // The host measures upload loss itself from its probe window, and reads download loss from
        // the client's report, which is used only if under 3 seconds old.
        if (IsHost)
        {
            if (!seats[seat].Connected || !peerProbes.TryGetValue(seats[seat].client, out var probe))
                return -1;
            if (!toHost)
            {
                if (Time.unscaledTime - probe.reportAt > 3f) return -1;
                return probe.reportedDown;
            }
            return probe.incoming.Read(Time.unscaledTime).Permille;
        }
        // A player measures its own download loss locally; everything else comes from the host's
        // quality broadcast, stale after 4 seconds, and -1 for a seat outside its array.
        if (!toHost && !IsWatcher && seat == LocalSeat)
            return hostProbes.Read(Time.unscaledTime).Permille;
        int[] knownLoss = toHost ? knownUpLoss : knownDownLoss;
        if (Time.unscaledTime - qualityReceivedAt > 4f || seat >= knownLoss.Length) return -1;
        return knownLoss[seat];
    }
    void TickPacketDiagnostics()
    {
        if (!Active || disposing || !worldReady || manager == null || !manager.IsListening) return;
        // A new epoch wipes probe history before sampling.
        if (probeEpoch != matchEpoch) ResetPacketDiagnostics();
        float now = Time.unscaledTime;
        if (now < probeAt) return;
        probeAt = now + ProbeInterval; probeSequence++;
        DiagnosticPacketWindow.Sample inbound = IsHost
            ? default : hostProbes.Read(now);
        // 20-byte payload: version, epoch and sequence as uint, then loss permille and sample
        // count as int; ReceivePacketDiagnostic requires exactly this length.
        var diagnostic = new FastBufferWriter(sizeof(uint) * 3 + sizeof(int) * 2,
            Allocator.Temp, -1);
        try
        {
            uint version = NetworkProtocol.Version;
            diagnostic.WriteValueSafe(in version); diagnostic.WriteValueSafe(in matchEpoch);
            diagnostic.WriteValueSafe(in probeSequence);
            int receiverLoss = inbound.Permille;
            diagnostic.WriteValueSafe(in receiverLoss); diagnostic.WriteValueSafe(in inbound.samples);
            if (IsHost)
            {
                // The host sends to seat clients and ready watchers without duplicates, and every
                // 5 seconds forgets probes whose last report is older than WaitingLogInterval.
                foreach (ulong player in SeatClients().Concat(readyWatchers).Distinct())
                    manager.CustomMessagingManager.SendNamedMessage(caa.eei.aIx(), player,
                        diagnostic, NetworkDelivery.Unreliable);
                if (now >= probeCleanupAt)
                {
                    probeCleanupAt = now + 5f;
                    staleProbeClients.Clear();
                    foreach (var entry in peerProbes)
                        if (now - entry.Value.reportAt > WaitingLogInterval) staleProbeClients.Add(entry.Key);
                    foreach (ulong client in staleProbeClients) peerProbes.Remove(client);
                }
            }
            else if (manager.IsConnectedClient)
                manager.CustomMessagingManager.SendNamedMessage(caa.eei.aIx(), NetworkManager.ServerClientId,
                    diagnostic, NetworkDelivery.Unreliable);
        }
        finally { diagnostic.Dispose(); }
    }
    void ReceivePacketDiagnostic(ulong sender, FastBufferReader reader)
    {
        // Anything but the exact 20-byte payload is dropped; the host accepts only seat clients
        // and ready watchers, and a client accepts only the server.
        if (disposing || !worldReady || reader.Length != sizeof(uint) * 3 + sizeof(int) * 2) return;
        if (IsHost ? (!readyWatchers.Contains(sender) && !SeatClients().Contains(sender))
            : sender != NetworkManager.ServerClientId) return;
        try
        {
            reader.ReadValueSafe(out uint version);
            reader.ReadValueSafe(out uint epoch);
            reader.ReadValueSafe(out uint sequence);
            reader.ReadValueSafe(out int permille);
            reader.ReadValueSafe(out int samples);
            if (version != NetworkProtocol.Version || epoch != matchEpoch
                || !ValidDiagnosticSample(permille, samples)) return;
            if (probeEpoch != matchEpoch) ResetPacketDiagnostics();
            float now = Time.unscaledTime;
            // A client only records which host sequence numbers arrived.
            if (!IsHost) { hostProbes.Observe(sequence, now); return; }
            if (!peerProbes.TryGetValue(sender, out var probe))
            {
                // The host tracks at most 64 senders.
                if (peerProbes.Count >= 64) return;
                peerProbes.Add(sender, probe = new PeerProbe());
            }
            probe.incoming.Observe(sequence, now);
            // The signed difference handles wraparound: with reportSequence 4294967295 and
            // sequence 1 the difference is 2, so the newer report replaces the old one.
            if (!probe.hasReport || (int)(sequence - probe.reportSequence) > 0)
            {
                probe.hasReport = true; probe.reportSequence = sequence; probe.reportAt = now;
                probe.reportedDown = permille;
            }
        }
        catch (Exception) { }
    }
    /// <summary>Fewer than eight samples means unmeasured (-1); more than 40 is malformed.</summary>
    internal static bool ValidDiagnosticSample(int permille, int samples)
    {
        // samples 5 with permille -1 is valid, samples 5 with permille 20 is not, and samples 12
        // with permille 1001 is not.
        return samples >= 0 && samples <= 40
            && (samples < 8 ? permille == -1 : permille >= 0 && permille <= 1000);
    }
    void ResetPacketDiagnostics()
    {
        // Clears host and client probe state and stamps the current epoch, so later probes from
        // older epochs are rejected.
        peerProbes.Clear(); hostProbes.Reset();
        probeSequence = 0; probeAt = probeCleanupAt = 0; probeEpoch = matchEpoch;
        knownUpLoss = knownDownLoss = Array.Empty<int>();
    }

    public int PartyTeamSize => partyTeamSize;
    public int PartyBots => partyBots;
}
}
