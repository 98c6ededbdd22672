/*
 * Runs replay restores one at a time through a ReplayRestorer and holds extra requests in a queue.
 * The component is created on first access, hidden and kept across scene loads. The restorer and
 * queue are rebuilt when the account revision changes or a test transport is set. Public calls
 * either start work through Run, which owns the working flag and cancellation source, or add to
 * the queue that Drain empties. Update cancels work while the game is busy, resumes draining
 * afterwards and retries Found or Receipt items about once a minute. The nested transport posts
 * JSON to the replay host and downloads files with range resume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Torrinex
{

  // One object that owns the restore queue for the whole session and holds downloads back while the game is busy.
  public sealed class ReplayRestoreService : MonoBehaviour
  {
    static ReplayRestoreService instance;
    /// <summary>
    /// When set, this replaces the web transport and makes Available true even when signed out.
    /// </summary>
    static IReplayRestoreTransport transportOverride;

    /// <summary>
    /// Items waiting to restore, in order. The Contains checks keep out duplicates. The queue is
    /// cleared by Rebuild, by Stop, or when an item ends with a failed or busy-game note.
    /// </summary>
    readonly List<RestoreItem> queued = new List<RestoreItem>();
    ReplayRestorer restorer;
    bool working;
    event Action notify;
    CancellationTokenSource cancel;
    /// <summary>
    /// Unscaled time before which Update skips retries. It starts at 0, so the first idle Update
    /// checks at once.
    /// </summary>
    float nextRetry;
    /// <summary>
    /// Last account revision seen, so OnAccount can ignore Changed events that did not bump it.
    /// </summary>
    int revision;

    public static ReplayRestoreService Instance
    {
      get
      {
        if (instance == null)
        {
          var go = new GameObject(Strings.ReplayRestoreService);
          DontDestroyOnLoad(go);
          go.hideFlags = HideFlags.HideInHierarchy;
          instance = go.AddComponent<ReplayRestoreService>();
        }
        return instance;
      }
    }

    public static bool Available => PlayFabAccount.Instance.SignedIn || transportOverride != null;

    // Tests swap in their own transport through here.
    public static void UseTransportForChecks(IReplayRestoreTransport transport)
    {
      transportOverride = transport;
      // Only an existing instance needs rebuilding. An instance created later picks up the
      // override in Awake.
      if (instance != null) instance.Rebuild();
    }

    public ReplayRestorer Restorer { get => restorer; private set => restorer = value; }
    public bool Working { get => working; private set => working = value; }
    public event Action Changed {
      add => notify += value;
      remove => notify -= value;
    }

    public static string Downloads => System.IO.Path.Combine(Application.persistentDataPath, Strings.ReplayDownloadsFolder);

    void Awake()
    {
      Rebuild();
      // Awake runs inside AddComponent, so the restorer exists before Instance returns.
      revision = PlayFabAccount.Instance.Revision;
      PlayFabAccount.Instance.Changed += OnAccount;
    }

    void OnDestroy()
    {
      PlayFabAccount.Instance.Changed -= OnAccount;
      cancel?.Cancel();
    }

    void Rebuild()
    {
      // Cancelling lets running work end. Run's finally block still clears the working flag.
      cancel?.Cancel();
      queued.Clear();
      Restorer = new ReplayRestorer(MatchArchive.Folder, Downloads, ReplayRestoreLedger.Shared, transportOverride ?? new WebTransport(), () => DateTime.UtcNow);
      Restorer.KnownHashes = ReplaySharing.KnownHashes;
      // Subscribers hear both service state changes and restorer changes through the one event.
      Restorer.Changed += () => notify?.Invoke();
      notify?.Invoke();
    }

    void OnAccount()
    {
      if (PlayFabAccount.Instance.Revision == revision) return;
      revision = PlayFabAccount.Instance.Revision;
      Rebuild();
    }

    public bool Queued(RestoreItem item) => queued.Contains(item);
    public int QueueLength => queued.Count;

    public async void Refresh()
    {
      // A Refresh made while busy is dropped, not queued.
      if (working) return;
      await Run(t => Restorer.Refresh(t));
    }

    public async void RestoreOne(RestoreItem item)
    {
      // While busy, the item is queued once. Drain or Update picks it up later.
      if (working)
      {
        if (!queued.Contains(item))
        {
          queued.Add(item);
          notify?.Invoke();
        }
        return;
      }
      await Run(t => Restorer.Restore(item, t));
      // Drain then continues with anything queued while the direct restore ran.
      await Drain();
    }

    public async void RestoreAll()
    {
      // Only actionable items not already queued are appended, in the restorer's list order.
      foreach (var i in Restorer.Items.Where(i => i.Actionable && !queued.Contains(i))) queued.Add(i);
      notify?.Invoke();
      if (!working) await Drain();
    }

    async Task Drain()
    {
      // The loop stops when other work starts, the queue empties or the game turns busy. Items
      // left over wait for Update.
      while (!working && queued.Count > 0 && !ReplaySharing.GameBusy)
      {
        var next = queued[0];
        // The item is removed before restoring, so the loop never repeats a failed or skipped
        // item.
        queued.RemoveAt(0);
        // Items can leave the list out from under the queue, so only restore what is still listed.
        if (next.Actionable && Restorer.Items.Contains(next)) await Run(t => Restorer.Restore(next, t));
        // A failed or busy-game note on the item just handled ends the whole batch.
        if (next.note == Strings.ReplayRestoreFailed || next.note == Strings.ReplayRestoreBusyGame)
        {
          queued.Clear();
          notify?.Invoke();
        }
      }
    }

    async Task Run<T>(Func<CancellationToken, Task<T>> work)
    {
      // A second call while work runs returns without invoking work.
      if (working) return;
      working = true;
      cancel = new CancellationTokenSource();
      notify?.Invoke();
      try
      {
        await work(cancel.Token);
      }
      catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException || e is System.IO.InvalidDataException)
      {
        Debug.LogWarning($"[ReplayRestoreService] restore stopped: {e.Message}");
      }
      finally
      {
        // This runs on success, failure or cancellation, so later calls are never blocked by a
        // stale flag.
        working = false;
        cancel.Dispose();
        cancel = null;
        notify?.Invoke();
      }
    }

    // Explicit stop: drops the queued items and cancels the running one.
    public void Stop()
    {
      // The queue is cleared first, so Drain finds it empty when the cancelled restore returns.
      queued.Clear();
      cancel?.Cancel();
    }

    void Update()
    {
      // A busy game cancels running work. The next line then blocks new work until the game is
      // idle.
      if (working && ReplaySharing.GameBusy) cancel?.Cancel();
      if (working || !Available || ReplaySharing.GameBusy) return;
      if (queued.Count > 0)
      {
        // Queued items take priority over periodic retries.
        _ = Drain();
        return;
      }
      if (Time.unscaledTime < nextRetry) return;
      // The window moves forward before the check, so the scan runs at most once per 60 seconds
      // even when nothing is due.
      nextRetry = Time.unscaledTime + 60f;
      if (Restorer.Items.Any(i => i.state == RestoreState.Found || i.state == RestoreState.Receipt))
        _ = Run(t => Restorer.RetryDue(t));
    }

    sealed class WebTransport : IReplayRestoreTransport
    {
      static string Api => ReplayHost.Replays;

      public async Task<RestoreLibraryReply> Library(string cursor, CancellationToken token)
      {
        // The first page, with a null or empty cursor, sends an empty JSON object.
        var reply = await Call($"v1/library/{PlayFabAccount.Instance.PlayerId}", string.IsNullOrEmpty(cursor) ? "{}" :
          $"{{\"cursor\":\"{cursor}\"}}", token);
        RestoreLibraryReply parsed = null;
        try
        {
          // A body that fails to parse becomes a default reply. It carries only the HTTP code and
          // the header's retry value.
          parsed = JsonUtility.FromJson<RestoreLibraryReply>(reply.json);
        }
        catch (ArgumentException)
        {
          parsed = null;
        }
        parsed ??= new RestoreLibraryReply();
        parsed.http = reply.http;
        // A positive retryAfter in the body wins. Otherwise the header is used: body 0 and header
        // 30 give 30.
        if (parsed.retryAfter <= 0) parsed.retryAfter = reply.retryAfterSeconds;
        return parsed;
      }

      public async Task<RestoreReply> Restore(string matchId, string sha256, CancellationToken token)
      {
        // The sha256 field is left out when null.
        var body = $"{{\"matchId\":\"{matchId}\"" + (sha256 != null ? $",\"sha256\":\"{sha256}\"" : "") + "}";
        var reply = await Call("v1/restore", body, token);
        RestoreReply parsed = null;
        try
        {
          parsed = JsonUtility.FromJson<RestoreReply>(reply.json);
        }
        catch (ArgumentException)
        {
          parsed = null;
        }
        parsed ??= new RestoreReply();
        parsed.http = reply.http;
        if (parsed.retryAfter <= 0) parsed.retryAfter = reply.retryAfterSeconds;
        return parsed;
      }

      async Task<(int http, string json, int retryAfterSeconds)> Call(string route, string json, CancellationToken token)
      {
        // The account revision is captured at request time and checked when the response returns, so a reply never
        // outlives the account that asked for it.
        var account = PlayFabAccount.Instance;
        var revision = account.Revision;
        // Signed out returns 401 without a network request.
        if (!account.SignedIn) return (401, Strings.ReplayRestoreSignedOut, 0);

        using var req = new UnityWebRequest(Api + route, UnityWebRequest.kHttpVerbPOST);
        req.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(json));
        req.downloadHandler = new DownloadHandlerBuffer();
        req.timeout = 30;
        req.SetRequestHeader(Strings.HeaderContentType, Strings.ContentTypeJson);
        req.SetRequestHeader(Strings.HeaderPlayFabTicket, account.Context.ClientSessionTicket);
        var op = req.SendWebRequest();
        while (!op.isDone)
        {
          // Cancellation, or a response over 1048576 bytes, aborts with status 0 and an empty
          // body. Connection errors also report status 0.
          if (token.IsCancellationRequested || req.downloadedBytes > 1048576UL)
          {
            req.Abort();
            return (0, Strings.Empty, 0);
          }
          await Task.Yield();
        }

        // A reply that arrives after the account changed is reported as 401.
        if (account.Revision != revision) return (401, Strings.ReplayRestoreAccountChanged, 0);

        // A missing or non-numeric header leaves retry at 0.
        int.TryParse(req.GetResponseHeader(Strings.HeaderRetryAfter), out var retry);
        return (req.result == UnityWebRequest.Result.ConnectionError ? 0 : (int)req.responseCode,
          req.downloadHandler.text ?? Strings.Empty, retry);
      }

      // Ranged for resume.
      public async Task<RestoreDownload> Download(string url, string partial, long offset, Action<long> progress, CancellationToken token)
      {
        using var req = new UnityWebRequest(url, UnityWebRequest.kHttpVerbGET);
        // The file is appended to when offset is above 0, and partial bytes are kept on abort so a
        // later call can resume.
        req.downloadHandler = new DownloadHandlerFile(partial, offset > 0) { removeFileOnAbort = false };
        // No timeout is set, so only cancellation stops a long download.
        req.timeout = 0;
        req.SetRequestHeader(Strings.HeaderCachePragma, Strings.CachePragmaNoCache);
        // For example, offset 5000 asks the server for bytes from 5000 onward.
        if (offset > 0) req.SetRequestHeader(Strings.HeaderRange, Strings.RangePrefix + offset + Strings.RangeSuffix);
        var op = req.SendWebRequest();
        var next = 0f;
        while (!op.isDone)
        {
          if (token.IsCancellationRequested)
          {
            req.Abort();
            break;
          }
          // Progress goes out at most every 0.25 s, starting at once since next is 0. It reports
          // offset plus bytes received, which is the file size so far.
          if (Time.unscaledTime >= next)
          {
            next = Time.unscaledTime + 0.25f;
            progress(offset + (long)req.downloadedBytes);
          }
          await Task.Yield();
        }

        var http = req.result == UnityWebRequest.Result.ConnectionError ? 0 : (int)req.responseCode;
        // The request is disposed early so the file handler is closed before the file is deleted,
        // truncated or measured.
        req.Dispose();
        // A 200 reply to a ranged request appended a full body after the old bytes. The file is
        // deleted and status 0 with length 0 is returned.
        if (http == 200 && offset > 0)
        {
          // The server ignored the range; start over.
          try { System.IO.File.Delete(partial); } catch (System.IO.IOException) { }
          return new RestoreDownload { http = 0, length = 0 };
        }
        // An error status trims off bytes the error response appended. With offset 1000 and a
        // 300-byte error page, the 1300-byte file goes back to 1000.
        if (http != 0 && http is not (200 or 206) && System.IO.File.Exists(partial))
        {
          try
          {
            using (var fs = new System.IO.FileStream(partial, System.IO.FileMode.Open, System.IO.FileAccess.Write))
              if (fs.Length > offset) fs.SetLength(offset);
          }
          catch (System.IO.IOException) { }
        }
        // The length on disk is the final progress value and the resume point after a cancel.
        var length = System.IO.File.Exists(partial) ? new System.IO.FileInfo(partial).Length : 0L;
        progress(length);
        return new RestoreDownload { http = http, length = length };
      }
    }
  }
}
