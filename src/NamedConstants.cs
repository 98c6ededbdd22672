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
