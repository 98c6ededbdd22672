using Unity.Netcode;

namespace Torrinex
{
    public struct NetworkWatchEnd : INetworkSerializeByMemcpy
    {
        public uint version;
        public int hostScore, guestScore;
        public sbyte winner, leaver;
    }
}
