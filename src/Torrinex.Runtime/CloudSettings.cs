using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PlayFab;
using PlayFab.ClientModels;
using UnityEngine;

namespace Torrinex
{
    // The account-backed copy of the player's settings. Values live in local prefs; this pushes
    // them to PlayFab as one JSON blob with an increasing revision and pulls the account copy on
    // sign-in. When both the device and the account changed since the last sync, the player is
    // asked which to keep; a device with no values adopts the account silently, and an account
    // with no blob takes the device's values.
    public static class CloudSettings
    {
        public const string PersonalKey = "settings.personal.v1";
        public const string LabKey = "settings.lab.v1";
        // The renderer object stays on the device; only its wanted fields cross, as the portable key.
        public const string GraphicsKey = "Torrinex.Graphics.v1";
        public const string PortableGraphics = "graphics.portable.v1";
        /// <summary>
        /// One cap shared by the account blob, the lab blob, the local backup and trial version
        /// lists.
        /// </summary>
        const int MaximumBlobCharacters = 60000;
        // The digits of a hash (GameConfiguration.Hash writes lowercase hex).
        public const string Hexadecimal = "0123456789abcdef";
        /// <summary>
        /// Each prefix yields 24 sites × (5 best slots + 1 completed flag) = 144 keys, 1008 for the
        /// seven.
        /// </summary>
        static readonly string[] TrialPrefixes = { "", Records.OnlineKey, Records.ReplayKey, Records.SectorOnlineKey, Records.SectorReplayKey, Records.LevelWarpKey, Records.LapWarpKey };
        /// <summary>
        /// Live settings go through this store; revision, synced hash and backup presence are read
        /// through UnityEngine.PlayerPrefs directly.
        /// </summary>
        static readonly ISettingsStore prefs = new PlayerPrefsStore();
        /// <summary>
        /// Numbers each upload nudge so only the newest one pushes.
        /// </summary>
        static int pushGeneration;
        /// <summary>
        /// True while an upload is in flight; further pushes return at once.
        /// </summary>
        static bool pushing;
        static CloudSettingsBlob accountCopy;

        [System.Serializable]
        sealed class PortableGraphicsOptions
        {
            public int quality = 2;
            public int fps = 120;
            public int msaa = 4;
            public float scale = 1f;
            public bool vsync = true;
        }

