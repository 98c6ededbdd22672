/*
 * Starts hosted rooms and creates or joins the relay-backed sessions behind them, and checks
 * whether an older quick room makes the current one redundant. Each public Host method checks that
 * the room is idle, resets the shared room-mode fields (Quick, IsWatcher, partyRequested,
 * roomAllowsWatchers) and then hands off to Begin or BeginRequested. CreateSession later builds
 * the session from those fields. Async steps compare a saved copy of generation with the live
 * value, so work left over from an earlier room does nothing once the room has changed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unity.Services.Multiplayer;
using UnityEngine;

namespace Torrinex
{
    public sealed partial class OnlineRoom : MonoBehaviour
    {
        /// <summary>
        /// Looks up sessions with the active quick tag, oldest first. If OlderQuickRoom picks one,
        /// this room leaves and, after a random delay, sets flags so the quick search resumes.
        /// checkingOlderRoom stops two checks from overlapping, and the finally block always clears
        /// it.
        /// </summary>
        async void CheckOlderQuickRoom()
        {
            ISession room = session;
            if (room == null || checkingOlderRoom) return;
            checkingOlderRoom = true;
            // This snapshot lets the check below notice a leave or new room that happened during
            // the query.
            int operation = generation;
            try
            {
                LobbyBudget.QuickQuery();
                QuerySessionsResults found = await MultiplayerService.Instance.QuerySessionsAsync(new QuerySessionsOptions
                {
                    Count = WatchListLimit,
                    FilterOptions = new List<FilterOption>
                    {
                        new FilterOption(FilterField.StringIndex1, ActiveQuickTag, FilterOperation.Equal),
                    },
                    SortOptions = new List<SortOption>
                    {
                        new SortOption(SortOrder.Ascending, SortField.CreationTime),
                    },
                });
                // Every condition is checked again after the await because the room may have
                // filled, started or changed meanwhile; it only leaves while alone, waiting and
                // quick.
                if (OlderQuickRoom(found.Sessions, room.Id, SuppressedQuickRoom, quickSeats) == null || operation != generation
                    || session != room || PlayerCount > 1 || Phase != RoomPhase.Waiting || !Quick)
                    return;
                Debug.Log(caa.eei.bzi());
                AvoidQuickRoom(room.Id);
                await Leave(caa.eei.E());
                // Taken after Leave, so a room begun during the delay keeps the resume flags from
                // being set.
                int left = generation;
                // Range with int arguments excludes the upper bound, so the wait is 1500 to 2499
                // ms.
                await Task.Delay(UnityEngine.Random.Range(1500, 2500));
                if (left == generation && Phase == RoomPhase.Idle && !disposing && !Searching)
                {
                    resumeQuickSearch = true;
                    resumeQuickWait = true;
                }
            }
            catch (SessionException e) when (e.Error == SessionError.RateLimitExceeded)
            {
                LobbyBudget.Limited(3f);
                // Mathf.Max keeps any later check already scheduled; for example, at time 10 with
                // nextQuickCheck at 20, it stays 20.
                nextQuickCheck = Mathf.Max(nextQuickCheck, Time.unscaledTime + 3f);
                Debug.Log(caa.eei.bzJ());
            }
            catch (Exception e)
            {
                Debug.LogWarning(caa.eei.bzj() + e.GetType().Name);
            }
            finally
            {
                checkingOlderRoom = false;
            }
        }

        /// <summary>
        /// Fails with OperationCanceledException if cancelled or no longer current, both before and
        /// after leftover sessions are released. Non-hosts join through SessionJoinRecovery. Hosts
        /// create a public quick session or a private one.
        /// </summary>
        async Task<ISession> CreateSession(RelayOnlyNetworkHandler handler, bool host, string code, string account, Func<bool> current, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            if (!current()) throw new OperationCanceledException();
            await ReleaseLeftoverSessionsIfCurrent(current, cancellation);
            cancellation.ThrowIfCancellationRequested();
            if (!current() || handler == null || handler.Closed) throw new OperationCanceledException();
            string type = NextSessionType();
            if (!host)
            {
                // A watcher with a stored watch id uses it first; otherwise quick mode uses
                // quickJoinId; otherwise there is no id.
                string id = IsWatcher && watchSessionId != null ? watchSessionId : Quick ? quickJoinId : null;
                SessionJoinTarget target = new SessionJoinTarget(
                    id,
                    id == null ? code : null);
                // The delegate reports true only when a manager exists and is neither listening
                // nor shutting down.
                RoomJoinBackend backend = new RoomJoinBackend(target, type, handler, account, () => manager != null && !manager.IsListening && !manager.ShutdownInProgress);
                return await SessionJoinRecovery.Connect(
                    target,
                    account,
                    backend,
                    current,
                    cancellation,
                    diagnostic: stage => Debug.Log(caa.eei.bZW() + stage));
            }
            // Activity 24 always gets two seats, matching the value HostRoom passes for it.
            int seats = Activity == 24 ? 2 : RoomConnectionCapacity;
            if (Quick)
            {
                SessionOptions quickOptions = new()
                {
                    Type = type,
                    MaxPlayers = seats,
                    IsPrivate = false,
                    Name = caa.eei.bzK(),
                    SessionProperties = QuickProperties(),
                };
                // Quick sessions use the relay without an explicit region, unlike private rooms,
                // which pass roomRelayRegion.
                return await MultiplayerService.Instance.CreateSessionAsync(quickOptions.WithRelayNetwork().WithNetworkHandler(handler));
            }
            // For MatchRoom the session is tagged with Spectating.PrivateTag in string index 1;
            // otherwise it has no properties.
            SessionOptions options = new() {
                Type = type,
                MaxPlayers = seats,
                IsPrivate = true,
                Name = caa.eei.DI(),
                SessionProperties = MatchRoom ? new Dictionary<string, SessionProperty>
                {
                    { caa.eei.ajZ(), new SessionProperty(Spectating.PrivateTag, VisibilityPropertyOptions.Public, PropertyIndex.String1) },
                } : null,
            };
            return await MultiplayerService.Instance.CreateSessionAsync(options.WithRelayNetwork(roomRelayRegion).WithNetworkHandler(handler));
        }

        /// <summary>
        /// Yielding first lets the caller finish before leaving; the leave is skipped if generation
        /// changed or disposal began.
        /// </summary>
        async Task LeaveLater(int operation, string message)
        {
            await Task.Yield();
            if (operation == generation && !disposing) await Leave(message);
        }

        public async void HostRoom(Courtyard world, bool purist, int activity, int seats, bool? allowWatchers = null)
        {
            if (MatchmakingBlocksRoomChange(world)) return;
            // When a hangout must be left first, this call stops and the callback repeats it with
            // the world given after leaving.
            if (LeaveHangoutThen(next => HostRoom(next, purist, activity, seats, allowWatchers))) return;
            if (Phase != RoomPhase.Idle) return;
            Quick = false;
            IsWatcher = false;
            partyRequested = false;
            // With null, the room follows the MatchPrivacy default.
            roomAllowsWatchers = allowWatchers ?? MatchPrivacy.AllowWatchers;
            await Begin(world, true, purist, null, null, activity, activity == 24 ? 2 : seats);
        }

        public async void HostRoster(Courtyard world, string relayRegion, Dictionary<string, int> roster)
        {
            if (Phase != RoomPhase.Idle || world == null) return;
            Quick = false;
            IsWatcher = false;
            partyRequested = false;
            roomAllowsWatchers = MatchPrivacy.AllowWatchers;
            // A region that fails validation becomes null, so CreateSession passes a null relay
            // region.
            roomRelayRegion = PartyHostSelection.ValidRegion(relayRegion) ? relayRegion : null;
            matchStartAt = -1f;
            matchOpenedAt = Time.unscaledTime;
            // The seat count equals the roster size.
            await BeginRequested(world, true, world.tuning.purist, null, null, NetworkProtocol.Colosseum, roster.Count, null, true, roster);
        }

        public async void HostParty(Courtyard world, bool hangout, bool? allowWatchers = null)
        {
            if (Phase != RoomPhase.Idle) return;
            Quick = false;
            IsWatcher = false;
            partyRequested = true;
            // Hangouts never allow watchers; they use Commons with 12 seats, while other parties
            // use Colosseum with 6.
            roomAllowsWatchers = !hangout && (allowWatchers ?? MatchPrivacy.AllowWatchers);
            await Begin(world, true, world.tuning.purist, null, null, hangout ? NetworkProtocol.Commons : NetworkProtocol.Colosseum, hangout ? 12 : 6);
        }

        /// <summary>
        /// Only the player named as the rotation's host can start it; seats are teamSize times two,
        /// so teamSize 3 gives 6.
        /// </summary>
        public async void HostRotation(Courtyard world, PartyRotation rotation)
        {
            if (Phase != RoomPhase.Idle || world == null || !rotation.Valid()
                || rotation.host != PlayFabAccount.Instance.PlayerId)
                return;
            rotationPending = true;
            rotationSession = rotation.session;
            rotationRoster = RotationSeatRoster(rotation);
            rotationStartAt = -1f;
            Quick = false;
            IsWatcher = false;
            partyRequested = true;
            roomAllowsWatchers = true;
            roomRelayRegion = PartyHostSelection.ValidRegion(rotation.relayRegion) ? rotation.relayRegion : null;
            GameSession.SessionField = ArenaFields.Clamp(rotation.field);
            partyTeamSize = rotation.teamSize;
            partyAutoSize = false;
            partyBots = rotation.bots;
            await Begin(world, true, world.tuning.purist, null, null, NetworkProtocol.Colosseum, rotation.teamSize * 2);
        }

        /// <summary>
        /// Waits for a pending creation and then disposes the session; a failure in either step is
        /// logged by exception type only.
        /// </summary>
        static async Task DisposeWhenCreated(Task<ISession> pending)
        {
            try
            {
                await DisposeSession(await pending);
            }
            catch (Exception e)
            {
                Debug.LogWarning(caa.eei.bzk() + e.GetType().Name);
            }
        }
    }
}
