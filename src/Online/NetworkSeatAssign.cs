using Unity.Netcode;

namespace Torrinex
{
    public struct NetworkSeatAssign : INetworkSerializeByMemcpy
    {
        public uint version;
        public byte seat;
    }
}
