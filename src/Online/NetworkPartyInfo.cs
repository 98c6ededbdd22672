using Unity.Netcode;

namespace Torrinex
{
    /// <summary>The party room's options; a time of day of 255 means the field's own.</summary>
    public struct NetworkPartyInfo : INetworkSerializeByMemcpy
    {
        public uint version;
        public byte teamSize, bots, hostSeat, value, hoops, timeOfDay, field, freePlayFlags;
    }
}
