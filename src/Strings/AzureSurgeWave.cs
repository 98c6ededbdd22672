namespace Torrinex
{
    /// <summary>Pad control paths as the prompt tokens spell them.</summary>
    public static class AzureSurgeWave
    {
        public const string Sr = global::caa.eei.Placeholder; // a coded name: the hidden-string stand-in's placeholder
        public const string ConfirmPath = "DPad";
        public const string CancelPath = "DPadUp";
    }
}
