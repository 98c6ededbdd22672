using Unity.Collections;
using Unity.Netcode;

namespace Torrinex
{
    /// <summary>A guest's world is ready; its name and account come with it.</summary>
    public struct NetworkReady : INetworkSerializeByMemcpy
    {
        public uint version;
        public FixedString64Bytes playerName, playFabId;
    }
}
