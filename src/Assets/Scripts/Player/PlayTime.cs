using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Torrinex
{
    [Serializable]
    public sealed class PlayTimeRecord
    {
        public string device = "", name = "", updatedUtc = "";
        public float ranked, quick, parties, bots, freePlay, trials, tutorial, local;

        public float Get(PlayActivity a) =>
            a == PlayActivity.Ranked ? ranked :
            a == PlayActivity.Quick ? quick :
            a == PlayActivity.Parties ? parties :
            a == PlayActivity.Bots ? bots :
            a == PlayActivity.FreePlay ? freePlay :
            a == PlayActivity.Trials ? trials :
            a == PlayActivity.Tutorial ? tutorial : local;

        // State is clamped at its single seam so no caller's off-by-one prints negative time.
        public void Set(PlayActivity a, float v)
        {
            v = float.IsFinite(v) ? Mathf.Clamp(v, 0, 1e9f) : 0;
            switch (a)
            {
                case PlayActivity.Ranked: ranked = v; break;
                case PlayActivity.Quick: quick = v; break;
                case PlayActivity.Parties: parties = v; break;
                case PlayActivity.Bots: bots = v; break;
                case PlayActivity.FreePlay: freePlay = v; break;
                case PlayActivity.Trials: trials = v; break;
                case PlayActivity.Tutorial: tutorial = v; break;
                default: local = v; break;
            }
        }

        public float Total => All.Sum(Get);
        public bool Valid => All.All(a => float.IsFinite(Get(a)) && Get(a) >= 0);

        public void MaxWith(PlayTimeRecord other)
        {
            if (other == null) return;
            foreach (var a in All) // per cell, take the higher: a lower copy never erases a higher one
                Set(a, Mathf.Max(Get(a), other.Get(a)));
        }

        public PlayTimeRecord Clone() => JsonUtility.FromJson<PlayTimeRecord>(JsonUtility.ToJson(this));

        public static string Hours(float seconds)
        {
            int m = Mathf.FloorToInt(Mathf.Max(0, seconds) / 60f);
            return m >= 60 ? m / 60 + "h " + (m % 60).ToString("00") + "m" : m + "m";
        }

        public static readonly PlayActivity[] All = (PlayActivity[])Enum.GetValues(typeof(PlayActivity));

        public static string Name(PlayActivity a)
        {
            return a == PlayActivity.Ranked ? "Ranked brawl" :
                   a == PlayActivity.Quick ? "Quick match" :
                   a == PlayActivity.Parties ? "Parties" :
                   a == PlayActivity.Bots ? "vs the AI" :
                   a == PlayActivity.FreePlay ? "Free Play" :
                   a == PlayActivity.Trials ? "Trials" :
                   a == PlayActivity.Tutorial ? "Tutorial" : "This device";
        }
    }

    [Serializable]
    public sealed class PlayTimeBlob
    {
        public int schema = 1;
        public System.Collections.Generic.List<PlayTimeRecord> devices = new System.Collections.Generic.List<PlayTimeRecord>();

        public static PlayTimeBlob Merge(PlayTimeBlob cloud, PlayTimeRecord local)
        {
            var m = new PlayTimeBlob();
            foreach (var d in cloud?.devices ?? new System.Collections.Generic.List<PlayTimeRecord>())
            {
                if (d == null || string.IsNullOrEmpty(d.device) || !d.Valid) continue;
                var mine = m.devices.FirstOrDefault(x => x.device == d.device);
                if (mine != null) mine.MaxWith(d); else m.devices.Add(d.Clone());
            }
            if (local != null && !string.IsNullOrEmpty(local.device))
            {
                var mine = m.devices.FirstOrDefault(x => x.device == local.device);
                if (mine == null) m.devices.Add(local.Clone());
                else { mine.MaxWith(local); mine.name = local.name; mine.updatedUtc = local.updatedUtc; }
            }
            if (m.devices.Count > 32)
                m.devices = m.devices.OrderByDescending(d => d.Total).Take(32).ToList();
            return m;
        }

        public float Get(PlayActivity a) => devices.Sum(d => d.Get(a));
        public float Total => devices.Sum(d => d.Total);
    }

    public sealed class PlayTimeStore
    {
        readonly string path;
        PlayTimeRecord record;
        float unflushed;
        public PlayTimeRecord Record { get => record; private set => record = value; }
        public float Unflushed { get => unflushed; private set => unflushed = value; }
        public Action<string> Fault;

        public PlayTimeStore(string path, string device, string name)
        {
            this.path = path;
            Record = Try(path) ?? Try(path + ".tmp") ?? Try(path + ".prev") ?? new PlayTimeRecord();
            Record.device = device ?? ""; // what the cloud knows this machine as
            Record.name = name ?? "";
        }

        static PlayTimeRecord Try(string p)
        {
            try
            {
                if (p == null || !File.Exists(p)) return null;
                var r = JsonUtility.FromJson<PlayTimeRecord>(File.ReadAllText(p));
                return r != null && r.Valid ? r : null;
            }
            catch (Exception e) when (e is IOException || e is ArgumentException || e is UnauthorizedAccessException) { return null; }
        }

        public void Add(PlayActivity activity, float seconds)
        {
            if (!float.IsFinite(seconds) || seconds <= 0) return;
            seconds = Mathf.Min(seconds, 5);
            Record.Set(activity, Record.Get(activity) + seconds);
            Unflushed += seconds;
        }

        // A cloud copy only ever raises this player's own number and never lowers a live one.
        public void Adopt(PlayTimeRecord copy)
        {
            if (copy == null || copy.device != Record.device || !copy.Valid) return;
            Record.MaxWith(copy);
        }

        // Returns whether the bytes reached the file.
        public bool Flush()
        {
            if (path == null) { Unflushed = 0; return true; }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                Record.updatedUtc = DateTimeOffset.UtcNow.ToString("o");
                Fault?.Invoke("playtime: write");
                File.WriteAllText(path + ".tmp", JsonUtility.ToJson(Record));
                Fault?.Invoke("playtime: publish");
                if (File.Exists(path)) File.Replace(path + ".tmp", path, path + ".prev");
                else File.Move(path + ".tmp", path);
                Unflushed = 0;
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogWarning("Play time notsaved; it is kept in this session. " + e.Message);
                return false;
            }
        }
    }

    // What counts right now, in one decision.
    public static class PlayActivities
    {
        public static PlayActivity? Of(Courtyard world)
        {
            if (world == null || world.Menu == null || !world.Menu.HasSession || OnlineRoom.Watching) return null;
            if (OnlineRoom.InHangout) return PlayActivity.Parties;
            if (OnlineRoom.Active && !OnlineRoom.Playing) return null; // nobody has started anything yet
            var first = world.GetComponent<FirstSteps>();
            var onboard = world.GetComponent<Onboarding>();
            if ((first != null && first.Active) || (onboard != null && onboard.Active)) return PlayActivity.Tutorial;
            if (world.Trials.Duel)
            {
                if (world.Trials.Match.Finished) return null;
                var report = world.GetComponent<MatchExperience>()?.Report;
                if (world.Networked) return report == null ? PlayActivity.Parties : Online(report.mode);
                if (report?.mode == "tutorial") return PlayActivity.Tutorial;
                return world.SecondPlayer == SecondPlayerMode.Gamepad ? PlayActivity.Local : PlayActivity.Bots;
            }
            if (world.Trials.Active) return PlayActivity.Trials;
            return world.Networked && OnlineRoom.Instance != null && OnlineRoom.Instance.PartyRoom
                ? PlayActivity.Parties : PlayActivity.FreePlay;
        }

        // An unknown mode id is a party, not a season.
        public static PlayActivity Online(string mode) =>
            mode == MatchModes.Ranked1v1 || mode == MatchModes.Ranked2v2 || mode == MatchModes.Ranked3v3 || mode == OnlineRoom.RankedParty ? PlayActivity.Ranked :
            mode == MatchModes.Quick1v1 || mode == MatchModes.Quick2v2 || mode == OnlineRoom.QueueParty ? PlayActivity.Quick : PlayActivity.Parties;
    }

    // One honest clock. Time counts only while the player attended within the last ten seconds AND
    // pressed something within the last thirty: a page left running for hours on an unattended
    // monitor is not play.
    public sealed class PlayTimeClock
    {
        public const float Grace = 10f, Idle = 30f;
        float away = Grace, idle = Idle;

        public float Tick(float dt, bool attending, bool input)
        {
            if (!float.IsFinite(dt) || dt <= 0) return 0;
            dt = Mathf.Min(dt, 1f);
            away = attending ? 0f : away + dt;
            if (input) idle = 0f;
            else idle += dt;
            return away < Grace && idle < Idle ? dt : 0f;
        }
    }

    public static class PlayTimeSync
    {
        public const string Key = "playtime.v1";
        // What this installation last believes the signed-in player's play time is.
        public static PlayTimeBlob Cloud { get; private set; }
        public static string Status { get; private set; } = "";
        public static PlayTimeBlob Preview;

        static bool Live => !Application.isBatchMode;
        static float lastPush = -999f;
        static bool busy;
        static string loadedFor;

        public static async Task PullAsync(PlayTimeStore store)
        {
            var a = PlayFabAccount.Instance;
            if (!Live || !a.SignedIn || busy) return;
            busy = true;
            int revision = a.Revision;
            try
            {
                var res = await PlayFabAccount.Call<PlayFab.ClientModels.GetUserDataResult>(
                    (ok, fail) => a.Client.GetUserData(new PlayFab.ClientModels.GetUserDataRequest
                    { Keys = new System.Collections.Generic.List<string> { Key } }, ok, fail));
                if (revision != a.Revision) return;
                var c = Parse(res.Data != null && res.Data.TryGetValue(Key, out var line) ? line.Value : null);
                store?.Adopt(c == null ? null : c.devices.FirstOrDefault(d => d.device == store.Record.device));
                Cloud = c ?? new PlayTimeBlob();
                loadedFor = a.PlayerId;
                Status = "";
            }
            catch (Exception e)
            {
                Status = "Could not reach the account.";
                Debug.LogWarning("Play time pullfailed; the local copy stands alone. " + e.GetType().Name);
            }
            finally { busy = false; }
        }

        public static PlayTimeBlob Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json) || json.Length > 60000) return null;
            try { var p = JsonUtility.FromJson<PlayTimeBlob>(json); return p != null && p.schema == 1 && p.devices != null ? p : null; }
            catch (ArgumentException) { return null; }
        }

        // One update-with-merge at most every five minutes unless forced, read-then-write.
        public static async Task PushAsync(PlayTimeStore store, bool force = false)
        {
            var a = PlayFabAccount.Instance;
            if (!Live || !a.SignedIn || busy || store == null) return;
            if (!force && Time.realtimeSinceStartup - lastPush < 300) return;
            // Merge writes every other device's number back beside this one's, so no push may
            // precede the load.
            if (loadedFor != a.PlayerId) await PullAsync(store);
            if (loadedFor != a.PlayerId) return;
            busy = true; lastPush = Time.realtimeSinceStartup;
            int revision = a.Revision;
            try
            {
                var res = await PlayFabAccount.Call<PlayFab.ClientModels.GetUserDataResult>(
                    (ok, fail) => a.Client.GetUserData(new PlayFab.ClientModels.GetUserDataRequest
                    { Keys = new System.Collections.Generic.List<string> { Key } }, ok, fail));
                if (revision != a.Revision) return;
                var merged = PlayTimeBlob.Merge(Parse(res.Data != null && res.Data.TryGetValue(Key, out var line) ? line.Value : null), store.Record);
                await PlayFabAccount.Call<PlayFab.ClientModels.UpdateUserDataResult>(
                    (ok, fail) => a.Client.UpdateUserData(new PlayFab.ClientModels.UpdateUserDataRequest
                    { Permission = PlayFab.ClientModels.UserDataPermission.Private,
                      Data = new System.Collections.Generic.Dictionary<string, string> { [Key] = JsonUtility.ToJson(merged) } }, ok, fail));
                if (revision == a.Revision) Cloud = merged;
            }
            catch (Exception e) { Debug.LogWarning("Play time pushfailed: " + e.GetType().Name); }
            finally { busy = false; }
        }

        public static PlayTimeBlob View(PlayTimeStore store) =>
            Preview
                ?? PlayTimeBlob.Merge(PlayFabAccount.Instance.SignedIn && loadedFor == PlayFabAccount.Instance.PlayerId ? Cloud : null, store?.Record);
        // Whether the shown number belongs to more than this machine alone.
        public static bool Shared => Preview != null ? Preview.devices.Count > 1 : PlayFabAccount.Instance.SignedIn && loadedFor == PlayFabAccount.Instance.PlayerId;
        public static void ForgetAccount() { Cloud = null; loadedFor = null; }
    }
}
