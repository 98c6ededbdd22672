/*
 * Runs the stretch of a networked room after and around a match: the shared results card, rematch
 * or return-to-lobby, rotation rooms opened on Unity Multiplayer sessions over Relay, handling of
 * rejected connection starts, and moving a seated player to spectating. Results-card traffic is
 * JSON over named messages: clients send PostRequest objects to the host, the host applies them in
 * HandlePostRequest and sends the whole PostMatchLobby back to every seat client. When every
 * listed seat is ready, the host runs the party pick or a rematch. Async session work carries an
 * operation token checked against generation after each await, so stale attempts quietly stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PlayFab;
using Unity.Collections;
using Unity.Netcode;
using Unity.Services.Multiplayer;
using UnityEngine;
using SessionException = Unity.Services.Multiplayer.SessionException;

namespace Torrinex
{
    public sealed partial class OnlineRoom : MonoBehaviour
    {
        /// <summary>
        /// Copies each on-field bot's presses from its WizardInput into that seat's outgoing bot
        /// frame. Jumps, shoves and double pulls are added as counts, while brakes, dashes and
        /// strikes copy the input's running press sequence numbers as they stand.
        /// </summary>
        private void PollBotPresses()
        {
            foreach (int seat in RemoteSeats())
            {
                // The seat >= World.Seats check keeps the World.Wizards lookup below inside the
                // world's own seat range.
                if (!seats[seat].bot || !seats[seat].onField || World == null || seat >= World.Seats) continue;
                WizardInput input = World.Wizards[seat].input;
                // Taking the frame by ref makes the increments land on the stored seat frame
                // rather than on a local copy if the frame is a value type.
                ref var frame = ref seats[seat].botOutgoing;
                // The Consume calls take the pending press, so a single jump or double pull is
                // counted on one poll only; ShovePressed is read without consuming.
                if (input.ConsumeJump()) frame.jumps++;
                if (input.ShovePressed) frame.shoves++;
                if (input.ConsumeDoublePull()) frame.draws++;
                frame.brakes = input.LocalBrakePressSequence;
                frame.dashes = input.LocalDashPressSequence;
                frame.strikes = input.LocalStrikePressSequence;
            }
        }

        /// <summary>
        /// Only the host of a party room may send everyone back, either once the room is Concluded
        /// or while still Playing after the match has finished.
        /// </summary>
        public bool CanReturnToLobby
        {
            get
            {
                if (!IsHost || !PartyRoom) return false;
                return Phase == RoomPhase.Concluded
                    || (Phase == RoomPhase.Playing && World != null && World.Trials.Match.Finished);
            }
        }

        /// <summary>
        /// Order matters here: the results card is built and not-ready reviewers are dropped first,
        /// then seat clients get the lobby message, watchers and bots go, remote seats leave the
        /// field, and the host enters the lobby and rebroadcasts the party.
        /// </summary>
        public void ReturnToLobby()
        {
            if (!CanReturnToLobby) return;
            // EnsurePostLobby runs first because LeaveReviewersBehind reads postLobby and needs a
            // card for this epoch.
            if (PostMatchActive) { EnsurePostLobby(); LeaveReviewersBehind(); }
            foreach (ulong client in SeatClients())
                Send(NetworkProtocol.LobbyMessage, client, new NetworkSignal { version = NetworkProtocol.Version },
                    NetworkDelivery.ReliableSequenced);
            DisconnectWatchers("Back to Lobby");
            RemoveBots();
            // Clearing onField also stops PollBotPresses from reading these seats until they are
            // placed again.
            foreach (int seat in RemoteSeats())
                seats[seat].onField = false;
            EnterLobby();
            BroadcastParty();
            Debug.Log("[Shell] Host returned the party to the Lobby");
        }

        public bool CanPlayAgain
        {
            // Play Again is available under exactly the conditions that allow a rematch vote.
            get { return CanPostRematch; }
        }

        public void PlayAgain()
        {
            if (!CanPlayAgain) return;
            // Each press toggles the local ready state, so a second press withdraws the vote.
            SetPostReady(!PostReady);
        }

        private void ReceiveLobby(ulong sender, FastBufferReader reader)
        {
            // Only a non-watching client accepts this, and only from the server with a world
            // loaded.
            if (IsHost || IsWatcher || sender != NetworkManager.ServerClientId
                || World == null) return;
            if (Phase != RoomPhase.Playing && Phase != RoomPhase.Concluded) return;
            // A client still reviewing results without having readied stays on the results screen
            // instead of following the host; the host's LeaveReviewersBehind drops such seats from
            // the room.
            if (PostMatchActive && !postLocalReady) return;
            EnterLobby();
            Debug.Log("[Shell] Returned to the Lobby as seat " + localSeat);
        }

        /// <summary>
        /// Shared by host and clients to reset into the waiting room: the running simulation is
        /// stopped and destroyed, snapshot and results-card state are cleared, seats are rewired to
        /// the world, and the Room menu is shown.
        /// </summary>
        private void EnterLobby()
        {
            if (simulation != null)
            {
                simulation.Stop();
                UnityEngine.Object.Destroy(simulation);
                simulation = null;
            }
            Phase = RoomPhase.Waiting;
            ResetSnapshotParts();
            lastSnapshot = 0;
            ResetPostLobby();
            World.Trials.EndFlaunt();
            WireSeats(World);
            MovedAt = Time.unscaledTime;
            World.Menu.ShowRoot(MenuPage.Room);
        }

        /// <summary>
        /// True only for seated players in non-casual rooms whose match has finished, while the
        /// room is still Playing or Concluded.
        /// </summary>
        public bool PostMatchActive
        {
            get
            {
                if (IsWatcher || Casual || World == null) return false;
                if (!World.Trials.Match.Finished) return false;
                return Phase == RoomPhase.Playing || Phase == RoomPhase.Concluded;
            }
        }

        public PostMatchLobby PostLobby
        {
            // Reading PostLobby builds the card for the current epoch if needed, so the getter
            // itself can change postLobby.
            get { EnsurePostLobby(); return postLobby; }
        }

        public bool PostReady { get { return postLocalReady; } }

        public bool PostLobbyClosed
        {
            get { return postLobby != null && postLobby.closed; }
        }

        /// <summary>
        /// A rematch vote also needs the network still listening and, for clients, a live
        /// connection, so a closed card shown after a disconnect cannot be voted on.
        /// </summary>
        public bool CanPostRematch
        {
            get
            {
                return PostMatchActive
                    && PostLobby != null && PostLobby.CanRematch
                    && manager != null && manager.IsListening
                    && (IsHost || manager.IsConnectedClient);
            }
        }

        /// <summary>
        /// Zero means no card or no choice yet; DoPostPick treats 1 as rematch and 2 as leaving for
        /// the hangout or lobby.
        /// </summary>
        public int PostPick { get { return postLobby == null ? 0 : postLobby.next; } }

        public bool PartyResults { get { return PartyRoom && PostMatchActive; } }

        /// <summary>Host picks the next step.</summary>
        public void PickNext(int pick)
        {
            // Rotations have no next step to pick.
            if (RotationRoom) return;
            // Only picks 1 and 2 are accepted, and only from the host of a party whose results are
            // showing.
            if (!IsHost || !PartyResults || pick < 1 || pick > 2) return;
            EnsurePostLobby();
            // Once the card is closed only pick 2 does anything, and it leaves the room outright.
            if (postLobby.closed)
            {
                if (pick == 2) LeaveRoom();
                return;
            }
            // Picking the card the host already readied is a second click = go: seats
            // still reviewing get left behind first.
            if (postLobby.next == pick && postLobby.IsReady(LocalSeat))
                LeaveReviewersBehind();
            // Bumping revision makes clients discard any older card still in flight, since
            // ReceivePostLobby drops lower revisions. Example: host clicks card 1 (next = 1,
            // ready), then clicks card 1 again; the second click drops not-ready reviewers, and
            // HandlePostRequest then finds everyone ready and runs DoPostPick.
            postLobby.next = pick;
            postLocalReady = true;
            postLobby.revision++;
            HandlePostRequest(LocalSeat, new PostRequest
                { epoch = matchEpoch, action = 1, ready = true });
        }

        // Seats still on the results screen when the host moves on are dropped from the room.
        private void LeaveReviewersBehind()
        {
            // Walks remote seats only, so the host's own entry is never removed here.
            foreach (int seat in RemoteSeats())
            {
                // Seats not on the card or already ready are left as they are.
                if (!postLobby.Contains(seat) || postLobby.IsReady(seat)) continue;
                // Name and account are read before the card entry is removed and before the drop
                // runs through SeatLeft.
                string gone = postLobby.Name(seat);
                string account = seats[seat].account;
                postLobby.Remove(seat, gone + NetworkProtocol.LeftLobbyMark, true);
                // Bots and seats already disconnected are only taken off the card; no disconnect
                // is sent.
                if (!seats[seat].Connected || seats[seat].bot) continue;
                // While the flag is set, any PostMatchSeatDeparted reached during the drop skips
                // removing the seat a second time and does not start the pick mid-loop; finally
                // clears it even if the drop throws.
                leavingBehind = true;
                try { DropAccount(account, NetworkProtocol.ReturnedToLobbyReason); }
                finally { leavingBehind = false; }
            }
        }

        private void DoPostPick()
        {
            // Any value other than 1 or 2 does nothing.
            int pick = postLobby.next;
            if (pick == 1) { StartRematch(); return; }     // Play Again in the same room
            if (pick == 2)                                 // back to the hangout or the Lobby
            {
                PartyService group = PartyService.Instance;
                // A party leader sends the group back to its hangout; anyone else returns the room
                // to the lobby.
                if (group != null && group.InParty && group.IsLeader) group.BackToHangout();
                else ReturnToLobby();
            }
        }

        private void StartRematch()
        {
            // The finished match's simulation is stopped and destroyed before the new match
            // starts.
            if (simulation != null)
            {
                simulation.Stop();
                UnityEngine.Object.Destroy(simulation);
                simulation = null;
            }
            // Seat clients are told the next epoch, matchEpoch + 1, so their start message matches
            // the match the host is about to enter.
            foreach (ulong client in SeatClients())
                Send(NetworkProtocol.StartMessage, client, new NetworkMatchStart
                {
                    version = NetworkProtocol.Version,
                    epoch = matchEpoch + 1,
                }, NetworkDelivery.ReliableSequenced);
            SendStartToWatchers();
            EnterMatch();
        }

        // Built once per match, the instant the win lands; frozen there so a later
        // drop can only remove, never reshuffle, who's ready and who's gone.
        private void EnsurePostLobby()
        {
            // A card already built for this matchEpoch is kept; a new epoch or no card rebuilds
            // it, and the host then pushes the fresh card out.
            if (!PostMatchActive || (postLobby != null && postLobby.epoch == matchEpoch)) return;
            CapturePostLobbyRoster();
            if (IsHost) BroadcastPostLobby();
        }

        private void CapturePostLobbyRoster()
        {
            // The card covers at most six seats. Example: SeatCount 8 with OccupiedMask 0b11000001
            // keeps 0b000001 after masking with (1 << 6) - 1 = 63; SeatCount 4 with mask 0b1011
            // keeps 0b1011.
            int seats = Math.Min(SeatCount, 6);
            int occupied = OccupiedMask & ((1 << seats) - 1);
            // members and participants both start as the occupied set, and names are indexed by
            // seat number.
            postLobby = new PostMatchLobby
            {
                epoch = matchEpoch,
                members = occupied,
                participants = occupied,
                names = Enumerable.Range(0, seats).Select(PlayerName).ToArray()
            };
            // A fresh card always starts with the local player not ready.
            postLocalReady = false;
        }

        private void TickPostLobby()
        {
            if (!PostMatchActive) return;
            EnsurePostLobby();
            // Clients ask again every two seconds until the card arrives, never every frame.
            if (!IsHost && !postLobby.closed && Time.unscaledTime >= postRequestAt)
            {
                postRequestAt = Time.unscaledTime + 2f;
                // An empty request (action 0) makes the host re-send the current card without
                // changing it.
                SendPostRequest(new PostRequest { epoch = matchEpoch });
            }
        }

        public void SetPostReady(bool ready)
        {
            if (!CanPostRematch) return;
            // The local flag is set at once, before the host has applied the vote.
            postLocalReady = ready;
            PostRequest request = new PostRequest
            {
                epoch = matchEpoch,
                action = 1,
                ready = ready
            };
            // The host applies its own vote directly; clients send it to the server.
            if (IsHost) HandlePostRequest(LocalSeat, request);
            else SendPostRequest(request);
        }

        public void SendPostChat(string text)
        {
            // Chat stops once the card is closed.
            if (!PostMatchActive || PostLobby == null || PostLobby.closed) return;
            PostRequest request = new PostRequest
            {
                epoch = matchEpoch,
                action = 2,
                text = PostMatchLobby.Clean(text)
            };
            if (IsHost) HandlePostRequest(LocalSeat, request);
            else SendPostRequest(request);
            // A non-empty line is also recorded against the ranked match, but only when the
            // world's match report carries the current ranked match id.
            if (request.text.Length > 0
                && World?.GetComponent<MatchExperience>()?.Report?.id == RankedMatch.MatchId
                && !string.IsNullOrEmpty(RankedMatch.MatchId))
                ConversationCapture.Match(RankedMatch.MatchId, request.text);
        }

        private void SendPostRequest(PostRequest request)
        {
            // Requests are sent only while connected as a client; otherwise they are dropped.
            if (manager != null && manager.IsConnectedClient)
                SendPostJson(NetworkProtocol.PostLobbyRequestMessage, NetworkManager.ServerClientId,
                    JsonUtility.ToJson(request));
        }

        private void SendPostJson(string message, ulong client, string json)
        {
            if (manager == null || !manager.IsListening) return;
            // The writer holds up to 16384 bytes, the same limit ReceivePostLobby applies to
            // incoming cards; using disposes the temporary allocation after the send.
            using (var writer = new FastBufferWriter(16384, Allocator.Temp))
            {
                writer.WriteValueSafe(json);
                manager.CustomMessagingManager
                    .SendNamedMessage(message, client, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        private void BroadcastPostLobby()
        {
            if (!IsHost || postLobby == null) return;
            // The whole card goes to each seat client; watchers are not sent it.
            foreach (ulong client in SeatClients())
                SendPostJson(NetworkProtocol.PostLobbyMessage, client,
                    JsonUtility.ToJson(postLobby));
        }

        private void ReceivePostRequest(ulong sender, FastBufferReader reader)
        {
            // The host takes requests only during results and only up to 2048 bytes.
            if (!IsHost || !PostMatchActive || reader.Length > 2048) return;
            // The seat comes from the sending client, not from the payload, so a client can act
            // only for its own seat.
            int seat = SeatOf(sender);
            if (seat < 0) return;
            try
            {
                // Malformed JSON or a short buffer throws and the request is ignored.
                string json; reader.ReadValueSafe(out json);
                HandlePostRequest(seat, JsonUtility.FromJson<PostRequest>(json));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Single entry point for the host's own actions and for remote requests: stale epochs and
        /// seats not on the card are ignored, the change is applied, the card is rebroadcast, and
        /// the next step runs once everyone is ready.
        /// </summary>
        private void HandlePostRequest(int seat, PostRequest request)
        {
            EnsurePostLobby();
            if (request == null || postLobby == null || request.epoch != matchEpoch
                || !postLobby.Contains(seat))
                return;
            // Action 1 sets ready, action 2 is chat, and action 0 is a plain refresh; any other
            // action returns without a broadcast.
            if (request.action == 1)
                postLobby.SetReady(seat, request.ready);
            else if (request.action == 2
                && Time.unscaledTime >= postChatAt[seat])
            {
                // Chat is limited per seat to one accepted line a second, and the clock moves only
                // when Chat accepts the line. Example: a line accepted at t = 10 blocks until t =
                // 11; one at t = 10.5 falls to the branch below and returns without a broadcast.
                if (postLobby.Chat(seat, request.text)) postChatAt[seat] = Time.unscaledTime + 1.0f;
            }
            else if (request.action != 0) return;
            // The host taking back READY clears the pick.
            if (PartyRoom && seat == HostSeat && request.action == 1 && !request.ready)
                postLobby.next = 0;
            BroadcastPostLobby();
            // In party rooms the host's pick decides what follows; other rooms go straight into a
            // rematch.
            if (!postLobby.AllReady) return;
            if (PartyRoom) DoPostPick(); else StartRematch();
        }

        private void ReceivePostLobby(ulong sender, FastBufferReader reader)
        {
            // Clients accept cards only from the server, only during results, and only up to 16384
            // bytes.
            if (IsHost || IsWatcher || sender != NetworkManager.ServerClientId
                || !PostMatchActive || reader.Length > 16384) return;
            try
            {
                string json;
                reader.ReadValueSafe(out json);
                PostMatchLobby card = JsonUtility.FromJson<PostMatchLobby>(json);
                // Cards for another epoch, or with more than six names or twelve messages, or
                // missing arrays, are discarded.
                if (card == null || card.epoch != matchEpoch || card.names == null
                    || card.names.Length > 6
                    || card.messages == null || card.messages.Length > 12) return;
                // Cards with an equal revision still replace the local one; only older ones are
                // dropped.
                if (postLobby != null && card.revision < postLobby.revision) return;
                if (postLobby != null)
                    card.participants |= postLobby.participants | postLobby.members;
                postLobby = card;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// When the connection drops during results, keeps the results screen up: the card is
        /// closed once, the simulation stopped and the room set to Concluded. Returns false,
        /// changing nothing, when no results are showing.
        /// </summary>
        private bool KeepPostMatchOnDisconnect(string message)
        {
            if (!PostMatchActive) return false;
            EnsurePostLobby();
            if (!postLobby.closed)
            {
                postLobby.closed = true;
                // Only the returned-to-lobby reason is kept as the closing note; every reason is
                // still added as a line.
                if (message == NetworkProtocol.ReturnedToLobbyReason)
                    postLobby.closedNote = message;
                // Every other member is marked departed. Example: members 0b0111 with LocalSeat 1
                // adds 0b0101 to departed.
                postLobby.departed |= postLobby.members & ~(1 << LocalSeat);
                postLobby.ready = 0;
                postLocalReady = false;
                postLobby.AddLine(message);
            }
            if (simulation != null)
            {
                simulation.Stop();
                UnityEngine.Object.Destroy(simulation);
                simulation = null;
            }
            Phase = RoomPhase.Concluded;
            return true;
        }

        private bool PostMatchSeatLeft(int seat)
        {
            // A plain leave, without the watching mark.
            return PostMatchSeatDeparted(seat, false);
        }

        /// <summary>
        /// Party rooms strike the seat from the card with a left or now-watching mark; other rooms
        /// call Leave and clear the local ready flag. Returns whether results are still showing, in
        /// which case the card is rebroadcast.
        /// </summary>
        private bool PostMatchSeatDeparted(int seat, bool watching)
        {
            if (postLobby != null && PartyRoom)
            {
                if (!leavingBehind)
                    postLobby.Remove(seat, postLobby.Name(seat)
                        + (watching ? NetworkProtocol.NowWatchingMark : NetworkProtocol.LeftMark), false);
            }
            else if (postLobby != null)
            {
                postLobby.Leave(seat);
                postLocalReady = false;
            }
            if (!PostMatchActive) return false;
            EnsurePostLobby();
            BroadcastPostLobby();
            // Everyone still here is ready: go without the ones who left.
            if (PartyRoom && IsHost && !leavingBehind && postLobby.AllReady)
                DoPostPick();
            return true;
        }

        private void ResetPostLobby()
        {
            postLobby = null;
            postLocalReady = false;
            // Zero lets the next TickPostLobby ask for the card at once.
            postRequestAt = 0;
            Array.Clear(postChatAt, 0, postChatAt.Length);
        }

        private void RejectConnectionPrivacy(int operation)
        {
            RejectConnectionStart(operation, true);
        }

        private void RejectRelayStartup(int operation)
        {
            RejectConnectionStart(operation, false);
        }

        /// <summary>
        /// Stops a connection attempt with either a privacy or a Relay startup message. Stale
        /// operations, shutdown, a rejection already in place and a closed room are ignored.
        /// Searching stops, the Relay network closes, PartyService is told, and the connection is
        /// then torn down asynchronously.
        /// </summary>
        private void RejectConnectionStart(int operation, bool privacy)
        {
            if (operation != generation || disposing || quitting
                || ConnectionStartRejected || Phase == RoomPhase.Closed) return;
            PrivacyRejected = privacy; RelayStartupFailed = !privacy;
            if (privacy) PrivacyRejectionCount++;
            Error = privacy
                ? "This online account is private. Protobirds stopped this connection."
                : "Online matchmaking could not start. Please try again.";
            resumeQuickSearch = resumeQuickWait = false;
            Searching = false;
            relayNetwork?.Close();
            if (privacy) PartyService.Instance?.ConnectionPrivacyRejected(attemptedRoomCode, RotationSession, MatchRoom);
            else PartyService.Instance?.ConnectionRelayStartFailed(attemptedRoomCode, RotationSession, MatchRoom);
            Debug.LogWarning("[Shell] " + (privacy
                ? "Blocked a connection because the Relay endpoint was not encrypted."
                : "Blocked a connection because Relay startup could not be fulfilled.") + " " + (relayNetwork?.FailureDiagnostic ?? "no active Relay network"));
            // The task is started without awaiting, so this method returns before the shutdown
            // finishes.
            _ = CloseRejectedConnection(operation, Error);
        }

        private async Task CloseRejectedConnection(int operation, string message)
        {
            try
            {
                // Only a client is shut down; a failure is logged by type name and the method
                // continues.
                if (manager != null && manager.IsClient)
                    manager.Shutdown(true);
            }
            catch (Exception cancel) { Debug.LogWarning("[Shell] Connection shutdown was not clean: " + cancel.GetType().Name); }
            // The same guards are checked again, since a newer attempt or shutdown may have begun
            // during the shutdown.
            if (operation != generation || disposing || quitting || ConnectionStartRejected) return;
            manager?.SetSingleton();
            Phase = RoomPhase.Title;
            Error = message;
            ReturnToTitle();
        }

        /// <summary>
        /// Sorts a startup exception: any sign of a privacy rejection is handled first, then a
        /// session NetworkStartFailed as a Relay failure. Returning false leaves the exception for
        /// the caller to handle.
        /// </summary>
        internal bool HandleRelayStartupException(Exception error, int operation)
        {
            if (PrivacyRejected || relayNetwork?.Rejected == true || error is RelayPrivacyException)
            { RejectConnectionPrivacy(operation); return true; }
            if (error is SessionException { Error: SessionError.NetworkStartFailed })
            { RejectRelayStartup(operation); return true; }
            return false;
        }

        /// <summary>
        /// Callback handed to RelaySessionNetwork.Create. Direct connections ignore it. Errors
        /// other than a rejection or NetworkStartFailed only store startupFailure, which the later
        /// InvalidOperationException and the catch blocks use as their message.
        /// </summary>
        private void ServiceNetworkStartFailed(SessionError error)
        {
            if (disposing || quitting || DirectConnection) return;
            if (relayNetwork?.Rejected == true)
            {
                RejectConnectionPrivacy(generation);
                return;
            }
            if (error == SessionError.NetworkStartFailed)
            {
                RejectRelayStartup(generation);
                return;
            }
            startupFailure = "Matchmaking could not start. Please try again.";
        }

        private void ServiceNetworkStateChanged(NetworkState state)
        {
            // Connected marks the transport as really started.
            if (state == NetworkState.Connected)
            {
                relayNetworkHadStarted = true;
                return;
            }
            // A transport that really started must not be mistaken for the startup
            // gap merely because it later closes normally. Fresh Stopped/Reconnecting
            // callbacks therefore start a new grace window automatically.
            if (relayNetworkHadStarted
                && (state == NetworkState.Stopped || state == NetworkState.Reconnecting))
            {
                // Restarting the wait makes TickRelayStartupPrivacy count its 25 seconds from this
                // callback.
                relayNetworkHadStarted = false;
                relayNetworkWaitBegan = Time.unscaledTime;
            }
        }

        internal bool TickWaitingHostRecovery(float now)
        {
            // Applies only to a client waiting for a world, and only after more than 35 seconds.
            // Example: connected at 100, a tick at 135 does nothing, and one at 136 acts.
            if (Phase != RoomPhase.Waiting || IsHost || worldReady
                || now - connectionStartedAt <= 35) return false;
            // A Relay network that never started is handled as a rejected start; otherwise the
            // client leaves with a host-never-opened message worded for watchers or players.
            if (!DirectConnection && relayNetwork != null && !relayNetwork.Started)
            {
                if (relayNetwork.Rejected) RejectConnectionPrivacy(generation);
                else RejectRelayStartup(generation);
            }
            else Leave(IsWatcher ? "The host never opened the match." : "The host never opened this room.");
            return true;
        }

        private bool TickRelayStartupPrivacy()
        {
            // Checks only Relay sessions still Connecting or Waiting whose transport has not
            // started.
            if (disposing || quitting || DirectConnection || session == null || relayNetwork == null
                || relayNetwork.Started || Phase is not RoomPhase.Connecting and not RoomPhase.Waiting)
                return false;
            // Twenty-five seconds are allowed from relayNetworkWaitBegan before the start is
            // rejected.
            if (Time.unscaledTime - relayNetworkWaitBegan < 25) return false;
            if (relayNetwork.Rejected) RejectConnectionPrivacy(generation);
            else RejectRelayStartup(generation);
            return true;
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the stored list.
        /// </summary>
        public string[] RotationSidelinedAccounts { get { return (string[])rotationSidelined.Clone(); } }

        private void TakeRotationRequest()
        {
            // Each request clears the sidelined list; a non-pending request also drops the
            // rotation session and roster.
            rotationSidelined = Array.Empty<string>();
            // A pending rotation keeps its session and roster.
            if (!rotationPending) { rotationSession = NetworkProtocol.NoSession; rotationRoster = Array.Empty<string>(); }
            rotationPending = false;
        }

        public string RotationSession { get { return rotationSession; } }
        public bool RotationRoom { get { return !string.IsNullOrEmpty(rotationSession); } }

        internal bool InterruptSupersededRotation(string nextSession)
        {
            // A round is interrupted only when the next session differs from the current one.
            return rotationSession != nextSession && InterruptRotationRound();
        }

        private bool InterruptRotationRound()
        {
            // Only a casual rotation round that has started, is Playing, and has not finished can
            // be interrupted; returns false otherwise.
            if (BeforeFirstGo || !RotationRoom || MatchRoom || Quick || Phase != RoomPhase.Playing
                || World == null || World.Trials.Match.Finished) return false;
            if (simulation != null)
            {
                simulation.Stop();
                UnityEngine.Object.Destroy(simulation);
                simulation = null;
            }
            Phase = RoomPhase.Concluded;
            ResetSnapshotParts();
            World.Trials.SkipNextFlaunt();
            // The round is forfeited with -1 and the flaunt is skipped, then the match experience
            // is completed as interrupted.
            World.Trials.Match.Forfeit(-1);
            World.GetComponent<MatchExperience>()?.CompleteInterrupted();
            return true;
        }

        internal int RoomWatcherCap
        {
            // In rotations, watcher slots are twelve minus the rostered accounts not sidelined,
            // clamped to 1..12. Example: 8 rostered with 1 sidelined gives 12 - 7 = 5; an empty
            // roster clamps to 1 and gives 11.
            get { return RotationRoom ? 12 - Mathf.Clamp(rotationRoster.Count(id => !string.IsNullOrEmpty(id) && !rotationSidelined.Contains(id)), 1, 12) : WatcherCap; }
        }

        // Rotations and full twelve-seat parties fill the whole room.
        internal int RoomConnectionCapacity
        {
            // Other rooms take their capacity from Spectating.Capacity for the seat count.
            get { return !RotationRoom && (!PartyRoom || SeatCount != 12) ? Spectating.Capacity(SeatCount) : 12; }
        }

        /// <summary>
        /// Host side of a rotation: creates a locked, hidden, private session for up to twelve,
        /// starts hosting over Relay, claims the host seat, fills bot seats and opens the Waiting
        /// room. Any exception returns to the title, unless this attempt has been replaced.
        /// </summary>
        public async void CreateRotationRoom(Courtyard world, PartyRotation rotation)
        {
            if (Phase != RoomPhase.Title) return;
            // The token from Touch is compared with generation after each await to drop a replaced
            // attempt.
            int operation = Touch();
            World = world;
            CreateAndConnectManager();
            rotationSession = rotation.session; rotationPending = false;
            rotationRoster = RotationSeatRoster(rotation);
            partyRequested = true;
            roomPassword = AccountBirdSupport.ServiceCredential();
            try
            {
                var session = await MultiplayerService.Instance.CreateSessionAsync(new SessionOptions
                {
                    Name = "protobirds-rotation-" + rotationSession, MaxPlayers = 12,
                    Password = roomPassword, IsLocked = true, IsHidden = true,
                    IsPrivate = true, Type = NetworkProtocol.SessionType,
                    PlayerProperties = new Dictionary<string, PlayerProperty>
                    {
                        [NetworkProtocol.PlayerAccountProperty] = new PlayerProperty(AccountValue(), VisibilityPropertyOptions.Member)
                    },
                    SessionProperties = new Dictionary<string, SessionProperty>
                    {
                        [NetworkProtocol.StateProperty] = new SessionProperty(NetworkProtocol.LobbyState, VisibilityPropertyOptions.Public),
                        [NetworkProtocol.SessionIdProperty] = new SessionProperty(NetworkProtocol.RandomCode(), VisibilityPropertyOptions.Public),
                        [NetworkProtocol.KindProperty] = new SessionProperty(NetworkProtocol.KindParty, VisibilityPropertyOptions.Public),
                        [NetworkProtocol.StakeProperty] = new SessionProperty(NetworkProtocol.StakeMms, VisibilityPropertyOptions.Public),
                        [NetworkProtocol.RotationProperty] = new SessionProperty(rotationSession, VisibilityPropertyOptions.Public),
                    },
                });
                // Abandons quietly if another attempt started or the manager was cleared during
                // the await.
                if (operation != generation || manager == null) return;
                relayNetwork = RelaySessionNetwork.Create(session, settings, ServiceNetworkStartFailed, ServiceNetworkStateChanged);
                // A Relay network that cannot be created is treated as a privacy rejection.
                if (relayNetwork == null) { RejectConnectionPrivacy(operation); return; }
                manager.NetworkConfig.NetworkTransport = relayNetwork.Transport;
                if (!manager.StartHost()) throw new InvalidOperationException(startupFailure ?? "The party could not open.");
                // Hosting over an unencrypted endpoint is rejected after the fact: the session is
                // left before the rejection runs.
                if (PrivacyRejected || !relayNetwork.Secure) { await session.LeaveAsync(); RejectConnectionPrivacy(operation); return; }
                // The host seat is claimed with the local PlayFab id and marked ready before bots
                // are added.
                this.session = session; LocalAccount = AccountValue(); SetSeat(HostSeat, PlayFabAccount.Instance.PlayerId); seats[HostSeat].ready = true;
                AddBots(BotSeats(), true); worldReady = true;
                // The session state published reflects whether the local seat is open.
                relayNetwork.Publish(NetworkProtocol.SessionState, LocalSeatOpen() ? "open" : NetworkProtocol.CloseMessage);
                PublishLobby(); RefreshHandle();
                Phase = RoomPhase.Waiting; SyncLooseBallCage(); Debug.Log("[Shell] Rotation room");
            }
            catch (Exception)
            {
                if (operation != generation || disposing || quitting) return;
                Error = startupFailure ?? "Protobirds could not open this party right now.";
                await LeaveSessionSafely();
                // The manager is shut down and cleared so the next attempt builds a new one.
                manager?.Shutdown(); manager = null; ReturnToTitle();
            }
        }

        /// <summary>
        /// Client side of a rotation: joins by room code with the service credential, starts the
        /// client over Relay, and enters Connecting; watch joins as a watcher.
        /// </summary>
        public async void JoinRotationRoom(Courtyard world, PartyRotation rotation, bool watch)
        {
            if (Phase != RoomPhase.Title) return;
            int operation = Touch();
            World = world;
            CreateAndConnectManager();
            rotationSession = rotation.session; rotationPending = false; IsWatcher = watch;
            rotationRoster = RotationSeatRoster(rotation);
            partyRequested = true;
            roomPassword = AccountBirdSupport.ServiceCredential();
            try
            {
                var session = await MultiplayerService.Instance.JoinSessionByCodeAsync(rotation.room, new JoinSessionOptions
                {
                    Password = roomPassword,
                    PlayerProperties = AccountProperties()
                });
                if (operation != generation || manager == null) return;
                // An incompatible room sends the player back to the Online menu with an error
                // instead of going through the title.
                if (!CompatibleVisibleRoom(session))
                {
                    manager.Shutdown(); manager = null; Phase = RoomPhase.Title;
                    Error = "That party is no longer available.";
                    World.Menu.ShowRoot(MenuPage.Online); return;
                }
                relayNetwork = RelaySessionNetwork.Create(session, settings, ServiceNetworkStartFailed, ServiceNetworkStateChanged);
                if (relayNetwork == null) { RejectConnectionPrivacy(operation); return; }
                manager.NetworkConfig.NetworkTransport = relayNetwork.Transport;
                if (!manager.StartClient()) throw new InvalidOperationException("The party connection did not start.");
                if (PrivacyRejected || !relayNetwork.Secure) { await session.LeaveAsync(); RejectConnectionPrivacy(operation); return; }
                this.session = session; LocalAccount = AccountValue();
                // connectionStartedAt is the time TickWaitingHostRecovery measures its 35 seconds
                // from.
                Phase = RoomPhase.Connecting; connectionStartedAt = Time.unscaledTime;
                SyncLoosePresentation(); Debug.Log("[Shell] Finding the rotation room");
            }
            catch (Exception error)
            {
                if (operation != generation || disposing || quitting) return;
                // Session errors read as the party being gone; other failures as a plain join
                // failure.
                Error = startupFailure ?? (error is SessionException ? "That party is no longer available." : "Join failed.");
                await LeaveSessionSafely();
                manager?.Shutdown(); manager = null; ReturnToTitle();
            }
        }

        /// <summary>
        /// Builds a seat-indexed roster two teams wide; seats not in rotation.playing stay null.
        /// Example: teamSize 3 gives six slots; playing [a, b] with seatNumbers [4, 0] gives [b,
        /// null, null, null, a, null].
        /// </summary>
        internal static string[] RotationSeatRoster(PartyRotation rotation)
        {
            var roster = new string[rotation.teamSize * 2];
            for (int i = 0; i < rotation.playing.Length; i++)
                roster[rotation.seatNumbers[i]] = rotation.playing[i];
            return roster;
        }

        // Every rostered human is in the room: the host, or a connected seat holding the account.
        private bool RotationHumansReady => rotationRoster.Where(id => !string.IsNullOrEmpty(id)).All(id => id == PlayFabAccount.Instance.PlayerId || seats.Any(s => s.Connected && !s.bot && s.account == id));

        // In a rotation only the board's accounts may take a seat, each in one seat only.
        internal bool RotationAllowsAccount(string account, int seat)
        {
            // Rooms that are not rotations accept any account; the seat being checked is excluded,
            // so an account re-checked in its own seat passes.
            return !RotationRoom || (rotationRoster.Contains(account)
                && !Enumerable.Range(0, SeatCount).Any(i =>
                    i != seat && seats[i].Connected && seats[i].account == account));
        }

        /// <summary>
        /// Pure check of every condition for moving a seat to spectating: a host in a casual,
        /// non-quick party, not watching, mid-match, targeting a connected human seat other than
        /// its own.
        /// </summary>
        internal static bool CasualSpectatorTransitionAllowed(bool host, bool party, bool ranked, bool quick, bool watching,
            RoomPhase phase, bool finished, int target, int hostSeat, bool connected, bool bot)
        {
            return host && party && !ranked && !quick && !watching && phase == RoomPhase.Playing && !finished
                && target >= 0 && target != hostSeat && connected && !bot;
        }

        public string CasualPlayerAccount(int seat)
        {
            // Returns the account only to the host and only for a valid seat other than the
            // host's.
            return IsHost && seat >= 0 && seat < SeatCount && seat != HostSeat ? seats[seat].account : NetworkProtocol.NoSession;
        }

        public bool CanMakeCasualSpectator(string account)
        {
            // An unknown account gives -1, which makes the connected and bot arguments false and
            // fails the target check.
            int seat = Array.FindIndex(seats, s => s.account == account);
            return World != null && manager != null && manager.IsListening && Watchable && !FreePlay
                && CasualSpectatorTransitionAllowed(IsHost, PartyRoom, MatchRoom, Quick, IsWatcher,
                    Phase, World.Trials.Match.Finished, seat, HostSeat, seat >= 0 && seats[seat].Connected,
                    seat >= 0 && seats[seat].bot);
        }

        /// <summary>
        /// Host side of moving a seated player to spectating. The seat is emptied and struck from
        /// the results card, the account is sidelined, the client joins the watcher sets, and the
        /// wizard is neutralised and parked. The client is then told and sent roster and watch
        /// info, and the match ends by forfeit if a human team is left forfeiting.
        /// </summary>
        public bool MakeCasualSpectator(string account)
        {
            if (!CanMakeCasualSpectator(account)) return false;
            int seat = Array.FindIndex(seats, s => s.account == account);
            Seat player = seats[seat];
            // The client id is read before Reset empties the seat.
            ulong client = player.client;
            EnsurePostLobby();
            player.Reset();
            PostMatchSeatDeparted(seat, true);
            // Distinct keeps each account sidelined once; sidelining also lowers the rotation
            // player count, which raises RoomWatcherCap.
            rotationSidelined = rotationSidelined.Append(account).Distinct().ToArray();
            watchers.Add(client); configuredWatchers.Add(client); readyWatchers.Add(client);
            // An empty input frame keeps the parked wizard from acting on its last inputs.
            World.Wizards[seat].input.FeedNetwork(new NetworkInputFrame(), false, false, false);
            World.Ember.CasterOf(World.Wizards[seat])?.Release();
            ParkDepartedSeat(seat);
            Send(NetworkProtocol.CauldronMessage, client, new NetworkCasualWatch { version = NetworkProtocol.Version, epoch = matchEpoch, seat = (byte)seat }, NetworkDelivery.ReliableSequenced);
            BroadcastSeat(seat); SendRosterTo(client); SendWatchInfo(client);
            int forfeiting = ForfeitingHumanTeam();
            if (forfeiting >= 0) { SendMatchEnd(Teams.Other(forfeiting), seat); ConcludeByForfeit(); SendEndToWatchers(seat); }
            Debug.Log("[Shell] Host returned an absent rotation seat to spectating: " + seat);
            return true;
        }

        public void RequestCasualWatching()
        {
            if (IsHost || IsWatcher || !RotationRoom || !PartyRoom || MatchRoom || Quick
                || Phase != RoomPhase.Playing || World == null) return;
            // Clients ask for their own seat only, tagged with the current epoch.
            Send(NetworkProtocol.CauldronMessage, NetworkManager.ServerClientId, new NetworkCasualWatch { version = NetworkProtocol.Version, epoch = matchEpoch, seat = (byte)LocalSeat }, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// The same message works in both directions: on the host it is a request, on a client the
        /// host's order to become a watcher.
        /// </summary>
        private void ReceiveCasualWatch(ulong sender, FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out NetworkCasualWatch demand, default(FastBufferWriter.ForStructs));
                if (demand.version != NetworkProtocol.Version || demand.epoch != matchEpoch) return;
                if (IsHost)
                {
                    int senderSeat = SeatOf(sender);
                    // The host honours a request only when the named seat is the sender's own seat
                    // in a rotation room.
                    if (senderSeat == demand.seat && RotationRoom && senderSeat >= 0) MakeCasualSpectator(seats[senderSeat].account);
                    return;
                }
                if (sender != NetworkManager.ServerClientId || IsWatcher || !PartyRoom || MatchRoom || Quick
                    || Phase != RoomPhase.Playing || World == null || demand.seat != LocalSeat) return;
                if (simulation != null) { simulation.Stop(); Destroy(simulation); simulation = null; }
                // Outgoing input is cleared and the simulation rebuilt in watcher mode; only rooms
                // that are not rotations return to the watch list afterwards.
                IsWatcher = true; ReturnToWatchList = !RotationRoom; outgoing = default;
                World.GetComponent<MatchExperience>()?.Begin(); PrepareWatcherWorld(World);
                simulation = World.gameObject.AddComponent<NetworkSimulation>();
                simulation.Initialize(this, true); PartyService.Instance?.SetRotationWaiting(false);
                World.Menu.ShowRoot(MenuPage.Pause);
            }
            catch (Exception error) { Debug.LogWarning("[Shell] Casual watch demand failed: " + error.GetType().Name); }
        }

        internal void TickRotationRoom()
        {
            // Runs only on a host whose rotation room is Waiting with the world ready; the start
            // timer resets while any rostered human is missing.
            if (!RotationRoom || !IsHost || Phase != RoomPhase.Waiting || !worldReady) return;
            if (!RotationHumansReady) { rotationStartAt = -1; return; }
            // Move each rostered account into its own seat.
            for (int i = 0; i < rotationRoster.Length; i++)
            {
                string wanted = rotationRoster[i];
                if (string.IsNullOrEmpty(wanted)) continue;
                // Roster index equals seat number, so each account is moved into the seat the
                // rotation assigned it.
                int holder = wanted == PlayFabAccount.Instance.PlayerId ? HostSeat : Array.FindIndex(seats, seat => seat.Connected && !seat.bot && seat.account == wanted);
                // If an account cannot be found the pass stops until a later tick.
                if (holder < 0) return;
                if (holder != i) MoveSeat(holder, i);
            }
            if (!CanStartMatch) { rotationStartAt = -1; return; }
            // The first ready tick stamps the time and the next tick starts the match, so the
            // start waits one tick with every seat settled.
            if (rotationStartAt < 0) { rotationStartAt = Time.unscaledTime; return; }
            if (Time.unscaledTime >= rotationStartAt) { rotationStartAt = -1; StartMatch(); }
        }

        private static Seat[] CreateSeats()
        {
            // Always twelve seats; SeatCount decides how many are used.
            var created = new Seat[12];
            for (int i = 0; i < created.Length; i++)
                created[i] = new Seat();
            return created;
        }

        public int HostSeat { get { return hostSeat; } }

        public int SeatCount
        {
            // Seat count comes from the room config, or from quickSeats before a config exists,
            // shaped by whether this is a party room.
            get { return NetworkProtocol.RoomSeats(Config != null ? Config.seats : quickSeats, PartyRoom); }
        }

        /// <summary>
        /// Any room with more than two seats plays in teams.
        /// </summary>
        public bool TeamRoom { get { return SeatCount > 2; } }

        public bool PartyRoom
        {
            // Before a config exists the requested party flag decides.
            get { return Config == null ? partyRequested : Config.party; }
        }

        public int LocalSeat { get { return IsHost ? HostSeat : localSeat; } }

        public int LocalTeam { get { return Teams.TeamOf(LocalSeat); } }

        internal static int CompanionSeat(int hostSeat)
        {
            // The companion is seat 1 unless the host holds seat 1, then seat 0.
            return hostSeat != 1 ? 1 : 0;
        }

        private int LegacyGuestSeat { get { return CompanionSeat(HostSeat); } }

        /// <summary>
        /// Maps the guest client id onto the companion seat's client.
        /// </summary>
        private ulong guestId
        {
            get { return seats[LegacyGuestSeat].client; }
            set { seats[LegacyGuestSeat].client = value; }
        }

        /// <summary>
        /// The host reads the companion seat's name; a client keeps the host's name separately.
        /// </summary>
        private string remotePlayerName
        {
            get { return IsHost ? seats[LegacyGuestSeat].name : hostName; }
            set
            {
                if (IsHost) seats[LegacyGuestSeat].name = value;
                else hostName = value;
            }
        }

        /// <summary>
        /// Same split as remotePlayerName: the host reads the companion seat's account, a client
        /// stores the host's.
        /// </summary>
        public string RemotePlayFabId
        {
            get { return IsHost ? seats[LegacyGuestSeat].account : hostAccount; }
            private set
            {
                if (IsHost) seats[LegacyGuestSeat].account = value;
                else hostAccount = value;
            }
        }

        /// <summary>
        /// Host only: disconnects every connected human remote seat holding the account, so
        /// duplicates all go. SeatLeft still runs when the disconnect throws.
        /// </summary>
        public void DropAccount(string account, string reason)
        {
            if (!IsHost || string.IsNullOrEmpty(account) || manager == null || !manager.IsListening) return;
            foreach (int seat in RemoteSeats())
            {
                if (!seats[seat].Connected || seats[seat].bot || seats[seat].account != account) continue;
                try { manager.DisconnectClient(seats[seat].client, reason); }
                catch (Exception error) { Debug.LogWarning("[Shell] Could not disconnect a player: " + error.GetType().Name); }
                SeatLeft(seat, reason);
            }
        }
    }
}
