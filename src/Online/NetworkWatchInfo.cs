using Unity.Collections;
using Unity.Netcode;

namespace Torrinex
{
    public struct NetworkWatchInfo : INetworkSerializeByMemcpy
    {
        public uint version;
        public FixedString64Bytes hostName, guestName;
    }
}
