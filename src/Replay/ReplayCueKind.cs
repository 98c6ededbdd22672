namespace Torrinex
{
    /// <summary>The sounds a replay derives from its frames and moments.</summary>
    public enum ReplayCueKind
    {
        Jump,
        Land,
        Swing,
        Unhand,
        Hit,
        Body,
        Wall,
        Clock,
        Finish
    }
}
