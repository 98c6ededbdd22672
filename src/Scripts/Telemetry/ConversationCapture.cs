using System;
using System.Threading.Tasks;
using PlayFab;
using UnityEngine;
using UnityEngine.Networking;

namespace Torrinex
{
    // Posts chat lines to the conversation hub. Field names are the hub's contract.
    public static class ConversationCapture
    {
        [Serializable] sealed class RequestBody { public string lobby, id, match, text; }

        // Fire-and-forget: capture can never block play, chat or sign-in.
        public static Task Party(string lobby, string message) => Send(new RequestBody { lobby = lobby, id = Guid.NewGuid().ToString("N"), text = message });

        // The typed sentence, with a fresh id and the text cleaned before it is sent.
        public static Task Match(string match, string text) => Send(
            new RequestBody { match = match, id = Guid.NewGuid().ToString("N"), text = PostMatchLobby.Clean(text) });

        // Delivery is at least once. The id is set once, before the first try, and every attempt ships
        // the same body, so a send and its retry carry one stable key. A retry can still double a line
        // the server accepted but whose answer was lost.
        static async Task Send(RequestBody body)
        {
            // A hung hub must not pile up requests.
            if (Application.isBatchMode || pending >= 4) return;
            // Both the account and its context are captured once; a later context that is a
            // different object means a new session, and this send then stops.
            PlayFabAccount account = PlayFabAccount.Instance;
            PlayFabAuthenticationContext context = account.Context;
            if (!account.SignedIn || context == null) return;
            // Counted only after the early returns, and always undone in finally, so the cap of 4
            // cannot leak.
            pending++;
            try
            {
                // `Deliver` owns the backoff; failure is silence.
                await Deliver(
                    async () =>
                    {
                        using (UnityWebRequest request = new UnityWebRequest(
                            "https://wizard-battle-backend.onrender.com/conversation", UnityWebRequest.kHttpVerbPOST))
                        {
                            request.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(body)));
                            request.downloadHandler = new DownloadHandlerBuffer();
                            // Each try waits up to 6 seconds; with two backoff waits of 2 and 4
                            // seconds, a line can take about 24 seconds in all.
                            request.timeout = 6;
                            // Following a redirect would carry the session ticket to another host.
                            request.redirectLimit = 0;
                            request.SetRequestHeader("Content-Type", "application/json");
                            request.SetRequestHeader("X-Auth-Ticket", context.ClientSessionTicket);
                            UnityWebRequestAsyncOperation operation = request.SendWebRequest();
                            while (!operation.isDone)
                            {
                                // Checked on every poll: over 8192 bytes downloaded or a change of
                                // session ends this try without retry.
                                if (!account.SignedIn || account.Context != context || request.downloadedBytes > 8192UL)
                                {
                                    request.Abort();
                                    return true; // signed out or answer too large: counts as done, no retry
                                }
                                // Yields between polls so the wait does not block the caller.
                                await Task.Yield();
                            }
                            // Any other code, including 5xx and 429, or a network error leaves
                            // responseCode outside this list, so it is retried.
                            return request.responseCode == 200L || request.responseCode == 400L
                                || request.responseCode == 401L || request.responseCode == 403L
                                || request.responseCode == 404L || request.responseCode == 410L;
                        }
                    },
                    () => account.SignedIn && account.Context == context,
                    (ms) => Task.Delay(ms)); // backoff grows linearly; a sign-out stops it (current())
            }
            catch (Exception) { }
            finally { pending--; }
        }

        // The backoff, with the transport injected. `send` returns true on a 200, and also on a
        // 400/401/403/404/410, because a fresh copy of a rejected line is rejected again.
        public static async Task<bool> Deliver(Func<Task<bool>> send, Func<bool> current, Func<int, Task> delay)
        {
            for (int attempt = 0; attempt < 3 && current(); attempt++)
            {
                // Attempt 1 waits 2000 ms and attempt 2 waits 4000 ms, and there are never more
                // than 3 tries.
                if (attempt > 0) await delay(attempt * 2000);
                // Checked again after the wait, so a sign-out during backoff sends nothing more.
                if (!current()) break;
                try { if (await send()) return true; }
                catch (Exception) { }
            }
            // False after three failed tries or a change of session; Send ignores the result.
            return false;
        }

        /// <summary>
        /// Number of sends still in flight, capped at 4.
        /// </summary>
        static int pending;
    }
}
