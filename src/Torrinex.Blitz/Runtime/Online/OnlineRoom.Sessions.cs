/*
 * Runs an online room's session lifecycle: it joins rotation rounds as a player or a watcher,
 * relaunches a remote game after a configuration refresh, tears connections down, handles leaving,
 * publishes the room's listing and applies seat looks received over the network. Disconnect is the
 * central teardown path. Depending on phase, role and error, it keeps the post-match state,
 * concludes the match early, or unwinds everything: it tells peers, detaches session and manager
 * events, shuts down the network manager and restores offline state. The generation counter that
 * Disconnect increments lets pending async work, such as RelaunchRemote, notice that its room is
 * gone.
 */
using System;
using System.Threading.Tasks;
using Unity.Netcode;
using Unity.Services.Multiplayer;
using UnityEngine;

namespace Torrinex
{
    public sealed partial class OnlineRoom : MonoBehaviour
    {
        // ----------------------------------------------------------------
        // Rotation rounds: join the round's room as a player or a watcher.
        // ----------------------------------------------------------------
        internal async void StartRotationRound(Courtyard world, PartyRotation rotation, bool watch)
        {
            // A round starts only from the offline phase, with a world and a rotation whose
            // Valid() check passes, so it never starts on top of a live connection.
            if (Phase != RoomPhase.Offline || world == null || !rotation.Valid()) return;
            // The rotation's session, seat roster and start time are recorded before branching, so
            // the watch path and the play path begin from the same rotation state.
            rotationPending = true;
            rotationSession = rotation.session;
            rotationRoster = RotationSeatRoster(rotation);
            rotationStartAt = -1f;
            if (watch)
            {
                await Watch(world, null, rotation.room, null);
                // ReturnToWatchList is cleared only after Watch has finished.
                ReturnToWatchList = false;
                return;
            }
            Quick = false;
            IsWatcher = false;
            partyRequested = roomAllowsWatchers = true;
            // Joins as a non-quick party player in a room that allows watchers, using the
            // Colosseum protocol and the world's purist tuning.
            await Begin(world, false, world.tuning.purist, rotation.room, null, NetworkProtocol.Colosseum, 2);
        }

        async Task RelaunchRemote(ControlScheme scheme)
        {
            // The generation is captured before the await. If Disconnect runs during the refresh,
            // it increments the counter, the comparison fails and no launch happens.
            int started = generation;
            await GameConfiguration.Refresh(scheme);
            if (started != generation || World == null || !Active) return;
            GameSession.Launch(World, Activity, scheme, SecondPlayerMode.Remote);
        }

