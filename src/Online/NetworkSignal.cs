using Unity.Netcode;

namespace Torrinex
{
    /// <summary>A message that carries nothing but the protocol version.</summary>
    public struct NetworkSignal : INetworkSerializeByMemcpy
    {
        public uint version;
    }
}
