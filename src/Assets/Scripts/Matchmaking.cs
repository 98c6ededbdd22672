/*
 * Adapts PlayFab's callback-style multiplayer calls to tasks. Request dispatches on the request's
 * runtime type and completes a TaskCompletionSource from the success or failure callback. Bounded
 * faults the task with a timeout after 60 seconds. If a create, join or join-lobby success arrives
 * after the task has already finished, CleanupLate cancels the ticket or leaves the lobby so
 * nothing stays held on the server. Failures are passed to ServiceHealth before the task faults.
 */
using System;
using System.Threading.Tasks;
using PlayFab;
using PlayFab.MultiplayerModels;
using UnityEngine;

namespace Torrinex
{
    public sealed class MatchmakingBackend : IMatchmakingBackend
    {
        readonly PlayFabMultiplayerInstanceAPI api;

        public MatchmakingBackend(PlayFabMultiplayerInstanceAPI api) { this.api = api; }

        public Task<T> Request<T>(object request)
        {
            var completion = new TaskCompletionSource<T>();
            void Failed(PlayFabError error)
            {
                // The finally block makes sure the task faults even if health reporting throws.
                try { ServiceHealth.PlayFab(error, null); }
                finally { completion.TrySetException(new PlayFabRequestFailure(error.Error, error.RetryAfterSeconds)); }
            }
            try
            {
                // TrySetResult returns false when the task already ended, for example by timeout.
                // Only these three calls trigger cleanup, so late results of the other calls are
                // just dropped.
                if (request is CreateMatchmakingTicketRequest create) api.CreateMatchmakingTicket(create,
                    v => { if (!completion.TrySetResult((T)(object)v)) _ = CleanupLate(create, v); }, Failed, null, null);
                else if (request is JoinMatchmakingTicketRequest join) api.JoinMatchmakingTicket(join,
                    v => { if (!completion.TrySetResult((T)(object)v)) _ = CleanupLate(join, v); }, Failed, null, null);
                else if (request is CancelMatchmakingTicketRequest cancel) api.CancelMatchmakingTicket(cancel, v => completion.TrySetResult((T)(object)v), Failed, null, null);
                else if (request is GetMatchmakingTicketRequest status) api.GetMatchmakingTicket(status, v => completion.TrySetResult((T)(object)v), Failed, null, null);
                else if (request is GetMatchRequest match) api.GetMatch(match, v => completion.TrySetResult((T)(object)v), Failed, null, null);
                else if (request is JoinArrangedLobbyRequest joinLobby) api.JoinArrangedLobby(joinLobby,
                    v => { if (!completion.TrySetResult((T)(object)v)) _ = CleanupLate(joinLobby, v); }, Failed, null, null);
                else if (request is GetLobbyRequest get) api.GetLobby(get, v => completion.TrySetResult((T)(object)v), Failed, null, null);
                else if (request is UpdateLobbyRequest update) api.UpdateLobby(update, v => completion.TrySetResult((T)(object)v), Failed, null, null);
                else if (request is LeaveLobbyRequest leave) api.LeaveLobby(leave, v => completion.TrySetResult((T)(object)v), Failed, null, null);
                else throw new ArgumentException("unsupported matchmaking request", nameof(request));
            }
            catch (Exception e) { completion.TrySetException(e); }
            return Bounded(completion);
        }

        async Task CleanupLate(object request, object result)
        {
            try
            {
                // A create is cancelled with the TicketId from its result. A join is cancelled
                // with the request's own TicketId, so its result is not needed.
                if (request is CreateMatchmakingTicketRequest create && result is CreateMatchmakingTicketResult lateTicket)
                    await Request<CancelMatchmakingTicketResult>(new CancelMatchmakingTicketRequest { QueueName = create.QueueName, TicketId = lateTicket.TicketId });
                else if (request is JoinMatchmakingTicketRequest join)
                    await Request<CancelMatchmakingTicketResult>(new CancelMatchmakingTicketRequest { QueueName = join.QueueName, TicketId = join.TicketId });
                else if (request is JoinArrangedLobbyRequest joinLobby && result is JoinLobbyResult lobby)
                    await Request<LobbyEmptyResult>(new LeaveLobbyRequest { LobbyId = lobby.LobbyId, MemberEntity = joinLobby.MemberEntity });
            }
            catch (Exception e) { Debug.LogWarning("late matchmaking cleanup failed: " + PlayFabAccount.Friendly(e)); }
        }

        static async Task<T> Bounded<T>(TaskCompletionSource<T> completion)
        {
            var timeout = Task.Delay(TimeSpan.FromSeconds(60));
            // After the timeout fires, a late success callback's TrySetResult fails, which starts
            // CleanupLate. The final await either returns the result or rethrows the stored
            // exception.
            if (await Task.WhenAny(completion.Task, timeout) != completion.Task) completion.TrySetException(new System.TimeoutException("PlayFab did not answer matchmaking."));
            return await completion.Task;
        }
    }
}
