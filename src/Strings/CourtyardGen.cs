namespace Torrinex
{
    public static class CourtyardGen
    {
        public const string StakeRimShader = "Torrinex/StakeRim";
        public const string StakeRimBonus = "_RimBonus";
        public const string NameGrabHint = "GrabHint";
        public const string NameStrikeHint = "StrikeHint";
    }
}
