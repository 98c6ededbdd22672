/*
 * Runs the online room's spectating and direct-connection entry points: it refreshes a list of
 * live watchable sessions, routes a watch request through an optional confirmation and a hangout
 * leave before joining, and starts hosted or watched rooms. It also disposes matching multiplayer
 * sessions and replays an imported victory cue once the seat's state catches up. Each async path
 * records a generation or revision before awaiting and checks it again afterwards, so results from
 * a superseded operation are dropped. Seat helpers list the non-host seats and their connected
 * human clients.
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
        /// Fire-and-forget refresh. Callers may invoke it often, because the early returns throttle
        /// it to one query in flight and none before the backoff time.
        /// </summary>
        async void RefreshWatchListAsync()
        {
            // For example, with a WaitingLogInterval of 10, a failure at unscaledTime 100 makes
            // every call before 110 return at once.
            if (WatchListLoading || Time.unscaledTime < nextWatchListAttempt)
                return;
            if (!LobbyBudget.BackgroundQueryAllowed)
                return;
            // This path sets no backoff, so the check runs again on every call.
            if (string.IsNullOrWhiteSpace(Application.cloudProjectId))
            {
                WatchListError = caa.eei.bZy();
                return;
            }
            // The flag is set and the generation bumped before the first await. A result that
            // arrives after watchListGeneration has changed is recognised as stale and discarded.
            WatchListLoading = true;
            var operation = ++watchListGeneration;
            try
            {
                await EnsureServicesSignedIn();
                // The budget is charged only after sign-in has succeeded.
                LobbyBudget.BackgroundQuery();
                var options = new QuerySessionsOptions
                {
                    Count = WatchListLimit,
                    FilterOptions = new List<FilterOption>
                    {
                        new FilterOption(FilterField.StringIndex1, Spectating.LiveTag, FilterOperation.Equal),
                    },
                    SortOptions = new List<SortOption>
                    {
                        new SortOption(SortOrder.Descending, SortField.CreationTime),
                    },
                };
                var results = await MultiplayerService.Instance.QuerySessionsAsync(options);
                // A stale response leaves the list, the error and the timestamp untouched.
                if (operation != watchListGeneration)
                    return;
                // A full page means more sessions may exist. With a limit of 20 and 20 returned,
                // WatchListLimited is true.
                WatchListLimited = results.Sessions.Count >= WatchListLimit;
                // Old entries stay visible during loading and after failures; they are replaced
                // only by a current result.
                WatchList.Clear();
                foreach (var session in results.Sessions)
                {
                    // Sessions with no properties, without the expected key, or failing
                    // WatchListing.TryParse are skipped silently.
                    if (session == null || session.Properties == null)
                        continue;
                    if (!session.Properties.TryGetValue(caa.eei.Bs(), out var properties))
                        continue;
                    if (WatchListing.TryParse(session.Id, properties?.Value,
                        session.AvailableSlots, out var listing))
                        WatchList.Add(listing);
                }
                // Success does not push nextWatchListAttempt forward, so the next refresh may run
                // immediately.
                WatchListError = caa.eei.E();
                WatchListUpdatedAt = Time.unscaledTime;
            }
            catch (SessionException exception) when
                (exception.Error == SessionError.TooManyRequests)
            {
                // The rate limit is reported to the shared budget even for a stale operation, so
                // other lobby queries back off too.
                LobbyBudget.Limited(WaitingLogInterval);
                Debug.Log(caa.eei.CAA());
                if (operation == watchListGeneration)
                {
                    WatchListError = caa.eei.CAa();
                    nextWatchListAttempt = Time.unscaledTime + WaitingLogInterval;
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning(caa.eei.CAB() +
                    exception.GetType().Name + (caa.eei.Bq() + exception.Message));
                if (operation == watchListGeneration)
                {
                    WatchListError = caa.eei.CAb();
                    nextWatchListAttempt = Time.unscaledTime + WaitingLogInterval;
                }
            }
            finally
            {
                // Only the current operation releases the loading flag.
                if (operation == watchListGeneration)
                    WatchListLoading = false;
            }
        }

        /// <summary>
        /// Disposes sessions whose Type starts with NetworkProtocol.SessionType, one at a time. It
        /// iterates a copied list, so changes to the Sessions collection during the awaits cannot
        /// break the enumeration.
        /// </summary>
        static async Task DisposeMultiplayerSessions(CancellationToken cancellation,
            Func<bool> current)
        {
            foreach (var session in new List<ISession>(MultiplayerService.Instance.Sessions.Values))
            {
                cancellation.ThrowIfCancellationRequested();
                // A null current skips the staleness check. Otherwise a false result aborts the
                // remaining disposals.
                if (current != null && !current())
                    throw new OperationCanceledException();
                if (session == null ||
                    !session.Type.StartsWith(NetworkProtocol.SessionType, StringComparison.Ordinal))
                    continue;
                try
                {
                    // Each dispose gets at most 5 seconds before the loop moves on. Task.WhenAny
                    // does not rethrow a fault of the finished task, so the catch only sees errors
                    // thrown while starting the dispose.
                    await Task.WhenAny(DisposeSession(session), Task.Delay(5000));
                }
                catch (Exception exception)
                {
                    Debug.LogWarning(caa.eei.CAC() +
                        exception.GetType().Name);
                }
            }
        }

        /// <summary>
        /// Watch entry point. An unconfirmed request from a host whose searching multi-member party
        /// is in a hangout or a waiting party room first asks for confirmation. Both the
        /// confirmation callback and the hangout-leave continuation re-enter through the overload
        /// with confirmed set, passing the captured lobby, account and generation.
        /// </summary>
        public async void RequestWatchRoom(Courtyard world, WatchListing listing, string code,
            bool confirmed = false)
        {
            if (!ValidateWatchRequest(world, listing, code))
                return;

            // Br. 16 snapshot: this intent's party and account, captured once and
            // threaded through the confirmation prompt, the leave, and this join; a
            // later session or account change cannot redirect the choice.
            var party = PartyService.Instance;
            if ((InHangout || (PartyRoom && Phase == RoomPhase.Waiting)) &&
                IsHost && party != null && party.InParty && party.IsLeader &&
                party.Members.Count > 1 && party.Searching && !confirmed)
            {
                var account = new SessionJoinAccount(
                    PlayFabAccount.Instance.Context, PlayFabAccount.Instance.PlayerId);
                var operation = generation;
                var lobby = party.LobbyId;
                world.Menu.ConfirmWatchDuringSearch(() =>
                    RequestWatchRoom(world, listing, code, true, lobby, account, operation));
                return;
            }
            var requestedAccount = new SessionJoinAccount(
                PlayFabAccount.Instance.Context, PlayFabAccount.Instance.PlayerId);
            var requestedLobby = party?.LobbyId;
            // When LeaveHangoutThen returns true, it has taken over and will continue with the
            // overload, so nothing more happens here.
            if (LeaveHangoutThen(next =>
                    RequestWatchRoom(next, listing, code, true, requestedLobby,
                        requestedAccount, generation),
                confirmed && (party?.Searching ?? false)))
                return;
            // A null listing passes a null match id.
            await Watch(world, listing?.id, code, null);
        }

        /// <summary>
        /// Refused with an error when direct connections are disallowed, and ignored unless the
        /// room is Idle. These fields are set before Begin so it starts with them; a null
        /// allowWatchers falls back to MatchPrivacy.AllowWatchers.
        /// </summary>
        async Task StartRoom(bool party, bool? allowWatchers, Courtyard world, bool host,
            string address, int activity, int seats)
        {
            if (!RelayConnectionPolicy.AllowDirectQa)
            {
                Error = caa.eei.CAc();
                return;
            }
            if (Phase != RoomPhase.Idle)
                return;
            IsWatcher = false;
            partyRequested = party;
            roomAllowsWatchers = allowWatchers ?? MatchPrivacy.AllowWatchers;
            await Begin(world, host, world.tuning.purist, null, address, activity, seats);
        }

        // Arrive without hosting: match id and code are null, only the address is known.
        async Task StartWatching(Courtyard world, string address)
        {
            // The same direct-connection gate as StartRoom.
            if (!RelayConnectionPolicy.AllowDirectQa)
            {
                Error = caa.eei.CAD();
                return;
            }
            await Watch(world, null, null, address);
        }

        /// <summary>
        /// Acts only on a valid permission for a valid seat with a released clip. It then yields
        /// frame by frame until the match, owner, report (for non-watchers) and look for that seat
        /// agree with the permission, or until cancellation, a generation change or an account
        /// change stops it.
        /// </summary>
        async Task ImportVictory(VictoryImportedCue cue)
        {
            if ((ImportedOpen()) &&
                cue?.permission != null &&
                cue.permission.Valid(true) &&
                Teams.ValidSeat(cue.actor) &&
                CelebrationLibrary.Released(cue.permission.clipId) != null)
            {
                var operation = importedGeneration;
                var account = PlayFabAccount.Instance.Revision;
                var window = victoryWindow.Value;
                var token = ImportedToken();

                try
                {
                    while (!token.IsCancellationRequested && ImportedOpen() &&
                        operation == importedGeneration &&
                        account == PlayFabAccount.Instance.Revision &&
                        (ImportedMatch != cue.permission.matchId ||
                            ImportedOwner(cue.actor) != cue.permission.owner ||
                            (!IsWatcher && ImportedReport?.id != cue.permission.matchId) ||
                            !ImportedLookReady(cue.actor)))
                        await Task.Yield();

                    // These conditions are checked again because the loop can also end by
                    // aborting.
                    if (token.IsCancellationRequested || !ImportedOpen() ||
                        operation != importedGeneration ||
                        account != PlayFabAccount.Instance.Revision)
                        return;

                    var borrowed = World.Seat(cue.actor)?.appearance?.Wardrobe;
                    if (borrowed == null || !borrowed.LookReady || borrowed.LookFailed)
                        return;
                    // The captured LookRevision lets Retain detect, through the last lambda, a
                    // change to the borrowed look while it runs.
                    var waiting = borrowed.LookRevision;

                    await importedVictory.Retain(window,
                        cue.permission.matchId, cue.permission.owner, cue, waiting,
                        importedAdmission, () => Time.unscaledTimeAsDouble,
                        () => borrowed.LookRevision != waiting, token);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Lazy sequence. With a SeatCount of 4 and a HostSeat of 0, it yields 1, 2 and 3.
        /// </summary>
        IEnumerable<int> RemoteSeats()
        {
            for (var seat = 0; seat < SeatCount; seat++)
                if (seat != HostSeat)
                    yield return seat;
        }

        /// <summary>
        /// Connection and bot status are read as the sequence is enumerated, not when it is
        /// created.
        /// </summary>
        IEnumerable<ulong> RemoteClients()
        {
            foreach (var seat in RemoteSeats())
                if (seats[seat].Connected && !seats[seat].bot)
                    yield return seats[seat].client;
        }
    }
}
