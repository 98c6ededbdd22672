using UnityEngine;

namespace Torrinex
{
    // Pure team arithmetic for the multiplayer seat model: up to 6 seats in two
    // teams of at most 3.  Seats are team-major (seat = 2*index + team), so seats
    // 0,2,4 are team 0 and 1,3,5 are team 1.  Occupied seats are kept as a bit
    // mask with one bit per seat.
    public static class Teams
    {
        public const int MaxSeats = 6;
        public const int TeamCount = 2;

        public const float GoalCelebrationSeconds = 3.5f;

        // Team sizes accepted by the protocol: 1 v 1 up to 3 v 3.
        public const int MaxTeamSize = 3;

        // Gap between the world x of team-mates.
        public const float TeammateSpacing = 6f;

        // How many kickoff formations exist per team size.
        public const int KickoffFormationCount = 4;

        public static bool ValidSeat(int seat) { return seat >= 0 && seat < MaxSeats; }
        public static bool ValidCount(int seats) { return seats == 2 || seats == 4 || seats == MaxSeats; }
        /// <summary>
        /// Rounds down to a supported count except below 2: 0, 1 and 3 give 2, 5 gives 4, and 7 or
        /// more gives 6.
        /// </summary>
        public static int Clamp(int seats) { return seats < MaxSeats ? (seats < 4 ? 2 : 4) : MaxSeats; }
        public static int ClampTeamSize(int size) { return Mathf.Clamp(size, 1, MaxTeamSize); }

        // playerId <-> seat: team-major, so team = seat % 2 and index = seat / 2.
        public static int SeatFor(int team, int index) { return (TeamCount * index) + team; }
        public static int IndexInTeam(int seat) { return seat >> 1; }
        public static int TeamOf(int seat) { return seat & 1; }
        public static bool SameTeam(int a, int b) { return TeamOf(a) == TeamOf(b); }
        public static int Other(int team) { return 1 - team; }

        // Occupied seats: one bit per seat.
        public static int Bit(int seat) { return 1 << seat; }
        public static bool Occupied(int mask, int seat)
        {
            // Negative seats and seats of 12 or more always read as unoccupied.
            return seat >= 0 && seat < 12 && (mask & Bit(seat)) != 0;
        }
        public static int Count(int mask, int seats)
        {
            var count = 0;
            for (var i = 0; i < seats && i < 12; i++) if (Occupied(mask, i)) count++;
            return count;
        }
        public static int TeamMembers(int mask, int seats, int team)
        {
            var count = 0;
            for (var i = 0; i < seats && i < 12; i++) if (TeamOf(i) == team && Occupied(mask, i)) count++;
            return count;
        }

        public static bool TeamEmpty(int mask, int seats, int team)
        {
            return TeamMembers(mask, seats, team) == 0;
        }
        public static int NextFreeSeat(int mask, int seats)
        {
            // Returns the lowest free seat. Full depends on -1 meaning none, which includes seats
            // == 0.
            for (var i = 0; i < seats && i < 12; i++) if (!Occupied(mask, i)) return i;
            return -1;
        }
        public static bool Full(int mask, int seats) { return NextFreeSeat(mask, seats) < 0; }

        // Both sides need at least one occupied seat before a match can begin.
        public static bool CanStart(int mask, int seats) { return !TeamEmpty(mask, seats, 0) && !TeamEmpty(mask, seats, 1); }

        // The team left empty after a departure, or -1 while both still have players.
        public static int ForfeitingTeam(int maskAfter, int seats)
        {
            if (TeamEmpty(maskAfter, seats, 0)) return 0;
            // Team 0 is checked first, so a mask with no players reports 0.
            if (TeamEmpty(maskAfter, seats, 1)) return 1;
            return -1;
        }

        // World x of a team mate: indices spread symmetrically around the centre
        // line, mirrored for team 1.
        public static float SpawnX(int seat, int teamSize)
        {
            // Out-of-range sizes are clamped to 1..3, so 0 behaves like 1 and 5 like 3.
            teamSize = ClampTeamSize(teamSize);
            if (teamSize == 1) return 0f;
            // Seat index is not clamped here. Mates sit 2 * TeammateSpacing apart. For size 3,
            // indices 0,1,2 give -12, 0, 12; for size 2 they give -6 and 6.
            var offset = (IndexInTeam(seat) - ((teamSize - 1) * 0.5f)) * TeammateSpacing * 2f;
            return TeamOf(seat) == 0 ? offset : -offset;
        }

