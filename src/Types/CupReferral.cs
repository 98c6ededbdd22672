using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using PlayFab;
using PlayFab.CloudScriptModels;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// Who invited this player to the Cup rounds: CloudScript keeps one referral per device (CupReferralClaim /
    /// CupReferralQuery out, CupReferralMine or CupReferralError back); this holds the last view per player.
    /// </summary>
    public static class CupReferral
    {
        const string MineFunction = "cupReferralMine";
        const string ClaimFunction = "cupReferralClaim";
        const string InviteRoute = "/cup/invite/";

        static string owner;
        static CupReferralMine mine;

        /// <summary>The player the last refresh was made for (null before any).</summary>
        public static string AttemptedFor { get; private set; }
        public static bool Loading { get; private set; }
        public static event Action Changed;

        /// <summary>The view fetched for this player, or null while none is known.</summary>
        public static CupReferralMine For(string player) => player != null && player == owner ? mine : null;

        /// <summary>Ask once per player: nobody recorded yet and CloudScript says this device may still claim.</summary>
        public static bool ShouldAsk(string player)
        {
            CupReferralMine view = For(player);
            return view != null && view.referral == null && view.canClaim;
        }

        /// <summary>The link a player shares; it names them, and points at the game's backend (a setting).</summary>
        public static string InviteLink(string name) => Server.BaseUrl + InviteRoute + Uri.EscapeDataString(name ?? "");

        /// <summary>A device id as the referral service stores it: hex SHA-256, never the raw id.</summary>
        public static string HashDevice(string device)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(device ?? ""))).Replace("-", "").ToLowerInvariant();
        }

        public static async void Refresh()
        {
            PlayFabAccount account = PlayFabAccount.Instance;
            string player = account.PlayerId;
            if (player == null || Loading) return;
            AttemptedFor = player;
            Loading = true;
            try
            {
                CupReferralMine view = await Call<CupReferralMine>(MineFunction, new CupReferralQuery { device = PlayTimeTracker.DeviceId() });
                if (account.PlayerId == player) { owner = player; mine = view; }
            }
            catch (Exception error) { Debug.LogWarning("Cup referral: " + error.Message); }
            finally
            {
                Loading = false;
                Changed?.Invoke();
            }
        }

        /// <summary>Records who invited this player; returns the inviter's name as CloudScript stored it.</summary>
        public static async Task<string> Record(string player, string inviter)
        {
            CupReferralMine view = await Call<CupReferralMine>(ClaimFunction, new CupReferralClaim { referrer = inviter, device = PlayTimeTracker.DeviceId() });
            if (view?.referral == null) throw new InvalidOperationException("The referral was not recorded.");
            owner = player;
            mine = view;
            AttemptedFor = player;
            Changed?.Invoke();
            return view.referral.name;
        }

        static async Task<T> Call<T>(string function, object argument)
        {
            PlayFabAccount account = PlayFabAccount.Instance;
            var functions = new PlayFabCloudScriptInstanceAPI(account.Settings, account.Context);
            var reply = await PlayFabAccount.Call<ExecuteFunctionResult>(
                (ok, fail) => functions.ExecuteFunction(new ExecuteFunctionRequest
                { FunctionName = function, FunctionParameter = argument, GeneratePlayStreamEvent = false }, ok, fail));
            if (reply.Error != null || reply.FunctionResult == null)
                throw new InvalidOperationException(reply.Error?.Message ?? "No reply from " + function + ".");
            string json = PlayFab.Json.PlayFabSimpleJson.SerializeObject(reply.FunctionResult);
            CupReferralError error = JsonUtility.FromJson<CupReferralError>(json);
            if (!string.IsNullOrEmpty(error?.error)) throw new InvalidOperationException(error.error);
            return JsonUtility.FromJson<T>(json);
        }
    }
}
