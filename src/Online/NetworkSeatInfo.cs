using Unity.Collections;
using Unity.Netcode;

namespace Torrinex
{
    public struct NetworkSeatInfo : INetworkSerializeByMemcpy
    {
        public uint version;
        public byte seat, occupied, ready, bot;
        public FixedString64Bytes playerName;
        public uint practiceNoticeFloor;
    }
}