        // ----------------------------------------------------------------
        // Disconnection.
        // ----------------------------------------------------------------
        async Task Disconnect(string error)
        {
            // Repeated calls during teardown, or once already offline, do nothing.
            if (disposing || Phase == RoomPhase.Offline) return;
            // Because of short-circuit evaluation, InterruptRotationRound runs only after first
            // go, with an error and an accepted connection start.
            bool rotationEnded = !BeforeFirstGo && !ConnectionStartRejected && !string.IsNullOrEmpty(error) && InterruptRotationRound();
            if (rotationEnded)
            {
                PartyService.Instance?.RotationConnectionEnded(rotationSession);
                error = caa.eei.BxG();
            }
            // For an ordinary errored disconnect, KeepPostMatchOnDisconnect can keep the
            // post-match state and stop teardown here.
            if (!rotationEnded && !ConnectionStartRejected && !string.IsNullOrEmpty(error) && KeepPostMatchOnDisconnect(error))
                return;
            // A match that has already concluded and then loses its connection with an error keeps
            // its state instead of leaving.
            if (!rotationEnded && !ConnectionStartRejected && Phase == RoomPhase.Concluded && !string.IsNullOrEmpty(error))
                return;
            // A competitive player who loses the connection mid-match gets a concluded match
            // rather than an immediate teardown.
            if (!BeforeFirstGo && !rotationEnded && !ConnectionStartRejected && !IsWatcher && !string.IsNullOrEmpty(error) &&
                Phase == RoomPhase.Playing && !Casual && World != null && !World.Trials.Match.Finished)
            {
                if (!IsHost)
                {
                    // On a client, every seat except the local one is parked as departed.
                    for (int i = 0; i < SeatCount; i++)
                    {
                        if (i != LocalSeat)
                            ParkDepartedSeat(i);
                    }
                }
                if (!IsHost && TeamRoom)
                {
                    // In a client team room, the team opposite the host's team wins. The second
                    // argument is true when the local player is on that winning team.
                    int teamB = Teams.Other(Teams.TeamOf(HostSeat));
                    ConcludeEarly(teamB, LocalTeam == teamB);
                }
                else
                {
                    ConcludeByForfeit();
                }
                // This runs after concluding so the post-match state is kept; its return value is
                // ignored here.
                KeepPostMatchOnDisconnect(error);
                return;
            }
            // A watcher whose stream ends after the match has finished stops the playback
            // simulation and marks the room concluded instead of leaving.
            if (!rotationEnded && !ConnectionStartRejected && IsWatcher && !string.IsNullOrEmpty(error) &&
                Phase == RoomPhase.Playing && World != null && World.Trials.Match.Finished)
            {
                if (simulation != null)
                {
                    simulation.Stop();
                    Destroy(simulation);
                    simulation = null;
                }
                Phase = RoomPhase.Concluded;
                Debug.Log("[Multiplayer] Transmisión finalizada con una partida ya concluida: " + error);
                return;
            }
            // The activity ends with one of three outcome values: watcher, no error, or error.
            GameAnalytics.EndActivity(IsWatcher ? caa.eei.bzv() : string.IsNullOrEmpty(error) ? caa.eei.bzV() : caa.eei.bzu());
            if (BeforeFirstGo)
            {
                RankedMatch.CancelBeforeKickoff(World?.GetComponent<MatchExperience>()?.Report?.id);
            }
            ReportAbandonedMatch(error);
            // Startup failure is reported only for match rooms that never reached play. An empty
            // error gets a default message.
            if (MatchRoom && (BeforeFirstGo || Phase == RoomPhase.Connecting || Phase == RoomPhase.Waiting))
                PartyService.Instance?.MatchStartupFailed(string.IsNullOrEmpty(error) ? "No pudimos entrar." : error);
            // disposing is set before the first await, so re-entrant Disconnect calls return at
            // the top. The generation increment invalidates pending continuations.
            disposing = true;
            generation++;
            serviceConnection?.Cancel();
            Error = error;
            relayNetwork?.Close();
            // remote is computed before the state below is cleared, because it decides later how
            // the room is restored.
            bool remote = GameSession.SessionPlayers == SecondPlayerMode.Remote || World != null && World.SecondPlayer == SecondPlayerMode.Remote;
            Phase = RoomPhase.Leaving;
            if (simulation != null)
            {
                simulation.Stop();
                Destroy(simulation);
                simulation = null;
            }
            try
            {
                // A listening player sends a stop signal carrying the protocol version. The host
                // sends it to each seat client; a client sends it to server id 0, and only while
                // connected.
                if (!IsWatcher && manager != null && manager.IsListening)
                {
                    NetworkSignal value = new NetworkSignal { version = NetworkProtocol.Version };
                    if (IsHost)
                    {
                        foreach (ulong client in SeatClients())
                            Send(caa.eei.aIQ(), client, value, NetworkDelivery.ReliableSequenced);
                    }
                    else if (manager.IsConnectedClient)
                    {
                        Send(caa.eei.aIQ(), 0ul, value, NetworkDelivery.ReliableSequenced);
                    }
                }
                if (IsHost)
                    SendStopToWatchers();
                if (session != null)
                {
                    // Handlers are detached and the field is cleared before disposal, so session
                    // events raised during deletion no longer reach this room.
                    session.Deleted -= SessionEnded;
                    session.RemovedFromSession -= SessionEnded;
                    session.SessionHostChanged -= HostChanged;
                    session.Network.StartFailed -= relayStartFailure;
                    session.Network.StateChanged -= relayStateChange;
                    ISession closing = session;
                    session = null;
                    Task dispose = DisposeSession(closing);
                    // Waits at most 4 seconds for disposal. A slower disposal keeps running
                    // unobserved, and only a fault already recorded is logged.
                    await Task.WhenAny(dispose, Task.Delay(4000));
                    if (dispose.IsFaulted)
                        Debug.LogWarning("[Multiplayer] Session delete failed.");
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Multiplayer] Could not delete the session: " + ex.GetType().Name);
            }
            if (manager != null)
            {
                await Task.Yield();
                manager.OnServerStarted -= RegisterMessages;
                manager.OnClientStarted -= RegisterMessages;
                manager.OnClientConnectedCallback -= Connected;
                manager.OnClientDisconnectCallback -= Disconnected;
                manager.OnTransportFailure -= TransportFailed;
                manager.Shutdown();
                // Shutdown is polled for at most one second of real time, then the manager object
                // is destroyed whether or not shutdown has completed.
                float deadline = Time.realtimeSinceStartup + 1f;
                while (manager != null && manager.ShutdownInProgress && Time.realtimeSinceStartup < deadline)
                    await Task.Yield();
                if (manager != null)
                    Destroy(manager.gameObject);
                manager = null;
            }
            transport = null;
            impairment = null;
            relayNetwork = null;
            localPlayerName = "";
            ResetSeats();
            worldReady = gotConfig = false;
            Phase = RoomPhase.Offline;
            Code = "";
            // disposing is cleared only after the phase is back to Offline.
            disposing = false;
            roomTimeOfDay = -1;
            if (World != null)
                World.RefreshTimeOfDay();
            ResetConnectionQuality();
            ClearWatchers();
            ResetListing();
            // The watcher flag is saved before it is cleared, because it picks the menu page and
            // the log text below.
            bool isWatcher = IsWatcher;
            IsWatcher = false;
            watchSessionId = null;
            acceptingChallenge = null;
            // Quick mode survives teardown only when a quick search is set to resume.
            if (!resumeQuickSearch)
                Quick = false;
            Application.runInBackground = previousBackground;
            // When the application is quitting, cleanup stops here without touching GameSession or
            // menus.
            if (quitting) return;
            if (remote)
            {
                // Remote play restores the settings saved before going online, queues the duel
                // activity at home and reloads the ruleset.
                GameSession.PendingPhysics = previousPhysics;
                GameSession.PendingPracticeStats = previousPreview ? new Vector3?(previousStats) : null;
                GameSession.SessionScheme = previousScheme;
                GameSession.SessionPlayers = SecondPlayerMode.Off;
                GameSession.PendingActivity = TrialChamber.DuelIndex;
                GameSession.PendingHome = true;
                Ruleset.Reload();
            }
            else
            {
                ReturnToWatchList = false;
                if (World != null)
                    World.Menu.ShowRoot(isWatcher ? MenuPage.LocalSpectate : MenuPage.NetworkMultiplayer);
            }
            Debug.Log("[Multiplayer] Sala cerrada a " + (isWatcher ? caa.eei.bzY() : ""));
        }

