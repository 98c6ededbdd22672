namespace Torrinex
{
    /// <summary>The confirmation a drawn match's replay carries.</summary>
    public static class ReplayOutcome
    {
        public const string DRAW = "draw";
    }
}

namespace Torrinex
{
    /// <summary>Rule schemes the tuning inbox tells apart: Service is the served (stakes) scheme, whose numbers use
    /// another clock and bounds than Classic's.</summary>
    public static class RuleSchemes
    {
        public const ControlScheme Service = ControlScheme.Stakes;
    }
}

namespace Torrinex
{
    /// <summary>The match telemetry reporter that the shop probe pauses while it measures; no scene of this build
    /// carries one, so the probe finds none.</summary>
    public sealed class Telemetry : UnityEngine.MonoBehaviour { }
}
