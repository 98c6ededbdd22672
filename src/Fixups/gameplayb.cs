namespace Torrinex
{
    // The policy model's tensor names, as the ML-Agents exporter writes them:
    // one observation input, the discrete-branch mask, and the two action heads.
    public static partial class FreestyleObservation
    {
        public const string ModelInputName = "obs_0";
        public const string MaskInputName = "action_masks";
        public const string ModelActionOutputName = "continuous_actions";
        public const string ModelDiscreteOutputName = "discrete_actions";
    }
}

namespace Torrinex.arena
{
    // Launch switches of the arena harnesses that take the second seat themselves.
    public static class Launch
    {
        public const string GoalmouthOpponentCommand = "--goalmouth-opponent";
    }
}

namespace Torrinex
{
    // The account a signed-out player's cloud settings and trial records are kept under.
    public static class PlayerCloudSettings
    {
        public const string Guest = "guest";
    }
}

namespace Torrinex
{
    // The menu's type faces, under Resources.
    public static partial class MenuArt
    {
        public const string FontPath = "Fonts/Graph35-Regular_Lt";
        public const string BoldFontPath = "Fonts/Graph35-Heavy_Lt";
    }
}

namespace Torrinex
{
    public static partial class TutorialGate
    {
        // Set once the guided point after the yard has been played through.
        public const string LifeSkeletonKey = "onboarding.lifeSkeleton";
    }
}

namespace Torrinex
{
    // What this run of the game stamps on the files it stages before moving them into place, so two
    // processes writing the same answer never stage into one file.
    public static class GameData
    {
        public static readonly string Generation = ".staged-" + System.Guid.NewGuid().ToString("N");
    }
}
