/*
 * Stores network state for seats 3, 4 and 5 in three separate fields. Get returns the default
 * value for any other number, and Set ignores any other number.
 */
using Unity.Netcode;

namespace Torrinex
{
    /// <summary>Holds the optional states of seats 3, 4 and 5 as separate fields.</summary>
    public struct NetworkAdditionalSeats
    {
        NetworkWorldStateExtra third, fourth, fifth;
        public NetworkWorldStateExtra Get(int pair) { switch (pair) { case 5: return fifth; case 4: return fourth; case 3: return third; } return default; }
        public void Set(int pair, NetworkWorldStateExtra state) { if (pair == 3) third = state; else if (pair == 4) fourth = state; else if (pair == 5) fifth = state; }

    }
}
