using PlayFab;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// Who may ask the world to change, and what a player of the game may ask for.
    /// </summary>
    public static class PlayerAccess
    {
        /// <summary>The entity-data key that marks an administrator.</summary>
        public const string RoleKey = "gameRole";

        /// <summary>True when this account carries the administrator role.</summary>
        public static bool IsAdmin => PlayFabAccount.Instance.IsAdmin;

        /// <summary>
        /// The presentation in effect. A player is held to the intended one whatever a request
        /// carries, so the gate is enforced where the change is made and not only drawn.
        /// </summary>
        public static ControlScheme AllowedScheme(ControlScheme requested)
        {
            // Non-administrators always get the default scheme, whatever the request carries.
            return IsAdmin ? requested : GameConfiguration.DefaultScheme;
        }

        /// <summary>True when this device owns the world a setting would be changed on: an administrator, and a host.</summary>
        public static bool CanTune(Courtyard world)
        {
            if (!IsAdmin || world == null)
                return false;
            // Allowed for a local world with no room, or as host of an active room. A networked
            // world with no active room is refused.
            return (!world.Networked && !OnlineRoom.Active) || (OnlineRoom.Active && OnlineRoom.Instance.IsHost);
        }

        /// <summary>True when joining a networked room that is not this device's: the host's game is the one in play.</summary>
        public static bool TuningLocked(Courtyard world)
        {
            // A networked world with no active room also counts as locked.
            return world != null && world.Networked && (!OnlineRoom.Active || !OnlineRoom.Instance.IsHost);
        }
    }
}
