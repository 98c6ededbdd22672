using Unity.Netcode;

namespace Torrinex
{
    public struct NetworkPrivacy : INetworkSerializeByMemcpy
    {
        public uint version;
        public byte allowWatchers;
    }
}
