using System;
using System.IO;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// Weighs play as it happens: holds the player's store and feeds it what each second earned.
    /// </summary>
    public sealed class PlayTimeTracker : MonoBehaviour
    {
        public static PlayTimeTracker Instance { get; private set; }

        /// <summary>The ledger of who is playing, and as what.</summary>
        public PlayTimeStore Store { get; private set; }

        readonly PlayTimeClock clock = new PlayTimeClock();

        // The world is looked up once a second until one is found.
        Courtyard world;
        float findAt;
        float flushAt;
        string account;

        /// <summary>This device, stable across sessions.</summary>
        public static string DeviceId()
        {
            // Falls back to a random id kept in PlayerPrefs when the platform reports none, so the
            // value still survives restarts.
            var device = SystemInfo.deviceUniqueIdentifier;
            if (string.IsNullOrEmpty(device) || device == SystemInfo.unsupportedIdentifier)
            {
                device = PlayerPrefs.GetString("wizard:device", "");
                if (device.Length == 0)
                {
                    device = Guid.NewGuid().ToString("N");
                    PlayerPrefs.SetString("wizard:device", device);
                    PlayerPrefs.Save();
                }
            }
            // Callers only ever see the first 24 characters of a prefixed hash, never the raw
            // device id.
            return CupReferral.HashDevice("wizard" + device).Substring(0, 24);
        }

        /// <summary>Starts tracking once a scene is loaded, unless running in batch mode or as a probe.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // A later scene load finds Instance already set and adds no second tracker.
            if (Instance != null || Application.isBatchMode || CollectionDeliveryProbe.Requested || ShopSpecialNativeCheck.Requested)
                return;
            var tracker = new GameObject("PlayTimeTracker");
            DontDestroyOnLoad(tracker);
            tracker.AddComponent<PlayTimeTracker>();
        }

        /// <summary>The store for a player, on disk.</summary>
        public static PlayTimeStore StoreFor(string accountId, string folder = null)
        {
            // Every signed-out session shares one "anonymous" file, kept apart from each account's
            // own file.
            var name = "wizard-playtime-"
                + (string.IsNullOrEmpty(accountId) ? "anonymous" : accountId) + ".json";
            return new PlayTimeStore(Path.Combine(folder ?? Application.persistentDataPath, name),
                DeviceId(), SystemInfo.deviceName ?? "");
        }

        void Awake()
        {
            Instance = this;
            Application.wantsToQuit += Quitting;
            PlayFabAccount.Instance.Changed += AccountChanged;
            // Called once here so that a Store exists before the first Update runs.
            AccountChanged();
        }

        void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
            Application.wantsToQuit -= Quitting;
            PlayFabAccount.Instance.Changed -= AccountChanged;
            Store?.Flush();
        }

        void AccountChanged()
        {
            var id = PlayFabAccount.Instance.SignedIn ? PlayFabAccount.Instance.PlayerId : "";
            // Repeated change events for the same account keep the current store and its pending
            // time.
            if (Store != null && id == account)
                return;
            // Flushing before the swap writes the old account's pending time to its own file, not
            // the new one.
            Store?.Flush();
            PlayTimeSync.ForgetAccount();
            account = id;
            Store = StoreFor(account);
            // Whatever the cloud holds merges in when there is a cloud to hold it.
            if (!string.IsNullOrEmpty(account))
                PlayTimeSync.PullAsync(Store);
        }

        /// <summary>Saved before the process ends, so quitting cannot lose the last stretch of play.</summary>
        bool Quitting()
        {
            Store?.Flush();
            PlayTimeSync.PushAsync(Store, force: true);
            // Returning true lets the quit go ahead.
            return true;
        }

        void OnApplicationFocus(bool focus)
        {
            if (!focus)
                Store?.Flush();
        }

        void Update()
        {
            if (world == null && Time.unscaledTime >= findAt)
            {
                world = FindFirstObjectByType<Courtyard>();
                findAt = Time.unscaledTime + 1f;
            }
            if (world == null || Store == null || world.LocalInput == null)
                return;

            var activity = PlayActivities.Of(world);
            var input = world.LocalInput;
            bool playing = activity.HasValue && Application.isFocused
                && !input.Paused && !world.Menu.IsOpen;
            // Sticks count as in use past a 0.15 deflection, since 0.15 squared is 0.0225, so no
            // square root is taken.
            bool using_ = input.Move.sqrMagnitude > 0.0225f
                || input.Look.sqrMagnitude > 0.0225f
                || input.Pull > 0.1f || input.Push > 0.1f
                || input.JumpHeld || input.RecallPressed || input.SprintHeld;

            // Uses unscaled time, so changing Time.timeScale for pauses or slow motion does not
            // change what is credited.
            float credited = clock.Tick(Time.unscaledDeltaTime, playing, using_);
            if (credited > 0f && activity != null)
                Store.Add(activity.Value, credited);

            // Writes at most once every 30 s and only when time is pending. This push is not
            // forced, unlike the ones at quit and match end.
            if (Store.Unflushed > 0f && Time.unscaledTime >= flushAt)
            {
                flushAt = Time.unscaledTime + 30f;
                Store.Flush();
                PlayTimeSync.PushAsync(Store, false);
            }
        }

        /// <summary>Saves when a match ends and pushes at once.</summary>
        public void MatchEnded()
        {
            Store?.Flush();
            PlayTimeSync.PushAsync(Store, force: true);
        }
    }
}
