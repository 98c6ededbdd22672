/*
 * Keeps one persistent component that polls the lobby service for open quick rooms and turns them
 * into a short courtyard notice. Update runs several jobs in order each frame. It expires the
 * notice, cancels a pending watch that can no longer happen, refreshes the limits from PlayFab
 * Title Data every half hour, and starts a Poll when the timers and gates allow. Poll runs in one
 * of two modes: a broad query whose rooms go through Consider into ChallengeFeed.Update, or a
 * single-session query that checks whether a match the player chose to watch has gone live.
 * WatchIntentRevision and the captured watch id let a finishing Poll ignore results for an intent
 * that changed while it awaited.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Multiplayer;
using PlayFab;
using PlayFab.ClientModels;
using UnityEngine;

namespace Torrinex
{
    /// Polls the open quick rooms for challenges and shows a short notice in
    /// the courtyard; also waits for a chosen match to go live and watches it.
    /// The limits come down from PlayFab Title Data; the code defaults are the
    /// fallback.
    public sealed class CommunityChallenges : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy. A second component destroys itself instead of
        /// replacing this one.
        /// </summary>
        static CommunityChallenges instance;

        /// <summary>
        /// The base interval between challenge polls. Update adds 0 to 3 seconds of random spread.
        /// </summary>
        public const float PollSeconds = 30f;
        /// <summary>
        /// The much shorter interval used while a watch is pending.
        /// </summary>
        public const float WatchPollSeconds = 4f;
        /// <summary>
        /// How long OnGUI draws a notice. The feed itself keeps the notice for up to 45 seconds.
        /// </summary>
        public const float ToastSeconds = 12f;
        /// <summary>
        /// The deadline for a chosen match to go live before the wait is cancelled.
        /// </summary>
        public const float PendingWatchSeconds = 90f;
        public const float LimitsRefreshSeconds = 1800f;

        /// <summary>
        /// Non-null while waiting for a match to go live; HasPendingWatch reads it. The account
        /// field records the PlayFab player id so that a change of account cancels the wait.
        /// </summary>
        string pendingWatchId;
        string pendingWatchAccount;
        float pendingWatchUntil;
        /// <summary>
        /// Scheduled in Time.unscaledTime. The limits timer starts at 0, so the first signed-in
        /// frame refreshes the limits.
        /// </summary>
        float nextPoll;
        float nextLimits;
        /// <summary>
        /// Raised by every CancelWatch and WatchWhenLive. Poll snapshots it before awaiting and
        /// acts on a watch result only if it is unchanged.
        /// </summary>
        int watchIntentRevision;
        /// <summary>
        /// While true, Update skips starting polls. Watch cancellation and the limits refresh still
        /// run.
        /// </summary>
        public static bool PausedForChecks;
        /// <summary>
        /// Set at the start of Poll and cleared in its finally block, so polls never overlap.
        /// </summary>
        bool polling;

        public readonly ChallengeFeed Feed = new ChallengeFeed();
        string pendingWatchName = "";
        string pendingWatchStatus = "";

        public static CommunityChallenges Instance { get { return instance; } private set { instance = value; } }

        public ChallengeNotice Notice { get { return Feed.Current; } }

        public string PendingWatchName { get { return pendingWatchName; } private set { pendingWatchName = value; } }
        public string PendingWatchStatus { get { return pendingWatchStatus; } private set { pendingWatchStatus = value; } }
        public int WatchIntentRevision { get { return watchIntentRevision; } private set { watchIntentRevision = value; } }

        public bool HasPendingWatch { get { return pendingWatchId != null; } }

        /// <summary>
        /// Clears the pending watch. An empty message cancels silently. Raising the revision makes
        /// any in-flight Poll ignore its result for the old id.
        /// </summary>
        public void CancelWatch(string message = "Stopped waiting for the match.")
        {
            pendingWatchId = pendingWatchAccount = null;
            PendingWatchName = "";
            PendingWatchStatus = message;
            WatchIntentRevision++;
        }

        /// <summary>
        /// False whenever either probe is requested. In batch mode the feature runs only when the
        /// -communityChallenges argument is present.
        /// </summary>
        public static bool Requested
        {
            get
            {
                return !CollectionDeliveryProbe.Requested && !ShopSpecialNativeCheck.Requested
                    && (!Application.isBatchMode
                        || Array.IndexOf(Environment.GetCommandLineArgs(), "-communityChallenges") >= 0);
            }
        }

        /// <summary>
        /// Runs after the first scene loads and creates one object that survives scene changes,
        /// unless an instance already exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (!Requested || Instance != null) return;
            var go = new GameObject("CommunityChallenges");
            DontDestroyOnLoad(go);
            go.AddComponent<CommunityChallenges>();
        }

        /// <summary>
        /// The first poll lands 3 to 8 seconds after start. Loading the saved Shown times lets the
        /// hourly cap and gap carry over a restart.
        /// </summary>
        void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            nextPoll = Time.unscaledTime + UnityEngine.Random.Range(3f, 8f);
            ChallengePreference.LoadShown(Feed.Shown);
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Becomes the eligible argument of ChallengeFeed.Update; when false, the feed records the
        /// skip "not at the courtyard". Any sign-in, menu, matchmaking, online-room, search or mute
        /// condition blocks it.
        /// </summary>
        static bool Eligible(Courtyard world)
        {
            if (world == null || !PlayFabAccount.Instance.SignedIn || GameMenu.AccountRequired || GameMenu.ConfigurationLoading)
                return false;
            if (PartyService.Instance?.MatchmakingActive == true || OnlineRoom.Active) return false;
            if (OnlineRoom.Instance != null && OnlineRoom.Instance.Searching) return false;
            return !ChallengePreference.Muted(ChallengePreference.Now);
        }

        void Update()
        {
            // Uses Unix seconds, the same clock that stamps shownAt in Consider and Taken.
            Feed.Expire(ChallengePreference.Now);
            // A missing party service does not cancel the wait, because the null-conditional
            // comparison is then false.
            if (pendingWatchId != null
                && (PartyService.Instance?.CanWatchMatch == false
                    || pendingWatchAccount != PlayFabAccount.Instance.PlayerId
                    || OnlineRoom.Active))
                CancelWatch("");
            if (pendingWatchId != null && Time.unscaledTime > pendingWatchUntil)
                CancelWatch("The match didn't start in time.");
            // The next refresh is scheduled before the request, so a failed fetch also waits the
            // full 1800 seconds.
            if (PlayFabAccount.Instance.SignedIn && Time.unscaledTime >= nextLimits)
            {
                nextLimits = Time.unscaledTime + LimitsRefreshSeconds;
                RefreshLimits();
            }
            // A poll that is still running, an unreached nextPoll, or PausedForChecks ends the
            // frame here.
            if (polling || Time.unscaledTime < nextPoll || PausedForChecks) return;

            var world = FindFirstObjectByType<Courtyard>();
            bool watchPage = world != null && world.Menu != null && world.Menu.IsOpen && world.Menu.Page == MenuPage.Watch;
            // Scheduled before the checks below, so a skipped poll still waits a full interval: 4
            // seconds while watching, otherwise 30 to 33.
            nextPoll = Time.unscaledTime + (pendingWatchId != null ? WatchPollSeconds : PollSeconds + UnityEngine.Random.Range(0f, 3f));

            // A pending watch keeps polling even when challenges are muted or disabled by the
            // limits.
            bool wanted = pendingWatchId != null
                || (!ChallengePreference.Muted(ChallengePreference.Now) && Feed.Limits.enabled);
            if (!wanted) return;
            if (watchPage && pendingWatchId == null) return;      // the page makes its own queries
            // LobbyBudget shares its spacing with the player's own session searches.
            if (PartyService.Instance?.CanWatchMatch == false
                || string.IsNullOrWhiteSpace(Application.cloudProjectId)
                || !PlayFabAccount.Instance.SignedIn
                || OnlineRoom.Active
                || !LobbyBudget.BackgroundQueryAllowed) return;
            // Not awaited. Poll catches its own exceptions and resets the polling flag.
            _ = Poll();
        }

        /// <summary>
        /// A missing key leaves json null, which Parse turns into the defaults. The failure
        /// callback does nothing, so the previous limits remain.
        /// </summary>
        void RefreshLimits()
        {
            var client = PlayFabAccount.Instance.Client;
            if (client == null) return;
            try
            {
                client.GetTitleData(
                    new GetTitleDataRequest { Keys = new List<string> { ChallengeLimits.TitleDataKey } },
                    result =>
                    {
                        string json;
                        result.Data.TryGetValue(ChallengeLimits.TitleDataKey, out json);
                        Feed.Limits = ChallengeLimits.Parse(json);
                    },
                    _ => { });
            }
            catch (Exception e)
            {
                // Catches only exceptions thrown while issuing the request, not failures reported
                // later through the callback.
                Debug.LogWarning("Challenge limits refresh failed: " + e.GetType().Name);
            }
        }

        /// <summary>
        /// The watch id and revision are captured before the first await, so later changes by
        /// CancelWatch or WatchWhenLive are detectable when results arrive.
        /// </summary>
        async Task Poll()
        {
            polling = true;
            string watchId = pendingWatchId;
            int revision = WatchIntentRevision;
            try
            {
                await OnlineRoom.EnsureServicesSignedIn(default);
                // Stamps the background query time in LobbyBudget, which then keeps the next
                // background query at least 3 seconds away.
                LobbyBudget.BackgroundQuery();
                // With no watch pending, this asks for up to 100 sessions whose StringIndex1
                // equals the quick tag. While watching, it asks for one session whose StringIndex2
                // equals the watched id. Both modes sort newest first.
                var results = await MultiplayerService.Instance.QuerySessionsAsync(new QuerySessionsOptions
                {
                    Count = watchId == null ? 100 : 1,
                    FilterOptions = new List<FilterOption>
                    {
                        new FilterOption(watchId == null ? FilterField.StringIndex1 : FilterField.StringIndex2,
                            watchId == null ? Spectating.QuickTag : watchId, FilterOperation.Equal),
                    },
                    SortOptions = new List<SortOption>
                    {
                        new SortOption(SortOrder.Descending, SortField.CreationTime),
                    },
                });

                // The member count covers quick, live and private sessions. The open list holds
                // only quick-tagged sessions that are joinable and carry a name.
                var open = new List<ChallengeFeed.Room>();
                int members = 0;
                foreach (var info in results.Sessions)
                {
                    SessionProperty tag;
                    if (info?.Properties == null || !info.Properties.TryGetValue("state", out tag) || tag == null) continue;
                    string state = tag.Value;
                    if (state == Spectating.QuickTag || state == Spectating.LiveTag || state == Spectating.PrivateTag)
                        members += ChallengeFeed.Members(info.MaxPlayers, info.AvailableSlots);
                    SessionProperty name;
                    if (state == Spectating.QuickTag
                        && SpectatorRules.QuickJoinable(info.MaxPlayers, info.AvailableSlots, info.IsLocked)
                        && info.Properties.TryGetValue("name", out name) && name != null)
                        open.Add(new ChallengeFeed.Room { id = info.Id, name = name.Value, hostId = info.HostId });
                }

                // A full page of 100 results marks the count as capped, since more sessions may
                // exist; the feed then suppresses notices.
                if (watchId == null)
                    Consider(open, members, results.Sessions.Count >= 100, AuthenticationService.Instance.PlayerId);

                // Acts only if the same watch is still pending and no cancel or new intent
                // happened while the query was in flight.
                if (watchId != null && pendingWatchId == watchId && revision == WatchIntentRevision)
                {
                    var session = results.Sessions.Count > 0 ? results.Sessions[0] : null;
                    SessionProperty tag;
                    string state = session?.Properties != null && session.Properties.TryGetValue("state", out tag)
                        ? tag?.Value : null;
                    // A live match with no free slots cancels the wait. Otherwise, if the player
                    // can watch, the wait is cleared silently and watching starts with the open
                    // seat count. If the player cannot watch yet, the wait stays and retries on
                    // the next poll. A missing session cancels only once more than 12 of the 90
                    // seconds have passed: for a wait started at 100 with deadline 190, a missing
                    // result at 105 leaves 85 and retries, while one at 115 leaves 75 and cancels.
                    if (state == Spectating.LiveTag)
                    {
                        if (session.AvailableSlots <= 0) { CancelWatch("That match is full."); return; }
                        var world = FindFirstObjectByType<Courtyard>();
                        if (world != null && EligibleToWatch())
                        {
                            CancelWatch("");
                            OnlineRoom.Get().Watch(world, new WatchListing { id = watchId, openSeats = session.AvailableSlots });
                        }
                    }
                    else if (state == Spectating.EndedTag) CancelWatch("That match has ended.");
                    else if (state == Spectating.PrivateTag) CancelWatch("That match is private.");
                    else if (session == null && pendingWatchUntil - Time.unscaledTime < 78f)
                        CancelWatch("That match is no longer open.");
                }
            }
            catch (SessionException e) when (e.Error == SessionError.RateLimitExceeded)
            {
                // Pauses every lobby query for 30 seconds through LobbyBudget and pushes this
                // poller back by the same amount.
                LobbyBudget.Limited(PollSeconds);
                nextPoll = Time.unscaledTime + PollSeconds;
                Debug.Log("Challenge poll rate limited.");
            }
            catch (Exception e)
            {
                // Logs only the exception type and retries after the normal interval.
                Debug.LogWarning("Challenge poll failed: " + e.GetType().Name);
                nextPoll = Time.unscaledTime + PollSeconds;
            }
            finally
            {
                polling = false;
            }
        }

        /// <summary>
        /// Feeds the rooms to the feed using Unix-second time. Shown is persisted only when a new
        /// notice was created.
        /// </summary>
        public void Consider(IReadOnlyList<ChallengeFeed.Room> open, int members, bool capped, string self)
        {
            if (Feed.Update(ChallengePreference.Now, open, members, capped, self,
                    Eligible(FindFirstObjectByType<Courtyard>())))
            {
                ChallengePreference.SaveShown(Feed.Shown);
                Debug.Log("Challenge notice: " + Feed.Current.name);
            }
        }

        public void Accept(Courtyard world)
        {
            // The notice is captured first because Dismiss clears Feed.Current.
            var notice = Notice;
            if (notice == null || world == null) return;
            Feed.Dismiss();
            OnlineRoom.Get().AcceptChallenge(world, notice.id, notice.name);
        }

        /// <summary>
        /// Watching is allowed when no online room is active and the party either permits it or
        /// does not exist.
        /// </summary>
        static bool EligibleToWatch()
        {
            if (OnlineRoom.Active) return false;
            return PartyService.Instance?.CanWatchMatch ?? true;
        }

        /// <summary>
        /// Raising the revision discards any in-flight poll. The wait lasts 90 seconds, and the
        /// next poll is pulled to within one second unless it is already sooner.
        /// </summary>
        public void WatchWhenLive(ChallengeNotice notice)
        {
            if (notice == null || !EligibleToWatch()) return;
            PendingWatchStatus = "";
            WatchIntentRevision++;
            pendingWatchAccount = PlayFabAccount.Instance.PlayerId;
            Feed.Dismiss();
            pendingWatchId = notice.id;
            PendingWatchName = notice.name;
            pendingWatchUntil = Time.unscaledTime + PendingWatchSeconds;
            nextPoll = Mathf.Min(nextPoll, Time.unscaledTime + 1f);
        }

        public void Dismiss() { Feed.Dismiss(); }

        public void MuteToday()
        {
            ChallengePreference.MuteToday();
            Feed.Dismiss();
        }

        public void TurnOff()
        {
            ChallengePreference.Off = true;
            Feed.Dismiss();
        }

        /// <summary>
        /// Because only Open notices are cleared when their room disappears, this Taken notice
        /// lasts until the 45-second lifetime. OnGUI never draws it.
        /// </summary>
        public void Taken(string id, string name)
        {
            Feed.Taken(id, name, ChallengePreference.Now);
        }

        /// <summary>
        /// Draws only an Open notice in its first 12 seconds, with the menu closed and no match,
        /// matchmaking or trial presentation underway. The scale is the screen height over 900,
        /// clamped to 0.7–2. On a 1920×1080 screen the scale is 1.2, the scaled width is 1600, and
        /// the 400-wide box sits at x 1176, 24 units from the right edge.
        /// </summary>
        void OnGUI()
        {
            var notice = Notice;
            if (notice == null || notice.state != ChallengeState.Open || ArrivalCurtain.Up) return;
            if (ChallengePreference.Now - notice.shownAt > ToastSeconds) return;
            var world = FindFirstObjectByType<Courtyard>();
            if (world == null || world.Menu == null || world.Menu.IsOpen || OnlineRoom.Active
                || (PartyService.Instance?.MatchmakingActive ?? false)
                || (world.Trials != null && world.Trials.PresentationBusy)) return;

            CourtStyle.Apply();
            float scale = Mathf.Clamp(Screen.height / 900f, 0.7f, 2f);
            GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);
            float width = Screen.width / scale;
            var box = new Rect(width - 424f, 160f, 400f, 100f);
            CourtStyle.Fill(box, new Color(0.025f, 0.1f, 0.14f, 0.98f));
            CourtStyle.Fill(new Rect(box.x, box.y, 4f, box.height), CourtStyle.Gold);
            CourtStyle.Label(new Rect(box.x + 20f, box.y + 10f, box.width - 32f, 26f),
                notice.name.ToUpperInvariant(), 17, true, TextAnchor.MiddleLeft, CourtStyle.Gold);
            CourtStyle.Label(new Rect(box.x + 20f, box.y + 36f, box.width - 32f, 24f),
                "is looking for a challenger", 15, true, TextAnchor.MiddleLeft, null);
            // Shows the controller binding for the Pause action as the key that answers the
            // challenge.
            string key = ControlBindings.Label(GameAction.Pause, InputPresentation.Controller);
            CourtStyle.Label(new Rect(box.x + 20f, box.y + 66f, box.width - 32f, 24f),
                key + " to answer", 13, false, TextAnchor.MiddleLeft, null);
        }
    }
}
