/*
 * Runs the host's side of remote spectators ("watchers") and keeps a match's victory window in
 * step between host, seats and watchers. The host holds a watcher in three sets that it fills in
 * order: watchers on connect, configuredWatchers once SendConfigToWatcher has sent the match
 * config, and readyWatchers once ReceiveWatchReady accepts that watcher's ready signal. Only ready
 * watchers get snapshots, looks and end results, and a late ready watcher gets the current start
 * and victory state when it arrives. The victory window is a fixed 20-byte message, and a client
 * accepts it only from the server. WatcherDisconnected and ClearWatchers remove ids from all three
 * sets together.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using Unity.Services.Multiplayer;
using UnityEngine;

namespace Torrinex {
public sealed partial class OnlineRoom : MonoBehaviour {
    /// <summary>
    /// The window is still handed out when its epoch is stale (default when none is stored), but
    /// the method returns true only for a window from the current matchEpoch.
    /// </summary>
    public bool TryVictoryWindow(out VictorySpotlight.Window window) {
        window = victoryWindow.GetValueOrDefault();
        return victoryWindow.HasValue && window.epoch == matchEpoch;
    }
    public void PublishVictoryWindow(int winner, int participants) {
        // Every condition must hold, including having no window yet, so at most one window is
        // published until victoryWindow is cleared.
        if (IsHost && !IsWatcher && World != null && World.Trials.Match.Finished && World.Trials.Match.Winner == winner &&
            manager != null && manager.IsListening && !victoryWindow.HasValue) {
            VictorySpotlight.Window window = new VictorySpotlight.Window{ epoch = matchEpoch, winner = winner, participants = participants, startedAt = VictoryClock };
            // An invalid window is not stored, so a later call with the same winner can try again.
            if (VictorySpotlight.Valid(window, matchEpoch, VictoryClock, SeatCount)) {
                // The window is stored before any send, so a repeat call fails the HasValue check
                // above.
                victoryWindow = window; PublishImportedRoster();
                // 20 bytes fit the payload exactly: uint epoch 4 + int winner 4 + int participants
                // 4 + double startedAt 8, the length ReceiveVictoryWindow requires.
                var writer = new FastBufferWriter(20, Allocator.Temp);
                try {
                    writer.WriteValueSafe(window.epoch); writer.WriteValueSafe(window.winner); writer.WriteValueSafe(window.participants); writer.WriteValueSafe(window.startedAt);
                    // One writer is reused for every seat and ready watcher, and the finally block
                    // disposes it even if a send throws.
                    foreach (var seat in SeatClients()) manager.CustomMessagingManager.SendNamedMessage(caa.eei.aIJ(), seat, writer, NetworkDelivery.ReliableSequenced);
                    // Watchers that are not ready yet get the window later through
                    // SendVictoryStateToWatcher when their ready signal arrives.
                    foreach (var id in readyWatchers) SendToWatcher(caa.eei.aIJ(), id, writer, NetworkDelivery.ReliableSequenced);
                } finally { writer.Dispose(); }
            }
        }
    }
    /// <summary>
    /// Brings one watcher up to the current victory state: it records the send time and a copy of
    /// the six cue slots, sends the window, then one message per stored cue, then the imported
    /// state. It does nothing when no window exists.
    /// </summary>
    void SendVictoryStateToWatcher(ulong watcher) {
        if (!victoryWindow.HasValue) return;
        VictoryStateSentAt = VictoryClock;
        VictoryStateEmotes = new int[6]; VictoryStateCueStarts = new double[6];
        // An empty cue slot is recorded as -1 for both the emote and the start time.
        for (int i = 0; i < 6; i++) { VictoryStateEmotes[i] = victoryCues[i]?.emote ?? -1; VictoryStateCueStarts[i] = victoryCues[i]?.startedAt ?? -1; }
        var window = victoryWindow.Value;
        using (var writer = new FastBufferWriter(20, Allocator.Temp)) {
            writer.WriteValueSafe(window.epoch); writer.WriteValueSafe(window.winner); writer.WriteValueSafe(window.participants); writer.WriteValueSafe(window.startedAt);
            SendToWatcher(caa.eei.aIJ(), watcher, writer, NetworkDelivery.ReliableSequenced);
        }
        foreach (var cue in victoryCues) if (cue.HasValue) using (var writer = new FastBufferWriter(20, Allocator.Temp)) { WriteVictoryCue(writer, cue.Value); SendToWatcher(caa.eei.aIK(), watcher, writer, NetworkDelivery.ReliableSequenced); }
        SendImportedStateToWatcher(watcher);
    }
    void ReceiveVictoryWindow(ulong sender, FastBufferReader reader) {
        // The message is dropped if this side is the host, the sender is not the server, a window
        // is already held, or the remaining payload is not exactly 20 bytes.
        if (IsHost || sender != NetworkManager.ServerClientId || victoryWindow.HasValue || reader.Length - reader.Position != 20) return;
        // The read order must match the write order used in PublishVictoryWindow and
        // SendVictoryStateToWatcher.
        reader.ReadValueSafe(out uint epoch); reader.ReadValueSafe(out int winner); reader.ReadValueSafe(out int participants); reader.ReadValueSafe(out double startedAt);
        var window = new VictorySpotlight.Window{ epoch=epoch, winner=winner, participants=participants, startedAt=startedAt };
        // The receive time is recorded even when CanRetain later rejects the window.
        VictoryWindowReceivedAt = VictoryClock;
        if (VictorySpotlight.CanRetain(window, matchEpoch, VictoryWindowReceivedAt, SeatCount)) { victoryWindow = window; VictoryWindowRetained = true; }
    }
    public double VictoryClock {
        get {
            bool listening = manager != null && manager.IsListening;
            // Server time is passed only while listening, and 0 otherwise. Unscaled local time is
            // always passed, so time scaling does not affect the clock.
            return victoryClock.Read(listening, listening ? manager.ServerTime.Time : 0,
                Time.unscaledTimeAsDouble);
        }
    }
    public bool IsWatcher { get => isWatcher; private set => isWatcher = value; }   // remote spectator
    public static bool Watching => Active && Instance.IsWatcher;
    /// <summary>
    /// A negative override means the default of 4. An override of 0 gives a cap of 0.
    /// </summary>
    static int WatcherCap => WatcherCapOverride < 0 ? 4 : WatcherCapOverride;
    public int WatcherCount => watchers.Count;
    public int ReadyWatcherCount => readyWatchers.Count;
    public long WatcherBytesSent { get => watcherBytesSent; private set => watcherBytesSent = value; }       // host-side counter
    public int WatcherSnapshotsSent { get => watcherSnapshotsSent; private set => watcherSnapshotsSent = value; }
    public int IgnoredWatcherMessages { get => ignoredWatcherMessages; private set => ignoredWatcherMessages = value; }
    public bool ReturnToWatchList { get => returnToWatchList; set => returnToWatchList = value; }              // Back from a finished watch goes here
    public string WatchedTitle => (watchHostName.Length > 0 ? watchHostName : caa.eei.ajx()) + caa.eei.ajY() + (watchGuestName.Length > 0 ? watchGuestName : caa.eei.ajy());
    public int WatchLeaver { get => watchLeaver; private set => watchLeaver = value; }
    /// <summary>
    /// Rotation rooms are always watchable. Other rooms need the room's setting, every guest's
    /// consent, and not being free play.
    /// </summary>
    public bool Watchable => RotationRoom || (roomAllowsWatchers && guestAllowsWatchers && !FreePlay);
    bool PrivacySettled {
        get {
            // In match rooms every connected remote seat must have reported its privacy, and the
            // room must also be full.
            if (MatchRoom) { foreach (int id in RemoteSeats()) if (seats[id].Connected && !seats[id].privacyKnown) return false; return RoomFull; }
            // A guest that never reports privacy counts as settled once it has been ready for more
            // than 2 seconds, so it cannot block forever.
            if (!guestPrivacyKnown) return GuestReady && Time.unscaledTime - guestReadyAt > 2f;
            return true;
        }
    }
    Dictionary<string, SessionProperty> QuickProperties() {
        // The quick tag always goes into the String1 slot. The player name is added only for
        // non-team rooms that allow watchers, with PropertyIndex.None.
        var p = new Dictionary<string, SessionProperty> { [caa.eei.ajZ()] =
            new SessionProperty(ActiveQuickTag, VisibilityPropertyOptions.Public, PropertyIndex.String1) };
        if (!TeamRoom && roomAllowsWatchers && PlayerIdentity.Valid(localPlayerName))
            p[caa.eei.ajz()] = new SessionProperty(localPlayerName, VisibilityPropertyOptions.Public,
                PropertyIndex.None);
        return p;
    }
    void SendPrivacy() => Send(caa.eei.aIU(), 0, new NetworkPrivacy { version = NetworkProtocol.Version,
        allowWatchers = (byte)(roomAllowsWatchers ? 1 : 0) }, NetworkDelivery.ReliableSequenced);
    void ReceivePrivacy(ulong sender, FastBufferReader reader) {
        // Only the host handles this, and only from a sender that holds a seat. A version mismatch
        // or failed read returns before anything changes, and also skips the disconnect check
        // below.
        int seat = SeatOf(sender); if (!IsHost || seat < 0) return;
        try {
            reader.ReadValueSafe(out NetworkPrivacy n);
            if (n.version != NetworkProtocol.Version) return;
            seats[seat].allowsWatchers = n.allowWatchers != 0; seats[seat].privacyKnown = true;
            guestAllowsWatchers = true;
            // This is recomputed over every connected remote seat. For example, seat 1 allowing
            // and seat 2 refusing gives false.
            foreach (int remote in RemoteSeats()) if (seats[remote].Connected && !seats[remote].allowsWatchers) guestAllowsWatchers = false;
            // guestPrivacyKnown follows only the legacy guest seat, whichever seat sent this
            // message.
            guestPrivacyKnown = seats[LegacyGuestSeat].privacyKnown;
        }
        catch (Exception) { return; }
        if (!Watchable) DisconnectWatchers(caa.eei.aKA());
    }
    void DisconnectWatchers(string reason) {
        if (manager == null || !manager.IsListening) return;
        // The loop runs over a copy because WatcherDisconnected removes ids from watchers while it
        // runs. Each id is cleared locally even when DisconnectClient throws.
        foreach (var id in watchers.ToArray()) {
            try { manager.DisconnectClient(id, reason); }
            catch (Exception e) { Debug.LogWarning(caa.eei.aKa() + e.GetType().Name); }
            WatcherDisconnected(id);
        }
    }
    void ChallengeTaken() {
        CommunityChallenges.Instance?.Taken(acceptingChallenge, acceptingName);
        Debug.Log(caa.eei.aKB() + acceptingChallenge);
        // The log uses the id before it is cleared.
        acceptingChallenge = null;
    }
    public List<WatchListing> WatchList => watchList;
    public bool WatchListLoading { get => watchListLoading; private set => watchListLoading = value; }
    public string WatchListError { get => watchListError; private set => watchListError = value; }
    public float WatchListUpdatedAt { get => watchListUpdatedAt; private set => watchListUpdatedAt = value; }
    public bool WatchListLimited { get => watchListLimited; private set => watchListLimited = value; }             // result may be incomplete
    public void Watch(Courtyard world, WatchListing listing) => RequestWatch(world, listing, null);
    public void WatchByCode(Courtyard world, string code) => RequestWatch(world, null, code);
    bool ValidateWatchRequest(Courtyard world, WatchListing listing, string code) {
        // Checks run in order, and each failing check shows its own menu feedback before returning
        // false.
        if (world?.Menu == null || disposing || GameMenu.ConfigurationLoading) return false;
        if (GameMenu.AccountRequired || !PlayFabAccount.Instance.SignedIn) { world.Menu.RequireAccount(); return false; }
        if (PartyService.Instance?.CanWatchMatch == false) { Error = caa.eei.aKb(); world.Menu.PartyNote(Error, caa.eei.hq()); return false; }
        if (listing != null) {
            if (string.IsNullOrWhiteSpace(listing.id)) return false;
            // current is null when the listing has left the refreshed list. Then only the
            // listing's own Full flag is checked.
            var current = WatchList.Find(entry => entry.id == listing.id);
            if (listing.Full || current?.Full == true) { Error = caa.eei.Tm(); world.Menu.ShowRoot(MenuPage.Watch); return false; }
        } else if (string.IsNullOrWhiteSpace(code) || code.Trim().Length < 4 || code.Trim().Length > 12 || !Array.TrueForAll(code.Trim().ToCharArray(), char.IsLetterOrDigit)) {
            Error = caa.eei.aKC(); world.Menu.PartyNote(Error, caa.eei.hq()); return false;
        }
        return true;
    }
    void PrepareWatcherWorld(Courtyard world) {
        // Seat 0 is the local wizard. Seats 1 and up take their primary input from it and are
        // driven by network binding.
        world.Wizard.input.primary = null;             // nothing sampled, nothing sent
        world.Wizard.input.binding = InputBinding.Network;
        for (int i = 1; i < world.Seats; i++) { var remote = world.Wizards[i].input; remote.primary = world.Wizard.input;
            remote.binding = InputBinding.Network; remote.trialChamber = world.Trials; }
        foreach (var wizard in world.Wizards) {
            // Every wizard becomes a network replica, and its camera, view and audio listener are
            // turned off, leaving SpectatorView as the only viewpoint.
            wizard.NetworkReplica = true; wizard.view.GetComponent<Camera>().enabled = false; wizard.view.enabled = false;
            var listener = wizard.view.GetComponent<AudioListener>(); if (listener != null) listener.enabled = false;
        }
        world.Ember.NetworkReplica = true;
        // The Ember body is kinematic with no collisions or interpolation, so only replicated
        // state moves it.
        world.Ember.Body.isKinematic = true; world.Ember.Body.detectCollisions = false;
        world.Ember.Body.interpolation = RigidbodyInterpolation.None;
        SpectatorView.Attach(world);
    }
    /// <summary>
    /// Five known reasons pass through unchanged and two are mapped to other text. Any reason
    /// containing the marker substring maps to one message, and everything else gets a generic
    /// message.
    /// </summary>
    string WatcherMessage(string reason) => reason == caa.eei.Tm() ? reason :
        reason == caa.eei.aKc() ? reason : reason == caa.eei.aKD() ? reason :
        reason == caa.eei.ajH() ? reason : reason == caa.eei.aKA() ? reason :
        reason == caa.eei.aiM() ? caa.eei.aKd() : reason == caa.eei.aiP() ? caa.eei.aKE() :
        reason.Contains(caa.eei.aiY()) ? caa.eei.aiz() : caa.eei.aJQ();
    void SendToWatcher(string name, ulong watcher, FastBufferWriter writer,
                       NetworkDelivery delivery) {
        // WatcherBytesSent is incremented on every call, so a writer sent to three watchers counts
        // its length three times.
        if (manager == null || !manager.IsListening) return;  // ending cleanup is already happening
        WatcherBytesSent += writer.Length;
        // Unreliable sequenced traffic goes through SendGameplay, and all other delivery goes
        // straight to named messages.
        if (delivery == NetworkDelivery.UnreliableSequenced) SendGameplay(name, watcher, writer, delivery);
        else manager.CustomMessagingManager.SendNamedMessage(name, watcher, writer, delivery);
    }
    void SendConfigToWatcher(ulong watcher) {
        // The config is sent once per connected watcher and only after the world is ready. The
        // configured-set check makes repeated calls do nothing.
        if (!IsHost || !worldReady || Config == null || configuredWatchers.Contains(watcher) ||
            !watchers.Contains(watcher)) return;
        using (var writer = new FastBufferWriter(32 * 1024, Allocator.Temp)) {
            // This overwrites the shared Config's epoch with NextJoinEpoch before it is
            // serialized.
            Config.matchEpoch = NextJoinEpoch;
            writer.WriteValueSafe(JsonUtility.ToJson(Config), false);
            // Fragmented delivery carries JSON of up to 32 KB. The watcher becomes configured only
            // after the send.
            SendToWatcher(caa.eei.aIm(), watcher, writer, NetworkDelivery.ReliableFragmentedSequenced);
            configuredWatchers.Add(watcher);
        }
    }
    void SendPendingWatcherConfigs() { foreach (var id in watchers.ToArray()) SendConfigToWatcher(id); }
    void ReceiveWatchReady(ulong sender, FastBufferReader reader) {
        // Messages out of order or repeated are counted as ignored. A version mismatch or failed
        // read further down is dropped without counting.
        if (!IsHost || !watchers.Contains(sender) || !configuredWatchers.Contains(sender) ||
            readyWatchers.Contains(sender)) { IgnoredWatcherMessages++; return; }
        try { reader.ReadValueSafe(out NetworkSignal n); if (n.version != NetworkProtocol.Version) return; }
        catch (Exception) { return; }
        // The watcher is marked ready before the catch-up sends, so broadcasts from here on
        // include it.
        readyWatchers.Add(sender);
        SendWatchInfo(sender);
        SendLooksToWatcher(sender);
        // Current state for late joiners: a watcher arriving mid-countdown or mid-round must see that phase,
        // not wait for the host's next transition.
        if (Phase == RoomPhase.Playing) { SendStartToWatcher(sender, matchEpoch); SendVictoryStateToWatcher(sender); }
        Debug.Log(caa.eei.aKe() + sender + caa.eei.aKF() + watchers.Count + caa.eei.aKf() + Phase);
    }
    void SendSignalToWatcher(string name, ulong watcher) {
        using (var writer = new FastBufferWriter(64, Allocator.Temp)) {
            writer.WriteValueSafe(new NetworkSignal { version = NetworkProtocol.Version });
            SendToWatcher(name, watcher, writer, NetworkDelivery.ReliableSequenced);
        }
    }
    void SendWatchInfo(ulong watcher) {
        var info = new NetworkWatchInfo { version = NetworkProtocol.Version,
            hostName = new FixedString64Bytes(localPlayerName ?? caa.eei.E()),
            guestName = new FixedString64Bytes(GuestReady ? remotePlayerName ?? caa.eei.E() : caa.eei.E()) };
        using (var writer = new FastBufferWriter(256, Allocator.Temp)) {
            writer.WriteValueSafe(info);
            SendToWatcher(caa.eei.aIS(), watcher, writer, NetworkDelivery.ReliableSequenced);
        }
    }
    void BroadcastWatchInfo() { if (IsHost) foreach (var id in readyWatchers) SendWatchInfo(id); }
    void SendLookToWatcher(ulong watcher, byte slot, string json) {
        // At most 4000 chars are sent, written as two bytes per char (8000 bytes plus a length
        // prefix), which fits the 8192-byte buffer.
        if (string.IsNullOrEmpty(json) || json.Length > 4000) return;
        using (var writer = new FastBufferWriter(8192, Allocator.Temp)) {
            writer.WriteValueSafe(slot); writer.WriteValueSafe(json, false);
            SendToWatcher(caa.eei.aIs(), watcher, writer, NetworkDelivery.ReliableSequenced);
        }
    }
    void SendLooksToWatcher(ulong watcher) {
        // The host's own look goes first, then each remote seat with a known look, then seat info
        // for every seat from 0 to SeatCount - 1.
        SendLookToWatcher(watcher, (byte)HostSeat, LocalLookJson());
        foreach (int seat in RemoteSeats()) if (seats[seat].lookJson != null)
            SendLookToWatcher(watcher, (byte)seat, seats[seat].lookJson);
        for (int seat = 0; seat < SeatCount; seat++)
            Send(caa.eei.aIu(), watcher, SeatInfo(seat), NetworkDelivery.ReliableSequenced);
    }
    void ForwardGuestLook() {
        if (IsHost) foreach (var id in readyWatchers) SendLookToWatcher(id, (byte)LegacyGuestSeat, remoteLookJson);
    }
    void SendStateToWatchers(NetworkWorldState state, NetworkWorldStateExtra extra,
                             NetworkWorldStateExtra extra2) {
        // This halves the watcher rate: calls 1, 3 and 5 return here, and calls 2, 4 and 6 send.
        // The counter does not advance while no watcher is ready.
        if (readyWatchers.Count == 0 || ++watcherSnapshotCounter % 2 != 0) return;
        using (var world = new FastBufferWriter(2048, Allocator.Temp))
        using (var seats = new FastBufferWriter(2048, Allocator.Temp))
        using (var extraSeats = new FastBufferWriter(2048, Allocator.Temp)) {
        world.WriteValueSafe(state);
        // The extra writers are filled only when seats exist for them, and the same SeatCount
        // conditions below decide whether they are sent.
        if (SeatCount > 2) seats.WriteValueSafe(extra); if (SeatCount > 4) extraSeats.WriteValueSafe(extra2);
        using (var cue = new FastBufferWriter(256, Allocator.Temp)) {
        var courtCue = CaptureCourtCue(state); cue.WriteValueSafe(courtCue);
        // For each watcher the court cue is sent before the world snapshot.
        foreach (var id in readyWatchers) {
            SendToWatcher(caa.eei.aIM(), id, cue, NetworkDelivery.UnreliableSequenced);
            SendToWatcher(caa.eei.aIp(), id, world, NetworkDelivery.UnreliableSequenced);
            WatcherSnapshotsSent++;
            if (SeatCount > 2) SendToWatcher(caa.eei.aIV(), id, seats, NetworkDelivery.UnreliableSequenced);
            if (SeatCount > 4) SendToWatcher(caa.eei.aIV(), id, extraSeats, NetworkDelivery.UnreliableSequenced);
            // Seats 3 through ExtraPairs each get a fresh body per watcher, using default state
            // when there is no simulation.
            for (int seat = 3; seat <= ExtraPairs; seat++) using (var body = new FastBufferWriter(2048, Allocator.Temp)) {
                NetworkWorldStateExtra value = simulation == null ? default : simulation.LatestExtra(seat);
                body.WriteValueSafe(EnergyFor(value, -1, false, SpectatorEnergyVisible));
                SendToWatcher(caa.eei.aIV(), id, body, NetworkDelivery.UnreliableSequenced);
            }
        } } } }
    void SendTuningToWatchers(FastBufferWriter writer) {
        // Configured watchers that are not ready yet also get tuning, so they are current when
        // they become ready.
        foreach (var id in configuredWatchers)
            SendToWatcher(caa.eei.aIN(), id, writer, NetworkDelivery.ReliableFragmentedSequenced);
    }
    // Broadcast the current round's epoch (prospective when between rounds), not a per-watcher counter.
    void SendStartToWatcher(ulong watcher, uint epoch) {
        using (var writer = new FastBufferWriter(64, Allocator.Temp)) {
            writer.WriteValueSafe(new NetworkMatchStart { version = NetworkProtocol.Version, epoch = epoch });
            SendToWatcher(caa.eei.aIo(), watcher, writer, NetworkDelivery.ReliableSequenced);
        }
    }
    /// <summary>
    /// matchEpoch + 1 is the epoch of the round about to start.
    /// </summary>
    void SendStartToWatchers() { foreach (var id in readyWatchers) SendStartToWatcher(id, matchEpoch + 1); }
    void SendStopToWatchers() {
        // Stop goes to every connected watcher, ready or not, and only while the manager is
        // listening.
        if (manager != null && manager.IsListening) foreach (var id in watchers)
            SendSignalToWatcher(caa.eei.aIQ(), id);
    }
    void SendEndToWatchers(int leaver) {
        if (!IsHost || World == null || readyWatchers.Count == 0) return;
        // Only duel scores 0 and 1 are sent. The winner and the leaver are narrowed to sbyte.
        var finish = new NetworkWatchEnd { version = NetworkProtocol.Version, hostScore = World.Trials.DuelScore[0],
            guestScore = World.Trials.DuelScore[1], winner = (sbyte)World.Trials.Match.Winner, leaver = (sbyte)leaver };
        using (var writer = new FastBufferWriter(64, Allocator.Temp)) { writer.WriteValueSafe(finish);
            foreach (var id in readyWatchers) SendToWatcher(caa.eei.aIT(), id, writer, NetworkDelivery.ReliableSequenced); }
    }
    void WatcherDisconnected(ulong id) {
        // The id leaves all three sets, so if it reconnects it starts again from config.
        watchers.Remove(id); readyWatchers.Remove(id); configuredWatchers.Remove(id);
        Debug.Log(caa.eei.aKG() + id + caa.eei.aKF() + watchers.Count);
    }
    /// <summary>
    /// This also resets the snapshot counter and the forwarded guest look.
    /// </summary>
    void ClearWatchers() { watchers.Clear(); readyWatchers.Clear(); configuredWatchers.Clear(); watcherSnapshotCounter = 0; remoteLookJson = null; }
}
}
