using Unity.Netcode;

namespace Torrinex
{
    public struct NetworkAuditPing : INetworkSerializeByMemcpy
    {
        public uint sequence;
        public double sentAt;
    }
}
