namespace Torrinex
{
    /// <summary>Object names and name marks of the posed limbs.</summary>
    public static class ShotSlug
    {
        public const string LimbForearm = "Forearm";
        public const string CosmeticWristCuff = "WristCuff";
        public const string BootToken = "Boot";
        public const string LimbSkinnedPropSuffix = " (skinned)";
        public const string LimbLegBakedSuffix = " (baked)";
        // Lower-case marks, matched against lower-cased names.
        public const string LimbMarkFacePlate = "faceplate";
        public const string LimbMarkBackPlate = "backplate";
        public const string LimbMarkAuraRoot = "aura";
        public const string LimbMarkFootHem = "foothem";
        public const string LimbMarkWristGauntlet = "gauntlet";
    }
}
