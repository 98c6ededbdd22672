/*
 * Builds the local player's public look from the first twelve equipped items and the saved wizard
 * skin, and serializes it to JSON with JsonUtility.
 */
using System.Linq;
using UnityEngine;

namespace Torrinex
{
    /// <summary>A player's publicly shown equipped cosmetics.</summary>
    public static class PublicLook
    {
        public const int MaxItems = 12;

        public static MatchLook Local() => new MatchLook {
            items = OddmentStore.Current.Profile.equipped.Take(MaxItems).ToArray(),
            skin = WizardSkin.Saved.ToString()
        };

        public static string LocalJson() => JsonUtility.ToJson(Local());
    }
}
