namespace Torrinex
{
    /// <summary>Pad control paths as the prompt tokens spell them ("DPad/Move").</summary>
    public static class AzureSurgeWave
    {
        public const string Sr = "DPad";
        public const string ConfirmPath = "DPad";
        public const string CancelPath = "DPadUp";
    }
}
