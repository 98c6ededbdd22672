/*
 * Starts online play for the room component. A quick-match search queries open sessions and then
 * joins the oldest suitable one, or creates a room if none is found. A party search either arms
 * the leader's hangout hand-off or defers to the party service's team search. The remaining
 * methods create rooms directly or issue imported celebration requests. The quick search shares
 * Searching, Quick, quickSeats and the generation counter with FindOpenRoomPatiently, and a search
 * counts as live only while Searching is set and the generation captured at its start still
 * matches.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unity.Services.Multiplayer;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Torrinex
{
    public sealed partial class OnlineRoom : MonoBehaviour
    {
        /// <summary>
        /// Yields lazily, so each enumeration reads the seats as they are at that moment; a seat
        /// counts only if it is both connected and on the field.
        /// </summary>
        IEnumerable<ulong> HumanClientIds()
        {
            foreach (var i in RemoteSeats())
                if (seats[i].Connected && seats[i].onField) yield return seats[i].client;
        }

        async void FindQuickMatch(Courtyard world, int seats = 4, bool preserveWait = false)
        {
            if (PartyService.Instance?.MatchmakingActive ?? false) return;
            // The deferred retry passes only the world and seat count, so preserveWait falls back
            // to false and the wait clock restarts.
            if (LeaveHangoutThen(w => FindQuickMatch(w, seats))) return;
            if (world == null)
            {
                Debug.LogWarning("[Matchmaking] quick match has no world.");
                return;
            }
            // The seat request is capped at 4 before Teams.Clamp, so asking for 6 seats clamps 4.
            quickSeats = Teams.Clamp(Mathf.Min(seats, 4));
            partyRequested = false;
            if (GameMenu.AccountRequired)
            {
                Debug.Log("[Matchmaking] quick match needs an account first.");
                world.Menu.RequireAccount();
                return;
            }
            if (Phase != RoomPhase.Idle || disposing || Searching || GameMenu.ConfigurationLoading)
            {
                Debug.Log("[Matchmaking] quick match ignored: phase=" + Phase + ", disposing=" + disposing
                    + ", searching=" + Searching + ", loading=" + GameMenu.ConfigurationLoading);
                return;
            }
            if (!PlayFabAccount.Instance.SignedIn)
            {
                Error = "Sign in to play online.";
                world.Menu.ShowRoot(MenuPage.Online);
                return;
            }
            if (string.IsNullOrWhiteSpace(Application.cloudProjectId))
            {
                Error = "Online play is not available in this build.";
                world.Menu.ShowRoot(MenuPage.Online);
                return;
            }
            // A resumed search keeps its original start time only when one was already recorded
            // (not negative); otherwise the clock starts now.
            if (!preserveWait || quickSearchStartedAt < 0d)
                quickSearchStartedAt = Time.realtimeSinceStartupAsDouble;
            Error = "";
            Searching = true;
            Quick = true;
            IsWatcher = false;
            roomAllowsWatchers = MatchPrivacy.AllowWatchers;
            acceptingChallenge = null;
            matchFoundAt = quickStartAt = -1f;
            // Captured so that every await below can detect a cancelled or superseded search by
            // comparing against the current generation.
            var operation = generation;
            World = world;
            Debug.Log("[Matchmaking] quick match search begin.");
            world.Menu.ShowRoot(MenuPage.Room);
            try
            {
                var restriction = await RankedMatch.QueueRestriction();
                if (restriction != null)
                {
                    Searching = false;
                    Error = restriction;
                    world.Menu.ShowRoot(MenuPage.Online);
                    return;
                }
                // The restriction lookup awaited, and the search may have been cancelled or
                // replaced meanwhile.
                if (!Searching || operation != generation) return;
                await EnsureServicesSignedIn(default(CancellationToken));
                var found = await FindOpenRoomPatiently(operation);
                // A null from a cancelled search is skipped here because Searching or the
                // generation no longer matches.
                if (found == null && Searching && operation == generation)
                {
                    // a short random pause keeps simultaneous searchers from all creating rooms
                    await Task.Delay(Random.Range(600, 2400));
                    // Random.Range with ints excludes its maximum, so the pause is 600 to 2399 ms.
                    found = await FindOpenRoomPatiently(operation);
                }
                if (!Searching || operation != generation || world == null) return;
                Searching = false;
                quickJoinId = found;
                Debug.Log("[Matchmaking] quick match " + (found == null ? "found no room; creating one" : "joining " + found)
                    + (quickSeats > 2 ? " with team seats" : ""));
                // A null result means this client creates the room; otherwise it joins quickJoinId
                // with the clamped seat count.
                await Begin(world, found == null, world.tuning.purist, null, null, NetworkProtocol.Colosseum, quickSeats);
            }
            catch (Exception e)
            {
                // Any failure in the restriction check, sign-in, query or Begin lands here and
                // clears both search flags before returning to the online menu.
                Debug.LogWarning("[Matchmaking] quick match failed: " + e.GetType().Name + ": " + e.Message);
                ServiceHealth.Exception("Matchmaking", "QuickMatch", e);
                Searching = false;
                Quick = false;
                Error = "Could not search for a match.";
                if (world != null) world.Menu.ShowRoot(MenuPage.Online);
            }
        }

        /// <summary>
        /// Returns the first session, oldest created first among at most 20 results, that is
        /// neither the excepted id nor the suppressed quick room and is quick-joinable for
        /// quickSeats; returns null if none qualifies.
        /// </summary>
        public async Task<string> FindOpenRoom(string except)
        {
            // Counts the query against the lobby budget before it is sent.
            LobbyBudget.QuickQuery();
            var q = new QuerySessionsOptions
            {
                Count = 20,
                FilterOptions = new List<FilterOption>
                {
                    new FilterOption(FilterField.StringIndex1, ActiveQuickTag, FilterOperation.Equal),
                    new FilterOption(FilterField.IsLocked, RoomInformation.OpenFilterValue, FilterOperation.Equal),
                },
                SortOptions = new List<SortOption> { new SortOption(SortOrder.Ascending, SortField.CreationTime) },
            };
            foreach (var s in (await MultiplayerService.Instance.QuerySessionsAsync(q)).Sessions)
                if (s.Id != except && s.Id != SuppressedQuickRoom && SpectatorRules.QuickJoinable(s.MaxPlayers, s.AvailableSlots, s.IsLocked, quickSeats)) return s.Id;
            return null;
        }

        /// Under the service's request cap, waits out a growing backoff and
        /// retries, up to three times; a search that ended meanwhile stops quietly.
        async Task<string> FindOpenRoomPatiently(int operation)
        {
            // Traced: a rate-limited query waits 1500, then 3000, then 5000 ms. On a fourth
            // rate-limited query a is 3, the filter fails and the exception reaches the caller.
            // Any other exception propagates at once.
            int[] wait = { 1500, 3000, 5000 };
            for (var a = 0; ; a++)
            {
                try
                {
                    return await FindOpenRoom(null);
                }
                catch (SessionException e) when (e.Error == SessionError.RateLimitExceeded && a < wait.Length)
                {
                }
                LobbyBudget.Limited(wait[a] / 1000f);
                Debug.Log("[Matchmaking] lobby query capped; waiting " + wait[a] + " ms to retry.");
                await Task.Delay(wait[a]);
                // After each pause, a search that ended returns null instead of querying again.
                if (!Searching || operation != generation) return null;
            }
        }

        async void QueuePartyMatch(Courtyard world)
        {
            // a leader of a gathered party drives the search for everyone;
            // otherwise the party service runs its own team search
            var party = PartyService.Instance;
            if (party == null || party.MatchmakingActive || HoldHangout) return;
            // The hand-off applies only to a hosting leader with at least one other member, either
            // in a hangout or waiting in a party room.
            if ((InHangout || (PartyRoom && Phase == RoomPhase.Waiting)) &&
                IsHost && party != null && party.IsLeader && party.Members.Count > 1)
            {
                var leader = party.Members.Find(m => m.IsLeader);
                if (leader == null) { world.Menu.PartyNote("Nobody holds the party yet.", "Ask your party leader to start the search."); return; }
                var account = PlayFabAccount.Instance.PlayerId;
                // The account id is read now, so the deferred start uses the player who asked even
                // if it runs later.
                afterHangout = w => _ = StartPartyMatchmaking(account);
                HoldHangout = true;
                var held = await party.MakeLeader(leader);
                // If this client is still leader after the MakeLeader call, the hold and callback
                // are undone and the returned text is shown as a party note.
                if (party.IsLeader) { afterHangout = null; HoldHangout = false; if (world != null) world.Menu.PartyNote(held, "Ask your party leader to start the search."); }
                return;
            }
            // Reached when not in a hosted hangout or waiting party room, not the leader, or alone
            // in the party.
            if (party != null) party.FindTeamMatch(false, 1);
        }

        /// Issues one imported celebration request and hands it to the host.
        async Task IssueImportedRequest(
            CelebrationPermission request, int selection, int look, IShopInventory inventory, CancellationToken cancel)
        {
            // Generation, account revision, seat and victory window are snapshotted so that
            // ImportedRequestStillCurrent can discard a permission that arrives after any of them
            // changed.
            var operation = importedGeneration;
            var account = PlayFabAccount.Instance.Revision;
            var seat = LocalSeat;
            var window = victoryWindow.Value;
            try
            {
                var permission = await importedAdmission.Issue(request.Copy(), cancel);
                if (!ImportedRequestStillCurrent(cancel, selection, request, look, inventory, operation, account, seat, window)) return;

                var cue = new VictoryImportedCue { actor = seat, permission = permission };
                // The host authorizes the cue locally, while other clients send it on.
                if (IsHost)
                    await AuthorizeImportedRequest(cue, 0);
                else
                    SendImported(caa.eei.aIk(), 0, cue);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Acts only from Idle with a world, always opening a two-seat room. Unlike
        /// CreateWithAdmission it skips the matchmaking and hangout checks, records matchOpenedAt,
        /// and passes no admission.
        /// </summary>
        public async void Create(Courtyard world, string code = null)
        {
            if (Phase != RoomPhase.Idle || world == null) return;
            Quick = false;
            IsWatcher = false;
            partyRequested = false;
            roomAllowsWatchers = MatchPrivacy.AllowWatchers;
            matchOpenedAt = Time.unscaledTime;
            await BeginRequested(world, false, world.tuning.purist, code, null, NetworkProtocol.Colosseum, 2, null, true, null);
        }

        public async void CreateWithAdmission(Courtyard world, string code = null, PartyCommonsAdmission admission = null)
        {
            // Matchmaking or an active hangout can stop or defer the creation before the Idle
            // check, and the deferred call replays the same code and admission.
            if (MatchmakingBlocksRoomChange(world)) return;
            if (LeaveHangoutThen(w => CreateWithAdmission(w, code, admission))) return;
            if (Phase != RoomPhase.Idle) return;
            Quick = false;
            IsWatcher = false;
            partyRequested = false;
            roomAllowsWatchers = MatchPrivacy.AllowWatchers;
            await BeginRequested(world, false, world.tuning.purist, code, null, NetworkProtocol.Colosseum, 2, admission, false, null);
        }
    }
}
