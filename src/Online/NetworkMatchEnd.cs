using Unity.Netcode;

namespace Torrinex
{
    public struct NetworkMatchEnd : INetworkSerializeByMemcpy
    {
        public uint version, epoch, tick;
        public sbyte winner;
        public byte forfeit;
    }
}
