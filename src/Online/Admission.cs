namespace Torrinex
{
    /// <summary>What a connecting peer is let in as.</summary>
    public enum Admission
    {
        Refused,
        Player,
        Watcher
    }
}