        public static IEnumerable<CloudKey> Keys()
        {
            yield return new CloudKey(TrialRecordSet.VersionsKey, CloudKind.Text, CloudMerge.TrialVersions);
            yield return new CloudKey(EventGate.Key, CloudKind.Text, CloudMerge.Replace);
            foreach (ControlScheme scheme in System.Enum.GetValues(typeof(ControlScheme)))
                yield return new CloudKey(CameraFollowDrafts.Key(scheme, PlayFabAccount.Instance.PlayerId), CloudKind.Text, CloudMerge.Replace);
            yield return new CloudKey(ControlBindings.CurrentSchemeKey, CloudKind.Whole, CloudMerge.Max);
            foreach (GameAction action in ControlBindings.Actions)
            {
                yield return new CloudKey(ControlBindings.KeyboardPrefix + action.ToString(), CloudKind.Text, CloudMerge.Replace);
                yield return new CloudKey(ControlBindings.KeyboardAlternatePrefix + action.ToString(), CloudKind.Text, CloudMerge.Replace);
                yield return new CloudKey(ControlBindings.PadPrefix + action.ToString(), CloudKind.Text, CloudMerge.Replace);
                yield return new CloudKey(ControlBindings.ScrollModePrefix + action.ToString(), CloudKind.Text, CloudMerge.Replace);
            }
            yield return new CloudKey(GameConfiguration.ControlBiasHPKey, CloudKind.Number, CloudMerge.Replace);
            yield return new CloudKey(GameConfiguration.ControlBiasHKey, CloudKind.Number, CloudMerge.Replace);
            yield return new CloudKey(GameConfiguration.ControlBiasSPKey, CloudKind.Whole, CloudMerge.Replace);
            yield return new CloudKey(GameConfiguration.ControlBiasSKey, CloudKind.Whole, CloudMerge.Replace);
            yield return new CloudKey(GameConfiguration.NozzleEffectsKey, CloudKind.Number, CloudMerge.Replace);
            yield return new CloudKey(GameConfiguration.NozzleBehindPlayerKey, CloudKind.Number, CloudMerge.Replace);
            foreach (var key in new[] { GameConfiguration.ColorPreferenceKey, GameConfiguration.CommunicationShowingKey, GameConfiguration.ChatPanelKey })
                yield return new CloudKey(key, CloudKind.Whole, CloudMerge.Replace);
            foreach (string name in new[] { GameConfiguration.ShowHudName, GameConfiguration.ShowSpeedName, GameConfiguration.ShowTimerName })
                yield return new CloudKey(GameConfiguration.PreferencePrefix + name, CloudKind.Whole, CloudMerge.Replace);
            foreach (string name in new[] { GameConfiguration.FieldOfViewName, GameConfiguration.SensitivityName })
                yield return new CloudKey(GameConfiguration.PreferencePrefix + name, CloudKind.Number, CloudMerge.Replace);
            // Only the wanted graphics fields cross; the renderer object itself stays on the device.
            yield return new CloudKey(PortableGraphics, CloudKind.Text, CloudMerge.Replace);
            yield return new CloudKey(NameTagPreferences.Key, CloudKind.Text, CloudMerge.Replace);
            yield return new CloudKey(GameConfiguration.TargetFPSKey, CloudKind.Whole, CloudMerge.Replace);
            yield return new CloudKey(LeaderboardPrivacyPreferences.Key, CloudKind.Whole, CloudMerge.Max);
            yield return new CloudKey(Economy.Key, CloudKind.Whole, CloudMerge.Max);
            yield return new CloudKey(Economy.RankKey, CloudKind.Whole, CloudMerge.Max);
            yield return new CloudKey(Economy.SeasonKey, CloudKind.Whole, CloudMerge.Max);
            yield return new CloudKey(Economy.UnlockedKey, CloudKind.Whole, CloudMerge.Max);
            yield return new CloudKey(Economy.OwnedKey, CloudKind.Whole, CloudMerge.Max);
            yield return new CloudKey(Economy.EquippedKey, CloudKind.Whole, CloudMerge.Max);
            // Best times are a fixed 24 levels × 5 slots, so discovery stays finite.
            for (int level = 0; level < 24; level++)
                for (int slot = 0; slot <= 4; slot++)
                    yield return new CloudKey(TrialRecordSet.BestKey(TrialRecordSet.LevelPrefix + level.ToString(), slot), CloudKind.Number, CloudMerge.FillMissing);
            yield return new CloudKey(TrialRecordSet.ProgressKey, CloudKind.Whole, CloudMerge.Max);
            yield return new CloudKey(TrialRecordSet.TotalTimeKey, CloudKind.Number, CloudMerge.Max);
            yield return new CloudKey(TrialRecordSet.TotalDistanceKey, CloudKind.Number, CloudMerge.Max);
            // 32 medal keys, each kept at its highest value.
            for (int medal = 0; medal < 32; medal++)
                yield return new CloudKey(TrialRecordSet.MedalPrefix + medal.ToString(), CloudKind.Whole, CloudMerge.Max);
            foreach (string prefix in TrialPrefixes)
            {
                for (int site = 0; site < 24; site++)
                {
                    // The first three sites use the layout part of the path, the rest the site
                    // part.
                    string path = prefix + (site < 3 ? TrialRecordSet.LayoutPart : TrialRecordSet.SitePart) + site.ToString();
                    for (int slot = 0; slot <= 4; slot++)
                        yield return new CloudKey(TrialRecordSet.BestKey(path, slot), CloudKind.Number, CloudMerge.FillMissing);
                    yield return new CloudKey(path + TrialRecordSet.CompletedSuffix, CloudKind.Whole, CloudMerge.Max);
                }
            }
        }

