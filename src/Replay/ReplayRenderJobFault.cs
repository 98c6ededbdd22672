namespace Torrinex
{
    /// <summary>Why a video export stopped, as the code stored on the job and shown to the player.
    /// Where an export result says the same thing, the fault is that result.</summary>
    public static class ReplayRenderJobFault
    {
        public const string FolderDenied = ExportResult.ErrorPermission;
        public const string SaveFailed = ExportResult.ErrorWrite;
        public const string Cancelled = ExportResult.ErrorCanceled;
        public const string EncoderMissing = ExportResult.ErrorUnsupported;
        public static readonly string PreparationFailed = caa.eei.Bqq();
        public const string EncoderFailed = "REX-ENCODER";
        public const string EncoderRejected = "REX-FRAMES";
    }
}
