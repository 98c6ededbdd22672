namespace Torrinex
{
    /// <summary>The profiler marker names of the replay viewer's build steps.</summary>
    public static class MatchReplayViewerPerformance
    {
        public const string BuildGeometry = "MatchReplayViewer.BuildGeometry";
        public const string BuildArena = "MatchReplayViewer.BuildArena";
        public const string BuildPlayers = "MatchReplayViewer.BuildPlayers";
        public const string BuildPresentation = "MatchReplayViewer.BuildPresentation";
    }
}