        // The wanted fields of the stored renderer, or empty when there is none or it is malformed.
        static string UploadedGraphics(ISettingsStore store)
        {
            if (!store.Has(GraphicsKey))
                return GameConfiguration.Empty;
            try
            {
                GraphicsOptions local = JsonUtility.FromJson<GraphicsOptions>(store.Text(GraphicsKey));
                return local == null ? GameConfiguration.Empty : JsonUtility.ToJson(new PortableGraphicsOptions
                {
                    quality = local.quality,
                    fps = local.fps,
                    msaa = local.msaa,
                    scale = local.scale,
                    vsync = local.vsync
                });
            }
            catch (System.ArgumentException)
            {
                // JsonUtility reports malformed JSON as ArgumentException.
                return GameConfiguration.Empty;
            }
        }

        // True only when it parsed and changed a stored wanted field.
        static bool MergeGraphicsJSON(ISettingsStore store, string json)
        {
            // A device with no stored renderer takes nothing; account fields only overlay an
            // existing object.
            if (string.IsNullOrEmpty(json) || !store.Has(GraphicsKey))
                return false;
            try
            {
                GraphicsOptions local = JsonUtility.FromJson<GraphicsOptions>(store.Text(GraphicsKey));
                PortableGraphicsOptions incoming = JsonUtility.FromJson<PortableGraphicsOptions>(json);
                if (local == null || incoming == null)
                    return false;
                string before = JsonUtility.ToJson(local);
                local.quality = incoming.quality;
                local.fps = incoming.fps;
                local.msaa = incoming.msaa;
                local.scale = incoming.scale;
                local.vsync = incoming.vsync;
                string merged = JsonUtility.ToJson(local);
                // Comparing serialized text counts a change only when a wanted field actually
                // differs.
                if (merged == before)
                    return false;
                store.SetText(GraphicsKey, merged);
                return true;
            }
            catch (System.ArgumentException)
            {
                // Torn or stale JSON must never cost the account a setting or the local renderer.
                return false;
            }
        }

        public static CloudSettingsBlob Capture(ISettingsStore store)
        {
            var blob = new CloudSettingsBlob();
            foreach (CloudKey key in Keys())
            {
                // The renderer crosses only as its portable fields.
                if (key.key == PortableGraphics)
                {
                    string mapped = UploadedGraphics(store);
                    // No stored renderer means no portable entry in the capture.
                    if (mapped != GameConfiguration.Empty)
                        blob.entries.Add(new CloudEntry { key = key.key, kind = (int)key.kind, text = mapped });
                    continue;
                }
                // Absent keys are left out rather than sent as defaults, so another device never
                // receives zeros for them.
                if (!store.Has(key.key))
                    continue;
                blob.entries.Add(new CloudEntry
                {
                    key = key.key,
                    kind = (int)key.kind,
                    text = key.kind == CloudKind.Text ? store.Text(key.key) : GameConfiguration.Empty,
                    number = key.kind == CloudKind.Number ? store.Number(key.key)
                           : key.kind == CloudKind.Whole ? store.Whole(key.key)
                           : 0
                });
            }
            return blob;
        }

        public static string Hash(CloudSettingsBlob blob)
        {
            // Sorted by ordinal key and printed with the invariant culture, so entry order and
            // device locale never change the hash. Only entries count; rev, time, device and
            // account are outside it, so two blobs with equal settings hash alike.
            return GameConfiguration.Hash(string.Join(CanonicalText.Separator, blob.entries.OrderBy(e => e.key, System.StringComparer.Ordinal)
                .Select(e => e.key + CanonicalText.Tab + e.kind + CanonicalText.Unit + e.text + CanonicalText.Unit + e.number.ToString(CanonicalText.G9, System.Globalization.CultureInfo.InvariantCulture))));
        }

        // The upload decision, kept away from PlayFab so it can be tested directly.
        public static CloudAction Decide(bool localHasAny, string localHash, string syncedHash, int syncedRev, CloudSettingsBlob cloud)
        {
            // An account blob with no entries is no answer: a device with values pushes them, and
            // two empty sides do nothing.
            if (cloud == null || cloud.entries == null || cloud.entries.Count <= 0)
                return localHasAny ? CloudAction.Push : CloudAction.None;
            if (!localHasAny)
                return CloudAction.Apply;
            // Equal content ends it whatever the revisions say; PullAsync's quiet branch then
            // adopts the account revision. Otherwise the device counts as changed against the hash
            // recorded at the last sync, and the account against the recorded revision. Example:
            // synced rev 3, account rev 4 and a local edit give Ask; account rev 3 with the same
            // edit gives Push.
            if (localHash == Hash(cloud)) return CloudAction.None;
            bool localChanged = localHash != (syncedHash ?? GameConfiguration.Empty);
            bool accountChanged = cloud.rev != syncedRev;
            if (localChanged && accountChanged) return CloudAction.Ask;
            if (localChanged) return CloudAction.Push;
            if (accountChanged) return CloudAction.Apply;
            return CloudAction.None;
        }

