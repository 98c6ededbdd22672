/*
 * Loads a JSON career profile for the signed-in account from one read-only user-data key,
 * validates it, and publishes it through Profile, a Notice string and the Changed event.
 * RefreshAsync shares one in-flight Load task among callers. Reset runs on every account change:
 * it bumps a generation counter, clears the profile and drops the task. A pending Load checks that
 * counter and the account revision after awaiting, so a stale result is discarded. Accept and
 * Preview replace the profile directly.
 */
using System;
using System.Threading.Tasks;
using PlayFab;
using PlayFab.ClientModels;
using UnityEngine;

namespace Torrinex
{
    public sealed class PlayFabRequestFailure : Exception
    {
        private readonly PlayFabErrorCode code;
        private readonly uint retryAfter;
        public PlayFabErrorCode Code { get { return code; } }
        public uint RetryAfter { get { return retryAfter; } }
        public PlayFabRequestFailure(PlayFabErrorCode code, uint? retryAfter = null) : base("secure request failed")
        {
            this.code = code;
            // A missing retry hint becomes 0, which Load reads as no delay to report.
            this.retryAfter = retryAfter.GetValueOrDefault();
        }
    }

    public sealed class PlayFabCareer
    {
        public const string Key = "syrinor.career.v2";
        public CareerProfile Profile { get; private set; } = new CareerProfile();
        public string Notice { get; private set; } = "Sign in to load your career.";
        public bool Loaded { get; private set; }
        public event Action Changed;
        private readonly PlayFabAccount account = PlayFabAccount.Instance;
        private int generation;
        private Task<string> loading;
        public static PlayFabCareer Instance { get; } = new PlayFabCareer();
        /// <summary>Changes whenever the account changes; a read begun under another revision is superseded.</summary>
        public int Revision => generation;
        public bool Loading => loading != null && !loading.IsCompleted;

        private PlayFabCareer()
        {
            account.Changed += Reset;
        }

        private void Reset()
        {
            // Raising generation makes any pending Load return "superseded" without touching
            // Profile or Notice.
            generation++; loading = null; Loaded = false; Profile = new CareerProfile();
            Notice = account.SignedIn ? "Restored identity; server career checking." : "Sign in to load your career.";
            Changed?.Invoke();
        }

        public Task<string> RefreshAsync()
        {
            if (!account.SignedIn) return Task.FromResult(Notice = "Sign in to load your career.");
            // Concurrent callers get the same running task; a finished one is replaced by a new
            // load under the current generation.
            if (loading == null || loading.IsCompleted) loading = Load(generation);
            return loading;
        }

        private async Task<string> Load(int requestGeneration)
        {
            var revision = account.Revision;
            // The finally below clears loading only if no Reset happened, because after a Reset
            // the field may belong to a newer load.
            try
            {
                if (!Loaded) Notice = "Requesting protected career data…";
                try
                {
                    var result = await PlayFabAccount.Call<GetUserDataResult>((ok, fail) => account.Client.GetUserReadOnlyData(new GetUserDataRequest { Keys = new System.Collections.Generic.List<string> { Key } }, ok, fail), null);
                    // Either counter moving means the account changed while the request was
                    // pending, so the result is dropped.
                    if (requestGeneration != generation || revision != account.Revision) return "Career request superseded.";
                    // Null Data or a missing key passes null to Parse, which yields an empty
                    // profile.
                    Profile = Parse(result.Data != null && result.Data.TryGetValue(Key, out var record) ? record.Value : null);
                    Loaded = true; Changed?.Invoke(); return Notice = "Server career loaded.";
                }
                catch (PlayFabRequestFailure failure)
                {
                    if (requestGeneration != generation || revision != account.Revision) return "Career request superseded.";
                    // Example: not loaded, RetryAfter 30 gives "Career request failed; try again.
                    // Error: <code>, retry after 30s."
                    return Notice = (Loaded ? "Career request failed; local career retained. " : "Career request failed; try again. ") + "Error: " + failure.Code + (failure.RetryAfter > 0 ? ", retry after " + failure.RetryAfter + "s." : ".");
                }
                catch (Exception)
                {
                    if (requestGeneration != generation || revision != account.Revision) return "Career request superseded.";
                    // This also catches the InvalidDataException thrown by Parse for bad or
                    // oversized data.
                    return Notice = Loaded ? "Career request rejected; local career retained." : "Protected career invalid; showing empty record.";
                }
            }
            finally { if (requestGeneration == generation) loading = null; }
        }

        public static CareerProfile Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new CareerProfile();
            // Input over 200000 characters is rejected before deserializing.
            if (json.Length > 200000) throw new System.IO.InvalidDataException("career data too large");
            var value = JsonUtility.FromJson<CareerProfile>(json);
            // Example: wins 5, losses 3, matches 7 fails because 8 > 7.
            if (value == null || !value.Valid || value.losses < 0 || value.wins + value.losses > value.matches)
                throw new System.IO.InvalidDataException("Invalid career");
            value.Upgrade(); return value;
        }

        public void Accept(string json)
        {
            // On a parse failure any previously loaded profile stays, and Notice changes only if
            // nothing was loaded.
            try { Profile = Parse(json); Loaded = true; Notice = "Server career loaded."; Changed?.Invoke(); }
            catch (Exception) { if (!Loaded) Notice = "Protected career invalid; showing empty record."; }
        }

        public void Preview(CareerProfile profile)
        {
            // Unlike Accept, the profile is not validated, and null becomes an empty profile.
            Profile = profile ?? new CareerProfile(); Loaded = true; Notice = "Server career loaded."; Changed?.Invoke();
        }
    }
}
