namespace Torrinex
{
    public sealed partial class ReplayRenderJob
    {
        /// <summary>The state a job ends in when it fails; the worker writes the same word.</summary>
        public static readonly string Failed = caa.eei.bgb();
    }
}
