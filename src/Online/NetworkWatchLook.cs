using Unity.Collections;
using Unity.Netcode;

namespace Torrinex
{
    public struct NetworkWatchLook : INetworkSerializeByMemcpy
    {
        public uint version;
        public int seat;
        public FixedString64Bytes account;
        public int look;
        public byte disciple;
    }
}