        public static int Apply(ISettingsStore store, CloudSettingsBlob cloud, bool replace = true)
        {
            if (cloud?.entries == null)
                return 0;
            // ToDictionary throws on a repeated key, so Keys() must never yield the same key
            // twice. The camera keys include the signed-in player id, so entries made under
            // another player id find no match and are dropped.
            var byKey = Keys().ToDictionary(k => k.key, k => k);
            int changed = 0;
            foreach (CloudEntry entry in cloud.entries)
            {
                // Only declared keys with their declared kind are taken; an entry whose key is
                // unknown or whose kind differs is skipped.
                if (entry == null || entry.key == null || !byKey.TryGetValue(entry.key, out CloudKey key) || entry.kind != (int)key.kind)
                    continue;
                // Without replace only merging keys are taken; plain replacements keep the local value.
                if (key.merge == CloudMerge.Replace && !replace)
                    continue;
                if (key.key == PortableGraphics)
                {
                    if (MergeGraphicsJSON(store, entry.text))
                        changed++;
                    continue;
                }
                if (key.kind == CloudKind.Text)
                {
                    if (key.merge == CloudMerge.TrialVersions)
                    {
                        // Version lists get the blob-wide cap; other text values are held to 16000
                        // characters.
                        if (entry.text == null || entry.text.Length > MaximumBlobCharacters)
                            continue;
                        string current = store.Has(key.key) ? store.Text(key.key) : GameConfiguration.Empty;
                        string merged = TrialRecordSet.MergeVersions(current, entry.text);
                        if (current != merged)
                        {
                            store.SetText(key.key, merged);
                            changed++;
                        }
                        continue;
                    }
                    // Large enough for every supported copy, small enough to keep localStorage sane.
                    // A malformed value never overwrites what the player already has.
                    if (entry.text == null || entry.text.Length > 16000)
                        continue;
                    if (!store.Has(key.key) || store.Text(key.key) != entry.text)
                    {
                        store.SetText(key.key, entry.text);
                        changed++;
                    }
                    continue;
                }
                if (!float.IsFinite(entry.number))
                    continue;
                bool localExists = store.Has(key.key);
                float local = !localExists
                    ? 0f
                    : key.kind == CloudKind.Number ? store.Number(key.key) : store.Whole(key.key);
                // A seen value beats a lower one; a completion fills only a slot with no
                // local result. Otherwise this branch is ordinary last-value-wins.
                float incoming = key.merge == CloudMerge.Max ? Mathf.Max(local, entry.number)
                    : key.merge == CloudMerge.FillMissing ? (localExists && local > 0f ? local : entry.number)
                    : entry.number;
                // A key missing locally is always written, even when the merged value is 0, so it
                // then exists on the device.
                if (localExists && Mathf.Approximately(incoming, local))
                    continue;
                if (key.kind == CloudKind.Number)
                    store.SetNumber(key.key, incoming);
                else
                    store.SetWhole(key.key, Mathf.RoundToInt(incoming));
                changed++;
            }
            if (changed > 0)
            {
                store.Save();
                // Saved and the name tag preferences reloaded only when a value actually changed.
                NameTagPreferences.Reload();
            }
            return changed;
        }

        // The settings the player held before a sign-in replaced them, kept as one local blob
        // that "Use this device instead" restores. Returns whether a copy was made: an account
        // that is already identical costs nothing and needs no undo.
        public static bool KeepReplaced(ISettingsStore store, string copyKey, CloudSettingsBlob incoming)
        {
            CloudSettingsBlob current = Capture(store);
            if (current.entries.Count == 0 || (incoming != null && Hash(current) == Hash(incoming)))
                return false;
            store.SetText(copyKey, JsonUtility.ToJson(current));
            store.Save();
            return true;
        }

