using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Newtonsoft.Json;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Core;
using Unity.Services.Authentication;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Torrinex
{
    public sealed partial class OnlineRoom : MonoBehaviour
    {
        void Send<T>(string name, ulong recipient, T value, NetworkDelivery delivery) where T : unmanaged, INetworkSerializeByMemcpy
        {
            if (manager == null || !manager.IsListening || recipient == ulong.MaxValue) return;
            using (var writer = new FastBufferWriter(2048, Allocator.Temp))
            {
                writer.WriteValueSafe(value);
                if (delivery == NetworkDelivery.UnreliableSequenced) SendGameplay(name, recipient, writer, delivery);
                else manager.CustomMessagingManager.SendNamedMessage(name, recipient, writer, delivery);
            }
        }
        void SendGameplay(string name, ulong recipient, FastBufferWriter writer, NetworkDelivery delivery)
        {
            if (impairment != null) impairment.Enqueue(name, recipient, writer, delivery);
            else manager.CustomMessagingManager.SendNamedMessage(name, recipient, writer, delivery);
        }
        public void SendAuditPing(uint sequence)
        {
            if (!PerformanceAudit.Active || !Playing || IsWatcher) return;
            // Unreliable, on purpose: a suppressed or late ping must drop, never
            // turn retransmission into apparent host input latency.
            var ping = new NetworkAuditPing { sequence = sequence, sentAt = Time.realtimeSinceStartupAsDouble };
            PerformanceAudit.PacketEvent("client", sequence, ping.sentAt, 0);
            Send(NetworkProtocol.AuditPing, IsHost ? guestId : 0, ping, NetworkDelivery.UnreliableSequenced);
        }
        void ReceiveAuditPing(ulong sender, FastBufferReader reader)
        {
            if (!PerformanceAudit.Active || sender != (IsHost ? guestId : 0UL)) return;
            reader.ReadValueSafe(out NetworkAuditPing ping);
            Send(NetworkProtocol.AuditPong, sender, ping, NetworkDelivery.UnreliableSequenced);
        }
        void ReceiveAuditPong(ulong sender, FastBufferReader reader)
        {
            if (!PerformanceAudit.Active || sender != (IsHost ? guestId : 0UL)) return;
            reader.ReadValueSafe(out NetworkAuditPing ping);
            PerformanceAudit.PacketEvent("pong", ping.sequence, ping.sentAt,
                (Time.realtimeSinceStartupAsDouble - ping.sentAt) * 1000d);
        }

        void ReceiveInput(ulong sender, FastBufferReader reader)
        {
            int index = SeatOf(sender);
            if (!IsHost || !Playing || index < 0 || !seats[index].onField || !worldReady || World.Seats <= index) return;
            var seat = seats[index];
            var queue = seat.commands;
            var localWizard = World.Wizards[index];

            // Foreign bytes are data, not trusted Unity objects/references → any
            // malformed read is simply dropped and the connection keeps living.
            try
            {
                reader.ReadValueSafe(out int count);
                if (count < 1 || count > 8) return;
                for (int i = 0; i < count; i++)
                {
                    reader.ReadValueSafe(out NetworkInputFrame input);
                    if (!input.Valid)
                    {
                        PerformanceAudit.PacketEvent("input reject", input.sequence, input.sentAt, 1);
                        continue;
                    }
                    if (input.epoch != matchEpoch || !NetworkProtocol.Newer(input.sequence, seat.lastQueued)) continue;
                    // The aim ORIGIN is client-claimed, but bounded against the
                    // wizard's own simulated position so forging another anchor
                    // stays unavailable.
                    if ((input.aimOrigin - localWizard.transform.position).sqrMagnitude > 120f * 120f)
                    {
                        PerformanceAudit.PacketEvent("input reject", input.sequence, input.sentAt, 3);
                        continue;
                    }
                    PerformanceAudit.PacketEvent("input receive", input.sequence, input.sentAt, 0);

                    // Overflow: drop the OLDEST frame.
                    if (queue.Count >= 64) queue.Dequeue();
                    queue.Enqueue(input);
                    seat.lastQueued = input.sequence;
                }
                // Measured only on seat 1's frames.
                if (PerformanceAudit.Active && index == 1)
                {
                    double now = Time.realtimeSinceStartupAsDouble;
                    InputGapForAudit = auditLastInputAt > 0 ? (now - auditLastInputAt) * 1000 : 0;
                    auditLastInputAt = auditInputAt = now;
                }
                // Inbound input is the heartbeat; notice a RETURN from a timeout here,
                // not on the next coarse poll.
                seat.inputReceivedAt = Time.unscaledTime;
                seat.timedOut = false;
            }
            catch (System.Exception error)
            {
                Debug.LogWarning("Torrinex malformed online input ignored: " + error.GetType().Name);
            }
        }

        // The authoritative snapshot sent to guests.
        NetworkWorldState Capture()
        {
            uint wellMask = 0;
            for (int i = 0; i < World.Trials.Wells.Count && i < 32; i++)
                if (World.Trials.Wells[i].Available) wellMask |= 1u << i;
            var state = simulation != null ? simulation.Latest : default;
            state.epoch = matchEpoch; state.kickoffPreparing = (byte)(PreparingKickoff ? 1 : 0);
            for (int i = 0; i < World.Trials.Wells.Count && i < 32; i++) state.wellCooldowns.Set(i, World.Trials.Wells[i].CooldownRemaining);
            // Server residence of the newest measured input.
            state.hostResidenceMs = PerformanceAudit.Active && auditInputAt > 0
                ? (float)((Time.realtimeSinceStartupAsDouble - auditInputAt) * 1000) : 0;
            state.hostScore = World.Trials.DuelScore[0]; state.guestScore = World.Trials.DuelScore[1];
            state.wellMask = wellMask; state.kickoffRemaining = World.Trials.KickoffRemaining;
            state.goalSpeed = World.Trials.LastGoalSpeed; state.matchRemaining = World.Trials.Match.Remaining;
            state.overtimeElapsed = World.Trials.Match.OvertimeElapsed; state.matchFlags = World.Trials.Match.Flags;
            state.matchWinner = (sbyte)World.Trials.Match.Winner; state.cueId = World.Trials.NetworkCueId;
            return state;
        }

        // Guest side: reconcile toward the host's authoritative snapshot.
        void ReceiveState(ulong sender, FastBufferReader reader)
        {
            if (IsHost || sender != NetworkManager.ServerClientId || !worldReady || Phase != RoomPhase.Playing) return;
            // Foreign bytes: any malformed read is dropped.
            try
            {
                reader.ReadValueSafe(out NetworkWorldState state);
                if (state.epoch != matchEpoch || !NetworkProtocol.Newer(state.tick, lastSnapshot) ||
                    !NetworkProtocol.Finite(state.ember.position)) return;
                lastSnapshot = state.tick;
                if (state.echoedSentAt > 0)
                    PingMilliseconds = Mathf.Clamp((int)((Time.realtimeSinceStartupAsDouble - state.echoedSentAt) * 1000), 0, 9999);

                if (!TeamRoom && !World.PersonalCommons) { DeliverSnapshot(state, default(NetworkWorldStateExtra), default(NetworkWorldStateExtra)); return; }

                // Team or personal commons: buffer this half and let TryDeliver
                // complete it.
                halfState = state;
                haveHalfState = true;
                TryDeliver();
            }
            catch (System.Exception error)
            {
                Debug.LogWarning("Torrinex malformed online snapshot ignored: " + error.GetType().Name);
            }
        }


        void ReceiveStop(ulong sender, FastBufferReader reader)
        {
            if (IsHost)
            {
                int seat = SeatOf(sender);
                if (seat >= 0) SeatLeft(seat, "Off the field: that guest left on purpose.");
            }
            else if (sender == NetworkManager.ServerClientId)
            {
                Leave(IsWatcher ? "The host ended the session." : "Off the field: your opponent ended the match.");
            }
        }
        // The engine tells us a peer dropped.
        void Disconnected(ulong id)
        {
            if (quitting || disposing || !Active || manager == null) return;
            if (IsHost && watchers.Contains(id)) { WatcherDisconnected(id); return; }
            if (IsHost)
            {
                int seat = SeatOf(id);
                if (seat >= 0)
                {
                    Debug.Log("Torrinex online: seat " + seat + " disconnected (" + manager.DisconnectReason);
                    SeatLeft(seat, "Off the field: that guest left on purpose.");
                }
            }
            else if (id == manager.LocalClientId)
            {
                string reason = manager.DisconnectReason ?? "Disconnected";
                Debug.Log("Torrinex online: disconnected (" + reason);
                if (!IsHost && acceptingChallenge != null && reason == "Host disconnected")
                { ChallengeTaken(); Leave("staying in your current room."); return; }
                string message = IsWatcher ? WatcherMessage(reason)
                    : reason == ConnectionApprovalHandler.AuthRejected || reason == "Host disconnected" || reason == "no resume identity"
                        ? reason
                        : reason.Contains("took too long to answer") ? "Off the field: your opponent ended the match." : "Off the field: your opponent left on purpose.";
                Leave(message);
            }
        }

        void TransportFailed()
        {
            if (!quitting && !disposing && Active) Leave("Connection lost.");
        }

        // The session went away: leave with the message for this role.
        void SessionEnded()
        {
            if (!quitting && !disposing && Active)
                Leave(IsHost ? "The lobby was closed." : IsWatcher ? "The host ended the session." : "Off the field: your opponent ended the match.");
        }

        // The session changed host: leave the room.
        void HostChanged(string hostId)
        {
            if (quitting || disposing || !Active) return;
            Leave(IsWatcher ? "The host ended the session." : "Off the field: your opponent ended the match.");
        }

        void ReportAbandonedMatch(string error)
        {
            // Neither a watcher (no report of its own) nor a match that hadn't started or was already decided.
            if (IsWatcher || BeforeFirstGo || Phase != RoomPhase.Playing || FreePlay || World == null || World.Trials.Match.Finished) return;
            var experience = World.GetComponent<MatchExperience>();
            var report = experience?.Report;
            if (report == null || report.complete || (TeamRoom && !RankedMatch.TeamReports)) return;

            // Each client judges ITS OWN departure, so the seat is read from
            // THIS process.
            int playerSeat = TeamRoom ? LocalTeam : experience.LocalSlot;
            RankedMatch.SetLocalSlot(playerSeat);

            if (string.IsNullOrEmpty(error)) RankedMatch.NotifyLeaving();
            RankedMatch.Abandoned(report, string.IsNullOrEmpty(error) ? playerSeat : 1 - playerSeat, Tuned);
        }
        // A guest leaving a running team match whose team still has other players on the field.
        public bool LeavingKeepsTeamPlaying => TeamRoom && !IsHost && Phase == RoomPhase.Playing && World != null && !World.Trials.Match.Finished
            && Teams.TeamMembers(World.FieldMaskFromSimulation() & ~BotMask, SeatCount, LocalTeam) > 1;

        public void ForfeitMatch()
        {
            if (IsWatcher || BeforeFirstGo || Phase != RoomPhase.Playing || FreePlay || World == null || World.Trials.Match.Finished || LeavingKeepsTeamPlaying)
            { LeaveRoom(); return; }
            RankedMatch.NotifyLeaving();
            if (IsHost) { FinishExplicitForfeit(LocalSeat); return; }
            if (manager != null && manager.IsConnectedClient) Send(NetworkProtocol.ForfeitRequest, NetworkManager.ServerClientId, new NetworkForfeitRequest{ version = NetworkProtocol.Version, epoch = matchEpoch }, NetworkDelivery.ReliableSequenced);
            ConcludeEarly(Teams.Other(LocalTeam), false);
        }
        void ConcludeByForfeit()
        {
            int loser = LocalTeam;
            SendEndToWatchers(1 - loser);
            ConcludeEarly(loser, true);
        }
        public bool Concluded => Phase == RoomPhase.Concluded;
        public bool WorldReady => worldReady;

        // Leaves the room and resumes the quick search afterwards.
        public void LeaveAndFindMatch()
        {
            resumeQuickSearch = true;
            LeaveRoom();
        }
        public async void LeaveRoom() => await Leave("leaving the room.");
        public async Task Leave(string error = "")
        {
            if (IsHost && Active && Phase == RoomPhase.Playing && !IsWatcher && session != null && manager != null && manager.IsListening)
            {
                Send(NetworkProtocol.MatchEnd, ulong.MaxValue, new NetworkMatchEnd
                {
                    version = NetworkProtocol.Version, epoch = matchEpoch, tick = NetworkProtocol.TickIndex,
                    winner = (sbyte)(LocalSeat == 0 ? 1 : 0), forfeit = 0
                }, NetworkDelivery.ReliableSequenced);
                manager.Shutdown();
                NotifyRosterWatchers();
            }
            ResetImportedVictory();
            worldReady = false;
#if LEFT_OUT_UNKNOWN // these five classes stand nowhere in the tree, and nothing says what they hold
            TeamPalette.ReuseTables();
            SpellArrangement.ReuseTables();
            SpellbookClaim.ReuseTables();
            DeltaDisplay.Claim?.UnlockNextMaster();
            WandCurrencyAdapter.ReuseNextInstance?.UnlockNextMaster();
#endif
            if (!Online.HandoffActive) RankedMatch.SetLocalTeam(0);
            if (serviceConnection != null) { serviceConnection.Cancel(); serviceConnection.Dispose(); serviceConnection = null; }
            if (!Active) { await GoToMenu(error); return; }
            Active = false;

            if (manager != null) manager.Shutdown();
            Playing = false;
            watchers.Clear();
            readyWatchers.Clear();
            importedRoster = null;
            Array.Clear(importedPublished, 0, importedPublished.Length);
            Array.Clear(importedReceived, 0, importedReceived.Length);
            Array.Clear(importedRequests, 0, importedRequests.Length);
            if (session != null) { session.Deleted -= SessionEnded; session.RemovedFromSession -= SessionEnded; session.SessionHostChanged -= HostChanged; if (session.Network != null) { session.Network.StartFailed -= relayStartFailure; session.Network.StateChanged -= relayStateChange; } var leaving = session; session = null; DisposeLateSession(Task.FromResult(leaving)); }
            if (relayNetwork != null) { relayNetwork.Close(); relayNetwork = null; }
            await GoToMenu(error);
        }

        // Tear down services, relay, simulation and session when the application exits.
        void OnApplicationQuit()
        {
            quitting = true;
            serviceConnection?.Cancel();
            relayNetwork?.Close();
            if (simulation != null) simulation.Stop();
            if (session != null)
            {
                session.Deleted -= SessionEnded; session.RemovedFromSession -= SessionEnded;
                session.SessionHostChanged -= HostChanged;
                session.Network.StartFailed -= relayStartFailure; session.Network.StateChanged -= relayStateChange;
                var ending = session; session = null; DisposeLateSession(Task.FromResult(ending));
            }
            if (manager != null) manager.Shutdown(false);
        }



        // ── SESSIONS ────────────────────────────────────────────────────

        // The Authentication profile: the initialized service's, else the
        // -auth-profile command-line argument.
        static string ServicesProfile()
        {
            if (UnityServices.State == ServicesInitializationState.Initialized) return AuthenticationService.Instance.Profile;
            string[] args = System.Environment.GetCommandLineArgs();
            int index = System.Array.IndexOf(args, "-auth-profile");
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : "";
        }
        public static Task EnsureServicesSignedIn(CancellationToken cancellation = default) => sharedServicesSignIn.EnsureAsync(cancellation);

        // ── IMPORTED-SYSTEM VICTORY: host-authoritative permissions ─────────

        void ResetImportedVictory()
        {
            importedGeneration++;
            importedLifetime?.Cancel(); importedLifetime?.Dispose(); importedLifetime = null;
            importedVictory.Clear();
            Array.Clear(importedPublished, 0, importedPublished.Length);
            importedRoster = null;
            Array.Clear(importedReceived, 0, importedReceived.Length);
            Array.Clear(importedRequests, 0, importedRequests.Length);
            Array.Clear(importedSelection, 0, importedSelection.Length);
            Array.Fill(importedRequestAt, double.NegativeInfinity);
            importedAccountRevision = PlayFabAccount.Instance.Revision;
        }
        void TickImportedVictory()
        {
            if (importedAccountRevision != PlayFabAccount.Instance.Revision) ResetImportedVictory();
            else if (importedLifetime != null && !importedLifetime.IsCancellationRequested && (!ImportedOpen() || !PlayFabAccount.Instance.SignedIn)) importedLifetime.Cancel();
        }
        bool ImportedWindowOpen()
            => World != null && victoryWindow.HasValue && VictorySpotlight.CanRetain(victoryWindow.Value, matchEpoch, VictoryClock, SeatCount) && VictoryClock < victoryWindow.Value.startedAt + 6d;
        bool ImportedOpen() => manager != null && manager.IsListening && ImportedWindowOpen();
        CancellationToken ImportedToken()
        {
            if (importedLifetime == null)
            {
                importedLifetime = new CancellationTokenSource();
                importedLifetime.CancelAfter(TimeSpan.FromSeconds(Math.Max(0.01, Math.Min(12, victoryWindow.Value.startedAt + 6d - VictoryClock))));
            }
            return importedLifetime.Token;
        }
        MatchReport ImportedReport => World?.GetComponent<MatchExperience>()?.Report;
        string ImportedMatch => IsHost ? ImportedReport?.id : importedRoster?.matchId;
        bool ImportedLookReady(int seat) { var wardrobe = World?.Seat(seat)?.appearance?.Wardrobe; return wardrobe != null && wardrobe.LookReady && !wardrobe.LookFailed; }
        string ImportedOwner(int seat)
        {
            string[] owners = IsHost ? ImportedReport?.accounts : importedRoster?.owners;
            return owners != null && seat >= 0 && seat < owners.Length ? owners[seat] : null;
        }
        bool ImportedCurrent(int operation, int account, VictorySpotlight.Window window, string match, int seat, string owner, int look)
        {
            if (operation != importedGeneration || account != PlayFabAccount.Instance.Revision || !PlayFabAccount.Instance.SignedIn || !ImportedOpen()
                || victoryWindow.Value.epoch != window.epoch || victoryWindow.Value.startedAt != window.startedAt || victoryWindow.Value.winner != window.winner
                || victoryWindow.Value.participants != window.participants || ImportedMatch != match || ImportedOwner(seat) != owner) return false;
            if (!IsHost && !IsWatcher && (ImportedReport?.id != match || ImportedReport.accounts == null || seat >= ImportedReport.accounts.Length || ImportedReport.accounts[seat] != owner)) return false;
            var wardrobe = World.Seat(seat)?.appearance?.Wardrobe;
            return wardrobe != null && wardrobe.LookReady && !wardrobe.LookFailed && wardrobe.LookRevision == look;
        }
        internal bool SendVictoryCelebration(string id, IShopInventory inventory)
        {
            if (!ImportedOpen() || IsWatcher || !PlayFabAccount.Instance.SignedIn || !World.Trials.VictoryWinner(World.LocalWizard)
                || CelebrationLibrary.FindPlayerClip(id, inventory) == null || ImportedOwner(LocalSeat) != PlayFabAccount.Instance.PlayerId) return false;
            var released = CelebrationLibrary.Released(id); var wardrobe = World.LocalWizard.appearance?.Wardrobe;
            // A missing RELEASED clip is refused here rather than voted: there is no
            // motion to synchronize toward, and an unknown id must never become input.
            if (released == null || wardrobe == null || !wardrobe.LookReady || wardrobe.LookFailed || VictoryClock - importedRequestAt[LocalSeat] < 0.15) return false;
            importedRequestAt[LocalSeat] = VictoryClock;
            var request = new CelebrationPermission { owner = PlayFabAccount.Instance.PlayerId, matchId = ImportedMatch, epoch = matchEpoch, clipId = id, revision = released.MotionRevision(), requestId = Guid.NewGuid().ToString("D") };
            _ = IssueImported(request, inventory, ++importedSelection[LocalSeat], wardrobe.LookRevision, ImportedToken());
            return true;
        }
        async Task IssueImported(CelebrationPermission request, IShopInventory inventory, int selection, int look, CancellationToken cancel)
        {
            // The admission service issues the permission; the host retains it and publishes the cue.
            await IssueImportedRequest(request, selection, look, inventory, cancel);
        }
        void SendImported(string message, ulong to, VictoryImportedCue cue)
        {
            if (manager == null || !manager.IsListening) return; string json = JsonUtility.ToJson(cue); if (json.Length > 1900) return;
            using var writer = new FastBufferWriter(4096, Allocator.Temp);
            writer.WriteValueSafe(json, false); manager.CustomMessagingManager.SendNamedMessage(message, to, writer, NetworkDelivery.ReliableSequenced);
        }
        static VictoryImportedCue ReadImported(FastBufferReader reader) { if (reader.Length - reader.Position > 4096) return null; try { reader.ReadValueSafe(out string json, false); return reader.Position == reader.Length && json?.Length <= 1900 ? JsonUtility.FromJson<VictoryImportedCue>(json) : null; } catch (Exception) { return null; } }
        void ReceiveImportedRequest(ulong sender, FastBufferReader reader)
        {
            if (!IsHost || !ImportedOpen()) return;
            VictoryImportedCue incoming = ReadImported(reader);
            if (incoming != null) _ = AuthorizeImportedRequest(incoming, sender);
        }
        async Task AuthorizeImportedRequest(VictoryImportedCue incoming, ulong sender)
        {
            if (incoming?.permission == null || sender != 0 && (SeatOf(sender) < 0 || sender != SeatClient(SeatOf(sender)))) return;
            await ReceiveImportedCue(sender, incoming);
        }
        void ReceiveImportedCue(ulong sender, FastBufferReader reader)
        {
            if (IsHost || sender != NetworkManager.ServerClientId || !ImportedOpen()) return;
            VictoryImportedCue cue = ReadImported(reader);
            if (cue?.permission == null || !VictoryRemoteCelebrations.Candidate(victoryWindow.Value, cue.permission.matchId, cue.permission.owner, cue, VictoryClock) || CelebrationLibrary.Released(cue.permission.clipId) == null) return;
            var observed = importedReceived[cue.actor] ??= new HashSet<string>(); if (observed.Count >= 41 || !observed.Add(cue.permission.requestId)) return;
            _ = ResolveImportedCue(cue);
        }
        Task ResolveImportedCue(VictoryImportedCue cue) => ImportVictory(cue);
        void SendImportedStateToWatcher(ulong watcher)
        {
            if (!ImportedOpen()) return; SendImportedRoster(watcher);
            foreach (var cue in importedPublished) if (cue != null) SendImported(NetworkProtocol.ImportedCelebration, watcher, cue);
        }
        void PublishImportedRoster()
        {
            if (!IsHost || !CelebrationLibrary.HasReleased || !ImportedOpen()) return;
            var report = ImportedReport;
            var roster = new ImportedRoster { matchId = report?.id, epoch = matchEpoch, owners = report?.accounts == null ? null : (string[])report.accounts.Clone() };
            if (!ValidImportedRoster(roster)) return;
            importedRoster = roster;
            foreach (ulong seat in SeatClients()) SendImportedRoster(seat);
            foreach (ulong watcher in readyWatchers) SendImportedRoster(watcher);
        }
        bool ValidImportedRoster(ImportedRoster roster)
        {
            if (roster == null || roster.epoch != matchEpoch || !CelebrationPermission.Hex(roster.matchId, 32)
                || roster.owners == null || roster.owners.Length != SeatCount) return false;
            var distinct = new HashSet<string>(); foreach (var owner in roster.owners) if (!string.IsNullOrEmpty(owner) && (!CelebrationPermission.Owner(owner) || !distinct.Add(owner))) return false;
            return IsWatcher || roster.owners[LocalSeat] == PlayFabAccount.Instance.PlayerId;
        }
        void SendImportedRoster(ulong target)
        {
            if (importedRoster == null || manager == null || !manager.IsListening) return;
            using var writer = new FastBufferWriter(2048, Allocator.Temp);
            writer.WriteValueSafe(JsonUtility.ToJson(importedRoster), false);
            manager.CustomMessagingManager.SendNamedMessage(NetworkProtocol.ImportedCelebrationRoster, target, writer, NetworkDelivery.ReliableSequenced);
        }
        void ReceiveImportedRoster(ulong sender, FastBufferReader reader)
        {
            if (IsHost || sender != NetworkManager.ServerClientId || importedRoster != null || reader.Length - reader.Position > 2048 || !CelebrationLibrary.HasReleased) return;
            try { reader.ReadValueSafe(out string json, false); if (reader.Position != reader.Length || json?.Length > 900) return; var roster = JsonUtility.FromJson<ImportedRoster>(json); if (ValidImportedRoster(roster)) importedRoster = roster; } catch (Exception) { }
        }

        internal bool TryImportedVictory(int seat, int look, bool ready, out CelebrationClip clip, out float elapsed)
        {
            clip = null; elapsed = 0;
            if (importedAccountRevision != PlayFabAccount.Instance.Revision || !PlayFabAccount.Instance.SignedIn || !ImportedWindowOpen()) return false;
            double shared = TryVictoryCue(seat, out var cue) ? cue.startedAt : double.NegativeInfinity;
            return importedVictory.Sample(victoryWindow.Value, seat, VictoryClock, look, ready, shared, out clip, out elapsed,
                seat == LocalSeat && !IsWatcher ? (id => CelebrationLibrary.FindPlayerClip(id, OddmentStore.Current) != null) : null);
        }
        // MEASURED, never assumed: 0 would be misleading (it is a number, not
        // "unknown"), and a negative number is the established "no data" sentinel.
        public int PlayerPingMilliseconds(int seat)
        {
            if (seat < 0 || seat >= SeatCount || seat == HostSeat || (BotMask & Teams.Bit(seat)) != 0) return -1;
            if (IsHost) return seats[seat].Connected ? MeasuredPing(seats[seat].client) : -1;
            if (!IsWatcher && seat == LocalSeat && manager != null && manager.IsConnectedClient) return MeasuredPing(NetworkManager.ServerClientId);
            // FRESH or nothing. The host stops sending to a watcher that leaves; a
            // figure that is still showing then is some other client's connection.
            return Time.unscaledTime - qualityReceivedAt <= 4f && seat < knownPings.Length ? knownPings[seat] : -1;
        }

        // The transport round-trip, polled from the transport.
        int MeasuredPing(ulong client)
        {
            if (transport == null || manager == null || !manager.IsListening) return -1;
            ulong rtt = transport.GetCurrentRtt(client);
            return rtt <= 0 ? -1 : (int)Math.Min(rtt, 9999UL);
        }

        // Host only, about once a second, to every connected player and every
        // ready watcher.
        void TickConnectionQuality()
        {
            if (!IsHost || !Active || disposing || !worldReady || manager == null || !manager.IsListening || Time.unscaledTime < qualitySentAt) return;
            qualitySentAt = Time.unscaledTime + 1f;
            string json = JsonUtility.ToJson(new ConnectionQualityState
            {
                version = NetworkProtocol.Version, epoch = matchEpoch, host = HostSeat,
                milliseconds = Enumerable.Range(0, SeatCount).Select(PlayerPingMilliseconds).ToArray(),
                upLossPermille = Enumerable.Range(0, SeatCount).Select(s => PlayerDiagnosticLossPermille(s, true)).ToArray(),
                downLossPermille = Enumerable.Range(0, SeatCount).Select(s => PlayerDiagnosticLossPermille(s, false)).ToArray()
            });
            using var writer = new FastBufferWriter(1024, Allocator.Temp);
            writer.WriteValueSafe(json, false);
            foreach (var client in SeatClients().Concat(readyWatchers).Distinct()) manager.CustomMessagingManager.SendNamedMessage(NetworkProtocol.ConnectionQuality, client, writer, NetworkDelivery.UnreliableSequenced);
        }
    }
}
