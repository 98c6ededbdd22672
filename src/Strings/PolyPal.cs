namespace Torrinex
{
    public static class PolyPal
    {
        public static class ReferenceCompatibility
        {
            /// <summary>Name of a Syrinor's mesh document inside its (protected) folder.</summary>
            public const string Identity = "mesh/obj";
        }
    }
}