        // The backup of replaced settings. Schema-checked like a blob from the network.
        public static CloudSettingsBlob ReadReplaced(ISettingsStore store, string copyKey)
        {
            if (!store.Has(copyKey))
                return null;
            string json = store.Text(copyKey);
            if (string.IsNullOrEmpty(json) || json.Length > MaximumBlobCharacters)
                return null;
            CloudSettingsBlob blob;
            try { blob = JsonUtility.FromJson<CloudSettingsBlob>(json); }
            catch (System.ArgumentException) { return null; }
            if (blob == null || blob.schema != 1 || blob.entries == null || blob.entries.Count <= 0)
                return null;
            return blob;
        }

        // Writes the copy back over the device and clears it. False when no usable copy exists.
        // Settings only: the caller syncs the restored values.
        public static bool RestoreReplaced(ISettingsStore store, string copyKey, out int changed)
        {
            changed = 0;
            CloudSettingsBlob saved = ReadReplaced(store, copyKey);
            if (saved == null)
                return false;
            // This is still a merge: Max keys and filled best times keep any higher or existing
            // value reached after the backup, so a restore never lowers them.
            changed = Apply(store, saved);
            store.Save();
            store.SetText(copyKey, GameConfiguration.Empty);
            store.Save();
            return true;
        }

        static bool Live
        {
            get
            {
                // A benchmark launch must not run account sync against the tester's storage.
                return !Application.isBatchMode
                    && System.Array.IndexOf(System.Environment.GetCommandLineArgs(), DebugRoute.ConnectBenchmarkAccountAtLaunch) < 0;
            }
        }

        /// <summary>
        /// Sync state is kept per title and player id, so two accounts on one device never share
        /// revision, hash or backup.
        /// </summary>
        static string Scoped(string key)
        {
            return GameConfiguration.CloudPrefix + PlayFabShopSettings.Current.titleId + GameConfiguration.ScopeSeparator + PlayFabAccount.Instance.PlayerId + GameConfiguration.ScopeSeparator + key;
        }

        // What the modal shows: whether the last account pull worked, so a sync that silently
        // did nothing is not mistaken for up-to-date settings.
        public static string Status { get; private set; } = GameConfiguration.Empty;
        // Null until a pull has read the account blob for a player.
        public static string LoadedFor { get; private set; }
        public static bool Loaded(string playerId) { return !string.IsNullOrEmpty(playerId) && LoadedFor == playerId; }
        public static void SetLoadedForTests(string playerId) { LoadedFor = playerId; }

        // Set when a pull changed stored settings, so an open settings panel reloads them.
        public static bool ReloadPending { get; set; }
        // Awaiting the player's answer when account and local settings both changed.
        public static CloudSettingsBlob AskPending { get; private set; }
        public static bool LastPushFailed { get; private set; }
        // One shared answer for whether a value is only local, on its way up, in the account, or failed.
        public static KeyState AccountState(string key, string text)
        {
            if (!Live || !PlayFabAccount.Instance.SignedIn)
                return KeyState.Local;
            // Matches on entry text only, against the last blob pulled or pushed.
            if (accountCopy?.entries != null && accountCopy.entries.Any(e => e.key == key && e.text == text))
                return KeyState.Synced;
            return LastPushFailed ? KeyState.Failed : KeyState.Uploading;
        }
        public enum KeyState { Local, Uploading, Synced, Failed }

