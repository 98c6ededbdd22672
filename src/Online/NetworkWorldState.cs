using Unity.Netcode;

namespace Torrinex
{
    /// <summary>The host's snapshot of one tick: the ember, seats 0 and 1 (host and guest pair),
    /// the score and clock, the wells, and the echo of the receiver's input.</summary>
    public struct NetworkWorldState : INetworkSerializeByMemcpy
    {
        public uint tick, epoch, acknowledgedInput, wellMask;
        public byte kickoffPreparing;
        public NetworkWellCooldowns wellCooldowns;
        public float hostResidenceMs;
        public int hostScore, guestScore;
        public float kickoffRemaining, goalSpeed, matchRemaining, overtimeElapsed;
        public int matchFlags;
        public sbyte matchWinner;
        public int cueId;
        public double echoedSentAt;
        public int seats;
        public NetworkEmberState ember;
        public NetworkMotorState host, guest;
    }
}
