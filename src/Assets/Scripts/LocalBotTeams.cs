/*
 * Decides which seats computer players fill in an offline bot match and parks or unparks each
 * wizard motor to match: an option index maps to a team size and a solo flag, Occupied tests one
 * seat, and Apply walks the seats.
 */
using UnityEngine;

namespace Torrinex
{
    // Offline computer occupancy of the local field.
    public static class LocalBotTeams
    {
        public const int Count = 5;

        public static int Size(int option)
        {
            // Options 1 and 3 give teams of 2, options 2 and 4 give teams of 3, and anything else
            // gives 1.
            return option == 1 || option == 3 ? 2 : option == 2 || option == 4 ? 3 : 1;
        }

        public static bool Solo(int option)
        {
            return option == 1 || option == 2;
        }

        // Owner-menu label.
        public static string Label(int option)
        {
            // Solo options show one against the team size, so option 2 reads 1, then the
            // separator, then 3.
            return (Solo(option) ? 1 : Size(option)) + Strings.Time.TeamSizeSeparator + Size(option);
        }

        public static bool Occupied(int seat, int size, bool solo)
        {
            // In solo mode only seat 0 and seats on team 1 are occupied, within twice the clamped
            // team size.
            return seat >= 0 && seat < Teams.ClampTeamSize(size) * 2
                && (seat == 0 || !solo || Teams.TeamOf(seat) == 1);
        }

        public static void Apply(Courtyard world)
        {
            if (world == null || world.Networked || world.SecondPlayer != SecondPlayerMode.Bot) return;
            // Starts at seat 1, so seat 0 is never parked or unparked here.
            for (int seat = 1; seat < world.Wizards.Length; seat++)
            {
                WizardMotor motor = world.Wizards[seat];
                if (Occupied(seat, GameSession.LocalTeamSize, GameSession.LocalSoloVersusTeam))
                {
                    if (motor.Parked) motor.Unpark(TrialChamber.Origin + Vector3.up * 0.2f);
                }
                else
                {
                    motor.Park(world.Trials.ParkSpot(seat));
                }
            }
        }
    }
}