        public static async Task PullAsync()
        {
            if (!Live)
                return;
            PlayFabAccount account = PlayFabAccount.Instance;
            if (!account.SignedIn)
                return;
            // Cleared first so Loaded reports false for the whole pull, and it stays false if the
            // pull fails or ends in Ask.
            LoadedFor = null;
            int generation = account.Revision;
            try
            {
                GetUserDataResult result = await PlayFabAccount.Call<GetUserDataResult>((ok, fail) => account.Client.GetUserData(new GetUserDataRequest { Keys = new List<string>
                {
                    PersonalKey,
                    LabKey,
                    Economy.ReadKey
                } }, ok, fail), null);
                // A change of account during the request bumps Revision; results fetched for the
                // previous one are dropped.
                if (generation != account.Revision)
                    return;

                CloudSettingsBlob cloud = null;
                if (result.Data != null && result.Data.TryGetValue(PersonalKey, out UserDataRecord record))
                {
                    string value = record.Value;
                    if (!string.IsNullOrEmpty(value) && value.Length <= MaximumBlobCharacters)
                    {
                        try { cloud = JsonUtility.FromJson<CloudSettingsBlob>(value); }
                        catch (System.ArgumentException) { cloud = null; }
                    }
                }
                // Only schema 1 is understood; anything else is treated like no account blob,
                // which makes a device with values push over it.
                if (cloud != null && (cloud.schema != 1 || cloud.entries == null))
                    cloud = null;

                // The tutorial gate is told whether the account holds any settings entries.
                TutorialGate.Resolve(account.PlayerId, result.Data != null && result.Data.TryGetValue(Economy.ReadKey, out UserDataRecord economy) ? economy.Value : null, cloud != null && cloud.entries.Count > 0);
                // Lab drafts are read only for admins.
                if (result.Data != null && result.Data.TryGetValue(LabKey, out UserDataRecord lab) && PlayerAccess.IsAdmin)
                    ApplyLab(lab.Value);

                CloudSettingsBlob local = Capture(prefs);
                bool localHasAny = local.entries.Count > 0;
                string localHash = Hash(local);
                string knownHash = UnityEngine.PlayerPrefs.GetString(Scoped(GameConfiguration.SyncedHashKey), GameConfiguration.Empty);
                int known = UnityEngine.PlayerPrefs.GetInt(Scoped(GameConfiguration.RevisionKey), 0);
                CloudAction action = Decide(localHasAny, localHash, knownHash, known, cloud);
                if (action == CloudAction.Apply)
                {
                    // Automatic device adoption still keeps the previous local values for restore.
                    Accept(cloud, true);
                }
                else if (action == CloudAction.Ask)
                {
                    AskPending = cloud;
                    Status = GameConfiguration.StatusAsk;
                }
                else if (action == CloudAction.Push)
                {
                    // Keep this device's values; only merging keys take the account's.
                    if (cloud != null)
                        Apply(prefs, cloud, false);
                    // Merging keys have already risen locally, so this upload cannot lower them on
                    // the account.
                    await PushAsync(cloud != null ? cloud.rev : 0);
                }
                else
                {
                    // The account matches this device in value, but a pull can still raise
                    // keep-higher rows: adopt the revision and the resulting local hash.
                    if (cloud != null)
                    {
                        if (Apply(prefs, cloud, false) > 0)
                            ReloadPending = true;
                        // Without a hash, Commit captures the store after the merge, so a raised
                        // row does not look like a local edit next time.
                        Commit(cloud.rev);
                        accountCopy = cloud;
                    }
                    Status = GameConfiguration.StatusUpToDate;
                }
                // Left unset while the player's choice is pending; Accept sets it.
                if (AskPending == null && generation == account.Revision)
                    LoadedFor = account.PlayerId;
            }
            catch (System.Exception e)
            {
                Status = GameConfiguration.StatusPullFailed;
                Debug.LogWarning(CloudTraceText.SyncFailed + e.GetType().Name);
                TutorialGate.ResolveUnread(account.PlayerId);
            }
        }

        public static void Accept(CloudSettingsBlob cloud, bool useAccount)
        {
            AskPending = null;
            if (cloud == null)
                return;
            if (useAccount)
            {
                // Taken before Apply so the backup holds the pre-sign-in values; skipped when the
                // device is empty or already equals the account.
                KeepReplaced(prefs, Scoped(GameConfiguration.LoserCopyKey), cloud);
                // ReloadPending only when Apply actually changed a stored value: saying the
                // settings panel changed underneath it while nothing did would discard work
                // for nothing.
                if (Apply(prefs, cloud) > 0)
                {
                    ControlBindings.Reload();
                    ReloadPending = true;
                }
                // The hash is recomputed from the store, not taken from the account blob, because
                // merging keys can leave the device differing from it.
                Commit(cloud.rev, null);
                accountCopy = cloud;
                Status = GameConfiguration.StatusLoadedFromAccount;
            }
            else
            {
                // Only merging keys rise locally; the push then writes cloud.rev + 1, so this
                // device's values become the newer account revision. Account rev 7 leads to rev 8.
                Apply(prefs, cloud, false);
                // The pushed blob must carry this device's values, not the account's
                _ = PushAsync(cloud.rev);
            }
            if (PlayFabAccount.Instance.SignedIn)
                LoadedFor = PlayFabAccount.Instance.PlayerId;
        }

