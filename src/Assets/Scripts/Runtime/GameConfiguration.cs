/*
 * Keeps one tuning release per control scheme, validates it, caches it in memory and in
 * PlayerPrefs, and maps its float-vector payload onto MagicTuning and CameraFollowPreferences
 * fields by reflection. Parse is the shared gate: Apply, ReadCameraFollow, RestoreDraftField and
 * Validate all send payloads through it, and Validate also checks the release's SHA-256 hash
 * against its payload. Refresh merges concurrent fetches for the same scheme, then calls Request
 * and then Accept, which refuses releases with a lower revision before it replaces and stores the
 * cached one. Publish and SetDefault send authenticated POSTs and apply the server's reply
 * locally. The order of fields in the loaded schema decides what each vector index means.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Torrinex
{
    public static partial class GameConfiguration
    {
        /// <summary>
        /// schema is loaded lazily; current caches one release per scheme; refreshing holds the
        /// in-flight refresh task for each scheme so that concurrent callers share it.
        /// </summary>
        static ConfigurationSchema schema; static readonly Dictionary<ControlScheme, ConfigurationRelease> current = new(); static readonly Dictionary<ControlScheme, Task<bool>> refreshing = new();
        /// <summary>
        /// Loaded once from a Resources text asset; index i of every payload vector refers to
        /// fields[i], which supplies the MagicTuning field name, the min, the max and the type.
        /// </summary>
        public static ConfigurationSchema Schema => schema ??= JsonUtility.FromJson<ConfigurationSchema>(Resources.Load<TextAsset>("GameConfigurationSchema").text);
        /// <summary>
        /// TryParseScheme ignores case and also rejects numeric strings that parse but name no
        /// defined member, so "99" fails at IsDefined; null is treated as an empty string and
        /// fails.
        /// </summary>
        public static string SchemeName(ControlScheme scheme) => scheme.ToString().ToLowerInvariant(); public static bool TryParseScheme(string name, out ControlScheme scheme) => Enum.TryParse(name ?? "", true, out scheme) && Enum.IsDefined(typeof(ControlScheme), scheme);
        /// <summary>
        /// The key includes the title id, so each title keeps its own stored default.
        /// </summary>
        static string DefaultKey => "torrinex.configuration.default.v2." + PlayFabShopSettings.Current.titleId; static ControlScheme? defaultScheme;
        /// <summary>
        /// Batch mode skips PlayerPrefs; an unset or unparsable stored name falls back to Stakes,
        /// and that fallback is not cached, so later reads check the store again.
        /// </summary>
        public static ControlScheme DefaultScheme => defaultScheme ?? (!Application.isBatchMode && TryParseScheme(PlayerPrefs.GetString(DefaultKey, ""), out var stored) ? (defaultScheme = stored).Value : ControlScheme.Stakes);
        /// <summary>
        /// Unknown names are ignored and the previous default is kept; in batch mode only the
        /// in-memory value changes.
        /// </summary>
        static void SaveDefaultLocally(string name) { if (!TryParseScheme(name, out var scheme)) return; defaultScheme = scheme; if (!Application.isBatchMode) { PlayerPrefs.SetString(DefaultKey, SchemeName(scheme)); PlayerPrefs.Save(); } }
        /// <summary>
        /// The non-null body makes Request send an authenticated POST that needs admin rights; the
        /// scheme the server echoes back, not the one requested, becomes the local default.
        /// </summary>
        public static async Task<ConfigurationDefault> SetDefault(ControlScheme scheme)
        {
            // Any int can be cast to the enum, so undefined values are rejected before any network
            // call.
            if (!Enum.IsDefined(typeof(ControlScheme), scheme)) throw new IOException("Invalid control scheme.");
            var result = await Request<ConfigurationDefault>("/api/configuration/default", new ConfigurationDefault { scheme = SchemeName(scheme) }, scheme);
            if (result == null || !TryParseScheme(result.scheme, out _)) throw new IOException("Invalid configuration response from the server.");
            SaveDefaultLocally(result.scheme); return result;
        }
        /// <summary>
        /// Freestyle uses the unversioned key; every other scheme appends ".v2." and its lowercase
        /// name, so Stakes stores under "...&lt;titleId&gt;.v2.stakes".
        /// </summary>
        static string StorageKey(ControlScheme scheme) => "torrinex.configuration." + PlayFabShopSettings.Current.titleId + (scheme == ControlScheme.Freestyle ? "" : ".v2." + SchemeName(scheme));
        public static string Status { get; private set; } = "Default values";
        public static ConfigurationRelease Current => CurrentFor(Ruleset.Selected);
        /// <summary>
        /// Returns the cached release first, then one loaded from PlayerPrefs, and otherwise a
        /// version-0 default. Stored data that fails to parse or validate is dropped silently and
        /// defaults are used. Either result is cached, so PlayerPrefs is read at most once per
        /// scheme per run.
        /// </summary>
        public static ConfigurationRelease CurrentFor(ControlScheme scheme)
        {
            if (current.TryGetValue(scheme, out var release)) return release; release = new() { schemaVersion = 1 };
            if (!Application.isBatchMode) try { var stored = JsonUtility.FromJson<ConfigurationRelease>(PlayerPrefs.GetString(StorageKey(scheme), "{}")); Validate(stored); release = stored; } catch (Exception) { }
            return current[scheme] = release;
        }
        /// <summary>
        /// Produces 64 lowercase hex characters from the UTF-8 bytes, the same format Validate
        /// compares against release.sha256.
        /// </summary>
        public static string Hash(string text) { using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Stakes is the only scheme with a bundled payload; every other scheme gets null.
        /// </summary>
        public static string BundledPayload(ControlScheme scheme) => scheme == ControlScheme.Stakes ? Resources.Load<TextAsset>("StakesConfigurationV1").text : null;
        /// <summary>
        /// Has no cameraFollow member, so the JSON Capture writes without follow preferences has no
        /// camera section at all.
        /// </summary>
        [Serializable] sealed class PhysicsValues { public float[] values; public int schemaVersion = 1; }
        /// <summary>
        /// Reads each schema field from tuning by reflection and converts it to float, so bools
        /// become 1 or 0 and enums become their numeric value; the vector always has the full
        /// current schema length.
        /// </summary>
        public static string Capture(MagicTuning tuning, CameraFollowPreferences follow = null)
        {
            var configuration = new ConfigurationValues { schemaVersion = 1, values = new float[Schema.fields.Length] };
            for (int i = 0; i < configuration.values.Length; i++) configuration.values[i] = Convert.ToSingle(typeof(MagicTuning).GetField(Schema.fields[i].name).GetValue(tuning));
            if (follow == null) return JsonUtility.ToJson(new PhysicsValues { values = configuration.values });
            configuration.cameraFollow = CaptureCameraFollow(follow); return JsonUtility.ToJson(configuration);
        }
        /// <summary>
        /// Uses the same reflection approach in cameraFollowFields order, so index i here matches
        /// index i in Parse and ReadCameraFollow.
        /// </summary>
        public static float[] CaptureCameraFollow(CameraFollowPreferences follow)
        { var values = new float[Schema.cameraFollowFields.Length]; for (int i = 0; i < values.Length; i++) values[i] = Convert.ToSingle(typeof(CameraFollowPreferences).GetField(Schema.cameraFollowFields[i].name).GetValue(follow)); return values; }
        /// <summary>
        /// Returns null when the payload has no camera section. A shorter checkpoint vector fills
        /// only its leading fields, and the rest keep their CameraFollowPreferences defaults.
        /// Invalid payloads throw from Parse.
        /// </summary>
        public static CameraFollowPreferences ReadCameraFollow(string payload)
        {
            var values = Parse(payload).cameraFollow;
            if (values == null || values.Length == 0) return null;
            var follow = new CameraFollowPreferences();
            for (int i = 0; i < values.Length; i++)
            {
                var field = typeof(CameraFollowPreferences).GetField(Schema.cameraFollowFields[i].name);
                // Any nonzero value becomes true; enum values are truncated to int before
                // conversion.
                object value = field.FieldType == typeof(bool) ? values[i] != 0f : field.FieldType.IsEnum ? Enum.ToObject(field.FieldType, (int)values[i]) : values[i];
                field.SetValue(follow, value);
            }
            return follow;
        }
        /// <summary>
        /// Checks, in order: a non-empty payload of at most 24,000 characters, schemaVersion 1, and
        /// a vector length equal to the current schema or a known checkpoint. Because value i is
        /// always checked against Schema.fields[i], a shorter checkpoint vector is read as the
        /// leading part of the current field list.
        /// </summary>
        public static ConfigurationValues Parse(string payload)
        {
            if (string.IsNullOrEmpty(payload) || payload.Length > 24_000) throw new IOException("Invalid control configuration.");
            var configuration = JsonUtility.FromJson<ConfigurationValues>(payload);
            if (configuration == null ||
                configuration.schemaVersion != 1 ||
                configuration.values == null ||
                !IsSupportedVectorLength(configuration.values.Length))
                throw new IOException("Invalid control configuration schema.");
            for (int i = 0; i < configuration.values.Length; i++)
            {
                var field = Schema.fields[i]; var value = configuration.values[i];
                // Values must be finite and within [min, max], and non-float fields need whole
                // numbers; for example, 2.5 for an int field fails because Mathf.Round gives 2.
                if (!float.IsFinite(value) || value < field.min || value > field.max || (field.type != "float" && value != Mathf.Round(value))) throw new IOException("Invalid control configuration value: " + field.name);
            }
            // Each pair names a minimum and a maximum spacing field. The check is skipped when
            // either field is missing from the schema or lies past the end of an older, shorter
            // vector.
            foreach (var pair in new[] { new[] { "launchSocketSpacingPercent", "launchSocketSpacingPercentMax" }, new[] { "offhandSocketSpacingPercent", "offhandSocketSpacingPercentMax" }, new[] { "spellShieldSegmentSpacingPercent", "spellShieldSegmentSpacingPercentMax" }, new[] { "spellShieldAxialSpacingPercent", "spellShieldAxialSpacingPercentMax" } })
            {
                int minimum = Array.FindIndex(Schema.fields, f => f.name == pair[0]), maximum = Array.FindIndex(Schema.fields, f => f.name == pair[1]);
                if (minimum >= 0 && maximum >= 0 && minimum < configuration.values.Length && maximum < configuration.values.Length && configuration.values[minimum] > configuration.values[maximum]) throw new IOException("A configured spacing range is invalid.");
            }
            // The camera section is optional, and an empty array counts as absent.
            if (configuration.cameraFollow != null && configuration.cameraFollow.Length != 0)
            {
                if (!IsSupportedCameraFollowLength(configuration.cameraFollow.Length)) throw new IOException("Invalid camera-follow configuration schema.");
                for (int i = 0; i < configuration.cameraFollow.Length; i++)
                {
                    var field = Schema.cameraFollowFields[i]; var value = configuration.cameraFollow[i];
                    if (!float.IsFinite(value) || value < field.min || value > field.max || (field.type != "float" && value != Mathf.Round(value))) throw new IOException("Invalid camera-follow value: " + field.name);
                }
            }
            return configuration;
        }
        /// <summary>
        /// Swaps one entry of either the camera vector or the main vector for the published value,
        /// then serializes and parses again so the result passes the same checks; an index past the
        /// end of an older vector throws.
        /// </summary>
        public static string RestoreDraftField(string payload, bool camera, int index, float publishedValue)
        { var configuration = Parse(payload); var values = camera ? configuration.cameraFollow : configuration.values; if (values == null || index < 0 || index >= values.Length) throw new IOException("The backup belongs to an unsupported configuration schema."); values[index] = publishedValue; var value = JsonUtility.ToJson(configuration); Parse(value); return value; }
        /// <summary>
        /// When checkpoints is null, legacyFieldCount is the only other length accepted.
        /// </summary>
        static bool IsSupportedVectorLength(int length) => length == Schema.fields.Length || Array.IndexOf(Schema.checkpoints ?? new[] { Schema.legacyFieldCount }, length) >= 0;
        /// <summary>
        /// Without cameraCheckpoints, only the current camera field count is accepted.
        /// </summary>
        static bool IsSupportedCameraFollowLength(int length) => length == Schema.cameraFollowFields.Length || Array.IndexOf(Schema.cameraCheckpoints ?? Array.Empty<int>(), length) >= 0;
        public static void Apply(MagicTuning tuning, string payload)
        {
            Apply(tuning, payload, null);
        }
        /// <summary>Applies only configuration keys accepted by the supplied predicate.</summary>
        public static void Apply(MagicTuning tuning, string payload, Func<string, bool> include)
        {
            // Parse throws before any field is written, so an invalid payload leaves tuning
            // unchanged; a shorter vector leaves later fields as they were.
            var configuration = Parse(payload);
            for (int i = 0; i < configuration.values.Length; i++)
            {
                var field = Schema.fields[i];
                // A null predicate applies every field.
                if (include != null && !include(field.name)) continue;
                var info = typeof(MagicTuning).GetField(field.name);
                object value = field.type == "bool" ? configuration.values[i] != 0 : field.type == "enum" ? (int)configuration.values[i] : configuration.values[i];
                info.SetValue(tuning, value);
            }
        }

        /// <summary>
        /// Version 0 stands for defaults and must carry neither payload nor hash. A positive
        /// activationRevision or latestVersion may not be below version, so version 5 with
        /// activationRevision 3 fails.
        /// </summary>
        public static void Validate(ConfigurationRelease release)
        {
            if (release == null || release.schemaVersion != 1 || release.version < 0 || release.activationRevision < 0 || release.latestVersion < 0 || (release.activationRevision > 0 && release.activationRevision < release.version) || (release.latestVersion > 0 && release.latestVersion < release.version)) throw new IOException("Invalid control configuration release.");
            if (release.version == 0) { if (!string.IsNullOrEmpty(release.payload) || !string.IsNullOrEmpty(release.sha256)) throw new IOException("The default release must not contain a custom payload."); return; }
            Parse(release.payload); if (Hash(release.payload) != release.sha256) throw new IOException("Configuration checksum mismatch.");
        }
        /// <summary>
        /// Version 4 with activationRevision 0 gives revision 4; version 4 reactivated with
        /// activationRevision 7 gives 7, so an older version can become current again.
        /// </summary>
        public static int Revision(ConfigurationRelease release) => release.activationRevision <= 0 ? release.version : release.activationRevision;
        /// <summary>Returns the append-only version used by a replacement release.</summary>
        public static int NextVersion(ConfigurationRelease release) => Math.Max(release.latestVersion, release.version) + 1;
        /// <summary>
        /// Validates first, then compares with the cached or stored prior release. Lower revisions
        /// are rejected, an equal revision must keep the same version, and a positive version may
        /// not change its hash. An identical release is accepted again. On success it caches,
        /// persists and updates the default scheme from release.defaultScheme.
        /// </summary>
        static void Accept(ControlScheme scheme, ConfigurationRelease release)
        {
            Validate(release); var prior = CurrentFor(scheme); if (Revision(release) < Revision(prior)) throw new IOException("The server returned an older control configuration.");
            if (Revision(release) == Revision(prior) && release.version != prior.version) throw new IOException("The activation revision requires a version change.");
            if (release.version == prior.version && release.sha256 != prior.sha256 && release.version > 0) throw new IOException("The same version cannot point to different data.");
            current[scheme] = release; if (!Application.isBatchMode) { PlayerPrefs.SetString(StorageKey(scheme), JsonUtility.ToJson(release)); PlayerPrefs.Save(); } SaveDefaultLocally(release.defaultScheme);
        }
        /// <summary>
        /// If the selection changes while the first refresh is awaited, the new scheme is refreshed
        /// too, and the result is true only when both succeed; the second refresh runs whatever the
        /// first result was.
        /// </summary>
        public static async Task<bool> Refresh()
        {
            var requested = Ruleset.Selected; var primary = await Refresh(requested);
            var current = Ruleset.Selected;
            return current != requested ? await Refresh(current) && primary : primary;
        }

        public static async Task<bool> RefreshForPlay(ControlScheme requested)
        {
            // The allowed scheme is checked again after the first refresh, and a differing result
            // is refreshed as well.
            var scheme = PlayerAccess.AllowedScheme(requested); var primary = await Refresh(scheme);
            var allowed = PlayerAccess.AllowedScheme(requested);
            return allowed != scheme ? await Refresh(allowed) && primary : primary;
        }

        /// <summary>
        /// Callers for the same scheme share one task until RefreshCore removes it in its finally
        /// block.
        /// </summary>
        public static Task<bool> Refresh(ControlScheme scheme)
        {
            return refreshing.TryGetValue(scheme, out var active) ? active : refreshing[scheme] = RefreshCore(scheme);
        }

        static async Task<bool> RefreshCore(ControlScheme scheme)
        {
            // Yielding first lets Refresh store the task before the finally block runs Remove; if
            // it completed synchronously, Remove would run first and a finished task would stay in
            // refreshing.
            await Task.Yield();
            try
            {
                // In batch mode without the automation flag, no request is made and the cached or
                // default release stays in place.
                if (Application.isBatchMode && Array.IndexOf(Environment.GetCommandLineArgs(), "--torrinex-automation") < 0) return true;
                var release = await Request<ConfigurationRelease>("/api/configuration", null, scheme);
                Accept(scheme, release);
                var configured = CurrentFor(scheme);
                Status = configured.version == 0 ? "Default values" : "Release " + configured.version;
                return true;
            }
            catch (Exception)
            {
                // Any failure, including network errors, validation errors or an older release,
                // keeps the prior release and returns false.
                var configured = CurrentFor(scheme); Status = "Unavailable; " + (configured.version == 0 ? "defaults" : "release " + configured.version);
                return false;
            }
            finally { refreshing.Remove(scheme); }
        }
        public static Task<T> Request<T>(string route, object body) => Request<T>(route, body, Ruleset.Selected);
        /// <summary>
        /// A non-null body means an authenticated POST that carries the session ticket and needs
        /// admin rights; a null body means an anonymous GET. Publish and restore get a single
        /// attempt, while other routes retry once after connection or data-processing errors.
        /// </summary>
        public static async Task<T> Request<T>(string route, object body, ControlScheme scheme)
        {
            bool authenticated = body != null;
            var account = PlayFabAccount.Instance;
            // Compared after the response to detect that the account session changed while the
            // request was pending.
            int sessionRevision = account.Revision;
            if (authenticated && !PlayerAccess.IsAdmin) throw new IOException("Administrators only.");
            string url = "https://configuration.example" + route + "?titleId=" + UnityWebRequest.EscapeURL(PlayFabShopSettings.Current.titleId) + "&scheme=" + SchemeName(scheme);
            var releaseWrites = route == "/api/configuration/publish" || route == "/api/configuration/restore";
            int attempts = releaseWrites ? 1 : 2;
            for (int attempt = 1; ; attempt++)
            {
                var req = new UnityWebRequest(url, authenticated ? "POST" : "GET") { downloadHandler = new DownloadHandlerBuffer() };
                req.timeout = authenticated ? 25 : 12;
                try
                {
                    if (authenticated)
                    {
                        req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(body)));
                        req.SetRequestHeader("Content-Type", "application/json");
                        req.SetRequestHeader("X-PlayFab-SessionTicket", account.Context.ClientSessionTicket);
                    }
                    var operation = req.SendWebRequest();
                    // Polls once per yield and aborts once more than 600,000 bytes have arrived.
                    while (!operation.isDone) { if (req.downloadedBytes > 600_000) { req.Abort(); throw new IOException("The control-configuration response is too large."); } await Task.Yield(); }
                    if (authenticated && (account.Revision != sessionRevision || !PlayerAccess.IsAdmin)) throw new IOException("The session changed while the publish was waiting for the server.");
                    // The response is only deserialized here; callers such as Accept validate it.
                    if (req.result == UnityWebRequest.Result.Success) return JsonUtility.FromJson<T>(req.downloadHandler.text);
                    if ((req.result == UnityWebRequest.Result.ConnectionError || req.result == UnityWebRequest.Result.DataProcessingError) && attempt < attempts) continue;
                    // 409 and 403 get specific messages; every other failure gets a generic one.
                    throw new IOException(req.responseCode == 409 ? "A newer release exists. Review the server release before publishing." : req.responseCode == 403 ? "Administrators only." : "Control-configuration request failed.");
                }
                finally { req.Dispose(); }
            }
        }
        public static async Task<ConfigurationRelease> Publish(object request, ControlScheme scheme)
        {
            // The reply goes through Accept, so one older than the locally cached release throws
            // even though the server already processed the write.
            var result = await Request<ConfigurationRelease>(request is ConfigurationRestore ? "/api/configuration/restore" : "/api/configuration/publish", request, scheme);
            Accept(scheme, result); Status = "Release " + result.version; return result;
        }
    }
}
