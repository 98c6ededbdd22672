// Its hidden strings, e.bn(key) and .b(), are a plain stand-in for the missing hidden-string routine: each returns the
// one fixed placeholder of caa.eei (see the class e below).
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Torrinex {
    public static class SyrinorCloud {
        // A plain stand-in for this class's hidden-string routine: its keys are codes whose text is not in the project,
        // so e.bn(key), and its .b(), return the one fixed placeholder of caa.eei (eei.standin.cs).
        static class e {
            internal static string bn(string key) => caa.eei.Placeholder;
        }
        /// <summary>
        /// Stays null until the first read of Settings fills it, so the resource is parsed once.
        /// </summary>
        private static CollectibleServiceSettings settings;
        /// <summary>
        /// Starts as an empty array so readers of Items never get null before the first Refresh.
        /// </summary>
        private static Oddment[] items = Array.Empty<Oddment>();
        private static CastingCloudProfile profile = new CastingCloudProfile();
        private static CastingCloudProfile placementStatus = new CastingCloudProfile();
        /// <summary>
        /// Lazily loads the settings JSON from a Resources TextAsset and caches it; if the asset is
        /// missing, reading .text on null throws.
        /// </summary>
        public static CollectibleServiceSettings Settings => settings ??
            (settings = JsonUtility.FromJson<CollectibleServiceSettings>(
                Resources.Load<TextAsset>(e.bn("39KD").b()).text));
        public static bool PublicViewingEnabled => Settings.enabled &&
            Settings.url == caa.eei.Bbw();
        public static bool Enabled => PublicViewingEnabled && !Syrinoring.LocalRequested;
        /// <summary>
        /// Has no side effects, so it can be checked apart from live state. With publicViewing
        /// false the answer is always false; with localRequested true only the two listed routes
        /// pass. Example: publicViewing true and localRequested false allows every route.
        /// </summary>
        internal static bool RequestEnabled(string route, bool publicViewing, bool localRequested) =>
            publicViewing && (!localRequested || route == e.bn("URPMOycA") ||
            route == e.bn("URPMHSdI"));
        public static Oddment[] Items { get => items; private set => items = value; }
        public static CastingCloudProfile Profile { get => profile; private set => profile = value; }
        public static CastingCloudProfile PlacementStatus { get => placementStatus; private set => placementStatus = value; }
        /// <summary>
        /// Runs once, when the class is first used. From then on every account change drops the
        /// cached items and both profiles, so one account's data is not shown under another.
        /// </summary>
        static SyrinorCloud() => PlayFabAccount.Instance.Changed += () => {
            Items = Array.Empty<Oddment>();
            Profile = new CastingCloudProfile();
            PlacementStatus = new CastingCloudProfile();
        };
        /// <summary>
        /// Posts the JSON of payload to Settings.url plus route with the session ticket and returns
        /// the raw body. It captures the account revision first and rejects the result if that
        /// revision moved. The body may hold at most max bytes, 1 MiB unless a caller passes a
        /// smaller limit, as Download does with each file's size.
        /// </summary>
        public static async Task<byte[]> Request(string route, object payload, int max = 1024 * 1024) {
            PlayFabAccount playFabAccount = PlayFabAccount.Instance;
            int revision = playFabAccount.Revision;
            if (!RequestEnabled(route, PublicViewingEnabled, Syrinoring.LocalRequested) ||
                !playFabAccount.SignedIn)
                throw new IOException(e.bn("pls="));
            using UnityWebRequest request = new UnityWebRequest(Settings.url + route,
                e.bn("Uyon"));
            request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(
                JsonUtility.ToJson(payload)));
            request.downloadHandler = new DownloadHandlerBuffer();
            // UnityWebRequest.timeout is in seconds.
            request.timeout = 45;
            request.SetRequestHeader(e.bn("ZXpKa"), e.bn("Uydv"));
            request.SetRequestHeader(e.bn("ZXpKZ/k9"),
                playFabAccount.Context.ClientSessionTicket);
            UnityWebRequestAsyncOperation operation = request.SendWebRequest();
            // Polls once per yielded continuation and aborts as soon as the downloaded count
            // passes max. Example: with max 1048576, reaching 1048577 bytes aborts the transfer
            // mid-stream.
            while (!operation.isDone) {
                if (request.downloadedBytes > (ulong)max) {
                    request.Abort();
                    throw new IOException(e.bn("NBc8KkU="));
                }
                await Task.Yield();
            }
            // Any reply that arrives after a sign-in change is thrown away, even a successful one.
            if (playFabAccount.Revision != revision)
                throw new IOException(e.bn("AiE/K09gAxpxHCVpVDp3OiU="));
            if (request.result != UnityWebRequest.Result.Success) {
                // Only transport failures (code 0), 5xx and 429 go to ServiceHealth; other HTTP
                // errors just throw. The kind is RateLimited for 429, Unavailable when the error
                // text contains the matched word, and otherwise Error.
                if (request.responseCode == 0 || request.responseCode >= 500L ||
                    request.responseCode == 429L)
                    ServiceHealth.Report("Casting/Request", route,
                        request.responseCode == 429L ? ServiceHealth.Kind.RateLimited :
                            (request.error?.Contains(e.bn("QypIAns="),
                                StringComparison.OrdinalIgnoreCase) ==true ?
                                ServiceHealth.Kind.Unavailable : ServiceHealth.Kind.Error),
                        request.responseCode == 0 ? request.error : e.bn("QmV2Ik8hERxxegI4PSYzEW4=") + request.responseCode);
                string message = null;
                // The error body may not be valid JSON; a parse failure is swallowed, leaving
                // message null for the exception.
                try {
                    message = JsonUtility.FromJson<SyrinorError>(
                        request.downloadHandler.text)?.error;
                } catch { }
                throw new CastingRequestException(message);
            }
            // The loop can finish before it sees the final byte count, so the limit is checked
            // again here.
            if (request.downloadedBytes > (ulong)max)
                throw new IOException(e.bn("NBc8KkU="));
            return request.downloadHandler.data;
        }
        public static async Task<T> Json<T>(string route, object payload) {
            return JsonUtility.FromJson<T>(Encoding.UTF8.GetString(
                await Request(route, payload)));
        }
        /// <summary>
        /// Fetches the profile, validates it, and downloads each delivered job. It then maps server
        /// statuses to local ones and commits Profile and Items together only if the account
        /// revision has not changed. A failed download aborts the whole refresh, leaving the
        /// earlier Profile and Items in place.
        /// </summary>
        public static async Task Refresh() {
            int revision = PlayFabAccount.Instance.Revision;
            CastingCloudProfile profile = await Json<CastingCloudProfile>(
                e.bn("UhAzK09hFhdmMWYnVTF+PiY/ZQ=="),
                new CastingAssetRequest());
            // Rejects a missing item list, more than 200 jobs, a missing quote, an unexpected
            // currency, or a price below 1.
            if (profile?.items == null || profile.items.Length > 200 || profile.quote == null ||
                profile.quote.currency != e.bn("Bz1w") || profile.quote.price < 1)
                throw new IOException(e.bn("RQgvLUABUwY8f3ltWm0x"));
            if (revision != PlayFabAccount.Instance.Revision)
                throw new IOException(e.bn("AiE/K09gAxpxHCVpVDp3OiU="));
            if (profile.items.Any(job => job == null || !SyrinorAsset.SafeId(job.id)))
                throw new IOException(e.bn("EC5DCgM8p0J0GmN0fi4EJA=="));
            // This copy is built before the loop below rewrites status, so PlacementStatus keeps
            // the server's statuses. A placementRequest with an empty id becomes null.
            PlacementStatus = new CastingCloudProfile {
                quote = profile.quote,
                items = profile.items.Select(job => new SyrinorJob {
                    id = job.id, status = job.status, placement = job.placement,
                    placementRequest = string.IsNullOrEmpty(job.placementRequest?.id) ? null : job.placementRequest
                }).ToArray()
            };
            System.Collections.Generic.List<Oddment> minted = new System.Collections.Generic.List<Oddment>();
            foreach (SyrinorJob job in profile.items) {
                if (!SyrinorAsset.SafeId(job.id))
                    throw new IOException(e.bn("EC5DCgM8p0J0GmN0fi4EJA=="));
                // Keeps the server value before status is replaced by the local mapping.
                job.serverStatus = job.status;
                // Jobs are downloaded one at a time. A missing placement becomes an empty
                // SyrinorPlacement so castPlacement is never null.
                if (job.status == e.bn("VQ8=")) {
                    await Download(job);
                    minted.Add(new Oddment {
                        id = e.bn("NQ==") + job.id, castAsset = job.id, recipe = e.bn("JA=="),
                        slot = e.bn("GBE="), title = e.bn("EQA="), origin = e.bn("IhsmPA=="),
                        description = e.bn("IhsmIEo3GQwlEzMuNh8="), inscription = job.blurb,
                        castRevealed = job.revealed, castPlacement = job.placement ?? new SyrinorPlacement()
                    });
                    job.status = e.bn("MSA/OQ==");
                    job.stage = e.bn("EBIgIw==");
                } else if (new[] {
                    e.bn("URweOqWPGQs="), e.bn("URweOrjBX2EwM280AQ=="), e.bn("Dx8kPA=="),
                    e.bn("IBwESksvMmdNK3ggBA=="), e.bn("CS5DEHwwHl4="), e.bn("IBwETks4XAM2"),
                }.Contains(job.status)) job.status = e.bn("EjA8NQ==");
                else if (job.status == e.bn("ShRGNA==")) { job.status = e.bn("MSA/OQ=="); job.stage = e.bn("ShRGNA=="); }
                else job.status = e.bn("Bhg9PQ==");
            }
            // Both fields are assigned only after this final check, so they always come from the
            // same fetch.
            if (revision != PlayFabAccount.Instance.Revision)
                throw new IOException(e.bn("AiE/K09gAxpxHCVpVDp3OiU="));
            Profile = profile;
            Items = minted.ToArray();
        }
        // The wallet check's refresh: false when it failed or the account changed while it ran.
        public static async Task<bool> RefreshBoundProfileAsync(int revision) {
            // Returns false without sending anything when the service is off or the revision has
            // already changed. Only IOException is caught here.
            if (!Enabled || PlayFabAccount.Instance.Revision != revision) return false;
            try { await Refresh(); } catch (IOException) { return false; }
            return PlayFabAccount.Instance.Revision == revision;
        }
        // Asks the service to queue again the casts paid for but never delivered; nothing is charged twice.
        public static async void QueueRecoverableInkFromRoomKey() {
            try {
                await Request("/casting/recover", new CastingAssetRequest());
                await Refresh();
            } catch (IOException error) { Debug.LogWarning("Casting recovery failed: " + error.Message); }
        }
        /// <summary>
        /// Computes the SHA-256 of the bytes as text. The Replace and ToLowerInvariant turn
        /// BitConverter's dashed uppercase output into the form that Download compares with
        /// file.sha256.
        /// </summary>
        private static string A(byte[] a) {
            using SHA256 b = SHA256.Create();
            return BitConverter.ToString(b.ComputeHash(a))
                .Replace(e.bn("dDB0UHo="), e.bn("QA==")).ToLowerInvariant();
        }
        public static async Task<Oddment> PublicItem(string id) {
            SyrinorJob job = await Json<SyrinorJob>(e.bn("URPMOycA"), new CastingAssetRequest {
                id = id
            });
            // The job must be in the delivered status, revealed, and carry the requested id, or
            // nothing is downloaded.
            if (job.status != e.bn("VQ8=") || !job.revealed || job.id != id)
                throw new IOException(e.bn("NQgvOk8XQ1gxKmRlGW4kImg2ZQ=="));
            await Download(job, true);
            return new Oddment {
                id = e.bn("NQ==") + id, castAsset = id, recipe = e.bn("JA=="),
                slot = e.bn("GBE="), title = e.bn("GB06PBIGIw=="), castRevealed = true,
                castPlacement = job.placement ?? new SyrinorPlacement()
            };
        }
        private static async Task Download(SyrinorJob job, bool publicItem=false) {
            CastingManifest manifest = job.manifest;
            // The manifest must be version 1 or 2, name the expected slot, and list 1 to 65 files
            // with unique names, including the required main file.
            if (manifest == null || (manifest.version != 1 && manifest.version != 2) ||
                manifest.slot != e.bn("GBE=") || manifest.files == null ||
                manifest.files.Length < 1 || manifest.files.Length > 65 ||
                manifest.files.Select(f => f.name).Distinct().Count() != manifest.files.Length ||
                !manifest.files.Any(f => f.name == e.bn("NSYyJA==")))
                throw new IOException(e.bn("JSFHFzAbSg=="));
            string folder = SyrinorAsset.DirectoryFor(job.id);
            Directory.CreateDirectory(folder);
            // OrderBy on a bool sorts false first, so the main file is handled after all the
            // others.
            foreach (CastingFile file in manifest.files.OrderBy(f => f.name == e.bn("NSYyJA=="))) {
                // Each name must be the main file or match the pattern. The size must be between 1
                // byte and 16 MiB, and the hash must match its pattern.
                if ((file.name != e.bn("NSYyJA==") && !Regex.IsMatch(file.name ?? e.bn("QA=="),
                        e.bn("NSc8PFZJFhVqNyc/ezEG"))) || file.bytes < 1 ||
                    file.bytes > 16 * 1024 * 1024 || !Regex.IsMatch(file.sha256 ?? e.bn("QA=="),
                        e.bn("IjAhN1hCOwopN3AyZjFs")))
                    throw new IOException(e.bn("NSc8PFZJF1d0ImxqNjAo"));
                // A stored copy that passes verification is reused without a request. It is
                // rewritten if not yet at the current path; otherwise the legacy copy is removed.
                if (ProtectedContent.TryReadVerified(folder, job.id, file.name, file.bytes,
                    file.sha256, out byte[] cached)) {
                    if (!File.Exists(ProtectedContent.PathFor(folder, file.name)))
                        ProtectedContent.Write(folder, job.id, file.name, cached);
                    else ProtectedContent.RemoveLegacy(folder, file.name);
                    continue;
                }
                // Passing file.bytes as max aborts any response larger than the manifest promised.
                byte[] data = await Request(publicItem ? e.bn("URPMHSdI") : e.bn("UhAzK09gFAUnN296dTFzOw=="), new CastingAssetRequest {
                    id = job.id, name = file.name
                }, file.bytes);
                // Both the exact length and the hash must match before anything is written.
                if (data.Length != file.bytes || A(data) != file.sha256)
                    throw new IOException(e.bn("NSc8PFZJF1d2IG1vPmMz"));
                if (file.name == e.bn("NSYyJA==")) {
                    SyrinorMeshData asset = SyrinorAsset.Parse(Encoding.UTF8.GetString(data));
                    // Every texture named by a mesh part must be listed in the manifest; other
                    // files must pass texture validation.
                    if (asset.Parts.Any(p => !string.IsNullOrEmpty(p.texture) &&
                        !manifest.files.Any(f => f.name == p.texture)))
                        throw new IOException(e.bn("NSc8PFZJF05oPHxtYQo5JA=="));
                } else SyrinorAsset.ValidateTexture(data);
                ProtectedContent.Write(folder, job.id, file.name, data);
            }
        }
    }
    /// <summary>
    /// Serializable so that JsonUtility can fill its public fields from JSON.
    /// </summary>
    [Serializable] public sealed class SyrinorKeyframe {
        public float time; public float[] position, rotation, scale;
    }
    // The .b() that SyrinorCloud calls on an e.bn text: the same stand-in, the same placeholder.
    static class SyrinorCloudHiddenText {
        /// <summary>
        /// An extension method that ignores its input and returns caa.eei.Placeholder.
        /// </summary>
        internal static string b(this string text) => caa.eei.Placeholder;
    }
}