        public static bool HasReplaced { get { return !string.IsNullOrEmpty(UnityEngine.PlayerPrefs.GetString(Scoped(GameConfiguration.LoserCopyKey), GameConfiguration.Empty)); } }
        // Restores the settings a sign-in replaced; the stored copy is dropped either way.
        public static bool RestoreReplaced()
        {
            string key = Scoped(GameConfiguration.LoserCopyKey);
            bool restored = RestoreReplaced(prefs, key, out int applied);
            // The copy is deleted even when it was unusable, so a broken backup does not keep
            // offering a restore.
            UnityEngine.PlayerPrefs.DeleteKey(key);
            UnityEngine.PlayerPrefs.Save();
            if (!restored)
                return false;
            if (applied > 0)
                ControlBindings.Reload();
            Status = GameConfiguration.StatusRestored;
            // While a settings prompt is pending, pushing now could overwrite the account copy
            // before the player chooses; that path pushes through Accept instead.
            if (AskPending == null)
                _ = PushRestoredAsync();
            return true;
        }

        // The one push after a restore, so restored settings reach the account without waiting.
        static async Task PushRestoredAsync()
        {
            // Continues from the revision recorded at the last commit.
            try { await PushAsync(UnityEngine.PlayerPrefs.GetInt(Scoped(GameConfiguration.RevisionKey), 0)); }
            catch (System.Exception e)
            {
                Debug.LogWarning(CloudTraceText.SyncFailedPushRestored + e.GetType().Name);
            }
        }

        // Records the account revision and the hash of what this device holds for it.
        static void Commit(int rev, string hash = null)
        {
            UnityEngine.PlayerPrefs.SetInt(Scoped(GameConfiguration.RevisionKey), rev);
            UnityEngine.PlayerPrefs.SetString(Scoped(GameConfiguration.SyncedHashKey), hash ?? Hash(Capture(prefs)));
            UnityEngine.PlayerPrefs.Save();
        }

        // Upload nudge after a local change: settles first, then pushes only if still dirty.
        public static async void NotifyChanged()
        {
            if (!Live || AskPending != null || !PlayFabAccount.Instance.SignedIn)
                return;
            // Nothing differs from the last synced hash, so no push is queued.
            if (Hash(Capture(prefs)) == UnityEngine.PlayerPrefs.GetString(Scoped(GameConfiguration.SyncedHashKey), GameConfiguration.Empty))
                return;
            // Each nudge takes a new generation and only the newest survives the settle: three
            // edits within 4 s send one push.
            int generation = ++pushGeneration;
            await Task.Delay(4000);
            // Overlapping nudges wait; only the newest one is allowed to spend the push.
            while (pushing)
                await Task.Delay(250);
            if (generation != pushGeneration)
                return;
            try { await PushAsync(UnityEngine.PlayerPrefs.GetInt(Scoped(GameConfiguration.RevisionKey), 0)); }
            catch (System.Exception e)
            {
                // Only this path sets LastPushFailed; a later successful push clears it.
                LastPushFailed = true;
                Debug.LogWarning(CloudTraceText.UploadFailed + e.GetType().Name);
            }
        }

