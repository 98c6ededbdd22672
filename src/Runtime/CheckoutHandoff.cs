/*
 * Before the first scene loads, reads CollectionDeliveryProbe.Requested and discards the value.
 */
using UnityEngine;

namespace Torrinex
{
    public static class CheckoutHandoff
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            _ = CollectionDeliveryProbe.Requested;
        }
    }
}
