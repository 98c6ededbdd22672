using System;
using System.Threading.Tasks;
using PlayFab;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// Restores the PlayFab session at boot and keeps it fresh: while the
    /// session is not busy, a signed-out session is restored and a signed-in
    /// one has its role refreshed, every thirty seconds. Probe runs, batch
    /// mode and account mode boots are left alone.
    /// </summary>
    public sealed class AccountAutoSignIn : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            var argv = Environment.GetCommandLineArgs();

            if (CollectionDeliveryProbe.Requested || ShopSpecialNativeCheck.Requested || Application.isBatchMode || Array.IndexOf(argv, PlayFabShopSettings.AccountTestArgument) >= 0)
                return;

            // Survives scene loads so the session loop keeps running.
            var go = new GameObject("~Torrinex Account Auto Sign-In");
            DontDestroyOnLoad(go);
            go.AddComponent<AccountAutoSignIn>();
        }

        async void Start()
        {
            while (this != null)
            {
                var account = PlayFabAccount.Instance;
                
                if (!account.Busy)
                {
                    if (!account.SignedIn)
                    {
                        await account.RestoreAsync();
                    }
                    else
                    {
                        await account.RefreshRoleAsync();
                    }
                }

                await Task.Delay(30000);
            }
        }
    }
}