        static async Task PushAsync(int knownRev)
        {
            PlayFabAccount account = PlayFabAccount.Instance;
            // A push requested while another runs is dropped, not queued; the post-upload hash
            // check and NotifyChanged pick up what it missed.
            if (!Live || !account.SignedIn || pushing)
                return;
            pushing = true;
            int generation = account.Revision;
            try
            {
                var blob = Capture(prefs);
                // A device with no values never uploads, so it cannot blank the account.
                if (blob.entries.Count == 0)
                    return;
                // One past the revision this device knows: known rev 7 uploads rev 8.
                blob.rev = knownRev + 1;
                blob.updatedAtUtc = System.DateTimeOffset.UtcNow.ToString(GameConfiguration.Iso);
                blob.device = SystemInfo.deviceName ?? GameConfiguration.Empty;
                blob.account = account.PlayerId ?? GameConfiguration.Empty;
                string json = JsonUtility.ToJson(blob);
                // An oversize blob is neither sent nor committed, so the device stays dirty.
                if (json.Length > MaximumBlobCharacters)
                {
                    Debug.LogWarning(CloudTraceText.SettingsBlobTooLarge);
                    return;
                }
                var data = new Dictionary<string, string> { [PersonalKey] = json };
                if (PlayerAccess.IsAdmin)
                {
                    string lab = LabJson();
                    if (lab != null)
                        data[LabKey] = lab;
                }
                await PlayFabAccount.Call<UpdateUserDataResult>((ok, fail) => account.Client.UpdateUserData(new UpdateUserDataRequest
                {
                    Permission = UserDataPermission.Private,
                    Data = data
                }, ok, fail), null);
                // Committed on the server; record it as this device's copy only when the
                // generation shows no sign-in crossed the upload.
                if (generation != account.Revision)
                    return;
                // Commits the hash of what was sent, not of the store now, so edits made during
                // the upload still read as unsynced.
                Commit(blob.rev, Hash(blob));
                accountCopy = blob;
                LastPushFailed = false;
                Status = GameConfiguration.StatusSaved;
                // Anything that changed during the upload goes up in a later push.
                if (Hash(Capture(prefs)) != Hash(blob))
                    NotifyChanged();
            }
            finally
            {
                // Any NotifyChanged started above is already inside its delay when this runs, and
                // it waits on this flag before pushing.
                pushing = false;
            }
        }

        // The newest physics draft per control scheme from the settings history, as one blob.
        static string LabJson()
        {
            var blob = new CloudLabBlob();
            foreach (ControlScheme scheme in System.Enum.GetValues(typeof(ControlScheme)))
            {
                // The first entry per scheme that has physics, in Entries order.
                SettingsSnapshot latest = SettingsHistory.Entries.FirstOrDefault(e => e.scheme == scheme.ToString() && !string.IsNullOrEmpty(e.physics));
                if (latest != null)
                    blob.drafts.Add(new CloudLabDraft { scheme = latest.scheme, physics = latest.physics, time = latest.time });
            }
            if (blob.drafts.Count == 0)
                return null;
            string json = JsonUtility.ToJson(blob);
            // Too large: the lab drafts stay off the upload, while the personal blob still goes.
            if (json.Length > MaximumBlobCharacters)
                return null;
            return json;
        }

        // Adds the account's physics drafts to the settings history, skipping ones already there.
        static void ApplyLab(string json)
        {
            if (string.IsNullOrEmpty(json) || json.Length > MaximumBlobCharacters)
                return;
            CloudLabBlob blob;
            try { blob = JsonUtility.FromJson<CloudLabBlob>(json); }
            catch (System.ArgumentException) { return; }
            if (blob?.drafts == null)
                return;
            foreach (CloudLabDraft draft in blob.drafts)
            {
                // Drafts for a scheme this build lacks, or without physics, are skipped;
                // duplicates match on scheme and physics together.
                if (draft == null || string.IsNullOrEmpty(draft.physics) || !System.Enum.TryParse(draft.scheme, out ControlScheme _))
                    continue;
                if (SettingsHistory.Entries.Any(e => e.scheme == draft.scheme && e.physics == draft.physics))
                    continue;
                SettingsHistory.AppendOlder(new SettingsSnapshot
                {
                    id = System.Guid.NewGuid().ToString(GameConfiguration.GuidFormat),
                    time = draft.time ?? GameConfiguration.Empty,
                    scheme = draft.scheme,
                    note = GameConfiguration.LabDraftNote,
                    account = PlayFabAccount.Instance.PlayerId ?? GameConfiguration.Empty,
                    physics = draft.physics,
                    camera = GameConfiguration.Empty,
                    keyboard = System.Array.Empty<string>(),
                    pad = System.Array.Empty<string>()
                });
            }
        }
    }
}