        // Kickoff position of a seat for the given team size and formation; depth
        // scales the distance from the centre, and team 1 is mirrored.
        public static Vector3 KickoffOffset(int seat, int teamSize, int formation, float depth)
        {
            teamSize = ClampTeamSize(teamSize);
            // A seat whose index is past the team size takes the last slot instead of reading past
            // the layout.
            var index = Mathf.Clamp(IndexInTeam(seat), 0, teamSize - 1);
            // The C# remainder keeps the sign, so the double modulo maps negatives into 0..3; for
            // example, -1 becomes 3.
            formation = (formation % KickoffFormationCount + KickoffFormationCount) % KickoffFormationCount;
            float x;
            float z;
            if (teamSize == 1)
            {
                x = formation == 1 ? -9f : formation == 2 ? 9f : 0f;
                z = formation == 1 || formation == 2 ? 12f : formation == 3 ? 22f : 16f;
            }
            else if (teamSize == 2)
            {
                switch (formation)
                {
                    case 0:
                        x = index == 0 ? -6f : 6f;
                        z = 16f;
                        break;
                    case 1:
                        x = index == 0 ? -10f : 6f;
                        z = index == 0 ? 12f : 21f;
                        break;
                    case 2:
                        x = index == 0 ? 10f : -6f;
                        z = index == 0 ? 12f : 21f;
                        break;
                    default:
                        x = index == 0 ? 0f : -10f;
                        z = index == 0 ? 22f : 15f;
                        break;
                }
            }
            else
            {
                // Three-player x positions are -12, 0 and 12 for indices 0, 1 and 2.
                x = (index - 1) * 12f;
                switch (formation)
                {
                    case 0:
                        z = 16f;
                        break;
                    case 1:
                        z = index == 1 ? 23f : 14f;
                        break;
                    case 2:
                        z = 12f + index * 6f;
                        break;
                    default:
                        z = 24f - index * 6f;
                        break;
                }
            }
            // z is scaled so that 16 maps to exactly depth. Team 0 sits on the negative z side,
            // and negating the whole vector mirrors both x and z for team 1.
            var offset = new Vector3(x, 0f, -z * depth / 16f);
            return TeamOf(seat) == 0 ? offset : -offset;
        }

        public static bool IsTeamMatch(int seats, int fieldMask)
        {
            // Both conditions are needed: more than two seats and at least one occupied seat with
            // index 1 or higher.
            return seats > 2 && ActiveTeamSize(fieldMask) > 1;
        }

        // Largest team size implied by the occupied seats.
        public static int ActiveTeamSize(int fieldMask)
        {
            var size = 1;
            // Only the first MaxSeats bits count, and an empty mask yields 1. A mask with seat 4
            // set gives 3.
            for (var i = 0; i < MaxSeats; i++) if ((fieldMask & Bit(i)) != 0) size = Mathf.Max(size, IndexInTeam(i) + 1);
            return size;
        }

        // Build seats from a room's slot order (teams[i] is the team of player i),
        // capping each team at teamSize.  Players on an invalid or full team get -1.
        public static int[] Pack(int[] teams, int teamSize)
        {
            teamSize = ClampTeamSize(teamSize);
            var result = new int[teams.Length];
            var atIndex = new int[TeamCount];
            for (var i = 0; i < teams.Length; i++)
            {
                var team = teams[i];
                // atIndex only advances on a placement, so seats fill in slot order. With teams
                // [0,1,0,0] and size 2, the result is [0,1,2,-1].
                if (team < 0 || team >= TeamCount || atIndex[team] >= teamSize) { result[i] = -1; continue; }
                result[i] = SeatFor(team, atIndex[team]++);
            }
            return result;
        }

        public static string TeamName(int team)
        {
            return team == 0 ? GameText.TeamZeroName() : GameText.TeamOneName();
        }

        public static Color TeamColor(int team)
        {
            return team == 0 ? new Color(1f, 0.62f, 0.22f, 0.94f) : new Color(0.25f, 0.62f, 1f, 0.94f);
        }
    }
}
