using Unity.Netcode;

namespace Torrinex
{
    /// <summary>The court's announcement at one tick (the cue id and the moment it began), sent beside each snapshot.</summary>
    public struct NetworkCourtCue : INetworkSerializeByMemcpy
    {
        public uint version, epoch, tick;
        public int cueId;
        public float kickoffRemaining;
    }
}
