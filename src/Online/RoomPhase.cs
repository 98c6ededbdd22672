namespace Torrinex
{
    /// <summary>Where an online room stands. The idle phase has had several names over the
    /// game's versions; they are one value.</summary>
    public enum RoomPhase
    {
        Idle = 0,
        Offline = Idle,
        Title = Idle,
        None = Idle,
        Connecting,
        Waiting,
        Playing,
        Concluded,
        Leaving,
        Closed
    }
}
