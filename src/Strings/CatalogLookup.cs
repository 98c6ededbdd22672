namespace Torrinex
{
    /// <summary>Object, material, light and texture names of the venue's casting hall, and its stone shader's properties.</summary>
    public static class CatalogLookup
    {
        // Stone shader properties.
        public const string color = "_BaseColor";
        public const string origin = "_Origin";
        public const string irregular = "_Irregular";
        public const string tile = "_Tile";
        public const string offset = "_Offset";
        public const string faceOffset = "_FaceOffset";
        public const string vertexHeat = "_VertexHeat";

        // Resources texture of the tympanum banner.
        public const string textures = "Textures/EmberfallTympanum";

        // Materials.
        public const string hallStone = "Emberfall casting hall – stone";
        public const string hallStoneRed = "Emberfall casting hall – worn stone";
        public const string hallSand = "Emberfall casting hall – pale sandstone";
        public const string ownedArchitecture = "Emberfall casting hall – lower architecture";
        public const string bboxActor = "Emberfall casting hall – upper architecture";
        public const string tympanum = "Emberfall casting hall – tympanum banner";

        // Lights.
        public const string hallCoeffSun = "HallSun";
        public const string coeffGalleryFill = "HallGalleryFill";
        public const string coeffStandAccent = "HallStandAccent";
        public const string primaryAstral = "HallAstralKey";
        public const string infuse = "HallInfuseBeam";

        // Objects.
        public const string wallVines = "WallVines";
        public const string foliage = "Foliage";
        public const string leaf = "Leaf";
        public const string root = "Root";
        public const string hall = "CastingHall";
        public const string hallFloor = "HallFloor";
        public const string hallTrim = "HallTrim";
        public const string hallDoorTympanum = "HallDoorTympanum";
        public const string hallFoliage = "HallFoliage";
        public const string hallDais = "HallDais";
        public const string hallTierLower = "HallTierLower";
        public const string hallTierMiddle = "HallTierMiddle";
        public const string hallTierTop = "HallTierTop";
        public const string hallDaisTrim = "HallDaisTrim";
        public const string hallCauldron = "HallCauldron";
        public const string hallPlinth = "HallPlinth";
        public const string hallPlinthCap = "HallPlinthCap";
        public const string hallFire = "HallFire";
        public const string hallCauldronLeg = "HallCauldronLeg";
        public const string hallCauldronArm = "HallCauldronArm";
        public const string hallCauldronBowl = "HallCauldronBowl";
        public const string hallCauldronRim = "HallCauldronRim";
        public const string hallAshPlate = "HallAshPlate";
        public const string hallCoal = "HallCoal";
        public const string hallBook = "HallBook";
        public const string hallStand = "HallStand";
        public const string hallStandColumn = "HallStandColumn";
        public const string hallSlope = "HallLectern";
        public const string hallLeaf = "HallLeaf";
        public const string hallRay = "HallRay";
        public const string hallMote = "HallMote";
    }
}
