using Unity.Netcode;

namespace Torrinex
{
    public struct NetworkForfeitRequest : INetworkSerializeByMemcpy
    {
        public uint version, epoch;
    }
}
