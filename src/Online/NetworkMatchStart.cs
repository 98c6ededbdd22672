using Unity.Netcode;

namespace Torrinex
{
    public struct NetworkMatchStart : INetworkSerializeByMemcpy
    {
        public uint version, epoch;
    }
}
