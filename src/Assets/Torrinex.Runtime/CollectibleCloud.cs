/*
 * Talks to a remote collecting service over HTTP and keeps the signed-in account's collection and
 * wall in a static cache, alongside serializable shapes for settings, walls, reports and
 * collectible content. Every network call goes through Request, which checks configuration and
 * sign-in, sends JSON through UnityWebRequest, and throws if the account revision moved during the
 * await. Refresh, SaveWall and Hide write into Profile, while LocalWall and PublicWall turn cached
 * or fetched data into nine-slot wall snapshots. Profile is swapped for an empty collection
 * whenever the account's Changed event fires, so reads before the next Refresh see empty arrays.
 */
using System.Threading.Tasks;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Torrinex
{
    /// <summary>
    /// Parsed from the bundled CollectibleService text resource; url is only used when Enabled
    /// accepts it.
    /// </summary>
    [System.Serializable] public sealed class CollectibleServiceSettings { public bool enabled; public string url; }
    [System.Serializable]
    public sealed class CloudCollection
    {
        /// <summary>
        /// Refresh rejects a profile with either balance below zero.
        /// </summary>
        public int paid, earned;
        public bool eligible;
        /// <summary>
        /// Starts empty rather than null so LocalWall and PublicWall can query it before any
        /// Refresh.
        /// </summary>
        public Oddment[] items = new Oddment[0];
        public CloudWall wall;
        /// <summary>
        /// Wall ids that PublicWall answers with an empty snapshot instead of fetched content.
        /// </summary>
        public string[] hidden = new string[0];
    }
    [System.Serializable] public sealed class CloudWall { public string id; public string owner; public string status; public string[] slots; public int color; }
    [System.Serializable] public sealed class WallSubmission { public string[] slots; public int color; }
    [System.Serializable] public sealed class WallReport { public string wallId, itemId, reason, details; }
    // Signed-in account summaries and public wall display are provided by
    // the Collectible Cloud Service. The local profile is a display cache;
    // the service remains the source of authority for eligibility and safety.
    public static class CollectibleCloud
    {
        static CollectibleServiceSettings settings;
        /// <summary>
        /// Loaded and parsed on first access, then reused for the rest of the session.
        /// </summary>
        public static CollectibleServiceSettings Settings => settings ?? (settings = JsonUtility.FromJson<CollectibleServiceSettings>(Resources.Load<TextAsset>("Cloud/CollectibleService").text));
        // Only the app's sandbox client may take the version-controlled sandbox URL.
        public static bool SandboxTest => PlayFabShopSettings.Current.AccountTestMode && System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-syrinorSandbox") >= 0;
        /// <summary>
        /// The sandbox address replaces the configured one only while SandboxTest holds.
        /// </summary>
        static string ServiceUrl => SandboxTest ? "http://127.0.0.1:8788" : Settings.url;
        /// <summary>
        /// Both the flag and the URL must pass: the URL has to parse as absolute with the https
        /// scheme, otherwise every Request throws and OpenWorkshop does nothing.
        /// </summary>
        public static bool Enabled => (Settings.enabled || SandboxTest) && System.Uri.TryCreate(ServiceUrl, System.UriKind.Absolute, out var uri) && uri.Scheme == "https";

        public static CloudCollection Profile { get; private set; } = new CloudCollection();

        // Reset the cloud cache the moment the account changes.
        static CollectibleCloud()
        {
            PlayFabAccount.Instance.Changed += () => Profile = new CloudCollection();
        }

        /// <summary>
        /// Sends a POST with the JSON-serialized body when one is given and a GET otherwise, then
        /// deserializes the response text into T with JsonUtility.
        /// </summary>
        public static async Task<T> Request<T>(string path, object body = null, bool authenticated = true)
        {
            if (!Enabled) throw new System.InvalidOperationException("Cloud collecting service is not configured.");
            var account = PlayFabAccount.Instance;
            // Captured before any await so a sign-out or account switch during the request can be
            // detected afterwards.
            int revision = account.Revision;
            if (authenticated && !account.SignedIn) throw new System.InvalidOperationException("Sign in before using the cloud collecting service.");
            var request = new UnityWebRequest(ServiceUrl.TrimEnd('/') + path, body == null ? "GET" : "POST");
            using (request)
            {
                request.downloadHandler = new DownloadHandlerBuffer();
                // Timeout is in seconds; an expired request ends with a non-success result and is
                // rejected below.
                request.timeout = 25;
                if (body != null)
                {
                    request.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(body)));
                    request.SetRequestHeader("Content-Type", "application/json");
                }
                // Only authenticated requests carry the PlayFab session ticket;
                // a public wall lookup cannot name or credit an account.
                if (authenticated)
                    request.SetRequestHeader("X-PlayFab-SessionTicket", account.Context.ClientSessionTicket);
                // Bridges Unity's callback-based operation to an awaitable task.
                var completion = new TaskCompletionSource<bool>();
                var operation = request.SendWebRequest();
                operation.completed += _ => completion.TrySetResult(true);
                // Covers an operation that finished before the handler was attached; TrySetResult
                // turns whichever completion path runs second into a no-op.
                if (operation.isDone) completion.TrySetResult(true);
                await completion.Task;
                // Results belonging to a previous account are thrown away instead of being
                // returned to a caller that now serves a different account.
                if (revision != account.Revision) throw new System.InvalidOperationException("Account changed while cloud request was in flight.");
                // Any transport or HTTP failure, or a response over 1,000,000 bytes, is reported
                // as one generic failure.
                if (request.result != UnityWebRequest.Result.Success || request.downloadedBytes > 1000000) throw new System.InvalidOperationException("Cloud collecting request failed.");
                return JsonUtility.FromJson<T>(request.downloadHandler.text);
            }
        }
        public static async Task Refresh()
        {
            // The empty WallSubmission is non-null, so this goes out as a POST rather than a GET.
            var profile = await Request<CloudCollection>("/api/account/collection", new WallSubmission(), true);
            // A profile object is not a valid response until bounded arrays and
            // nonnegative balances are present.
            if (profile == null || profile.paid < 0 || profile.earned < 0 || profile.items == null || profile.items.Length > 1000 || profile.items.Any(i => !GeneratedCollectible.Valid(i))) throw new System.InvalidOperationException("Cloud collecting service returned an invalid profile.");
            // Assigned only after every check passes, so a rejected or failed refresh leaves the
            // previous cache in place.
            Profile = profile;
        }
        public static async Task<string> SaveWall(string[] slots, int color)
        {
            // The wall returned by the service replaces the cached one without a full Refresh; the
            // message below is reached only if the request did not throw.
            var wall = await Request<CloudWall>("/api/account/wall", new WallSubmission { slots = slots, color = color }, true);
            Profile.wall = wall;
            return "Wall saved. One review is queued.";
        }
        // This device's wall, read straight off the cached profile.
        public static CollectorWallSnapshot LocalWall() => new CollectorWallSnapshot
        {
            id = Profile.wall?.id,
            owner = Profile.wall?.owner,
            color = Profile.wall?.color ?? 0,
            // Always nine display slots.
            items = Enumerable.Range(0, 9)
                .Select(n => Profile.items.FirstOrDefault(i => i.id == (Profile.wall is null || Profile.wall.slots is null ? null : Profile.wall.slots.ElementAtOrDefault(n)))).ToArray()
        };
        // One unauthenticated wall lookup. Walls this account hid come back
        // empty, and malformed walls are rejected.
        public static async Task<CollectorWallSnapshot> PublicWall(string id)
        {
            // Ids must be exactly 64 hex digits; anything else, such as a 63-character id, returns
            // null without a network call.
            if (string.IsNullOrEmpty(id) || id.Length != 64 || !id.All(System.Uri.IsHexDigit)) return null;
            if (Profile.hidden != null && Profile.hidden.Contains(id)) return new CollectorWallSnapshot();
            var wall = await Request<CollectorWallSnapshot>("/api/wall/" + id, null, false);
            // Checked again because Profile can be replaced while the request is awaited, for
            // example by Hide's Refresh.
            if (Profile.hidden != null && Profile.hidden.Contains(id)) return new CollectorWallSnapshot();
            // Null entries pass as empty slots, but a missing array, a length other than nine, or
            // any failing item rejects the whole wall.
            return wall?.items is null || wall.items.Length != 9 || wall.items.Any(i => i != null && !GeneratedCollectible.Valid(i)) ? null : wall;
        }
        // Opens the service's web page in a browser.
        public static void OpenWorkshop()
        {
            if (Enabled) Application.OpenURL(ServiceUrl);
        }
        /// <summary>
        /// Returns the service's wall response; the details text is fixed for every report.
        /// </summary>
        public static Task<CloudWall> Report(string wallId, string itemId, string reason) => Request<CloudWall>("/api/account/report", new WallReport { wallId = wallId, itemId = itemId, reason = reason, details = "Reported from shop wall" }, true);
        /// <summary>
        /// Sends the hide request, then refetches the profile so the hidden list reflects it; a
        /// failed Refresh still throws after the hide itself was sent.
        /// </summary>
        public static async Task Hide(string id)
        {
            await Request<CloudWall>("/api/account/collection/hide", new WallReport { wallId = id }, true);
            await Refresh();
        }
    }
    /// <summary>
    /// Motion parameters for a component, where kind selects which fields matter and how Valid
    /// checks them.
    /// </summary>
    [System.Serializable] public sealed class CollectionMotion
    {
            public string kind;
            public string movement;
            /// <summary>
            /// Field defaults fall inside the ranges Valid accepts for their kinds.
            /// </summary>
            public float phase, amplitude = 8f, speed = 2f, degreesPerSecond = 25f, response = 7f, radius = 0.16f;
            public float[] axis, liquidColor;
            public int bubbleCount = 9;
            public SyrinorMotionSpec field;
            public SyrinorKeyframes keyframes;
            /// <summary>
            /// Accepts only finite values within the inclusive range.
            /// </summary>
            static bool F(float v, float min, float max) => !float.IsNaN(v) && !float.IsInfinity(v) && v >= min && v <= max;
            /// <summary>
            /// Enum.TryParse also accepts numeric strings such as "99", so IsDefined is needed to
            /// reject values outside the enum; an unknown kind is invalid, and "oddment" with
            /// amplitude 16 fails its 0 to 15 range.
            /// </summary>
            public bool Valid => kind switch
            {
                "keyframes" => keyframes != null && keyframes.Valid,
                "art_study" => System.Enum.TryParse(movement, out ArtStudyMotion.Movement m) && System.Enum.IsDefined(typeof(ArtStudyMotion.Movement), m) && F(phase, -7f, 7f),
                "oddment" => System.Enum.TryParse(movement, out OddmentMotion.Kind k) && System.Enum.IsDefined(typeof(OddmentMotion.Kind), k) && F(phase, 0f, 7f) && F(amplitude, 0f, 15f) && F(speed, 0f, 4f),
                "spin" => System.Enum.TryParse(movement, out CosmeticSecondaryMotion.Kind k) && System.Enum.IsDefined(typeof(CosmeticSecondaryMotion.Kind), k) && axis != null && axis.Length == 3 && axis.All(a => F(a, -1f, 1f)) && F(degreesPerSecond, -180f, 180f) && F(response, 1f, 20f),
                "liquid_globe" => F(radius, 0.05f, 0.3f) && liquidColor != null && liquidColor.Length == 4 && liquidColor.All(c => F(c, 0f, 1f)) && bubbleCount >= 1 && bubbleCount <= 24,
                "costumeField" => @field != null && @field.Present && @field.Valid,
                _ => false,
            };
    }
    [System.Serializable] public sealed class CollectionLimb
    {
            public bool right, foot;
            public float[] position, rotation, scale, restEnd;
            public float restLength;
    }
    /// <summary>
    /// Position, rotation and scale are float arrays here; CollectionMotion checks array lengths
    /// only for its own axis and liquidColor.
    /// </summary>
    [System.Serializable] public sealed class CollectionComponent
    {
            public string id, label, anchor, parent, role, wearing, wearingReason;
            public float[] position, rotation, scale;
            public CollectionMotion motion;
            public SyrinorMeshPart[] parts;
            public WearableData wearable;
            public WearablePartData binding;
            public bool contactDecoration;
    }
    [System.Serializable] public sealed class CollectionItem
    {
            public string slot, id, title, hatPlacement;
            public string[] excludedOutfits;
            public CollectionLimb[] limbs;
            public CollectionComponent[] components;
            public ShopFitValue fit;
            public CollectionTrailData trail;
    }
    /// <summary>
    /// A collection is a top-level document whose items each hold limbs, components, fit and trail
    /// data.
    /// </summary>
    [System.Serializable] public sealed class CollectionData
    {
            public string format, id, title, wearingMode;
            public CollectionItem[] items;
    }
}
