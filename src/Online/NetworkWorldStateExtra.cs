using Unity.Netcode;

namespace Torrinex
{
    /// <summary>Seats 2*pair and 2*pair+1 of a team room's snapshot, sent beside its NetworkWorldState.</summary>
    public struct NetworkWorldStateExtra : INetworkSerializeByMemcpy
    {
        public int pair;
        public uint tick, epoch;
        public NetworkMotorState third, fourth;
    }
}
