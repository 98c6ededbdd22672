using System;
using UnityEngine;

namespace Torrinex.Stone
{
    /// <summary>A seat's look as it travels between peers: the MatchLook JSON that ApplyRemoteLook reads.</summary>
    public static class LookSerializer
    {
        public static string ToJson(MatchLook look) => JsonUtility.ToJson(look);
    }
}

namespace Torrinex
{
    /// <summary>Looks a seat wears when no player supplies one (bots, moved seats).</summary>
    public static class Look
    {
        /// <summary>Nothing equipped, the default skin.</summary>
        public static MatchLook Default => new MatchLook { items = Array.Empty<string>(), skin = WizardSkin.Default.ToString() };
    }
}
