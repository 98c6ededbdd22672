using System.Collections.Generic;

namespace Torrinex
{
    // Text of the party tray and friend dialogs (monsterfootball GameMenu), by key.
    public static class LangText
    {
        private static readonly Dictionary<string, string> Table = new Dictionary<string, string>
        {
            ["ui.key.0232c3c17932"] = ".second",
            ["ui.pod.954ed71ce728"] = "★",
            // AddPartyFriend
            ["ui.pod.4fc51730fb46"] = "Adding friends from the party is not supported on this platform.",
            ["ui.pod.7e76f479ec10"] = "This player has no friend code to add.",
            ["ui.pod.913a0f7064f6"] = "Add friend",
            ["ui.pod.8ef3f10f53c3"] = "Sending a friend request to ",
            ["ui.pod.eaa3faeb990b"] = "…",
            ["ui.pod.5a587be954ce"] = " is now on your friends list.",
            ["ui.pod.337fc29a1802"] = "Could not add ",
            // Friend actions
            ["ui.pod.27ce7a8004e8"] = "Invite to party",
            ["ui.pod.bfc2d1050fd1"] = "Challenge",
            ["ui.pod.e5a676660659"] = "Challenge to a duel",
            ["ui.pod.1386d511072e"] = "Remove friend",
            ["ui.pod.9dbbd8099aef"] = "Close",
            ["ui.pod.9cfce59dbda0"] = "Close",
            ["ui.pod.853e66c27ca1"] = "Remove ",
            ["ui.pod.6e9465710d10"] = "They will no longer be on your friends list.",
            // Join requests
            ["ui.pod.60cd1b16d188"] = "Let them join your squad?",
            ["ui.pod.3a77a133889b"] = "Approve",
            ["ui.pod.c888e59f475d"] = "Decline",
            ["ui.pod.489f79ec0e54"] = "Withdraw approval",
            ["ui.pod.d3f79218c781"] = "Decline",
            ["ui.pod.1aefe6a7b1b5"] = "Later",
            ["ui.pod.bf43ac68b5fe"] = "Decide later",
            // Invites
            ["ui.pod.9ed39b25fd3c"] = "Inviting ",
            ["ui.pod.2a1639a734ff"] = " has been invited.",
            ["ui.pod.78ed7f154b0a"] = "Could not invite ",
            ["ui.pod.2eedeeb6d8fd"] = ". Try again in a moment.",
            ["ui.pod.8570112d4e80"] = "OK",
            // Diagnostics
            ["ui.pod.8e5e957b2290"] = "Rejoin party: room phase {0}, in session {1}",
            ["ui.pod.fa063a226134"] = "none",
            // Leader must stay
            ["ui.pod.5b191942793c"] = "You lead this party",
            ["ui.pod.8d9be07aba01"] = " can lead the party while you play elsewhere.",
            ["ui.pod.c4c7a4452cae"] = "The leader stays with the party. Invite someone who can take over first.",
            ["ui.pod.5e04ce221da8"] = "HandOffLeader",
            ["ui.pod.ab69c9f76eb5"] = "Hand the lead to ",
            ["ui.pod.9465cfb702fc"] = "StayLeader",
            ["ui.pod.59504187fdee"] = "Stay",
            // Tray chip
            ["ui.pod.2fd076b087c4"] = "PartyTrayChip",
            ["ui.pod.ab8d830c6985"] = "",
            ["ui.pod.e7cf35296555"] = "Party",
            ["ui.pod.e54c0c6cb964"] = "Tab",
            ["ui.pod.539b14a18f7f"] = "Badge",
        };

        public static string Get(string key) => Table.TryGetValue(key, out var text) ? text : key;

        public static string Format(string key, params object[] args) => string.Format(Get(key), args);
    }
}
