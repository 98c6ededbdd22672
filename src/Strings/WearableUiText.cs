namespace Torrinex
{
    /// <summary>Object names, timing scopes and errors of the wearable simulation.</summary>
    public static class WearableUiText
    {
        public const string SimulationSpaceRoot = "WearableSimulationSpace";
        public const string SimulationSpaceInertiaAnchor = "InertiaAnchor";
        public const string SimulationSpaceProxyPrefix = "Proxy ";
        public const string SimulationSpaceScope = "Wearable.SimulationSpace";
        public const string SurfaceFrame = "WearableSurfaceFrame";
        public const string SurfaceRecipeValidationScope = "Wearable.SurfaceRecipe.Validate";
        public const string MissingLinkedTransform = "The wearable's linked transform is missing.";
        public const string TransformLeftGeometricSubtree = "A linked transform left the wearable's geometric subtree.";
        public const string SurfaceRecipeUnsupported = "Surface recipe is not supported: ";
        public const string SurfaceRecipeGeometryInvalid = "Surface recipe geometry is invalid: ";
        public const string RestSurfaceNotReadable = "Rest surface mesh is not readable: ";
        public const string SurfaceSampleCountInvalid = "Surface sample count is invalid: ";
        public const string SurfaceGarmentOutside = "Garment lies outside its rest surface: ";
        public const string RestSurfaceEmpty = "Rest surface has no mesh: ";
        public const string SurfaceSampleCountExceeded = "Surface sample count exceeded: ";
        public const string SurfaceCapsuleLeaks = "Surface capsule leaks by ";
    }
}