        // ----------------------------------------------------------------
        // Leaving a session via the X button or key.
        // ----------------------------------------------------------------
        async void LeaveClicked()
        {
            // With no connection, teardown or search in progress, leaving just cancels quick mode
            // and shows the online menu.
            if (Phase == RoomPhase.Offline && !disposing && !Searching)
            {
                Quick = false;
                resumeQuickSearch = false;
                ShowOnline();
                return;
            }
            await Leave("");
        }

        async Task PublishListing(ISession target, string tag, string summary, string key)
        {
            try
            {
                IHostSession host = target.AsHost();
                // In match rooms, the session is private unless the tag is the live spectating
                // tag.
                if (MatchRoom) host.IsPrivate = tag != Spectating.LiveTag;
                host.SetProperty(
                    caa.eei.bzy(),
                    new SessionProperty(target.Id, VisibilityPropertyOptions.Public, PropertyIndex.String2));
                host.SetProperty(
                    caa.eei.ajZ(),
                    new SessionProperty(tag, VisibilityPropertyOptions.Public, PropertyIndex.String1));
                if (summary != null)
                    host.SetProperty(
                        caa.eei.Bs(),
                        new SessionProperty(summary, VisibilityPropertyOptions.Public));
                // The session id, tag and optional summary are saved together in one call.
                await host.SavePropertiesAsync();
                // If the room's session changed during the save, the result is not recorded
                // against the current room.
                if (target != session) return;
                if (publishedTag != tag) Debug.Log("[Multiplayer] Listado denegado (" + tag);
                publishedTag = tag;
                publishedKey = key;
                // The listing is refreshed after 60 seconds. The next publish may come 1.5 seconds
                // after success, or 5 seconds after a failure.
                listingRefreshAt = Time.unscaledTime + 60f;
                nextListingAt = Time.unscaledTime + 1.5f;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Multiplayer] No se pudo preparar o guardar el listado (" + ex.GetType().Name + "): " + ex.Message);
                nextListingAt = Time.unscaledTime + 5f;
            }
            finally
            {
                // Clears the in-progress flag on both success and failure.
                publishingListing = false;
            }
        }

