namespace Torrinex
{
    /// <summary>Replay and spectator camera modes. The first five cycle in this order (the
    /// viewer's labels and `% 5`); Replay is the spectator's after-match replay, outside the cycle.</summary>
    public enum ReplayCameraMode
    {
        Broadcast,
        Ember,
        FirstWizard,
        SecondWizard,
        Free,
        Replay
    }
}
