using Unity.Netcode;

namespace Torrinex
{
    public struct NetworkCasualWatch : INetworkSerializeByMemcpy
    {
        public uint version, epoch;
        public byte seat;
    }
}
