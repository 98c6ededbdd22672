/*
 * Holds one PersonalEmberState for each of twelve seats in fixed fields. Get and Set map a seat
 * index from 0 to 11 to its field and throw ArgumentOutOfRangeException for any other index.
 * Different compares two batches seat by seat to decide whether they differ enough to matter.
 */
using System;
using UnityEngine;

namespace Torrinex
{
    public struct PersonalEmberBatch
    {
        public PersonalEmberState seat0, seat1, seat2, seat3, seat4, seat5, seat6, seat7, seat8, seat9, seat10, seat11;

        public PersonalEmberState Get(int seat)
        {
            switch (seat)
            {
                case 0: return seat0;
                case 1: return seat1;
                case 2: return seat2;
                case 3: return seat3;
                case 4: return seat4;
                case 5: return seat5;
                case 6: return seat6;
                case 7: return seat7;
                case 8: return seat8;
                case 9: return seat9;
                case 10: return seat10;
                case 11: return seat11;
                default: throw new ArgumentOutOfRangeException(nameof(seat));
            }
        }

        /// <summary>
        /// Because this is a struct, Set changes only the instance it is called on, so calling it
        /// on a copy leaves the original unchanged.
        /// </summary>
        public void Set(int seat, PersonalEmberState value)
        {
            switch (seat)
            {
                case 0: seat0 = value; return;
                case 1: seat1 = value; return;
                case 2: seat2 = value; return;
                case 3: seat3 = value; return;
                case 4: seat4 = value; return;
                case 5: seat5 = value; return;
                case 6: seat6 = value; return;
                case 7: seat7 = value; return;
                case 8: seat8 = value; return;
                case 9: seat9 = value; return;
                case 10: seat10 = value; return;
                case 11: seat11 = value; return;
                default: throw new ArgumentOutOfRangeException(nameof(seat));
            }
        }

        /// <summary>
        /// Checks seats 0 to seats-1, so a count of zero or less returns false, and a count above
        /// 12 throws in Get.
        /// </summary>
        public static bool Different(PersonalEmberBatch one, PersonalEmberBatch two, int seats)
        {
            for (int seat = 0; seat < seats; seat++)
            {
                NetworkEmberState left = one.Get(seat).ember;
                NetworkEmberState right = two.Get(seat).ember;
                // Position and velocity only count as changed past their tolerances. For example,
                // positions 0.05 apart do not count, while 0.07 apart do. Owner, flags and
                // challenges must match exactly.
                if (Vector3.Distance(left.position, right.position) > 0.06f
                    || Vector3.Distance(left.velocity, right.velocity) > 0.35f
                    || left.owner != right.owner
                    || left.flags != right.flags
                    || left.challenges != right.challenges)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
