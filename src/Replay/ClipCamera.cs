namespace Torrinex
{
    /// <summary>The clip job's cameras (ClipRenderJob.camera) that ride a seat's recorded camera:
    /// "replay" the first seat's, "follow" the second's. "cinema" rides none and frames the clip.</summary>
    public static class ClipCamera
    {
        public const string Player0 = "replay";
        public const string Player1 = "follow";
    }
}
