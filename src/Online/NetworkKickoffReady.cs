using Unity.Netcode;

namespace Torrinex
{
    /// <summary>A seat has its kickoff presentation ready; humans is the mask of seats it waited for.</summary>
    public struct NetworkKickoffReady : INetworkSerializeByMemcpy
    {
        public uint version, epoch;
        public ushort humans;
    }
}
