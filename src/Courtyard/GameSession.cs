using UnityEngine;

namespace Torrinex
{
    /// The session's choices. They outlive a world reload: the menu sets them and launches, and
    /// the next Courtyard reads them when it boots.
    public static class GameSession
    {
        // The scheme of this session: the last launched (none yet: the player's selected one is in force).
        public static ControlScheme? SessionScheme;
        public static SecondPlayerMode SessionPlayers = SecondPlayerMode.Bot;
        public static SparringDifficulty? SessionDifficulty;
        public static ArenaField SessionField = ArenaField.Forest;
        public static int LocalTeamSize = 1;
        public static bool LocalSoloVersusTeam;
        public static int SessionSeats = 6;
        public static int SessionSeat;
        public static int? PendingActivity;
        public static string PendingPhysics;
        public static Vector3? PendingPracticeStats;
        public static bool PendingHome;

        // Stores the choices and reloads the world into the activity.
        public static void Launch(Courtyard world, int activity, ControlScheme scheme, SecondPlayerMode players)
        {
            SessionScheme = scheme;
            SessionPlayers = players;
            PendingActivity = activity;
            // Physics changed in this world ride along into the next.
            if (world != null && world.Physics != null && world.Physics.Changed) PendingPhysics = world.Physics.Export();
            Ruleset.Reload();
        }
    }
}
