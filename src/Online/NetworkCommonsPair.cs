using Unity.Netcode;

namespace Torrinex
{
    /// <summary>Two seats' personal embers in the commons; six pairs hold twelve seats.</summary>
    public struct NetworkCommonsPair : INetworkSerializeByMemcpy
    {
        public uint version, epoch, tick;
        public int pair;
        public PersonalEmberState first, second;
    }
}