        // ----------------------------------------------------------------
        // Shared loadouts: a seat's look as sent by its owner, by the host
        // for another seat, or to a watcher.
        // ----------------------------------------------------------------
        async void ReceiveLook(ulong sender, FastBufferReader reader)
        {
            // The host maps the sender's client id to a seat. A client accepts only server id 0,
            // as the host seat. Anything else gives -1 and is dropped.
            int seat = IsHost ? SeatOf(sender) : sender == 0 ? HostSeat : -1;
            if (seat < 0 || reader.Length > 4096) return;
            try
            {
                reader.ReadValueSafe(out string json);
                // The host stores and re-shares only JSON of up to 4000 characters, and it
                // forwards the legacy guest seat's look separately.
                if (IsHost && json != null && json.Length <= 4000)
                {
                    seats[seat].lookJson = json;
                    if (seat == LegacyGuestSeat)
                    {
                        remoteLookJson = json;
                        ForwardGuestLook();
                    }
                    ShareLooks(seat);
                }
                // On the host, only the legacy guest seat is primary; on a client, the host's look
                // is always primary.
                bool primary = IsHost ? seat == LegacyGuestSeat : true;
                await ApplyLook(json, World != null ? World.Seat(seat) : null, seat, primary);
            }
            catch (Exception)
            {
            }
        }

        async void ReceiveSeatLook(ulong sender, FastBufferReader reader)
        {
            // Only clients accept this message, only from server id 0, and only with a world to
            // apply it to.
            if (IsHost || sender != 0 || reader.Length > 8192 || World == null) return;
            try
            {
                reader.ReadValueSafe(out byte seat);
                reader.ReadValueSafe(out string json);
                // Out-of-range seats and the local seat are ignored, so the local player's own
                // look is never overwritten.
                if (seat >= World.Seats || seat == LocalSeat) return;
                await ApplyLook(json, World.Seat(seat), seat, false);
            }
            catch (Exception)
            {
            }
        }

        async void ReceiveWatchedLook(ulong sender, FastBufferReader reader)
        {
            // Only watchers accept this message, and only from server id 0.
            if (!IsWatcher || sender != 0 || reader.Length > 8192) return;
            try
            {
                reader.ReadValueSafe(out byte seat);
                reader.ReadValueSafe(out string json);
                if (World == null || seat >= World.Seats) return;
                await ApplyLook(json, World.Seat(seat), seat, false);
            }
            catch (Exception)
            {
            }
        }
    }
}
