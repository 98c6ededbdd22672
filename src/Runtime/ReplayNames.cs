/*
 * Keeps a cache of account names looked up by id, refreshed in the background. Display answers at
 * once from the cache or the recorded name, and queues ids that are missing or older than Fresh.
 * Ask drains that queue in batches through Lookup, which by default posts to the server via
 * WebLookup. It then raises Resolved so callers can call Display again. Clock and Lookup can be
 * swapped, and ResetForTests clears the shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Torrinex {
  // Current account names for the PlayFab ids a replay recorded.
  public static class ReplayNames {
    /// <summary>The perspective of a replay this player uploaded from a guest seat.</summary>
    public const string Guest = "guest";
    /// <summary>
    /// Accepts 8 to 64 hex digits with an optional "playfab:" prefix. The whole string, prefix
    /// included, is used as the cache key and sent to the server.
    /// </summary>
    static readonly Regex Id = new Regex(@"^(?:playfab:)?([0-9A-Fa-f]{8,64})$");
    public static event Action Resolved;
    static readonly Dictionary<string, (string name, DateTime at)> cache = new Dictionary<string, (string, DateTime)>();
    static readonly HashSet<string> wanted = new HashSet<string>();
    static bool asking;
    static DateTime failedAt = DateTime.MinValue;
    public static TimeSpan Fresh = TimeSpan.FromMinutes(10), RetryAfterFailure = TimeSpan.FromMinutes(1);
    public static Func<DateTime> Clock = () => DateTime.UtcNow;
    public static Func<string[], Task<Dictionary<string, string>>> Lookup = WebLookup;

    // Current name first, else the recorded one.
    public static string Display(string playFabId, string recorded) {
      if (string.IsNullOrEmpty(playFabId) || !Id.IsMatch(playFabId)) return recorded;
      bool cached = cache.TryGetValue(playFabId, out var entry);
      // A stale entry is still returned below while its refresh runs, because Ask is not awaited.
      if (!cached || Clock() - entry.at > Fresh) { wanted.Add(playFabId); Ask(); }
      return cached && PlayerIdentity.Valid(entry.name) ? entry.name : recorded;
    }

    // Batched up to 20 ids; a server error puts the batch back and retries after a pause.
    public static async Task Ask() {
      if (asking || wanted.Count == 0 || Clock() - failedAt < RetryAfterFailure) return;
      asking = true;
      string[] ids = wanted.Take(20).ToArray();
      foreach (var id in ids) wanted.Remove(id);
      try {
        await Task.Yield();
        // Entries wanted during the yield join the same batch up to the cap.
        string[] more = wanted.Take(20 - ids.Length).ToArray();
        foreach (var id in more) wanted.Remove(id);
        ids = ids.Concat(more).ToArray();
        var found = await Lookup(ids);
        // Ids the reply leaves out are cached as an empty name, so they are not asked for again
        // until they go stale.
        foreach (var id in ids) cache[id] = (found != null && found.TryGetValue(id, out var n) ? n ?? "" : "", Clock());
        Resolved?.Invoke();
      } catch (Exception) {
        failedAt = Clock();
        foreach (var id in ids) wanted.Add(id);
      } finally { asking = false; }
      // Anything queued while this batch was in flight is sent next. If the batch just failed, the
      // next Display after RetryAfterFailure starts it instead.
      if (wanted.Count > 0 && Clock() - failedAt >= RetryAfterFailure) Ask();
    }

    public static bool Asking => asking;

    public static void ResetForTests() {
      cache.Clear(); wanted.Clear(); asking = false;
      failedAt = DateTime.MinValue; Resolved = null;
    }

    [Serializable] sealed class Request { public string[] ids; }
    [Serializable] sealed class Entry { public string id, name; }
    [Serializable] sealed class Reply { public Entry[] names; }

    const int ReaderLimit = 16 * 1024;

    static async Task<Dictionary<string, string>> WebLookup(string[] ids) {
      PlayFabAccount account = PlayFabAccount.Instance;
      if (!account.SignedIn) throw new InvalidOperationException("Not signed in");
      using var request = new UnityWebRequest(Server.BaseUrl + Server.ResolveNamesRoute, "POST");
      request.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(new Request { ids = ids })));
      request.downloadHandler = new DownloadHandlerBuffer();
      request.timeout = 15;
      request.SetRequestHeader("Content-Type", "application/json");
      request.SetRequestHeader("X-Torrinex-Player", account.Context.ClientSessionTicket);
      var send = request.SendWebRequest();
      while (!send.isDone) {
        // The download is polled once per yield. A body over 16 KiB is aborted, and like any throw
        // here it makes Ask requeue the batch.
        if (request.downloadedBytes > ReaderLimit) { request.Abort(); throw new InvalidOperationException("Response too large"); }
        await Task.Yield();
      }
      if (request.result != UnityWebRequest.Result.Success) throw new InvalidOperationException("Server returned " + request.responseCode);
      var reply = JsonUtility.FromJson<Reply>(request.downloadHandler.text);
      // Entries for ids that were not requested are dropped, and a repeated id makes ToDictionary
      // throw.
      return (reply?.names ?? Array.Empty<Entry>()).Where(e => e != null && ids.Contains(e.id))
        .ToDictionary(e => e.id, e => e.name ?? "");
    }
  }
}
